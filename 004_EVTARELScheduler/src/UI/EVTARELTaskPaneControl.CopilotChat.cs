/*
 * Runs the pane's chat loop with the assistant. A prompt records a user turn, sends a snapshot of
 * the open schedule with its cloud file name, and adds the reply, up to three suggestion buttons
 * and the filtered proposed actions to instance state. `_copilotMessages` is the one transcript:
 * sends, history loads, undo/redo notes and apply summaries all write to it, and
 * `RenderCopilotTranscript` redraws its tail. Proposed actions reach Microsoft Project only
 * through `OpenPendingActionsPreviewAndApply`, after the preview dialog returns an approved
 * selection. Each network call turns the busy state on before its try block and off in its finally
 * block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using Microsoft.Office.Tools.Ribbon;
using EVTAREL.Scheduler.Services;
using EVTAREL.Scheduler.Models;
using EVTAREL.Scheduler.Utilities;
using EVTAREL.Scheduler.Calculations;
using EVTAREL.Scheduler.Constants;
using EVTAREL.Scheduler.UI.Theming;
using System.Globalization;
using WinFormsTimer = System.Windows.Forms.Timer;

namespace EVTAREL.Scheduler.UI
{
    public partial class EVTARELTaskPaneControl : UserControl
    {
        /// <summary>
        /// These fonts are static, created once per process and shared by every instance of the
        /// pane, so code that draws with them must never dispose them.
        /// </summary>
        private static readonly Font _emojiIconFont = new Font("Segoe UI Emoji", 9.5f, FontStyle.Regular);
        private static readonly Font _badgeFontSmall = new Font("Segoe UI", 6.5f, FontStyle.Bold);
        private static readonly Font _badgeFont85Bold = new Font("Segoe UI", 8.5f, FontStyle.Bold);
        private static readonly Font _badgeFont80Bold = new Font("Segoe UI", 8.0f, FontStyle.Bold);
        private static readonly Font _packageEmptyFont85Regular = new Font("Segoe UI", 8.5f, FontStyle.Regular);
        private static readonly Font _packageBadgeFont75Bold = new Font("Segoe UI", 7.5f, FontStyle.Bold);
        private static readonly Font _packageMetricsFont80Regular = new Font("Segoe UI", 8.0f, FontStyle.Regular);
        private static readonly Font _modeToggleFont725Bold = new Font("Segoe UI", 7.25f, FontStyle.Bold);
        private static readonly Font _outlineCaptionFont75Bold = new Font("Segoe UI", 7.5f, FontStyle.Bold);
        private static readonly Font _outlineCountFont725Regular = new Font("Segoe UI", 7.25f, FontStyle.Regular);
        private static readonly Font _wbsTagFont725Bold = new Font("Segoe UI", 7.25f, FontStyle.Bold);
        private static readonly Font _copilotSuggestionFont725Regular = new Font("Segoe UI", 7.25f, FontStyle.Regular);
        private static readonly Font _transcriptBodyFont825Regular = new Font("Segoe UI", 8.25f, FontStyle.Regular);

        /// <summary>
        /// Serves as the lock for the static caches below; `Dictionary` is not thread-safe, so any
        /// access from more than one thread has to hold this lock.
        /// </summary>
        private static readonly object _discussCacheSync = new object();
        /// <summary>
        /// Keys compare with ordinal case-insensitivity, so "T1" and "t1" share one entry.
        /// </summary>
        private static readonly Dictionary<string, int> _taskUnreadCountCache = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> _taskLastSnippetCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds three entries, the same cap that `UpdateCopilotSuggestions` applies to suggestions
        /// from a response.
        /// </summary>
        private static readonly string[] DefaultCopilotQuickPrompts = new string[]
        {
            "Why is critical path delayed?",
            "3-week recovery plan",
            "Audit schedule risks"
        };

        /// <summary>
        /// Static and volatile, so one value is shared by every pane instance, and a write from any
        /// thread is seen by later reads on other threads.
        /// </summary>
        public static volatile bool IsFollowSelectionOutboundEnabled = true;

        /// <summary>
        /// Carries the results of one dashboard load together; a failed package load travels as a
        /// value in `PackagesError` beside the S-curve instead of being thrown.
        /// </summary>
        private sealed class DashboardSCurvePayload
        {
            public SCurveResult SCurve { get; set; }
            public List<WorkPackageScope> Packages { get; set; }
            public Exception PackagesError { get; set; }
            public List<OutlineLevelSummary> AvailableOutlineLevels { get; set; }
            public int ResolvedOutlineLevel { get; set; }
            public WorkPackageViewMode ViewMode { get; set; }
        }

        private sealed partial class TaskPhotoLightboxDialog : Form
        {
            /// <summary>
            /// Never null after construction; a null argument becomes an empty list.
            /// </summary>
            private readonly List<TaskPhotoItemDto> _photos;
            private int _index;
            private readonly string _taskLabel;
            private CancellationTokenSource _loadCts;

            private Label lblTitle;
            private Label lblMeta;
            private Label lblCounter;
            private PictureBox picFull;
            private Label lblLoading;
            private Label lblCaption;
            private PillButton btnPrev;
            private PillButton btnNext;
            private PillButton btnSave;
            private PillButton btnClose;

            /// <summary>
            /// Clamps the start index into the photo range. With 5 photos, 9 becomes 4 and -2
            /// becomes 0. With no photos the index is 0 even though no item exists, so the photo
            /// loader has to cope with an empty list.
            /// </summary>
            public TaskPhotoLightboxDialog(List<TaskPhotoItemDto> photos, int initialIndex, string taskLabel)
            {
                _photos = photos ?? new List<TaskPhotoItemDto>();
                _index = Math.Max(0, Math.Min(initialIndex, Math.Max(0, _photos.Count - 1)));
                _taskLabel = string.IsNullOrWhiteSpace(taskLabel) ? "Task Site Photos" : taskLabel;
                InitializeLightboxUi();
                // Loading the first photo waits for the Load event, so it runs after
                // `InitializeLightboxUi` has built the controls and the form is being shown.
                Load += async (s, e) => await LoadCurrentPhotoAsync();
            }
        }

        /// <summary>
        /// Returns null for a blank prompt, after cancellation and after an exception. Sign-in and
        /// failure responses are returned as they are, after a note is added to the transcript.
        /// Only a successful response replaces suggestions and pending actions.
        /// </summary>
        private async Task<EVTAREL.Scheduler.Services.AiChatbotExecuteResponseDto> SendCopilotPromptAsync(string prompt)
        {
            var cleanPrompt = (prompt ?? string.Empty).Trim();
            // A blank prompt returns here before anything is cancelled, so a request already in
            // flight keeps running.
            if (string.IsNullOrEmpty(cleanPrompt)) return null;

            // Cancel any existing request safely before establishing fresh context
            if (_copilotCts != null)
            {
                // Errors from cancelling or disposing the old source are ignored, and the field is
                // cleared so it never points at a disposed source.
                try { _copilotCts.Cancel(); _copilotCts.Dispose(); } catch { }
                _copilotCts = null;
            }

            // The field lets a later send cancel this request. The local `cts` keeps this call's
            // token even after the field has been replaced.
            var cts = new System.Threading.CancellationTokenSource();
            _copilotCts = cts;

            // The user turn is added and drawn on the UI thread before any network wait, so the
            // prompt appears at once and the input box is emptied.
            SafeInvoke(() =>
            {
                if (txtCopilotPrompt != null) txtCopilotPrompt.Text = string.Empty;
                _copilotMessages.Add(new EVTAREL.Scheduler.Services.AiChatHistoryItemDto
                {
                    Role = "user",
                    Text = cleanPrompt,
                    Timestamp = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
                });
                RenderCopilotTranscript();
            });

            // Set just before the try block, so the finally block clears it whichever branch
            // returns, unless a newer request has taken over.
            SetCopilotBusy(true, "Sending active schedule context to Gemini 4...");

            try
            {
                // A fresh snapshot and file name are gathered for every send. The request gets
                // only `cts.Token`, so cancelling that source aborts this call with
                // `OperationCanceledException`.
                var snapshot = await EnsureActiveSnapshotAsync();
                var cloudFilename = ResolveActiveCloudScheduleFilename();
                var response = await AiCopilotApiClient.ExecuteChatbotAsync(
                    AiCopilotApiClient.BuildExecuteRequestFromSnapshot(cleanPrompt, cloudFilename, snapshot, "default", false, 1500),
                    null, null, null, cts.Token);

                // If the pane was disposed during the await, the response is returned without
                // touching any control.
                if (this.IsDisposed) return response;

                // Sign-in is checked before success, so a sign-in response shows the banner and a
                // lock-prefixed note instead of the generic failure text.
                if (response != null && response.AuthRequired)
                {
                    SafeInvoke(() =>
                    {
                        ShowCopilotAuthBanner(true, response.Error);
                        _copilotMessages.Add(new EVTAREL.Scheduler.Services.AiChatHistoryItemDto
                        {
                            Role = "model",
                            Text = "🔐 " + response.Error
                        });
                        RenderCopilotTranscript();
                        SetCopilotStatus("EVTAREL Suite sign-in required for Gemini 4 AI Copilot.");
                    });
                    return response;
                }

                // The server's error text is preferred over the fallback. Suggestions and pending
                // actions are left as they were, so earlier proposals stay available.
                if (response == null || !response.Success)
                {
                    string errText = response != null && !string.IsNullOrWhiteSpace(response.Error)
                        ? response.Error
                        : "AI Copilot request failed.";
                    SafeInvoke(() =>
                    {
                        _copilotMessages.Add(new EVTAREL.Scheduler.Services.AiChatHistoryItemDto
                        {
                            Role = "model",
                            Text = "⚠ " + errText
                        });
                        RenderCopilotTranscript();
                        SetCopilotStatus("AI request failed.");
                    });
                    return response;
                }

                // A success hides the sign-in banner. A zero or negative thinking time is stored
                // as null, and null actions become an empty list so later readers need no null
                // check.
                SafeInvoke(() =>
                {
                    ShowCopilotAuthBanner(false, null);
                    _copilotMessages.Add(new EVTAREL.Scheduler.Services.AiChatHistoryItemDto
                    {
                        Role = "model",
                        Text = response.ExplanationText,
                        ThoughtProcess = response.ThoughtProcess,
                        ThinkingMs = response.ThinkingMs > 0 ? (int?)response.ThinkingMs : null,
                        Actions = response.Actions ?? new List<EVTAREL.Scheduler.Services.AiScheduleActionDto>(),
                        Timestamp = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
                    });

                    // Populate suggestions & pending actions
                    UpdateCopilotSuggestions(response.Suggestions);
                    // Pending actions are replaced even when this response has none, which hides
                    // the preview panel. Both updates run before the transcript render so the card
                    // layout is current.
                    UpdatePendingAiActions(response.Actions, response.Summary);
                    RenderCopilotTranscript();

                    // ThinkingMs 2340 gives " (2.3s)"; 0 gives an empty string, so the status ends
                    // right after "responded".
                    string thinking = response.ThinkingMs > 0
                        ? string.Format(CultureInfo.InvariantCulture, " ({0:0.0}s)", response.ThinkingMs / 1000.0)
                        : string.Empty;
                    SetCopilotStatus("Gemini 4 responded" + thinking + ".");
                    });
                return response;
            }
            catch (OperationCanceledException)
            {
                // Cancellation adds no transcript entry and returns null; the status line changes
                // only when no newer request has replaced this one.
                if (ReferenceEquals(_copilotCts, cts)) SetCopilotStatus("Cancelled.");
                return null;
            }
            catch (Exception ex)
            {
                // Any other exception becomes a warning-prefixed assistant turn that carries the
                // exception message.
                SafeInvoke(() =>
                {
                    _copilotMessages.Add(new EVTAREL.Scheduler.Services.AiChatHistoryItemDto
                    {
                        Role = "model",
                        Text = "⚠ " + ex.Message
                    });
                    RenderCopilotTranscript();
                    SetCopilotStatus("Error contacting AI Copilot.");
                });
                return null;
            }
            finally
            {
                // Runs on every path, including the early returns above; a request replaced by a
                // newer one leaves the busy state to that one.
                if (ReferenceEquals(_copilotCts, cts)) SetCopilotBusy(false, null);
            }
        }

        /// <summary>
        /// Replaces the local transcript with the server's history for the current cloud file.
        /// Without `force`, a file already loaded is skipped; the drawer's reload passes true.
        /// </summary>
        private async Task LoadCopilotHistoryAsync(bool force)
        {
            var cloudFilename = ResolveActiveCloudScheduleFilename();
            if (string.IsNullOrWhiteSpace(cloudFilename))
            {
                SetCopilotStatus("Open a cloud-linked project to load AI chat history.");
                return;
            }

            // The comparison ignores case, so the same file name in different casing counts as
            // already loaded.
            if (!force && string.Equals(cloudFilename, _lastCopilotHistoryFile, StringComparison.OrdinalIgnoreCase))
            {
                return; // already loaded for this file
            }

            SetCopilotBusy(true, "Loading AI chat history...");
            try
            {
                var hist = await AiCopilotApiClient.GetChatHistoryAsync(cloudFilename, 30);
                // Stops before touching controls if the pane was disposed during the await.
                if (this.IsDisposed) return;

                // Sign-in and failure responses leave `_lastCopilotHistoryFile` unchanged, so the
                // next non-forced call tries again.
                if (hist != null && hist.AuthRequired)
                {
                    SafeInvoke(() =>
                    {
                        ShowCopilotAuthBanner(true, hist.Error);
                        SetCopilotStatus("Sign in to EVTAREL Suite to sync AI chat history.");
                    });
                    return;
                }

                if (hist == null || !hist.Success)
                {
                    SafeInvoke(() => SetCopilotStatus(hist != null && !string.IsNullOrWhiteSpace(hist.Error) ? hist.Error : "History unavailable."));
                    return;
                }

                // Recorded only after a successful response, marking this file as loaded for later
                // non-forced calls.
                _lastCopilotHistoryFile = cloudFilename;
                SafeInvoke(() =>
                {
                    ShowCopilotAuthBanner(false, null);
                    // Clearing drops every local-only entry, such as undo notes or apply summaries
                    // not yet stored on the server.
                    _copilotMessages.Clear();
                    if (hist.History != null)
                    {
                        _copilotMessages.AddRange(hist.History);
                    }

                    // Only the newest assistant turn's actions are restored. If that turn has
                    // none, pending actions are cleared even when an older turn proposed some.
                    var lastModel = _copilotMessages.LastOrDefault(m => string.Equals(m.Role, "model", StringComparison.OrdinalIgnoreCase));
                    if (lastModel != null && lastModel.Actions != null && lastModel.Actions.Count > 0)
                    {
                        UpdatePendingAiActions(lastModel.Actions, "Restored from recent AI chat turn");
                    }
                    else
                    {
                        UpdatePendingAiActions(null, string.Empty);
                    }

                    RenderCopilotTranscript();
                    // Reports the full number of messages loaded; the transcript shows only the
                    // last 12.
                    SetCopilotStatus(string.Format(CultureInfo.InvariantCulture, "Loaded {0} history message(s).", _copilotMessages.Count));
                });
            }
            catch (Exception ex)
            {
                SafeInvoke(() => SetCopilotStatus("History error: " + ex.Message));
            }
            finally
            {
                SetCopilotBusy(false, null);
            }
        }

        /// <summary>
        /// Asks the server to undo or redo its latest checkpoint for the cloud file, then records
        /// the outcome as a transcript note. This method itself writes nothing to the open project.
        /// </summary>
        private async Task ExecuteCopilotUndoRedoAsync(bool isUndo)
        {
            var cloudFilename = ResolveActiveCloudScheduleFilename();
            if (string.IsNullOrWhiteSpace(cloudFilename))
            {
                EvtarelCornerToast.ShowInfo(
                    "EVTAREL AI Copilot",
                    "Please open a cloud-linked project before running AI Undo/Redo.",
                    EVTAREL.Scheduler.Utilities.WindowWrapper.GetProjectWindow() ?? (IWin32Window)this,
                    3200);
                return;
            }

            string verb = isUndo ? "Undo" : "Redo";
            // Appending "ing" to the verb gives "Undoing" or "Redoing".
            SetCopilotBusy(true, verb + "ing cloud AI checkpoint...");

            try
            {
                var resp = isUndo
                    ? await AiCopilotApiClient.UndoAsync(cloudFilename)
                    : await AiCopilotApiClient.RedoAsync(cloudFilename);

                if (this.IsDisposed) return;

                if (resp != null && resp.AuthRequired)
                {
                    SafeInvoke(() =>
                    {
                        ShowCopilotAuthBanner(true, resp.Error);
                        SetCopilotStatus("EVTAREL Suite sign-in required for AI " + verb + ".");
                    });
                    return;
                }

                // Without a server error, the fallback reads "Nothing to undo." or "Nothing to
                // redo.", and it goes both to the transcript and to the status line.
                if (resp == null || !resp.Success)
                {
                    string err = resp != null && !string.IsNullOrWhiteSpace(resp.Error)
                        ? resp.Error
                        : "Nothing to " + verb.ToLowerInvariant() + ".";
                    SafeInvoke(() =>
                    {
                        _copilotMessages.Add(new EVTAREL.Scheduler.Services.AiChatHistoryItemDto
                        {
                            Role = "model",
                            Text = "ℹ " + err
                        });
                        RenderCopilotTranscript();
                        SetCopilotStatus(err);
                    });
                    return;
                }

                // An undo with Prompt "Shift task", TaskCount 4 and LinkCount 2 gives "↩ Reverted
                // cloud checkpoint: Shift task (4 task(s), 2 link(s))."; an empty prompt reads
                // "previous AI action".
                string msg = string.Format(
                    CultureInfo.InvariantCulture,
                    "{0} {1} cloud checkpoint: {2} ({3} task(s), {4} link(s)).",
                    isUndo ? "↩" : "↪",
                    isUndo ? "Reverted" : "Restored",
                    string.IsNullOrWhiteSpace(resp.Prompt) ? "previous AI action" : resp.Prompt,
                    resp.TaskCount,
                    resp.LinkCount);

                SafeInvoke(() =>
                {
                    ShowCopilotAuthBanner(false, null);
                    _copilotMessages.Add(new EVTAREL.Scheduler.Services.AiChatHistoryItemDto
                    {
                        Role = "model",
                        Text = msg
                    });
                    RenderCopilotTranscript();
                    SetCopilotStatus(msg);
                });
            }
            catch (Exception ex)
            {
                // An exception updates only the status line, and unlike a failure response it adds
                // no transcript entry.
                SafeInvoke(() => SetCopilotStatus(verb + " failed: " + ex.Message));
            }
            finally
            {
                SetCopilotBusy(false, null);
            }
        }

        /// <summary>
        /// Rebuilds the suggestion buttons. The stored list is cleared even when the panel does not
        /// exist, so a stale suggestion never survives a new response.
        /// </summary>
        private void UpdateCopilotSuggestions(List<string> suggestions)
        {
            _copilotSuggestions.Clear();
            if (flpCopilotSuggestions == null) return;

            var oldSuggestionControls = flpCopilotSuggestions.Controls.Cast<Control>().ToList();
            flpCopilotSuggestions.Controls.Clear();
            foreach (var oldCtl in oldSuggestionControls) oldCtl.Dispose();
            if (suggestions != null)
            {
                // `Take(3)` runs before the blank check, so blank items still use up slots: ["",
                // "a", "b", "c"] yields only "a" and "b".
                foreach (var sug in suggestions.Take(3))
                {
                    if (!string.IsNullOrWhiteSpace(sug))
                    {
                        string clean = sug.Trim();
                        _copilotSuggestions.Add(clean);
                        // Width is the measured text plus 16, capped at 190: text measuring 120
                        // gives 136, and text measuring 200 gives 190.
                        System.Drawing.Font sugFont = _copilotSuggestionFont725Regular;
                        PillButton btnSug = new PillButton
                        {
                            Text = clean,
                            Font = sugFont,
                            Height = 22,
                            Width = Math.Min(190, System.Windows.Forms.TextRenderer.MeasureText(clean, sugFont).Width + 16),
                NormalBackColor = EVTAREL.Scheduler.UI.Theming.EvtarelDesignTokens.GreySurface,
                HoverBackColor = EVTAREL.Scheduler.UI.Theming.EvtarelDesignTokens.BluePillBg,
                NormalForeColor = EVTAREL.Scheduler.UI.Theming.EvtarelDesignTokens.BluePrimary,
                            BorderColor = EVTAREL.Scheduler.UI.Theming.EvtarelDesignTokens.BlueBorder,
                            BorderWidth = 1f,
                            Margin = new System.Windows.Forms.Padding(0, 0, 5, 3)
                        };
                        // The handler captures the trimmed text and ignores clicks while a request
                        // is busy, so a suggestion cannot start a second send during one already
                        // running.
                        btnSug.Click += (sender, args) =>
                        {
                            if (!_isCopilotBusy)
                            {
                                SendCopilotPromptAsync(clean).SafeFireAndForget("CopilotSuggestionClick");
                            }
                        };
                        flpCopilotSuggestions.Controls.Add(btnSug);
                    }
                }
            }
            // The panel is shown only when at least one button was added.
            flpCopilotSuggestions.Visible = flpCopilotSuggestions.Controls.Count > 0;
            LayoutAiCopilotCardInternals();
        }

        /// <summary>
        /// Stores the proposed actions that can change the schedule. Nulls and actions named
        /// "message" or "save_rule", in any case, are dropped: [message, shift_task, SAVE_RULE]
        /// keeps one. The fields are set before the control check, so the apply path sees them even
        /// before the panel exists.
        /// </summary>
        private void UpdatePendingAiActions(List<EVTAREL.Scheduler.Services.AiScheduleActionDto> actions, string summary)
        {
            _pendingAiActions = actions != null
                ? actions.Where(a => a != null && !string.Equals(a.Action, "message", StringComparison.OrdinalIgnoreCase) && !string.Equals(a.Action, "save_rule", StringComparison.OrdinalIgnoreCase)).ToList()
                : new List<EVTAREL.Scheduler.Services.AiScheduleActionDto>();
            _pendingAiSummary = summary ?? string.Empty;

            if (pnlCopilotPendingActions == null || btnCopilotPreviewApply == null) return;

            if (_pendingAiActions.Count > 0)
            {
                // The button text carries the filtered count, not the raw count from the response.
                btnCopilotPreviewApply.Text = string.Format(CultureInfo.InvariantCulture, "👁 Preview & Apply {0} Proposed Change(s)...", _pendingAiActions.Count);
                pnlCopilotPendingActions.Visible = true;
            }
            else
            {
                pnlCopilotPendingActions.Visible = false;
            }
            // The card is laid out again after the panel's visibility changes.
            LayoutAiCopilotCardInternals();
        }

        /// <summary>
        /// Redraws the whole transcript from `_copilotMessages` on every call. Every role other
        /// than "user" is labelled as the assistant, so status notes and apply summaries show under
        /// that label.
        /// </summary>
        private void RenderCopilotTranscript()
        {
            if (rtbCopilotTranscript == null || rtbCopilotTranscript.IsDisposed) return;
            rtbCopilotTranscript.SuspendLayout();
            try
            {
                rtbCopilotTranscript.Clear();
                // An empty list shows only an italic placeholder; the finally block still resumes
                // layout after this early return.
                if (_copilotMessages.Count == 0)
                {
                    rtbCopilotTranscript.SelectionColor = EVTAREL.Scheduler.UI.Theming.EvtarelDesignTokens.GreyMuted;
                    rtbCopilotTranscript.SelectionFont = new System.Drawing.Font("Segoe UI", 8.25f, System.Drawing.FontStyle.Italic);
                    rtbCopilotTranscript.AppendText("Gemini 4 is ready. Ask about critical path delays, recovery plans, or schedule edits — all MS Project mutations require your preview approval.");
                    return;
                }

                // Only the last 12 messages are drawn: with 20 messages drawing starts at index 8
                // and ends at 19.
                int startIdx = Math.Max(0, _copilotMessages.Count - 12);
                for (int i = startIdx; i < _copilotMessages.Count; i++)
                {
                    var msg = _copilotMessages[i];
                    bool isUser = string.Equals(msg.Role, "user", StringComparison.OrdinalIgnoreCase);
                    // A blank line separates messages, and none comes before the first one drawn.
                    if (i > startIdx)
                    {
                        rtbCopilotTranscript.AppendText(Environment.NewLine + Environment.NewLine);
                    }

                    // Color and font are set at the insertion point before each `AppendText`, so
                    // each label and each body gets its own style.
                    rtbCopilotTranscript.SelectionColor = isUser
                        ? EVTAREL.Scheduler.UI.Theming.EvtarelDesignTokens.BluePrimary
                        : EVTAREL.Scheduler.UI.Theming.EvtarelDesignTokens.GreenPrimary;
                    rtbCopilotTranscript.SelectionFont = _badgeFont80Bold;
                    rtbCopilotTranscript.AppendText(isUser ? "You: " : "Gemini 4: ");

                    rtbCopilotTranscript.SelectionColor = EVTAREL.Scheduler.UI.Theming.EvtarelDesignTokens.GreyPrimary;
                    rtbCopilotTranscript.SelectionFont = _transcriptBodyFont825Regular;
                    rtbCopilotTranscript.AppendText((msg.Text ?? string.Empty).Trim());
                }

                // Moves the caret to the end and scrolls to it so the newest message is visible.
                rtbCopilotTranscript.SelectionStart = rtbCopilotTranscript.TextLength;
                rtbCopilotTranscript.ScrollToCaret();
            }
            finally
            {
                rtbCopilotTranscript.ResumeLayout(true);
            }
        }

        /// <summary>
        /// Runs on the caller's thread and calls Project interop directly. `ownerOverride` lets the
        /// drawer be the parent of the dialogs this opens.
        /// </summary>
        private void OpenPendingActionsPreviewAndApply(IWin32Window ownerOverride = null)
        {
            if (_pendingAiActions == null || _pendingAiActions.Count == 0) return;

            Microsoft.Office.Interop.MSProject.Application app = null;
            Microsoft.Office.Interop.MSProject.Project project = null;
            // Any interop failure here is swallowed and treated as having no open project.
            try
            {
                app = Globals.ThisAddIn?.Application;
                project = app?.ActiveProject;
            }
            catch { }

            if (project == null)
            {
                EvtarelCornerToast.ShowInfo(
                    "EVTAREL AI Copilot",
                    "Please open a Microsoft Project schedule before applying AI actions.",
                    ownerOverride ?? EVTAREL.Scheduler.Utilities.WindowWrapper.GetProjectWindow() ?? (IWin32Window)this,
                    3200);
                return;
            }

            try
            {
                // A snapshot is taken only when none exists or it has no tasks; otherwise the
                // cached snapshot is used as it is to build the plan and to apply.
                if (_currentSnapshot == null || _currentSnapshot.Tasks == null || _currentSnapshot.Tasks.Count == 0)
                {
                    var ds = new ProjectDataService();
                    _currentSnapshot = ds.ExtractSnapshot(project);
                }

                // Task and link details come from the snapshot, and formula-protected fields come
                // from the application; the plan uses both to mark actions as actionable or
                // blocked.
                AiScheduleActionApplier.BuildSnapshotInfos(_currentSnapshot, out List<EVTAREL.Scheduler.Services.AiTaskSnapshotInfo> taskInfos, out List<EVTAREL.Scheduler.Services.AiLinkSnapshotInfo> linkInfos);
                Dictionary<string, bool> protected_fields = AiScheduleActionApplier.InspectFormulaProtectedFields(app);
                // Falls back to 480 when the snapshot, its calendar or a positive minutes-per-day
                // value is missing.
                double minutesPerDay = (_currentSnapshot != null && _currentSnapshot.Calendar != null && _currentSnapshot.Calendar.MinutesPerDay > 0) ? _currentSnapshot.Calendar.MinutesPerDay : 480.0;

                var plan = AiScheduleActionApplier.BuildPreviewPlan(_pendingAiActions, taskInfos, linkInfos, _currentSnapshot?.StatusDate, minutesPerDay, protected_fields);

                // With nothing actionable or blocked, only a toast is shown and pending actions
                // stay as they are.
                if (!plan.HasActionableOrBlockedItems)
                {
                    EvtarelCornerToast.ShowInfo(
                        "EVTAREL AI Copilot",
                        "No schedule mutation actions were returned in the last AI response.",
                        ownerOverride ?? EVTAREL.Scheduler.Utilities.WindowWrapper.GetProjectWindow() ?? (IWin32Window)this,
                        3200);
                    return;
                }

                // The dialog returns the actions the user approved; null or empty means nothing is
                // written.
                var selected = AiActionPreviewDialog.ShowPreviewAndApprove(
                    plan,
                    _pendingAiSummary,
                    ownerOverride ?? EVTAREL.Scheduler.Utilities.WindowWrapper.GetProjectWindow() ?? (IWin32Window)this);

                if (selected == null || selected.Count == 0)
                {
                    SetCopilotStatus("Preview cancelled — zero changes written to MS Project.");
                    return;
                }

                SetCopilotStatus("Applying approved AI changes to MS Project...");
                // The progress callback passes only the message to the status line; the done and
                // total counts are ignored.
                var result = AiScheduleActionApplier.ApplyApprovedActions(
                    project,
                    selected,
                    _currentSnapshot,
                    (done, total, msg) => SetCopilotStatus(msg));

                // Caches are reset, the dashboard refreshed and pending actions cleared only when
                // something was applied. If everything was skipped or failed, the proposals stay
                // for another try.
                if (result.AppliedCount > 0)
                {
                    InvalidateCache();
                    RefreshDashboard(project, true);
                    UpdatePendingAiActions(null, string.Empty);
                }

                string summary = string.Format(
                    CultureInfo.InvariantCulture,
                    "Applied {0} change(s) to MS Project ({1} skipped, {2} failed).",
                    result.AppliedCount,
                    result.SkippedCount,
                    result.FailedCount);
                SetCopilotStatus(summary);

                // The summary also goes into the transcript, so a later history reload can drop
                // it.
                _copilotMessages.Add(new EVTAREL.Scheduler.Services.AiChatHistoryItemDto
                {
                    Role = "model",
                    Text = "✓ " + summary
                });
                RenderCopilotTranscript();

                // The detail dialog appears only when there are warnings or errors, and it shows
                // at most five of each; any failed change switches its icon to Warning.
                if (result.Errors.Count > 0 || result.Warnings.Count > 0)
                {
                    string detail = summary;
                    if (result.Warnings.Count > 0)
                    {
                        detail += "\n\nSafety warnings:\n• " + string.Join("\n• ", result.Warnings.Take(5));
                    }
                    if (result.Errors.Count > 0)
                    {
                        detail += "\n\nErrors:\n• " + string.Join("\n• ", result.Errors.Take(5));
                    }
                    EvtarelLuxuryDialog.Show(
                        ownerOverride ?? EVTAREL.Scheduler.Utilities.WindowWrapper.GetProjectWindow() ?? (IWin32Window)this,
                        detail,
                        "EVTAREL AI Copilot — Apply Summary",
                        MessageBoxButtons.OK,
                        result.FailedCount > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                // Failures while taking the snapshot, building the plan or applying land here, and
                // pending actions are left unchanged.
                EvtarelLuxuryDialog.Show(
                    ownerOverride ?? EVTAREL.Scheduler.Utilities.WindowWrapper.GetProjectWindow() ?? (IWin32Window)this,
                    "Could not apply AI actions:\n\n" + ex.Message,
                    "EVTAREL AI Copilot",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Gives the drawer the pane's own lists and callbacks into these methods, so sends,
        /// reloads, undo/redo and apply from the drawer change the same state. The pending count is
        /// passed as a function so the drawer always reads the current value.
        /// </summary>
        private void OpenAiCopilotDrawerDialog()
        {
            try
            {
                using (var drawer = new AiCopilotDrawerDialog(
                    _copilotMessages,
                    _copilotSuggestions,
                    () => _pendingAiActions != null ? _pendingAiActions.Count : 0,
                    async (prompt) => await SendCopilotPromptAsync(prompt),
                    async () => await LoadCopilotHistoryAsync(true),
                    async (isUndo) => await ExecuteCopilotUndoRedoAsync(isUndo),
                    (ownerWin) => OpenPendingActionsPreviewAndApply(ownerWin),
                    () => LaunchSuiteSignInFromCopilot()))
                {
                    WinFormsDpiHelper.ShowDialogOwned(
                        drawer,
                        EVTAREL.Scheduler.Utilities.WindowWrapper.GetProjectWindow() ?? (IWin32Window)this);
                }
                // The drawer is modal; redrawing after it closes shows any turns added while it
                // was open.
                RenderCopilotTranscript();
            }
            catch (Exception ex)
            {
                EvtarelLuxuryDialog.Show(
                    EVTAREL.Scheduler.Utilities.WindowWrapper.GetProjectWindow() ?? (IWin32Window)this,
                    "Could not open AI Copilot workspace:\n\n" + ex.Message,
                    "EVTAREL AI Copilot",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }
    }
}
