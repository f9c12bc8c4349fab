using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss;

public partial class MainWindow
{
  private void LstDialogs_SelectionChanged(object sender, SelectionChangedEventArgs e)
  {
    // Clearing SelectedItem below raises this handler again; the flag makes that nested call
    // return at once.
    if (_isSyncingDialogSelection)
      return;

    // While the app-lock or login overlay is up, selection changes are ignored and the list keeps
    // whatever it shows.
    if (IsAppLockOverlayOpen || IsLoginOverlayOpen)
      return;

    if (LstDialogs.SelectedItem is DiscussQuietProjectsToggleItem)
    {
      _isSyncingDialogSelection = true;
      try { LstDialogs.SelectedItem = null; }
      finally { _isSyncingDialogSelection = false; }
      return;
    }

    if (LstDialogs.SelectedItem is DiscussQuietProjectItem quickProject)
    {
      _isSyncingDialogSelection = true;
      try
      {
        LstDialogs.SelectedItem = null;
      }
      finally
      {
        _isSyncingDialogSelection = false;
      }

      // Clearing the press record keeps a following mouse-up from drilling into the same project a
      // second time.
      _mouseDownProjectItem = null;
      // Not awaited; the handler returns while the drill-in runs.
      _ = DrillIntoProjectAsync(quickProject.Project);
      return;
    }

    if (LstDialogs.SelectedItem is DiscussProjectItem pItem)
    {
      _isSyncingDialogSelection = true;
      try
      {
        LstDialogs.SelectedItem = null;
      }
      finally
      {
        _isSyncingDialogSelection = false;
      }

      _mouseDownProjectItem = null;
      _ = DrillIntoProjectAsync(pItem);
      return;
    }

    if (LstDialogs.SelectedItem is DiscussDialogItem dlg)
    {
      // Close download settings modal if it's open when switching chat groups
      if (IsDownloadSettingsOverlayOpen)
        CloseDownloadSettingsModal();

      // Close sub-thread drawer when switching chat rooms (consistent with chat info behavior).
      if (IsSubThreadDrawerOpen)
        CloseSubThreadDrawer();

      if (IsTodoWorkspaceOverlayOpen)
        CloseTodoWorkspace(); // Same as chat info: switching list also collapses the middle panel

      // 同线程重复点击：避免整仓重选；但必须校验 IsSelected。切换项目时 ClearUnreadForOtherDialogs 会取消
      // 旧线程选中却不清空 _sessionOpenedDialog 引用，若只比较引用，回到同一会话会被永久跳过（消息/行内未读
      // 胶囊都不更新）。虚拟化下再以 ThreadId 回退，防止列表引用替换后仍误判。
      if (ReferenceEquals(dlg, _session.SelectedDialog)
          || (!string.IsNullOrWhiteSpace(dlg.ThreadId)
              && string.Equals(dlg.ThreadId, _session.SelectedDialog?.ThreadId, StringComparison.OrdinalIgnoreCase)))
      {
        // The same dialog, matched by reference or by case-insensitive ThreadId, and still marked
        // selected needs nothing more. If IsSelected was cleared elsewhere, the code falls through
        // and selects it again.
        if (dlg.IsSelected)
          return;
      }

      // The trace marks the synchronous part done before the async work, and MarkSettled in the
      // finally records the message count even when selection throws.
      var navTrace = DiscussPerfTracer.BeginNavigation("dialog_select", Dispatcher);
      // Scroll state is reset for the new thread before the await, so the floating scroll button
      // already reflects it.
      _scrollTracker.ResetForThread(dlg.ThreadId);
      UpdateFloatingScrollButtonUi();
      navTrace?.MarkSyncWorkComplete();
      RunUiAsync(async () =>
      {
        try
        {
          // The list selection and header are synced only after the session has switched. The view
          // scrolls to the bottom only when it is pinned there and no unread divider is active.
          await _session.SelectDialogAsync(dlg);
          SyncDialogListSelection();
          UpdateHeaderFromSession();
          InvalidateChatStreamBackdropSnapshots();
          // Land at the latest message once populate completes.
          if (_scrollTracker.IsPinnedToBottom && !_session.HasActiveUnreadDivider)
            ScrollMessagesToBottom();
        }
        finally
        {
          // 第一屏 ready 计时落盘：消息已 populate + 置底 / 分割线滚动动作已 dispatch。
          navTrace?.MarkSettled(_session.ActiveMessages.Count);
        }
      }, nameof(LstDialogs_SelectionChanged));
    }
  }

  private void LstDialogs_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
  {
    // A press on a button inside a row clears both records, so the release does nothing for that
    // row.
    if (IsClickInsideButton(e.OriginalSource))
    {
      _mouseDownDialogItem = null;
      _mouseDownProjectItem = null;
      return;
    }

    var row = FindVisualAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
    _mouseDownDialogItem = row?.DataContext as DiscussDialogItem;
    _mouseDownProjectItem = row?.DataContext as DiscussProjectItem
                            ?? (row?.DataContext as DiscussQuietProjectItem)?.Project;
    // Marking project presses handled keeps the ListBox from selecting them; drilling happens on
    // release instead.
    if (_mouseDownProjectItem != null)
      e.Handled = true;
  }

