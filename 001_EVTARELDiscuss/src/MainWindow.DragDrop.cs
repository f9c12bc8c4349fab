/*
 * Handles drag-and-drop over the main workspace and the chat sidebar. The payload of a drag is
 * inspected once per data object and cached in three fields until ClearActiveDragCache runs, which
 * every drop path calls. Hovering over a sidebar chat starts a 320 ms timer that switches to that
 * chat, as long as the native cursor is still over the list. Dropping on a sidebar row selects
 * that chat, then stages an in-memory bitmap or opens the send-files modal. The overlay predicates
 * block all of this while any modal or drawer is open, except for the composer variant that
 * tolerates the inspector drawer and its siblings.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EVTAREL.Discuss.Controls;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using MessageBox = System.Windows.MessageBox;

namespace EVTAREL.Discuss;

public partial class MainWindow
{
    /// <summary>
    /// Resets the data object, the dialog flag and the cached state together, so the next drag is
    /// evaluated from scratch.
    /// </summary>
    private void ClearActiveDragCache()
    {
        _activeDragDataObject = null;
        _cachedDragHasDialog = false;
        _cachedDragPayloadState = null;
    }

    private void CancelDragDialogHoverTimer()
    {
        // Clears the hovered dialog as well as the timer, so a pending tick finds nothing to
        // switch to.
        _hoveredDragDialog = null;
        if (_dragDialogHoverTimer != null)
        {
            _dragDialogHoverTimer.Stop();
            _dragDialogHoverTimer = null;
        }
    }

    private void ScheduleDragDialogSwitch(DiscussDialogItem targetDialog)
    {
        // DragOver fires many times; repeated events over the same row while its timer runs are
        // ignored, so the 320 ms delay is not restarted on each event.
        if (ReferenceEquals(_hoveredDragDialog, targetDialog) && (_dragDialogHoverTimer?.IsEnabled ?? false))
        {
            return;
        }

        CancelDragDialogHoverTimer();
        _hoveredDragDialog = targetDialog;

        // Hovering over the chat that is already selected records it but starts no timer.
        if (ReferenceEquals(targetDialog, _session.SelectedDialog))
        {
            return;
        }

        _dragDialogHoverTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(320)
        };

        _dragDialogHoverTimer.Tick += async (_, _) =>
        {
            try
            {
                // Reads the pending dialog before CancelDragDialogHoverTimer sets the field to
                // null.
                var pending = _hoveredDragDialog;
                CancelDragDialogHoverTimer();
                if (pending != null
                    && !ReferenceEquals(pending, _session.SelectedDialog)
                    && IsScreenCursorInsideElement(LstDialogs))
                {
                    await SelectDialogForDropAsync(pending);
                }
            }
            catch (Exception ex)
            {
                // The async tick handler returns void, so exceptions are caught and traced here
                // instead of reaching the dispatcher.
                DiscussDiagnosticLogger.TraceSwallowed("MainWindow.SendFiles", "DragDialogHoverTimer_Tick", ex);
            }
        };
        _dragDialogHoverTimer.Start();
    }

    private async Task SelectDialogForDropAsync(DiscussDialogItem dlg)
    {
        // Resets the scroll tracking for the target thread before selecting it, so the
        // pinned-to-bottom state starts fresh for that chat.
        _scrollTracker.ResetForThread(dlg.ThreadId);
        UpdateFloatingScrollButtonUi();
        await _session.SelectDialogAsync(dlg);
        SyncDialogListSelection();
        UpdateHeaderFromSession();
        // Scrolls to the bottom only when still pinned and no unread divider is shown.
        if (_scrollTracker.IsPinnedToBottom && !_session.HasActiveUnreadDivider)
        {
            ScrollMessagesToBottom();
        }
    }

    /// <summary>
    /// Returns null when the list is hidden, when the point is not over a row, or when the row's
    /// DataContext is not a dialog.
    /// </summary>
    private DiscussDialogItem HitTestSidebarDialog(System.Windows.Point listPoint)
    {
        if (!LstDialogs.IsVisible)
        {
            return null;
        }

        var obj = LstDialogs.InputHitTest(listPoint) as DependencyObject;
        var item = FindVisualAncestor<ListBoxItem>(obj);
        return item?.DataContext as DiscussDialogItem;
    }

    internal bool HasNoBlockingOverlayForTests() => HasNoBlockingOverlay();

    /// <summary>
    /// True only when every listed overlay and drawer is closed; a new overlay must be added here
    /// and to HasNoComposerBlockingOverlay.
    /// </summary>
    private bool HasNoBlockingOverlay()
    {
        return !IsLoginOverlayOpen
               && !IsAppLockOverlayOpen
               && !IsCommandPaletteOverlayOpen
               && !IsKeyboardShortcutsOverlayOpen
               && !IsPhotoMarkupOverlayOpen
               && !IsThreadCatchUpOverlayOpen
               && !IsWeeklyProgressSCurveOverlayOpen
               && !IsFieldProgressOverlayOpen
               && !IsCreateTodoOverlayOpen
               && !IsRfiPollOverlayOpen
               && !IsCreateTopicOverlayOpen
               && !IsForwardMessageOverlayOpen
               && !IsLinkToDrawingOverlayOpen
               && !IsPinPhotoToDrawingOverlayOpen
               && !IsRevokeDrawingOverlayOpen
               && !IsWhoReactedOverlayOpen
               && !IsVideoRecorderOverlayOpen
               && !IsTodoWorkspaceOverlayOpen
               && !IsSendFilesOverlayOpen
               && !IsPinLimitOverlayOpen
               && !IsRiskyFileOpenOverlayOpen
               && !IsPinnedMessagesOverlayOpen
               && !IsDeleteMessageOverlayOpen
               && !IsDeleteChatOverlayOpen
               && !IsClearHistoryOverlayOpen
               && !IsSignOutOverlayOpen
               && !IsGenericConfirmOverlayOpen
               && !IsDeleteTodoOverlayOpen
               && !IsProgressRevisionOverlayOpen
               && !IsUpdateBlockedByMsProjectOverlayOpen
               && !IsCallModalOverlayOpen
               && !IsDownloadSettingsOverlayOpen
               && !IsTranslateUpgradeOverlayOpen
               && !IsTelegramSessionOverlayOpen
               && !IsGroupCallPickerOverlayOpen
               && !IsChecklistOverlayOpen
               && !IsRightInspectorDrawerOpen
               && !IsChatInfoOverlayOpen
               && !IsTodayTasksDrawerOpen
               && !IsWeeklyProgressDrawerOpen
               && !IsSubThreadDrawerOpen
               && !IsRemindersDrawerOpen
               && !IsTaskPickerOverlayOpen;
    }

    internal bool HasNoComposerBlockingOverlayForTests() => HasNoComposerBlockingOverlay();

    /// <summary>
    /// Same as <see cref="HasNoBlockingOverlay"/> but, while the inspector drawer is open, does not
    /// count it, the chat-info overlay or the today/weekly drawers as blocking — composer must remain
    /// usable while they are open.
    /// </summary>
    private bool HasNoComposerBlockingOverlay()
    {
        if (HasNoBlockingOverlay())
        {
            return true;
        }

        // With nothing open the first check already returned true; from here on the composer stays
        // usable only when the inspector drawer is open. Example: the inspector and today tasks
        // drawer both open makes HasNoBlockingOverlay false, but TodayTasks is not listed below,
        // so this returns true. The today tasks drawer open alone returns false here.
        if (!IsRightInspectorDrawerOpen)
        {
            return false;
        }

        return !IsLoginOverlayOpen
               && !IsAppLockOverlayOpen
               && !IsCommandPaletteOverlayOpen
               && !IsKeyboardShortcutsOverlayOpen
               && !IsPhotoMarkupOverlayOpen
               && !IsThreadCatchUpOverlayOpen
               && !IsWeeklyProgressSCurveOverlayOpen
               && !IsFieldProgressOverlayOpen
               && !IsCreateTodoOverlayOpen
               && !IsRfiPollOverlayOpen
               && !IsCreateTopicOverlayOpen
               && !IsForwardMessageOverlayOpen
               && !IsLinkToDrawingOverlayOpen
               && !IsPinPhotoToDrawingOverlayOpen
               && !IsRevokeDrawingOverlayOpen
               && !IsWhoReactedOverlayOpen
               && !IsVideoRecorderOverlayOpen
               && !IsTodoWorkspaceOverlayOpen
               && !IsSendFilesOverlayOpen
               && !IsPinLimitOverlayOpen
               && !IsRiskyFileOpenOverlayOpen
               && !IsPinnedMessagesOverlayOpen
               && !IsDeleteMessageOverlayOpen
               && !IsDeleteChatOverlayOpen
               && !IsClearHistoryOverlayOpen
               && !IsSignOutOverlayOpen
               && !IsGenericConfirmOverlayOpen
               && !IsDeleteTodoOverlayOpen
               && !IsProgressRevisionOverlayOpen
               && !IsUpdateBlockedByMsProjectOverlayOpen
               && !IsCallModalOverlayOpen
               && !IsDownloadSettingsOverlayOpen
               && !IsTranslateUpgradeOverlayOpen
               && !IsTelegramSessionOverlayOpen
               && !IsGroupCallPickerOverlayOpen
               && !IsChecklistOverlayOpen
               && !IsSubThreadDrawerOpen
               && !IsRemindersDrawerOpen
               && !IsTaskPickerOverlayOpen;
    }

    private bool IsChatDragTargetReady()
    {
        // Requires a selected chat and no blocking overlay at all.
        return _session.SelectedDialog != null && HasNoBlockingOverlay();
    }

    /// <summary>
    /// Inspects the dragged data and caches the result per data object. When
    /// <paramref name="hasActiveDialogOverride"/> is supplied it replaces the check for a selected dialog.
    /// </summary>
    private DiscussDragPayloadState EvaluateDragPayloadState(System.Windows.IDataObject data, bool? hasActiveDialogOverride = null)
    {
        // The sidebar handlers pass true, because a drop there picks its own chat even when none
        // is selected yet.
        var hasActiveDialog = hasActiveDialogOverride ?? _session.SelectedDialog != null;
        if (data == null || !hasActiveDialog)
        {
            return DiscussDragPayloadState.Empty;
        }

        // A cache hit needs the same data object instance and the same dialog flag; a different
        // flag recomputes the state.
        if (ReferenceEquals(data, _activeDragDataObject)
            && _cachedDragHasDialog == hasActiveDialog
            && _cachedDragPayloadState != null)
        {
            return _cachedDragPayloadState;
        }

        var state = ComputeDragPayloadStateUncached(data, hasActiveDialog);
        _activeDragDataObject = data;
        _cachedDragHasDialog = hasActiveDialog;
        _cachedDragPayloadState = state;
        return state;
    }

    private static DiscussDragPayloadState ComputeDragPayloadStateUncached(System.Windows.IDataObject data, bool hasActiveDialog)
    {
        try
        {
            // Precedence: file lists first, then bitmap formats, then Unicode text, then ANSI
            // text. A data access that throws is swallowed and yields Empty.
            if (data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                return DiscussDragDropHelper.InspectDroppedFiles(data.GetData(System.Windows.DataFormats.FileDrop) as string[], hasActiveDialog);
            }

            if (data.GetDataPresent("PNG") || data.GetDataPresent(System.Windows.DataFormats.Bitmap) || data.GetDataPresent("DeviceIndependentBitmap"))
            {
                return DiscussDragDropHelper.InspectBitmapDrop(hasActiveDialog);
            }

            if (data.GetDataPresent(System.Windows.DataFormats.UnicodeText))
            {
                return DiscussDragDropHelper.InspectPlainTextDrop(data.GetData(System.Windows.DataFormats.UnicodeText) as string, hasActiveDialog);
            }

            if (data.GetDataPresent(System.Windows.DataFormats.Text))
            {
                return DiscussDragDropHelper.InspectPlainTextDrop(data.GetData(System.Windows.DataFormats.Text) as string, hasActiveDialog);
            }
        }
        catch
        {
        }

        return DiscussDragPayloadState.Empty;
    }

    private DiscussDropTargetZone ResolveDropZoneFromRightPanePoint(DiscussDragPayloadState state, System.Windows.Point rightPanePoint)
    {
        // Top of the message list in right-pane coordinates; it stays 0 when the list is hidden or
        // has no height, or when the transform throws.
        var listOriginY = 0.0;
        try
        {
            if (LstMessages.IsVisible && LstMessages.ActualHeight > 0)
            {
                listOriginY = LstMessages.TransformToAncestor(RightChatPane).Transform(new System.Windows.Point(0, 0)).Y;
            }
        }
        catch
        {
        }

        // Height is floored at 1 so it stays positive. Example: pane 800 high and list at 120 give
        // height 680, and a pointer at y 460 gives relY 340, halfway down the list.
        var listHeight = Math.Max(1.0, RightChatPane.ActualHeight - listOriginY);
        var relY = rightPanePoint.Y - listOriginY;
        return DiscussDragDropHelper.ResolveHoveredDropZone(state.ShowDualDropZones, relY, listHeight);
    }

    private static bool IsPointInsideElement(System.Windows.FrameworkElement element, DragEventArgs e)
    {
        try
        {
            var p = e.GetPosition(element);
            // Bounds are inclusive on all four edges; a failed position lookup counts as outside.
            return p.X >= 0 && p.Y >= 0 && p.X <= element.ActualWidth && p.Y <= element.ActualHeight;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Uses the real mouse position from Windows and maps it to the element's local coordinate
    /// space so the geometric test stays correct even when <c>e.GetPosition</c> is unreliable
    /// during a drag. If the element is hidden or the cursor probe fails, the test returns false.
    /// </summary>
    private static bool IsScreenCursorInsideElement(System.Windows.FrameworkElement element)
    {
        try
        {
            if (!element.IsVisible || element.ActualWidth <= 0 || element.ActualHeight <= 0)
            {
                return false;
            }

            // PointFromScreen throws for an element that is not connected to a PresentationSource,
            // so that case returns false first.
            var source = System.Windows.PresentationSource.FromVisual(element);
            if (source == null)
            {
                return false;
            }

            if (!GetNativeCursorPos(out var nativePoint))
            {
                return false;
            }

            // The native cursor position is in screen device pixels, which is what PointFromScreen
            // expects.
            var screenDevice = new System.Windows.Point(nativePoint.X, nativePoint.Y);
            var local = element.PointFromScreen(screenDevice);
            return local.X >= 0 && local.Y >= 0 && local.X <= element.ActualWidth && local.Y <= element.ActualHeight;
        }
        catch
        {
            return false;
        }
    }

    private void MainWorkspaceGrid_PreviewDragOver(object sender, DragEventArgs e)
    {
        // While the cursor is over the right chat pane the overlay is left to that pane's
        // handlers; elsewhere in the workspace it is hidden, but the stored translate hint is
        // kept.
        if (IsScreenCursorInsideElement(RightChatPane))
        {
            return;
        }

        HideDragOverlay(clearCache: false);
    }

    private void MainWorkspaceGrid_PreviewDragLeave(object sender, DragEventArgs e)
    {
        // Leave events also fire when moving between child elements, so they are ignored while the
        // native cursor is still inside the grid. A real exit cancels the hover timer and also
        // hides the stored hint.
        if (IsScreenCursorInsideElement(MainWorkspaceGrid))
        {
            return;
        }

        CancelDragDialogHoverTimer();
        HideDragOverlay(clearCache: true);
    }

    private void LstDialogs_PreviewDragOver(object sender, DragEventArgs e)
    {
        // Keep the chat drop overlay hidden while hovering the sidebar.
        HideDragOverlay(clearCache: false);

        // With a blocking overlay open, the sidebar refuses the drop and cancels any pending
        // switch.
        if (!HasNoBlockingOverlay())
        {
            CancelDragDialogHoverTimer();
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            return;
        }

        var state = EvaluateDragPayloadState(e.Data, true);
        // A payload that neither shows an overlay nor carries a rejection reason is left
        // unhandled. A rejected payload still allows the hover switch, so the reason can be shown
        // on drop.
        if (!state.ShowOverlay && string.IsNullOrWhiteSpace(state.RejectionReason))
        {
            CancelDragDialogHoverTimer();
            return;
        }

        var hoveredDialog = HitTestSidebarDialog(e.GetPosition(LstDialogs));
        if (hoveredDialog != null)
        {
            ScheduleDragDialogSwitch(hoveredDialog);
            // Copy is shown only over a chat row; empty sidebar space shows None.
            e.Effects = DragDropEffects.Copy;
        }
        else
        {
            CancelDragDialogHoverTimer();
            e.Effects = DragDropEffects.None;
        }
        e.Handled = true;
    }

    private void LstDialogs_PreviewDragLeave(object sender, DragEventArgs e)
    {
        // Leave events while the native cursor is still over the list, for example when crossing
        // rows, keep the timer.
        if (!IsScreenCursorInsideElement(LstDialogs))
        {
            CancelDragDialogHoverTimer();
        }
    }

    private void LstDialogs_PreviewDrop(object sender, DragEventArgs e)
    {
        // The row under the drop point is found before the hover state is cleared.
        var hoveredDialog = HitTestSidebarDialog(e.GetPosition(LstDialogs));
        CancelDragDialogHoverTimer();
        HideDragOverlay(clearCache: false);

        if (!HasNoBlockingOverlay() || hoveredDialog == null)
        {
            // Every exit path clears the drag cache so the next drag does not reuse this state.
            ClearActiveDragCache();
            return;
        }

        // Evaluated before the cache is cleared, so the state cached during DragOver is reused.
        var state = EvaluateDragPayloadState(e.Data, true);
        ClearActiveDragCache();
        if (!state.HasValidDrop)
        {
            if (!string.IsNullOrWhiteSpace(state.RejectionReason))
            {
                ShowChatToast(state.RejectionReason, isError: true);
                e.Handled = true;
            }

            return;
        }

        // The data object is kept for the async work, which runs after this handler has returned.
        var droppedData = e.Data;
        e.Handled = true;

        RunUiAsync(async () =>
        {
            // Switches to the chat that was dropped on unless the hover timer already selected it.
            if (!ReferenceEquals(hoveredDialog, _session.SelectedDialog))
            {
                await SelectDialogForDropAsync(hoveredDialog);
            }

            if (state.IsInMemoryBitmap)
            {
                StageDroppedBitmapIntoModal(droppedData, true);
            }
            else if (state.ValidFiles.Count > 0)
            {
                OpenSendFilesModal(state.ValidFiles, state.ShowDualDropZones);
                // For a partly rejected file list, the valid files open in the modal and the toast
                // reports the rest.
                if (!string.IsNullOrWhiteSpace(state.RejectionReason))
                {
                    ShowChatToast(state.RejectionReason, isError: true);
                }
            }
        }, nameof(LstDialogs_PreviewDrop));
    }
}
