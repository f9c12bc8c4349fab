using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EVTAREL.Scheduler.Services;
using EVTAREL.Scheduler.UI;
using Microsoft.Office.Interop.MSProject;
using Xunit;
using Task = System.Threading.Tasks.Task;

namespace EVTAREL.Scheduler.Tests.Scheduler.Cloud
{
    /// <summary>
    /// The collection hands one CloudServer instance, started and signed in once, to all of its
    /// tests and runs them one at a time.
    /// </summary>
    [Collection("Cloud")]
    public class DrawingsAndAnalyticsTests
    {
        private readonly CloudServer _server;
        public DrawingsAndAnalyticsTests(CloudServer server) { _server = server; }

        /// <summary>A drawing uploaded to a task is listed on the pane's card, which writes Text8, the hyperlink and the notes block into the task.</summary>
        [Fact]
        public void Drawings_UploadedDrawingIsListedAndWrittenIntoTheTask() => Ui.Pump(async () =>
        {
            // The random suffix keeps this project's cloud folder apart from the folders of other
            // tests on the same server.
            string folder = "Plant-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var project = TestProjects.TwoPackages();
            (await PublishAndHistoryTests.Publish(project, folder, "issue")).Dispose();
            await CloudSyncApiClient.GetProjectSyncStatusAsync(folder, Path.GetFileName(project.FullName));
            var task = project.Tasks[4];
            string wbs = task.WBS;
            string pdf = TestProjects.TempFile(".pdf");
            File.WriteAllText(pdf, "%PDF-1.4\n% footing rebar layout\n");
            Assert.True(await DrawingApiClient.UploadDrawingAsync(project.FullName, wbs, pdf));

            ((Microsoft.Office.Interop.MSProject.Application)project.Application).SelectRow(Convert.ToInt32(task.ID), false);
            using (var pane = new EVTARELTaskPaneControl())
            {
                pane.CreateControl();
                // The card update is called by name with the project path and the task's WBS, and
                // it is this call that writes the fields checked below.
                await Ui.Run(pane, "UpdateDrawingsCardAsync", project.FullName, wbs);
            }

            // Exactly one drawing must be listed for the task, and the task's hyperlink has to end
            // with that drawing's id.
            var drawing = Assert.Single(await DrawingApiClient.GetDrawingsForTaskAsync(project.FullName, wbs));
            Assert.Equal("📎 1", (string)task.Text8);
            Assert.EndsWith("/api/drawings/" + drawing.Id + "/view", (string)task.HyperlinkAddress);
            Assert.Contains("[EVTAREL Attachments]", (string)task.Notes);
            int? projectId = await DrawingApiClient.ResolveProjectIdAsync(project.FullName);
            // The file path is first resolved to the server's numeric project id, because the
            // quota call takes that id rather than the path.
            Assert.True((await DrawingApiClient.GetStorageQuotaAsync(projectId.Value)).UsedBytes > 0);
            // The summary is keyed by WBS, so this task should count its one uploaded drawing.
            Assert.Equal(1, (await DrawingApiClient.GetAttachmentSummaryAsync(project.FullName))[wbs]);
            Assert.True((await DrawingApiClient.AiScanDrawingAsync(drawing.Id)).Success);
        });

        /// <summary>The S-curve's cloud cut-off overlay finds the published project by its mapping and shows the server's cut-offs.</summary>
        [Fact]
        public void SCurveCloudCutoffs_ShowTheCutoffsOfThePublishedProject() => Ui.Pump(async () =>
        {
            string folder = "Cutoffs-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var project = TestProjects.TwoPackages();
            (await PublishAndHistoryTests.Publish(project, folder, "issue")).Dispose();
            // The server's cut-offs are read directly here, so the form's list can be compared
            // with them date by date.
            var held = (await CloudSyncApiClient.GetSCurveCutoffsAsync(folder)).Cutoffs;

            // The form as the ribbon's S-Curve button builds it once the licence check lets it through.
            var snapshot = new ProjectDataService().ExtractSnapshot(project);
            using (var form = new SCurveForm(snapshot, new SCurveService().GenerateSCurve(snapshot)))
            {
                // The click starts the load, and the wait below polls the private _cloudCutoffs
                // field until it has been filled.
                Ui.Click(Ui.Get<PillButton>(form, "toggleCloudCutoffsButton"));
                await Ui.Until(() => Ui.Get<List<CloudCutoffPointDto>>(form, "_cloudCutoffs") != null);
                Assert.True(Ui.Get<bool>(form, "showCloudCutoffs"));
                Assert.Equal(held.Select(c => c.Date), Ui.Get<List<CloudCutoffPointDto>>(form, "_cloudCutoffs").Select(c => c.Date));
            }
        });

