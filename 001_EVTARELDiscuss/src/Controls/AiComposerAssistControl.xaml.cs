/*
 * Drives a side panel that sends a draft, or a quoted message, to whatever handler is attached to
 * RequestAssistAsync and shows the outcome as a rewritten text or a list of quick-reply cards.
 * OpenForDraft resets all per-draft state, decides between normal editing and reply-only layout,
 * and auto-runs a first request. Every button funnels into ExecuteAssistAsync, which builds a
 * DiscussAiAssistRequest from the shared fields and switches the preview between loading, empty,
 * error and result views. Only the newest request may update the view, because each one replaces
 * _requestCts. Results leave the control only through ApplyResultRequested, CloseRequested and
 * UpgradeRequested.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Controls
{
    public partial class AiComposerAssistControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// ExecuteAssistAsync awaits this handler to get each suggestion. If nothing is subscribed,
        /// it shows an error instead of sending anything.
        /// </summary>
        public event Func<DiscussAiAssistRequest, CancellationToken, Task<DiscussAiAssistResponse>>? RequestAssistAsync;
        /// <summary>
        /// Arguments are the text to apply, the selection flag captured at open time, and true only
        /// for Insert Below. Quick-reply cards always pass false for both flags.
        /// </summary>
        public event Action<string, bool, bool>? ApplyResultRequested;
        public event Action? CloseRequested;
        public event Action? UpgradeRequested;

        /// <summary>
        /// Holds the trimmed thread id given to OpenForDraft. It is an empty string, never null,
        /// when no id was passed.
        /// </summary>
        public string? OriginThreadId => _originThreadId;

        private string _originThreadId = string.Empty;
        /// <summary>
        /// Trimmed draft or selection text. Every mode except reply, and custom with a quoted
        /// message, needs it to be non-blank before a request is sent.
        /// </summary>
        private string _sourceText = string.Empty;
        private bool _hasSelection;
        /// <summary>
        /// Mode strings match the Tag values of the mode pills in the markup. ShowResultState reads
        /// this field, not the request's mode, to pick the badge and the quick-reply view.
        /// </summary>
        private string _activeMode = "proofread";
        private string _activeTone = "neutral";
        private string _targetLang = "en";
        /// <summary>
        /// The text that Replace and Insert Below apply. The loading, empty and error views all
        /// clear it, so a stale suggestion can't be applied after a newer request fails.
        /// </summary>
        private string _lastSuggestion = string.Empty;
        /// <summary>
        /// The full quoted message is sent to the service. _replyDisplaySnippet is only shown in
        /// the context strip when it is set.
        /// </summary>
        private string? _replyContext;
        private string? _replySender;
        private string? _replyDisplaySnippet;
        /// <summary>
        /// Owned by the newest request. Replacing it is how older in-flight requests learn that
        /// their responses must be dropped.
        /// </summary>
        private CancellationTokenSource? _requestCts;
        /// <summary>
        /// Dynamically built language pills, kept so their selected look can be refreshed when
        /// _targetLang changes.
        /// </summary>
        private readonly List<Button> _langButtons = new();

        public AiComposerAssistControl()
        {
            InitializeComponent();
            // The language pills are built once here, after InitializeComponent has created
            // WrapTranslateLangs. They are reused for every draft.
            BuildTranslateLanguageButtons();
            UpdateModeAndTonePillStates();

            // Cancels any in-flight request when the control leaves the tree, so a late response
            // never touches a detached panel.
            Unloaded += (_, _) =>
            {
                CancelPendingRequest();
            };
        }

        internal Task RunAssistForTestsAsync(string mode, bool forceRefresh = false)
            => ExecuteAssistAsync(mode, forceRefresh);

        /// <summary>
        /// Opens the assist panel with a fresh draft, auto-runs the first suggestion on entry.
        /// </summary>
        public void OpenForDraft(
            string sourceText,
            bool hasSelection,
            string replyContext,
            string defaultTargetLang,
            string? replySender = null,
            string? replyDisplaySnippet = null,
            string? originThreadId = null)
        {
            // Cancels first so a response for the previous draft can't overwrite the view for this
            // one.
            CancelPendingRequest();
            _originThreadId = (originThreadId ?? string.Empty).Trim();

            _sourceText = (sourceText ?? string.Empty).Trim();
            // A selection only counts when it has text. A blank selection opens as an ordinary
            // draft, with "Replace" instead of "Replace Selection".
            _hasSelection = hasSelection && !string.IsNullOrWhiteSpace(_sourceText);
            _replyContext = string.IsNullOrWhiteSpace(replyContext) ? null : replyContext.Trim();
            _replySender = string.IsNullOrWhiteSpace(replySender) ? null : replySender.Trim();
            _replyDisplaySnippet = string.IsNullOrWhiteSpace(replyDisplaySnippet) ? null : replyDisplaySnippet.Trim();
            // Falls back to "en" when the service returns null for the given tag.
            _targetLang = ChatTranslationService.NormalizeLangTag(defaultTargetLang) ?? "en";
            // Tone goes back to neutral for each draft, but _activeMode is set further down,
            // depending on which auto-run path is taken.
            _activeTone = "neutral";
            _lastSuggestion = string.Empty;

            if (TxtCustomInstruction != null)
            {
                TxtCustomInstruction.Text = string.Empty;
            }

            var hasNewDraftText = !string.IsNullOrWhiteSpace(_sourceText);
            var hasReplyContext = !string.IsNullOrWhiteSpace(_replyContext);
            // Reply-only means no draft but a quoted message. For example, an empty draft replying
            // to "Can you confirm the pour?" hides the mode pills and Insert Below, labels Replace
            // "Use Reply" and auto-runs reply mode.
            var replyOnlyMode = !hasNewDraftText && hasReplyContext;

            // Setup contextual headers
            if (BdrReplyContextStrip != null)
            {
                BdrReplyContextStrip.Visibility = hasReplyContext ? Visibility.Visible : Visibility.Collapsed;
                if (hasReplyContext)
                {
                    // A missing sender name falls back to a generic label. A missing display
                    // snippet falls back to the full reply context, trimmed to one line by the
                    // TextBlock's ellipsis.
                    TxtReplyContextSender.Text = string.IsNullOrWhiteSpace(_replySender)
                        ? "Quoted message"
                        : "Replying to " + _replySender;

                    TxtReplyContextSnippet.Text = string.IsNullOrWhiteSpace(_replyDisplaySnippet)
                        ? _replyContext
                        : _replyDisplaySnippet;
                }
            }

            if (TxtHeaderTitle != null)
            {
                // Selection takes priority over reply-only. Reply-only can't apply with a
                // selection anyway, because a selection requires draft text.
                TxtHeaderTitle.Text = _hasSelection
                    ? "AI Assistant · Selection"
                    : (replyOnlyMode ? "AI Reply Assistant" : "AI Writing Assistant");
            }

            if (TxtHeaderSubtitle != null)
            {
                TxtHeaderSubtitle.Text = replyOnlyMode 
                    ? "1-click contextual replies from quoted message"
                    : "Keeps @mentions, #tasks & specs intact";
            }

            if (TxtCustomPlaceholder != null)
            {
                TxtCustomPlaceholder.Text = replyOnlyMode
                    ? "Or ask AI for a custom reply (e.g. ask to delay pour to 3 PM)..."
                    : "Ask AI to adjust (e.g. make Friday deadline clearer)...";
            }

            // Adjust mode pill layouts
            if (WrapModePills != null)
            {
                WrapModePills.Visibility = replyOnlyMode ? Visibility.Collapsed : Visibility.Visible;
            }

            if (BtnInsertBelow != null)
            {
                BtnInsertBelow.Visibility = replyOnlyMode ? Visibility.Collapsed : Visibility.Visible;
            }

            if (BtnReplace != null)
            {
                BtnReplace.Content = _hasSelection ? "Replace Selection" : (replyOnlyMode ? "Use Reply" : "Replace");
            }

            if (BtnModeReply != null)
            {
                // The Reply pill appears whenever there is a quoted message, even in normal mode.
                // In reply-only mode its whole pill row is hidden anyway.
                BtnModeReply.Visibility = hasReplyContext ? Visibility.Visible : Visibility.Collapsed;
            }

            // The rewrite modes all need draft text. Custom can also run on a quoted message
            // alone, which is why the Run button's rule differs.
            BtnModeProofread.IsEnabled = hasNewDraftText;
            BtnModeProfessional.IsEnabled = hasNewDraftText;
            BtnModeConcise.IsEnabled = hasNewDraftText;
            BtnModeSiteUpdate.IsEnabled = hasNewDraftText;
            BtnModeTranslate.IsEnabled = hasNewDraftText;
            BtnRunCustom.IsEnabled = hasNewDraftText || hasReplyContext;

            UpdateTranslateLanguageButtonStates();

            // Auto-run the initial mode
            if (hasNewDraftText)
            {
                _activeMode = "proofread";
                UpdateModeAndTonePillStates();
                _ = ExecuteAssistAsync("proofread", false);
            }
            else if (hasReplyContext)
            {
                _activeMode = "reply";
                UpdateModeAndTonePillStates();
                _ = ExecuteAssistAsync("reply", false);
            }
            else
            {
                _activeMode = "proofread";
                UpdateModeAndTonePillStates();
                // With neither draft nor quote there is nothing to send, so no request is made and
                // the panel shows a prompt.
                ShowEmptyState("Write a message or reply to a teammate to get AI assistance.");
            }
        }

        /// <summary>
        /// Cancels and releases the current request's token source, then forgets it. Calling it
        /// with no request pending does nothing.
        /// </summary>
        public void CancelPendingRequest()
        {
            try
            {
                _requestCts?.Cancel();
                _requestCts?.Dispose();
            }
            catch { }
            _requestCts = null;
        }

        private void BuildTranslateLanguageButtons()
        {
            if (WrapTranslateLangs == null) return;
            WrapTranslateLangs.Children.Clear();
            _langButtons.Clear();

            // Looked up from the constructor, before the control has a parent. Resolution can
            // therefore reach only this control's own resources and application resources. If the
            // style isn't found, the pills fall back to the default button style.
            var pillStyle = TryFindResource("PillButtonStyle") as Style;

            // One pill per supported language. Each pill's Tag carries the code that
            // BtnTranslateLang_Click copies into _targetLang.
            foreach (var option in ChatTranslationService.SupportedLanguages)
            {
                var btn = new Button
                {
                    Tag = option.Code,
                    Content = option.PillLabel,
                    Height = 24,
                    Padding = new Thickness(9, 0, 9, 0),
                    Margin = new Thickness(0, 0, 5, 4),
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Style = pillStyle
                };
                btn.Click += BtnTranslateLang_Click;
                WrapTranslateLangs.Children.Add(btn);
                _langButtons.Add(btn);
            }
        }

        /// <summary>
        /// Repaints all mode and tone pills from _activeMode and _activeTone. It must run after
        /// either field changes, because pill looks are not bound to them.
        /// </summary>
        private void UpdateModeAndTonePillStates()
        {
            SetPillSelected(BtnModeProofread, _activeMode == "proofread");
            SetPillSelected(BtnModeProfessional, _activeMode == "professional");
            SetPillSelected(BtnModeConcise, _activeMode == "concise");
            SetPillSelected(BtnModeSiteUpdate, _activeMode == "site_update");
            SetPillSelected(BtnModeTranslate, _activeMode == "translate");
            SetPillSelected(BtnModeReply, _activeMode == "reply");

            if (PnlTranslateLangBar != null)
            {
                // The language bar is shown only while translate is the active mode.
                PnlTranslateLangBar.Visibility = _activeMode == "translate"
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            SetPillSelected(BtnToneNeutral, _activeTone == "neutral");
            SetPillSelected(BtnTonePolite, _activeTone == "polite");
            SetPillSelected(BtnToneDirect, _activeTone == "direct");
            SetPillSelected(BtnToneFormal, _activeTone == "formal");
            SetPillSelected(BtnToneFriendly, _activeTone == "friendly");
        }

        private void UpdateTranslateLanguageButtonStates()
        {
            foreach (var btn in _langButtons)
            {
                var code = (btn.Tag as string) ?? string.Empty;
                // Compared without case, so a tag "DE" still marks a "de" pill as selected.
                SetPillSelected(btn, string.Equals(code, _targetLang, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Uses resource references rather than fixed brushes, so the pills follow theme changes
        /// through the same keys as the markup's DynamicResource brushes.
        /// </summary>
        private static void SetPillSelected(Button btn, bool selected)
        {
            if (btn == null) return;
            if (selected)
            {
                btn.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "Evtarel.Soft.BlueBg");
                btn.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "Evtarel.Accent.Blue");
                btn.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, "Evtarel.Border.BlueMedium");
            }
            else
            {
                btn.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "Evtarel.Surface.Muted");
                btn.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "Evtarel.Text.Primary");
                btn.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, "Evtarel.Border.Strong");
            }
        }

        /// <summary>
        /// Every request passes through here first. It disables the action buttons so nothing can
        /// be applied or retried while a response is pending.
        /// </summary>
        private void ShowLoadingState(string mode)
        {
            _lastSuggestion = string.Empty;
            BtnRetry.IsEnabled = false;
            BtnInsertBelow.IsEnabled = false;
            BtnReplace.IsEnabled = false;

            TxtLoadingLabel.Text = mode switch
            {
                "translate" => $"Translating to {ChatTranslationService.GetLanguageEnglishName(_targetLang)}...",
                "site_update" => "Structuring site update...",
                "concise" => "Condensing message...",
                "professional" => "Polishing wording...",
                "reply" => "Drafting 1-click replies...",
                "custom" => "Applying instruction...",
                _ => "Proofreading draft...",
            };

            PnlLoading.Visibility = Visibility.Visible;
            TxtEmptyPromptState.Visibility = Visibility.Collapsed;
            PnlErrorState.Visibility = Visibility.Collapsed;
            PnlResultState.Visibility = Visibility.Collapsed;
            if (PnlQuickRepliesState != null) PnlQuickRepliesState.Visibility = Visibility.Collapsed;
        }

        private void ShowEmptyState(string message)
        {
            _lastSuggestion = string.Empty;
            BtnRetry.IsEnabled = false;
            BtnInsertBelow.IsEnabled = false;
            BtnReplace.IsEnabled = false;

            TxtEmptyPromptState.Text = message;

            PnlLoading.Visibility = Visibility.Collapsed;
            TxtEmptyPromptState.Visibility = Visibility.Visible;
            PnlErrorState.Visibility = Visibility.Collapsed;
            PnlResultState.Visibility = Visibility.Collapsed;
            if (PnlQuickRepliesState != null) PnlQuickRepliesState.Visibility = Visibility.Collapsed;
        }

        private void ShowErrorState(string message, bool isPaidPlanRequired)
        {
            _lastSuggestion = string.Empty;
            // Retry stays off when a paid plan is required, because repeating the request can't
            // change that. Upgrade Plan is offered instead.
            BtnRetry.IsEnabled = !isPaidPlanRequired;
            BtnInsertBelow.IsEnabled = false;
            BtnReplace.IsEnabled = false;

            TxtErrorMessage.Text = message;
            BtnUpgradePlan.Visibility = isPaidPlanRequired ? Visibility.Visible : Visibility.Collapsed;

            PnlLoading.Visibility = Visibility.Collapsed;
            TxtEmptyPromptState.Visibility = Visibility.Collapsed;
            PnlErrorState.Visibility = Visibility.Visible;
            PnlResultState.Visibility = Visibility.Collapsed;
            if (PnlQuickRepliesState != null) PnlQuickRepliesState.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Chooses between the card list and the single-text preview, then sets the badge, the
        /// cached marker and the action buttons to match.
        /// </summary>
        private void ShowResultState(DiscussAiAssistResponse res)
        {
            // Handle Quick Replies state view card list!
            if (string.Equals(_activeMode, "reply", StringComparison.OrdinalIgnoreCase) &&
                res.QuickReplies != null && res.QuickReplies.Count > 0 &&
                StackQuickReplies != null && PnlQuickRepliesState != null)
            {
                // The first quick reply becomes the Replace target, even though each card can be
                // applied on its own. If that first text is blank, Replace stays disabled.
                _lastSuggestion = res.QuickReplies[0].Text.Trim();
                StackQuickReplies.Children.Clear();

                foreach (var item in res.QuickReplies)
                {
                    if (string.IsNullOrWhiteSpace(item.Text)) continue;
                    StackQuickReplies.Children.Add(BuildQuickReplyCard(item));
                }

                // If every item was blank, no card was added. Control then falls through to the
                // single-text view, which overwrites _lastSuggestion with RewrittenText.
                if (StackQuickReplies.Children.Count > 0)
                {
                    var quickBadgeStr = "1-CLICK REPLIES";
                    if (!string.IsNullOrEmpty(_activeTone) && _activeTone != "neutral")
                    {
                        quickBadgeStr += " · " + _activeTone.ToUpperInvariant();
                    }
                    if (TxtQuickRepliesBadge != null) TxtQuickRepliesBadge.Text = quickBadgeStr;
                    if (BadgeQuickRepliesCached != null) BadgeQuickRepliesCached.Visibility = res.Cached ? Visibility.Visible : Visibility.Collapsed;

                    BtnRetry.IsEnabled = true;
                    // Insert Below is never offered for quick replies. Cards and Replace are the
                    // only ways to apply them.
                    BtnInsertBelow.IsEnabled = false;
                    BtnReplace.IsEnabled = !string.IsNullOrWhiteSpace(_lastSuggestion);

                    PnlLoading.Visibility = Visibility.Collapsed;
                    TxtEmptyPromptState.Visibility = Visibility.Collapsed;
                    PnlErrorState.Visibility = Visibility.Collapsed;
                    PnlResultState.Visibility = Visibility.Collapsed;
                    PnlQuickRepliesState.Visibility = Visibility.Visible;
                    return;
                }
            }

            // Fallback to normal single-string view or Quick Replies state missing!
            if (PnlQuickRepliesState != null) PnlQuickRepliesState.Visibility = Visibility.Collapsed;

            // Reached for all non-reply modes, and for reply mode when the service returned no
            // usable cards.
            _lastSuggestion = res.RewrittenText.Trim();
            TxtPreviewOutput.Text = _lastSuggestion;

            // Example: translate with res.TargetLang null and _targetLang "de" asks
            // ShortCodeForLang for "de". If that returns null, the badge reads "TRANSLATED · EN".
            var badgeStr = _activeMode switch
            {
                "proofread" => "PROOFREAD",
                "professional" => "PROFESSIONAL",
                "concise" => "CONCISE",
                "site_update" => "SITE UPDATE",
                "translate" => "TRANSLATED · " + (ChatTranslationService.ShortCodeForLang(res.TargetLang ?? _targetLang) ?? "EN"),
                "reply" => "SUGGESTED REPLY",
                "custom" => "CUSTOM EDIT",
                _ => "PROOFREAD",
            };

            // Tone is appended to every badge except translate. For example, concise with tone
            // "polite" reads "CONCISE · POLITE".
            if (!string.IsNullOrEmpty(_activeTone) && _activeTone != "neutral" && _activeMode != "translate")
            {
                badgeStr += " · " + _activeTone.ToUpperInvariant();
            }

            TxtResultBadge.Text = badgeStr;
            BadgeCached.Visibility = res.Cached ? Visibility.Visible : Visibility.Collapsed;

            BtnRetry.IsEnabled = true;
            // Insert Below needs draft text to insert under, so it stays off in reply-only use,
            // where _sourceText is empty.
            BtnInsertBelow.IsEnabled = !string.IsNullOrWhiteSpace(_lastSuggestion) && !string.IsNullOrWhiteSpace(_sourceText);
            BtnReplace.IsEnabled = !string.IsNullOrWhiteSpace(_lastSuggestion);

            PnlLoading.Visibility = Visibility.Collapsed;
            TxtEmptyPromptState.Visibility = Visibility.Collapsed;
            PnlErrorState.Visibility = Visibility.Collapsed;
            PnlResultState.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Builds one clickable card: a coloured tag with icon and label, a right-aligned hint, and
        /// the reply text. The trimmed text is stored in the button's Tag for the click handler.
        /// </summary>
        private Button BuildQuickReplyCard(DiscussAiQuickReply item)
        {
            var cardStyle = TryFindResource("QuickReplyCardButtonStyle") as Style;

            var root = new StackPanel();
            var headerGrid = new Grid();
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The key is trimmed and lower-cased before matching, so " Acknowledge " selects the
            // acknowledge style. Unknown or null keys use the default branch.
            var key = (item.Key ?? string.Empty).Trim().ToLowerInvariant();
            string label, iconPath, bgRes, brdRes, fgRes;

            switch (key)
            {
                case "acknowledge":
                    label = "Acknowledge";
                    iconPath = "GeoCheck";
                    bgRes = "Evtarel.Soft.GreenBg";
                    brdRes = "Evtarel.Border.GreenSoft";
                    fgRes = "Evtarel.Soft.GreenFg";
                    break;
                case "ask_site_photo":
                    label = "Ask for Site Photo";
                    iconPath = "GeoCamera";
                    bgRes = "Evtarel.Soft.BlueBg";
                    brdRes = "Evtarel.Border.BlueMedium";
                    fgRes = "Evtarel.Accent.Blue";
                    break;
                case "request_eta":
                    label = "Request ETA";
                    iconPath = "GeoClock";
                    bgRes = "Evtarel.Soft.AmberBg";
                    brdRes = "Evtarel.Border.Subtle";
                    fgRes = "Evtarel.Soft.AmberFg";
                    break;
                default:
                    // Only unknown keys show the service's own label, falling back to "Reply" when
                    // it is blank.
                    label = string.IsNullOrWhiteSpace(item.Label) ? "Reply" : item.Label.Trim();
                    iconPath = "GeoReply";
                    bgRes = "Evtarel.Soft.BlueBg";
                    brdRes = "Evtarel.Border.BlueMedium";
                    fgRes = "Evtarel.Accent.Blue";
                    break;
            }

            var innerTag = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            // If the geometry resource isn't found, the icon is skipped and the tag shows only its
            // label.
            var iconGeo = TryFindResource(iconPath) as Geometry;
            if (iconGeo != null)
            {
                var path = new Path
                {
                    Data = iconGeo,
                    StrokeThickness = 2.1,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    StrokeLineJoin = PenLineJoin.Round
                };
                path.SetResourceReference(Path.StrokeProperty, fgRes);

                // The geometry is drawn on a 24 by 24 canvas, and the Viewbox scales it down to 11
                // by 11 so it matches the tag text.
                var iconCanvas = new Canvas { Width = 24, Height = 24 };
                iconCanvas.Children.Add(path);

                innerTag.Children.Add(new Viewbox
                {
                    Width = 11,
                    Height = 11,
                    Margin = new Thickness(0, 0, 4, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = iconCanvas
                });
            }

            var tagText = new TextBlock
            {
                Text = label,
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center
            };
            tagText.SetResourceReference(TextBlock.ForegroundProperty, fgRes);
            innerTag.Children.Add(tagText);

            var tagBorder = new Border
            {
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(7, 2, 7, 2),
                Child = innerTag
            };
            tagBorder.SetResourceReference(Border.BackgroundProperty, bgRes);
            tagBorder.SetResourceReference(Border.BorderBrushProperty, brdRes);
            Grid.SetColumn(tagBorder, 0);
            headerGrid.Children.Add(tagBorder);

            // "1-Click Use" hint
            var hintTag = new TextBlock
            {
                Text = "1-Click Use ↵",
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            hintTag.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Text.Muted");
            Grid.SetColumn(hintTag, 1);
            headerGrid.Children.Add(hintTag);

            // Reply text label
            var bodyText = new TextBlock
            {
                Text = item.Text.Trim(),
                FontSize = 12.5,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0)
            };
            bodyText.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Text.Primary");

            root.Children.Add(headerGrid);
            root.Children.Add(bodyText);

            var btn = new Button
            {
                Tag = item.Text.Trim(),
                Style = cardStyle,
                Content = root
            };

            btn.Click += BtnQuickReplyCard_Click;
            return btn;
        }

        private void BtnQuickReplyCard_Click(object? sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not string text || string.IsNullOrWhiteSpace(text)) return;

            // Applies the card's own text directly, ignoring _lastSuggestion and the selection
            // flag.
            ApplyResultRequested?.Invoke(text, false, false);
        }

        /// <summary>
        /// Validates input, cancels any earlier request, shows loading, awaits the handler, and
        /// then shows a result or an error, but only while this request is still the newest.
        /// </summary>
        private async Task ExecuteAssistAsync(string mode, bool forceRefresh)
        {
            if (RequestAssistAsync == null)
            {
                ShowErrorState("AI writing handler is unavailable.", false);
                return;
            }

            var customInstruction = (TxtCustomInstruction?.Text ?? string.Empty).Trim();
            // An empty instruction is reported as an error, and focus moves to the box, before any
            // request is made.
            if (mode == "custom" && string.IsNullOrWhiteSpace(customInstruction))
            {
                CancelPendingRequest();
                ShowErrorState("Enter a short editing instruction first.", false);
                TxtCustomInstruction?.Focus();
                return;
            }

            // Example: custom with an empty draft but a quoted message passes this check.
            // Proofread with an empty draft stops here with the empty-state prompt.
            if (mode != "reply" && !(mode == "custom" && !string.IsNullOrWhiteSpace(_replyContext)) && string.IsNullOrWhiteSpace(_sourceText))
            {
                ShowEmptyState("Write some text in the message box first.");
                return;
            }

            // The old request is cancelled before the new token source is stored, so the identity
            // check below lets only this request's response through.
            CancelPendingRequest();
            var cts = new CancellationTokenSource();
            _requestCts = cts;

            ShowLoadingState(mode);

            var request = new DiscussAiAssistRequest
            {
                Text = _sourceText,
                Mode = mode,
                Tone = string.Equals(_activeTone, "neutral", StringComparison.OrdinalIgnoreCase) ? null : _activeTone,
                TargetLang = mode == "translate" ? _targetLang : null,
                CustomInstruction = string.Equals(mode, "custom", StringComparison.OrdinalIgnoreCase)
                    ? customInstruction
                    : null,
                ReplyContext = _replyContext,
                ForceRefresh = forceRefresh
            };

            try
            {
                var res = await RequestAssistAsync(request, cts.Token);

                // Drops the response if it was cancelled or superseded. For example, a concise
                // result arriving after Translate was clicked finds _requestCts pointing at the
                // translate request and is ignored.
                if (cts.IsCancellationRequested || _requestCts != cts) return;

                var isQuickReplyMode = string.Equals(_activeMode, "reply", StringComparison.OrdinalIgnoreCase);
                var hasQuickRepliesList = isQuickReplyMode && res.QuickReplies != null && res.QuickReplies.Count > 0;

                // A success with blank text counts as a failure, unless reply mode received quick
                // replies.
                if (res.Success && (!string.IsNullOrWhiteSpace(res.RewrittenText) || hasQuickRepliesList))
                {
                    ShowResultState(res);
                }
                else
                {
                    var errStr = string.IsNullOrWhiteSpace(res.ErrorMessage)
                        ? "Could not generate suggestion."
                        : res.ErrorMessage;
                    ShowErrorState(errStr!, res.IsPaidPlanRequired);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // The same staleness check applies to failures, so an old request's error can't
                // replace a newer request's view.
                if (cts.IsCancellationRequested || _requestCts != cts) return;
                ShowErrorState(string.IsNullOrWhiteSpace(ex.Message) ? "AI service error." : ex.Message, false);
            }
        }

        /* ============= XAML BUTTON HANDLERS ============= */

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            CancelPendingRequest();
            CloseRequested?.Invoke();
        }

        private void BtnMode_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not string mode) return;
            // The mode is stored before running so that the result view and the quick-reply check
            // read the clicked mode.
            _activeMode = mode;
            UpdateModeAndTonePillStates();
            _ = ExecuteAssistAsync(mode, false);
        }

        private void BtnTranslateLang_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not string code) return;
            // Choosing a language also switches to translate mode and runs it at once.
            _targetLang = code;
            _activeMode = "translate";
            UpdateTranslateLanguageButtonStates();
            UpdateModeAndTonePillStates();
            _ = ExecuteAssistAsync("translate", false);
        }

        private void BtnTone_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not string tone) return;
            // A tone change re-runs the current mode with the new tone.
            _activeTone = tone;
            UpdateModeAndTonePillStates();
            _ = ExecuteAssistAsync(_activeMode, false);
        }

        private void TxtCustomInstruction_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (TxtCustomPlaceholder != null)
            {
                // Checks IsNullOrEmpty, so a whitespace-only instruction still hides the
                // placeholder, even though ExecuteAssistAsync treats it as empty.
                TxtCustomPlaceholder.Visibility = string.IsNullOrEmpty(TxtCustomInstruction.Text)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
        }

        private void TxtCustomInstruction_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Handled in the preview phase so the TextBox never receives Enter. Enter runs the
                // custom instruction instead of editing the text.
                e.Handled = true;
                _activeMode = "custom";
                UpdateModeAndTonePillStates();
                _ = ExecuteAssistAsync("custom", false);
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                // Escape behaves like the close button, cancelling first so no response arrives
                // after closing.
                CancelPendingRequest();
                CloseRequested?.Invoke();
            }
        }

        private void BtnRunCustom_Click(object sender, RoutedEventArgs e)
        {
            _activeMode = "custom";
            UpdateModeAndTonePillStates();
            _ = ExecuteAssistAsync("custom", false);
        }

        private void BtnRetry_Click(object sender, RoutedEventArgs e)
        {
            // Re-runs the active mode with forceRefresh true, asking the service for a fresh
            // answer instead of the cached one.
            _ = ExecuteAssistAsync(_activeMode, true);
        }

        private void BtnReplace_Click(object sender, RoutedEventArgs e)
        {
            // Ignored when there is no suggestion, which also covers any click that slips in while
            // loading or showing an error.
            if (string.IsNullOrWhiteSpace(_lastSuggestion)) return;
            ApplyResultRequested?.Invoke(_lastSuggestion, _hasSelection, false);
        }

        private void BtnInsertBelow_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_lastSuggestion)) return;
            // Same as Replace, but with the insert-below flag set.
            ApplyResultRequested?.Invoke(_lastSuggestion, _hasSelection, true);
        }

        private void BtnUpgradePlan_Click(object sender, RoutedEventArgs e)
        {
            UpgradeRequested?.Invoke();
        }
    }
}
