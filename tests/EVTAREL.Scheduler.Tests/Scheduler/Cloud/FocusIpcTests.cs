using System;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using EVTAREL.Scheduler.Services;
using EVTAREL.Scheduler.UI;
using Microsoft.Office.Interop.MSProject;
using Xunit;
using Task = System.Threading.Tasks.Task;

namespace EVTAREL.Scheduler.Tests.Scheduler.Cloud
{
    [Collection("Cloud")]
    public class FocusIpcTests
    {
        private static T Handler<T>(ThisAddIn addIn, string name) where T : class =>
            (T)(object)Delegate.CreateDelegate(typeof(T), addIn, typeof(ThisAddIn).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic));

        /// <summary>One line to the pipe and the reply line, as Discuss's SchedulerFocusIpcClient sends and reads them.</summary>
        private static async System.Threading.Tasks.Task<string> Send(string line)
        {
            using (var pipe = new NamedPipeClientStream(".", SchedulerFocusIpcServer.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
            {
                pipe.Connect(5000);
                var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
                await writer.WriteLineAsync(line);
                return await new StreamReader(pipe, Encoding.UTF8).ReadLineAsync();
            }
        }

        /// <summary>SCH-29: the focus IPC server answers Discuss's ping and verified-progress commands in the formats its client parses.</summary>
        [Fact]
        public void FocusIpc_AnswersPingAndAppliesVerifiedProgress() => Ui.Pump(async () =>
        {
            // The server's pipe carries an access rule for the current user; Mono has no PipeSecurity
            // (NotImplementedException), so the pipe only opens on Windows.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
            var project = TestProjects.TwoPackages();
            var addIn = Ui.AddIn(project);
            Assert.Matches("^EVTAREL_Scheduler_IPC_[0-9a-f]{12}$", SchedulerFocusIpcServer.PipeName);
            using (var pane = new EVTARELTaskPaneControl())
            {
                pane.CreateControl();
                using (var server = new SchedulerFocusIpcServer(pane,
                    Handler<Func<string, string, string, Tuple<bool, string>>>(addIn, "FocusTask"), null,
                    Handler<Func<string, string, string, Tuple<bool, string>>>(addIn, "PingTask"),
                    Handler<Func<string, string, string, int, string, bool, string, int, int, Tuple<bool, string>>>(addIn, "ApplyVerifiedProgress"),
                    Handler<Func<string, string, Tuple<bool, string>>>(addIn, "OpenPullProgress")))
                {
                    server.Start();
                    string ping = await Task.Run(() => Send("PING_TASK|plan.xml|4|"));
                    string[] fields = ping.Split('|');
                    Assert.Equal("OK", fields[0]);
                    Assert.Equal(new[] { "plan.xml", "4" }, new[] { fields[1], fields[2] });
                    Assert.Equal("Pour footing", fields[4]);
                    Assert.Equal("50", fields[5]);

                    string note = Convert.ToBase64String(Encoding.UTF8.GetBytes("verified | on site"));
                    string applied = await Task.Run(() => Send("APPLY_VERIFIED_PROGRESS|plan.xml|6||45|" + note + "|1|site-engineer|77|0"));
                    Assert.Equal("OK_SAVED|77|45|Lay pipes|plan.xml", applied);
                }
            }
            Assert.Equal(45, Convert.ToInt32(project.Tasks[6].PercentComplete));
            Assert.Contains("verified | on site", (string)project.Tasks[6].Notes);
            Assert.True(project.Saved);
        });
    }
}
