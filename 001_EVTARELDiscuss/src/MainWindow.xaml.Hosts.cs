/*
 * Opens direct chats from member buttons and keeps the sidebar lists cheap to scroll. Each
 * vertical scroll of LstDialogs, and each scroll reported for the member and search lists, turns
 * off row hover effects and drops bitmap scaling to LowQuality. It then restarts a shared 160 ms
 * restore timer that turns them back on. A second 140 ms timer, restarted on every vertical
 * LstDialogs scroll, fires once scrolling pauses and asks the session to load thumbnails for the
 * visible rows plus six on either side. Both timers are created on first use and torn down
 * together by StopDialogsScrollHydrateTimer.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss;

public partial class MainWindow
{
  internal void BtnMemberChat_Click(object sender, RoutedEventArgs e)
  {
    // Only acts when the sender is a Button whose Tag holds a team member.
    if (sender is Button b && b.Tag is DiscussTeamMember m)
      OpenDirectChatWithMember(m);
  }

  /// <summary>定位/打开与某成员的单聊（左侧搜索、右侧 Tag 铅笔/语音/视频共用）。</summary>
  internal void OpenDirectChatWithMember(DiscussTeamMember member)
  {
    // Overlays are closed and quick-people mode is left before the await. The project combo, the
    // All filter, the list selection and the header are then synced to the session's new dialog.
    _ = RunUiAsync(async () =>
    {
      if (IsDownloadSettingsOverlayOpen)
        CloseDownloadSettingsModal();
      if (IsTodoWorkspaceOverlayOpen)
        CloseTodoWorkspace();
      _isQuickPeopleMode = false;
      UpdateQuickPeopleButtonActiveState(false);
      await _session.OpenOrCreateDirectMessageAsync(member);
      SyncSelectedProjectCombo();
      _activeFilterButton = BtnFilterAll;
      ApplyFilterUi(DialogFilterKind.All);
      SyncDialogListSelection();
      UpdateHeaderFromSession();
    }, nameof(OpenDirectChatWithMember));
  }

  /// <summary>
  /// 滚动开始即停 hover scope 并将位图缩放降为 LowQuality；停顿 <see cref="RestartSidebarHoverRestoreTimer"/>
  /// 后由 <see cref="RestoreSidebarListsHoverAndQuality"/> 还原。
  /// </summary>
  internal void SuspendDialogsHoverForScroll()
  {
    // Checking the flag first means the properties are set only on the first event of a burst,
    // while the restore timer is still restarted every time.
    if (LstDialogs != null
        && !Controls.BubbleHoverRowPanel.GetIsScrollHoverSuppressed(LstDialogs))
    {
      Controls.BubbleHoverRowPanel.SetIsScrollHoverSuppressed(LstDialogs, true);
      System.Windows.Media.RenderOptions.SetBitmapScalingMode(LstDialogs,
        System.Windows.Media.BitmapScalingMode.LowQuality);
    }

    RestartSidebarHoverRestoreTimer();
  }

  /// <summary>
  /// 右栏（群成员 / 全局搜索结果）与常规列表同源处理：滚动起点停 hover scope（搜索结果另降位图缩放质量），
  /// 并延迟还原。
  /// </summary>
  internal void SuspendSidebarSecondaryHoverForScroll()
  {
    if (LstMembers != null
        && !Controls.BubbleHoverRowPanel.GetIsScrollHoverSuppressed(LstMembers))
    {
      // Member rows only lose hover; search results also switch to LowQuality scaling.
      Controls.BubbleHoverRowPanel.SetIsScrollHoverSuppressed(LstMembers, true);
    }

    if (LstGlobalSearchResults != null
        && !Controls.BubbleHoverRowPanel.GetIsScrollHoverSuppressed(LstGlobalSearchResults))
    {
      Controls.BubbleHoverRowPanel.SetIsScrollHoverSuppressed(LstGlobalSearchResults, true);
      System.Windows.Media.RenderOptions.SetBitmapScalingMode(LstGlobalSearchResults,
        System.Windows.Media.BitmapScalingMode.LowQuality);
    }

    RestartSidebarHoverRestoreTimer();
  }

  /// <summary>
  /// 统一的 restore 定时器重启点：停顿 160 ms 后还原；80 ms 内的重复调用不重启定时器。
  /// </summary>
  private void RestartSidebarHoverRestoreTimer()
  {
    if (_dialogsHoverRestoreTimer == null)
    {
      // Created once at Background priority; the Tick stops the timer, so each restart yields one
      // restore.
      _dialogsHoverRestoreTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
      {
        Interval = TimeSpan.FromMilliseconds(160)
      };
      _dialogsHoverRestoreTimer.Tick += (_, _) =>
      {
        _dialogsHoverRestoreTimer?.Stop();
        RestoreSidebarListsHoverAndQuality();
      };
    }

    // Restarts closer than 80 ms apart are skipped while the timer runs. With calls at 0, 50 and
    // 100 ms, 0 starts it, 50 is skipped and 100 restarts it, so the restore runs at 260 ms.
    var now = Environment.TickCount64;
    if (_dialogsHoverRestoreTimer.IsEnabled && now - _lastDialogsHoverSuspendTick < 80)
      return;

    _lastDialogsHoverSuspendTick = now;
    _dialogsHoverRestoreTimer.Stop();
    _dialogsHoverRestoreTimer.Start();
  }

  /// <summary>
  /// 滚动停顿后复位：解除 hover 抑制，位图缩放恢复 HighQuality。
  /// </summary>
  private void RestoreSidebarListsHoverAndQuality()
  {
    // Resets all three lists unconditionally, whether or not they were suppressed.
    if (LstDialogs != null)
    {
      Controls.BubbleHoverRowPanel.SetIsScrollHoverSuppressed(LstDialogs, false);
      System.Windows.Media.RenderOptions.SetBitmapScalingMode(LstDialogs,
        System.Windows.Media.BitmapScalingMode.HighQuality);
    }

    if (LstMembers != null)
      Controls.BubbleHoverRowPanel.SetIsScrollHoverSuppressed(LstMembers, false);
    if (LstGlobalSearchResults != null)
    {
      Controls.BubbleHoverRowPanel.SetIsScrollHoverSuppressed(LstGlobalSearchResults, false);
      System.Windows.Media.RenderOptions.SetBitmapScalingMode(LstGlobalSearchResults,
        System.Windows.Media.BitmapScalingMode.HighQuality);
    }
  }

  /// <summary>
  /// 左侧线程列表滚动：每次纵向滚动先停 hover，停顿 140 ms 后为可见行补载缩略图。
  /// </summary>
  private void LstDialogs_ScrollChanged(object sender, ScrollChangedEventArgs e)
  {
    // Horizontal-only scrolls and vertical changes under half a pixel leave hover and thumbnails
    // alone.
    if (Math.Abs(e.VerticalChange) < 0.5)
      return;

    SuspendDialogsHoverForScroll();

    if (_dialogsScrollHydrateTimer == null)
    {
      _dialogsScrollHydrateTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
      {
        Interval = TimeSpan.FromMilliseconds(140)
      };
      _dialogsScrollHydrateTimer.Tick += (_, _) =>
      {
        _dialogsScrollHydrateTimer?.Stop();
        HydrateVisibleDialogsOnScrollSettle();
      };
    }

    // Stop then Start restarts the 140 ms countdown, so hydration runs only after scrolling
    // pauses.
    _dialogsScrollHydrateTimer.Stop();
    _dialogsScrollHydrateTimer.Start();
  }

  private void StopDialogsScrollHydrateTimer()
  {
    try
    {
      _dialogsScrollHydrateTimer?.Stop();
    }
    catch
    {
    }

    // Nulled so the next scroll builds a fresh timer; any exception from Stop is swallowed so
    // teardown always continues.
    _dialogsScrollHydrateTimer = null;

    try
    {
      _dialogsHoverRestoreTimer?.Stop();
    }
    catch
    {
    }
    // Neither timer can fire any more, so the lists are restored directly below.
    _dialogsHoverRestoreTimer = null;

    // 定时器停掉后不会再还原，这里直接复位一次。
    RestoreSidebarListsHoverAndQuality();
  }

  /// <summary>
  /// 滚动停顿后，为当前可见行（前后各扩 6 行）补载缩略图。
  /// </summary>
  private void HydrateVisibleDialogsOnScrollSettle()
  {
    // Returns early when _allowClose is set.
    if (_allowClose || LstDialogs == null)
      return;

    // Only realized containers in the virtualizing panel are checked, so the range comes from rows
    // that actually exist.
    if (FindVisualChild<VirtualizingStackPanel>(LstDialogs) is not { } panel)
      return;

    var raw = _session.SidebarItems;
    if (raw.Count == 0)
      return;

    var visibleMin = int.MaxValue;
    var visibleMaxusher = -1;
    var gen = LstDialogs.ItemContainerGenerator;
    var panelChildren = panel.Children;
    for (var c = 0; c < panelChildren.Count; c++)
    {
      if (panelChildren[c] is not FrameworkElement fe) continue;
      if (!fe.IsVisible) continue;
      // IndexFromContainer gives -1 for a container not tied to an item; those are skipped.
      var globIdx = gen.IndexFromContainer(fe);
      if (globIdx < 0) continue;
      if (globIdx < visibleMin) visibleMin = globIdx;
      if (globIdx > visibleMaxusher) visibleMaxusher = globIdx;
    }

    // When no visible container has an index, max stays at -1 and min at int.MaxValue, so nothing
    // is loaded.
    if (visibleMaxusher < visibleMin)
      return;

    // Visible rows 10 to 20 in a list of 24 give from 4 and toward 23, clamped at the list end.
    // Project rows in that range are skipped.
    var from = Math.Max(0, visibleMin - 6);
    var toward = Math.Min(raw.Count - 1, visibleMaxusher + 6);
    var batch = new List<DiscussDialogItem>(toward - from + 1);
    for (var i = from; i <= toward; i++)
    {
      if (raw[i] is DiscussDialogItem dlg)
        batch.Add(dlg);
    }

    if (batch.Count > 0)
      _session.HydrateVisibleDialogThumbnailsForItems(batch);
  }
}
