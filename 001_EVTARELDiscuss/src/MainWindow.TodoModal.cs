/*
 * Handles the to-do workspace's events on the main window. Create and edit requests become drafts
 * for the create modal, and saves, toggles and deletes call the session and then reload the local
 * list. One confirmation overlay is reused for two modes: a single delete and a bulk clear of
 * completed tasks. Three pending fields record which mode is open, and _isDeleteTodoBusy blocks
 * reopening or non-forced closing while a deletion runs. Every read or clear of _activeTodos
 * happens under a lock on the list, and reads take copies. The count badges, the toggle styling
 * and the workspace resets all work from that list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using DrawingBitmapImage = System.Drawing.Bitmap;
using WpfBinding = System.Windows.Data.Binding;
using WpfBrushConverter = System.Windows.Media.BrushConverter;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfFontFamilyConverter = System.Windows.Media.FontFamilyConverter;
using WpfImage = System.Windows.Controls.Image;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfPanel = System.Windows.Controls.Panel;
using WpfProcessStartInfo = System.Diagnostics.ProcessStartInfo;
using WpfColumnDefinition = System.Windows.Controls.ColumnDefinition;
using WpfStackPanel = System.Windows.Controls.StackPanel;
using WpfDataGrid = System.Windows.Controls.DataGrid;
using WpfPoint = System.Windows.Point;
using WpfDataGridClipboardCopyMode = System.Windows.Controls.DataGridClipboardCopyMode;
using WpfDataGridColumnHeader = System.Windows.Controls.Primitives.DataGridColumnHeader;
using WpfVisualTreeHelper = System.Windows.Media.VisualTreeHelper;
using WpfVisibility = System.Windows.Visibility;
using EVTAREL.Discuss.Controls;
using EVTAREL.Discuss.Controls.Overlays;
using EVTAREL.Discuss.Data;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss;

public partial class MainWindow : Window
{
    private void TodoWorkspace_NewTodoRequested(int? preferredProjectId)
    {
        // The project options are used only to look up a display name. If the preferred id is not
        // among them, ProjectName stays empty but ProjectId is still set.
        var opts = _session.GetAccessibleTodoProjectOptions();
        var defaultName = preferredProjectId.HasValue
            ? opts.FirstOrDefault(p => p.ProjectId == preferredProjectId.Value)?.Name ?? string.Empty
            : string.Empty;

        // A new draft has no EditingLocalId, so the save handler takes the create branch. The due
        // date is formatted with the invariant culture so the yyyy-MM-dd text does not depend on
        // the user's locale. The category is "Site" when a project is preselected and "General"
        // otherwise.
        var draft = new DiscussTodoDraft
        {
            Title = string.Empty,
            Description = string.Empty,
            DueDate = DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            Priority = "MEDIUM",
            Category = preferredProjectId.HasValue ? "Site" : "General",
            Recurrence = "NONE",
            ProjectId = preferredProjectId,
            ProjectName = defaultName
        };
        OpenCreateTodoModal(draft);
    }

    private void TodoWorkspace_ToggleCompleteRequested(DiscussTodoItem todo)
    {
        if (todo is null)
            return;
        RunUiAsync(async () =>
        {
            // After ConfigureAwait(false), the reload may continue on a thread-pool thread rather
            // than the UI thread.
            await _session.ToggleTodoCompletedAsync(todo.LocalId).ConfigureAwait(false);
            await ReloadLocalTodosAndRefreshUiAsync().ConfigureAwait(false);
        }, nameof(TodoWorkspace_ToggleCompleteRequested));
    }

    private void TodoWorkspace_EditRequested(DiscussTodoItem todo)
    {
        if (todo is null)
            return;

        // EditingLocalId is set here, so the save handler routes this draft to UpdateTodoAsync
        // instead of CreateTodoAsync. The other fields are copied so the modal opens pre-filled.
        var draft = new DiscussTodoDraft
        {
            EditingLocalId = todo.LocalId,
            EditingServerId = todo.ServerId,
            Title = todo.Title,
            Description = todo.Description,
            DueDate = todo.DueDate,
            Priority = todo.Priority,
            Category = todo.Category,
            Recurrence = todo.Recurrence,
            ReminderTimeUtcMs = todo.ReminderTimeUtcMs,
            ProjectId = todo.ProjectId,
            ProjectName = todo.ProjectName,
            IsCompleted = todo.IsCompleted
        };
        OpenCreateTodoModal(draft);
    }

    private void TodoWorkspace_DeleteConfirmRequested(DiscussTodoItem todo)
    {
        if (todo is null)
            return;
        OpenDeleteTodoConfirmationModal(todo);
    }

    internal void OpenDeleteTodoConfirmationModal(DiscussTodoItem todo)
    {
        // While a delete is running, the pending fields must not be replaced, so a second open
        // request is ignored until the busy flag clears.
        if (todo is null || _isDeleteTodoBusy)
            return;

        // The item's time-based properties are refreshed before the due and reminder badge values
        // below are read from it.
        todo.RefreshTimeComputedProperties();
        // Selects single-delete mode. The confirm handler reads these three fields to choose its
        // branch, so the bulk fields are cleared here.
        _pendingDeleteTodoItem = todo;
        _isPendingClearCompletedTodos = false;
        _pendingClearCompletedCount = 0;

        // The overlay is shared with bulk mode, so each element that mode hides or restyles
        // (priority bar, status circle, bulk badge, meta badges) is set explicitly in this method.
        var ov = EnsureConfirmationModalsOverlay();

        ov.TxtDeleteTodoTitle.Text = "Delete this To-Do?";
        ov.TxtDeleteTodoSubtitle.Text = BuildDeleteTodoSubtitle(todo);
        ov.TxtConfirmDeleteTodoLabel.Text = "Delete To-Do";

        if (todo.ShowPriorityAccentBar)
        {
            ov.BdrDeleteTodoPriorityBar.Background = todo.PriorityAccentBrush;
            ov.BdrDeleteTodoPriorityBar.Visibility = Visibility.Visible;
        }
        else
        {
            ov.BdrDeleteTodoPriorityBar.Visibility = Visibility.Collapsed;
        }

        ov.BdrDeleteTodoBulkBadge.Visibility = Visibility.Collapsed;
        ov.BdrDeleteTodoStatusCircle.Visibility = Visibility.Visible;

        if (todo.IsCompleted)
        {
            // Resource references rather than fixed brushes keep the completed styling in step
            // with theme changes.
            ov.BdrDeleteTodoStatusCircle.SetResourceReference(Border.BackgroundProperty, "Evtarel.Accent.Green");
            ov.BdrDeleteTodoStatusCircle.SetResourceReference(Border.BorderBrushProperty, "Evtarel.Accent.Green");
            ov.IcoDeleteTodoCompletedTick.Visibility = Visibility.Visible;
            ov.TxtDeleteTodoItemTitle.TextDecorations = TextDecorations.Strikethrough;
            ov.TxtDeleteTodoItemTitle.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Text.Muted");
        }
        else
        {
            // ClearValue drops the resource reference the completed branch may have left behind,
            // then a local transparent background is applied.
            ov.BdrDeleteTodoStatusCircle.ClearValue(Border.BackgroundProperty);
            ov.BdrDeleteTodoStatusCircle.Background = WpfBrushes.Transparent;
            ov.BdrDeleteTodoStatusCircle.BorderBrush = todo.CheckboxRingBrush;
            ov.IcoDeleteTodoCompletedTick.Visibility = Visibility.Collapsed;
            ov.TxtDeleteTodoItemTitle.TextDecorations = null;
            ov.TxtDeleteTodoItemTitle.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Text.Primary");
        }

        // A blank or whitespace-only title is shown as "Untitled To-Do".
        ov.TxtDeleteTodoItemTitle.Text = string.IsNullOrWhiteSpace(todo.Title) ? "Untitled To-Do" : todo.Title;
        if (todo.HasDescription)
        {
            ov.TxtDeleteTodoItemDesc.Text = todo.Description;
            ov.TxtDeleteTodoItemDesc.Visibility = Visibility.Visible;
        }
        else
        {
            ov.TxtDeleteTodoItemDesc.Text = string.Empty;
            ov.TxtDeleteTodoItemDesc.Visibility = Visibility.Collapsed;
        }

        var anyMetaBadge = false;

        ov.BdrDeleteTodoUrgent.Visibility = todo.IsUrgentPriority ? Visibility.Visible : Visibility.Collapsed;
        anyMetaBadge |= todo.IsUrgentPriority;
        ov.PnlDeleteTodoHigh.Visibility = todo.IsHighPriority ? Visibility.Visible : Visibility.Collapsed;
        anyMetaBadge |= todo.IsHighPriority;

        if (todo.HasProject)
        {
            ov.TxtDeleteTodoProject.Text = todo.ProjectBadgeText;
            ov.BdrDeleteTodoProject.Visibility = Visibility.Visible;
            anyMetaBadge = true;
        }
        else
        {
            ov.BdrDeleteTodoProject.Visibility = Visibility.Collapsed;
        }

        if (todo.HasDueDate)
        {
            ov.BdrDeleteTodoDue.Background = todo.DueSoftBgBrush;
            // A highlighted due date gets symmetric wider padding for its filled background;
            // otherwise the padding is tighter.
            ov.BdrDeleteTodoDue.Padding = todo.IsDueDateHighlighted
                ? new Thickness(7, 2, 7, 2)
                : new Thickness(2, 2, 4, 2);
            ov.PathDeleteTodoDueIcon.Stroke = todo.DueFgBrush;
            ov.TxtDeleteTodoDue.Foreground = todo.DueFgBrush;
            ov.TxtDeleteTodoDue.Text = todo.DueBadgeText;
            ov.BdrDeleteTodoDue.Visibility = Visibility.Visible;
            anyMetaBadge = true;
        }
        else
        {
            ov.BdrDeleteTodoDue.Visibility = Visibility.Collapsed;
        }

        if (todo.HasReminder)
        {
            ov.TxtDeleteTodoReminder.Text = todo.ReminderBadgeText;
            ov.PnlDeleteTodoReminder.Visibility = Visibility.Visible;
            anyMetaBadge = true;
        }
        else
        {
            ov.PnlDeleteTodoReminder.Visibility = Visibility.Collapsed;
        }

        if (todo.HasRecurrence)
        {
            var recurrenceKey = todo.IsCompleted ? "Evtarel.Text.Muted" : "Evtarel.Soft.BlueFg";
            ov.PathDeleteTodoRecurrenceIcon.SetResourceReference(Shape.StrokeProperty, recurrenceKey);
            ov.TxtDeleteTodoRecurrence.SetResourceReference(TextBlock.ForegroundProperty, recurrenceKey);
            ov.TxtDeleteTodoRecurrence.Text = todo.RecurrenceBadgeText;
            ov.PnlDeleteTodoRecurrence.Visibility = Visibility.Visible;
            anyMetaBadge = true;
        }
        else
        {
            ov.PnlDeleteTodoRecurrence.Visibility = Visibility.Collapsed;
        }

        if (todo.HasNonDefaultCategory)
        {
            ov.TxtDeleteTodoCategory.Text = todo.Category;
            ov.BdrDeleteTodoCategory.Visibility = Visibility.Visible;
            anyMetaBadge = true;
        }
        else
        {
            ov.BdrDeleteTodoCategory.Visibility = Visibility.Collapsed;
        }

        ov.PnlDeleteTodoMetaRow.Visibility = anyMetaBadge ? Visibility.Visible : Visibility.Collapsed;
        ShowDeleteTodoModalSurface(ov);
    }

    /// <summary>
    /// Bulk-clear mode. The list only supplies the count and the preview titles; the deletion
    /// itself happens when Confirm is clicked.
    /// </summary>
    internal void OpenClearCompletedTodosConfirmationModal(IReadOnlyList<DiscussTodoItem> completedItems)
    {
        // A null or empty list, or a delete already in flight, leaves the modal closed.
        if (completedItems is null || completedItems.Count == 0 || _isDeleteTodoBusy)
            return;

        var count = completedItems.Count;

        // Clears the single-item target so the confirm handler cannot fall into the single-delete
        // branch.
        _pendingDeleteTodoItem = null;
        _isPendingClearCompletedTodos = true;
        _pendingClearCompletedCount = count;

        var ov = EnsureConfirmationModalsOverlay();

        // Example: a count of 1 gives "Clear 1 completed To-Do?" and a count of 3 gives "Clear 3
        // completed To-Dos?".
        ov.TxtDeleteTodoTitle.Text = count == 1 ? "Clear 1 completed To-Do?" : $"Clear {count} completed To-Dos?";
        ov.TxtDeleteTodoSubtitle.Text = "Permanently removes your completed tasks and syncs across PC, Android, and WebApp.";
        ov.TxtConfirmDeleteTodoLabel.Text = "Clear Completed";

        // The single-item visuals are hidden or reset because a previous single-delete may have
        // left them set on the shared overlay.
        ov.BdrDeleteTodoPriorityBar.Visibility = Visibility.Collapsed;
        ov.BdrDeleteTodoStatusCircle.Visibility = Visibility.Collapsed;

        ov.BdrDeleteTodoBulkBadge.Visibility = Visibility.Visible;
        ov.TxtDeleteTodoBulkCount.Text = count.ToString(System.Globalization.CultureInfo.InvariantCulture);

        ov.TxtDeleteTodoItemTitle.TextDecorations = null;
        ov.TxtDeleteTodoItemTitle.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Text.Primary");

        // Index 0 always exists here because empty lists were rejected above.
        var firstTitle = string.IsNullOrWhiteSpace(completedItems[0].Title) ? "Completed task" : completedItems[0].Title.Trim();
        ov.TxtDeleteTodoItemTitle.Text = count == 1 ? firstTitle : $"{count} completed tasks";

        // Takes at most the first two titles, trimmed, with "Untitled To-Do" standing in for blank
        // ones.
        var titlePreview = completedItems
            .Select(static t => string.IsNullOrWhiteSpace(t.Title) ? "Untitled To-Do" : t.Title.Trim())
            .Take(2)
            .ToList();

        if (count == 1)
        {
            if (completedItems[0].HasDescription)
            {
                ov.TxtDeleteTodoItemDesc.Text = completedItems[0].Description;
                ov.TxtDeleteTodoItemDesc.Visibility = Visibility.Visible;
            }
            else
            {
                ov.TxtDeleteTodoItemDesc.Text = string.Empty;
                ov.TxtDeleteTodoItemDesc.Visibility = Visibility.Collapsed;
            }
        }
        else
        {
            // Example: five items titled A to E give remainder 3 and the text "A · B · +3 more".
            // Two items give remainder 0 and just "A · B".
            var remainder = count - titlePreview.Count;
            var preview = remainder > 0
                ? $"{string.Join(" · ", titlePreview)} · +{remainder} more"
                : string.Join(" · ", titlePreview);
            ov.TxtDeleteTodoItemDesc.Text = preview;
            ov.TxtDeleteTodoItemDesc.Visibility = Visibility.Visible;
        }

        // Every meta badge is collapsed, since the bulk view has none and leftovers from a prior
        // single delete would otherwise remain visible.
        ov.BdrDeleteTodoUrgent.Visibility = Visibility.Collapsed;
        ov.PnlDeleteTodoHigh.Visibility = Visibility.Collapsed;
        ov.BdrDeleteTodoProject.Visibility = Visibility.Collapsed;
        ov.BdrDeleteTodoDue.Visibility = Visibility.Collapsed;
        ov.PnlDeleteTodoReminder.Visibility = Visibility.Collapsed;
        ov.PnlDeleteTodoRecurrence.Visibility = Visibility.Collapsed;
        ov.BdrDeleteTodoCategory.Visibility = Visibility.Collapsed;
        ov.PnlDeleteTodoMetaRow.Visibility = Visibility.Collapsed;

        ShowDeleteTodoModalSurface(ov);
    }

    /// <summary>
    /// Re-enables both buttons, shows the overlay, syncs the host, plays the open animation and
    /// syncs the backdrop. Focus goes to Cancel, so keyboard activation lands on the
    /// non-destructive button first.
    /// </summary>
    private void ShowDeleteTodoModalSurface(ConfirmationModalsOverlayControl ov)
    {
        SetDeleteTodoModalBusy(false);
        ov.DeleteTodoOverlay.Visibility = Visibility.Visible;
        SyncConfirmationModalsHostVisibility();
        DiscussMotionHelper.AnimateModalOpen(ov.DeleteTodoCard, ov.DeleteTodoOverlay, 10);
        ov.DeleteTodoBackdropLayer?.SyncBounds();
        ov.BtnCancelDeleteTodo.Focus();
    }

    /// <summary>
    /// Chooses wording by reminder and recurrence. With both, the text names both badges; with one,
    /// it names that one; with neither, it uses the generic removal text. The recurrence text is
    /// lower-cased to fit mid-sentence.
    /// </summary>
    private static string BuildDeleteTodoSubtitle(DiscussTodoItem todo)
    {
        if (todo.HasReminder && todo.HasRecurrence)
            return $"This cancels its {todo.ReminderBadgeText} reminder and {todo.RecurrenceBadgeText.ToLowerInvariant()} schedule across PC and Android.";
        if (todo.HasReminder)
            return $"This cancels its {todo.ReminderBadgeText} reminder and removes it across PC and Android.";
        if (todo.HasRecurrence)
            return $"This removes the {todo.RecurrenceBadgeText.ToLowerInvariant()} recurring task across PC and Android.";
        return "This permanently removes the task and syncs across PC and Android.";
    }

    private void SetDeleteTodoModalBusy(bool isBusy)
    {
        // Calls from a background thread are re-posted to the UI thread, because the buttons may
        // only be touched there.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() => SetDeleteTodoModalBusy(isBusy)));
            return;
        }
        var ov = _confirmationModalsOverlayControl;
        // Nothing to enable or disable if the overlay was never created.
        if (ov is null)
            return;
        ov.BtnCancelDeleteTodo.IsEnabled = !isBusy;
        ov.BtnConfirmDeleteTodo.IsEnabled = !isBusy;
    }

    /// <summary>
    /// The force parameter bypasses the busy guard. The confirm handler uses it after a successful
    /// delete, and workspace switch and sign-out use it to discard a pending confirmation.
    /// </summary>
    internal void CloseDeleteTodoModal(bool force = false)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() => CloseDeleteTodoModal(force)));
            return;
        }

        if (_isDeleteTodoBusy && !force)
            return;

        // The pending fields are always cleared, even when the overlay is already hidden.
        _pendingDeleteTodoItem = null;
        _isPendingClearCompletedTodos = false;
        _pendingClearCompletedCount = 0;
        var ov = _confirmationModalsOverlayControl;
        // Motion state is reset only when the overlay is actually showing, so repeated closes do
        // no extra work.
        if (ov is not null && ov.DeleteTodoOverlay.Visibility != Visibility.Collapsed)
        {
            DiscussMotionHelper.ResetMotionState(ov.DeleteTodoCard, ov.DeleteTodoOverlay);
            ov.DeleteTodoOverlay.Visibility = Visibility.Collapsed;
        }
        SetDeleteTodoModalBusy(false);
        SyncConfirmationModalsHostVisibility();
    }

    internal void DeleteTodoBackdrop_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // A non-forced close, so clicks on the backdrop are ignored while a delete is running.
        CloseDeleteTodoModal();
    }

    internal void BtnCancelDeleteTodo_Click(object sender, RoutedEventArgs e)
    {
        // Also non-forced, so Cancel does nothing during a delete even if reached before the
        // buttons are disabled.
        CloseDeleteTodoModal();
    }

    internal void BtnConfirmDeleteTodo_Click(object sender, RoutedEventArgs e)
    {
        if (_isDeleteTodoBusy)
            return;

        // The pending values are copied into locals first, because CloseDeleteTodoModal clears the
        // fields before the async work reads them.
        var isClearCompleted = _isPendingClearCompletedTodos;
        var todo = _pendingDeleteTodoItem;
        var clearCount = _pendingClearCompletedCount;

        // Single mode with no item is an inconsistent state, so the modal is simply closed.
        if (!isClearCompleted && todo is null)
        {
            CloseDeleteTodoModal(force: true);
            return;
        }

        // The flag is set synchronously before the async work, so a second click on Confirm
        // returns at the guard above.
        _isDeleteTodoBusy = true;
        SetDeleteTodoModalBusy(true);

        // RunUiAsync is given a label that depends on the mode, so clear and single-delete runs
        // are reported under different names.
        RunUiAsync(async () =>
        {
            try
            {
                // ClearCompletedTodosAsync takes no list, so the session decides what is removed.
                // The toast reports clearCount, which was captured when the modal opened.
                if (isClearCompleted)
                {
                    await _session.ClearCompletedTodosAsync().ConfigureAwait(false);
                    await ReloadLocalTodosAndRefreshUiAsync().ConfigureAwait(false);
                    await Dispatcher.InvokeAsync(() =>
                    {
                        CloseDeleteTodoModal(force: true);
                        ShowChatToast($"Cleared {clearCount} completed To-Do(s)");
                    });
                    return;
                }

                // If a session call throws, the close and the toast are skipped. The modal stays
                // open, and the finally block re-enables it for a retry or a cancel.
                if (todo is not null)
                {
                    await _session.DeleteTodoAsync(todo.LocalId).ConfigureAwait(false);
                    await ReloadLocalTodosAndRefreshUiAsync().ConfigureAwait(false);
                    await Dispatcher.InvokeAsync(() =>
                    {
                        CloseDeleteTodoModal(force: true);
                        ShowChatToast("To-Do deleted");
                    });
                }
            }
            finally
            {
                // Resetting on the dispatcher is needed because ConfigureAwait(false) may have
                // moved execution off the UI thread, and the busy flag and buttons belong to it.
                await Dispatcher.InvokeAsync(() =>
                {
                    _isDeleteTodoBusy = false;
                    SetDeleteTodoModalBusy(false);
                });
            }
        }, isClearCompleted ? "TodoWorkspace_ClearCompletedRequested" : nameof(BtnConfirmDeleteTodo_Click));
    }

    /// <summary>
    /// Deletes immediately without the confirmation overlay or a toast.
    /// </summary>
    private void TodoWorkspace_DeleteRequested(DiscussTodoItem todo)
    {
        if (todo is null)
            return;

        RunUiAsync(async () =>
        {
            await _session.DeleteTodoAsync(todo.LocalId).ConfigureAwait(false);
            await ReloadLocalTodosAndRefreshUiAsync().ConfigureAwait(false);
        }, nameof(TodoWorkspace_DeleteRequested));
    }

    /// <summary>
    /// Copies the completed, non-null items under the lock, so the modal gets a stable list while
    /// other code mutates _activeTodos.
    /// </summary>
    private void TodoWorkspace_ClearCompletedRequested()
    {
        List<DiscussTodoItem> completed;
        lock (_activeTodos)
        {
            completed = _activeTodos.Where(t => t is not null && t.IsCompleted).ToList();
        }
        // With nothing completed, no modal opens.
        if (completed.Count <= 0)
            return;

        OpenClearCompletedTodosConfirmationModal(completed);
    }

    private void TodoWorkspace_SortModeChanged(DiscussTodoSortMode mode)
    {
        try
        {
            // Any exception from saving the preference is swallowed, so a failed save never
            // interrupts the sort change.
            DiscussAuthService.SaveTodoSortMode(mode);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Returns true only when the session returned a saved item. A null result or an exception
    /// returns false, with an error toast shown.
    /// </summary>
    private async Task<bool> CreateTodoOverlay_SaveRequested(DiscussTodoDraft draft)
    {
        if (draft is null)
            return false;

        try
        {
            // An edit is recognised only by a non-blank EditingLocalId. A draft with just
            // EditingServerId is treated as new.
            var isEdit = !string.IsNullOrWhiteSpace(draft.EditingLocalId);
            DiscussTodoItem? saved = isEdit
                ? await _session.UpdateTodoAsync(draft.EditingLocalId!, draft).ConfigureAwait(false)
                : await _session.CreateTodoAsync(draft).ConfigureAwait(false);

            // The list is reloaded first, then the due reminders are checked, and only then is the
            // reminder timer state synced on the UI thread.
            await ReloadLocalTodosAndRefreshUiAsync().ConfigureAwait(false);
            await CheckDueTodoRemindersAsync().ConfigureAwait(false);
            await Dispatcher.InvokeAsync(() =>
            {
                SyncReminderCheckTimerState();
                if (saved is not null)
                {
                    // Dispatch content-aware confirmation toast by action
                    var toastMsgNoReminder = isEdit ? "To-Do updated" : "To-Do created";
                    // Example: an edit whose saved item has a reminder yields "To-Do updated
                    // (Reminder " plus the reminder badge text and ")".
                    if (saved.ReminderTimeUtcMs.HasValue)
                    {
                        toastMsgNoReminder += " (Reminder " + saved.ReminderBadgeText + ")";
                    }
                    ShowChatToast(toastMsgNoReminder);
                }
                else
                {
                    ShowChatToast("Unable to save To-Do item.", isError: true);
                }
            });
            return saved is not null;
        }
        catch (Exception ex)
        {
            // ex.Message goes into an error toast. The caller then gets false from the return
            // below.
            await Dispatcher.InvokeAsync(() => ShowChatToast("Failed to save To-Do: " + ex.Message, isError: true));
        }

        return false;
    }

    /// <summary>
    /// Returns a copy taken under the lock, so callers can iterate while the list changes.
    /// </summary>
    private List<DiscussTodoItem> SnapshotActiveTodos()
    {
        lock (_activeTodos)
        {
            return new List<DiscussTodoItem>(_activeTodos);
        }
    }

    private void RefreshTodoUiState()
    {
        // The badges are always updated. The workspace list and project options are pushed only if
        // that overlay exists.
        UpdateTodoCountBadgeUi();
        var workspace = _todoWorkspaceOverlayControl;
        if (workspace is null)
            return;
        workspace.SetProjectOptions(_session.GetAccessibleTodoProjectOptions());
        workspace.SetTodos(SnapshotActiveTodos());
    }

    private void UpdateTodoCountBadgeUi()
    {
        int count;
        lock (_activeTodos)
        {
            // Completed items and items marked pending delete are not counted as open.
            count = _activeTodos.Count(t => !t.IsCompleted && !t.IsPendingDelete);
        }

        // Example: 0 gives empty text and a collapsed badge; 7 gives "7"; 150 gives "99+".
        var badgeText = count > 99 ? "99+" : (count > 0 ? count.ToString() : string.Empty);
        var visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // Sync header badge
        if (BdrTodoCountBadge is not null && TxtTodoCountBadge is not null)
        {
            BdrTodoCountBadge.Visibility = visibility;
            TxtTodoCountBadge.Text = badgeText;
        }

        // Sync rail badge
        if (BdrRailTodoCountBadge is not null && TxtRailTodoCountBadge is not null)
        {
            BdrRailTodoCountBadge.Visibility = visibility;
            TxtRailTodoCountBadge.Text = badgeText;
        }
    }

    /// <summary>Toggle To-Do button active visuals.</summary>
    private void UpdateTodoToggleButtonActiveState(bool isActive)
    {
        // Sync header button
        ApplyTodoToggleStyle(BtnToggleTodos, PathToggleTodosIcon, isActive);

        // Sync rail button
        ApplyTodoToggleStyle(BtnRailToggleTodos, PathRailToggleTodosIcon, isActive);
    }

    /// <summary>
    /// Active mode binds blue resource keys. Inactive mode clears the local values so the button
    /// falls back to its style, and sets the icon stroke to the secondary text key. A null button
    /// also skips the icon.
    /// </summary>
    private static void ApplyTodoToggleStyle(System.Windows.Controls.Button? btn, System.Windows.Shapes.Path? iconPath, bool isActive)
    {
        if (btn is null) return;

        if (isActive)
        {
            btn.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "Evtarel.Soft.BlueBg");
            btn.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, "Evtarel.Border.BlueSoft");
            btn.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "Evtarel.Accent.Blue");
            if (iconPath is not null)
                iconPath.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Evtarel.Accent.Blue");
            return;
        }

        btn.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
        btn.ClearValue(System.Windows.Controls.Control.BorderBrushProperty);
        btn.ClearValue(System.Windows.Controls.Control.ForegroundProperty);
        iconPath?.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Evtarel.Text.Secondary");
    }

    /// <summary>Repaints To-Do chrome and badges after a theme change.</summary>
    internal void RefreshTodosThemeAndBadgeUi()
    {
        // Re-applies the resource-based styling from the current open state of the overlay.
        UpdateTodoToggleButtonActiveState(IsTodoWorkspaceOverlayOpen);
        UpdateTodoCountBadgeUi();
        // Each item is notified from a snapshot, so the lock is not held while items update
        // themselves.
        foreach (var todo in SnapshotActiveTodos())
        {
            todo.NotifyThemeChanged();
        }
    }

    /// <summary>Project / general workspace switch: resets filters and reloads the To-Do list.</summary>
    internal void RefreshTodosOnWorkspaceSwitch()
    {
        // Without any token, nothing is reset or reloaded.
        if (!_session.Auth.HasAnyToken)
            return;

        // The pending confirmation is discarded first, so an item from the previous workspace
        // cannot be deleted after the switch.
        CloseDeleteTodoModal(force: true);
        _todoWorkspaceOverlayControl?.ResetFiltersForWorkspaceSwitch();
        _shownDueTodoToastKeys.Clear();
        _lastTodoCloudSyncUtc = DateTimeOffset.MinValue;
        InitializeTodosForSessionAsync();
    }

    /// <summary>
    /// Unlike a workspace switch, this needs no token and does not reload. It empties the list,
    /// zeroes the badges and sets both toggle buttons to inactive.
    /// </summary>
    internal void ClearTodosOnAuthReset()
    {
        CloseDeleteTodoModal(force: true);
        _todoWorkspaceOverlayControl?.ResetFiltersForWorkspaceSwitch();
        lock (_activeTodos)
        {
            _activeTodos.Clear();
        }
        _shownDueTodoToastKeys.Clear();
        _lastTodoCloudSyncUtc = DateTimeOffset.MinValue;
        UpdateTodoCountBadgeUi();
        UpdateTodoToggleButtonActiveState(false);
    }

    /// <summary>
    /// Opens the thread catch-up modal from the header button.
    /// </summary>
    private void BtnHeaderAiCatchUp_Click(object? sender, RoutedEventArgs e) => OpenThreadCatchUpModal();
}
