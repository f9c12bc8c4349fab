using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Linq;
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

            public DiscussPipe()
            {
                Task.Run(async () =>
                {
                    while (!_stop.IsCancellationRequested)
                    {
                        using (var server = new NamedPipeServerStream(SuiteAuthCoordinator.DiscussIpcPipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                        {
                            try { await server.WaitForConnectionAsync(_stop.Token); }
                            catch (OperationCanceledException) { return; }
                            var buffer = new MemoryStream();
                            await server.CopyToAsync(buffer);
                            _messages.Add(Encoding.UTF8.GetString(buffer.ToArray()));
                        }
                    }
                });
            }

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

            public void Dispose() => _stop.Cancel();
        }

        /// <summary>
        /// SCH-28: the discussion card hands the selected task to Discuss in its OPEN_TASK form: in the background while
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
    }
}
