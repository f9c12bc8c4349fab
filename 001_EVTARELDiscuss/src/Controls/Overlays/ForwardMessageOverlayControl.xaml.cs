/*
 * Runs a modal overlay that picks destination chats for a set of messages, either forwarding them
 * or, in change-recipient mode, moving them to one other chat. Open cleans up the incoming
 * messages, resets every control and loads a quick target list from the session. A fuller list
 * then arrives asynchronously and is merged in; a nonce bumped by Open and CloseAndReset makes
 * results meant for an earlier opening drop out. Search text, the filter tab, clicks and keys all
 * act on the shared _allTargets list. RefreshFilteredTargets rebuilds the visible list from it,
 * and UpdateSelectionState recomputes the count text and the confirm button. Confirming with one
 * target hands the choice back through ForwardCompleted, while several targets are sent through
 * the session first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using EVTAREL.Discuss.Data;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using EVTAREL.Discuss.Themes;
using MediaBrush = System.Windows.Media.Brush;

namespace EVTAREL.Discuss.Controls.Overlays;

public partial class ForwardMessageOverlayControl : UserControl
{
    /// <summary>
    /// Restarted on every non-empty keystroke, so the list is filtered only after typing pauses for
    /// 100 ms; the Tick stops it first so each pause refreshes once.
    /// </summary>
    private readonly DispatcherTimer _searchDebounceTimer;
    private DiscussSession? _session;
    /// <summary>
    /// Session generation captured at Open; a multi-target send is refused if the session's
    /// generation has changed since then.
    /// </summary>
    private int _sessionGeneration;
    /// <summary>
    /// Bound as the ListBox source in the constructor and holds only the targets that pass the
    /// current filter tab and search text; selection flags live on the shared option objects, so
    /// they survive refiltering.
    /// </summary>
    private readonly RangeObservableCollection<ForwardTargetOption> _visibleTargets = new();
    private List<DiscussMessageItem> _sourceMessages = new();
    /// <summary>
    /// Every known destination, including ones not currently shown; selection counts and the
    /// confirm step always read from here.
    /// </summary>
    private List<ForwardTargetOption> _allTargets = new();
    private bool _isChangeRecipientMode;
    private bool _hasMediaCaptions;
    /// <summary>
    /// Trimmed id of the thread the messages currently belong to; when it is empty, no target is
    /// marked as current.
    /// </summary>
    private string _currentTargetThreadId = string.Empty;
    private bool _isVisualMediaForward;
    private bool _dropAuthor;
    private bool _dropCaptions;
    private bool _isSubmitting;
    /// <summary>
    /// Holds one of the filter button Tag values; any value other than Direct or Projects shows
    /// every target.
    /// </summary>
    private string _activeFilter = "All";
    private bool _isThemeSubscribed;
    /// <summary>
    /// Bumped by each Open and each CloseAndReset; the async target load compares its captured
    /// value against it and discards a result meant for an earlier opening.
    /// </summary>
    private long _openNonce;

    internal bool IsSubmitting => _isSubmitting;

    /// <summary>
    /// Raised on a backdrop click or by the close and cancel buttons, never while a multi-target
    /// send is running.
    /// </summary>
    public event Action? CloseRequested;
    /// <summary>
    /// Carries either a staged single or change-recipient choice with a zero count, or the outcome
    /// of a multi-target send with the count the session returned.
    /// </summary>
    public event Action<ForwardOverlayCompletedEventArgs>? ForwardCompleted;

    public ForwardMessageOverlayControl()
    {
        InitializeComponent();

        LstFwdTargets.ItemsSource = _visibleTargets;
        _searchDebounceTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(100)
        };
        _searchDebounceTimer.Tick += (_, _) =>
        {
            _searchDebounceTimer.Stop();
            RefreshFilteredTargets();
        };
        // Drops the theme subscription when the control leaves the tree, so the static
        // ThemeManager event stops referencing this control.
        Unloaded += (_, _) => UnsubscribeTheme();
    }

    /// <summary>
    /// Throws on a null session or null messages, or when filtering leaves nothing to forward.
    /// Every field and control is reset here, so the same instance can be reopened for a new set of
    /// messages.
    /// </summary>
    internal void Open(DiscussSession session, IReadOnlyList<DiscussMessageItem> sourceMessages, bool isChangeRecipientMode = false, string? currentTargetThreadId = null, bool initialDropAuthor = false, bool initialDropCaptions = false, string? initialComment = null)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _sessionGeneration = _session.SessionGeneration;
        // Keeps only persisted, undeleted, non-call messages, removes duplicate ids keeping the
        // first seen, and orders oldest first with id as the tie-break; for example, [id 7 at
        // 10:00, id 3 at 10:00, id 7 again] becomes [3, 7].
        _sourceMessages = (sourceMessages ?? throw new ArgumentNullException(nameof(sourceMessages)))
            .Where(m => m != null && m.Id > 0 && !m.IsDeleted && !m.IsCallMessage)
            .GroupBy(m => m.Id)
            .Select(g => g.First())
            .OrderBy(m => m.CreatedAt)
            .ThenBy(m => m.Id)
            .ToList();
        if (_sourceMessages.Count == 0)
        {
            throw new ArgumentException("At least one forwardable message is required.", nameof(sourceMessages));
        }
        // Captured before the async load starts; any later Open or CloseAndReset makes this value
        // stale.
        long nonce = ++_openNonce;
        _isChangeRecipientMode = isChangeRecipientMode;
        _currentTargetThreadId = (currentTargetThreadId ?? string.Empty).Trim();
        // A caption counts only when a media message has text that, for photos and videos, is not
        // the synthetic or file-name preview; the hide-captions toggle is offered only in that
        // case.
        _hasMediaCaptions = _sourceMessages.Any(m =>
            DiscussForwardDraft.IsMediaMessage(m) &&
            !string.IsNullOrWhiteSpace(m.Content) &&
            (!(m.IsImageMedia || m.IsVideoMedia) ||
             !DiscussDialogItem.IsSyntheticOrFileNameMediaPreview(m.Content, m.FileName, m.IsVideoMedia)));

        _isVisualMediaForward = _sourceMessages.Count > 0 && _sourceMessages.All(m => m.IsVisualMedia);
        _activeFilter = "All";
        _dropAuthor = initialDropAuthor;
        // A caption-hiding request passed in is ignored when no message has a real caption.
        _dropCaptions = initialDropCaptions && _hasMediaCaptions;
        _isSubmitting = false;
        _searchDebounceTimer.Stop();

        TxtFwdSearch.Text = string.Empty;
        FwdSearchBar.Visibility = Visibility.Collapsed;
        TxtFwdError.Visibility = Visibility.Collapsed;
        TxtFwdError.Text = string.Empty;
        ImgFwdPreview.Source = null;
        PreviewThumbBorder.Visibility = Visibility.Collapsed;
        LstFwdMediaMosaic.ItemsSource = null;
        TxtFwdComment.Text = initialComment ?? string.Empty;

        // Quick initial list; LoadExpandedTargetsSafelyAsync merges the fuller list later.
        _allTargets = _session.GetForwardTargets();
        MarkCurrentTargetInList(_allTargets);
        if (_isChangeRecipientMode)
        {
            TxtFwdTitle.Text = "Change Recipient";
            TxtFwdSubtitle.Text = $"Move {_sourceMessages.Count} {(_sourceMessages.Count == 1 ? "message" : "messages")} to another chat";
        }
        else
        {
            TxtFwdTitle.Text = "Forward To...";
            TxtFwdSubtitle.Text = "Select 1 chat to customize, or multiple to send";
        }

        // Chooses one of three layouts: a mosaic when every message is visual media, a compact
        // preview with the sender for a single message, and a count summary for several mixed
        // messages.
        if (_isVisualMediaForward)
        {
            PnlFwdCompactPreview.Visibility = Visibility.Collapsed;
            PnlFwdVisualMediaContainer.Visibility = Visibility.Visible;

            int count = _sourceMessages.Count;
            int displayLimit = Math.Min(count, 10);
            var mosaicTiles = new List<ForwardMosaicTileItem>(displayLimit);
            for (int i = 0; i < displayLimit; i++)
            {
                var m = _sourceMessages[i];
                // Only the last visible tile carries the overflow badge; with 14 messages, ten
                // tiles are shown and the tenth reads +4.
                int overflow = (i == displayLimit - 1 && count > 10) ? (count - 10) : 0;
                mosaicTiles.Add(new ForwardMosaicTileItem
                {
                    MessageId = m.Id,
                    PreviewBitmap = m.ThumbnailSource ?? m.BlurThumbnailSource,
                    IsVideoMedia = m.IsVideoMedia,
                    EffectiveMediaAspectRatio = m.EffectiveMediaAspectRatio,
                    OverflowText = overflow > 0 ? "+" + overflow : string.Empty
                });
            }

            LstFwdMediaMosaic.ItemsSource = mosaicTiles;

            // Compute adaptive height for media cover card matching single media forward dynamic height
            BdrFwdMediaMosaic.Height = displayLimit switch
            {
                1 => Math.Clamp(Math.Round(340d / mosaicTiles[0].EffectiveMediaAspectRatio), 132, 170),
                2 => 144d,
                3 => 170d,
                _ => 180d
            };
        }
        else if (_sourceMessages.Count == 1)
        {
            PnlFwdCompactPreview.Visibility = Visibility.Visible;
            PnlFwdVisualMediaContainer.Visibility = Visibility.Collapsed;
            var msg = _sourceMessages[0];
            // A blank sender falls back to Teammate; ApplyOptionVisuals uses the same fallback for
            // the mosaic header.
            var sender = string.IsNullOrWhiteSpace(msg.Sender) ? "Teammate" : msg.Sender;
            TxtFwdPreviewAuthor.Text = "From " + sender;
            TxtFwdPreviewSnippet.Text = DiscussMessageItem.BuildReplyPreviewSnippet(msg);
            if (msg.ThumbnailSource != null && msg.IsVisualMedia)
            {
                ImgFwdPreview.Source = msg.ThumbnailSource;
                PreviewThumbBorder.Visibility = Visibility.Visible;
            }
        }
        else
        {
            PnlFwdCompactPreview.Visibility = Visibility.Visible;
            PnlFwdVisualMediaContainer.Visibility = Visibility.Collapsed;
            TxtFwdPreviewAuthor.Text = $"Forwarding {_sourceMessages.Count} messages";
            TxtFwdPreviewSnippet.Text = DiscussMessageItem.BuildMultiForwardSummary(_sourceMessages);

            // Uses the first visual message that has a loaded thumbnail; if there is none, the
            // thumbnail box stays collapsed as it was reset above.
            var firstVisual = _sourceMessages.FirstOrDefault(m => m.ThumbnailSource != null && m.IsVisualMedia);
            if (firstVisual?.ThumbnailSource != null)
            {
                ImgFwdPreview.Source = firstVisual.ThumbnailSource;
                PreviewThumbBorder.Visibility = Visibility.Visible;
            }
        }

        BtnToggleDropCaptions.Visibility = _hasMediaCaptions ? Visibility.Visible : Visibility.Collapsed;

        // These calls run last because the option visuals read the media flags set above, and the
        // list and button state need _allTargets to be loaded.
        SubscribeTheme();
        ApplyOptionVisuals();
        ApplyFilterTabVisuals();
        RefreshFilteredTargets();
        UpdateSelectionState();
        ForwardMessageOverlay.Visibility = Visibility.Visible;
        DiscussMotionHelper.AnimateModalOpen(ForwardMessageCard, ForwardMessageOverlay, 8d);
        // Not awaited; failures are traced inside the method, and the nonce lets the result be
        // ignored if the overlay is closed or reopened meanwhile.
        _ = LoadExpandedTargetsSafelyAsync(nonce);
    }

    /// <summary>
    /// Bumping the nonce first invalidates any pending async target load; clearing the lists and
    /// the session releases the messages and targets until the next Open.
    /// </summary>
    internal void CloseAndReset()
    {
        _openNonce++;
        _searchDebounceTimer.Stop();
        UnsubscribeTheme();
        _isSubmitting = false;
        DiscussMotionHelper.ResetMotionState(ForwardMessageCard, ForwardMessageOverlay);
        ForwardMessageOverlay.Visibility = Visibility.Collapsed;
        ImgFwdPreview.Source = null;
        LstFwdMediaMosaic.ItemsSource = null;
        _visibleTargets.Clear();
        _allTargets.Clear();
        _sourceMessages.Clear();
        _session = null;
    }

    private void SubscribeTheme()
    {
        // The flag ensures that repeated Open calls never attach the handler twice.
        if (_isThemeSubscribed) return;
        ThemeManager.ThemeChanged += OnThemeChanged;
        _isThemeSubscribed = true;
    }

    private void UnsubscribeTheme()
    {
        if (!_isThemeSubscribed) return;
        ThemeManager.ThemeChanged -= OnThemeChanged;
        _isThemeSubscribed = false;
    }

    /// <summary>
    /// Merges the full target list into the quick one. Keys are compared ignoring case, an option
    /// whose key is already present is skipped, and at most one saved-messages entry is kept.
    /// </summary>
    private async Task LoadExpandedTargetsSafelyAsync(long nonce)
    {
        try
        {
            // Read before the await because CloseAndReset may null the field while the load runs.
            var session = _session;
            if (session == null) return;
            var expanded = await session.GetAllForwardTargetsAsync();
            // Stops when the overlay was reopened or closed during the await, or when nothing came
            // back.
            if (nonce != _openNonce || ForwardMessageOverlay.Visibility != Visibility.Visible || expanded == null || expanded.Count == 0) return;
            var selected = _allTargets.Where(t => t.IsSelected).Select(t => t.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var existingKeys = _allTargets.Select(t => t.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
            bool hasSavedMessagesTarget = _allTargets.Any(t => t.IsSavedMessages);
            bool changed = false;
            foreach (var option in expanded)
            {
                if (option.IsSavedMessages && hasSavedMessagesTarget) continue;
                // HashSet.Add returns false for a key already present, which also drops duplicates
                // within the new list itself.
                if (!existingKeys.Add(option.Key)) continue;
                if (selected.Contains(option.Key))
                {
                    option.IsSelected = true;
                }
                _allTargets.Add(option);
                if (option.IsSavedMessages)
                {
                    hasSavedMessagesTarget = true;
                }
                changed = true;
            }

            if (changed)
            {
                // New options need the current-target mark before they are filtered and counted.
                MarkCurrentTargetInList(_allTargets);
                RefreshFilteredTargets();
                UpdateSelectionState();
            }
        }
        catch (Exception ex)
        {
            // Errors are only traced; the overlay keeps working with the quick list.
            DiscussDiagnosticLogger.TraceSwallowed(nameof(ForwardMessageOverlayControl), nameof(LoadExpandedTargetsSafelyAsync), ex);
        }
    }

    /// <summary>
    /// A target counts as current when its thread id matches ignoring case, or when the current
    /// thread is saved messages and the target is the saved-messages entry. Every flag is rewritten
    /// so stale marks clear, but nothing is touched when no current thread was given.
    /// </summary>
    private void MarkCurrentTargetInList(List<ForwardTargetOption> targets)
    {
        if (string.IsNullOrWhiteSpace(_currentTargetThreadId)) return;
        bool currentIsSavedMessages = DiscussDialogItem.IsSavedMessagesThreadKey(_currentTargetThreadId);

        foreach (var t in targets)
        {
            t.IsCurrentTarget = string.Equals(t.ThreadId, _currentTargetThreadId, StringComparison.OrdinalIgnoreCase) || (currentIsSavedMessages && t.IsSavedMessages);
        }
    }

    private void RefreshFilteredTargets()
    {
        string searchQuery = (TxtFwdSearch.Text ?? string.Empty).Trim();
        var filtered = new List<ForwardTargetOption>(_allTargets.Count);
        foreach (var t in _allTargets)
        {
            // Direct keeps only direct messages, and Projects keeps everything else.
            bool passFilter = _activeFilter switch
            {
                "Direct" => t.IsDirectMessage,
                "Projects" => !t.IsDirectMessage,
                _ => true
            };
            if (!passFilter) continue;

            // Matches case-insensitively on title, subtitle or peer username. For the
            // saved-messages entry the check runs the other way round, looking for the query
            // inside a fixed keyword string, so a partial word such as note also finds it.
            if (string.IsNullOrWhiteSpace(searchQuery) ||
                t.DisplayTitle.Contains(searchQuery, StringComparison.OrdinalIgnoreCase) ||
                     t.Subtitle.Contains(searchQuery, StringComparison.OrdinalIgnoreCase) ||
                     t.PeerUsername.Contains(searchQuery, StringComparison.OrdinalIgnoreCase) ||
                     (t.IsSavedMessages && "saved messages bookmarks personal notes self".Contains(searchQuery, StringComparison.OrdinalIgnoreCase)))
            {
                filtered.Add(t);
            }
        }

        // Swaps the bound collection's contents in one call rather than item by item.
        _visibleTargets.ReplaceRange(filtered);
        if (EmptyForwardTargetsCard != null)
        {
            EmptyForwardTargetsCard.Visibility = _visibleTargets.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Test hooks that expose the full list and the selection update.
    /// </summary>
    internal IReadOnlyList<ForwardTargetOption> AllTargetsForTests => _allTargets;

    internal void RefreshSelectionStateForTests()
    {
        UpdateSelectionState();
    }

    /// <summary>
    /// Derives the count text and the confirm button from _allTargets. In change-recipient mode,
    /// picking only the chat the messages already belong to disables confirm and labels the button
    /// Current Chat.
    /// </summary>
    private void UpdateSelectionState()
    {
        int selectedCount = _allTargets.Count(t => t.IsSelected);
        bool isTargetingCurrentChatOnly = _isChangeRecipientMode
            && selectedCount == 1
            && _allTargets.Any(t => t.IsSelected && t.IsCurrentTarget);

        TxtFwdSelectionCount.Text = isTargetingCurrentChatOnly
            ? "Already targeting this chat"
            : selectedCount switch
            {
                0 => "0 chats selected",
                1 => "1 chat selected",
                _ => $"{selectedCount} chats selected"
            };

        BtnConfirmFwd.IsEnabled = !_isSubmitting && selectedCount > 0 && !isTargetingCurrentChatOnly;
        if (_isSubmitting)
        {
            BtnConfirmFwd.Content = "Forwarding...";
        }
        else if (_isChangeRecipientMode)
        {
            BtnConfirmFwd.Content = isTargetingCurrentChatOnly ? "Current Chat" : "Move Here";
        }
        else
        {
            // One target leads to staging in the composer, so the button reads Continue; three
            // targets make it read Send to 3 Chats.
            BtnConfirmFwd.Content = selectedCount switch
            {
                0 => "Forward",
                1 => "Continue",
                _ => $"Send to {selectedCount} Chats"
            };
        }
    }

    private void Backdrop_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left || _isSubmitting) return;
        // Closes only when the backdrop border itself was hit, not content placed on it.
        if (e.OriginalSource != ForwardMessageOverlay) return;
        CloseRequested?.Invoke();
    }

    private void Card_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Marks card clicks as handled so they do not bubble up to Backdrop_MouseDown.
        e.Handled = true;
    }

    private void BtnToggleFwdSearch_Click(object sender, RoutedEventArgs e)
    {
        // Hiding the bar also clears its text and shows the whole list again, so a hidden search
        // never keeps filtering.
        bool show = FwdSearchBar.Visibility != Visibility.Visible;
        FwdSearchBar.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (show)
        {
            TxtFwdSearch.Focus();
        }
        else
        {
            TxtFwdSearch.Text = string.Empty;
            RefreshFilteredTargets();
        }
    }

    private void BtnClearFwdSearch_Click(object sender, RoutedEventArgs e)
    {
        TxtFwdSearch.Text = string.Empty;
        FwdSearchBar.Visibility = Visibility.Collapsed;
        RefreshFilteredTargets();
    }

    private void TxtFwdSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Clearing the text refreshes at once instead of waiting for the debounce.
        if (string.IsNullOrWhiteSpace(TxtFwdSearch.Text))
        {
            _searchDebounceTimer.Stop();
            RefreshFilteredTargets();
            return;
        }

        // Stop followed by Start restarts the 100 ms wait, so fast typing filters only once, after
        // the last key.
        _searchDebounceTimer.Stop();
        _searchDebounceTimer.Start();
    }

    private void BtnFwdFilter_Click(object sender, RoutedEventArgs e)
    {
        // The filter value comes from the button's Tag; a missing or blank tag is ignored.
        if (sender is FrameworkElement fe && fe.Tag is string tag && !string.IsNullOrWhiteSpace(tag))
        {
            _activeFilter = tag;
            ApplyFilterTabVisuals();
            RefreshFilteredTargets();
        }
    }

    private void ApplyFilterTabVisuals()
    {
        // Styles are looked up by resource key on each call, so a theme switch picks up the
        // current ones; a missing key yields null, which puts the button back on its default
        // style.
        var activeStyle = TryFindResource("BluePillButtonStyle") as Style;
        var normalStyle = TryFindResource("PillButtonStyle") as Style;
        SetFilterButtonStyle(BtnFwdFilterAll, "All", activeStyle, normalStyle);
        SetFilterButtonStyle(BtnFwdFilterDirect, "Direct", activeStyle, normalStyle);
        SetFilterButtonStyle(BtnFwdFilterProjects, "Projects", activeStyle, normalStyle);
    }

    /// <summary>
    /// A double-click selects only this target and confirms at once; in change-recipient mode a
    /// double-click on the current chat does nothing.
    /// </summary>
    private void TargetCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_isSubmitting) return;
        if (e.ClickCount != 2) return;

        if (sender is FrameworkElement fe && fe.Tag is ForwardTargetOption opt)
        {
            if (_isChangeRecipientMode && opt.IsCurrentTarget) { e.Handled = true; return; }
            foreach (var t in _allTargets)
            {
                t.IsSelected = ReferenceEquals(t, opt);
            }

            UpdateSelectionState();
            BtnConfirmFwd_Click(BtnConfirmFwd, new RoutedEventArgs());
            e.Handled = true;
        }
    }

    /// <summary>
    /// A single click toggles on button release and also moves the list highlight, so the arrow
    /// keys continue from this card.
    /// </summary>
    private void TargetCard_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_isSubmitting || _allTargets.Count == 0 || ForwardMessageOverlay.Visibility != Visibility.Visible) return;

        if (sender is FrameworkElement fe && fe.Tag is ForwardTargetOption opt)
        {
            LstFwdTargets.SelectedItem = opt;
            ToggleTargetSelection(opt);
        }
    }

    /// <summary>
    /// Change-recipient mode allows at most one target: selecting one clears all others, and
    /// clicking the selected one clears it. Forward mode toggles just this target. In both modes
    /// the error line is hidden.
    /// </summary>
    private void ToggleTargetSelection(ForwardTargetOption opt)
    {
        if (_isChangeRecipientMode)
        {
            bool willSelect = !opt.IsSelected;
            foreach (var t in _allTargets) t.IsSelected = false;
            opt.IsSelected = willSelect;
        }
        else
        {
            opt.IsSelected = !opt.IsSelected;
        }

        TxtFwdError.Visibility = Visibility.Collapsed;
        UpdateSelectionState();
    }

    /// <summary>
    /// Returns true when the key was consumed. Ctrl+Enter confirms if the button is enabled, Up and
    /// Down move the highlight with wrap-around, and Space toggles the highlighted or first visible
    /// target unless a text box has focus.
    /// </summary>
    internal bool HandleKeyDown(KeyEventArgs e)
    {
        if (ForwardMessageOverlay.Visibility != Visibility.Visible || _isSubmitting) return false;

        if (e.Key == Key.Enter && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            if (BtnConfirmFwd.IsEnabled)
            {
                BtnConfirmFwd_Click(BtnConfirmFwd, new RoutedEventArgs());
            }
            e.Handled = true;
            return true;
        }

        if (e.Key == Key.Down || e.Key == Key.Up)
        {
            if (_visibleTargets.Count == 0) return false;
            int current = LstFwdTargets.SelectedIndex;
            // With 5 targets, Down from index 4 wraps to 0 and Down from no selection (-1) goes to
            // 0, while Up from 0 or from -1 goes to 4.
            int next = e.Key == Key.Down
                ? (current < _visibleTargets.Count - 1 ? current + 1 : 0)
                : (current > 0 ? current - 1 : _visibleTargets.Count - 1);
            LstFwdTargets.SelectedIndex = next;
            LstFwdTargets.ScrollIntoView(_visibleTargets[next]);
            e.Handled = true;
            return true;
        }

        if (e.Key == Key.Space && !TxtFwdSearch.IsKeyboardFocusWithin && !TxtFwdComment.IsKeyboardFocusWithin)
        {
            var targetOpt = LstFwdTargets.SelectedItem as ForwardTargetOption ?? _visibleTargets.FirstOrDefault();
            if (targetOpt != null)
            {
                LstFwdTargets.SelectedItem = targetOpt;
                ToggleTargetSelection(targetOpt);
                e.Handled = true;
                return true;
            }
        }

        return false;
    }

    private void BtnToggleDropAuthor_Click(object sender, RoutedEventArgs e)
    {
        _dropAuthor = !_dropAuthor;
        ApplyOptionVisuals();
    }

    private void BtnToggleDropCaptions_Click(object sender, RoutedEventArgs e)
    {
        _dropCaptions = !_dropCaptions;
        ApplyOptionVisuals();
    }

    /// <summary>
    /// Repaints the two toggle dots from theme brushes and, for a media mosaic, rewrites the header
    /// and caption. It is rerun after each toggle and on theme change because the brushes are
    /// created from the current palette.
    /// </summary>
    private void ApplyOptionVisuals()
    {
        DropAuthorCheckDot.Background = ThemePalette.CreateBrush(_dropAuthor ? "Evtarel.Accent.BlueButton" : "Evtarel.Surface.Input");
        DropAuthorCheckDot.BorderBrush = ThemePalette.CreateBrush(_dropAuthor ? "Evtarel.Accent.BlueButton" : "Evtarel.Border.Strong");

        DropCaptionsCheckDot.Background = ThemePalette.CreateBrush(_dropCaptions ? "Evtarel.Accent.BlueButton" : "Evtarel.Surface.Input");
        DropCaptionsCheckDot.BorderBrush = ThemePalette.CreateBrush(_dropCaptions ? "Evtarel.Accent.BlueButton" : "Evtarel.Border.Strong");

        if (_isVisualMediaForward && _sourceMessages.Count > 0)
        {
            string summary = DiscussMessageItem.BuildMultiForwardSummary(_sourceMessages);
            // A hidden sender replaces the From line with the summary; a single visual item names
            // its sender and whether it is a video or a photo.
            if (_dropAuthor)
            {
                TxtFwdMediaAuthor.Text = summary + " (sender hidden)";
            }
            else if (_sourceMessages.Count == 1)
            {
                string sender = string.IsNullOrWhiteSpace(_sourceMessages[0].Sender) ? "Teammate" : _sourceMessages[0].Sender;
                TxtFwdMediaAuthor.Text = "From " + sender + " · " + (_sourceMessages[0].IsVideoMedia ? "Video" : "Photo");
            }
            else
            {
                TxtFwdMediaAuthor.Text = "Forwarding " + summary;
            }

            if (_dropCaptions)
            {
                TxtFwdMediaCaption.Visibility = Visibility.Collapsed;
            }
            else
            {
                // Takes the first message text that, as plain text, is non-blank and is not the
                // synthetic or file-name preview of any photo or video in the set.
                string anyCaption = _sourceMessages
                    .Select(m => TelegramMessageFormatter.ToPlainText(m.EffectiveContent ?? string.Empty).Trim())
                    .FirstOrDefault(t => !string.IsNullOrWhiteSpace(t) && !_sourceMessages.Any(m => (m.IsImageMedia || m.IsVideoMedia) && DiscussDialogItem.IsSyntheticOrFileNameMediaPreview(t, m.FileName, m.IsVideoMedia))) ?? string.Empty;

                if (!string.IsNullOrWhiteSpace(anyCaption))
                {
                    TxtFwdMediaCaption.Text = anyCaption;
                    TxtFwdMediaCaption.Visibility = Visibility.Visible;
                }
                else
                {
                    TxtFwdMediaCaption.Visibility = Visibility.Collapsed;
                }
            }
        }
    }

    /// <summary>
    /// When raised off the UI thread, the call is re-posted to the dispatcher before any control is
    /// touched; each target is then told to refresh its theme-dependent values.
    /// </summary>
    private void OnThemeChanged(object? sender, bool isDark)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => OnThemeChanged(sender, isDark));
            return;
        }
        ApplyOptionVisuals();
        ApplyFilterTabVisuals();
        foreach (var t in _allTargets)
        {
            t.NotifyThemeChanged();
        }
    }

    private void BtnCloseFwd_Click(object sender, RoutedEventArgs e)
    {
        if (_isSubmitting) return;
        CloseRequested?.Invoke();
    }

    /// <summary>
    /// With one target, or in change-recipient mode, the choice is only reported, with
    /// ShouldStageInComposer set and a zero count. With several targets the messages are sent here:
    /// the session is checked first for a reauth pause, a changed generation or lost tokens, and
    /// any exception's message appears in the error line. The finally block clears the submitting
    /// flag and refreshes the button on every path, including the early session-check return.
    /// </summary>
    private async void BtnConfirmFwd_Click(object sender, RoutedEventArgs e)
    {
        var session = _session;
        // Reads from _allTargets, so selections hidden by the current filter or search are
        // included.
        var selected = _allTargets.Where(t => t.IsSelected).ToList();
        if (selected.Count == 0 || _isSubmitting || session == null) return;

        // Caption hiding is passed on only when a real caption exists.
        bool dropCaptionsEffective = _dropCaptions && _hasMediaCaptions;
        string comment = (TxtFwdComment.Text ?? string.Empty).Trim();

        if (_isChangeRecipientMode || selected.Count == 1)
        {
            // Moving messages to the chat they already belong to is refused without raising the
            // event.
            if (_isChangeRecipientMode && selected[0].IsCurrentTarget) return;
            var args = new ForwardOverlayCompletedEventArgs
            {
                SourceMessages = _sourceMessages.ToList(),
                ShouldStageInComposer = true,
                ForwardedCount = 0,
                PrimaryTarget = selected[0],
                SelectedTargets = new[] { selected[0] },
                DropAuthor = _dropAuthor,
                DropCaptions = dropCaptionsEffective,
                ForwardComment = comment,
                PreviousTargetThreadId = _currentTargetThreadId
            };
            ForwardCompleted?.Invoke(args);
            return;
        }

        // Set before the await so repeated clicks and keys return early, and so
        // UpdateSelectionState shows Forwarding... with the button disabled.
        _isSubmitting = true;
        TxtFwdError.Visibility = Visibility.Collapsed;
        UpdateSelectionState();

        try
        {
            if (session.IsReauthPaused || session.SessionGeneration != _sessionGeneration || !session.Auth.HasAnyToken)
            {
                TxtFwdError.Text = "Your active session changed or expired. Please sign in and retry.";
                TxtFwdError.Visibility = Visibility.Visible;
                return;
            }

            // Sends the cleaned and ordered source messages; the returned count is passed on
            // unchanged.
            int forwardedCount = await session.ForwardMessagesAsync(
                _sourceMessages,
                selected,
                _dropAuthor,
                comment,
                CancellationToken.None,
                dropCaptionsEffective);

            var args = new ForwardOverlayCompletedEventArgs
            {
                SourceMessages = _sourceMessages.ToList(),
                ShouldStageInComposer = false,
                ForwardedCount = forwardedCount,
                PrimaryTarget = selected[0],
                SelectedTargets = selected,
                DropAuthor = _dropAuthor,
                DropCaptions = dropCaptionsEffective,
                ForwardComment = comment,
                PreviousTargetThreadId = _currentTargetThreadId
            };
            ForwardCompleted?.Invoke(args);
        }
        catch (Exception ex)
        {
            TxtFwdError.Text = ex.Message;
            TxtFwdError.Visibility = Visibility.Visible;
        }
        finally
        {
            _isSubmitting = false;
            UpdateSelectionState();
        }
    }

    /// <summary>
    /// Gives the active style to the button whose key equals the current filter, ignoring case, and
    /// the normal style to the others.
    /// </summary>
    private void SetFilterButtonStyle(Button btn, string key, Style? activeStyle, Style? normalStyle)
    {
        bool isActive = string.Equals(_activeFilter, key, StringComparison.OrdinalIgnoreCase);
        btn.Style = isActive ? activeStyle : normalStyle;
    }
}
