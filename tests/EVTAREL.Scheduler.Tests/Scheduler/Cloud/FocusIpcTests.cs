/*
 * Tests the command server through which Discuss drives the add-in, and uses the same wiring as
 * the add-in's startup: ThisAddIn's private handlers, bound by reflection, plus the pane used for
 * marshalling. The first test parses each command line with the server's static parsers. It then
 * runs the handler stored in the server through its private UI-thread dispatch and checks each
 * reply and its effect on the open sample project. The second test, Windows only, sends a
 * PING_TASK line over the real pipe and reads one reply line. Both create the pane's handle before
 * dispatching.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using EVTAREL.Scheduler.Services;
using EVTAREL.Scheduler.UI;
using Xunit;
using Task = System.Threading.Tasks.Task;

namespace EVTAREL.Scheduler.Tests.Scheduler.Cloud
{
    /// <summary>
    /// Shares the "Cloud" collection, so these tests never run in parallel with the other cloud
    /// tests.
    /// </summary>
    [Collection("Cloud")]
    public class FocusIpcTests
    {
        /// <summary>
        /// Binds a delegate of type T to a private instance method of the add-in. CreateDelegate
        /// throws if the method is missing or its signature doesn't fit T. The cast goes through
        /// object because T is only constrained to class.
        /// </summary>
        private static T Handler<T>(ThisAddIn addIn, string name) where T : class =>
            (T)(object)Delegate.CreateDelegate(typeof(T), addIn, typeof(ThisAddIn).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic));

        /// <summary>The server as the add-in's startup makes it: the pane marshals, ThisAddIn's handlers answer.</summary>
        private static SchedulerFocusIpcServer Server(ThisAddIn addIn, EVTARELTaskPaneControl pane, Action<bool> authChanged) =>
            new SchedulerFocusIpcServer(pane,
                Handler<Func<string, string, string, Tuple<bool, string>>>(addIn, "FocusTask"), authChanged,
                Handler<Func<string, string, string, Tuple<bool, string>>>(addIn, "PingTask"),
                Handler<Func<string, string, string, int, string, bool, string, int, int, Tuple<bool, string>>>(addIn, "ApplyVerifiedProgress"),
                Handler<Func<string, string, Tuple<bool, string>>>(addIn, "OpenPullProgress"));

        /// <summary>
        /// Discuss's commands, written as its SchedulerFocusIpcClient writes them, are read by the server's
        /// parsers and run through its UI-thread dispatch on the add-in's handlers against the open project; each reply,
        /// with the status the server's loop puts before it, is in the form the client parses; a command naming another
        /// schedule than the open one is refused (the loop answers "ERR|" and the message). (The loop itself reads
        /// them from the pipe, which only opens on Windows: Mono has no PipeSecurity.)
        /// </summary>
        [Fact]
        public void FocusIpc_RunsDiscussCommandsOnTheProject() => Ui.Pump(async () =>
        {
            var project = TestProjects.TwoPackages();
            var addIn = Ui.AddIn(project);
            // Null means the auth callback has not run yet, which is kept apart from a signed-out
            // false.
            bool? signedIn = null;
            using (var pane = new EVTARELTaskPaneControl())
            using (var server = Server(addIn, pane, s => signedIn = s))
            {
                // Forces the pane's window handle to exist, so the server has a UI-thread target
                // to marshal onto.
                pane.CreateControl();
                // Runs a handler through the server's private dispatch with no cancellation.
                // Invoke returns object, hence the cast to the task type.
                System.Threading.Tasks.Task<Tuple<bool, string>> OnUi(Func<Tuple<bool, string>> handler) =>
                    (System.Threading.Tasks.Task<Tuple<bool, string>>)typeof(SchedulerFocusIpcServer).GetMethod("InvokeOnUiThreadAsync", BindingFlags.Instance | BindingFlags.NonPublic)
                        .Invoke(server, new object[] { handler, CancellationToken.None, true });
                // Reads the handlers the server stores, so the test runs exactly the delegates the
                // loop would call.
                T Field<T>(string name) => (T)typeof(SchedulerFocusIpcServer).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(server);
                string wbs = project.Tasks[4].WBS;

                // The line splits on '|' into file, id and WBS.
                Assert.True(SchedulerFocusIpcServer.TryParseFocusCommand("FOCUS_TASK|plan.xml|4|" + wbs, out string file, out string id, out string w));
                var focus = await OnUi(() => Field<Func<string, string, string, Tuple<bool, string>>>("_focusTaskHandler")(file, id, w));
                Assert.Equal(Tuple.Create(true, "Pour footing"), focus);
                // Focusing selects task 4 in the active view and shows the task pane.
                Assert.Equal(4, Convert.ToInt32(addIn.Application.ActiveCell.Task.ID));
                Assert.True(addIn.IsTaskPaneVisible);

                // The WBS part may be empty; the id alone identifies the task.
                Assert.True(SchedulerFocusIpcServer.TryParsePingTaskCommand("PING_TASK|plan.xml|4|", out file, out id, out w));
                // Prefixes "OK|" as the server's loop does, then splits the line the way the
                // client parses it.
                var ping = ("OK|" + (await OnUi(() => Field<Func<string, string, string, Tuple<bool, string>>>("_pingTaskHandler")(file, id, w))).Item2).Split('|');
                Assert.True(ping.Length >= 9);
                // Only the first eight fields are checked; the reply may carry more.
                Assert.Equal(new[] { "OK", "plan.xml", "4", wbs, "Pour footing", "50", "0", "1" }, ping.Take(8));

                // The note is Base64 of UTF-8, so the '|' inside it doesn't split the command; the
                // decoded text must reach the task's notes.
                string note = Convert.ToBase64String(Encoding.UTF8.GetBytes("verified | on site"));
                // After the note come a flag read as bool, the caller, submission 77 and project
                // id 0.
                Assert.True(SchedulerFocusIpcServer.TryParseApplyProgressCommand("APPLY_VERIFIED_PROGRESS|plan.xml|6|" + project.Tasks[6].WBS + "|45|" + note + "|1|site-engineer|77|0",
                    out file, out id, out w, out int pct, out string text, out bool text2, out string caller, out int submission, out int projectId));
                var apply = await OnUi(() => Field<Func<string, string, string, int, string, bool, string, int, int, Tuple<bool, string>>>("_applyProgressHandler")(file, id, w, pct, text, text2, caller, submission, projectId));
                // The reply echoes the submission id, the applied percent, the task name and the
                // file.
                Assert.Equal(Tuple.Create(true, "77|45|Lay pipes|plan.xml"), apply);
                Assert.Equal(45, Convert.ToInt32(project.Tasks[6].PercentComplete));
                Assert.Contains("verified | on site", (string)project.Tasks[6].Notes);
                // Applying also saves the project, since the file on disk carries 45.
                Assert.Contains("percentComplete=\"45\"", File.ReadAllText(project.FullName));

                // A command for another schedule is refused with an error line; the open plan is left as it is.
                Assert.True(SchedulerFocusIpcServer.TryParseApplyProgressCommand("APPLY_VERIFIED_PROGRESS|other-plan.xml|6|" + project.Tasks[6].WBS + "|55|" + note + "|1|site-engineer|78|0",
                    out file, out id, out w, out pct, out text, out text2, out caller, out submission, out projectId));
                var refused = await OnUi(() => Field<Func<string, string, string, int, string, bool, string, int, int, Tuple<bool, string>>>("_applyProgressHandler")(file, id, w, pct, text, text2, caller, submission, projectId));
                Assert.Equal(Tuple.Create(false, "other-plan.xml is not the active project in MS Project."), refused);
                Assert.Equal(45, Convert.ToInt32(project.Tasks[6].PercentComplete));
                // The refused command changes neither the project nor the saved file.
                Assert.Contains("percentComplete=\"45\"", File.ReadAllText(project.FullName));
                // A folder-prefixed path naming another file is not taken as the open plan either.
                Assert.True(SchedulerFocusIpcServer.TryParseFocusCommand("FOCUS_TASK|Site-A/other-plan.xml|6|", out file, out id, out w));
                Assert.False((await OnUi(() => Field<Func<string, string, string, Tuple<bool, string>>>("_focusTaskHandler")(file, id, w))).Item1);
                // Selection stays on task 4 from the earlier focus.
                Assert.Equal(4, Convert.ToInt32(addIn.Application.ActiveCell.Task.ID));

                PullFieldProgressDialog opened = null;
                // The dialog opened by the handler is caught when it is shown modally, recorded
                // and closed.
                Ui.WhenModal(dialog => { opened = dialog as PullFieldProgressDialog; dialog.Close(); return true; });
                Assert.True(SchedulerFocusIpcServer.TryParseOpenPullProgressCommand("OPEN_PULL_PROGRESS|plan.xml|6", out file, out id));
                var pull = await OnUi(() => Field<Func<string, string, Tuple<bool, string>>>("_openPullProgressHandler")(file, id));
                Assert.True(pull.Item1);
                // The dialog appears after the handler returns, so the test waits for it.
                await Ui.Until(() => opened != null);

                // AUTH_SYNC / AUTH_LOGOUT: the loop answers "OK|AUTH_..." at once and hands the change to the UI thread.
                typeof(SchedulerFocusIpcServer).GetMethod("NotifyAuthChanged", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(server, new object[] { false });
                // The callback runs later on the UI thread, so the test waits for it rather than
                // asserting at once.
                await Ui.Until(() => signedIn == false);
            }
            // Disposes the task-pane form that the focus command made visible, if one was created.
            addIn.TaskPaneForm?.Dispose();
        });

        /// <summary>The focus commands over the pipe itself (Windows): Discuss's client line in, the reply line out.</summary>
        [Fact]
        public void FocusIpc_AnswersAPingOverThePipe() => Ui.Pump(async () =>
        {
            // Off Windows the test returns at once and counts as passed.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
            var project = TestProjects.TwoPackages();
            var addIn = Ui.AddIn(project);
            // The pipe name is a fixed prefix followed by 12 lowercase hex digits.
            Assert.Matches("^EVTAREL_Scheduler_IPC_[0-9a-f]{12}$", SchedulerFocusIpcServer.PipeName);
            using (var pane = new EVTARELTaskPaneControl())
            using (var server = Server(addIn, pane, null))
            {
                pane.CreateControl();
                // Starts the loop that reads commands from the pipe.
                server.Start();
                // The client runs on the thread pool, so its blocking Connect leaves the UI thread
                // free to run the dispatched handler.
                string reply = await Task.Run(async () =>
                {
                    using (var pipe = new NamedPipeClientStream(".", SchedulerFocusIpcServer.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
                    {
                        // Throws TimeoutException if the server does not accept within 5 seconds.
                        pipe.Connect(5000);
                        // UTF8Encoding(false) writes no byte-order mark before the command, and
                        // AutoFlush sends the line at once.
                        var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
                        await writer.WriteLineAsync("PING_TASK|plan.xml|4|");
                        return await new StreamReader(pipe, Encoding.UTF8).ReadLineAsync();
                    }
                });
                // The reply starts with the status and echoes the file and task id.
                Assert.StartsWith("OK|plan.xml|4|", reply);
            }
        });
    }
}
