/*
 * Handles the chat header "more" menu, the chat info panel and the AI catch-up overlay for the
 * selected dialog. Panel clicks are matched to their item through the sender's Tag or DataContext,
 * or the context menu's PlacementTarget, and async work goes through RunUiAsync with the handler's
 * name. Opening the catch-up modal records the target dialog and task context in shared fields.
 * The overlay's jump, remind, log-progress and copy callbacks read those fields back, and
 * CloseThreadCatchUpModal clears them. That is why each callback resolves its dialog before
 * closing the modal. The header menu's items are rebuilt from the current selection every time it
 * opens.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using EVTAREL.Discuss.Controls.Overlays;
using EVTAREL.Discuss.Data;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using EVTAREL.Discuss.Themes;

namespace EVTAREL.Discuss;

public partial class MainWindow
{
    internal void ChatInfoOpenDrawing_Click(object sender, RoutedEventArgs e)
    {
        // Marked handled before the sender check, so the click never bubbles to ancestor handlers,
        // even when the sender carries no drawing item.
        e.Handled = true;
        if (sender is not FrameworkElement { Tag: SharedDrawingItem item }) return;
        // The branches are tried in order, and the first match wins: a linked project drawing with
        // a message opens in the browser, a positive LinkedDrawingId opens through an
        // authenticated URL, and anything else falls back to the message's attachment.
        if (item.IsLinkedProjectDrawing && item.Message != null)
        {
            RunUiAsync(() => OpenLinkedDrawingInBrowserAsync(item.Message), nameof(ChatInfoOpenDrawing_Click));
            return;
        }
        // The `is > 0` pattern on the nullable id fails for null, so items without an id skip to
        // the attachment branch.
        if (item.LinkedDrawingId is > 0)
        {
            // The dialog is captured before the async work, so the URL is built for the chat that
            // was selected when the click happened, even if the selection changes while awaiting.
            var dlg = _session.SelectedDialog;
            var target = item.ResolveOpenTarget(_activeTaskContext, dlg);
            RunUiAsync(async () =>
            {
                var url = await _session.BuildAuthenticatedOpenDrawingUrlAsync(
                    target.DrawingId,
                    target.Wbs,
                    target.PinId,
                    target.Page);
                // When no authenticated URL comes back, the project's drawings page is used
                // instead, but only when a dialog was selected.
                if (string.IsNullOrWhiteSpace(url) && dlg != null)
                    url = _session.BuildProjectDrawingsUrl(dlg, _activeTaskContext?.ProjectId);
                OpenTrustedBrowserUrl(url);
            }, nameof(ChatInfoOpenDrawing_Click));
            return;
        }

        if (item.Message != null)
        {
            RunUiAsync(async () =>
            {
                // An attachment that is not downloaded yet goes through the primary action, which
                // is the same action the context menu's download item runs, and a downloaded one
                // is opened directly.
                if (!item.Message.IsAttachmentDownloaded)
                    await ExecuteAttachmentPrimaryActionAsync(item.Message);
                else
                    await OpenAttachmentMessageAsync(item.Message);
            }, nameof(ChatInfoOpenDrawing_Click));
        }
    }

    internal void ChatInfoMemberRow_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Clicks that start inside a button in the row are left to that button's own handler, so
        // Message or Call does not also open the chat through the row.
        if (IsClickInsideButton(e.OriginalSource))
            return;
        // The pattern excludes the current user's own row, and only a matching row marks the event
        // handled.
        if (sender is not FrameworkElement { DataContext: DiscussTeamMember { IsSelf: false } m }) return;
        e.Handled = true;
        OpenDirectChatWithMember(m);
    }

    internal void ChatInfoMemberMessage_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is not FrameworkElement { Tag: DiscussTeamMember m }) return;
        OpenDirectChatWithMember(m);
    }

    internal void ChatInfoMemberCall_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is not FrameworkElement { Tag: DiscussTeamMember member }) return;
        // Only the DM task id and the cached name from the resolved target are used for the call.
        var (callTid, dmTaskId, cachedName) = DiscussSession.ResolveDirectCallTarget(member);
        RunUiAsync(() => _session.Calls.StartOneToOneCallAsync(
            member.Username, "NON_PROJECT", dmTaskId, cachedName, "DM", false), nameof(ChatInfoMemberCall_Click));
    }

    private static DiscussMessageItem? ResolveMessageFromChatInfoContextMenu(object sender)
    {
        // The sender is either the ContextMenu itself, from its Opened event, or a MenuItem whose
        // direct Parent is the menu, from a Click. An item nested in a submenu has another
        // MenuItem as parent and resolves to null.
        var cm = sender as ContextMenu ?? (sender as MenuItem)?.Parent as ContextMenu;
        if (cm?.PlacementTarget is not FrameworkElement fe) return null;
        // An explicit Tag holding a message wins over the element's DataContext; otherwise each
        // shared-item row type yields the message it wraps.
        if (fe.Tag is DiscussMessageItem m) return m;
        if (fe.DataContext is SharedMediaGridItem media) return media.Message;
        if (fe.DataContext is SharedFileItem file) return file.Message;
        if (fe.DataContext is SharedVoiceItem voice) return voice.Message;
        if (fe.DataContext is SharedLinkItem link) return link.Message;
        return null;
    }

    internal void ChatInfoItemContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu cm) return;
        var msg = ResolveMessageFromChatInfoContextMenu(cm);
        if (msg == null) return;
        MenuItem? downloadItem = null;
        MenuItem? saveAsItem = null;
        MenuItem? showInFolderItem = null;
        // Only top-level items are scanned, matched by Name. Any item that is not found stays null
        // and is passed on as null.
        foreach (var obj in cm.Items)
        {
            if (obj is not MenuItem mi) continue;
            switch (mi.Name)
            {
                case "ChatInfoCtxDownloadAction":
                    downloadItem = mi;
                    break;
                case "ChatInfoCtxSaveAs":
                    saveAsItem = mi;
                    break;
                case "ChatInfoCtxShowInFolder":
                    showInFolderItem = mi;
                    break;
            }
        }

        ConfigureAttachmentContextMenuItems(msg, downloadItem, saveAsItem, showInFolderItem);
    }

    internal void ChatInfoCtxDownloadAction_Click(object sender, RoutedEventArgs e)
    {
        var msg = ResolveMessageFromChatInfoContextMenu(sender);
        if (msg != null)
            RunUiAsync(() => ExecuteAttachmentPrimaryActionAsync(msg), nameof(ChatInfoCtxDownloadAction_Click));
    }

    internal void ChatInfoCtxSaveAs_Click(object sender, RoutedEventArgs e)
    {
        var msg = ResolveMessageFromChatInfoContextMenu(sender);
        if (msg != null)
            RunUiAsync(() => SaveAttachmentAsAsync(msg), nameof(ChatInfoCtxSaveAs_Click));
    }

    internal void ChatInfoCtxShowInFolder_Click(object sender, RoutedEventArgs e)
    {
        var msg = ResolveMessageFromChatInfoContextMenu(sender);
        if (msg == null) return;
        ShowAttachmentInFolder(msg);
    }

    internal void ChatInfoCtxGoToMessage_Click(object sender, RoutedEventArgs e)
    {
        var msg = ResolveMessageFromChatInfoContextMenu(sender);
        if (msg != null)
            RunUiAsync(() => JumpToMessageAsync(msg), nameof(ChatInfoCtxGoToMessage_Click));
    }

    internal void BtnChatInfoLoadOlder_Click(object sender, RoutedEventArgs e)
    {
        RunUiAsync(async () =>
        {
            // The control is read once for the disabling step; the finally block reads the field
            // again because the await may change it.
            var ctrl = _chatInfoOverlayControl;
            if (ctrl != null)
            {
                ctrl.BtnChatInfoLoadOlder.IsEnabled = false;
                // Only IsEnabled is set back in the finally block; the label is changed here and
                // is not restored there.
                ctrl.BtnChatInfoLoadOlder.Content = "Loading earlier...";
            }
            try
            {
                var dlg = _session.SelectedDialog;
                // The server-side page path is used only when the thread has an id, the active tab
                // has a cache entry, that entry has loaded, and it reports more items. Every other
                // case, including a tab never fetched, falls back to the anchored older-page load.
                if (dlg != null && !string.IsNullOrWhiteSpace(dlg.ThreadId)
                    && _chatInfoServerTabs.TryGetValue(_activeChatInfoTab, out var serverCache)
                    && serverCache.Loaded && serverCache.HasMore)
                {
                    // loadMore: true makes the loader fetch the next page even though the cache
                    // entry is already marked loaded.
                    await EnsureChatInfoServerTabLoadedAsync(dlg.ThreadId, _activeChatInfoTab, loadMore: true);
                }
                else
                {
                    await LoadOlderPageWithAnchorAsync();
                }
            }
            finally
            {
                if (_chatInfoOverlayControl != null)
                    _chatInfoOverlayControl.BtnChatInfoLoadOlder.IsEnabled = true;
                // The button is re-enabled whether or not the load threw. The open panel is then
                // redrawn in full, while a closed one only has its load-older visibility updated.
                if (IsChatInfoOverlayOpen)
                    RefreshChatInfoOverlayContent();
                else
                    UpdateChatInfoLoadOlderVisibility();
            }
        }, nameof(BtnChatInfoLoadOlder_Click));
    }

    /// <summary>
    /// Searches depth-first and checks each child before descending into it. With children A (a
    /// Border holding a TextBox) and B (a TextBox), the TextBox inside A is returned and B is never
    /// reached. Returns null for a null root or when nothing matches.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject? root) where T : DependencyObject
    {
        if (root == null) return null;

        var childCount = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < childCount; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is T typed)
                return typed;

            var nested = FindVisualChild<T>(child);
            if (nested != null)
                return nested;
        }

        return null;
    }

    /// <summary>
    /// VisualTreeHelper.GetParent accepts only Visual or Visual3D. Content elements such as a Run
    /// or Hyperlink take the logical route instead, so a walk that starts from such an element can
    /// still climb to its host.
    /// </summary>
    private static DependencyObject? GetVisualOrLogicalParent(DependencyObject? current)
    {
        if (current == null)
            return null;

        if (current is System.Windows.Media.Visual || current is System.Windows.Media.Media3D.Visual3D)
            return System.Windows.Media.VisualTreeHelper.GetParent(current);

        if (current is FrameworkContentElement fce)
            return fce.Parent ?? System.Windows.LogicalTreeHelper.GetParent(fce);

        return System.Windows.LogicalTreeHelper.GetParent(current);
    }

    /// <summary>
    /// The start element itself is tested first, so an element of type T returns itself. The walk
    /// stops with null at the root.
    /// </summary>
    private static T? FindVisualAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current != null)
        {
            if (current is T typed)
                return typed;

            current = GetVisualOrLogicalParent(current);
        }

        return null;
    }

    private void BtnHeaderMore_Click(object sender, RoutedEventArgs e)
    {
        // With no selected dialog the menu is not opened at all.
        if (_session.SelectedDialog == null)
            return;
        if (TryFindResource("HeaderMoreContextMenu") is not ContextMenu menu)
            return;

        // The menu is a shared resource, so its placement is set on every open and it drops 6
        // units below the header button.
        menu.PlacementTarget = BtnHeaderMore;
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        menu.VerticalOffset = 6;
        menu.IsOpen = true;
    }

    internal void HeaderMoreContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu cm) return;
        var dialog = _session.SelectedDialog;
        var hasDialog = dialog != null;
        // The menu state is rebuilt from the current dialog each time it opens, so labels, icons
        // and enabled flags follow selection, mute and plan changes. Without a dialog the chat
        // actions are disabled, and the two progress items are collapsed.
        var isMuted = dialog != null && _session.IsThreadMuted(dialog.ThreadId);

        foreach (var obj in cm.Items)
        {
            if (obj is not MenuItem mi) continue;
            switch (mi.Name)
            {
                case "CtxHeaderMute":
                    mi.Header = isMuted ? "Unmute notifications" : "Mute notifications";
                    // Disabled while a mute change is still in progress, which blocks overlapping
                    // requests.
                    mi.IsEnabled = hasDialog && !_isChatInfoMuteBusy;
                    // The icon is restyled only when it has the exact Viewbox, Canvas, first-child
                    // Path shape; any other icon keeps its look. A muted thread shows the
                    // volume-up geometry in the accent colour, matching the unmute label.
                    if (mi.Icon is System.Windows.Controls.Viewbox tb
                        && tb.Child is System.Windows.Controls.Canvas cv
                        && cv.Children.Count > 0
                        && cv.Children[0] is System.Windows.Shapes.Path p)
                    {
                        if (TryFindResource(isMuted ? "GeoVolumeUp" : "GeoVolumeOff") is System.Windows.Media.Geometry muteIcon)
                            p.Data = muteIcon;
                        p.Stroke = ThemePalette.CreateBrush(isMuted ? "Evtarel.Accent.Blue" : "Evtarel.Text.Secondary");
                    }
                    break;
                case "CtxHeaderChatInfo":
                    mi.Header = dialog?.IsDirectMessage == true ? "View user info" : "View chat info";
                    mi.IsEnabled = hasDialog;
                    break;
                case "CtxHeaderSearch":
                    mi.IsEnabled = hasDialog;
                    break;
                case "CtxHeaderJumpToDate":
                    mi.IsEnabled = hasDialog;
                    break;
                case "CtxHeaderAiCatchUp":
                    mi.IsEnabled = hasDialog;
                    if (hasDialog)
                    {
                        // The same paid-access flag gates catch-up and translation. It changes
                        // only the label here, because OpenThreadCatchUpModal sends users without
                        // access to the upgrade modal.
                        var hasPro = _session.Auth.HasPaidChatTranslationAccess;
                        mi.Header = hasPro
                            ? "AI Catch-Up & Daily Brief  Ctrl+Shift+U"
                            : "AI Catch-Up & Daily Brief  [PRO]";
                    }
                    break;
                case "CtxHeaderAutoTranslate":
                    mi.IsEnabled = hasDialog;
                    if (hasDialog && dialog is not null)
                    {
                        var hasPro = _session.Auth.HasPaidChatTranslationAccess;
                        var prefTid = _session.IsThreadAutoTranslateEnabled(dialog.ThreadId);
                        // When the thread already auto-translates, the label offers "Show
                        // Original" whatever the plan, and the icon turns green.
                        mi.Header = prefTid ? "Show Original  [ON]"
                            : (hasPro ? "Auto-Translate Chat" : "Auto-Translate Chat  [PRO]");
                        if (mi.Icon is Viewbox tv
                            && tv.Child is Canvas tc
                            && tc.Children.Count > 0
                            && tc.Children[0] is System.Windows.Shapes.Path tp)
                        {
                            tp.Stroke = ThemePalette.CreateBrush(prefTid ? "Evtarel.Accent.Green" : "Evtarel.Accent.Blue");
                        }
                    }
                    break;
                case "CtxHeaderUpdateProgress":
                {
                    // Progress logging applies only to group project threads, so it is hidden, not
                    // just disabled, for direct messages and the saved-messages thread.
                    var visible = hasDialog && dialog is not null
                        && !dialog.IsDirectMessage
                        && !DiscussDialogItem.IsSavedMessagesThreadKey(dialog.ThreadId, dialog.TaskId);
                    mi.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                    mi.IsEnabled = visible;
                    break;
                }
                case "CtxHeaderPendingApprovals":
                {
                    // Same rule as the progress item, plus the current user must be allowed to
                    // approve field progress.
                    var visible = hasDialog && dialog is not null
                        && !dialog.IsDirectMessage
                        && !DiscussDialogItem.IsSavedMessagesThreadKey(dialog.ThreadId, dialog.TaskId)
                        && _session.CanCurrentUserApproveFieldProgress;
                    mi.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                    mi.IsEnabled = visible;
                    break;
                }
                case "CtxHeaderClearHistory":
                    mi.IsEnabled = hasDialog;
                    break;
                case "CtxHeaderDeleteChat":
                    mi.IsEnabled = hasDialog;
                    break;
            }
        }

    }

    internal void HeaderCtxMute_Click(object sender, RoutedEventArgs e)
    {
        if (_session.SelectedDialog is var d && d != null)
        {
            // Falls back to the window as the anchor when the header button is not available.
            var anchor = BtnHeaderMore ?? (FrameworkElement)this;
            OpenTimedMuteMenu(anchor, d);
        }
    }

    internal void HeaderCtxUpdateProgress_Click(object sender, RoutedEventArgs e)
        => OpenProjectUpdateProgressInBrowser(_session.SelectedDialog, "this-week");

    internal void HeaderCtxPendingApprovals_Click(object sender, RoutedEventArgs e)
        => OpenProjectUpdateProgressInBrowser(_session.SelectedDialog, "this-week", openApprovals: true);

    internal void HeaderCtxChatInfo_Click(object sender, RoutedEventArgs e)
    {
        if (_session.SelectedDialog != null)
            OpenChatInfoOverlay();
    }

    internal void HeaderCtxSearch_Click(object sender, RoutedEventArgs e)
        => OpenThreadSearchPanel();

    internal void HeaderCtxJumpToDate_Click(object sender, RoutedEventArgs e)
        => OpenTelegramCalendarPopup(LstMessages);

    internal void HeaderCtxAiCatchUp_Click(object sender, RoutedEventArgs e)
        => OpenThreadCatchUpModal();

    private void OpenThreadCatchUpModal()
    {
        var dlg = _session.SelectedDialog;
        // A dialog without a thread id cannot be summarised, so nothing opens.
        if (dlg == null || string.IsNullOrWhiteSpace(dlg.ThreadId))
            return;
        if (!_session.Auth.HasPaidChatTranslationAccess)
        {
            OpenTranslateUpgradeModal(_session.Auth.PlanTier);
            return;
        }

        var overlay = EnsureThreadCatchUpOverlay();
        // The dialog and task context are stored so later remind, jump and log actions work on the
        // thread the brief was opened for, even if the user selects another chat meanwhile.
        _catchUpTargetDialog = dlg;
        _catchUpTargetTaskContext = _activeTaskContext;
        // Summary tasks count as having no task context.
        var hasTaskContext = _activeTaskContext != null && !_activeTaskContext.IsSummary;
        var projectChat = DiscussSession.IsProjectChatScope(dlg.EffectiveIsDirectMessage, dlg.ProjectFile);
        // Daily brief PDF export is offered only for chats that IsProjectChatScope classes as
        // project chats.
        overlay.CanExportDailyBriefPdf = projectChat;
        overlay.ThreadCatchUpOverlay.Visibility = Visibility.Visible;
        // Both the inner overlay and its host must be visible before the open animation starts.
        HostThreadCatchUpOverlay.Visibility = Visibility.Visible;
        EVTAREL.Discuss.Services.DiscussMotionHelper.AnimateModalOpen(overlay.ThreadCatchUpCard, overlay.ThreadCatchUpOverlay, 8);
        var prefs = DiscussAuthService.LoadChatTranslationPreferences();
        // The target language is prefilled only when the thread auto-translates; otherwise an
        // empty string is passed.
        var defaultTarget = _session.IsThreadAutoTranslateEnabled(dlg.ThreadId) ? prefs.TargetLang : string.Empty;
        overlay.OpenForThread(dlg.ThreadId, dlg.DisplayTitle, defaultTarget, hasTaskContext);
    }

    private DiscussDialogItem? ResolveCatchUpTargetDialog(string? threadId = null)
    {
        // The thread id is taken from the argument if given, then the overlay's active thread,
        // then the stored target dialog. Example: the brief was opened for thread T1 and the user
        // then selected T2; with no argument T1 is used, and the stored dialog is returned.
        var targetTid = string.IsNullOrWhiteSpace(threadId)
            ? (_threadCatchUpOverlayControl?.ActiveThreadId ?? _catchUpTargetDialog?.ThreadId ?? string.Empty).Trim()
            : threadId.Trim();
        if (!string.IsNullOrWhiteSpace(targetTid))
        {
            if (_catchUpTargetDialog != null
                && string.Equals(_catchUpTargetDialog.ThreadId, targetTid, StringComparison.OrdinalIgnoreCase))
                return _catchUpTargetDialog;

            var selected = _session.SelectedDialog;
            if (selected != null
                && string.Equals(selected.ThreadId, targetTid, StringComparison.OrdinalIgnoreCase))
                return selected;

            // Comparison ignores case, and the search covers only the filtered list, so a thread
            // filtered out of the list resolves to null.
            return _session.FilteredDialogs.FirstOrDefault(x =>
                string.Equals(x.ThreadId, targetTid, StringComparison.OrdinalIgnoreCase));
        }

        // Without any thread id, the stored target dialog is returned, or failing that the
        // selected dialog.
        return _catchUpTargetDialog ?? _session.SelectedDialog;
    }

    private void CloseThreadCatchUpModal()
    {
        try
        {
            // Cancel and dispose each have their own try, so a failure in Cancel still lets
            // Dispose run and the field be cleared.
            _catchUpPdfExportCts?.Cancel();
        }
        catch
        {
            // ignore
        }

        try
        {
            _catchUpPdfExportCts?.Dispose();
        }
        catch
        {
            // ignore
        }

        _catchUpPdfExportCts = null;
        _isExportingCatchUpPdf = false;
        // The target dialog and task context are cleared here, so callbacks must resolve them
        // before calling this method.
        _catchUpTargetDialog = null;
        _catchUpTargetTaskContext = null;
        _threadCatchUpOverlayControl?.SetBriefPdfExportBusy(false);
        _threadCatchUpOverlayControl?.CancelPendingRequest();
        // Motion state is reset and the overlay collapsed only when it is not already collapsed;
        // the host is collapsed in every case.
        if (_threadCatchUpOverlayControl is { ThreadCatchUpOverlay: { Visibility: not Visibility.Collapsed } catchUpOverlay } ctrl)
        {
            EVTAREL.Discuss.Services.DiscussMotionHelper.ResetMotionState(ctrl.ThreadCatchUpCard, ctrl.ThreadCatchUpOverlay);
            ctrl.ThreadCatchUpOverlay.Visibility = Visibility.Collapsed;
        }
        if (HostThreadCatchUpOverlay != null)
            HostThreadCatchUpOverlay.Visibility = Visibility.Collapsed;
    }

    private Task<DiscussCatchUpResponse> ThreadCatchUpOverlay_RequestAsync(
        DiscussCatchUpRequest req,
        CancellationToken ct)
    {
        return _session.RequestThreadCatchUpAsync(req, ct);
    }

    private void ThreadCatchUpOverlay_JumpToMessageIdRequested(long messageId)
    {
        // The thread id is read before closing, because closing clears the stored target dialog.
        // Ids of zero or below close the modal without jumping.
        var tid = ResolveCatchUpTargetDialog()?.ThreadId ?? _session.SelectedDialog?.ThreadId;
        CloseThreadCatchUpModal();
        if (messageId > 0)
            RunUiAsync(() => JumpToMessageByIdAsync(messageId, tid), nameof(ThreadCatchUpOverlay_JumpToMessageIdRequested));
    }

    private void ThreadCatchUpOverlay_RemindFromItemRequested(DiscussCatchUpItem item, string kind)
    {
        var dlg = ResolveCatchUpTargetDialog();
        // The stored task context is used only when it belongs to the same thread as the resolved
        // dialog; otherwise the active task context is used.
        var taskCtx = dlg != null && string.Equals(_catchUpTargetTaskContext?.ThreadId, dlg.ThreadId, StringComparison.OrdinalIgnoreCase)
            ? _catchUpTargetTaskContext
            : _activeTaskContext;
        if (item == null || dlg == null)
            return;

        CloseThreadCatchUpModal();

        var msgId = item.MessageId ?? 0L;
        // ActiveMessages holds the selected chat's messages, so the sender is looked up there only
        // when that chat is the target thread and the item has a positive id.
        var activeMsg = msgId > 0
            && string.Equals(_session.SelectedDialog?.ThreadId, dlg.ThreadId, StringComparison.OrdinalIgnoreCase)
            ? _session.ActiveMessages.FirstOrDefault(m => m.Id == msgId)
            : null;

        // Every reminder made from a brief item starts with the two-hour preset, counted from now;
        // the drawer receives the due time as well.
        var due = FieldProgressHelpers.ComputeReminderPresetDueUtc(ReminderPreset.In2Hours, DateTimeOffset.Now);
        var preview = (item.Text ?? string.Empty).Trim();
        // Long text is cut to 240 characters plus an ellipsis. A 300-character item becomes 243
        // characters.
        if (preview.Length > 240)
            preview = preview[..240] + "...";

        // Each field takes the dialog's value first, then the task context's, then an empty
        // string. The "N" format gives a 32-digit id without hyphens, and the reminder starts
        // pending, never notified.
        var draft = new DiscussMessageReminder
        {
            Id = Guid.NewGuid().ToString("N"),
            ThreadId = string.IsNullOrWhiteSpace(dlg.ThreadId) ? taskCtx?.ThreadId ?? string.Empty : dlg.ThreadId,
            MessageId = msgId,
            ProjectFile = dlg.ProjectFile ?? taskCtx?.ProjectFile ?? string.Empty,
            TaskId = dlg.TaskId ?? taskCtx?.TaskId ?? string.Empty,
            Wbs = dlg.Wbs ?? taskCtx?.Wbs ?? string.Empty,
            ThreadTitle = dlg.DisplayTitle ?? "Discussion",
            SenderName = activeMsg?.Sender ?? item.Owner ?? string.Empty,
            PreviewText = preview,
            Note = ThreadCatchUpOverlayControl.BuildCatchUpReminderNote(item, kind),
            DueUtcMs = due.ToUnixTimeMilliseconds(),
            Status = "pending",
            CreatedUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            NotifiedUtcMs = 0L
        };

        OpenRemindersDrawer(draft, due);
    }

    private void ThreadCatchUpOverlay_LogProgressFromItemRequested(DiscussCatchUpItem? item)
    {
        // A null item returns before the modal closes, so the brief stays open.
        if (item == null)
            return;

        var dlg = ResolveCatchUpTargetDialog();
        var taskCtx = dlg != null && string.Equals(_catchUpTargetTaskContext?.ThreadId, dlg.ThreadId, StringComparison.OrdinalIgnoreCase)
            ? _catchUpTargetTaskContext
            : _activeTaskContext;
        // The modal is closed before the task checks, so either toast appears after the brief is
        // gone.
        CloseThreadCatchUpModal();

        if (taskCtx == null)
        {
            ShowChatToast("Open a task discussion thread to log field progress.", true);
            return;
        }

        // Progress is logged only against leaf tasks, so a summary task gets a toast instead of
        // the form.
        if (taskCtx.IsSummary)
        {
            ShowChatToast("Summary tasks roll up from leaf tasks in MS Project.", true);
            return;
        }
        var msgId = item.MessageId ?? 0L;
        var activeMsg = msgId > 0
            && dlg != null
            && string.Equals(_session.SelectedDialog?.ThreadId, dlg.ThreadId, StringComparison.OrdinalIgnoreCase)
            ? _session.ActiveMessages.FirstOrDefault(m => m.Id == msgId)
            : null;

        // The prefill is built from the brief item and, when it was found, the live message; the
        // third value is passed on as text to append to the note.
        var (prefillPercent, prefillNote, noteAppend) =
            ThreadCatchUpOverlayControl.BuildCatchUpProgressPrefill(item, activeMsg);
        OpenFieldProgressModal(taskCtx, prefillPercent, string.IsNullOrWhiteSpace(noteAppend) ? prefillNote : (prefillNote + "\n" + noteAppend).Trim(), null);
    }

    private static bool TrySetClipboardTextSafely(string? text)
    {
        // Null or empty text is rejected without touching the clipboard.
        if (string.IsNullOrEmpty(text))
            return false;

        try
        {
            // Any exception from the clipboard becomes a false result instead of reaching the
            // caller.
            System.Windows.Clipboard.SetText(text);
            return true;
        }
        catch
        {
            // Clipboard can be temporarily unavailable (remote desktop, elevated/UAC desktop, locked by another process).
            return false;
        }
    }

    private void ThreadCatchUpOverlay_CopyBriefRequested(string markdown)
    {
        if (string.IsNullOrWhiteSpace(markdown))
            return;

        // A toast appears only when the copy worked; a failed copy shows no message.
        if (TrySetClipboardTextSafely(markdown))
        {
            ShowChatToast("Daily brief copied to clipboard", false);
        }
    }
}
