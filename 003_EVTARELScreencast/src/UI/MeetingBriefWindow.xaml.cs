/*
 * Shows a finished recording's details and lets the user turn it into a brief, edit it, copy it,
 * and post it to a linked thread. The constructor resolves the target thread once and fills in the
 * header; generating and posting each create a short-lived MeetingBriefClient and pass it the same
 * project and task context. Two flags are set by user actions during the dialog's life, and
 * OnClosed reads them to decide whether the local WAV is removed.
 */
using System;
using System.Windows;
using System.Windows.Input;
using EVTAREL.Screencast.Audio;
using EVTAREL.Screencast.Services;

namespace EVTAREL.Screencast.UI;

/// <summary>
/// Luxury glass modal for the Meeting Audio Recorder (post-call):
///   • WAV verified on disk (duration + size)
///   • manual Generate AI Meeting Brief (server transcribe + summarize)
///   • shows generated brief, allows edit, posts to linked EVTAREL Discuss thread
///   • on modal close, if the brief was posted to Discuss and the folder was not opened, the local WAV is deleted (privacy / disk)
/// </summary>
public partial class MeetingBriefWindow : Window
{
    private readonly MeetingRecordingArtifact _artifact;
    private readonly string _serverUrl;
    private readonly string? _bearerToken;
    private readonly string? _projectFile;
    private readonly string? _taskId;
    private readonly string? _taskName;
    private readonly string? _wbs;
    private readonly string? _threadId;
    private bool _postedToDiscuss;
    private bool _userOpenedFolder;