        /// <summary>
        /// The delay Pareto groups the reports behind plan by their delay category; opened from the pull dialog,
        /// its badge shows the slippage (60 - 35 and 100 - 70 points) once signed.
        /// </summary>
        [Fact]
        public void DelayPareto_GroupsTheReportsBehindPlan() => Ui.Pump(async () =>
        {
            var setup = await FieldProgressTests.PublishedWithReports(_server, "Pareto");
            var pareto = await CloudSyncApiClient.GetDelayAnalyticsAsync(setup.Item2);
            Assert.Equal(2, pareto.TotalDelayedTasks);
            Assert.Equal(new[] { "material", "unspecified" }, pareto.Categories.Select(c => c.Code).OrderBy(c => c));
            var material = pareto.Categories.Single(c => c.Code == "material");
            // The one material task contributes -60 + 35 = -25.
            Assert.Equal(-60 + 35, material.VarianceSum);
            Assert.Equal("Lay pipes", material.Tasks.Single().TaskName);

            using (var pull = await FieldProgressTests.OpenPull(setup.Item1))
            {
                string slippage = null;
                // The handler is set before the click because the dialog opens modally. It returns
                // false while the badge still shows 0.0%, and once the badge changes it records
                // the text and closes the dialog.
                Ui.WhenModal(dialog =>
                {
                    var badge = Ui.Get<Label>(dialog, "lblTotalVarianceBadge");
                    if (badge.Text == "Slippage: 0.0%") return false;
                    slippage = badge.Text;
                    dialog.Close();
                    return true;
                });
                Ui.Click(Ui.Get<Control>(pull, "btnPareto"));
                // -25 from the material task plus -(100 - 70) = -30 from the other gives -55.0%.
                Assert.Equal("Slippage: -55.0%", slippage);
            }
        });

        /// <summary>A handled error is reported to the server by the error telemetry.</summary>
        [Fact]
        public async Task Telemetry_HandledErrorIsStoredByTheServer()
        {
            // The random tail makes the marker unique to this run, so finding it in the stored
            // state can only mean this report arrived.
            string marker = "Pareto grid failed " + new string(Guid.NewGuid().ToString("N").Where(char.IsLetter).Take(8).ToArray());
            // The service's own injecting constructor (its singleton sends nothing under a test runner).
            string spool = Path.Combine(Path.GetTempPath(), "evtarel-sched-tests", "sentinel-" + Guid.NewGuid().ToString("N"));
            var sentinel = new SchedulerSentinelService(Path.Combine(spool, "errors.log"), spool);
            sentinel.ConfigureSession(() => _server.Url, () => _server.Token, appVersion: "2.16.0", buildId: "test");
            // True means the report was accepted and queued for sending.
            Assert.True(sentinel.ReportHandledException(new InvalidOperationException(marker), "DelayParetoAnalysisDialog"));
            var end = DateTime.UtcNow.AddSeconds(30);
            // Pending reports are flushed and state.json is read again every 500 ms until the
            // marker appears or 30 seconds pass. The assert after the loop reports a timeout.
            while (!_server.StoredState.Contains(marker) && DateTime.UtcNow < end)
            {
                await sentinel.FlushPendingReportsAsync();
                await Task.Delay(500);
            }
            Assert.Contains(marker, _server.StoredState);
        }
    }
}