  private void LstDialogs_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
  {
    // Read and cleared first, so every return path leaves no stale project press.
    var pressedProject = _mouseDownProjectItem;
    _mouseDownProjectItem = null;
    var insideButton = IsClickInsideButton(e.OriginalSource);
    var row = insideButton ? null : FindVisualAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);

    if (pressedProject != null)
    {
      _mouseDownDialogItem = null;
      e.Handled = true;
      var releasedProject = row?.DataContext as DiscussProjectItem
                            ?? (row?.DataContext as DiscussQuietProjectItem)?.Project;
      // Drilling needs press and release on the same project; releasing anywhere else cancels it.
      if (releasedProject != null && IsSameSidebarProject(pressedProject, releasedProject))
        _ = DrillIntoProjectAsync(releasedProject);
      return;
    }

    if (insideButton)
    {
      _mouseDownDialogItem = null;
      return;
    }

    // A conversation click counts only when it is released on the same row object it was pressed
    // on.
    if (row?.DataContext is DiscussDialogItem dlg && ReferenceEquals(dlg, _mouseDownDialogItem))
    {
      if (IsDownloadSettingsOverlayOpen)
        CloseDownloadSettingsModal();
      if (IsSubThreadDrawerOpen)
        CloseSubThreadDrawer();
      if (IsTodoWorkspaceOverlayOpen)
        CloseTodoWorkspace();

      // 再次点击已选中的会话：回到底部并标记已读。
      if (ReferenceEquals(dlg, _session.SelectedDialog))
      {
        // Clicking the already selected conversation again scrolls to the bottom and marks it
        // read. The unread divider is consumed only while the window is visible, not minimized and
        // active.
        ScrollMessagesToBottom();
        _session.MarkSelectedThreadRead();
        if (IsVisible && WindowState != WindowState.Minimized && IsActive)
          _session.MarkActiveUnreadDividerConsumedByActiveView();
      }
    }

    _mouseDownDialogItem = null;
  }

  private static bool IsSameSidebarProject(DiscussProjectItem pressed, DiscussProjectItem released)
  {
    // Checks the same object first, then the numeric Id when either side has a positive Id (so Id
    // 5 against Id 0 is false), else the file keys. Keys are compared ignoring case, with
    // backslashes turned to slashes and outer slashes trimmed, so "A\b/" and "/a/b" match. Two
    // empty keys never match.
    if (ReferenceEquals(pressed, released))
      return true;

    if (pressed.Id > 0 || released.Id > 0)
      return pressed.Id == released.Id;

    var pressedKey = pressed.EffectiveFileKey.Replace('\\', '/').Trim('/');
    var releasedKey = released.EffectiveFileKey.Replace('\\', '/').Trim('/');
    return pressedKey.Length > 0 && string.Equals(pressedKey, releasedKey, StringComparison.OrdinalIgnoreCase);
  }

  private void LstDialogs_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
  {
    // A right press records the row's item as a fallback for the release and is always handled, so
    // right-clicking never changes the selection.
    var row = FindVisualAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
    _contextMenuDialogItem = row?.DataContext as DiscussDialogItem;
    _contextMenuProjectItem = row?.DataContext as DiscussProjectItem
                              ?? (row?.DataContext as DiscussQuietProjectItem)?.Project;
    e.Handled = true;
  }

  private void LstDialogs_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
  {
    var row = FindVisualAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
    var project = row?.DataContext as DiscussProjectItem
                  ?? (row?.DataContext as DiscussQuietProjectItem)?.Project
                  ?? _contextMenuProjectItem;
    // Falls back to the item recorded on right press when the release lands outside a row.
    // Projects with IsNonProjectScope don't get the folder menu.
    if (project != null && !project.IsNonProjectScope)
    {
      _contextMenuDialogItem = null;
      _contextMenuProjectItem = null;
      FrameworkElement anchor = row != null ? row : LstDialogs;
      OpenProjectFolderContextMenu(project, anchor);
      e.Handled = true;
      return;
    }

    var dlg = row?.DataContext as DiscussDialogItem ?? _contextMenuDialogItem;
    if (dlg != null && LstDialogs.ContextMenu != null)
    {
      // The dialog stays in _contextMenuDialogItem while the list's shared context menu opens at
      // the mouse pointer, placed over the row or over the list if no row was hit.
      _contextMenuDialogItem = dlg;
      var menu = LstDialogs.ContextMenu;
      UIElement target = row != null ? row : LstDialogs;
      menu.PlacementTarget = target;
      menu.Placement = PlacementMode.MousePoint;
      menu.IsOpen = true;
    }

    e.Handled = true;
  }
}
