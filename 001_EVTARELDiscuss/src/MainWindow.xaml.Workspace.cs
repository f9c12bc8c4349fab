/*
 * Runs the reply-thread drawer for a message. Opening first fills the drawer with the reply chain
 * found among the session's loaded messages. It then awaits the server's replies and shows them
 * only if the load is still current: same token, session generation, root message and selected
 * thread. A stale result closes the drawer or is dropped, and a failed load falls back to the
 * local chain. Sent replies and newly added active messages are pushed to the drawer, and closing
 * cancels the pending load and hides the host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss;

public partial class MainWindow
{
  private async Task OpenSubThreadDrawerAsync(DiscussMessageItem rootMsg)
  {
    if (rootMsg == null || rootMsg.IsDeleted || rootMsg.IsCallMessage)
      return;

    // Close other overlays first
    if (IsDownloadSettingsOverlayOpen) CloseDownloadSettingsModal();
    if (IsChatInfoOverlayOpen) CloseChatInfoOverlay();
    if (IsTodayTasksDrawerOpen) CloseTodayTasksDrawer();
    if (IsWeeklyProgressDrawerOpen) CloseWeeklyProgressDrawer();
    if (IsRemindersDrawerOpen) CloseRemindersDrawer();

    // The previous load is cancelled and disposed before the new source takes its place; the
    // stored root is what later checks compare against.
    _subThreadLoadCts?.Cancel();
    _subThreadLoadCts?.Dispose();
    var cts = new CancellationTokenSource();
    _subThreadLoadCts = cts;
    _activeSubThreadRoot = rootMsg;

    // Build initial fallback (filter from currently loaded ActiveMessages)
    var localInitial = new List<DiscussMessageItem>();
    // One pass over ActiveMessages builds the chain: a message joins if it replies to the root or
    // to a message already added. With root 1, message 2 replying to 1 and message 3 replying to 2
    // both join, but a reply to 9 does not. Only parents seen earlier in the pass count.
    if (rootMsg.Id > 0)
    {
      var visibleChainIds = new HashSet<long> { rootMsg.Id };
      foreach (var x in _session.ActiveMessages)
      {
        if (x == null || x.IsDeleted || x.Id == rootMsg.Id) continue;
        long parentId = x.ReplyToId ?? 0L;
        if (parentId == rootMsg.Id || (parentId > 0 && visibleChainIds.Contains(parentId)))
        {
          if (x.Id > 0) visibleChainIds.Add(x.Id);
          localInitial.Add(x);
        }
      }
    }

    var drawer = EnsureSubThreadDrawer();
    drawer.OpenThreadLoading(rootMsg, localInitial);
    drawer.FocusInput();

    var startGen = _session.SessionGeneration;
    // A root without a ThreadId uses the selected dialog's thread, or empty when none is selected.
    var startThreadId = string.IsNullOrWhiteSpace(rootMsg.ThreadId) ? (_session.SelectedDialog?.ThreadId ?? string.Empty) : rootMsg.ThreadId;

    try
    {
      var result = await _session.GetSubThreadRepliesAsync(startThreadId, rootMsg, cts.Token);
      if (cts.IsCancellationRequested || startGen != _session.SessionGeneration || !ReferenceEquals(_activeSubThreadRoot, rootMsg))
      {
        // If another load was started meanwhile, that newer load owns the drawer and it stays open.
        if (ReferenceEquals(_subThreadLoadCts, cts)) CloseSubThreadDrawer();
        return;
      }

      // The user moved to another conversation while loading, so the drawer closes rather than
      // showing these replies there.
      if (!string.Equals(_session.SelectedDialog?.ThreadId, startThreadId, StringComparison.OrdinalIgnoreCase))
      {
        CloseSubThreadDrawer();
        return;
      }

      drawer.SetReplies(result.Replies);
    }
    catch (OperationCanceledException)
    {
    }
    catch
    {
      // For other failures, if the load is still current, the locally built chain is shown in
      // place of server replies.
      if (!cts.IsCancellationRequested && startGen == _session.SessionGeneration && ReferenceEquals(_activeSubThreadRoot, rootMsg))
      {
        if (string.Equals(_session.SelectedDialog?.ThreadId, startThreadId, StringComparison.OrdinalIgnoreCase))
        {
          if (_subThreadDrawerControl is not null)
            _subThreadDrawerControl.SetReplies(localInitial);
        }
      }
    }
  }

  internal void CloseSubThreadDrawer()
  {
    // Nulling the source and the root makes any in-flight load see itself as stale.
    _subThreadLoadCts?.Cancel();
    _subThreadLoadCts?.Dispose();
    _subThreadLoadCts = null;
    _activeSubThreadRoot = null;

    _subThreadDrawerControl?.CloseDrawer();
    if (HostSubThreadDrawer is not null)
      HostSubThreadDrawer.Visibility = Visibility.Collapsed;
  }

  internal void BtnOpenSubThread_Click(object sender, RoutedEventArgs e)
  {
    e.Handled = true; // Prevent bubbling up to parent border click handling
    if (sender is Button btn && btn.Tag is DiscussMessageItem msg)
    {
      _ = RunUiAsync(() => OpenSubThreadDrawerAsync(msg), nameof(BtnOpenSubThread_Click));
    }
  }

  private void MsgCtxViewThread_Click(object sender, RoutedEventArgs e)
  {
    if (ResolveMessageFromContextMenuItem(sender) is { } msg && !msg.IsDeleted && !msg.IsCallMessage)
    {
      _ = RunUiAsync(() => OpenSubThreadDrawerAsync(msg), nameof(MsgCtxViewThread_Click));
    }
  }

  private void SubThreadDrawer_JumpToMessageRequested(DiscussMessageItem target)
  {
    // Close drawer and scroll to target message
    CloseSubThreadDrawer();
    _ = RunUiAsync(() => JumpToMessageAsync(target), nameof(SubThreadDrawer_JumpToMessageRequested));
  }

  private async Task SubThreadDrawer_SendReplyRequested(DiscussMessageItem rootMessage, string text)
  {
    // A reply to a root outside the selected conversation is not sent; the drawer closes instead.
    var rootThreadId = string.IsNullOrWhiteSpace(rootMessage?.ThreadId) ? (_session.SelectedDialog?.ThreadId ?? string.Empty) : rootMessage.ThreadId;
    if (rootMessage == null || !string.Equals(rootThreadId, _session.SelectedDialog?.ThreadId, StringComparison.OrdinalIgnoreCase))
    {
        CloseSubThreadDrawer();
        return;
    }

    var startGen = _session.SessionGeneration;

    await _session.SendSubThreadReplyAsync(rootMessage, text);

    // A session change during the send leaves the drawer untouched.
    if (startGen != _session.SessionGeneration) return;

    if (_subThreadDrawerControl is not null && IsSubThreadDrawerOpen && ReferenceEquals(_activeSubThreadRoot, rootMessage))
    {
        if (!string.Equals(rootThreadId, _session.SelectedDialog?.ThreadId, StringComparison.OrdinalIgnoreCase))
        {
          return;
        }

        // The newest undeleted active message that replies directly to the root is offered to the
        // drawer, which decides whether it matches.
        var newRep = _session.ActiveMessages.LastOrDefault(m => m != null && !m.IsDeleted && m.ReplyToId == rootMessage.Id);
        if (newRep != null)
        {
          _subThreadDrawerControl.AppendLiveReplyIfMatching(newRep);
        }
    }
  }

  private void HandleActiveMessagesChangedForSubThreadDrawer(IEnumerable<DiscussMessageItem>? addedItems)
  {
    // Added messages are forwarded only while the drawer is open; the drawer filters them.
    if (!IsSubThreadDrawerOpen || _subThreadDrawerControl is null || addedItems is null)
      return;

    foreach (var msg in addedItems)
    {
      if (msg != null)
        _subThreadDrawerControl.AppendLiveReplyIfMatching(msg);
    }
  }
}
