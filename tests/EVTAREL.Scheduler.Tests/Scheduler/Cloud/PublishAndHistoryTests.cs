/*
 * Drives the publish, history and compare dialogs and the task pane against the shared cloud
 * server, reaching their private handlers and fields through the Ui helpers inside Ui.Pump, on the
 * one UI thread. The Publish helper is the path every test takes to create revisions. It binds the
 * add-in to the project and loads the dialog's folder list. It then picks or adds the target
 * folder, refreshes the diff card and clicks publish, in that order. The tests then read the
 * server back through CloudSyncApiClient. Each test publishes into its own randomly suffixed
 * folder, so history counts start from zero whatever other tests published.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using EVTAREL.Scheduler.Services;
using EVTAREL.Scheduler.UI;
using Microsoft.Office.Interop.MSProject;
using Task = System.Threading.Tasks.Task;
using Xunit;

namespace EVTAREL.Scheduler.Tests.Scheduler.Cloud
{
    /// <summary>
    /// xUnit supplies the CloudServer through the constructor, and tests in the same named
    /// collection never run in parallel with each other.
    /// </summary>
    [Collection("Cloud")]
    public class PublishAndHistoryTests
    {
        private readonly CloudServer _server;
        public PublishAndHistoryTests(CloudServer server) { _server = server; }

        /// <summary>Publishes the open project through the publish dialog into a new cloud folder.</summary>
        internal static async Task<PublishCloudDialog> Publish(Project project, string folder, string notes)
        {
            // Ui.AddIn either creates the add-in over this project's host application or repoints
            // the existing one to it; this happens before the dialog is constructed.
            Ui.AddIn(project);
            var dialog = new PublishCloudDialog(project);
            // Invokes the private async loader by reflection and awaits it; it fills
            // cboProjectFolder, which the next lines search.
            await Ui.Run(dialog, "InitializeDataAsync");
            var combo = Ui.Get<ComboBox>(dialog, "cboProjectFolder");
            // A folder not yet on the server is not listed on its first publish, so a DTO naming
            // it as both folder and project is added. On later publishes the listed item is found
            // and reused.
            var target = combo.Items.OfType<CloudProjectDto>().FirstOrDefault(p => p.FolderName == folder);
            if (target == null) combo.Items.Add(target = new CloudProjectDto { FolderName = folder, ProjectName = folder });
            combo.SelectedItem = target;
            Ui.Get<TextBox>(dialog, "txtNotes").Text = notes;
            // The first test looks for the newest revision code in the GENERAL discussion thread,
            // which depends on this box being ticked.
            Ui.Get<CheckBox>(dialog, "chkPostDiscussionSummary").Checked = true;
            // Refreshed before publishing, so _currentDiffSummary compares against the last
            // published revision; the first test reads that field after publish.
            await Ui.Run(dialog, "RefreshRevisionDiffCard");
            await Ui.Run(dialog, "OnPublishClickedAsync");
            // The dialog is returned undisposed; each caller disposes it with using or Dispose.
            return dialog;
        }

        /// <summary>Publish uploads the saved file, the revision is listed, the diff and discussion message follow.</summary>
        [Fact]
        public void Publish_ListsTheRevision_DiffsAgainstTheLastPublish_PostsTheDiscussionMessage() => Ui.Pump(async () =>
        {
            // Six hex digits from a fresh GUID give a folder with no history, e.g. "Tower-3fa9c1".
            string folder = "Tower-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var project = TestProjects.TwoPackages();
            // The first publish only sets the baseline; the empty block just disposes the dialog.
            using (var first = await Publish(project, folder, "first issue")) { }

            // One task's progress changes between the two publishes, so the diff is expected to
            // count exactly one progress update.
            project.Tasks[6].PercentComplete = 40;
            using (var second = await Publish(project, folder, "week 4"))
            {
                var diff = Ui.Get<ScheduleRevisionDiffSummary>(second, "_currentDiffSummary");
                Assert.True(diff.HasPreviousBaseline);
                Assert.Equal(1, diff.ProgressUpdatedCount);
            }

            // Revisions come back newest first: two entries, with index 0 being the "week 4"
            // publish.
            var history = await CloudSyncApiClient.GetProjectHistoryAsync(folder);
            Assert.Equal(2, history.Revisions.Count);
            Assert.Equal("week 4", history.Revisions[0].Notes);
            Assert.Equal(CloudServer.Username, history.Revisions[0].PublishedBy);
            var thread = await CloudSyncApiClient.GetTaskDiscussionAsync(folder, "GENERAL");
            // Checks that the discussion summary posted at publish names the newest revision code.
            Assert.Contains(thread.Messages, m => m.Content.Contains(history.Revisions[0].RevisionCode));
        });

        /// <summary>The published folder is listed, resolved from the stamp in the file and reported synced; the switcher stamps another.</summary>
        [Fact]
        public void SyncCard_ResolvesTheStampedFolder_AndTheSwitcherRestampsIt() => Ui.Pump(async () =>
        {
            string folder = "Depot-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var project = TestProjects.TwoPackages();
            (await Publish(project, folder, "issue")).Dispose();

            // Cleared first so the listing reflects the publish just made.
            CloudSyncApiClient.InvalidateProjectsCache();
            var projects = await CloudSyncApiClient.GetProjectsAsync();
            var listed = Assert.Single(projects, p => p.FolderName == folder);

            // Resolves the folder from the project file itself, which publishing stamped.
            Assert.Equal(folder, await CloudSyncApiClient.ResolveProjectFolderAsync(project.FullName, project, false, true));
            // Passes the local file's name, last-write UTC time and SHA-256 hash; the saved file
            // must be reported synced at the same active revision the listing gave.
            var status = await CloudSyncApiClient.GetProjectSyncStatusAsync(folder, Path.GetFileName(project.FullName), File.GetLastWriteTimeUtc(project.FullName), ProjectIdentityService.ComputeSha256(project.FullName));
            Assert.True(status.is_synced);
            Assert.Equal(listed.ActiveRevCode, status.ActiveRevCode);

            // The workspace switcher (behind its Pro gate) writes the chosen folder into another project.
            var other = TestProjects.TwoPackages();
            // The pane built next works on this second, never-published project.
            Ui.AddIn(other);
            using (var pane = new EVTARELTaskPaneControl())
                await Ui.Run(pane, "SelectProjectFolder", folder, listed.ProjectCode, listed.ProjectId, listed.ProjectName);
            Assert.Equal(folder, ProjectIdentityService.ReadEmbeddedMetadata(other).ProjectFolder);
            Assert.Equal(folder, await CloudSyncApiClient.ResolveProjectFolderAsync(other.FullName, other, false, true));
        });

        /// <summary>Published from the pane's Publish button, the card shows the published revision at once.</summary>
        [Fact]
        public void SyncCard_ShowsThePublishedRevisionRightAfterPublish() => Ui.Pump(async () =>
        {
            string folder = "Wharf-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var project = TestProjects.TwoPackages();
            var addIn = Ui.AddIn(project);
            addIn.ShowTaskPaneAndRefresh(project);
            var pane = addIn.TaskPaneForm.TaskPaneControl;
            var badge = Ui.Get<Label>(pane, "lblCloudStatusBadge");
            try
            {
                // Waits for the unpublished state first, so the later badge change can only come
                // from the publish below.
                await Ui.Until(() => badge.Text == "○ Local File (Not Published)");

                // Registered before the click because the pane's click opens the publish dialog
                // modally and does not return until it closes; the handler's timer ticks inside
                // that modal loop.
                Ui.WhenModal(dialog =>
                {
                    var publish = Ui.Get<Control>(dialog, "btnPublish");
                    // Returning false retries on the next tick until the dialog has loaded enough
                    // to enable Publish.
                    if (!publish.Enabled) return false;
                    var target = new CloudProjectDto { FolderName = folder, ProjectName = folder };
                    var combo = Ui.Get<ComboBox>(dialog, "cboProjectFolder");
                    combo.Items.Add(target);
                    combo.SelectedItem = target;
                    // Returning true marks this dialog handled, so it is not answered again.
                    Ui.Click(publish);
                    return true;
                });
                Ui.Click(Ui.Get<Control>(pane, "btnCloudPublish"));

                var history = await CloudSyncApiClient.GetProjectHistoryAsync(folder);
                // The badge must show the newest revision code once the publish has returned.
                await Ui.Until(() => badge.Text == "● Master Schedule In Sync (" + history.Revisions[0].RevisionCode + ")");
            }
            finally
            {
                // Disposed even on failure so the pane form does not stay open on the shared UI
                // thread for the next test.
                addIn.TaskPaneForm.Dispose();
            }
        });

        /// <summary>The history dialog lists the revisions, opens one in Project and saves one as a file.</summary>
        [Fact]
        public void History_OpensARevisionInProject_AndSavesItAsAFile() => Ui.Pump(async () =>
        {
            string folder = "Quay-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var project = TestProjects.TwoPackages();
            (await Publish(project, folder, "issue")).Dispose();
            var app = (Microsoft.Office.Interop.MSProject.Application)project.Application;

            using (var dialog = new CloudHistoryDialog(project))
            {
                // Shown modelessly so the test keeps running while the dialog loads its revisions.
                dialog.Show();
                var revisions = Ui.Get<ListView>(dialog, "lstRevisions");
                // The list fills asynchronously; the loop waits on the message loop instead of
                // reading it at once.
                await Ui.Until(() => revisions.Items.Count > 0);
                Assert.Equal(1, revisions.Items.Count);
                revisions.Items[0].Selected = true;
                await Ui.Run(dialog, "OnOpenInProjectClickedAsync");
            }
            // Opening a revision makes it the host's active project, under the folder's
            // CloudRevisions cache path.
            string opened = app.ActiveProject.FullName;
            Assert.NotEqual(project.FullName, opened);
            Assert.Contains(Path.Combine("EVTAREL.Scheduler", "CloudRevisions", folder), opened);
            // The opened file must hold the fixture's own task content, not just exist.
            Assert.Equal("Pour footing", app.ActiveProject.Tasks[4].Name);

            var history = await CloudSyncApiClient.GetProjectHistoryAsync(folder);
            string saved = TestProjects.TempFile(".xml");
            // The downloaded backup must be byte-identical to the file the dialog opened.
            await CloudSyncApiClient.DownloadRevisionAsync(folder, history.Backups[0].Filename, saved);
            Assert.Equal(File.ReadAllBytes(opened), File.ReadAllBytes(saved));
        });

        /// <summary>Two revisions compared in the compare dialog: KPIs, diff rows, CSV.</summary>
        [Fact]
        public void Compare_TwoRevisions_FillsTheKpisAndTheDiffGrid() => Ui.Pump(async () =>
        {
            string folder = "Mill-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var project = TestProjects.TwoPackages();
            (await Publish(project, folder, "issue")).Dispose();
            // Project durations are in minutes, so 10 × 480 = 4800 is ten 8-hour days.
            project.Tasks[4].Duration = 10 * 480;
            // With an expected delta of 30, the first revision had 50% on this task: 80 − 50 = 30.
            project.Tasks[4].PercentComplete = 80;
            (await Publish(project, folder, "slip")).Dispose();
            var history = await CloudSyncApiClient.GetProjectHistoryAsync(folder);

            // Revisions are newest first, so [1] is the earlier "issue" and [0] the later "slip".
            using (var dialog = new CloudRevisionCompareDialog(folder, history.Revisions, history.Revisions[1], history.Revisions[0]))
            {
                await Ui.Run(dialog, "RunCompareAsync");
                var data = Ui.Get<CloudRevisionCompareDto>(dialog, "_currentCompare");
                Assert.Equal("DELAYED", data.Variance.OverallStatus);
                Assert.Equal(7, data.Variance.FinishDateDeltaDays);
                var pour = Assert.Single(data.TasksDiff, t => t.Name == "Pour footing");
                Assert.Equal("MODIFIED", pour.DiffType);
                Assert.Equal(30, pour.DeltaActualPercent);
                var grid = Ui.Get<DataGridView>(dialog, "gridDiff");
                // Checks that the diff is also rendered, not only held in _currentCompare.
                Assert.Contains(grid.Rows.Cast<DataGridViewRow>(), r => r.Cells.Cast<DataGridViewCell>().Any(c => Equals(c.Value, "Pour footing")));
            }
        });
    }
}