    public MeetingBriefWindow(
        MeetingRecordingArtifact artifact,
        string serverUrl,
        string? bearerToken,
        string? projectFile,
        string? taskId,
        string? taskName,
        string? wbs)
    {
        InitializeComponent();

        // Only the artifact is required. The other context may be null, and the thread id resolved
        // from it decides whether the server features are offered.
        _artifact = artifact ?? throw new ArgumentNullException(nameof(artifact));
        _serverUrl = serverUrl ?? string.Empty;
        // Coalesced to empty, so the whitespace check below handles a missing token the same way
        // as a null one.
        _bearerToken = bearerToken ?? string.Empty;
        _projectFile = projectFile;
        _taskId = taskId;
        _taskName = taskName;
        _wbs = wbs;
        _threadId = MeetingBriefClient.ResolveTargetThreadId(_projectFile, _taskId);

        // This converts bytes to binary megabytes, so 25,165,824 bytes shows as 24.00 MB.
        var sizeMb = _artifact.SizeBytes / (1024.0 * 1024.0);
        TxtRecordingTitle.Text = System.IO.Path.GetFileName(_artifact.FilePath);
        TxtRecordingMeta.Text = $"Duration {_artifact.Duration:mm\\:ss} • {sizeMb:0.00} MB WAV (16kHz Mono)" +
            (_artifact.ReachedSizeLimit ? " • Reached 24 MB cap" : string.Empty);

        // Generating and posting both need a thread id and a token. Without them both buttons are
        // disabled, while Copy and Open Folder stay usable.
        if (!string.IsNullOrWhiteSpace(_threadId) && !string.IsNullOrWhiteSpace(_bearerToken))
        {
            TxtThreadTarget.Text = $"Target thread: {_threadId}";
            BtnPostToDiscuss.ToolTip = $"Post brief into {_threadId}";
        }
        else
        {
            TxtThreadTarget.Text = "No project discussion context linked (Copy & WAV export still available).";
            BtnGenerateBrief.IsEnabled = false;
            BtnGenerateBrief.ToolTip = "Start the call from a project/task to enable server transcription & brief posting.";
            BtnPostToDiscuss.IsEnabled = false;
            BtnPostToDiscuss.ToolTip = "No project thread context available.";
        }
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            // DragMove can throw if the button state changes before it runs, and a failed drag is
            // simply ignored.
            try { DragMove(); } catch { }
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void BtnOpenFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (System.IO.File.Exists(_artifact.FilePath))
            {
                // This is set only when the file exists and the folder is actually opened.
                // OnClosed then keeps the WAV, since the user chose to look at it.
                _userOpenedFolder = true;
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{_artifact.FilePath}\"")
                {
                    UseShellExecute = true,
                });
            }
        }
        catch { }
    }

    private void BtnCopyBrief_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // With no brief yet, this copies an empty string instead of passing null.
            Clipboard.SetText(TxtBriefMarkdown.Text ?? string.Empty);
            TxtStatusMessage.Text = "Copied meeting brief to clipboard.";
        }
        catch { }
    }

    private async void BtnGenerateBrief_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_threadId))
        {
            return;
        }

        // Both buttons are disabled while the request runs so it can't be started twice. The
        // finally block re-enables only Generate, and Post comes back only after a successful
        // result.
        BtnGenerateBrief.IsEnabled = false;
        BtnPostToDiscuss.IsEnabled = false;
        try
        {
            using var client = new MeetingBriefClient(_serverUrl, _bearerToken);
            // The Progress is created on the UI thread, so its callbacks update the status text on
            // that thread.
            var progress = new System.Progress<string>(msg => TxtStatusMessage.Text = msg);
            var result = await client.UploadTranscribeAndSummarizeAsync(
                _artifact,
                _threadId,
                _projectFile,
                _taskId,
                _taskName,
                _wbs,
                progress);

            TxtBriefMarkdown.Text = result.BriefMarkdown;
            BtnPostToDiscuss.IsEnabled = true;
            // When the result used the fallback transcript, the box holds the plain transcript
            // instead of a summary, and the message says so.
            TxtStatusMessage.Text = result.UsedFallbackTranscript
                ? "Transcribed verbatim transcript ready (edit and click Post)."
                : "AI Meeting Brief ready! Review and click 'Post to EVTAREL Discuss'.";
        }
        catch (Exception ex)
        {
            TxtStatusMessage.Text = $"Failed: {ex.Message}";
            ScreencastLuxuryDialog.Show(this, ex.Message, "AI Meeting Brief",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            BtnGenerateBrief.IsEnabled = true;
        }
    }

    private async void BtnPostToDiscuss_Click(object sender, RoutedEventArgs e)
    {
        // The edited and trimmed text is posted, not the original server result.
        var brief = (TxtBriefMarkdown.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(brief) || string.IsNullOrWhiteSpace(_threadId))
        {
            return;
        }

        BtnPostToDiscuss.IsEnabled = false;
        TxtStatusMessage.Text = "Posting brief to EVTAREL Discuss...";
        try
        {
            using var client = new MeetingBriefClient(_serverUrl, _bearerToken);
            await client.PostMeetingBriefMessageAsync(
                _threadId,
                brief,
                _projectFile,
                _taskId,
                _taskName,
                _wbs);
            // This is set only after the post succeeds. It is the condition that allows OnClosed
            // to delete the WAV.
            _postedToDiscuss = true;
            TxtStatusMessage.Text = $"Posted brief to {_threadId}!";
        }
        catch (Exception ex)
        {
            // Post is re-enabled only after a failure. After a success it stays disabled, so the
            // same brief isn't posted twice.
            BtnPostToDiscuss.IsEnabled = true;
            TxtStatusMessage.Text = $"Post failed: {ex.Message}";
            ScreencastLuxuryDialog.Show(this, ex.Message, "AI Meeting Brief",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        if (_postedToDiscuss && !_userOpenedFolder && !string.IsNullOrWhiteSpace(_artifact.FilePath))
        {
            try
            {
                // A trailing separator is added so the prefix test matches only files inside the
                // recordings directory. For example, a base of C:\Rec becomes C:\Rec\, which does
                // not match C:\Rec2\a.wav.
                var baseDir = System.IO.Path.GetFullPath(MeetingAudioRecorder.GetDefaultRecordingsDir())
                    .TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar)
                    + System.IO.Path.DirectorySeparatorChar;
                var full = System.IO.Path.GetFullPath(_artifact.FilePath);
                // Deletion is limited to files under the default recordings directory, compared
                // case-insensitively. Any failure is ignored because the window is already closed.
                if (full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase) && System.IO.File.Exists(full))
                {
                    System.IO.File.Delete(full);
                }
            }
            catch { }
        }
    }
}
