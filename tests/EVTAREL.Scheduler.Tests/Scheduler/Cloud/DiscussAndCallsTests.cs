using System;
using System.Collections.Concurrent;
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
    [Collection("Cloud")]
    public class DiscussAndCallsTests
    {
        private readonly CloudServer _server;
        public DiscussAndCallsTests(CloudServer server) { _server = server; }

        /// <summary>
        /// Discuss's instance pipe as its App serves it: one instance, one UTF-8 message per connection, read until the
        /// sender closes; OPEN_TASK is given back split into its fields, with the task name and draft decoded.
        /// </summary>
        private sealed class DiscussPipe : IDisposable
        {
            private readonly BlockingCollection<string> _messages = new BlockingCollection<string>();
            private readonly CancellationTokenSource _stop = new CancellationTokenSource();

            private readonly Task _serving;

            public DiscussPipe()
            {
                var server = Listen();
                _serving = Task.Run(async () =>
                {
                    while (true)
                    {
                        try { await server.WaitForConnectionAsync(_stop.Token); }
                        catch (OperationCanceledException) { server.Dispose(); return; }
                        var buffer = new MemoryStream();
                        await server.CopyToAsync(buffer);
                        server.Dispose();
                        // Listening again before the message is handed on: the test's next click connects at once,
                        // and the add-in waits only 400 ms for the pipe.
                        server = Listen();
                        _messages.Add(Encoding.UTF8.GetString(buffer.ToArray()));
                    }
                });
            }

            private static NamedPipeServerStream Listen() =>
                new NamedPipeServerStream(SuiteAuthCoordinator.DiscussIpcPipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

            public string[] Next()
            {
                Assert.True(_messages.TryTake(out string message, TimeSpan.FromSeconds(10)), "Discuss got no message.");
                Assert.StartsWith("OPEN_TASK|", message);
                var fields = message.Substring("OPEN_TASK|".Length).Split('|');
                Assert.Equal(9, fields.Length);
                fields[3] = Encoding.UTF8.GetString(Convert.FromBase64String(fields[3]));
                fields[7] = Encoding.UTF8.GetString(Convert.FromBase64String(fields[7]));
                return fields;
            }

            public void Dispose()
            {
                _stop.Cancel();
                _serving.Wait(TimeSpan.FromSeconds(10));
            }
        }

        /// <summary>
        /// The discussion card hands the selected task to Discuss in its OPEN_TASK form: in the background while
        /// following the selection, to the front on "Open", with a site update request as the draft on "Ask Site
        /// Update"; with following off a selection is not sent.
        /// </summary>
        [Fact]
        public void DiscussionCard_HandsTheSelectedTaskToDiscuss() => Ui.Pump(async () =>
        {
            var project = TestProjects.TwoPackages();
            Ui.AddIn(project);
            string pipes = project.Tasks[6].WBS, footing = project.Tasks[4].WBS;
            try
            {
                using (var discuss = new DiscussPipe())
                using (var pane = new EVTARELTaskPaneControl())
                {
                    pane.CreateControl();
                    pane.UpdateDiscussionCard("Site-A/plan.xml", "6", "Lay pipes | trench", pipes);
                    Assert.Equal(new[] { "plan.xml", "6", pipes, "Lay pipes | trench", "", "", "0", "", "0" }, await Task.Run(() => discuss.Next()));

                    Ui.Click(Ui.Get<Control>(pane, "btnOpenDiscussApp"));
                    Assert.Equal(new[] { "plan.xml", "6", pipes, "Lay pipes | trench", "", "", "1", "", "0" }, discuss.Next());
                    Ui.Click(Ui.Get<Control>(pane, "btnAskSiteUpdate"));
                    var ask = discuss.Next();
                    Assert.Equal("1", ask[6]);
                    Assert.Equal("Please send a progress update for " + pipes + " Lay pipes | trench.", ask[7]);

                    Ui.Click(Ui.Get<Control>(pane, "btnToggleSyncFollow"));
                    Assert.Equal("🔗 Sync: OFF", Ui.Get<Control>(pane, "btnToggleSyncFollow").Text);
                    pane.UpdateDiscussionCard("Site-A/plan.xml", "4", "Pour footing", footing);
                    Ui.Click(Ui.Get<Control>(pane, "btnOpenDiscussApp"));
                    Assert.Equal(new[] { "plan.xml", "4", footing, "Pour footing", "", "", "1", "", "0" }, discuss.Next());
                }
            }
            finally
            {
                EVTARELTaskPaneControl.IsFollowSelectionOutboundEnabled = true;
            }
        });

        /// <summary>
        /// The call button of a selected task lists the members of the project's cloud folder (the site engineer
        /// who reported on it); calling one, and answering an incoming call (its banner shown, as a call event from the
        /// realtime channel raises it), each start Screencast with 003's arguments, signed in as the account, the token on
        /// stdin. An installed Screencast is stood in for by a script beside the add-in that writes down what it was given.
        /// </summary>
        [Fact]
        public void Calls_StartScreencastWithTheCallArguments() => Ui.Pump(async () =>
        {
            var project = (await FieldProgressTests.PublishedWithReports(_server, "Crew")).Item1;
            Ui.AddIn(project);
            ((Microsoft.Office.Interop.MSProject.Application)project.Application).SelectRow(Convert.ToInt32(project.Tasks[6].ID), false);
            string helper = Path.Combine(Path.GetDirectoryName(typeof(EVTARELTaskPaneControl).Assembly.Location), "EVTAREL.Screencast.exe");
            string log = TestProjects.TempFile(".txt");
            File.WriteAllText(helper, "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$EVTAREL_TEST_CALL_LOG.tmp\"\nread token\necho \"token=$token\" >> \"$EVTAREL_TEST_CALL_LOG.tmp\"\nmv \"$EVTAREL_TEST_CALL_LOG.tmp\" \"$EVTAREL_TEST_CALL_LOG\"\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + helper + "\"").WaitForExit();
            Environment.SetEnvironmentVariable("EVTAREL_TEST_CALL_LOG", log);
            async System.Threading.Tasks.Task<string[]> Started()
            {
                await Ui.Until(() => File.Exists(log));
                var lines = File.ReadAllLines(log);
                File.Delete(log);
                foreach (var form in Application.OpenForms.OfType<EVTARELCallFloatingForm>().ToList()) form.Close();
                return lines;
            }
            try
            {
                using (var pane = new EVTARELTaskPaneControl())
                {
                    pane.CreateControl();
                    Ui.Click(Ui.Get<Control>(pane, "btnVoiceCall"));
                    // The menu the button opened (Mono's ToolStripManager keeps the tool strips made).
                    ContextMenuStrip menu = null;
                    await Ui.Until(() => (menu = ((System.Collections.Generic.List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null))
                        .Select(r => r.Target).OfType<ContextMenuStrip>().LastOrDefault(m => m.Visible && m.Items.Count > 0 && m.Items[0].Text.Contains("Voice Call"))) != null);
                    var members = menu.Items.OfType<ToolStripMenuItem>().Where(i => i.ToolTipText != null && i.ToolTipText.StartsWith("Call @")).ToList();
                    Assert.Equal(new[] { "🟢 site-engineer" }, members.Select(i => i.Text));
                    members[0].PerformClick();
                    menu.Close();
                    menu.Dispose();
                    var call = await Started();
                    Assert.Matches("^--call-id=call_[0-9a-f]{11}$", call[0]);
                    Assert.Contains("--username=" + CloudServer.Username, call);
                    Assert.Contains("--target-user=site-engineer", call);
                    Assert.Contains("--task-name=Lay pipes", call);
                    Assert.Contains("--initiator=true", call);
                    Assert.Contains("--server=" + _server.Url, call);
                    Assert.Contains("--audio-only", call);
                    Assert.Equal("--token-stdin", call[call.Length - 3]);
                    Assert.Equal("token=" + _server.Token, call.Last());

                    await Ui.Run(pane, "HandleCallEvent", new CallEventArgs { Type = "call_request", CallId = "call_0123456789a", CallerUsername = "site-engineer", IsVideo = true, TaskName = "Lay pipes", Wbs = "1.2.1" });
                    Assert.True(Ui.Get<Control>(pane, "pnlIncomingCallBanner").Visible);
                    Assert.Equal("Video call from site-engineer", Ui.Get<Label>(pane, "lblIncomingCallTitle").Text);
                    await Ui.Run(pane, "BtnIncomingAnswer_Click", null, EventArgs.Empty);
                    Assert.False(Ui.Get<Control>(pane, "pnlIncomingCallBanner").Visible);
                    var answered = await Started();
                    Assert.Equal("--call-id=call_0123456789a", answered[0]);
                    Assert.Contains("--username=" + CloudServer.Username, answered);
                    Assert.Contains("--initiator=false", answered);
                    Assert.Contains("--webcam", answered);
                }
            }
            finally
            {
                File.Delete(helper);
            }
        });

        /// <summary>
        /// Hang up asks the running helper to end the call over its call pipe (as Screencast's App listens on
        /// it), and ends the helper only when it has not gone by itself.
        /// </summary>
        [Fact]
        public void HangUp_AsksScreencastToEndTheCallOverItsPipe() => Ui.Pump(async () =>
        {
            string helper = Path.Combine(Path.GetDirectoryName(typeof(EVTARELTaskPaneControl).Assembly.Location), "EVTAREL.Screencast.exe");
            File.WriteAllText(helper, "#!/bin/sh\nexec sleep 60\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + helper + "\"").WaitForExit();
            try
            {
                using (var pipe = new NamedPipeServerStream("EVTAREL_Screencast_IPC_call_0123456789b", PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                {
                    var form = EVTARELCallFloatingForm.ShowCall("call_0123456789b", "Site Engineer", "Engineer", "me", "Lay pipes", "1.2.1", "6", "plan.xml", false, true, "site-engineer", false);
                    var running = Ui.Get<System.Diagnostics.Process>(form, "_helper");
                    Ui.Click(Ui.All<Control>(form).Single(c => c.Text == "Hang up"));
                    var asked = pipe.WaitForConnectionAsync();
                    Assert.Same(asked, await Task.WhenAny(asked, Task.Delay(TimeSpan.FromSeconds(10))));
                    Assert.Equal("STOP_CALL", await new StreamReader(pipe).ReadLineAsync());
                    Assert.False(running.HasExited);
                    await Ui.Until(() => running.HasExited);
                }
            }
            finally
            {
                File.Delete(helper);
            }
        });
    }
}
