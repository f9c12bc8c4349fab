/*
 * Drives a slide-in reminders drawer. The host pushes the list in through SetReminders and opens
 * or hides the custom-reminder form, and every user action becomes an event for the host to
 * handle. OpenCustomReminderComposer stores a draft object. Preset chips or typed text fill the
 * date and time boxes, and Save writes the parsed due time and note onto that same draft, hides
 * the form, then raises CustomReminderSaveRequested. Whether the "No reminders" panel shows
 * depends on both the list count and the form's visibility, so each path that changes either one
 * ends by calling UpdateEmptyState.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Controls.Overlays
{
    public partial class RemindersDrawerControl : UserControl
    {
        /// <summary>
        /// The reminder being edited in the custom form. It is set only by
        /// OpenCustomReminderComposer and cleared whenever the form is hidden, so it is null
        /// exactly when no form is open.
        /// </summary>
        private DiscussMessageReminder _draftTemplate;

        /// <summary>
        /// Bound as the list's ItemsSource in the constructor. SetReminders only ever changes it
        /// with a whole-range replace.
        /// </summary>
        public RangeObservableCollection<DiscussMessageReminder> Reminders { get; } = new RangeObservableCollection<DiscussMessageReminder>();

        public event System.Action CloseRequested;
        public event System.Action<DiscussMessageReminder> CustomReminderSaveRequested;
        public event System.Action<DiscussMessageReminder> OpenReminderRequested;
        public event System.Action<DiscussMessageReminder> SnoozeReminderRequested;
        public event System.Action<DiscussMessageReminder> CompleteReminderRequested;
        public event System.Action<DiscussMessageReminder> DeleteReminderRequested;

        public RemindersDrawerControl()
        {
            InitializeComponent();
            LstReminders.ItemsSource = Reminders;
            UpdateEmptyState();
        }

        /// <summary>
        /// A null sequence or null entries are skipped, so SetReminders(null) empties the list. The
        /// time-computed properties are refreshed on every incoming item even when the collection
        /// ends up unchanged. The badge and empty state are updated on every call.
        /// </summary>
        internal void SetReminders(IEnumerable<DiscussMessageReminder> items)
        {
            List<DiscussMessageReminder> nextItems = new List<DiscussMessageReminder>();
            if (items != null)
            {
                foreach (DiscussMessageReminder item in items)
                {
                    if (item == null)
                    {
                        continue;
                    }

                    item.RefreshTimeComputedProperties();
                    nextItems.Add(item);
                }
            }

            // Replacing only on a real difference keeps the bound list from being reset when the
            // host sends the same data again. For example, three reminders in the same order with
            // the same due time, status and note leave the collection untouched.
            if (!AreReminderSequencesEqual(Reminders, nextItems))
            {
                Reminders.ReplaceRange(nextItems);
            }

            TxtRemindersCountBadge.Text = Reminders.Count.ToString(CultureInfo.InvariantCulture);
            UpdateEmptyState();
        }

        /// <summary>
        /// Compares the lists position by position on Id, DueUtcMs, Status and Note only. Two lists
        /// with the same items in a different order count as different. A change only to fields
        /// such as ThreadTitle or PreviewText does not trigger a replace. String comparisons are
        /// ordinal, so a note differing only in case counts as changed.
        /// </summary>
        private static bool AreReminderSequencesEqual(
            IReadOnlyList<DiscussMessageReminder> current,
            IReadOnlyList<DiscussMessageReminder> next)
        {
            if (current.Count != next.Count)
            {
                return false;
            }

            for (int i = 0; i < current.Count; i++)
            {
                DiscussMessageReminder currentItem = current[i];
                DiscussMessageReminder nextItem = next[i];
                if (!string.Equals(currentItem.Id, nextItem.Id, System.StringComparison.Ordinal) ||
                    currentItem.DueUtcMs != nextItem.DueUtcMs ||
                    currentItem.Status != nextItem.Status ||
                    !string.Equals(currentItem.Note, nextItem.Note, System.StringComparison.Ordinal))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// draftTemplate is dereferenced straight away, so it must not be null. The preview falls
        /// back to ThreadTitle when PreviewText is blank or whitespace.
        /// </summary>
        internal void OpenCustomReminderComposer(DiscussMessageReminder draftTemplate, System.DateTimeOffset defaultLocalDue)
        {
            _draftTemplate = draftTemplate;
            TxtCustomReminderPreview.Text = string.IsNullOrWhiteSpace(draftTemplate.PreviewText)
                ? draftTemplate.ThreadTitle
                : draftTemplate.SenderName + ": " + draftTemplate.PreviewText;
            // Formatted with the invariant culture in the same patterns that Save parses, so an
            // unedited form always parses successfully.
            TxtCustomDate.Text = defaultLocalDue.LocalDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            TxtCustomTime.Text = defaultLocalDue.LocalDateTime.ToString("HH:mm", CultureInfo.InvariantCulture);
            TxtCustomNote.Text = draftTemplate.Note ?? string.Empty;
            TxtCustomReminderError.Text = string.Empty;
            TxtCustomReminderError.Visibility = Visibility.Collapsed;
            PnlCustomReminderForm.Visibility = Visibility.Visible;
            UpdateEmptyState();
            TxtCustomNote.Focus();
        }

        internal void HideCustomReminderComposer()
        {
            _draftTemplate = null;
            TxtCustomReminderError.Text = string.Empty;
            TxtCustomReminderError.Visibility = Visibility.Collapsed;
            PnlCustomReminderForm.Visibility = Visibility.Collapsed;
            UpdateEmptyState();
        }

        internal void PlayOpenTransition()
        {
            DiscussMotionHelper.AnimateSlideInFromRight(RemindersDrawerPanel, 28, RemindersDrawerScrim);
        }

        internal void ResetMotionState()
        {
            DiscussMotionHelper.ResetMotionState(RemindersDrawerPanel, RemindersDrawerScrim);
        }

        private void UpdateEmptyState()
        {
            // For example, with zero reminders but the custom form open, the empty-state text
            // stays hidden.
            PnlRemindersEmptyState.Visibility = Reminders.Count == 0 && PnlCustomReminderForm.Visibility != Visibility.Visible
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Preset keys come from the chip buttons' Tag strings, and any unrecognised key falls back
        /// to two hours. The chip only fills the date and time boxes and clears the error; the note
        /// is untouched and nothing is saved until Save is pressed.
        /// </summary>
        private void BtnQuickChip_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is FrameworkElement fe) || !(fe.Tag is string presetKey))
            {
                return;
            }

            ReminderPreset preset;
            switch (presetKey)
            {
                case "30m":
                    preset = ReminderPreset.In30Minutes;
                    break;
                case "2h":
                    preset = ReminderPreset.In2Hours;
                    break;
                case "tom8":
                    preset = ReminderPreset.Tomorrow8Am;
                    break;
                case "thu16":
                    preset = ReminderPreset.BeforeWeeklyCutoff;
                    break;
                default:
                    preset = ReminderPreset.In2Hours;
                    break;
            }

            // The preset is computed from the current moment and shown in local time.
            var dueLocal = FieldProgressHelpers.ComputeReminderPresetDueUtc(preset, System.DateTimeOffset.Now).LocalDateTime;
            TxtCustomDate.Text = dueLocal.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            TxtCustomTime.Text = dueLocal.ToString("HH:mm", CultureInfo.InvariantCulture);
            TxtCustomReminderError.Text = string.Empty;
            TxtCustomReminderError.Visibility = Visibility.Collapsed;
        }

        private void BtnSaveCustomReminder_Click(object sender, RoutedEventArgs e)
        {
            if (_draftTemplate == null)
            {
                HideCustomReminderComposer();
                return;
            }

            string date = (TxtCustomDate.Text ?? string.Empty).Trim();
            string time = (TxtCustomTime.Text ?? string.Empty).Trim();
            // Both inputs are trimmed and joined with a space. Two hour patterns are accepted, so
            // "9:05" and "09:05" both parse, but "09:5" fails. AssumeLocal makes the entered value
            // a local time. On failure the draft is left unchanged and the form stays open.
            if (!System.DateTime.TryParseExact(
                date + " " + time,
                new[] { "yyyy-MM-dd HH:mm", "yyyy-MM-dd H:mm" },
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeLocal,
                out System.DateTime local))
            {
                TxtCustomReminderError.Text = "Enter valid date (YYYY-MM-DD) and time (HH:mm).";
                TxtCustomReminderError.Visibility = Visibility.Visible;
                TxtCustomDate.Focus();
                return;
            }

            TxtCustomReminderError.Text = string.Empty;
            TxtCustomReminderError.Visibility = Visibility.Collapsed;
            // Converts the local time to UTC milliseconds using the machine's offset for that
            // date.
            _draftTemplate.DueUtcMs = new System.DateTimeOffset(local).ToUniversalTime().ToUnixTimeMilliseconds();
            _draftTemplate.Note = (TxtCustomNote.Text ?? string.Empty).Trim();

            // Captured before HideCustomReminderComposer clears _draftTemplate, so listeners
            // receive the edited draft rather than null.
            DiscussMessageReminder saved = _draftTemplate;
            HideCustomReminderComposer();
            CustomReminderSaveRequested?.Invoke(saved);
        }

        private void BtnCancelCustomReminder_Click(object sender, RoutedEventArgs e)
        {
            HideCustomReminderComposer();
            UpdateEmptyState();
        }

        /// <summary>
        /// Each row button's Tag is bound to its whole reminder item. The row handlers only raise
        /// events and leave all changes to the host.
        /// </summary>
        private void BtnReminderOpen_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is DiscussMessageReminder row)
            {
                OpenReminderRequested?.Invoke(row);
            }
        }

        private void BtnReminderSnooze_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is DiscussMessageReminder row)
            {
                SnoozeReminderRequested?.Invoke(row);
            }
        }

        private void BtnReminderDone_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is DiscussMessageReminder row)
            {
                CompleteReminderRequested?.Invoke(row);
            }
        }

        private void BtnReminderDelete_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is DiscussMessageReminder row)
            {
                DeleteReminderRequested?.Invoke(row);
            }
        }

        /// <summary>
        /// Clicking the scrim only asks for closing. The control never hides itself; the host
        /// decides.
        /// </summary>
        private void Backdrop_MouseDown(object sender, MouseButtonEventArgs e)
        {
            CloseRequested?.Invoke();
        }

        private void BtnCloseDrawer_Click(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke();
        }
    }
}
