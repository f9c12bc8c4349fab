/*
 * Runs the schedule-task picker overlay and the call controls of the main window. Loading fills
 * one shared master task list, first from cache and then from a remote fetch. Every change of load
 * state, filter tab or search text goes through one refresh routine, which filters a snapshot on a
 * worker thread and then shows either the list or a loading, error or empty card. Each load and
 * each refresh owns its own cancellation source, so a newer call cancels the older one, and
 * results that arrive late are dropped after each await by checking the token, the project key or
 * the overlay state. Call buttons mostly pass work to the session's call object through
 * RunUiAsync, while the device menu enumerates microphones, speakers and cameras in parallel
 * before it builds a context menu.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using EVTAREL.Discuss.Controls;
using EVTAREL.Discuss.Controls.Overlays;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss;

public partial class MainWindow : Window
{
    /// <summary>Lets the picker skip a list rebuild when cached and remote tasks match.</summary>
    internal static bool AreScheduleTaskListsEquivalent(
        IReadOnlyList<ScheduleTaskOption>? a,
        IReadOnlyList<ScheduleTaskOption>? b)
    {
        // The same instance on both sides, including two nulls, counts as equivalent without
        // walking the items.
        if (ReferenceEquals(a, b)) return true;
        // Items are compared by position, so the same tasks in a different order count as
        // different and force a rebuild.
        if (a is null || b is null || a.Count != b.Count) return false;
        for (var i = 0; i < a.Count; i++)
        {
            var x = a[i];
            var y = b[i];
            // Text fields compare ordinally and case-sensitively. Progress values allow a
            // tolerance of 0.0001, so 0.5 and 0.50005 match but 0.5 and 0.5002 do not.
            if (!string.Equals(x.Id, y.Id, StringComparison.Ordinal)
                || !string.Equals(x.Name, y.Name, StringComparison.Ordinal)
                || !string.Equals(x.Wbs, y.Wbs, StringComparison.Ordinal)
                || x.IsSummary != y.IsSummary
                || x.IsCritical != y.IsCritical
                || x.IsActive != y.IsActive
                || x.IsMilestone != y.IsMilestone
                || Math.Abs(x.Progress - y.Progress) > 0.0001
                || Math.Abs(x.PlannedProgress - y.PlannedProgress) > 0.0001)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Fills _allTaskPickerTasks for one project. Without forceRefresh it shows cached tasks first,
    /// then fetches the remote list and rebuilds the view only when that list differs. Refresh
    /// calls are started without being awaited.
    /// </summary>
    private async Task LoadTaskPickerTasksAsync(string projectKey, bool forceRefresh)
    {
        // Cancels any earlier load before taking over the shared fields, so the older load sees
        // its token cancelled and returns without touching the list.
        CancelAndDisposeTaskPickerLoadCts();
        var cts = new CancellationTokenSource();
        _taskPickerLoadCts = cts;
        // Recording the key lets results that arrive after a project switch be told apart from
        // current ones.
        _taskPickerProjectKey = projectKey;
        _taskPickerError = null;

        try
        {
            var hadInitialTasks = false;
            if (!forceRefresh)
            {
                var cached = await _session.GetCachedScheduleTasksAsync(projectKey);
                // During the await a newer load or another project may have taken over. The key
                // comparison ignores case.
                if (cts.IsCancellationRequested || !string.Equals(_taskPickerProjectKey, projectKey, StringComparison.OrdinalIgnoreCase))
                    return;
                // An empty cache leaves hadInitialTasks false, so the remote result will always
                // rebuild the list.
                if (cached.Count > 0)
                {
                    _allTaskPickerTasks.Clear();
                    _allTaskPickerTasks.AddRange(cached);
                    hadInitialTasks = true;
                    _ = RefreshTaskPickerFilteredItemsAsync();
                }
            }

            // The loading card is only wanted when nothing is shown yet or on an explicit reload.
            // A cached list stays visible while the background fetch runs.
            if (forceRefresh || _allTaskPickerTasks.Count == 0)
            {
                _isTaskPickerLoading = true;
                _ = RefreshTaskPickerFilteredItemsAsync();
            }

            var result = await _session.FetchRemoteScheduleTasksAsync(projectKey, cts.Token, forceRefresh);
            if (cts.IsCancellationRequested || !string.Equals(_taskPickerProjectKey, projectKey, StringComparison.OrdinalIgnoreCase))
                return;

            _isTaskPickerLoading = false;
            var shouldRebuildList = true;
            if (result.Success)
            {
                _taskPickerError = null;
                // The rebuild is skipped only when the cached list already on screen matches the
                // remote one item by item. Otherwise the list is replaced, except when the remote
                // list is empty, cached tasks exist and this is not a forced reload, so an empty
                // answer doesn't wipe a cached list. A forced reload replaces the list even with
                // zero tasks.
                if (!forceRefresh && hadInitialTasks && AreScheduleTaskListsEquivalent(_allTaskPickerTasks, result.Tasks))
                    shouldRebuildList = false;
                else if (result.Tasks.Count > 0 || _allTaskPickerTasks.Count == 0 || forceRefresh)
                {
                    _allTaskPickerTasks.Clear();
                    _allTaskPickerTasks.AddRange(result.Tasks);
                }
            }
            else if (_allTaskPickerTasks.Count == 0)
            {
                // A failed fetch sets an error only when there is nothing to show. With cached
                // tasks the failure stays silent and the cache remains. A blank message gets the
                // fallback text.
                _taskPickerError = string.IsNullOrWhiteSpace(result.ErrorMessage)
                    ? "Unable to load schedule tasks for this project."
                    : result.ErrorMessage;
            }

            // Even when the rebuild is skipped, the view still refreshes if it is empty or must
            // show an error, for example to replace a loading card.
            if (shouldRebuildList || _filteredTaskPickerTasks.Count == 0 || !string.IsNullOrWhiteSpace(_taskPickerError))
                _ = RefreshTaskPickerFilteredItemsAsync();
        }
        catch (OperationCanceledException)
        {
            // A cancelled load clears the loading flag only if it is still the current load or the
            // overlay is closed. Otherwise a newer load owns the flag.
            if (!IsTaskPickerOverlayOpen || ReferenceEquals(_taskPickerLoadCts, cts))
            {
                _isTaskPickerLoading = false;
                _ = RefreshTaskPickerFilteredItemsAsync();
            }
        }
        catch (Exception ex)
        {
            // Errors from a load that was already cancelled are dropped, because a newer load has
            // replaced it.
            if (cts.IsCancellationRequested) return;
            _isTaskPickerLoading = false;
            // As on the failed-result path, error text is set only when no tasks are available to
            // show.
            if (_allTaskPickerTasks.Count == 0)
                _taskPickerError = ex.Message;
            _ = RefreshTaskPickerFilteredItemsAsync();
        }
    }

    /// <summary>
    /// Rebuilds the visible list from _allTaskPickerTasks using the current filter tab and search
    /// text, then picks which panel to show. Does nothing until the overlay control exists.
    /// </summary>
    private async Task RefreshTaskPickerFilteredItemsAsync()
    {
        var picker = _taskPickerOverlayControl;
        if (picker is null)
            return;

        // Each refresh cancels the previous one, so after rapid keystrokes only the latest result
        // is applied.
        CancelAndDisposeTaskPickerFilterCts();
        var cts = new CancellationTokenSource();
        _taskPickerFilterCts = cts;
        var ct = cts.Token;

        try
        {
            UpdateTaskPickerAllCount();

            var project = _session.SelectedProject;
            // For a real project the selected project's file key is used to look up existing
            // discussions. Otherwise it falls back to the key recorded by the last load.
            var fileKey = project is { IsNonProjectScope: false } ? project.EffectiveFileKey : _taskPickerProjectKey;
            var existingIds = _session.GetExistingDiscussionTaskIdsForProject(fileKey);
            var query = picker.TxtTaskPickerSearch.Text?.Trim() ?? string.Empty;
            var filter = _taskPickerFilter;
            // The copy is taken on the UI thread so the worker never reads the list while a later
            // load clears and refills it.
            var snapshot = _allTaskPickerTasks.ToArray();

            // Filtering runs on the thread pool. A cancelled token throws
            // OperationCanceledException, which is caught below.
            var filtered = await Task.Run(() =>
            {
                ct.ThrowIfCancellationRequested();
                return ScheduleTaskOption.FilterTasks(snapshot, filter, query, existingIds);
            }, ct);

            // Back on the UI thread, the result is dropped if it was superseded or the overlay was
            // closed or replaced. The picker is read again so updates go to the current control.
            if (ct.IsCancellationRequested || _taskPickerOverlayControl is not { } currentPicker || !IsTaskPickerOverlayOpen)
                return;
            picker = currentPicker;

            // The same trimmed query that drove the filter is handed to the list for highlighting,
            // so the highlights match the filtering.
            HighlightedSearchTextBlock.SetInheritedHighlightQuery(picker.LstTaskPickerItems, query);
            _filteredTaskPickerTasks.ReplaceRange(filtered);

            // The order of checks matters: loading beats error, and error beats empty. All three
            // apply only when nothing passes the filter, so any matching items show the list even
            // while loading or after an error.
            if (_isTaskPickerLoading && _filteredTaskPickerTasks.Count == 0)
            {
                picker.LstTaskPickerItems.Visibility = Visibility.Collapsed;
                picker.PnlTaskPickerState.Visibility = Visibility.Visible;
                picker.EmptyTaskPickerCard.Motif = EvtarelEmptyMotif.Schedule;
                picker.EmptyTaskPickerCard.Title = "Loading schedule tasks...";
                picker.EmptyTaskPickerCard.Subtitle = "Fetching project tasks from cloud schedule.";
                picker.EmptyTaskPickerCard.ActionText = string.Empty;
                return;
            }

            if (!string.IsNullOrWhiteSpace(_taskPickerError) && _filteredTaskPickerTasks.Count == 0)
            {
                picker.LstTaskPickerItems.Visibility = Visibility.Collapsed;
                picker.PnlTaskPickerState.Visibility = Visibility.Visible;
                picker.EmptyTaskPickerCard.Motif = EvtarelEmptyMotif.Links;
                picker.EmptyTaskPickerCard.Title = "Couldn't load schedule tasks";
                picker.EmptyTaskPickerCard.Subtitle = _taskPickerError;
                picker.EmptyTaskPickerCard.ActionText = "Retry";
                return;
            }

            // A filter that excludes everything (source tasks exist, no retry) is kept apart from
            // a project with no tasks at all (retry offered).
            if (_filteredTaskPickerTasks.Count == 0)
            {
                picker.LstTaskPickerItems.Visibility = Visibility.Collapsed;
                picker.PnlTaskPickerState.Visibility = Visibility.Visible;
                var hasSourceTasks = _allTaskPickerTasks.Count > 0;
                picker.EmptyTaskPickerCard.Motif = hasSourceTasks ? EvtarelEmptyMotif.Search : EvtarelEmptyMotif.Schedule;
                picker.EmptyTaskPickerCard.Title = hasSourceTasks ? "No matching tasks" : "No schedule tasks found";
                picker.EmptyTaskPickerCard.Subtitle = hasSourceTasks
                    ? "Try another filter tab or clear your search query."
                    : "Publish this project schedule from MS Project or upload its .mpp/.xml file to start task discussions.";
                picker.EmptyTaskPickerCard.ActionText = hasSourceTasks ? string.Empty : "Retry";
                return;
            }

            picker.PnlTaskPickerState.Visibility = Visibility.Collapsed;
            picker.LstTaskPickerItems.Visibility = Visibility.Visible;
        }
        catch (OperationCanceledException)
        {
            // Superseded by a newer refresh (e.g. search keystroke) — expected.
        }
        catch (Exception ex)
        {
            // Other failures are logged and swallowed, because callers never await this task and
            // the exception would otherwise go unobserved.
            DiscussDiagnosticLogger.TraceSwallowed("TaskPicker", nameof(RefreshTaskPickerFilteredItemsAsync), ex);
        }
    }

    /// <summary>
    /// Restyles the six filter tabs so that only the one equal to _taskPickerFilter looks active.
    /// </summary>
    private void UpdateTaskPickerFilterButtonStyles()
    {
        var picker = _taskPickerOverlayControl;
        if (picker is null)
            return;

        (Button Button, ScheduleTaskFilterKind Kind)[] pairs =
        {
            (picker.BtnTaskFilterAll, ScheduleTaskFilterKind.All),
            (picker.BtnTaskFilterSummary, ScheduleTaskFilterKind.Summary),
            (picker.BtnTaskFilterLeaf, ScheduleTaskFilterKind.Leaf),
            (picker.BtnTaskFilterCritical, ScheduleTaskFilterKind.Critical),
            (picker.BtnTaskFilterDelayed, ScheduleTaskFilterKind.Delayed),
            (picker.BtnTaskFilterInProgress, ScheduleTaskFilterKind.InProgress)
        };

        foreach (var (button, kind) in pairs)
        {
            var active = _taskPickerFilter == kind;
            // Resource references keep each brush tied to its key, so the buttons follow later
            // changes to those resources instead of keeping the brush found now.
            button.SetResourceReference(Control.BackgroundProperty,
                active ? "Evtarel.Soft.BlueBg" : "Evtarel.Surface.Elevated");
            button.SetResourceReference(Control.BorderBrushProperty,
                active ? "Evtarel.Border.BlueSoft" : "Evtarel.Border.Subtle");
            button.SetResourceReference(Control.ForegroundProperty,
                active ? "Evtarel.Accent.Blue" : "Evtarel.Text.Muted");
            button.FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal;
        }
    }

    private void ApplyTaskPickerFilter(ScheduleTaskFilterKind filter)
    {
        // The field is set first because both the restyle and the refresh read it.
        _taskPickerFilter = filter;
        UpdateTaskPickerFilterButtonStyles();
        _ = RefreshTaskPickerFilteredItemsAsync();
    }

    internal void BtnTaskFilterAll_Click(object sender, RoutedEventArgs e) => ApplyTaskPickerFilter(ScheduleTaskFilterKind.All);

    internal void BtnTaskFilterSummary_Click(object sender, RoutedEventArgs e) => ApplyTaskPickerFilter(ScheduleTaskFilterKind.Summary);

    internal void BtnTaskFilterLeaf_Click(object sender, RoutedEventArgs e) => ApplyTaskPickerFilter(ScheduleTaskFilterKind.Leaf);

    internal void BtnTaskFilterCritical_Click(object sender, RoutedEventArgs e) => ApplyTaskPickerFilter(ScheduleTaskFilterKind.Critical);

    internal void BtnTaskFilterDelayed_Click(object sender, RoutedEventArgs e) => ApplyTaskPickerFilter(ScheduleTaskFilterKind.Delayed);

    internal void BtnTaskFilterInProgress_Click(object sender, RoutedEventArgs e)
        => ApplyTaskPickerFilter(ScheduleTaskFilterKind.InProgress);

    /// <summary>
    /// Empty search text refreshes at once and stops any pending debounce. Non-empty text restarts
    /// a 120 ms timer, so typing "beam" quickly gives one refresh about 120 ms after the last key.
    /// </summary>
    internal void TxtTaskPickerSearch_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // The suppression flag lets code change the text without starting a refresh.
        if (_suppressTaskPickerSearchTextChanged || _taskPickerOverlayControl is not { } picker)
            return;

        var raw = picker.TxtTaskPickerSearch.Text ?? string.Empty;
        picker.BtnClearTaskPickerSearch.Visibility = string.IsNullOrWhiteSpace(raw)
            ? Visibility.Collapsed
            : Visibility.Visible;

        if (string.IsNullOrWhiteSpace(raw))
        {
            _taskPickerSearchDebounceTimer?.Stop();
            _ = RefreshTaskPickerFilteredItemsAsync();
            return;
        }

        if (_taskPickerSearchDebounceTimer is null)
        {
            // The timer is created once and then reused. Background priority lets its ticks yield
            // to input and rendering.
            _taskPickerSearchDebounceTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(120)
            };
            _taskPickerSearchDebounceTimer.Tick += (_, _) =>
            {
                // Stopping inside the tick makes the timer fire once per burst of typing.
                _taskPickerSearchDebounceTimer?.Stop();
                _ = RefreshTaskPickerFilteredItemsAsync();
            };
        }
        // Stop followed by Start restarts the full interval from the latest keystroke.
        _taskPickerSearchDebounceTimer.Stop();
        _taskPickerSearchDebounceTimer.Start();
    }

    internal void BtnClearTaskPickerSearch_Click(object sender, RoutedEventArgs e)
    {
        if (_taskPickerOverlayControl is not { } picker)
            return;

        // Clearing the text raises TextChanged, whose empty branch hides this button and refreshes
        // the list.
        picker.TxtTaskPickerSearch.Text = string.Empty;
        picker.TxtTaskPickerSearch.Focus();
    }

    internal void BtnRefreshTaskPicker_Click(object sender, RoutedEventArgs e) => ReloadTaskPickerTasksFromRemote();

    internal void BtnRetryTaskPicker_Click(object sender, RoutedEventArgs e) => ReloadTaskPickerTasksFromRemote();

    /// <summary>
    /// Shared by refresh and retry. A forced reload skips the cache, and nothing happens without a
    /// selected project or for a non-project scope.
    /// </summary>
    private void ReloadTaskPickerTasksFromRemote()
    {
        var project = _session.SelectedProject;
        if (project is null || project.IsNonProjectScope)
            return;
        _ = LoadTaskPickerTasksAsync(project.EffectiveFileKey, forceRefresh: true);
    }

    internal void BtnCloseTaskPicker_Click(object sender, RoutedEventArgs e) => CloseTaskPickerModal();

    internal void TaskPickerBackdrop_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Only a click on the backdrop element itself closes the picker. Clicks that start inside
        // the card have a different OriginalSource.
        if (_taskPickerOverlayControl is not { } picker || !ReferenceEquals(e.OriginalSource, picker.TaskPickerOverlay))
            return;
        CloseTaskPickerModal();
    }

    /// <summary>
    /// Stops mouse-down inside the card from bubbling further up.
    /// </summary>
    internal void TaskPickerCard_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => e.Handled = true;

    internal void TaskPickerItemCard_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The chosen task comes from the card's Tag. Elements without a ScheduleTaskOption tag are
        // ignored.
        if (sender is not FrameworkElement { Tag: ScheduleTaskOption option })
            return;
        var project = _session.SelectedProject;
        if (project is null || project.IsNonProjectScope)
            return;

        e.Handled = true;
        // The project is captured before the modal closes, and the discussion opens after it is
        // gone.
        CloseTaskPickerModal();
        _ = RunUiAsync(() => _session.OpenTaskDiscussionFromPickerAsync(project, option), nameof(TaskPickerItemCard_MouseLeftButtonUp));
    }

    internal void BtnAcceptCall_Click(object sender, RoutedEventArgs e)
        => _ = RunUiAsync(() => _session.Calls.AcceptIncomingCallAsync(), nameof(BtnAcceptCall_Click));

    internal void BtnDeclineCall_Click(object sender, RoutedEventArgs e)
        => _ = RunUiAsync(() => _session.Calls.DeclineIncomingCallAsync(), nameof(BtnDeclineCall_Click));

    /// <summary>
    /// Mute toggles synchronously, while accept and decline go through RunUiAsync.
    /// </summary>
    internal void BtnToggleMute_Click(object sender, RoutedEventArgs e)
        => _session.Calls.ToggleMute();

    internal void BtnCallAudioDevices_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button anchor)
            return;
        _ = RunUiAsync(() => OpenCallAudioAndCameraMenuAsync(anchor), nameof(BtnCallAudioDevices_Click));
    }

    internal bool IsAnyCallActive => _session.Calls.HasActiveCall;

    /// <summary>
    /// Updates only the duration text on whichever call surface is showing: the banner when
    /// minimized, the modal otherwise. An empty label or no active call changes nothing.
    /// </summary>
    private void UpdateActiveCallDurationOnly(string durationLabel)
    {
        if (string.IsNullOrEmpty(durationLabel))
            return;
        if (!_session.Calls.HasActiveCall)
            return;
        if (_callModalMinimized)
        {
            if (_callBannersControl is not { PnlActiveCallBanner.Visibility: Visibility.Visible } banners)
                return;
            // For example, "03:12" with the subtitle "Site meeting" becomes "03:12 · Site
            // meeting". With no subtitle only the duration is shown.
            banners.TxtActiveCallState.Text = string.IsNullOrEmpty(_activeCallBannerCleanSubtitle)
                ? durationLabel
                : durationLabel + " · " + _activeCallBannerCleanSubtitle;
            return;
        }

        // Both the host and the inner overlay must be visible before the modal text is written.
        if (_callModalOverlayControl is not { } modal
            || HostCallModalOverlay.Visibility != Visibility.Visible
            || modal.CallModalOverlay.Visibility != Visibility.Visible)
            return;
        modal.TxtCallModalState.Text = durationLabel;
    }

    /// <summary>
    /// Builds the device menu and opens it below the button. The flag and the disabled button stop
    /// a second menu from starting while enumeration awaits, and the finally block restores both on
    /// every path.
    /// </summary>
    private async Task OpenCallAudioAndCameraMenuAsync(Button anchor)
    {
        if (_isOpeningCallDeviceMenu)
            return;
        _isOpeningCallDeviceMenu = true;
        // The generation is captured so that a session change during enumeration discards the
        // menu.
        var startGen = _session.SessionGeneration;
        anchor.IsEnabled = false;
        try
        {
            // Enumerate audio devices off the UI thread; cameras are enumerated asynchronously.
            var prefs = DiscussAuthService.LoadAudioPreferences();
            var inputsTask = Task.Run(() => DiscussAudioDeviceService.EnumerateInputDevices(true));
            var outputsTask = Task.Run(() => DiscussAudioDeviceService.EnumerateOutputDevices(true));
            var camerasTask = DiscussAudioDeviceService.EnumerateCameraDevicesAsync();
            // All three enumerations run at the same time. If any one fails, the exception leaves
            // this method and no menu is built.
            await Task.WhenAll(inputsTask, outputsTask, camerasTask);

            // No menu appears if the window is closing, unloaded, locked or showing login.
            if (_allowClose || !IsLoaded || IsAppLockOverlayOpen || IsLoginOverlayOpen || _appLockService.IsLocked)
                return;
            if (startGen != _session.SessionGeneration || !anchor.IsVisible)
                return;

            // These tasks have already finished, so the awaits only unwrap their results.
            var inputs = await inputsTask;
            var outputs = await outputsTask;
            var cameras = await camerasTask;

            // Saved preferences are matched by id and name. The match is then compared by
            // DeviceIndex to tick the right item.
            var selectedInput = DiscussAudioDeviceService.FindMatchingOption(inputs, prefs.InputDeviceId, prefs.InputDeviceName);
            var selectedOutput = DiscussAudioDeviceService.FindMatchingOption(outputs, prefs.OutputDeviceId, prefs.OutputDeviceName);
            var callStatus = _session.Calls.GetCurrentStatus();
            var selectedCameraId = _session.Calls.SelectedCameraDeviceId;

            var menu = new ContextMenu
            {
                PlacementTarget = anchor,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
            };
            if (TryFindResource("ChatContextMenuStyle") is Style menuStyle)
                menu.Style = menuStyle;
            var itemStyle = TryFindResource("ChatMenuItemStyle") as Style;

            // Disabled bold items act as section headers.
            menu.Items.Add(new MenuItem
            {
                Header = "Microphone",
                IsEnabled = false,
                FontWeight = FontWeights.SemiBold,
                Style = itemStyle
            });
            foreach (var opt in inputs)
            {
                var captured = opt;
                var isSel = selectedInput is not null && selectedInput.DeviceIndex == opt.DeviceIndex;
                var mi = new MenuItem
                {
                    Header = isSel ? "✓ " + opt.DisplayName : opt.DisplayName,
                    IsChecked = isSel,
                    Style = itemStyle
                };
                // Each handler captures its own option, so every item applies its own device.
                mi.Click += (_, _) => _ = RunUiAsync(() => ApplySelectedAudioInputAsync(captured), "CallAudioInput");
                menu.Items.Add(mi);
            }

            menu.Items.Add(new Separator());
            menu.Items.Add(new MenuItem
            {
                Header = "Speaker",
                IsEnabled = false,
                FontWeight = FontWeights.SemiBold,
                Style = itemStyle
            });
            foreach (var opt in outputs)
            {
                var captured = opt;
                var isSel = selectedOutput is not null && selectedOutput.DeviceIndex == opt.DeviceIndex;
                var mi = new MenuItem
                {
                    Header = isSel ? "✓ " + opt.DisplayName : opt.DisplayName,
                    IsChecked = isSel,
                    Style = itemStyle
                };
                mi.Click += (_, _) => _ = RunUiAsync(() => ApplySelectedAudioOutputAsync(captured), "CallAudioOutput");
                menu.Items.Add(mi);
            }

            menu.Items.Add(new Separator());
            menu.Items.Add(new MenuItem
            {
                Header = "Camera",
                IsEnabled = false,
                FontWeight = FontWeights.SemiBold,
                Style = itemStyle
            });

            if (cameras.Count == 0)
            {
                menu.Items.Add(new MenuItem { Header = "No camera detected", IsEnabled = false, Style = itemStyle });
            }
            else
            {
                for (var i = 0; i < cameras.Count; i++)
                {
                    var cam = cameras[i];
                    // With a stored camera id, the match is by id, ignoring case. Without one, the
                    // first camera is ticked only when the camera is on. For example, with no id,
                    // the camera on and three cameras, only index 0 is ticked.
                    var isSel = !string.IsNullOrWhiteSpace(selectedCameraId)
                        ? string.Equals(selectedCameraId, cam.DeviceId, StringComparison.OrdinalIgnoreCase)
                        : (callStatus.IsCameraOn && i == 0);
                    var mi = new MenuItem
                    {
                        Header = isSel ? "✓ " + cam.Name : cam.Name,
                        IsChecked = isSel,
                        Style = itemStyle
                    };
                    var capturedCam = cam;
                    mi.Click += (_, _) =>
                        _ = RunUiAsync(() =>
                                _session.Calls.SelectCameraDeviceAsync(capturedCam.DeviceId, capturedCam.Name),
                            "CallCameraSelect");
                    menu.Items.Add(mi);
                }
            }

            menu.Items.Add(new Separator());
            var settingsMi = new MenuItem { Header = "Audio Preferences...", Style = itemStyle };
            settingsMi.Click += (_, _) => OpenAudioSettingsModal();
            menu.Items.Add(settingsMi);
            // Opening the menu places it at the anchor's bottom edge.
            menu.IsOpen = true;
        }
        finally
        {
            anchor.IsEnabled = true;
            _isOpeningCallDeviceMenu = false;
        }
    }

    internal void BtnCallCamera_Click(object sender, RoutedEventArgs e)
        => _ = RunUiAsync(() => _session.Calls.ToggleCameraAsync(), nameof(BtnCallCamera_Click));

    internal void BtnOpenCallViewer_Click(object sender, RoutedEventArgs e)
        => _ = RunUiAsync(() => _session.Calls.ShowVideoViewerAsync(), nameof(BtnOpenCallViewer_Click));

    /// <summary>
    /// Called directly rather than through RunUiAsync, so it runs synchronously within the click.
    /// </summary>
    internal void BtnStudioShare_Click(object sender, RoutedEventArgs e)
        => _session.Calls.OpenStudioScreenShare();
}
