/*
 * Shows one conversation in its own window. It loads a snapshot of the thread's messages, then
 * keeps the list current from the session's ThreadMessageUpdated event; events that arrive during
 * the load are queued and replayed afterwards. Two dictionaries index the bound collection by
 * server id and by local temporary id, so confirmations, edits and deletions find the item already
 * on screen. Composer text goes either to a slash-command branch (progress view, browser launch,
 * or a tracked project export with an animated status banner) or to a plain send, where a bare
 * command may be swapped for a saved template body. Closing sets _isClosed, which every async
 * continuation checks before it touches controls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using EVTAREL.Discuss.Controls;
using EVTAREL.Discuss.Data;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using EVTAREL.Scheduler.Services;

namespace EVTAREL.Discuss
{
    public partial class PopOutChatWindow : Window
    {
        private readonly DiscussSession _session;
        private readonly DiscussDialogItem _dialog;
        /// <summary>
        /// Called once, at SourceInitialized, to decide capture protection. When no delegate is
        /// passed it defaults to one returning false, so callers never need a null check.
        /// </summary>
        private readonly Func<bool> _shouldProtectCapture;
        /// <summary>
        /// Optional. When it is null, the "Open in main" button and the /progress fallback do
        /// nothing.
        /// </summary>
        private readonly Action<DiscussDialogItem>? _focusInMainCallback;
        /// <summary>
        /// Preferred handler for /progress. It receives the dialog and the raw argument text.
        /// </summary>
        private readonly Action<DiscussDialogItem, string?>? _openWeeklyProgressInMainCallback;
        /// <summary>
        /// Bound as the ListBox ItemsSource and the only collection the UI shows. It must stay in
        /// step with the two lookup dictionaries below.
        /// </summary>
        private readonly RangeObservableCollection<DiscussMessageItem> _messages = new();
        /// <summary>
        /// Holds only positive server ids. A message with Id 0 or less can be found only through
        /// the temp-id index.
        /// </summary>
        private readonly Dictionary<long, DiscussMessageItem> _messageById = new();
        /// <summary>
        /// Ordinal comparer, so temp ids must match exactly, including case.
        /// </summary>
        private readonly Dictionary<string, DiscussMessageItem> _messageByLocalTempId = new(StringComparer.Ordinal);
        /// <summary>
        /// Events received while _isInitializingHistory is true. ReplayPendingHistoryEvents drains
        /// them in arrival order.
        /// </summary>
        private readonly List<ThreadMessageUpdatedEventArgs> _pendingHistoryEvents = new();
        /// <summary>
        /// Export run state per thread. Each run's generation number is passed back on completion
        /// and auto-dismiss, so each call acts on the run that started it.
        /// </summary>
        private readonly SlashCommandRunTracker _slashCommandRuns = new();
        /// <summary>
        /// True while OnSessionThreadMessageUpdated is attached. It prevents a double subscription
        /// and lets Closed detach exactly once.
        /// </summary>
        private bool _subscribed;
        private bool _isInitializingHistory;
        /// <summary>
        /// Owned by the newest notice only. Replacing it cancels the previous notice's hide delay.
        /// </summary>
        private CancellationTokenSource? _popOutNoticeCts;
        private DispatcherTimer? _slashCmdElapsedTimer;
        /// <summary>
        /// Set while the sliding progress animation runs. Together with the last track width, it
        /// stops small resizes from restarting the animation.
        /// </summary>
        private bool _isSlashCmdBannerAnimating;
        private double _lastAnimatedSlashCmdTrackWidth;
        /// <summary>
        /// Set first thing in Closed. Awaits and dispatcher callbacks check it before writing to
        /// controls.
        /// </summary>
        private bool _isClosed;
        /// <summary>
        /// Mode used by the composer key handler. It is kept current from the global change event.
        /// </summary>
        private DiscussSendShortcutMode _sendShortcutMode;

        public string ThreadId => _dialog.ThreadId;

        /// <summary>
        /// Holds the last value passed to ApplyCaptureProtection. The result of the notification
        /// service call is not checked.
        /// </summary>
        public bool IsWindowCaptureProtectionActive { get; private set; }

        /// <summary>
        /// A null session or dialog throws ArgumentNullException. The three delegates are optional.
        /// </summary>
        public PopOutChatWindow(
            DiscussSession session,
            DiscussDialogItem dialog,
            Func<bool>? shouldProtectCapture = null,
            Action<DiscussDialogItem>? focusInMainCallback = null,
            Action<DiscussDialogItem, string?>? openWeeklyProgressInMainCallback = null)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _dialog = dialog ?? throw new ArgumentNullException(nameof(dialog));
            _shouldProtectCapture = shouldProtectCapture ?? (() => false);
            _focusInMainCallback = focusInMainCallback;
            _openWeeklyProgressInMainCallback = openWeeklyProgressInMainCallback;

            // Theme resources are put in place before InitializeComponent builds the XAML tree,
            // and the window is registered only after that tree exists.
            ThemeManager.EnsureResourcesLoaded();
            InitializeComponent();
            ThemeManager.RegisterWindow(this);
            WindowIconHelper.Attach(this);
            LstPopOutMessages.ItemsSource = _messages;

            BindDialogHeader();
            ApplySendShortcutMode(DiscussAuthService.LoadSendShortcutMode());
            // This is a static event, so the window stays referenced by the service until the
            // Closed handler unsubscribes.
            DiscussAuthService.SendShortcutModeChanged += OnGlobalSendShortcutModeChanged;

            // Deferred to SourceInitialized, the first point at which a WPF window has its native
            // handle.
            SourceInitialized += (_, _) => ApplyCaptureProtection(_shouldProtectCapture());
            // This async lambda behaves like async void. An unhandled exception would reach the
            // dispatcher, so failures are logged and swallowed instead.
            Loaded += async (_, _) =>
            {
                try
                {
                    await InitializeHistoryAndSubscribeAsync();
                }
                catch (Exception ex)
                {
                    DiscussDiagnosticLogger.TraceSwallowed(nameof(PopOutChatWindow), nameof(Loaded), ex);
                }
            };

            Closed += (_, _) =>
            {
                // The flag is set before teardown so that any await resuming later bails out
                // instead of writing to controls being cleared.
                _isClosed = true;
                DiscussAuthService.SendShortcutModeChanged -= OnGlobalSendShortcutModeChanged;
                StopPopOutSlashCommandBannerResources();
                _popOutNoticeCts?.Cancel();
                _popOutNoticeCts?.Dispose();
                _popOutNoticeCts = null;
                // Detach from the session only if InitializeHistoryAndSubscribeAsync actually
                // attached.
                if (_subscribed)
                {
                    _session.ThreadMessageUpdated -= OnSessionThreadMessageUpdated;
                    _subscribed = false;
                }
                _pendingHistoryEvents.Clear();
                _isInitializingHistory = false;
                _messageById.Clear();
                _messageByLocalTempId.Clear();
                _messages.Clear();
                // ItemsSource is cleared after the collection, so the ListBox drops its reference
                // to the bound list.
                LstPopOutMessages.ItemsSource = null;
            };
        }

        /// <summary>
        /// Public so the owner can toggle protection while the window is open. The flag is recorded
        /// whether or not the service manages to apply it.
        /// </summary>
        public void ApplyCaptureProtection(bool protect)
        {
            IsWindowCaptureProtectionActive = protect;
            DiscussNotificationService.TrySetWindowCaptureProtection(this, protect);
        }

        /// <summary>
        /// The title falls back to "Chat" when blank and is trimmed otherwise: "  Site A " becomes
        /// "Site A". The subtitle checks saved messages first, then direct message, then project. A
        /// project with Wbs "1.2" and ProjectFile "Plan.mpp" reads "WBS 1.2 · Plan.mpp"; with both
        /// blank it reads "Project Discussion".
        /// </summary>
        private void BindDialogHeader()
        {
            string title = string.IsNullOrWhiteSpace(_dialog.DisplayTitle)
                ? "Chat"
                : _dialog.DisplayTitle.Trim();
            Title = $"{title} — EVTAREL Discuss";
            TxtChatTitle.Text = title;
            TxtAvatarInitials.Text = string.IsNullOrWhiteSpace(_dialog.AvatarInitials) ? "CH" : _dialog.AvatarInitials;
            // Only a SolidColorBrush replaces the SteelBlue set in XAML. Any other brush type is
            // ignored.
            if (_dialog.AvatarBackgroundBrush is SolidColorBrush brush)
                BdrAvatar.Background = brush;

            if (_dialog.EffectiveIsSavedMessages)
            {
                TxtChatSubtitle.Text = "Saved Messages";
            }
            else if (_dialog.IsDirectMessage)
            {
                TxtChatSubtitle.Text = "Direct Message";
            }
            else
            {
                var wbs = string.IsNullOrWhiteSpace(_dialog.Wbs) ? string.Empty : $"WBS {_dialog.Wbs} · ";
                var file = string.IsNullOrWhiteSpace(_dialog.ProjectFile) ? "Project Discussion" : _dialog.ProjectFile;
                TxtChatSubtitle.Text = wbs + file;
            }
        }

        /// <summary>
        /// Runs once, from Loaded. When it finishes, the window is subscribed, the indexes are
        /// rebuilt from the snapshot, queued events are applied, and the empty-state card and
        /// scroll position are updated.
        /// </summary>
        private async Task InitializeHistoryAndSubscribeAsync()
        {
            if (_isClosed)
            {
                return;
            }

            // Subscribe to realtime updates before awaiting the snapshot so no events are lost. While the
            // snapshot is in flight, queue incoming events in _pendingHistoryEvents; we replay them in original
            // order after the snapshot has been written to _messages to preserve correct final ordering.
            _isInitializingHistory = true;
            _pendingHistoryEvents.Clear();
            if (!_subscribed)
            {
                _session.ThreadMessageUpdated += OnSessionThreadMessageUpdated;
                _subscribed = true;
            }

            try
            {
                // ConfigureAwait(true) brings the continuation back to the UI thread, which the
                // collection and controls require.
                var loaded = await _session
                    .GetThreadMessagesSnapshotAsync(_dialog)
                    .ConfigureAwait(true);
                // The window may have closed while the snapshot was loading. Queued events are
                // discarded and nothing is bound.
                if (_isClosed)
                {
                    _pendingHistoryEvents.Clear();
                    return;
                }

                // Null and deleted entries are skipped. Each kept item is indexed before the
                // collection is replaced in one range operation.
                var history = new List<DiscussMessageItem>(loaded.Count);
                _messageById.Clear();
                _messageByLocalTempId.Clear();
                foreach (var msg in loaded)
                {
                    if (msg is null || msg.IsDeleted)
                        continue;
                    history.Add(msg);
                    TrackMessageIndex(msg);
                }

                _messages.ReplaceRange(history);
                // The flag is cleared only after the snapshot is in place. Because this runs on
                // the UI thread, no live event can be applied between clearing the flag and
                // draining the queue.
                _isInitializingHistory = false;

                ReplayPendingHistoryEvents();

                // Restores the default card text, in case a failure message was ever set.
                ResetEmptyStateCopy();
                UpdateEmptyStateVisibility();
                ScrollToBottom();
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed(nameof(PopOutChatWindow), nameof(InitializeHistoryAndSubscribeAsync), ex);
                // Leave _subscribed true and flush any events captured while the history request was failing;
                // otherwise realtime messages received during a fetch error would be dropped.
                _isInitializingHistory = false;
                if (_isClosed)
                {
                    _pendingHistoryEvents.Clear();
                    return;
                }

                ReplayPendingHistoryEvents();

                // The failure text appears only when nothing arrived live. If replayed events
                // added messages, the card stays hidden.
                if (_messages.Count == 0 && EmptyPopOutMessagesCard is not null)
                {
                    EmptyPopOutMessagesCard.Title = "Could not load messages";
                    EmptyPopOutMessagesCard.Subtitle = "Check your connection and reopen this chat window.";
                }

                UpdateEmptyStateVisibility();
            }

            if (!_isClosed)
                TxtPopOutComposer.Focus();
        }

        /// <summary>
        /// The buffer is copied and cleared before applying, then each event goes through the same
        /// path as a live update, in the order received.
        /// </summary>
        private void ReplayPendingHistoryEvents()
        {
            if (_pendingHistoryEvents.Count == 0)
            {
                return;
            }

            var replay = _pendingHistoryEvents.ToArray();
            _pendingHistoryEvents.Clear();
            foreach (var args in replay)
            {
                ApplyThreadMessageUpdate(args);
            }
        }

        /// <summary>
        /// Indexes the message under each key it has. A later message with the same key overwrites
        /// the earlier entry. Ids of zero or less and blank temp ids are not indexed.
        /// </summary>
        private void TrackMessageIndex(DiscussMessageItem msg)
        {
            if (msg.Id > 0)
            {
                _messageById[msg.Id] = msg;
            }

            if (!string.IsNullOrWhiteSpace(msg.LocalTempId))
            {
                _messageByLocalTempId[msg.LocalTempId] = msg;
            }
        }

        /// <summary>
        /// Removes an entry only if it still points at this exact instance. Untracking a replaced
        /// item therefore cannot evict the replacement that now owns the same key.
        /// </summary>
        private void UntrackMessageIndex(DiscussMessageItem msg)
        {
            if (msg.Id > 0
                && _messageById.TryGetValue(msg.Id, out var existing)
                && ReferenceEquals(existing, msg))
            {
                _messageById.Remove(msg.Id);
            }

            if (!string.IsNullOrWhiteSpace(msg.LocalTempId)
                && _messageByLocalTempId.TryGetValue(msg.LocalTempId, out var existingTemp)
                && ReferenceEquals(existingTemp, msg))
            {
                _messageByLocalTempId.Remove(msg.LocalTempId);
            }
        }

        /// <summary>
        /// The server id is tried first. An incoming message with Id 42 and temp id "t1" matches
        /// whatever is indexed under 42, and only if 42 is unknown does it fall back to "t1".
        /// </summary>
        private DiscussMessageItem? FindTrackedMessage(DiscussMessageItem incoming)
        {
            if (incoming.Id > 0 && _messageById.TryGetValue(incoming.Id, out var byId))
            {
                return byId;
            }

            if (!string.IsNullOrWhiteSpace(incoming.LocalTempId)
                && _messageByLocalTempId.TryGetValue(incoming.LocalTempId, out var byTemp))
            {
                return byTemp;
            }

            return null;
        }

        /// <summary>
        /// Events for other threads are dropped first, using a case-insensitive thread id
        /// comparison, before any dispatcher work.
        /// </summary>
        private void OnSessionThreadMessageUpdated(object? sender, ThreadMessageUpdatedEventArgs e)
        {
            if (_isClosed
                || !string.Equals(e.ThreadId, _dialog.ThreadId, StringComparison.OrdinalIgnoreCase))
                return;

            // UI elements may only be touched on the dispatcher thread; hop there when raised elsewhere.
            if (!Dispatcher.CheckAccess())
            {
                // Re-enters this same method on the UI thread, so the closed and thread checks run
                // again there.
                Dispatcher.BeginInvoke(new Action(() => OnSessionThreadMessageUpdated(sender, e)));
                return;
            }

            // Checked again because the window may have closed while the call was queued.
            if (_isClosed)
                return;

            if (_isInitializingHistory)
            {
                _pendingHistoryEvents.Add(e);
                return;
            }

            ApplyThreadMessageUpdate(e);
        }

        /// <summary>
        /// A non-deleted message takes one of three paths. If unknown, it is appended. If known
        /// under a different instance, it is swapped in at the same index. If it is the same
        /// instance, it is only re-indexed, which adds any server id or temp id newly set on it.
        /// </summary>
        private void ApplyThreadMessageUpdate(ThreadMessageUpdatedEventArgs e)
        {
            var msg = e.Message;
            if (msg is null)
            {
                return;
            }

            var existing = FindTrackedMessage(msg);
            // Either flag counts as a delete. An unknown deleted message only refreshes the
            // empty-state card.
            if (e.IsDeleted || msg.IsDeleted)
            {
                if (existing is not null)
                {
                    UntrackMessageIndex(existing);
                    _messages.Remove(existing);
                }

                UpdateEmptyStateVisibility();
                return;
            }

            if (existing is null)
            {
                // Own messages always scroll into view. Others scroll only when the reader is
                // already near the bottom, so reading older history is not interrupted.
                var shouldScroll = msg.IsOwnMessage || IsNearBottom();
                TrackMessageIndex(msg);
                _messages.Add(msg);
                UpdateEmptyStateVisibility();
                if (shouldScroll)
                {
                    ScrollToBottom();
                }
            }
            else if (!ReferenceEquals(existing, msg))
            {
                // A distinct incoming instance that maps to an already-tracked message (e.g. an optimistic
                // local record being confirmed against its server id). Replace it in place while keeping the
                // ListBox scroll position.
                var index = _messages.IndexOf(existing);
                // The indexes are rewired only while the old item is still in the list. The
                // replacement then takes its position, so item order does not change.
                if (index >= 0)
                {
                    UntrackMessageIndex(existing);
                    TrackMessageIndex(msg);
                    _messages[index] = msg;
                }
            }
            else
            {
                TrackMessageIndex(msg);
            }
        }

        /// <summary>
        /// Returns true when there is nothing to scroll or no ScrollViewer has been found yet. With
        /// ScrollableHeight 1000 and VerticalOffset 960 the gap is 40, which is within 48, so it
        /// counts as near bottom. At offset 900 the gap of 100 does not.
        /// </summary>
        private bool IsNearBottom()
        {
            var scrollViewer = FindDescendantScrollViewer(LstPopOutMessages);
            if (scrollViewer is null || scrollViewer.ScrollableHeight <= 0)
                return true;

            const double nearBottomPx = 48;
            return scrollViewer.ScrollableHeight - scrollViewer.VerticalOffset <= nearBottomPx;
        }

        /// <summary>
        /// Depth-first search that returns the first ScrollViewer found under the root, or null
        /// before the template has produced any children.
        /// </summary>
        private static ScrollViewer? FindDescendantScrollViewer(DependencyObject root)
        {
            var count = VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is ScrollViewer sv)
                    return sv;

                var nested = FindDescendantScrollViewer(child);
                if (nested is not null)
                    return nested;
            }

            return null;
        }

        private void ResetEmptyStateCopy()
        {
            if (EmptyPopOutMessagesCard is null)
                return;

            EmptyPopOutMessagesCard.Title = "No messages yet";
            EmptyPopOutMessagesCard.Subtitle = "Start typing below to send the first message in this window.";
        }

        /// <summary>
        /// Forwards a status string to the notice overlay without awaiting. ShowPopOutNoticeAsync
        /// logs its own errors.
        /// </summary>
        private void PopOutMessageBody_StatusToastRequested(object? sender, string message)
        {
            _ = ShowPopOutNoticeAsync(message);
        }

        /// <summary>
        /// Only the newest notice hides the overlay. Notice A at t=0 and notice B at t=1s: B
        /// cancels A's token, A's delay ends in TaskCanceledException without touching the overlay,
        /// and B hides it at t=3.4s. Blank messages and calls after close are ignored.
        /// </summary>
        private async Task ShowPopOutNoticeAsync(string message)
        {
            if (_isClosed || string.IsNullOrWhiteSpace(message))
                return;

            _popOutNoticeCts?.Cancel();
            _popOutNoticeCts?.Dispose();
            // A local reference is used so the check after the delay reads this call's token, even
            // once the field points at a newer one.
            CancellationTokenSource? localCts = new CancellationTokenSource();
            _popOutNoticeCts = localCts;

            try
            {
                TxtPopOutNotice.Text = message;
                BdrPopOutNotice.Visibility = Visibility.Visible;
                await Task.Delay(2400, localCts.Token).ConfigureAwait(true);
                if (!localCts.IsCancellationRequested && !_isClosed)
                    BdrPopOutNotice.Visibility = Visibility.Collapsed;
            }
            catch (TaskCanceledException)
            {
                // Superseded by a newer toast or window closed.
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed(nameof(PopOutChatWindow), nameof(ShowPopOutNoticeAsync), ex);
            }
        }

        private void UpdateEmptyStateVisibility()
        {
            if (EmptyPopOutMessagesCard is null)
                return;

            EmptyPopOutMessagesCard.Visibility = _messages.Count == 0
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// The guard keeps [^1] from being used on an empty collection, where it would throw.
        /// </summary>
        private void ScrollToBottom()
        {
            if (_messages.Count > 0)
                LstPopOutMessages.ScrollIntoView(_messages[^1]);
        }

        /// <summary>
        /// Shared by the Send button and the keyboard shortcut. Text is trimmed, and
        /// whitespace-only input does nothing. A parsed slash command always returns without
        /// sending chat text. Otherwise a bare command may be swapped for a saved template, and the
        /// result is sent.
        /// </summary>
        private async Task SendComposerTextAsync()
        {
            if (_isClosed)
                return;

            var rawText = (TxtPopOutComposer.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(rawText))
                return;

            // Text that TryParseCommand rejects falls through to the template lookup and the
            // normal send below.
            if (DiscussSlashCommandService.TryParseCommand(rawText, out var slashInvocation)
                && slashInvocation is not null)
            {
                if (string.Equals(slashInvocation.Command, "progress", StringComparison.OrdinalIgnoreCase))
                {
                    // Allowed only in the general project thread, not in a direct message or the
                    // saved-messages thread. When refused, a notice appears and the composer keeps
                    // its text.
                    if (!_dialog.IsGeneralThread
                        || _dialog.EffectiveIsDirectMessage
                        || DiscussDialogItem.IsSavedMessagesThreadKey(_dialog.ThreadId, _dialog.TaskId))
                    {
                        _ = ShowPopOutNoticeAsync("Run /progress inside General Project Discussion.");
                        return;
                    }

                    // The composer is cleared before handing off. Without the weekly-progress
                    // callback, the main window is only asked to focus this dialog.
                    TxtPopOutComposer.Text = string.Empty;
                    if (_openWeeklyProgressInMainCallback is not null)
                    {
                        _openWeeklyProgressInMainCallback(_dialog, slashInvocation.RawArgs);
                    }
                    else
                    {
                        _focusInMainCallback?.Invoke(_dialog);
                    }

                    return;
                }

                if (string.Equals(slashInvocation.Command, "updateprogress", StringComparison.OrdinalIgnoreCase))
                {
                    // Update Progress is project-only (not valid in the Saved Messages sentinel thread).
                    if (_dialog.IsDirectMessage
                        || DiscussDialogItem.IsSavedMessagesThreadKey(_dialog.ThreadId, _dialog.TaskId))
                    {
                        _ = ShowPopOutNoticeAsync("Open a project thread to launch Update Progress.");
                        return;
                    }

                    TxtPopOutComposer.Text = string.Empty;
                    // Arguments are parsed into a percent and a lock flag, which are passed when
                    // asking the session for the launch link.
                    var (percent, locked) = DiscussApiClient.ParseProgressCommandArgs(slashInvocation.RawArgs);
                    _ = ShowPopOutNoticeAsync("Opening Update Progress in browser...");
                    try
                    {
                        var link = await _session
                            .ResolveUpdateProgressLaunchUrlAsync(_dialog, percent, locked, null, CancellationToken.None)
                            .ConfigureAwait(true);
                        // The link is opened only if it parses as an absolute URI,
                        // IsTrustedLaunchUrl accepts it, and the external-URL validator returns a
                        // value. That returned value, not the raw link, is what gets opened.
                        if (!string.IsNullOrWhiteSpace(link)
                            && Uri.TryCreate(link, UriKind.Absolute, out var progressUri)
                            && _session.IsTrustedLaunchUrl(progressUri)
                            && TelegramMessageFormatter.TryValidateSafeExternalUrl(link, out var safeProgressUrl))
                        {
                            if (!UnelevatedShellLauncher.TryOpenUrl(safeProgressUrl))
                            {
                                // Fall back to the shell when the unelevated launcher could not open the URL.
                                Process.Start(new ProcessStartInfo(safeProgressUrl) { UseShellExecute = true });
                            }
                        }
                        else
                        {
                            _ = ShowPopOutNoticeAsync("Could not open Update Progress link.");
                        }
                    }
                    catch (Exception ex)
                    {
                        DiscussDiagnosticLogger.TraceSwallowed(nameof(PopOutChatWindow), nameof(SendComposerTextAsync), ex);
                        _ = ShowPopOutNoticeAsync("Could not open browser for Update Progress.");
                    }

                    return;
                }

                // Every other parsed command is handled as a project export. It needs the general
                // thread of a non-direct dialog and a user role the session permits.
                if (!_dialog.IsGeneralThread || _dialog.IsDirectMessage)
                {
                    _ = ShowPopOutNoticeAsync("Run /excelscurve and /pdfprogress inside General Project Discussion.");
                    return;
                }

                if (!_session.CanCurrentUserRunProjectExportCommands)
                {
                    _ = ShowPopOutNoticeAsync("Only Tenant Admins, Project Managers, and Planners can run this command.");
                    return;
                }

                // The thread id, or an empty string, keys the run lock, so only one export runs
                // per thread in this window. When TryBegin refuses, the banner is refreshed and a
                // notice is shown instead.
                var lockThreadId = _dialog.ThreadId ?? string.Empty;
                if (!_slashCommandRuns.TryBegin(lockThreadId, slashInvocation.Command, DateTime.UtcNow, out var runState)
                    || runState is null)
                {
                    RefreshPopOutSlashCommandBanner();
                    _ = ShowPopOutNoticeAsync("Export is already in progress for this project...");
                    return;
                }

                // Send stays disabled for the whole export. The banner appears with its reveal
                // animation only if it was hidden.
                TxtPopOutComposer.Text = string.Empty;
                BtnPopOutSend.IsEnabled = false;
                RefreshPopOutSlashCommandBanner(animateReveal: true);
                try
                {
                    var result = await _session.RunProjectSlashCommandAsync(_dialog, slashInvocation, CancellationToken.None);
                    // If the window closed during the export, nothing is recorded. The finally
                    // block also skips its UI work in that case.
                    if (_isClosed)
                        return;

                    if (result.Success)
                    {
                        // Success banners auto-dismiss after 3.6 seconds and failures after 8. The
                        // generation is passed so the dismissal targets this run.
                        _slashCommandRuns.CompleteSuccess(lockThreadId, runState.Generation, result.FileName, DateTime.UtcNow);
                        RefreshPopOutSlashCommandBanner();
                        _ = AutoDismissPopOutSlashBannerAsync(lockThreadId, runState.Generation, 3600);
                    }
                    else
                    {
                        var failMsg = string.IsNullOrWhiteSpace(result.ErrorMessage)
                            ? "Export command failed."
                            : result.ErrorMessage;
                        _slashCommandRuns.CompleteFailure(lockThreadId, runState.Generation, failMsg, DateTime.UtcNow);
                        RefreshPopOutSlashCommandBanner();
                        _ = AutoDismissPopOutSlashBannerAsync(lockThreadId, runState.Generation, 8000);
                    }
                }
                catch (Exception ex)
                {
                    DiscussDiagnosticLogger.TraceSwallowed(nameof(PopOutChatWindow), nameof(SendComposerTextAsync), ex);
                    // An exception is recorded as a failure with its message, using the same
                    // 8-second auto-dismiss as a reported failure.
                    if (!_isClosed)
                    {
                        _slashCommandRuns.CompleteFailure(
                            lockThreadId,
                            runState.Generation,
                            "Export command failed: " + ex.Message,
                            DateTime.UtcNow);
                        RefreshPopOutSlashCommandBanner();
                        _ = AutoDismissPopOutSlashBannerAsync(lockThreadId, runState.Generation, 8000);
                    }
                }
                finally
                {
                    if (!_isClosed)
                    {
                        BtnPopOutSend.IsEnabled = true;
                        TxtPopOutComposer.Focus();
                    }
                }

                return;
            }

            // Slash-template quick reply: if the user typed only `/cmd` (no trailing args) AND that
            // command matches a locally saved template, send the template body instead.
            if (rawText.StartsWith("/", StringComparison.Ordinal)
                && rawText.IndexOf(' ') < 0)
            {
                // Example: "/thanks" is normalized, and up to five filtered templates are checked
                // for an exact, case-insensitive command match. On a match the template body
                // replaces the text; otherwise "/thanks" is sent as typed.
                var normalizedCommand = SlashTemplateService.NormalizeCommand(rawText);
                var matchedTemplate = SlashTemplateService
                    .FilterTemplates(normalizedCommand, 5, null)
                    .FirstOrDefault(t => string.Equals(t.Command, normalizedCommand, StringComparison.OrdinalIgnoreCase));
                if (matchedTemplate is not null)
                {
                    rawText = matchedTemplate.Body;
                }
            }

            // The backup is the untrimmed composer text, so a failed send restores exactly what
            // was typed, not a substituted template body.
            var draftBackup = TxtPopOutComposer.Text ?? string.Empty;
            TxtPopOutComposer.Text = string.Empty;
            BtnPopOutSend.IsEnabled = false;
            try
            {
                // No message is added to the list here. The list changes only through
                // ApplyThreadMessageUpdate.
                await _session.SendTextMessageToDialogAsync(_dialog, rawText);
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed(nameof(PopOutChatWindow), nameof(SendComposerTextAsync), ex);
                // Only restore the draft when the window is still open AND the composer is still empty
                // (protects against a concurrent new draft being typed while the failing send resolved).
                if (!_isClosed && string.IsNullOrEmpty(TxtPopOutComposer.Text))
                    TxtPopOutComposer.Text = draftBackup;
            }
            finally
            {
                if (!_isClosed)
                {
                    BtnPopOutSend.IsEnabled = true;
                    TxtPopOutComposer.Focus();
                }
            }
        }

        /// <summary>
        /// The service may raise this off the UI thread. InvokeAsync marshals the call, and
        /// _isClosed is checked again because the window may close before the queued call runs.
        /// </summary>
        private void OnGlobalSendShortcutModeChanged(object? sender, DiscussSendShortcutMode mode)
        {
            if (_isClosed)
                return;

            _ = Dispatcher.InvokeAsync(() =>
            {
                if (!_isClosed)
                    ApplySendShortcutMode(mode);
            });
        }

        /// <summary>
        /// Internal so the owner can push a mode directly. The null check covers a call made before
        /// the controls exist.
        /// </summary>
        internal void ApplySendShortcutMode(DiscussSendShortcutMode mode)
        {
            _sendShortcutMode = mode;
            if (BtnPopOutSend is not null)
            {
                BtnPopOutSend.ToolTip = DiscussSendShortcutHelper.GetPopOutSendToolTip(mode);
            }
        }

        private void BtnPopOutSend_Click(object sender, RoutedEventArgs e)
        {
            _ = SendComposerTextAsync();
        }

        /// <summary>
        /// A Send result consumes the key and starts the send. For InsertNewLine with Ctrl held,
        /// the helper inserts the line break itself, and the key is marked handled only if it did.
        /// Other newline keys are left to the TextBox, which accepts returns.
        /// </summary>
        private void TxtPopOutComposer_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var action = DiscussSendShortcutHelper.EvaluateKey(e.Key, Keyboard.Modifiers, _sendShortcutMode);
            if (action == SendKeyAction.Send)
            {
                e.Handled = true;
                _ = SendComposerTextAsync();
                return;
            }

            if (action == SendKeyAction.InsertNewLine
                && (Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.None
                && sender is TextBox tb)
            {
                e.Handled = DiscussSendShortcutHelper.TryInsertNewLine(tb);
            }
        }

        /// <summary>
        /// Escape closes the window even while the composer has focus, because the window's preview
        /// handler runs before the TextBox's.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Close();
            }
        }

        private void BtnPinTopmost_Click(object sender, RoutedEventArgs e)
        {
            // The button label mirrors the new Topmost state.
            Topmost = !Topmost;
            TxtPinTopmost.Text = Topmost ? "Pinned" : "Pin";
        }

        private void BtnFocusMain_Click(object sender, RoutedEventArgs e)
        {
            _focusInMainCallback?.Invoke(_dialog);
        }

        /// <summary>
        /// Rebuilds the banner entirely from the tracker's state for this thread. With no state, it
        /// hides the banner and stops the animation and timer. Otherwise it sets text, phase
        /// colours, progress bar and dismiss button, then updates animation and timer for the
        /// phase. animateReveal has an effect only when the banner was hidden.
        /// </summary>
        private void RefreshPopOutSlashCommandBanner(bool animateReveal = false)
        {
            if (_isClosed || BdrPopOutSlashCommandBanner is null)
            {
                return;
            }

            if (!_slashCommandRuns.TryGet(_dialog.ThreadId, out var state) || state is null)
            {
                BdrPopOutSlashCommandBanner.Visibility = Visibility.Collapsed;
                UpdatePopOutSlashAnimation(false);
                UpdatePopOutSlashElapsedTimer();
                return;
            }

            var now = DateTime.UtcNow;
            TxtPopOutSlashToken.Text = state.CommandToken;
            TxtPopOutSlashTitle.Text = SlashCommandRunTracker.FormatTitle(state);
            TxtPopOutSlashSubtitle.Text = SlashCommandRunTracker.FormatSubtitle(state, now);
            TxtPopOutSlashStatusBadge.Text = SlashCommandRunTracker.FormatStatusBadge(state, now);

            string accentResource;
            string tokenBgResource;
            string tokenBorderResource;
            string chromeBorderResource;
            string brandForegroundResource;
            // Keys are applied with SetResourceReference, so the colours follow theme changes. Any
            // phase other than Succeeded or Failed uses the blue processing palette.
            switch (state.Phase)
            {
                case SlashCommandRunPhase.Succeeded:
                    accentResource = "Evtarel.Border.GreenSoft";
                    chromeBorderResource = "Evtarel.Accent.Green";
                    tokenBgResource = "Evtarel.Soft.GreenBg";
                    tokenBorderResource = "Evtarel.Border.GreenSoft";
                    brandForegroundResource = "Evtarel.Soft.GreenFg";
                    break;
                case SlashCommandRunPhase.Failed:
                    accentResource = "Evtarel.Border.RedSoft";
                    chromeBorderResource = "Evtarel.Accent.Red";
                    tokenBgResource = "Evtarel.Soft.RedBg";
                    tokenBorderResource = "Evtarel.Soft.RedBorder";
                    brandForegroundResource = "Evtarel.Soft.RedFg";
                    break;
                default:
                    accentResource = "Evtarel.Border.BlueMedium";
                    chromeBorderResource = "Evtarel.Accent.Blue";
                    tokenBgResource = "Evtarel.Soft.BlueBg";
                    tokenBorderResource = "Evtarel.Border.BlueMedium";
                    brandForegroundResource = "Evtarel.Accent.Blue";
                    break;
            }

            BdrPopOutSlashCommandBanner.SetResourceReference(
                Border.BorderBrushProperty,
                accentResource);
            BdrPopOutSlashAccent.SetResourceReference(
                Border.BackgroundProperty,
                chromeBorderResource);
            BdrPopOutSlashTokenPill.SetResourceReference(
                Border.BackgroundProperty,
                tokenBgResource);
            BdrPopOutSlashTokenPill.SetResourceReference(
                Border.BorderBrushProperty,
                tokenBorderResource);
            TxtPopOutSlashToken.SetResourceReference(
                TextBlock.ForegroundProperty,
                brandForegroundResource);
            BdrPopOutSlashStatusPill.SetResourceReference(
                Border.BackgroundProperty,
                tokenBgResource);
            BdrPopOutSlashStatusPill.SetResourceReference(
                Border.BorderBrushProperty,
                tokenBorderResource);
            TxtPopOutSlashStatusBadge.SetResourceReference(
                TextBlock.ForegroundProperty,
                brandForegroundResource);

            var isProcessing = state.Phase == SlashCommandRunPhase.Processing;
            // The dismiss button is hidden while processing, so a running export's banner cannot
            // be closed by hand.
            BtnDismissPopOutSlashBanner.Visibility = isProcessing
                ? Visibility.Collapsed
                : Visibility.Visible;

            // Failed hides the bar. Succeeded stretches the fill across the track and stops the
            // slide. Processing restores the 96-pixel sliding segment aligned left.
            if (state.Phase == SlashCommandRunPhase.Failed)
            {
                BdrPopOutSlashProgressTrack.Visibility = Visibility.Collapsed;
            }
            else if (state.Phase == SlashCommandRunPhase.Succeeded)
            {
                BdrPopOutSlashProgressTrack.Visibility = Visibility.Visible;
                BdrPopOutSlashProgressTrack.SetResourceReference(
                    Border.BackgroundProperty,
                    "Evtarel.Soft.GreenBg");
                BdrPopOutSlashProgressFill.SetResourceReference(
                    Border.BackgroundProperty,
                    "Evtarel.Accent.Green");
                BdrPopOutSlashProgressFill.HorizontalAlignment = HorizontalAlignment.Stretch;
                BdrPopOutSlashProgressFill.Width = double.NaN;
                // The animation is removed before X is set, because an active animation would
                // override the local value.
                PopOutSlashProgressTranslate.BeginAnimation(TranslateTransform.XProperty, null);
                PopOutSlashProgressTranslate.X = 0;
            }
            else
            {
                BdrPopOutSlashProgressTrack.Visibility = Visibility.Visible;
                BdrPopOutSlashProgressTrack.SetResourceReference(
                    Border.BackgroundProperty,
                    "Evtarel.Soft.BlueAltBg");
                BdrPopOutSlashProgressFill.SetResourceReference(
                    Border.BackgroundProperty,
                    "Evtarel.Accent.Blue");
                BdrPopOutSlashProgressFill.HorizontalAlignment = HorizontalAlignment.Left;
                BdrPopOutSlashProgressFill.Width = 96;
            }

            // Captured before showing the banner, so the reveal animation plays only on the
            // transition from hidden to visible.
            var wasCollapsed = BdrPopOutSlashCommandBanner.Visibility != Visibility.Visible;
            if (wasCollapsed)
            {
                BdrPopOutSlashCommandBanner.Visibility = Visibility.Visible;
            }

            if (animateReveal && wasCollapsed)
            {
                DiscussMotionHelper.AnimateRevealDown(BdrPopOutSlashCommandBanner);
            }

            UpdatePopOutSlashAnimation(isProcessing);
            UpdatePopOutSlashElapsedTimer();
        }

        /// <summary>
        /// Animates only when asked to, the window is open, visible and not minimized, the banner
        /// is shown, and the motion helper allows it. Otherwise any running slide is removed and X
        /// is reset to 0.
        /// </summary>
        private void UpdatePopOutSlashAnimation(bool active)
        {
            var shouldAnimate = active
                                && !_isClosed
                                && DiscussMotionHelper.ShouldAnimate()
                                && IsVisible
                                && WindowState != WindowState.Minimized
                                && BdrPopOutSlashCommandBanner?.Visibility == Visibility.Visible;

            if (!shouldAnimate)
            {
                if (_isSlashCmdBannerAnimating)
                {
                    _isSlashCmdBannerAnimating = false;
                    _lastAnimatedSlashCmdTrackWidth = 0;
                    PopOutSlashProgressTranslate?.BeginAnimation(TranslateTransform.XProperty, null);
                    if (PopOutSlashProgressTranslate is not null)
                        PopOutSlashProgressTranslate.X = 0;
                }

                return;
            }

            // A width of 40 or less, for example before layout, falls back to 280. A running slide
            // restarts only when the width moves by 8 or more: 300 to 305 keeps it, 300 to 320
            // restarts it.
            var trackWidth = BdrPopOutSlashProgressTrack is not null && BdrPopOutSlashProgressTrack.ActualWidth > 40
                ? BdrPopOutSlashProgressTrack.ActualWidth
                : 280;
            if (_isSlashCmdBannerAnimating
                && Math.Abs(trackWidth - _lastAnimatedSlashCmdTrackWidth) < 8)
            {
                return;
            }

            _isSlashCmdBannerAnimating = true;
            _lastAnimatedSlashCmdTrackWidth = trackWidth;
            if (PopOutSlashProgressTranslate is not null)
            {
                const double fillWidth = 96;
                // The 96-pixel fill slides from just off the left edge (-96) to the track's right
                // edge, looping every 1.35 seconds at a capped 24 frames per second.
                var slide = new DoubleAnimation
                {
                    From = -fillWidth,
                    To = trackWidth,
                    Duration = TimeSpan.FromMilliseconds(1350),
                    RepeatBehavior = RepeatBehavior.Forever
                };
                Timeline.SetDesiredFrameRate(slide, 24);
                PopOutSlashProgressTranslate.BeginAnimation(TranslateTransform.XProperty, slide);
            }
        }

        /// <summary>
        /// A one-second, Background-priority timer refreshes the subtitle and status badge while
        /// this thread's run is processing. It is created once and reused, and it stops itself once
        /// the state leaves Processing or disappears.
        /// </summary>
        private void UpdatePopOutSlashElapsedTimer()
        {
            if (_isClosed || !_slashCommandRuns.IsThreadProcessing(_dialog.ThreadId))
            {
                _slashCmdElapsedTimer?.Stop();
                return;
            }

            if (_slashCmdElapsedTimer is null)
            {
                _slashCmdElapsedTimer = new DispatcherTimer(
                    DispatcherPriority.Background,
                    Dispatcher)
                {
                    Interval = TimeSpan.FromSeconds(1)
                };
                _slashCmdElapsedTimer.Tick += (_, _) =>
                {
                    if (_isClosed
                        || !_slashCommandRuns.TryGet(_dialog.ThreadId, out var state)
                        || state is null
                        || state.Phase != SlashCommandRunPhase.Processing)
                    {
                        _slashCmdElapsedTimer?.Stop();
                        return;
                    }

                    var now = DateTime.UtcNow;
                    TxtPopOutSlashSubtitle.Text = SlashCommandRunTracker.FormatSubtitle(state, now);
                    TxtPopOutSlashStatusBadge.Text = SlashCommandRunTracker.FormatStatusBadge(state, now);
                };
            }

            if (!_slashCmdElapsedTimer.IsEnabled)
            {
                _slashCmdElapsedTimer.Start();
            }
        }

        /// <summary>
        /// Called from Closed. Besides stopping the animation and timer, it clears every tracked
        /// run.
        /// </summary>
        private void StopPopOutSlashCommandBannerResources()
        {
            UpdatePopOutSlashAnimation(false);
            _slashCmdElapsedTimer?.Stop();
            _slashCommandRuns.Clear();
        }

        /// <summary>
        /// A width change during processing re-checks the slide, so its end point follows the new
        /// track width.
        /// </summary>
        private void BdrPopOutSlashProgressTrack_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (e.WidthChanged && _slashCommandRuns.IsThreadProcessing(_dialog.ThreadId))
            {
                UpdatePopOutSlashAnimation(true);
            }
        }

        private void BtnDismissPopOutSlashBanner_Click(object sender, RoutedEventArgs e)
        {
            // The banner is redrawn only when the tracker reports that something was dismissed.
            if (_slashCommandRuns.Dismiss(_dialog.ThreadId))
            {
                RefreshPopOutSlashCommandBanner();
            }
        }

        /// <summary>
        /// The await resumes on the UI context it started on, so the refresh runs on the dispatcher
        /// thread. The generation is passed so Dismiss can match the run that scheduled this delay,
        /// and the banner is redrawn only when Dismiss reports a change.
        /// </summary>
        private async Task AutoDismissPopOutSlashBannerAsync(string threadId, int generation, int delayMs)
        {
            try
            {
                await Task.Delay(delayMs);
                if (_isClosed)
                {
                    return;
                }

                if (_slashCommandRuns.Dismiss(threadId, generation))
                {
                    RefreshPopOutSlashCommandBanner();
                }
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed(nameof(PopOutChatWindow), nameof(AutoDismissPopOutSlashBannerAsync), ex);
            }
        }
    }
}
