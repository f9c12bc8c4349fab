/*
 * Tests that site reports posted the way Discuss posts them reach the pull-progress dialog of a
 * published project, where they are matched to tasks, merged into the schedule or sent back.
 * SubmitAsDiscuss signs in as a site engineer, uploads a photo and posts a report that names it.
 * PublishedWithReports publishes the two-package sample under a fresh folder and posts two
 * reports. OpenPull registers the project with the add-in, shows the dialog and waits for its
 * cloud load. Reports must be posted before OpenPull, since its wait only ends once at least one
 * row is loaded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using EVTAREL.Scheduler.Services;
using EVTAREL.Scheduler.UI;
using Microsoft.Office.Interop.MSProject;
using Xunit;
using Task = System.Threading.Tasks.Task;

namespace EVTAREL.Scheduler.Tests.Scheduler.Cloud
{
    /// <summary>
    /// Classes in the same xUnit collection run one after another, and the CloudServer given to the
    /// constructor is the fixture shared by that collection.
    /// </summary>
    [Collection("Cloud")]
    public class FieldProgressTests
    {
        private readonly CloudServer _server;
        public FieldProgressTests(CloudServer server) { _server = server; }

        /// <summary>A site engineer's report as Discuss posts it: the photo uploaded first, then the report naming it.</summary>
        internal static async System.Threading.Tasks.Task<int> SubmitAsDiscuss(CloudServer server, string folder, int taskUid, string taskName, int newPercent, int currentPercent, int plannedPercent, string delayCategory, string notes)
        {
            // The bearer token from this suite login authorises both the photo upload and the
            // report post below.
            var login = await LicenseApiClient.SuiteLoginAsync(server.Url, "site-engineer", "pw", "site-phone", "phone", "android");
            using (var http = new HttpClient())
            {
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login.AccessToken);
                string photoUrl;
                // A 64x48 JPEG filled with one colour; other tests check that photos read back
                // from reports have this size.
                using (var bitmap = new Bitmap(64, 48))
                using (var jpeg = new MemoryStream())
                {
                    using (var g = Graphics.FromImage(bitmap)) g.Clear(Color.SaddleBrown);
                    bitmap.Save(jpeg, ImageFormat.Jpeg);
                    // The photo goes as the multipart field "file", with "site.jpg" as its file
                    // name.
                    var form = new MultipartFormDataContent { { new ByteArrayContent(jpeg.ToArray()), "file", "site.jpg" } };
                    var upload = await http.PostAsync(server.Url + "/api/mobile/v1/discussion/upload", form);
                    // media_url is treated as a path on the server: it is prefixed with server.Url
                    // when the report is built.
                    photoUrl = (string)new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(await upload.Content.ReadAsStringAsync())["media_url"];
                }
                // taskId and rowTaskId both carry the task's unique id. delayReason is empty when
                // no delay category is given. applyToMsProject is false, so the percent reaches
                // the project only when the pull dialog merges it.
                var report = new Dictionary<string, object>
                {
                    { "projectFile", folder }, { "taskId", taskUid.ToString() }, { "rowTaskId", taskUid.ToString() }, { "wbs", "" },
                    { "taskName", taskName }, { "statusDateIso", "2025-01-23" }, { "newPercent", newPercent }, { "currentPercent", currentPercent },
                    { "plannedPercent", plannedPercent }, { "notes", notes }, { "delayCategory", delayCategory }, { "delayReason", delayCategory == null ? "" : "late delivery" },
                    { "photoEvidenceUri", server.Url + photoUrl }, { "applyToMsProject", false }, { "postSummaryToChat", true }
                };
                var answer = await http.PostAsync(server.Url + "/api/mobile/v1/schedule/progress/submit",
                    new StringContent(new JavaScriptSerializer().Serialize(report), Encoding.UTF8, "application/json"));
                // A non-success status throws HttpRequestException here, before the reply is read.
                answer.EnsureSuccessStatusCode();
                // JavaScriptSerializer yields numbers as boxed values, so Convert.ToInt32 is used
                // rather than a cast.
                return Convert.ToInt32(new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(await answer.Content.ReadAsStringAsync())["submission_id"]);
            }
        }

        /// <summary>A published project with two site reports against it: Lay pipes 0→35 (behind plan), Pour footing 50→70.</summary>
        internal static async System.Threading.Tasks.Task<Tuple<Project, string>> PublishedWithReports(CloudServer server, string name)
        {
            // The first six hex digits of a new GUID make the folder unique, so tests sharing the
            // server don't see each other's reports.
            string folder = name + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var project = TestProjects.TwoPackages();
            (await PublishAndHistoryTests.Publish(project, folder, "issue")).Dispose();
            // Task 6 goes from 0 to 35 against a planned 60, with a material delay. Task 4 goes
            // from 50 to 70 with no delay category.
            await SubmitAsDiscuss(server, folder, 6, "Lay pipes", 35, 0, 60, "material", "pipes on site late");
            await SubmitAsDiscuss(server, folder, 4, "Pour footing", 70, 50, 100, null, "second pour done");
            return Tuple.Create(project, folder);
        }

        internal static async System.Threading.Tasks.Task<PullFieldProgressDialog> OpenPull(Project project)
        {
            Ui.AddIn(project);
            // Show is non-modal, so the test keeps running and can reach the dialog's private
            // state while it is open.
            var dialog = new PullFieldProgressDialog(project);
            dialog.Show();
            // Both conditions are needed: rows alone don't show that the cloud load has finished.
            await Ui.Until(() => Ui.Get<List<PullFieldProgressDialog.MergedTaskRow>>(dialog, "_allRows").Count > 0 && !Ui.Get<bool>(dialog, "_isLoadingCloud"));
            return dialog;
        }

        /// <summary>The reports are listed, each matched to its task by unique id, with its photo.</summary>
        [Fact]
        public void Review_MatchesEachReportToItsTask() => Ui.Pump(async () =>
        {
            var setup = await PublishedWithReports(_server, "Review");
            using (var dialog = await OpenPull(setup.Item1))
            {
                var rows = Ui.Get<List<PullFieldProgressDialog.MergedTaskRow>>(dialog, "_allRows");
                // One row for each of the two reports.
                Assert.Equal(2, rows.Count);
                // Single throws on zero or on several matches, so this also proves that task 6 has
                // exactly one row.
                var pipes = rows.Single(r => r.Submission.TaskId == 6);
                Assert.Equal("Lay pipes", pipes.MatchedTask.Name);
                Assert.Equal(35, pipes.Submission.FieldPercent);
                Assert.Equal(0, pipes.CurrentPercent);
                Assert.Equal("Pour footing", rows.Single(r => r.Submission.TaskId == 4).MatchedTask.Name);
                // The photo URL stored with the report can be fetched back from the server.
                Assert.NotNull(await CloudSyncApiClient.FetchPhotoAsync(pipes.Submission.Photos[0]));
            }
        });

        /// <summary>The selected report is merged into its task, the file saved and the report acknowledged.</summary>
        [Fact]
        public void Merge_WritesThePercentSavesAndAcknowledges() => Ui.Pump(async () =>
        {
            var setup = await PublishedWithReports(_server, "Merge");
            var project = setup.Item1;
            using (var dialog = await OpenPull(project))
            {
                // Each row's Tag holds its MergedTaskRow. Only the row for task 6 is ticked, so
                // task 4's report must be left alone.
                var grid = Ui.Get<DataGridView>(dialog, "gridProgress");
                foreach (DataGridViewRow row in grid.Rows)
                    row.Cells["colChk"].Value = ((PullFieldProgressDialog.MergedTaskRow)row.Tag).Submission.TaskId == 6;
                // Answers Yes in advance to the confirmation that the sync shows.
                Ui.Answer(DialogResult.Yes);
                await Ui.Run(dialog, "btnSync_Click", null, EventArgs.Empty);
            }
            // Task 6 takes the reported 35, while task 4 keeps 50 because its report was not
            // ticked.
            Assert.Equal(35, Convert.ToInt32(project.Tasks[6].PercentComplete));
            Assert.Equal(50, Convert.ToInt32(project.Tasks[4].PercentComplete));
            Assert.True(project.Saved);
            // The saved file on disk, not just the in-memory project, carries the new percent.
            Assert.Contains("percentComplete=\"35\"", File.ReadAllText(project.FullName));
            var pending = await CloudSyncApiClient.GetFieldProgressAsync(setup.Item2, "all");
            // Only task 4's report is still listed, which shows that the merged report was
            // acknowledged.
            Assert.Equal(new[] { 4 }, pending.Items.Select(i => i.TaskId));
        });

        /// <summary>Select Changed Only after Select All leaves only the changed report ticked.</summary>
        [Fact]
        public void SelectChangedOnly_UnticksTheUnchangedReports() => Ui.Pump(async () =>
        {
            string folder = "Changed-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var project = TestProjects.TwoPackages();
            (await PublishAndHistoryTests.Publish(project, folder, "issue")).Dispose();
            await SubmitAsDiscuss(_server, folder, 6, "Lay pipes", 35, 0, 60, "material", "pipes on site late");
            // Task 3's report matches its current percent (100 to 100), so it counts as unchanged.
            await SubmitAsDiscuss(_server, folder, 3, "Excavate", 100, 100, 100, null, "done");
            using (var dialog = await OpenPull(project))
            {
                var grid = Ui.Get<DataGridView>(dialog, "gridProgress");
                Ui.Click(Ui.Get<Control>(dialog, "btnSelectAll"));
                // Select All first ticks every row, so Select Changed Only must untick task 3 and
                // not merely add ticks.
                Ui.Click(Ui.Get<Control>(dialog, "btnSelectChanged"));
                var ticked = grid.Rows.Cast<DataGridViewRow>().Where(r => Equals(r.Cells["colChk"].Value, true))
                    .Select(r => ((PullFieldProgressDialog.MergedTaskRow)r.Tag).Submission.TaskId);
                Assert.Equal(new[] { 6 }, ticked);
            }
        });

        /// <summary>
        /// The ticks are what the dialog acts on. Deselect All unticks every report; Select Changed Only ticks
        /// those whose percent differs from their task's, a downward one too but not the unchanged one; a report
        /// unticked in the grid stays; Request Revision sends back the ticked ones with the reason posted to their tasks.
        /// </summary>
        [Fact]
        public void SendBack_RejectsTheTickedReportsWithTheReason() => Ui.Pump(async () =>
        {
            string folder = "Reject-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var project = TestProjects.TwoPackages();
            (await PublishAndHistoryTests.Publish(project, folder, "issue")).Dispose();
            await SubmitAsDiscuss(_server, folder, 6, "Lay pipes", 35, 0, 60, "material", "pipes on site late");
            // Task 4's report goes down, from 50 to 40, and task 3's stays at 100.
            await SubmitAsDiscuss(_server, folder, 4, "Pour footing", 40, 50, 100, null, "recount of the pour");
            await SubmitAsDiscuss(_server, folder, 3, "Excavate", 100, 100, 100, null, "done");
            using (var dialog = await OpenPull(project))
            {
                var grid = Ui.Get<DataGridView>(dialog, "gridProgress");
                var reject = Ui.Get<Control>(dialog, "btnReject");
                // Sorted, so the assertions don't depend on the grid's row order.
                int[] Ticked() => grid.Rows.Cast<DataGridViewRow>().Where(r => Equals(r.Cells["colChk"].Value, true))
                    .Select(r => ((PullFieldProgressDialog.MergedTaskRow)r.Tag).Submission.TaskId).OrderBy(id => id).ToArray();
                // After loading, only task 6 is ticked: the downward report on task 4 is not,
                // although Select Changed Only ticks it below.
                Assert.Equal(new[] { 6 }, Ticked());

                Ui.Click(Ui.Get<Control>(dialog, "btnDeselectAll"));
                Assert.Empty(Ticked());
                // With nothing ticked, the button text carries no count.
                Assert.Equal("↩ Request Revision", reject.Text);
                Ui.Click(Ui.Get<Control>(dialog, "btnSelectChanged"));
                Assert.Equal(new[] { 4, 6 }, Ticked());
                // Unticking the cell directly updates the button to "(1)", so the count follows
                // the grid's cell values.
                grid.Rows.Cast<DataGridViewRow>().Single(r => ((PullFieldProgressDialog.MergedTaskRow)r.Tag).Submission.TaskId == 6).Cells["colChk"].Value = false;
                Assert.Equal("↩ Request Revision (1)", reject.Text);

                // Presets OK and the reason text for the prompt that Request Revision opens.
                Ui.Answer(DialogResult.OK, "Photo of the second pour missing");
                Ui.Click(reject);
                // Sending back reloads the list: the wait ends when task 4's row has gone, leaving
                // 2 rows, and loading has finished.
                await Ui.Until(() => Ui.Get<List<PullFieldProgressDialog.MergedTaskRow>>(dialog, "_allRows").Count == 2 && !Ui.Get<bool>(dialog, "_isLoadingCloud"));
            }
            var pending = await CloudSyncApiClient.GetFieldProgressAsync(folder, "all");
            // Only the report sent back, on task 4, leaves the pending list. Task 6, unticked by
            // hand, and task 3 remain.
            Assert.Equal(new[] { 3, 6 }, pending.Items.Select(i => i.TaskId).OrderBy(id => id));
            var thread = await CloudSyncApiClient.GetTaskDiscussionAsync(folder, "4");
            // The reason is posted in task 4's discussion thread.
            Assert.Contains(thread.Messages, m => m.Content.Contains("Photo of the second pour missing"));
        });
    }
}
