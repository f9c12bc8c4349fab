using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;
using EVTAREL.Scheduler.Services;
using EVTAREL.Scheduler.UI;
using Xunit;

namespace EVTAREL.Scheduler.Tests.Scheduler.Cloud
{
    [Collection("Cloud")]
    public class PhotosAndCopilotTests
    {
        private readonly CloudServer _server;
        public PhotosAndCopilotTests(CloudServer server) { _server = server; }

        /// <summary>
        /// The AI site-photo scan sends the chosen photo with the schedule's leaf tasks and reports the server's
        /// answer (the stand-in matches nothing, so no rows are added); the site photo viewer shows a report's photo.
        /// </summary>
        [Fact]
        public void PhotoScan_ReportsTheAnswer_AndTheViewerShowsTheReportPhoto() => Ui.Pump(async () =>
        {
            var setup = await FieldProgressTests.PublishedWithReports(_server, "Scan");
            using (var dialog = await FieldProgressTests.OpenPull(setup.Item1))
            {
                string jpg = TestProjects.TempFile(".jpg");
                using (var bitmap = new Bitmap(120, 90)) bitmap.Save(jpg, ImageFormat.Jpeg);
                Ui.AnswerFile(jpg, () => Ui.Answer(DialogResult.OK));
                await Ui.Run(dialog, "OnAiPhotoScanClickedAsync");
                string status = Ui.Get<Label>(dialog, "lblStatusMessage").Text;
                Assert.StartsWith("AI Photo Scan complete — 0 matching tasks.", status);
                Assert.Contains("from the 1 photo(s)", status);
                var rows = Ui.Get<List<PullFieldProgressDialog.MergedTaskRow>>(dialog, "_allRows");
                Assert.Equal(2, rows.Count);

                var shown = Size.Empty;
                Ui.WhenModal(viewer =>
                {
                    var picture = Ui.Get<PictureBox>(viewer, "picMain");
                    if (picture.Image == null) return false;
                    shown = picture.Image.Size;
                    viewer.Close();
                    return true;
                });
                await Ui.Run(dialog, "OpenPhotoViewer", rows.Single(r => r.Submission.TaskId == 6).Submission, 0);
                Assert.Equal(new Size(64, 48), shown);
            }
        });

        /// <summary>The site photos of the selected task are listed on the pane, and a tile opens the full photo in the lightbox, which saves it.</summary>
        [Fact]
        public void TaskPhotos_ListsTheTaskPhotos_AndTheLightboxShowsAndSavesOne() => Ui.Pump(async () =>
        {
            var setup = await FieldProgressTests.PublishedWithReports(_server, "Photos");
            var project = setup.Item1;
            Ui.AddIn(project);
            string saved = TestProjects.TempFile(".jpg");
            var shown = Size.Empty;
            using (var pane = new EVTARELTaskPaneControl())
            {
                pane.CreateControl();
                // As the dashboard hands the selected task on: the linked folder and the project's name, the task's ID and WBS.
                pane.UpdateDiscussionCard(setup.Item2 + "/" + project.Name, "6", "Lay pipes", (string)project.Tasks[6].WBS);
                var strip = Ui.Get<FlowLayoutPanel>(pane, "flpTaskPhotosStrip");
                await Ui.Until(() => strip.Controls.Count == 1 && Ui.All<PictureBox>(strip).Single().Image != null);
                Assert.Equal("1 photo", Ui.Get<Label>(pane, "lblTaskPhotosCountBadge").Text);

                Ui.WhenModal(lightbox =>
                {
                    var picture = Ui.Get<PictureBox>(lightbox, "picFull");
                    if (picture.Image == null) return false;
                    shown = picture.Image.Size;
                    Ui.AnswerFile(saved);
                    lightbox.GetType().GetMethod("BtnSave_Click", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(lightbox, new object[] { null, EventArgs.Empty });
                    lightbox.Close();
                    return true;
                });
                Ui.Click(strip.Controls[0]);
            }
            Assert.Equal(new Size(64, 48), shown);
            using (var image = Image.FromFile(saved)) Assert.Equal(new Size(64, 48), image.Size);
        });

        /// <summary>
        /// The copilot sends the prompt with the schedule and shows the server's answer, the chat history comes
        /// back from the server and undo reports that there is nothing to undo; an action plan, as the copilot client
        /// reads it from an answer, is previewed, approved and applied to the project.
        /// </summary>
        [Fact]
        public void Copilot_ChatsKeepsHistory_AndAppliesAnApprovedPlanToTheProject() => Ui.Pump(async () =>
        {
            string folder = "Copilot-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var project = TestProjects.TwoPackages();
            (await PublishAndHistoryTests.Publish(project, folder, "issue")).Dispose();
            string wbs = project.Tasks[6].WBS;
            using (var pane = new EVTARELTaskPaneControl())
            {
                pane.CreateControl();
                pane.UpdateDiscussionCard(folder + "/" + project.Name, "6", "Lay pipes", wbs);
                var answer = await Ui.Call<AiChatbotExecuteResponseDto>(pane, "SendCopilotPromptAsync", "Which tasks are behind?");
                Assert.True(answer.Success);
                Assert.Contains("read 7 tasks", answer.Summary);

                await Ui.Run(pane, "LoadCopilotHistoryAsync", true);
                var messages = Ui.Get<List<AiChatHistoryItemDto>>(pane, "_copilotMessages");
                Assert.Equal(new[] { "user", "model" }, messages.Select(m => m.Role));
                Assert.Equal("Which tasks are behind?", messages[0].Text);
                await Ui.Run(pane, "ExecuteCopilotUndoRedoAsync", true);
                Assert.StartsWith("ℹ Nothing to undo", messages.Last().Text);

                var plan = AiCopilotApiClient.ParseExecuteResponse("{\"success\":true,\"data\":{\"summary\":\"Rename and extend the pipe laying\",\"actions\":["
                    + "{\"action\":\"update_task\",\"data\":{\"id\":6,\"wbs\":\"" + wbs + "\",\"name\":\"Lay water pipes\",\"duration\":12}}]}}");
                await Ui.Run(pane, "UpdatePendingAiActions", plan.Actions, plan.Summary);
                Ui.WhenModal(preview =>
                {
                    preview.GetType().GetMethod("BtnApply_Click", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(preview, new object[] { null, EventArgs.Empty });
                    return true;
                });
                await Ui.Run(pane, "OpenPendingActionsPreviewAndApply", new object[] { null });
                Assert.StartsWith("✓ Applied 1 change(s)", messages.Last().Text);
            }
            Assert.Equal("Lay water pipes", (string)project.Tasks[6].Name);
            Assert.Equal(12 * 480, Convert.ToInt32(project.Tasks[6].Duration));
        });
    }
}
