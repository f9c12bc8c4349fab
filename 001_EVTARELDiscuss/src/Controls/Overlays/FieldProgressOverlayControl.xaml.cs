/*
 * Drives a modal progress-entry card. OpenForTask fills it from a task's cloud figures and an
 * optional live schedule snapshot, and ApplyLiveMspTask can refresh that snapshot later without
 * overwriting a value the user has typed. The percent slider and text box mirror each other
 * through SetPercentValue and the _suppressPercentSync flag, and every change refreshes the delta
 * preview and the behind-plan highlight. Submitting validates the percent and date, builds a
 * FieldProgressSubmitRequestModel and awaits the host's SubmitRequested handler while the buttons
 * are locked. A task marked summary by either source keeps submit disabled, and close is only
 * requested through events, never while a save is running.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Controls.Overlays
{
    public partial class FieldProgressOverlayControl : UserControl
    {
        /// <summary>
        /// Index 0 is an empty entry meaning no category, and the XAML placeholder shows while it
        /// is selected. SelectedItem is the string itself, so the submitted DelayCategory is either
        /// this label or empty.
        /// </summary>
        private static readonly string[] DelayCategories =
        {
            "", "Weather / Rain", "Material Delivery", "Manpower / Subcontractor",
            "Equipment / Crane", "Design / Drawing RFI", "Site Access / Permit",
            "Client / Inspection Hold", "Other",
        };

        /// <summary>
        /// Null until OpenForTask runs. Submit, highlight and preview code all check it first, and
        /// the preview falls back to a baseline of 0.
        /// </summary>
        private TaskContextCardInfo? _taskContext;
        /// <summary>
        /// Latest live snapshot. It is read only when Success is true, and ApplyLiveMspTask may
        /// replace it after the overlay opens.
        /// </summary>
        private SchedulerLiveTaskInfo? _liveMspTask;
        /// <summary>
        /// Set while code writes the slider or percent box itself. Their change handlers then
        /// return early instead of echoing the write back and marking the value as user-edited.
        /// </summary>
        private bool _suppressPercentSync;
        private bool _isSubmitting;
        /// <summary>
        /// Cached result of the last behind-plan check. Null forces the next UpdateDelayHighlight
        /// to repaint, and OpenForTask relies on this when switching tasks.
        /// </summary>
        private bool? _lastDelayIsBehind;
        /// <summary>
        /// Once true, ApplyLiveMspTask stops replacing the percent with the live value.
        /// </summary>
        private bool _userEditedProgress;
        /// <summary>
        /// True when the caller passed a status date, so later live updates leave the date box
        /// alone.
        /// </summary>
        private bool _hasExplicitStatusDate;
        /// <summary>
        /// Last whole percent pushed to the slider. The value -1 lies outside 0–100, so it never
        /// matches a real value.
        /// </summary>
        private int _lastSliderInt = -1;

        // Site-photo evidence of the field photo, submitted as PhotoEvidenceUri.
        private string _photoEvidenceUri = string.Empty;

        /// <summary>
        /// Awaited by the submit handler. With several subscribers, invoking the delegate returns
        /// only the last handler's task.
        /// </summary>
        public event System.Func<FieldProgressSubmitRequestModel, Task<bool>>? SubmitRequested;
        /// <summary>
        /// Carries the project file and a task id; RowTaskId is preferred over TaskId.
        /// </summary>
        public event Action<string, string>? OpenPullProgressRequested;
        /// <summary>
        /// Carries a message and a flag; validation failures pass true.
        /// </summary>
        public event Action<string, bool>? ToastRequested;
        public event Action? CloseRequested;

        public bool IsSubmitting => _isSubmitting;

        public FieldProgressOverlayControl()
        {
            InitializeComponent();
            CmbFpDelayCategory.ItemsSource = DelayCategories;
            CmbFpDelayCategory.SelectedIndex = 0;
        }

        internal void OpenForTask(
            TaskContextCardInfo context,
            SchedulerLiveTaskInfo? liveMspTask,
            int? suggestedPercent = null,
            string? prefillNotes = null,
            string? photoEvidenceUri = null,
            string? preferredStatusDateIso = null)
        {
            _taskContext = context;
            _liveMspTask = liveMspTask;
            _photoEvidenceUri = (photoEvidenceUri ?? string.Empty).Trim();
            // Clearing these per-task caches lets the highlight repaint and lets later live
            // updates fill the percent until the user edits it.
            _lastSliderInt = -1;
            _lastDelayIsBehind = null;
            _userEditedProgress = false;
            _hasExplicitStatusDate = !string.IsNullOrWhiteSpace(preferredStatusDateIso);

            TxtFpWbsBadge.Text = context.WbsLabel;
            TxtFpTaskTitle.Text = string.IsNullOrWhiteSpace(context.TaskName)
                ? $"Task #{context.TaskId}"
                : context.TaskName;

            // Percent precedence is the explicit suggestion, then the live percent when the live
            // read succeeded, then the cloud actual clamped and rounded. Math.Round rounds halves
            // to even, so a cloud 42.5 opens at 42 and 43.5 at 44.
            var initialPct = suggestedPercent ?? (liveMspTask?.Success == true
                ? liveMspTask.PercentComplete
                : (int)Math.Round(Math.Clamp(context.ActualPct, 0, 100)));
            // The suggested and live values are clamped here because only the cloud branch was
            // clamped above.
            initialPct = Math.Clamp(initialPct, 0, 100);

            // The "0.#" format shows at most one decimal, so 42.46 appears as 42.5 and 40 appears
            // as 40.
            TxtFpMetricsLine.Text =
                $"Planned {context.PlannedPct:0.#}% · Cloud Actual {context.ActualPct:0.#}%";

            // Writes both controls under suppression, so opening never counts as a user edit.
            SetPercentValue(initialPct);

            // Status date precedence is the caller's preferred date, then the live task's status
            // date, then the helper's default for today.
            var statusDate = !string.IsNullOrWhiteSpace(preferredStatusDateIso)
                ? preferredStatusDateIso.Trim()
                : !string.IsNullOrWhiteSpace(liveMspTask?.StatusDateIso)
                    ? liveMspTask.StatusDateIso
                    : FieldProgressHelpers.ComputeDefaultReportingThursdayIso(DateTime.Today);
            TxtFpStatusDate.Text = statusDate;

            TxtFpNotes.Text = (prefillNotes ?? string.Empty).Trim();
            // The delay inputs are reset on every open so a previous task's category or reason
            // never carries over.
            CmbFpDelayCategory.SelectedIndex = 0;
            TxtFpDelayReason.Text = string.Empty;
            UpdatePhotoEvidenceUi();

            UpdateMsProjectStatusUi(context, liveMspTask);
            UpdateDelayHighlight();
            // Clears any in-flight state and recomputes submit enablement from the new task's
            // summary flags.
            SetSubmitting(false);
            FieldProgressOverlay.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Refreshes the live snapshot while the overlay is open. The status panel always updates,
        /// but the percent is replaced only when the user has not edited it, no suggestion was
        /// given and the live read succeeded.
        /// </summary>
        internal void ApplyLiveMspTask(
            TaskContextCardInfo context,
            SchedulerLiveTaskInfo live,
            int? suggestedPercent = null)
        {
            _taskContext = context;
            _liveMspTask = live;
            UpdateMsProjectStatusUi(context, live);

            if (!_userEditedProgress && suggestedPercent == null && live.Success)
            {
                SetPercentValue(live.PercentComplete);
                // The date follows the live task only if no preferred date was given at open time.
                if (!_hasExplicitStatusDate && !string.IsNullOrWhiteSpace(live.StatusDateIso))
                    TxtFpStatusDate.Text = live.StatusDateIso;
            }
        }

        /// <summary>
        /// A task counts as summary if the cloud context or a successful live read says so. A
        /// summary task shows the warning, turns the panel red, forces the apply box off and
        /// disables submit.
        /// </summary>
        private void UpdateMsProjectStatusUi(TaskContextCardInfo context, SchedulerLiveTaskInfo? live)
        {
            var isSummary = context.IsSummary || (live?.Success == true && live.IsSummary);
            BdrFpSummaryWarning.Visibility = isSummary ? Visibility.Visible : Visibility.Collapsed;

            if (live?.Success == true)
            {
                // The cloud actual is rounded to one decimal, halves away from zero, before
                // comparing, and the values differ at 0.15 points or more. A cloud 42.46 becomes
                // 42.5, so a live 42.6 stays green and a live 42.7 turns amber.
                var cloudRounded = Math.Round(Math.Clamp(context.ActualPct, 0, 100), 1, MidpointRounding.AwayFromZero);
                var differs = Math.Abs(live.ActualPercent - cloudRounded) >= 0.15;
                if (isSummary)
                {
                    TxtFpMspStatus.Text = $"Connected to {live.ProjectName} · Summary task (read-only)";
                    BdrFpMspStatus.SetResourceReference(Border.BackgroundProperty, "Evtarel.Soft.RedBg");
                    BdrFpMspStatus.SetResourceReference(Border.BorderBrushProperty, "Evtarel.Soft.RedBorder");
                    TxtFpMspStatus.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Soft.RedFg");
                    ChkFpApplyMsp.IsChecked = false;
                    ChkFpApplyMsp.IsEnabled = false;
                }
                else
                {
                    TxtFpMspStatus.Text = differs
                        ? $"MS Project ({live.ProjectName}) is at {live.FormattedActualPercent} vs Cloud {cloudRounded.ToString("0.0", CultureInfo.InvariantCulture)}%"
                        : $"MS Project ({live.ProjectName}) linked · currently {live.FormattedActualPercent}";
                    BdrFpMspStatus.SetResourceReference(Border.BackgroundProperty, differs ? "Evtarel.Soft.AmberBg" : "Evtarel.Soft.GreenBg");
                    BdrFpMspStatus.SetResourceReference(Border.BorderBrushProperty, differs ? "Evtarel.Border.Subtle" : "Evtarel.Border.GreenSoft");
                    TxtFpMspStatus.SetResourceReference(TextBlock.ForegroundProperty, differs ? "Evtarel.Soft.AmberFg" : "Evtarel.Soft.GreenFg");
                    // Every refresh with a linked, non-summary task re-enables and re-checks the
                    // apply box.
                    ChkFpApplyMsp.IsEnabled = true;
                    ChkFpApplyMsp.IsChecked = true;
                }
            }
            else
            {
                // Without a successful live read, the apply box is unchecked and disabled, so the
                // request is built with ApplyToMsProject false.
                TxtFpMspStatus.Text = "Matching .mpp is not open in MS Project — update will be saved to Cloud for Pull Field Progress.";
                BdrFpMspStatus.SetResourceReference(Border.BackgroundProperty, "Evtarel.Surface.Subtle");
                BdrFpMspStatus.SetResourceReference(Border.BorderBrushProperty, "Evtarel.Border.Subtle");
                TxtFpMspStatus.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Text.Secondary");
                ChkFpApplyMsp.IsChecked = false;
                ChkFpApplyMsp.IsEnabled = false;
            }

            // The same summary rule is recomputed in SetSubmitting.
            BtnSubmitFieldProgress.IsEnabled = !isSummary && !_isSubmitting;
        }
        private void UpdatePhotoEvidenceUi()
        {
            if (string.IsNullOrWhiteSpace(_photoEvidenceUri))
            {
                BdrFpPhotoEvidence.Visibility = Visibility.Collapsed;
                return;
            }

            // Show a friendly file name rather than the raw URI.
            string display = _photoEvidenceUri;
            try
            {
                if (Uri.TryCreate(_photoEvidenceUri, UriKind.RelativeOrAbsolute, out var uri))
                {
                    // For an absolute URI the name comes from AbsolutePath, which drops any query
                    // string or fragment: a path ending in /photos/a.jpg followed by ?sig=x shows
                    // a.jpg. A relative string is used as given, and an empty name keeps the raw
                    // text.
                    var file = Path.GetFileName(uri.IsAbsoluteUri ? uri.AbsolutePath : _photoEvidenceUri);
                    if (!string.IsNullOrWhiteSpace(file)) display = file;
                }
            }
            catch { }

            TxtFpPhotoEvidence.Text = $"Site Photo Evidence: {display}";
            BdrFpPhotoEvidence.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Single path for programmatic percent changes: it clamps, records the value in
        /// _lastSliderInt, writes both controls under suppression, then refreshes the preview and
        /// highlight. It never sets _userEditedProgress itself.
        /// </summary>
        private void SetPercentValue(int pct)
        {
            var clamped = Math.Clamp(pct, 0, 100);
            _lastSliderInt = clamped;
            _suppressPercentSync = true;
            try
            {
                SldFpPercent.Value = clamped;
                TxtFpPercent.Text = clamped.ToString(CultureInfo.InvariantCulture);
            }
            finally
            {
                // Cleared in finally so a throwing handler cannot leave every later user edit
                // ignored.
                _suppressPercentSync = false;
            }

            UpdateDeltaPreview(clamped);
            UpdateDelayHighlight();
        }

        /// <summary>
        /// The baseline is the cloud actual clamped and rounded, or 0 without a context. With
        /// ActualPct 42.6 and target 50, the preview shows "43% → 50% (+7%)", and a target of 40
        /// shows "(-3%)", with the minus coming from the number itself.
        /// </summary>
        private void UpdateDeltaPreview(int targetPct)
        {
            var current = _taskContext != null
                ? (int)Math.Round(Math.Clamp(_taskContext.ActualPct, 0, 100))
                : 0;
            var delta = targetPct - current;
            var sign = delta > 0 ? "+" : string.Empty;
            TxtFpDeltaPreview.Text = delta == 0
                ? $"{current}% → {targetPct}%"
                : $"{current}% → {targetPct}% ({sign}{delta}%)";
        }

        /// <summary>
        /// Behind means the target is more than 3 points under planned: with planned 60, a target
        /// of 56 is behind while 57 is not. A planned value of 0 never counts as behind. Colours
        /// and header are repainted only when this result flips.
        /// </summary>
        private void UpdateDelayHighlight()
        {
            if (_taskContext == null)
                return;

            // Reads the slider rather than the text box, so callers must sync the slider before
            // calling.
            var target = (int)Math.Round(SldFpPercent.Value);
            var behind = _taskContext.PlannedPct > 0 && target < _taskContext.PlannedPct - 3;
            if (_lastDelayIsBehind == behind)
                return;

            _lastDelayIsBehind = behind;
            BdrFpDelaySection.SetResourceReference(
                Border.BackgroundProperty,
                behind ? "Evtarel.Soft.AmberBg" : "Evtarel.Surface.Subtle");
            BdrFpDelaySection.SetResourceReference(Border.BorderBrushProperty, "Evtarel.Border.Subtle");
            TxtFpDelayHeader.SetResourceReference(
                TextBlock.ForegroundProperty,
                behind ? "Evtarel.Soft.AmberFg" : "Evtarel.Text.Secondary");
            TxtFpDelayHeader.Text = behind
                ? $"Behind Planned ({_taskContext.PlannedPct:0.#}%) — Add Delay Category / Reason"
                : "Delay Category / Reason (Optional)";
        }

        /// <summary>
        /// Locks submit and cancel while a save runs and swaps the button label. Submit stays
        /// disabled for summary tasks even after the save ends.
        /// </summary>
        private void SetSubmitting(bool submitting)
        {
            _isSubmitting = submitting;
            var blocked = _taskContext?.IsSummary == true || _liveMspTask?.Success == true && _liveMspTask.IsSummary;
            BtnSubmitFieldProgress.IsEnabled = !submitting && !blocked;
            BtnSubmitFieldProgress.Content = submitting ? "Saving..." : "Save Progress";
            BtnCancelFieldProgress.IsEnabled = !submitting;
        }

        /// <summary>
        /// Ignores suppressed writes and events whose rounded value equals the last recorded one. A
        /// real change is marked as a user edit.
        /// </summary>
        private void SldFpPercent_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_suppressPercentSync)
                return;

            var pct = Math.Clamp((int)Math.Round(e.NewValue), 0, 100);
            if (pct == _lastSliderInt)
                return;

            _userEditedProgress = true;
            SetPercentValue(pct);
        }
        /// <summary>
        /// Empty or non-integer text is ignored, leaving the slider and preview at the previous
        /// value. Text is rewritten only when clamped, so typing 150 moves the slider to 100 and
        /// the box becomes "100" with the caret at the end, while an in-range entry such as 07
        /// stays as typed.
        /// </summary>
        private void TxtFpPercent_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressPercentSync)
                return;

            if (!int.TryParse(TxtFpPercent.Text?.Trim(), out var raw))
                return;

            var pct = Math.Clamp(raw, 0, 100);
            _userEditedProgress = true;
            _lastSliderInt = pct;
            _suppressPercentSync = true;
            try
            {
                SldFpPercent.Value = pct;
                if (pct != raw)
                {
                    TxtFpPercent.Text = pct.ToString(CultureInfo.InvariantCulture);
                    TxtFpPercent.CaretIndex = TxtFpPercent.Text.Length;
                }
            }
            finally
            {
                _suppressPercentSync = false;
            }

            UpdateDeltaPreview(pct);
            UpdateDelayHighlight();
        }
        private void BtnPctPreset_Click(object sender, RoutedEventArgs e)
        {
            // Preset buttons carry their percent in Tag, and a non-numeric tag does nothing.
            if (sender is FrameworkElement fe && fe.Tag is string tag && int.TryParse(tag, out var pct))
            {
                _userEditedProgress = true;
                SetPercentValue(pct);
            }
        }

        private void BtnDateThuCutoff_Click(object sender, RoutedEventArgs e)
        {
            TxtFpStatusDate.Text = FieldProgressHelpers.ComputeDefaultReportingThursdayIso(DateTime.Today);
        }

        private void BtnDateToday_Click(object sender, RoutedEventArgs e)
        {
            // Writes the same invariant yyyy-MM-dd format that the validator accepts exactly.
            TxtFpStatusDate.Text = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        private void BtnRemovePhotoEvidence_Click(object sender, RoutedEventArgs e)
        {
            // After removal, the submit request carries an empty PhotoEvidenceUri.
            _photoEvidenceUri = string.Empty;
            UpdatePhotoEvidenceUi();
        }

        private void BtnOpenPullProgress_Click(object sender, RoutedEventArgs e)
        {
            // Uses RowTaskId first, the reverse of the TaskId-first order used when building the
            // submit request. Empty strings are sent when there is no context.
            OpenPullProgressRequested?.Invoke(
                _taskContext?.ProjectFile ?? string.Empty,
                (!string.IsNullOrWhiteSpace(_taskContext?.RowTaskId)
                    ? _taskContext.RowTaskId
                    : _taskContext?.TaskId) ?? string.Empty);
        }

        /// <summary>
        /// On failure, the outputs are 0 and empty and the message is set. The percent must be an
        /// invariant integer from 0 to 100, and the date must match yyyy-MM-dd exactly, so an
        /// unpadded month or day is rejected; on success the trimmed text is returned.
        /// </summary>
        internal bool ValidateInputsForSubmit(out int validatedPct, out string validatedDateIso, out string? errorMessage)
        {
            validatedPct = 0;
            validatedDateIso = string.Empty;

            var pctRaw = (TxtFpPercent.Text ?? string.Empty).Trim();
            if (!int.TryParse(pctRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var pct) || pct < 0 || pct > 100)
            {
                errorMessage = "Enter a progress percentage between 0 and 100.";
                return false;
            }

            var dateRaw = (TxtFpStatusDate.Text ?? string.Empty).Trim();
            if (!DateTime.TryParseExact(dateRaw, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out _))
            {
                errorMessage = "Enter a valid status date (YYYY-MM-DD), or click Thu Cutoff / Today.";
                return false;
            }

            validatedPct = pct;
            validatedDateIso = dateRaw;
            errorMessage = null;
            return true;
        }

        /// <summary>
        /// Ctrl+Enter submits from anywhere in the overlay. Handling the preview event stops a
        /// multi-line box from inserting a line break, and the check on the submit button's enabled
        /// state keeps summary tasks and running saves from being triggered by keyboard.
        /// </summary>
        private void FieldProgressOverlayControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter || (Keyboard.Modifiers & ModifierKeys.Control) == 0)
                return;

            if (_isSubmitting || !BtnSubmitFieldProgress.IsEnabled)
                return;

            e.Handled = true;
            BtnSubmitFieldProgress_Click(BtnSubmitFieldProgress, new RoutedEventArgs());
        }

        private async void BtnSubmitFieldProgress_Click(object sender, RoutedEventArgs e)
        {
            // The _isSubmitting guard also stops a second submit arriving through the keyboard
            // path.
            if (_taskContext == null || _isSubmitting)
                return;

            if (!ValidateInputsForSubmit(out var validatedPct, out var validatedDateIso, out var validationError))
            {
                ToastRequested?.Invoke(validationError!, true);
                // Re-parses the percent to pick the field to focus: the percent box if it failed,
                // otherwise the date box, matching the validator's order.
                var pctForFocus = (TxtFpPercent.Text ?? string.Empty).Trim();
                if (!int.TryParse(pctForFocus, NumberStyles.Integer, CultureInfo.InvariantCulture, out var pctVal)
                    || pctVal < 0 || pctVal > 100)
                {
                    TxtFpPercent.Focus();
                    TxtFpPercent.SelectAll();
                }
                else
                {
                    TxtFpStatusDate.Focus();
                    TxtFpStatusDate.SelectAll();
                }
                return;
            }

            var delayCategory = (CmbFpDelayCategory.SelectedItem as string ?? string.Empty).Trim();

            // TaskId falls back to RowTaskId, and RowTaskId falls back to the live row id.
            // ApplyToMsProject also requires the box to be enabled, so a disabled box never
            // applies.
            var request = new FieldProgressSubmitRequestModel
            {
                ProjectFile = _taskContext.ProjectFile,
                TaskId = !string.IsNullOrWhiteSpace(_taskContext.TaskId)
                    ? _taskContext.TaskId
                    : _taskContext.RowTaskId,
                RowTaskId = !string.IsNullOrWhiteSpace(_taskContext.RowTaskId)
                    ? _taskContext.RowTaskId
                    : _liveMspTask?.RowId ?? string.Empty,
                Wbs = _taskContext.Wbs,
                TaskName = _taskContext.TaskName,
                StatusDateIso = validatedDateIso,
                NewPercent = validatedPct,
                CurrentPercent = (int)Math.Round(Math.Clamp(_taskContext.ActualPct, 0, 100)),
                PlannedPercent = (int)Math.Round(Math.Clamp(_taskContext.PlannedPct, 0, 100)),
                Notes = (TxtFpNotes.Text ?? string.Empty).Trim(),
                DelayCategory = delayCategory,
                DelayReason = (TxtFpDelayReason.Text ?? string.Empty).Trim(),
                PhotoEvidenceUri = _photoEvidenceUri,
                ApplyToMsProject = ChkFpApplyMsp.IsEnabled && ChkFpApplyMsp.IsChecked == true,
                PostSummaryToChat = ChkFpPostChat.IsChecked == true,
            };

            // The lock is set before awaiting, and finally always lifts it. Handler exceptions are
            // logged rather than rethrown out of this async void method, and with no subscriber
            // the lock lifts straight away.
            SetSubmitting(true);
            try
            {
                if (SubmitRequested != null)
                    await SubmitRequested.Invoke(request);
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed(nameof(FieldProgressOverlayControl), nameof(BtnSubmitFieldProgress_Click), ex);
            }
            finally
            {
                SetSubmitting(false);
            }
        }

        private void Backdrop_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!_isSubmitting)
                CloseRequested?.Invoke();
        }

        private void Card_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the event handled stops clicks inside the card from bubbling to the backdrop
            // and closing the overlay.
            e.Handled = true;
        }

        /// <summary>
        /// Shared by the close and cancel buttons.
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            if (!_isSubmitting)
                CloseRequested?.Invoke();
        }
    }
}
