/*
 * Drives a modal summary card for one conversation: it collects the chosen scope, summary style
 * and target language, asks the host for a summary through awaitable events, and fills the
 * loading, error, empty or result view from the answer. OpenForThread resets all choices and
 * starts the first request, and every chip click or retry starts a new request that cancels the
 * one in flight through the shared _pendingCts. Row buttons and footer buttons do no work of their
 * own; they raise events carrying the item, the thread id or the shareable text for the host to
 * act on. Two static helpers turn a summary item into reminder text or progress-form prefill for
 * the host.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Controls.Overlays
{
    /// <summary>
    /// Partial WPF control for the AI Thread Catch-Up summary overlay.
    /// </summary>
    public partial class ThreadCatchUpOverlayControl : UserControl
    {
        /// <summary>
        /// Empty until OpenForThread runs; while it is blank, every request fails fast with a
        /// prompt to select a conversation, and Regenerate and PDF export stay disabled.
        /// </summary>
        private string _threadId = string.Empty;
        private string _threadTitle = string.Empty;
        private string _scope = "recent"; // today | recent | unread
        private string _briefStyle = "catchup"; // catchup | daily_brief
        /// <summary>
        /// Sent as null when empty so the service picks the language; a code with no chip, such as
        /// one passed in by the host, is kept but leaves every language chip unhighlighted.
        /// </summary>
        private string _targetLang = string.Empty; // empty = auto, else en | km | zh | fr | vi
        /// <summary>
        /// Copy and Insert are enabled only while this is non-blank, so it is cleared at the start
        /// of every run and filled just before the result view is shown.
        /// </summary>
        private string _shareableBrief = string.Empty;
        /// <summary>
        /// Holds the last successful response, and is cleared only by OpenForThread; a later failed
        /// or empty run leaves it unchanged, so export can receive an earlier result or null.
        /// </summary>
        private DiscussCatchUpResponse _lastResponse;
        /// <summary>
        /// Owned by the most recent run; each new run cancels and disposes the previous source
        /// before storing its own.
        /// </summary>
        private System.Threading.CancellationTokenSource _pendingCts;

        /// <summary>
        /// Invoking a multicast delegate returns only the last handler's task, so the host should
        /// subscribe exactly one handler for each awaitable event.
        /// </summary>
        public event Func<DiscussCatchUpRequest, System.Threading.CancellationToken, System.Threading.Tasks.Task<DiscussCatchUpResponse>> RequestCatchUpAsync;
        public event System.Func<string, string, System.Threading.CancellationToken, System.Threading.Tasks.Task<DailySiteBriefPreviewResult>> RequestDailySiteBriefPreviewAsync;
        public event System.Action<long> JumpToMessageIdRequested;
        public event System.Action<DiscussCatchUpItem, string> RemindFromItemRequested;
        public event System.Action<DiscussCatchUpItem> LogProgressFromItemRequested;
        public event System.Action<string> CopyBriefRequested;
        public event System.Action<string> InsertBriefRequested;
        public event System.Action<string, string, DiscussCatchUpResponse> ExportDailyBriefPdfRequested;
        public event System.Action<string> UpgradeRequested;
        public event System.Action CloseRequested;

        /// <summary>
        /// The Log progress button in each progress row binds to this property through an ancestor
        /// RelativeSource, so one assignment shows or hides that button on every row at once.
        /// </summary>
        public static readonly DependencyProperty CanLogProgressActionProperty =
            DependencyProperty.Register(nameof(CanLogProgressAction), typeof(bool), typeof(ThreadCatchUpOverlayControl),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

        public bool CanLogProgressAction
        {
            get => (bool)GetValue(CanLogProgressActionProperty);
            set => SetValue(CanLogProgressActionProperty, value);
        }

        /// <summary>
        /// Also gates whether the daily brief figures are requested at all, not only whether the
        /// export button is shown.
        /// </summary>
        public static readonly DependencyProperty CanExportDailyBriefPdfProperty =
            DependencyProperty.Register(nameof(CanExportDailyBriefPdf), typeof(bool), typeof(ThreadCatchUpOverlayControl),
                new PropertyMetadata(false));

        public bool CanExportDailyBriefPdf
        {
            get => (bool)GetValue(CanExportDailyBriefPdfProperty);
            set => SetValue(CanExportDailyBriefPdfProperty, value);
        }

        public string ActiveThreadId => _threadId;

        public string ActiveTargetLang => _targetLang;

        private bool _isExportingPdf;

        public bool IsExportingPdf => _isExportingPdf;

        public ThreadCatchUpOverlayControl()
        {
            InitializeComponent();
            // Runs after InitializeComponent because the chip styles are looked up from the
            // resources it loads; without them the chips would keep their default look.
            UpdateChipStyles();
        }

        public void OpenForThread(string threadId, string threadTitle, string defaultTargetLang = "", bool canLogProgress = false)
        {
            _threadId = (threadId ?? string.Empty).Trim();
            _threadTitle = string.IsNullOrWhiteSpace(threadTitle) ? "Thread Catch-Up" : threadTitle.Trim();
            CanLogProgressAction = canLogProgress;
            _scope = "recent";
            _briefStyle = "catchup";

            string normalizedLang = (defaultTargetLang ?? string.Empty).Trim().ToLowerInvariant();
            // " Auto " and "" both become empty (auto), while "FR" becomes "fr" and highlights the
            // FR chip.
            _targetLang = (normalizedLang == "auto" || string.IsNullOrEmpty(normalizedLang)) ? string.Empty : normalizedLang;
            _isExportingPdf = false;
            _shareableBrief = string.Empty;
            _lastResponse = null;

            TxtCatchUpTitle.Text = _threadTitle;
            TxtCatchUpMeta.Text = "Summarizing recent messages & voice transcripts...";
            
            UpdateChipStyles();
            // Fire-and-forget: RunCatchUpAsync catches its own exceptions, so the discarded task
            // cannot surface an unobserved failure from the shown paths.
            _ = RunCatchUpAsync(false);
        }

        public void CancelPendingRequest()
        {
            // Each step is guarded separately so a failed Cancel still lets Dispose run and the
            // field is always cleared.
            try { _pendingCts?.Cancel(); } catch { }
            try { _pendingCts?.Dispose(); } catch { }
            _pendingCts = null;
        }

        private void UpdateChipStyles()
        {
            Style activeStyle = TryFindResource("CatchUpActiveChipBtnStyle") as Style;
            Style chipStyle = TryFindResource("CatchUpChipBtnStyle") as Style;
            // Leaves every chip unchanged when either style cannot be found instead of assigning
            // null styles.
            if (activeStyle == null || chipStyle == null) return;

            // Scope chips
            BtnScopeRecent.Style = (_scope == "recent") ? activeStyle : chipStyle;
            BtnScopeToday.Style = (_scope == "today") ? activeStyle : chipStyle;
            BtnScopeUnread.Style = (_scope == "unread") ? activeStyle : chipStyle;

            // Style chips
            BtnStyleCatchup.Style = (_briefStyle == "catchup") ? activeStyle : chipStyle;
            BtnStyleDailyBrief.Style = (_briefStyle == "daily_brief") ? activeStyle : chipStyle;

            // Language chips
            BtnLangAuto.Style = string.IsNullOrEmpty(_targetLang) ? activeStyle : chipStyle;
            BtnLangEn.Style = (_targetLang == "en") ? activeStyle : chipStyle;
            BtnLangKm.Style = (_targetLang == "km") ? activeStyle : chipStyle;
            BtnLangZh.Style = (_targetLang == "zh") ? activeStyle : chipStyle;
            BtnLangFr.Style = (_targetLang == "fr") ? activeStyle : chipStyle;
            BtnLangVi.Style = (_targetLang == "vi") ? activeStyle : chipStyle;
        }

        private void SetStateView(bool loading, string error = null, string emptyMsg = null)
        {
            // Exactly one view is visible, in priority order loading, then error, then empty, then
            // content; for example loading false, no error and an empty message shows only the
            // empty card.
            PnlCatchUpLoading.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
            PnlCatchUpError.Visibility = (!loading && !string.IsNullOrEmpty(error)) ? Visibility.Visible : Visibility.Collapsed;
            PnlCatchUpEmpty.Visibility = (!loading && string.IsNullOrEmpty(error) && !string.IsNullOrEmpty(emptyMsg)) ? Visibility.Visible : Visibility.Collapsed;
            ScrCatchUpContent.Visibility = (!loading && string.IsNullOrEmpty(error) && string.IsNullOrEmpty(emptyMsg)) ? Visibility.Visible : Visibility.Collapsed;

            if (!string.IsNullOrEmpty(error)) TxtCatchUpError.Text = error;
            if (!string.IsNullOrEmpty(emptyMsg)) EmptyCatchUpCard.Title = emptyMsg;

            // Depends on _shareableBrief, so a successful run must store the brief before calling
            // this or Copy and Insert would stay disabled.
            bool hasResult = !loading && string.IsNullOrEmpty(error) && string.IsNullOrEmpty(emptyMsg) && !string.IsNullOrWhiteSpace(_shareableBrief);
            BtnCopyCatchUp.IsEnabled = hasResult;
            BtnInsertCatchUp.IsEnabled = hasResult;

            BtnExportBriefPdf.Visibility = CanExportDailyBriefPdf ? Visibility.Visible : Visibility.Collapsed;
            BtnExportBriefPdf.IsEnabled = !loading && !_isExportingPdf && CanExportDailyBriefPdf && !string.IsNullOrWhiteSpace(_threadId);
            BtnCatchUpRegenerate.IsEnabled = !loading && !string.IsNullOrWhiteSpace(_threadId);
        }

        /// <summary>Toggles export-in-progress state while the host builds and saves the PDF.</summary>
        public void SetBriefPdfExportBusy(bool busy)
        {
            _isExportingPdf = busy;
            // No loading flag is stored, so the loading panel's visibility stands in for it here,
            // matching the rule in SetStateView.
            BtnExportBriefPdf.IsEnabled = (!busy && PnlCatchUpLoading.Visibility != Visibility.Visible && CanExportDailyBriefPdf && !string.IsNullOrWhiteSpace(_threadId));
            // The button content is a TextBlock in the markup; if it is replaced with plain text
            // the label no longer changes.
            if (BtnExportBriefPdf.Content is TextBlock tb)
            {
                tb.Text = busy ? "Generating PDF..." : "Brief PDF";
            }
        }

        private async System.Threading.Tasks.Task RunCatchUpAsync(bool forceRefresh)
        {
            // Cancels any earlier run first, so a response that arrives late from a superseded
            // request is dropped by the cancellation checks below.
            CancelPendingRequest();
            if (string.IsNullOrWhiteSpace(_threadId) || RequestCatchUpAsync == null)
            {
                SetStateView(false, "Select a conversation first.");
                return;
            }

            var cts = new System.Threading.CancellationTokenSource();
            _pendingCts = cts;
            var ct = cts.Token;

            // Clears the old brief and preview first so stale content cannot be copied or seen
            // while the new request loads.
            _shareableBrief = string.Empty;
            PnlDailyBriefPreview.Visibility = Visibility.Collapsed;
            LstDailyBriefApprovedCards.ItemsSource = null;

            SetStateView(loading: true);
            TxtCatchUpFooterStatus.Text = string.Empty;

            try
            {
                var req = new DiscussCatchUpRequest
                {
                    ThreadId = _threadId,
                    Scope = _scope,
                    BriefStyle = _briefStyle,
                    Limit = 50,
                    TargetLang = string.IsNullOrWhiteSpace(_targetLang) ? null : _targetLang,
                    ForceRefresh = forceRefresh,
                };

                System.Threading.Tasks.Task<DailySiteBriefPreviewResult> briefPreviewTask = null;
                // The daily figures are fetched only for the daily brief style, only when PDF
                // export is allowed, and only if the host supplies a handler.
                if (string.Equals(_briefStyle, "daily_brief", StringComparison.OrdinalIgnoreCase)
                    && CanExportDailyBriefPdf
                    && RequestDailySiteBriefPreviewAsync != null)
                {
                    // Started before the summary is awaited so both requests run at the same time.
                    briefPreviewTask = RequestDailySiteBriefPreviewAsync(_threadId, _scope, ct);
                }

                var resp = await RequestCatchUpAsync(req, ct);

                DailySiteBriefPreviewResult briefPreview = null;
                if (briefPreviewTask != null)
                {
                    // A failed preview only hides the figures panel; a cancellation is rethrown so
                    // the outer handler ignores the whole run.
                    try { briefPreview = await briefPreviewTask; } catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; } catch { briefPreview = null; }
                }

                // Stops here if a newer run or CancelPendingRequest cancelled this one while
                // awaiting, so the newer result is not overwritten.
                if (ct.IsCancellationRequested) return;

                // Checked before Success so the plan message wins, and the host is told which tier
                // the response reports.
                if (resp.IsPaidPlanRequired)
                {
                    SetStateView(false, "AI Catch-Up requires an active paid plan.");
                    UpgradeRequested?.Invoke(resp.PlanTier);
                    return;
                }

                if (!resp.Success)
                {
                    SetStateView(false, string.IsNullOrWhiteSpace(resp.ErrorMessage) ? "Unable to summarize right now." : resp.ErrorMessage);
                    return;
                }

                if (resp.Empty)
                {
                    // The meta line is replaced here because an empty result skips the message and
                    // participant counts set further down.
                    TxtCatchUpMeta.Text = "0 messages in selected timeframe";
                    SetStateView(false, emptyMsg: string.IsNullOrWhiteSpace(resp.Headline) ? "No messages found in this timeframe." : resp.Headline);
                    return;
                }

                // Success!
                TxtCatchUpHeadline.Text = resp.Headline;
                // For example MessageCount 12 and ParticipantCount 1 gives "12 messages · 1
                // participant"; any other participant count adds the plural "s".
                TxtCatchUpMeta.Text = $"{resp.MessageCount} messages · {resp.ParticipantCount} participant{(resp.ParticipantCount == 1 ? "" : "s")}";

                if (briefPreview != null && briefPreview.Success)
                {
                    TxtDailyBriefScopeLabel.Text = briefPreview.ScopeLabel;
                    TxtBriefKpiApproved.Text = briefPreview.ApprovedCount.ToString();
                    TxtBriefKpiPending.Text = briefPreview.PendingCount.ToString();
                    TxtBriefKpiPhotos.Text = briefPreview.PhotoCount.ToString();
                    TxtBriefKpiPins.Text = briefPreview.DrawingPinCount.ToString();

                    // Shows at most five approved cards; eight cards show the first five, and with
                    // none the list is hidden while the figures stay visible.
                    LstDailyBriefApprovedCards.ItemsSource = briefPreview.ApprovedCards.Count > 5
                        ? briefPreview.ApprovedCards.GetRange(0, 5)
                        : briefPreview.ApprovedCards;
                    LstDailyBriefApprovedCards.Visibility = briefPreview.ApprovedCards.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                    PnlDailyBriefPreview.Visibility = Visibility.Visible;
                }
                else
                {
                    PnlDailyBriefPreview.Visibility = Visibility.Collapsed;
                }

                // Each section is shown only when its list has items; the list is bound either
                // way, so an empty section holds no old rows.
                PnlSectionBlockers.Visibility = resp.Blockers.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                LstCatchUpBlockers.ItemsSource = resp.Blockers;

                PnlSectionActions.Visibility = resp.ActionItems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                LstCatchUpActions.ItemsSource = resp.ActionItems;

                PnlSectionDecisions.Visibility = resp.KeyDecisions.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                LstCatchUpDecisions.ItemsSource = resp.KeyDecisions;

                PnlSectionProgress.Visibility = resp.SiteProgress.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                LstCatchUpProgress.ItemsSource = resp.SiteProgress;

                _lastResponse = resp;
                // Falls back to the headline when the service sends no shareable text, so Copy and
                // Insert still have content after a success.
                _shareableBrief = string.IsNullOrWhiteSpace(resp.ShareableBrief) ? resp.Headline : resp.ShareableBrief;
                // Reports whether the service served a cached summary or produced a new one.
                TxtCatchUpFooterStatus.Text = resp.Cached ? "Cached brief · Instant" : "Fresh brief · AI";

                // Called last so hasResult sees the brief stored above and enables Copy and
                // Insert.
                SetStateView(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Intentionally ignored
            }
            catch (Exception ex)
            {
                // An error from a run that was already superseded is dropped so it cannot replace
                // the newer run's view.
                if (!ct.IsCancellationRequested)
                {
                    SetStateView(false, $"Catch-up failed: {ex.Message}");
                }
            }
        }

        private void BtnScope_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string scope)
            {
                // Each chip stores the value sent to the service in its Tag, so adding a chip
                // needs only a new Tag value and matching highlight logic in UpdateChipStyles.
                _scope = scope;
                UpdateChipStyles();
                _ = RunCatchUpAsync(false);
            }
        }

        private void BtnStyle_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string style)
            {
                _briefStyle = style;
                UpdateChipStyles();
                _ = RunCatchUpAsync(false);
            }
        }

        private void BtnLang_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string lang)
            {
                // The Auto chip's Tag is empty, which selects automatic language.
                _targetLang = lang ?? string.Empty;
                UpdateChipStyles();
                _ = RunCatchUpAsync(false);
            }
        }

        private void BtnRegenerate_Click(object sender, RoutedEventArgs e)
        {
            // Only Regenerate sets ForceRefresh; chip changes and Retry let the service reuse a
            // cached summary.
            _ = RunCatchUpAsync(true);
        }

        private void BtnRetry_Click(object sender, RoutedEventArgs e)
        {
            _ = RunCatchUpAsync(false);
        }

        private void BtnFallbackRecent_Click(object sender, RoutedEventArgs e)
        {
            // Switches back to the recent scope and requests again without a forced refresh.
            _scope = "recent";
            UpdateChipStyles();
            _ = RunCatchUpAsync(false);
        }

        private void BtnJumpToCitation_Click(object sender, RoutedEventArgs e)
        {
            // The Jump button is collapsed when HasMessageId is false, and the same check here
            // guards the MessageId!.Value read.
            if (sender is Button btn && btn.Tag is DiscussCatchUpItem item && item.HasMessageId)
            {
                JumpToMessageIdRequested?.Invoke(item.MessageId!.Value);
            }
        }

        internal void BtnRemindAction_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is DiscussCatchUpItem item)
            {
                // The "action" and "blocker" kinds match the prefixes chosen in
                // BuildCatchUpReminderNote.
                RemindFromItemRequested?.Invoke(item, "action");
            }
        }

        internal void BtnRemindBlocker_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is DiscussCatchUpItem item)
            {
                RemindFromItemRequested?.Invoke(item, "blocker");
            }
        }

        internal void BtnLogProgress_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is DiscussCatchUpItem item)
            {
                LogProgressFromItemRequested?.Invoke(item);
            }
        }

        /// <summary>Builds reminder note text from a catch-up item.</summary>
        public static string BuildCatchUpReminderNote(DiscussCatchUpItem item, string kind)
        {
            string raw = (item?.Text ?? string.Empty).Trim();
            // Blank item text yields an empty note even when an owner or severity prefix would
            // apply.
            if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
            string k = (kind ?? string.Empty).Trim().ToLowerInvariant();
            string prefix = string.Empty;
            if (k == "action" && item != null && item.HasOwner)
            {
                // A leading @ is removed and added back, so an owner of "@pm" or "pm" both give
                // the prefix "[@pm] ".
                string owner = item.Owner.Trim().TrimStart('@');
                if (!string.IsNullOrEmpty(owner)) prefix = $"[@{owner}] ";
            }
            else if (k == "blocker")
            {
                // A missing severity counts as medium; only "high", in any case, gives "[HIGH
                // BLOCKER] ", and every other value gives "[BLOCKER] ".
                string sev = (item?.Severity ?? "medium").Trim().ToUpperInvariant();
                prefix = sev == "HIGH" ? "[HIGH BLOCKER] " : "[BLOCKER] ";
            }
            string combined = prefix + raw;
            // The 400-character limit counts the prefix, so a long text loses characters from its
            // end, not from its prefix.
            return combined.Length > 400 ? combined.Substring(0, 400) : combined;
        }

        /// <summary>Derives percent / note / image prefill from a catch-up row + optional source message.</summary>
        public static (int? Percent, string Note, string ImageUrl) BuildCatchUpProgressPrefill(DiscussCatchUpItem item, DiscussMessageItem citedMessage)
        {
            string raw = (item?.Text ?? string.Empty).Trim();
            // The item's own text is tried first; the cited message is read only when no percent
            // is found there.
            int? pct = FieldProgressHelpers.TryExtractSuggestedPercentFromText(raw);
            if (pct == null && citedMessage != null)
            {
                // Uses the message's plain text when it is not blank, otherwise its transcription
                // if it has one, otherwise an empty string.
                string body = !string.IsNullOrWhiteSpace(citedMessage.GetTranslatablePlainText())
                    ? citedMessage.GetTranslatablePlainText()
                    : citedMessage.HasTranscription ? citedMessage.Transcription : string.Empty;
                pct = FieldProgressHelpers.TryExtractSuggestedPercentFromText(body);
            }

            string note = string.IsNullOrWhiteSpace(raw) ? string.Empty : "[AI Catch-Up]: " + raw;
            // The 600-character limit counts the fifteen-character "[AI Catch-Up]: " prefix,
            // leaving 585 characters of item text.
            if (note.Length > 600) note = note.Substring(0, 600);

            string url = null;
            if (citedMessage != null)
            {
                // The full media URL is preferred for image messages; otherwise the thumbnail URL
                // is used, and the URL stays null when neither is present.
                if (citedMessage.IsImageMedia && !string.IsNullOrWhiteSpace(citedMessage.MediaUrl))
                    url = citedMessage.MediaUrl.Trim();
                else if (!string.IsNullOrWhiteSpace(citedMessage.ImageThumbUrl))
                    url = citedMessage.ImageThumbUrl.Trim();
            }
            return (pct, note, url);
        }

        private void BtnCopyBrief_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(_shareableBrief))
            {
                CopyBriefRequested?.Invoke(_shareableBrief);
            }
        }

        private void BtnInsertBrief_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(_shareableBrief))
            {
                InsertBriefRequested?.Invoke(_shareableBrief);
            }
        }

        private void BtnExportBriefPdf_Click(object sender, RoutedEventArgs e)
        {
            // Checks the same conditions as the button's enabled state, so a click that slips
            // through while export is not allowed does nothing.
            if (!CanExportDailyBriefPdf || string.IsNullOrWhiteSpace(_threadId)) return;
            ExportDailyBriefPdfRequested?.Invoke(_threadId, _scope, _lastResponse);
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke();
        }

        private void Backdrop_MouseDown(object sender, MouseButtonEventArgs e)
        {
            CloseRequested?.Invoke();
            // Marked handled so the click does not bubble further to the host once the close is
            // requested.
            e.Handled = true;
        }

        private void Card_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The card sits inside the backdrop, so without this a click anywhere on the card
            // would bubble up to Backdrop_MouseDown and close the overlay.
            e.Handled = true;
        }
    }
}
