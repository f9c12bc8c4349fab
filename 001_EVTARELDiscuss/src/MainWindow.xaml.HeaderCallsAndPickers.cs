/*
 * Starts voice and video calls from the conversation header and runs two modal pickers: one to
 * ring up to twelve project members, one to choose a project task. A direct-message dialog calls
 * its peer at once. Other dialogs get a context menu of teammates, or a menu that leads to the
 * group picker. Opening the group picker stores the project, task, name and WBS in the
 * _pendingGroupCall* fields, and the start and join handlers read them back later. Each picker's
 * search box is filtered through a debounce timer and a suppression flag, so code that resets the
 * text does not trigger a second filter pass.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using EVTAREL.Discuss.Controls;
using EVTAREL.Discuss.Controls.Overlays;
using EVTAREL.Discuss.Data;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss;

public partial class MainWindow
{
    private void BtnHeaderCall_Click(object sender, RoutedEventArgs e)
    {
        RunUiAsync(() => StartCallFromHeaderAsync(isVideo: false), "BtnHeaderCall_Click");
    }

    private void BtnHeaderVideo_Click(object sender, RoutedEventArgs e)
    {
        RunUiAsync(() => StartCallFromHeaderAsync(isVideo: true), "BtnHeaderVideo_Click");
    }

    /// <summary>
    /// Direct messages with a known peer skip the menu and call straight away. Every other
    /// non-saved dialog builds a menu of teammates instead. placementTarget lets a caller such as
    /// the group-call menu anchor this menu to its own button.
    /// </summary>
    private async Task StartCallFromHeaderAsync(bool isVideo, FrameworkElement? placementTarget = null)
    {
        var dlg = _session.SelectedDialog;
        // Saved-messages dialogs have nobody to call, so nothing happens.
        if (dlg is null || dlg.EffectiveIsSavedMessages) return;

        if (dlg.IsDirectMessage && !string.IsNullOrWhiteSpace(dlg.PeerUsername))
        {
            CloseChatInfoOverlay();
            await _session.Calls.StartOneToOneCallAsync(
                dlg.PeerUsername!, dlg.ProjectFile, dlg.TaskId, dlg.DisplayTitle, dlg.Wbs, isVideo);
            return;
        }

        // The user never appears in the list. If every loaded member is the user, the toast is
        // shown instead of an empty menu.
        var candidates = _session.ProjectMembers.Where(m => !m.IsSelf).ToList();
        if (candidates.Count == 0)
        {
            ShowChatToast("No teammates loaded yet for this project.", isError: true);
            return;
        }

        var menu = new ContextMenu();
        if (TryFindResource("ChatContextMenuStyle") is Style chatMenuStyle)
            menu.Style = chatMenuStyle;
        var itemStyle = TryFindResource("ChatMenuItemStyle") as Style;

        foreach (var m in candidates)
        {
            object header;
            // Online members get a green dot before their label. Offline members get the plain
            // label string as the header.
            if (m.IsOnline)
            {
                var headerPanel = new StackPanel { Orientation = Orientation.Horizontal };
                var dot = new Ellipse
                {
                    Width = 7,
                    Height = 7,
                    Margin = new Thickness(0, 0, 7, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                // A resource reference, not a fixed brush, so the dot follows a theme change while
                // the menu is open.
                dot.SetResourceReference(Shape.FillProperty, "Evtarel.Accent.Green");
                headerPanel.Children.Add(dot);
                headerPanel.Children.Add(new TextBlock
                {
                    Text = m.DisplayLabel,
                    VerticalAlignment = VerticalAlignment.Center
                });
                header = headerPanel;
            }
            else
                header = m.DisplayLabel;

            var item = new MenuItem { Header = header, Style = itemStyle };
            var captured = m;
            // Each item starts a one-to-one call with the chosen member. It carries the current
            // dialog's project, task and WBS, so the call is tied to the conversation being
            // viewed.
            item.Click += (_, _) =>
            {
                CloseChatInfoOverlay();
                RunUiAsync(() => _session.Calls.StartOneToOneCallAsync(
                    captured.Username, dlg.ProjectFile, dlg.TaskId, dlg.TaskName, dlg.Wbs, isVideo), "MemberCallMenuItem");
            };
            menu.Items.Add(item);
        }

        // The anchor is the header button that matches the call type. If that button is missing or
        // hidden, the menu hangs from the group-call button instead.
        var placement = isVideo ? BtnHeaderVideo : BtnHeaderCall;
        if (placement is null || placement.Visibility != Visibility.Visible)
            placement = BtnHeaderGroupCall;

        menu.PlacementTarget = placementTarget ?? placement;
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
    }

    /// <summary>
    /// Either opens the member picker directly or shows a three-item menu: project group call,
    /// voice teammate, video teammate.
    /// </summary>
    private void BtnHeaderGroupCall_Click(object sender, RoutedEventArgs e)
    {
        var gc = _session.ActiveGroupCall;
        // A real selected project wins. Otherwise the project is resolved from the selected
        // dialog, and it may come back null.
        var project = _session.SelectedProject is not null && !_session.SelectedProject.IsNonProjectScope
            ? _session.SelectedProject
            : _session.ResolveProjectForDialog(_session.SelectedDialog);
        var fileKey = project?.EffectiveFileKey ?? string.Empty;

        // The picker opens directly in two cases. The first is a live group call that belongs to
        // this project, or that has no project file, while the scope is a real project. The second
        // is when no dialog is selected, since the teammate items would need one.
        if ((gc is not null
             && !string.IsNullOrWhiteSpace(gc.CallId)
             && project is { IsNonProjectScope: false }
             && (string.IsNullOrWhiteSpace(gc.ProjectFile)
                 || DiscussSession.AreProjectKeysEquivalent(gc.ProjectFile, fileKey)))
            || _session.SelectedDialog is null)
        {
            OpenProjectGroupCallPicker();
            return;
        }

        var menu = new ContextMenu
        {
            PlacementTarget = BtnHeaderGroupCall,
            Placement = PlacementMode.Bottom
        };
        if (TryFindResource("ChatContextMenuStyle") is Style chatMenuStyle)
            menu.Style = chatMenuStyle;
        var itemStyle = TryFindResource("ChatMenuItemStyle") as Style;
        var projectItem = new MenuItem
        {
            Header = "Project Group Call…",
            Style = itemStyle,
            Icon = BuildCallMenuIcon("GeoUsers", "Evtarel.Accent.Blue")
        };
        projectItem.Click += (_, _) => OpenProjectGroupCallPicker();

        var voiceItem = new MenuItem
        {
            Header = "Voice Call Teammate…",
            Style = itemStyle,
            Icon = BuildCallMenuIcon("GeoPhone", "Evtarel.Text.Secondary")
        };
        // Both teammate items reuse the header call flow but anchor its member menu to the
        // group-call button that was just clicked.
        voiceItem.Click += (_, _) => RunUiAsync(
            () => StartCallFromHeaderAsync(false, BtnHeaderGroupCall), "CallMenuVoice");

        var videoItem = new MenuItem
        {
            Header = "Video Call Teammate…",
            Style = itemStyle,
            Icon = BuildCallMenuIcon("GeoVideo", "Evtarel.Text.Secondary")
        };
        videoItem.Click += (_, _) => RunUiAsync(
            () => StartCallFromHeaderAsync(true, BtnHeaderGroupCall), "CallMenuVideo");

        menu.Items.Add(projectItem);
        menu.Items.Add(voiceItem);
        menu.Items.Add(videoItem);
        menu.IsOpen = true;
    }

    /// <summary>
    /// Returns null when the geometry resource is missing, so the menu item simply shows no icon.
    /// </summary>
    private FrameworkElement? BuildCallMenuIcon(string geometryResourceKey, string strokeResourceKey)
    {
        if (TryFindResource(geometryResourceKey) is not Geometry geometry)
            return null;

        var icon = new System.Windows.Shapes.Path
        {
            Data = geometry,
            StrokeThickness = 1.85,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round
        };
        icon.SetResourceReference(Shape.StrokeProperty, strokeResourceKey);

        // The path data is drawn on a 24×24 canvas, and the Viewbox scales it down to 14×14 to fit
        // a menu row.
        var canvas = new Canvas { Width = 24, Height = 24 };
        canvas.Children.Add(icon);
        return new Viewbox { Width = 14, Height = 14, Child = canvas };
    }

    /// <summary>
    /// Works out which project, task, task name and WBS a group call should use, then opens the
    /// member picker. It does nothing when no real project can be resolved.
    /// </summary>
    private void OpenProjectGroupCallPicker()
    {
        var dlg = _session.SelectedDialog;
        var project = _session.SelectedProject is not null && !_session.SelectedProject.IsNonProjectScope
            ? _session.SelectedProject
            : _session.ResolveProjectForDialog(dlg);
        if (project is null || project.IsNonProjectScope)
            return;

        // A group dialog counts as in-project chat only if it has a project file that is not the
        // NON_PROJECT marker. Only then do the dialog's own task values apply.
        var inProjectChat = dlg is { IsDirectMessage: false }
                            && !string.IsNullOrWhiteSpace(dlg.ProjectFile)
                            && !string.Equals(dlg.ProjectFile.Trim(), "NON_PROJECT", StringComparison.OrdinalIgnoreCase);

        var proj = inProjectChat ? dlg!.ProjectFile : project.EffectiveFileKey;
        if (string.IsNullOrWhiteSpace(proj) || string.Equals(proj.Trim(), "NON_PROJECT", StringComparison.OrdinalIgnoreCase))
            return;

        // Outside an in-project chat, or when the dialog has no task id or name, the call falls
        // back to the project-wide GENERAL task, "General Project Discussion" and WBS "ALL".
        var tid = inProjectChat && !string.IsNullOrWhiteSpace(dlg!.TaskId) ? dlg.TaskId : "GENERAL";
        var tname = inProjectChat && !string.IsNullOrWhiteSpace(dlg!.TaskName) ? dlg.TaskName : "General Project Discussion";
        var wbs = inProjectChat ? dlg!.Wbs : "ALL";

        OpenGroupCallMemberPicker(project.DisplayName, proj, tid, tname, wbs);
    }

    /// <summary>
    /// Resets the picker for a fresh session: it stores the call context, detects a live room,
    /// rebuilds the member list, clears the search and animates the overlay in.
    /// </summary>
    private void OpenGroupCallMemberPicker(string projectDisplayName, string proj, string tid, string tname, string wbs)
    {
        var overlay = EnsureGroupCallPickerOverlay();
        // These stored values are the only link to the later start and join handlers, which run
        // after the picker closes and have no parameters of their own.
        _pendingGroupCallProj = proj;
        _pendingGroupCallTaskId = tid;
        _pendingGroupCallTaskName = tname;
        _pendingGroupCallWbs = wbs;

        var gc = _session.ActiveGroupCall;
        // A live room matches when its project file is blank or equivalent to proj. Its id is kept
        // so the join button still works if ActiveGroupCall changes before the click.
        var liveRoomForProject = gc is not null
                                 && !string.IsNullOrWhiteSpace(gc.CallId)
                                 && (string.IsNullOrWhiteSpace(gc.ProjectFile)
                                     || DiscussSession.AreProjectKeysEquivalent(gc.ProjectFile, proj));
        _pendingGroupExistingCallId = liveRoomForProject ? gc!.CallId : null;

        overlay.TxtGroupPickerSub.Text = string.IsNullOrWhiteSpace(projectDisplayName)
            ? "Select members to ring before calling"
            : projectDisplayName + " · Select members to ring";
        if (liveRoomForProject)
        {
            // Clamped to at least 1, so a live room whose participant list is empty still reads "1
            // in call".
            var participantCount = Math.Max(1, gc!.Participants.Count);
            overlay.TxtGroupPickerActiveInfo.Text = $"Live room active ({participantCount} in call)";
            overlay.PnlGroupPickerActiveJoin.Visibility = Visibility.Visible;
        }
        else
        {
            overlay.PnlGroupPickerActiveJoin.Visibility = Visibility.Collapsed;
        }
        // Every option is new, so selections from an earlier opening never carry over.
        _allGroupPickerMembers.Clear();
        foreach (var m in _session.GetSelectableGroupMembers(proj))
            _allGroupPickerMembers.Add(new GroupCallMemberOption(m));

        overlay.LstGroupPickerMembers.ItemsSource = _filteredGroupPickerMembers;
        // Clearing the text would otherwise fire TextChanged. The flag blocks that, and the filter
        // is refreshed explicitly a few lines below.
        _suppressGroupPickerSearchTextChanged = true;
        try
        {
            overlay.TxtGroupPickerSearch.Text = string.Empty;
        }
        finally
        {
            _suppressGroupPickerSearchTextChanged = false;
        }

        overlay.PnlGroupPickerSearchBar.Visibility = Visibility.Collapsed;
        RefreshGroupPickerFilterAndCounts();
        overlay.GroupCallPickerOverlay.Visibility = Visibility.Visible;
        HostGroupCallPickerOverlay.Visibility = Visibility.Visible;
        DiscussMotionHelper.AnimateModalOpen(overlay.GroupCallPickerCard, overlay.GroupCallPickerOverlay);
    }

    /// <summary>
    /// Stops any pending search refresh first, so a debounced tick cannot refilter a hidden picker.
    /// </summary>
    private void CloseGroupCallMemberPicker()
    {
        _groupPickerSearchDebounceTimer?.Stop();
        if (_groupCallPickerOverlayControl is { } overlay && overlay.GroupCallPickerOverlay.Visibility != Visibility.Collapsed)
        {
            DiscussMotionHelper.ResetMotionState(overlay.GroupCallPickerCard, overlay.GroupCallPickerOverlay);
            overlay.GroupCallPickerOverlay.Visibility = Visibility.Collapsed;
        }
        if (HostGroupCallPickerOverlay is not null)
            HostGroupCallPickerOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Rebuilds the visible list from the full member list with a trimmed, case-insensitive
    /// substring match on display label or username. For example, "ann" keeps "Joanna" and the
    /// username "annk". An empty query keeps everyone.
    /// </summary>
    private void RefreshGroupPickerFilterAndCounts()
    {
        var overlay = _groupCallPickerOverlayControl;
        if (overlay is null)
            return;
        var q = (overlay.TxtGroupPickerSearch.Text ?? string.Empty).Trim();
        var next = new List<GroupCallMemberOption>(_allGroupPickerMembers.Count);
        foreach (var o in _allGroupPickerMembers)
        {
            if (string.IsNullOrWhiteSpace(q)
                || o.Member.DisplayLabel.Contains(q, StringComparison.OrdinalIgnoreCase)
                || o.Member.Username.Contains(q, StringComparison.OrdinalIgnoreCase))
            {
                next.Add(o);
            }
        }

        _filteredGroupPickerMembers.ReplaceRange(next);
        overlay.PnlGroupPickerEmpty.Visibility = _filteredGroupPickerMembers.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Counts come from the full list, not the filtered one, so members hidden by the search
        // still count toward the limit.
        UpdateGroupPickerSelectionCountsOnly();
    }

    /// <summary>
    /// Updates only the counters and button states. With 3 selected it shows "3 / 12", "Voice (3)"
    /// and "Video (3)", and both start buttons are enabled only when at least one member is
    /// selected.
    /// </summary>
    private void UpdateGroupPickerSelectionCountsOnly()
    {
        var overlay = _groupCallPickerOverlayControl;
        if (overlay is null)
            return;
        var selected = _allGroupPickerMembers.Count(o => o.IsSelected);
        overlay.TxtGroupPickerCount.Text = $"{selected} / 12";
        overlay.TxtStartGroupVoiceLabel.Text = $"Voice ({selected})";
        overlay.TxtStartGroupVideoLabel.Text = $"Video ({selected})";
        overlay.BtnStartGroupVoice.IsEnabled = selected > 0;
        overlay.BtnStartGroupVideo.IsEnabled = selected > 0;
    }

    internal void GroupCallPickerBackdrop_MouseDown(object sender, MouseButtonEventArgs e) =>
        CloseGroupCallMemberPicker();

    /// <summary>
    /// Marking clicks inside the card as handled stops them bubbling up to the backdrop handler,
    /// which would close the picker.
    /// </summary>
    internal void GroupCallPickerCard_MouseDown(object sender, MouseButtonEventArgs e) =>
        e.Handled = true;

    internal void BtnCloseGroupPicker_Click(object sender, RoutedEventArgs e) => CloseGroupCallMemberPicker();

    /// <summary>
    /// Toggles the search bar. Opening it focuses the box. Closing it clears the text under the
    /// suppression flag and refilters right away, because TextChanged will not run.
    /// </summary>
    internal void BtnToggleGroupPickerSearch_Click(object sender, RoutedEventArgs e)
    {
        var overlay = _groupCallPickerOverlayControl;
        if (overlay is null)
            return;
        var nextOpen = overlay.PnlGroupPickerSearchBar.Visibility != Visibility.Visible;
        overlay.PnlGroupPickerSearchBar.Visibility = nextOpen ? Visibility.Visible : Visibility.Collapsed;
        if (nextOpen)
        {
            overlay.TxtGroupPickerSearch.Focus();
        }
        else
        {
            _suppressGroupPickerSearchTextChanged = true;
            try
            {
                overlay.TxtGroupPickerSearch.Text = string.Empty;
            }
            finally
            {
                _suppressGroupPickerSearchTextChanged = false;
            }

            RefreshGroupPickerFilterAndCounts();
        }
    }

    /// <summary>
    /// First press with text clears the query and keeps focus. A press on an already empty box
    /// collapses the bar. Both paths refilter.
    /// </summary>
    internal void BtnClearGroupPickerSearch_Click(object sender, RoutedEventArgs e)
    {
        var overlay = _groupCallPickerOverlayControl;
        if (overlay is null)
            return;
        if (!string.IsNullOrEmpty(overlay.TxtGroupPickerSearch.Text))
        {
            _suppressGroupPickerSearchTextChanged = true;
            try
            {
                overlay.TxtGroupPickerSearch.Text = string.Empty;
            }
            finally
            {
                _suppressGroupPickerSearchTextChanged = false;
            }

            overlay.TxtGroupPickerSearch.Focus();
        }
        else
        {
            overlay.PnlGroupPickerSearchBar.Visibility = Visibility.Collapsed;
        }

        RefreshGroupPickerFilterAndCounts();
    }

    /// <summary>
    /// Skips changes that code made under the suppression flag. A blank query refilters at once.
    /// Any other text restarts a 100 ms timer, so typing "abc" quickly causes one refresh 100 ms
    /// after the last key.
    /// </summary>
    internal void TxtGroupPickerSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressGroupPickerSearchTextChanged || _groupCallPickerOverlayControl is not { } overlay)
            return;

        if (string.IsNullOrWhiteSpace(overlay.TxtGroupPickerSearch.Text))
        {
            _groupPickerSearchDebounceTimer?.Stop();
            RefreshGroupPickerFilterAndCounts();
            return;
        }

        if (_groupPickerSearchDebounceTimer is null)
        {
            // Created once, on first use. It runs at Background priority so filtering waits behind
            // input and rendering work.
            _groupPickerSearchDebounceTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(100)
            };
            _groupPickerSearchDebounceTimer.Tick += (_, _) =>
            {
                // Stopping inside Tick makes the repeating DispatcherTimer fire only once per
                // restart.
                _groupPickerSearchDebounceTimer?.Stop();
                RefreshGroupPickerFilterAndCounts();
            };
        }
        _groupPickerSearchDebounceTimer.Stop();
        _groupPickerSearchDebounceTimer.Start();
    }

    internal void GroupPickerMemberCard_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // The card's Tag must hold its GroupCallMemberOption. Clicks from any other element are
        // ignored.
        if (sender is not FrameworkElement fe || fe.Tag is not GroupCallMemberOption opt)
            return;
        if (opt.IsSelected)
        {
            opt.IsSelected = false;
        }
        else
        {
            // Deselecting always works. Selecting is refused once 12 members are already selected
            // across the whole list, including members hidden by the search.
            var current = _allGroupPickerMembers.Count(o => o.IsSelected);
            if (current < 12)
                opt.IsSelected = true;
        }

        UpdateGroupPickerSelectionCountsOnly();
    }

    /// <summary>
    /// Adds visible, online, unselected members in list order until the total reaches 12. With 10
    /// already selected and 5 such members visible, only the first 2 are added.
    /// </summary>
    internal void BtnGroupPickerSelectOnline_Click(object sender, RoutedEventArgs e)
    {
        var current = _allGroupPickerMembers.Count(o => o.IsSelected);
        foreach (var o in _filteredGroupPickerMembers)
        {
            if (current >= 12)
                break;
            if (!o.Member.IsOnlineNow || o.IsSelected)
                continue;
            o.IsSelected = true;
            current++;
        }

        UpdateGroupPickerSelectionCountsOnly();
    }

    /// <summary>
    /// Same fill rule as the online shortcut, but it picks members flagged IsAssigned.
    /// </summary>
    internal void BtnGroupPickerSelectProject_Click(object sender, RoutedEventArgs e)
    {
        var current = _allGroupPickerMembers.Count(o => o.IsSelected);
        foreach (var o in _filteredGroupPickerMembers)
        {
            if (current >= 12)
                break;
            if (!o.Member.IsAssigned || o.IsSelected)
                continue;
            o.IsSelected = true;
            current++;
        }

        UpdateGroupPickerSelectionCountsOnly();
    }

    /// <summary>
    /// Clears every member, including those hidden by the current search.
    /// </summary>
    internal void BtnGroupPickerClear_Click(object sender, RoutedEventArgs e)
    {
        foreach (var o in _allGroupPickerMembers)
            o.IsSelected = false;
        UpdateGroupPickerSelectionCountsOnly();
    }

    /// <summary>
    /// Prefers the current active call's id and falls back to the id saved when the picker opened.
    /// Each call detail likewise comes from the active call, or from the stored context if there is
    /// none. No invitees are passed.
    /// </summary>
    internal void BtnGroupPickerJoinLive_Click(object sender, RoutedEventArgs e)
    {
        var gc = _session.ActiveGroupCall;
        var cid = !string.IsNullOrWhiteSpace(gc?.CallId)
            ? gc.CallId
            : _pendingGroupExistingCallId;
        // Without an id there is no room to join, so the picker stays open.
        if (string.IsNullOrWhiteSpace(cid))
            return;

        CloseGroupCallMemberPicker();
        RunUiAsync(() => _session.Calls.StartOrJoinGroupCallAsync(
            cid,
            gc?.ProjectFile ?? _pendingGroupCallProj,
            gc?.TaskId ?? _pendingGroupCallTaskId,
            gc?.TaskName ?? _pendingGroupCallTaskName,
            gc?.Wbs ?? _pendingGroupCallWbs,
            gc?.IsVideo ?? false,
            invitees: null), "BtnGroupPickerJoinLive_Click");
    }

    internal void BtnStartGroupVoice_Click(object sender, RoutedEventArgs e) =>
        RunUiAsync(() => StartPickedGroupCallAsync(false), "BtnStartGroupVoice_Click");

    internal void BtnStartGroupVideo_Click(object sender, RoutedEventArgs e) =>
        RunUiAsync(() => StartPickedGroupCallAsync(true), "BtnStartGroupVideo_Click");

    /// <summary>
    /// Builds the invitee list from the selected usernames: trimmed, with blanks dropped,
    /// case-insensitive duplicates removed, and cut at 12. "Ann" and "ann " become the single entry
    /// "Ann". Unlike the join path it passes no call id, and it uses the context stored when the
    /// picker opened.
    /// </summary>
    private async Task StartPickedGroupCallAsync(bool isVideo)
    {
        var invitees = _allGroupPickerMembers
            .Where(o => o.IsSelected && !string.IsNullOrWhiteSpace(o.Member.Username))
            .Select(o => o.Member.Username.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(12)
            .ToList();
        // The buttons are disabled at zero, but usernames that are all blank can still leave the
        // list empty, so this guard returns before closing the picker.
        if (invitees.Count == 0)
            return;

        CloseGroupCallMemberPicker();
        await _session.Calls.StartOrJoinGroupCallAsync(
            null,
            _pendingGroupCallProj,
            _pendingGroupCallTaskId,
            _pendingGroupCallTaskName,
            _pendingGroupCallWbs,
            isVideo,
            invitees);
    }

    /// <summary>
    /// Joins the banner's active call with its own details, but only when the call has an id and
    /// its project passes IsAuthorizedProject.
    /// </summary>
    internal void BtnJoinGroupCallBanner_Click(object sender, RoutedEventArgs e)
    {
        var gc = _session.ActiveGroupCall;
        if (gc is null || string.IsNullOrWhiteSpace(gc.CallId) || !_session.IsAuthorizedProject(gc.ProjectFile))
            return;
        RunUiAsync(() => _session.Calls.StartOrJoinGroupCallAsync(
            gc.CallId, gc.ProjectFile, gc.TaskId, gc.TaskName, gc.Wbs, gc.IsVideo, null), "BtnJoinGroupCallBanner_Click");
    }

    private void BtnOpenTaskPicker_Click(object sender, RoutedEventArgs e) => OpenTaskPickerModal();

    /// <summary>
    /// Only opens for a real selected project. It resets the filter, error, search text and
    /// highlight, shows the overlay, starts loading tasks and then focuses the search box.
    /// </summary>
    private void OpenTaskPickerModal()
    {
        var proj = _session.SelectedProject;
        if (proj is null || proj.IsNonProjectScope)
            return;

        var overlay = EnsureTaskPickerOverlay();
        var projKey = proj.EffectiveFileKey;
        var projLabel = !string.IsNullOrWhiteSpace(proj.DisplayName) ? proj.DisplayName : proj.Name;
        overlay.TxtTaskPickerProjectSub.Text = projLabel + " · Select a task to start or open discussion";

        // Tasks already loaded are kept when the same project (compared case-insensitively) is
        // reopened. Switching projects clears both lists, so the old project's tasks never show
        // under the new header.
        if (!string.Equals(_taskPickerProjectKey, projKey, StringComparison.OrdinalIgnoreCase))
        {
            _allTaskPickerTasks.Clear();
            _filteredTaskPickerTasks.Clear();
        }

        _taskPickerFilter = ScheduleTaskFilterKind.All;
        _taskPickerError = null;
        _suppressTaskPickerSearchTextChanged = true;
        try
        {
            overlay.TxtTaskPickerSearch.Text = string.Empty;
        }
        finally
        {
            _suppressTaskPickerSearchTextChanged = false;
        }

        // Clears the inherited highlight query so no match highlighting is left over from the last
        // search.
        HighlightedSearchTextBlock.SetInheritedHighlightQuery(overlay.LstTaskPickerItems, string.Empty);
        overlay.BtnClearTaskPickerSearch.Visibility = Visibility.Collapsed;
        // Runs after any clearing above, so a new project shows "All" until its tasks arrive.
        UpdateTaskPickerAllCount();
        UpdateTaskPickerFilterButtonStyles();
        overlay.TaskPickerOverlay.Visibility = Visibility.Visible;
        HostTaskPickerOverlay.Visibility = Visibility.Visible;
        DiscussMotionHelper.AnimateModalOpen(overlay.TaskPickerCard, overlay.TaskPickerOverlay);
        // Not awaited, so the overlay opens and stays responsive while the tasks load.
        LoadTaskPickerTasksAsync(projKey, false);
        // Queued at Input priority so focus is requested after the overlay has become visible,
        // instead of while it is still collapsed.
        _ = Dispatcher.BeginInvoke(new Action(() => overlay.TxtTaskPickerSearch.Focus()), DispatcherPriority.Input);
    }

    /// <summary>
    /// Cancels the pending search, the load and the filter work before hiding, and clears the
    /// loading flag, so late results have a cancelled token to observe.
    /// </summary>
    private void CloseTaskPickerModal()
    {
        _taskPickerSearchDebounceTimer?.Stop();
        CancelAndDisposeTaskPickerLoadCts();
        CancelAndDisposeTaskPickerFilterCts();
        _isTaskPickerLoading = false;
        if (_taskPickerOverlayControl is { } overlay && overlay.TaskPickerOverlay.Visibility != Visibility.Collapsed)
        {
            DiscussMotionHelper.ResetMotionState(overlay.TaskPickerCard, overlay.TaskPickerOverlay);
            overlay.TaskPickerOverlay.Visibility = Visibility.Collapsed;
        }
        if (HostTaskPickerOverlay is not null)
            HostTaskPickerOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>Label for the filter shell: "All" before tasks load; total task count when loaded.</summary>
    internal static string FormatTaskPickerAllLabel(int totalCount) =>
        totalCount <= 0 ? "All" : $"All ({totalCount})";

    /// <summary>
    /// Does nothing if the overlay has never been created. With 37 loaded tasks the button reads
    /// "All (37)", and with none it reads "All".
    /// </summary>
    private void UpdateTaskPickerAllCount()
    {
        if (_taskPickerOverlayControl is { } overlay)
            overlay.BtnTaskFilterAll.Content = FormatTaskPickerAllLabel(_allTaskPickerTasks.Count);
    }

    private void CancelAndDisposeTaskPickerLoadCts()
    {
        // The atomic swap hands the source to exactly one caller. A second or repeated call sees
        // null and returns, so a source is never cancelled or disposed twice through this field.
        var cts = Interlocked.Exchange(ref _taskPickerLoadCts, null);
        if (cts is null) return;
        // Errors from Cancel, such as a throwing registered callback, or from Dispose are
        // swallowed so closing the picker always finishes.
        try { cts.Cancel(); } catch { }
        try { cts.Dispose(); } catch { }
    }

    private void CancelAndDisposeTaskPickerFilterCts()
    {
        // Same exchange-then-cancel-then-dispose order as the load token. Cancelling before
        // disposing lets running filter work see the cancellation.
        var cts = Interlocked.Exchange(ref _taskPickerFilterCts, null);
        if (cts is null)
            return;
        try
        {
            cts.Cancel();
        }
        catch
        {
        }

        try
        {
            cts.Dispose();
        }
        catch
        {
        }
    }
}
