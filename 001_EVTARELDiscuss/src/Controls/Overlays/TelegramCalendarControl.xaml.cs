/*
 * Shows a month calendar for one discussion thread. It fetches a month summary from the session,
 * turns each day and month into view-model tiles whose brushes are resolved up front, and loads
 * day thumbnails afterwards with at most two loads at a time. Each month load draws the local
 * result first, then the server result, and redraws only when the two differ. Two generation
 * counters and their cancellation sources make every async step check that it still belongs to the
 * latest request before it touches the UI. The day grid and the month/year picker share
 * _currentData, which also bounds navigation, while date choices, clearing and closing go to the
 * host as events.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using EVTAREL.Discuss.Data;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Controls.Overlays
{
    public partial class TelegramCalendarControl : UserControl
    {
        /// <summary>
        /// Returns a frozen brush. Frozen brushes are immutable, so one static instance can be
        /// shared by every control and tile without change tracking or thread affinity.
        /// </summary>
        private static SolidColorBrush CreateFrozenBrush(byte a, byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Fixed translucent scrims laid over day thumbnails. They are not theme resources, so a
        /// theme change never needs to rebuild them.
        /// </summary>
        private static readonly SolidColorBrush ThumbScrimSelectedBrush = CreateFrozenBrush(165, 2, 132, 199);
        private static readonly SolidColorBrush ThumbScrimInMonthBrush = CreateFrozenBrush(112, 15, 23, 42);
        private static readonly SolidColorBrush ThumbScrimOutMonthBrush = CreateFrozenBrush(138, 15, 23, 42);

        /// <summary>
        /// Backing collections for the three ItemsControls. They are bound once in the constructor
        /// and afterwards only cleared or refilled, so these instances must never be reassigned.
        /// </summary>
        private readonly RangeObservableCollection<CalendarDayTileVm> _dayTiles = new();
        private readonly RangeObservableCollection<CalendarMonthTileVm> _monthTiles = new();
        private readonly RangeObservableCollection<CalendarYearPillVm> _yearPills = new();
        /// <summary>
        /// Limits thumbnail loads started by HydrateDayThumbnailsAsync to two at once, shared by
        /// every render of this control.
        /// </summary>
        private readonly SemaphoreSlim _thumbThrottle = new(2, 2);

        private DiscussSession? _session;
        private string _threadId = string.Empty;
        /// <summary>
        /// The day drawn as selected. OpenForThread and day or Today clicks set it, and ResetState
        /// clears it.
        /// </summary>
        private DateTime? _selectedDate;
        /// <summary>
        /// Month shown in the day grid. LoadMonthAsync sets these before its first await, and
        /// RenderDayGrid lays out the grid from them rather than from the result.
        /// </summary>
        private int _displayYear = DateTime.Now.Year;
        private int _displayMonth = DateTime.Now.Month;
        /// <summary>
        /// Year shown in the month picker. It moves away from _displayYear while the user browses
        /// years, and is reset to it when the picker opens or a month load starts.
        /// </summary>
        private int _pickerYear = DateTime.Now.Year;
        private bool _isMonthYearMode;
        private bool _showClearFilterButton;
        /// <summary>
        /// True only when a blank thread id was allowed. In that case loads draw an empty month
        /// without using the session.
        /// </summary>
        private bool _allowEmptyThreadDateOnly;
        /// <summary>
        /// Most recent month result applied. Theme rebuilds, navigation bounds and the Today button
        /// read it, and both month loads and picker-year loads replace it.
        /// </summary>
        private DiscussCalendarMonthResult? _currentData;
        /// <summary>
        /// Cancellation sources for the current month load and the current picker-year load. Each
        /// is cancelled and disposed before it is replaced.
        /// </summary>
        private CancellationTokenSource? _loadCts;
        private CancellationTokenSource? _pickerYearCts;
        /// <summary>
        /// Request counters. An async continuation compares the value it captured with the current
        /// one and drops its result on a mismatch. _renderGeneration covers month loads and
        /// thumbnails, and _pickerYearGen covers picker-year loads.
        /// </summary>
        private int _renderGeneration;
        private int _pickerYearGen;
        // Theme tracking so we can rebuild the prebaked VM brushes when the app
        // theme changes (the VM bakes Brush objects at construction time, so a
        // theme flip needs a re-render with fresh resource lookups).
        private bool? _lastAppliedDarkTheme;

        // Diagnostic counter of day-grid renders.
        internal int DayGridRenderCountForTests { get; private set; }

        /// <summary>
        /// Binds the item collections once. All later updates go through those collections, so the
        /// bindings stay valid.
        /// </summary>
        public TelegramCalendarControl()
        {
            InitializeComponent();
            IcCalendarDays.ItemsSource = _dayTiles;
            IcMonthPickerCells.ItemsSource = _monthTiles;
            IcYearPickerPills.ItemsSource = _yearPills;
            Loaded += TelegramCalendarControl_Loaded;
            Unloaded += TelegramCalendarControl_Unloaded;
        }

        private void TelegramCalendarControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Removing the handler before adding it keeps a single subscription, because Loaded
            // can fire again after Unloaded.
            ThemeManager.ThemeChanged -= ThemeManager_ThemeChanged;
            ThemeManager.ThemeChanged += ThemeManager_ThemeChanged;
            // Rebuild brushes if the theme changed while the control was unloaded.
            if (_currentData != null && _lastAppliedDarkTheme != ThemeManager.IsDark)
            {
                RebuildThemeBrushes();
            }
            // Restart the month load that Unloaded cancelled.
            if (_loadCts == null && _session != null)
            {
                _ = LoadMonthAsync(_displayYear, _displayMonth);
            }
        }

        private void TelegramCalendarControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Detaching from the static ThemeChanged event stops it from keeping this control
            // alive. Cancelling loads stops async work from updating a detached view.
            ThemeManager.ThemeChanged -= ThemeManager_ThemeChanged;
            CancelPendingLoads();
        }

        private void ThemeManager_ThemeChanged(object? sender, bool isDark)
        {
            // Queues the rebuild on the control's dispatcher instead of running it inside the
            // event raise, so tiles and resource lookups are touched on the UI thread.
            _ = Dispatcher.BeginInvoke(new Action(() => RebuildThemeBrushes()));
        }

        /// <summary>
        /// Reuses the current generation and no cancellation token, so the rebuild does not
        /// invalidate loads still running. With 42 tiles present, RenderDayGrid restyles them in
        /// place. Without data there is nothing to restyle.
        /// </summary>
        private void RebuildThemeBrushes()
        {
            if (_currentData == null)
            {
                return;
            }
            // Re-run the cheap synchronous layout so the VM brushes pick up the
            // new DynamicResource tokens.
            RenderDayGrid(_currentData, Volatile.Read(ref _renderGeneration), CancellationToken.None);
            if (_isMonthYearMode)
            {
                RenderMonthPickerGrid(_currentData);
            }
        }

        /// <summary>
        /// Entry point for showing the calendar; a blank thread id resets everything unless
        /// allowEmptyThreadDateOnly is set. focusedDate wins over selectedDate for the month shown,
        /// future dates are clamped to today, and selectedDate defaults to that target. With both
        /// null, the current month opens with today selected, which hides the Today button. The
        /// load is started fire-and-forget, and LoadMonthAsync swallows its own exceptions.
        /// </summary>
        public void OpenForThread(DiscussSession session, string threadId, DateTime? focusedDate = null, DateTime? selectedDate = null, bool showClearFilterButton = false, bool allowEmptyThreadDateOnly = false)
        {
            if (string.IsNullOrWhiteSpace(threadId) && !allowEmptyThreadDateOnly)
            {
                ResetState();
                return;
            }

            _session = session;
            _threadId = (threadId ?? string.Empty).Trim();
            // Local-only mode is kept only when the id really is blank, so a caller that passes
            // both a thread and the flag still gets real loads.
            _allowEmptyThreadDateOnly = allowEmptyThreadDateOnly && string.IsNullOrWhiteSpace(_threadId);
            _showClearFilterButton = showClearFilterButton;

            var today = DateTime.Now.Date;
            var target = (focusedDate ?? selectedDate ?? today).Date;
            if (target > today) target = today;
            _displayYear = target.Year;
            _displayMonth = target.Month;
            _pickerYear = target.Year;
            _selectedDate = (selectedDate ?? target).Date;
            _isMonthYearMode = false;

            BtnClearFilterDate.Visibility = _showClearFilterButton ? Visibility.Visible : Visibility.Collapsed;
            UpdateHeaderModeUi();
            UpdateTodayButtonVisibility();
            _ = LoadMonthAsync(_displayYear, _displayMonth);
        }

        /// <summary>
        /// Bumping both generations first makes any continuation already past its await discard its
        /// result. Each field is cleared before Cancel, so no later call picks up a source that is
        /// being disposed. The empty catches absorb exceptions from cancellation callbacks and from
        /// disposal.
        /// </summary>
        public void CancelPendingLoads()
        {
            Interlocked.Increment(ref _renderGeneration);
            Interlocked.Increment(ref _pickerYearGen);
            var cts = _loadCts;
            _loadCts = null;
            if (cts != null)
            {
                try { cts.Cancel(); } catch { }
                try { cts.Dispose(); } catch { }
            }
            var pcts = _pickerYearCts;
            _pickerYearCts = null;
            if (pcts != null)
            {
                try { pcts.Cancel(); } catch { }
                try { pcts.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Returns the control to a blank state. The emptied collections clear the grid and picker
        /// on screen, and with no session or thread id, later loads return early until
        /// OpenForThread runs again.
        /// </summary>
        public void ResetState()
        {
            CancelPendingLoads();
            _session = null;
            _threadId = string.Empty;
            _currentData = null;
            _selectedDate = null;
            _isMonthYearMode = false;
            _showClearFilterButton = false;
            _allowEmptyThreadDateOnly = false;
            _dayTiles.Clear();
            _monthTiles.Clear();
            _yearPills.Clear();
        }

        /// <summary>
        /// Decides whether the server result would change what the local result drew. Equal counts
        /// plus a TryGetValue for every key of a mean both dictionaries hold the same key set. Each
        /// day is then compared by counts, media flag, first message id and ordinal preview
        /// strings. Only the fields listed here are compared.
        /// </summary>
        internal static bool AreMonthResultsEquivalent(DiscussCalendarMonthResult? a, DiscussCalendarMonthResult? b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }
            if (a == null || b == null)
            {
                return false;
            }
            if (a.HasServerCoverage != b.HasServerCoverage
                || a.Year != b.Year
                || a.Month != b.Month
                || a.MinCreatedAtMs != b.MinCreatedAtMs
                || a.Days.Count != b.Days.Count)
            {
                return false;
            }
            foreach (var kv in a.Days)
            {
                if (!b.Days.TryGetValue(kv.Key, out var other))
                {
                    return false;
                }
                if (kv.Value.MessageCount != other.MessageCount
                    || kv.Value.MediaCount != other.MediaCount
                    || kv.Value.HasVisualMedia != other.HasVisualMedia
                    || kv.Value.FirstMessageId != other.FirstMessageId
                    || !string.Equals(kv.Value.PreviewMediaUrl, other.PreviewMediaUrl, StringComparison.Ordinal)
                    || !string.Equals(kv.Value.PreviewLocalPath, other.PreviewLocalPath, StringComparison.Ordinal))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Loads one month in two phases. The local snapshot is drawn at once, then the server
        /// result replaces it and is drawn again only if AreMonthResultsEquivalent reports a
        /// change. The generation captured after CancelPendingLoads is checked after every await,
        /// so a newer navigation or a reset always wins. All exceptions are swallowed here because
        /// every caller starts this fire-and-forget.
        /// </summary>
        private async Task LoadMonthAsync(int year, int month)
        {
            // A blank thread with the empty-date option needs no session. Otherwise both a session
            // and a thread id are required, or nothing happens.
            var localOnlySnapshot = _allowEmptyThreadDateOnly && string.IsNullOrWhiteSpace(_threadId);
            if (!localOnlySnapshot && (_session == null || string.IsNullOrWhiteSpace(_threadId)))
            {
                return;
            }

            // Incrementing after cancelling makes gen unique to this call and invalidates every
            // earlier load, thumbnail batch and picker-year load.
            CancelPendingLoads();
            var gen = Interlocked.Increment(ref _renderGeneration);
            var cts = new CancellationTokenSource();
            _loadCts = cts;
            var ct = cts.Token;

            _displayYear = year;
            _displayMonth = month;
            _pickerYear = year;
            UpdateHeaderModeUi();
            UpdateMonthNavEnablement();
            UpdateTodayButtonVisibility();

            // Local-only mode draws a month with no day summaries, then ends without showing the
            // progress bar.
            if (localOnlySnapshot)
            {
                var empty = new DiscussCalendarMonthResult { Year = year, Month = month };
                _currentData = empty;
                RenderDayGrid(empty, gen, ct);
                if (_isMonthYearMode)
                {
                    RenderMonthPickerGrid(empty);
                }
                UpdateMonthNavEnablement();
                PrgCalendarSync.Visibility = Visibility.Collapsed;
                return;
            }

            // The progress bar stays up across both phases. In finally, only the load that still
            // owns the current generation, or one cancelled with no newer load started, hides it,
            // so a newer load's bar is not hidden early.
            PrgCalendarSync.Visibility = Visibility.Visible;
            try
            {
                var localCal = await _session!.GetThreadCalendarMonthLocalAsync(_threadId, year, month, ct);
                // A cancelled or superseded load returns here without touching _currentData or the
                // grid.
                if (ct.IsCancellationRequested || gen != Volatile.Read(ref _renderGeneration))
                {
                    return;
                }
                _currentData = localCal;
                RenderDayGrid(localCal, gen, ct);
                if (_isMonthYearMode)
                {
                    RenderMonthPickerGrid(localCal);
                }
                UpdateMonthNavEnablement();

                var serverCal = await _session.GetThreadCalendarMonthAsync(_threadId, year, month, false, ct);
                if (ct.IsCancellationRequested || gen != Volatile.Read(ref _renderGeneration))
                {
                    return;
                }

                // Example: if the server adds a day key or changes one day's MessageCount, changed
                // is true and the grid is rebuilt. Identical data only refreshes _currentData and
                // the navigation bounds.
                var changed = !AreMonthResultsEquivalent(localCal, serverCal);
                _currentData = serverCal;
                if (changed)
                {
                    RenderDayGrid(serverCal, gen, ct);
                    if (_isMonthYearMode)
                    {
                        RenderMonthPickerGrid(serverCal);
                    }
                }
                UpdateMonthNavEnablement();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("TelegramCalendarControl", "LoadMonthAsync", ex);
            }
            finally
            {
                if (gen == Volatile.Read(ref _renderGeneration) || _loadCts == null)
                {
                    PrgCalendarSync.Visibility = Visibility.Collapsed;
                }
            }
        }

        // Test seam: drive RenderDayGrid directly so tests can observe the per-month rebuild.
        internal void RenderDayGridForTests(DiscussCalendarMonthResult cal)
        {
            RenderDayGrid(cal, Volatile.Read(ref _renderGeneration), CancellationToken.None);
        }

        internal IReadOnlyList<CalendarDayTileVm> DayTilesForTests => _dayTiles;

        // All theme brushes are resolved synchronously here; thumbnails load
        // afterwards in the hydrate task below.
        private void RenderDayGrid(DiscussCalendarMonthResult cal, int renderGen, CancellationToken ct)
        {
            // Recording the theme used for this render lets Loaded tell later whether the baked
            // brushes are stale.
            _lastAppliedDarkTheme = ThemeManager.IsDark;
            DayGridRenderCountForTests++;

            var today = DateTime.Now.Date;
            // The grid starts on the Sunday on or before the 1st. For a month whose 1st is a
            // Wednesday, DayOfWeek is 3, so gridStart is three days earlier, cells 0 to 2 show the
            // previous month's last days, and the last cells spill into the next month.
            var first = new DateTime(_displayYear, _displayMonth, 1);
            var sundayOffset = (int)first.DayOfWeek; // Sun=0..Sat=6
            var gridStart = first.AddDays(-sundayOffset);
            // Without server coverage, a missing day summary means unknown rather than empty,
            // which keeps such days clickable.
            var serverKnown = cal.HasServerCoverage;

            // Theme brushes are looked up once per render. Each falls back to a system brush when
            // the resource is absent, so the grid still draws without the theme dictionaries.
            var accentBrush = TryFindResource("Evtarel.Accent.BlueButton") as Brush ?? Brushes.DodgerBlue;
            var serverBlueBrush = TryFindResource("Evtarel.Accent.Blue") as Brush ?? Brushes.DodgerBlue;
            var textPrimaryBrush = TryFindResource("Evtarel.Text.Primary") as Brush ?? Brushes.Black;
            var textMutedBrush = TryFindResource("Evtarel.Text.Muted") as Brush ?? Brushes.Gray;
            var textSubtleBrush = TryFindResource("Evtarel.Text.Subtle") as Brush ?? Brushes.LightGray;
            var hoverBrush = TryFindResource("Evtarel.Surface.Hover") as Brush ?? Brushes.LightGray;
            var softHoverBrush = TryFindResource("Evtarel.Soft.BlueHover") as Brush ?? hoverBrush;

            // A full set of 42 tiles is restyled in place through ApplyState, which keeps the item
            // containers. Otherwise a new list replaces the collection in one call at the end.
            var useExistingVms = _dayTiles.Count == 42;
            var list = useExistingVms ? null : new List<CalendarDayTileVm>(42);
            var thumbHydrate = new List<(CalendarDayTileVm vm, DiscussCalendarDaySummary summary, DateTime tileDate)>();

            // 42 fixed cells = 6 weeks × 7 days; always render the full grid for a stable shape.
            for (int i = 0; i < 42; i++)
            {
                var cellDate = gridStart.AddDays(i);
                // Day summaries are keyed by yyyy-MM-dd strings, so the key is built with the
                // invariant culture to match regardless of the user's locale.
                var cellIso = cellDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                var isInDisplayMonth = cellDate.Year == _displayYear && cellDate.Month == _displayMonth;
                var isFuture = cellDate > today;
                var isToday = cellDate == today;
                var isSelected = _selectedDate.HasValue && _selectedDate.Value.Date == cellDate;

                cal.Days.TryGetValue(cellIso, out var summary);
                var hasMessages = summary?.HasMessages ?? false;
                var hasVisualMedia = summary?.HasVisualMedia ?? false;
                // A day is clickable when it is not in the future and either has messages or has
                // not been confirmed empty by the server. Example: a past day with no summary is
                // clickable when coverage is false and not clickable when coverage is true.
                var isClickable = !isFuture && (hasMessages || !serverKnown);

                // Selected days take the accent fill both at rest and on hover. Other clickable
                // days get a stronger hover inside the month than outside it, and unclickable days
                // get no hover.
                var selectionFill = isSelected ? accentBrush : Brushes.Transparent;
                var hoverFill = isSelected
                    ? accentBrush
                    : isClickable
                        ? (isInDisplayMonth ? hoverBrush : softHoverBrush)
                        : Brushes.Transparent;

                // Text styling falls through in priority order, each branch dimmer than the one
                // before. Selected or thumbnail days use white over the accent fill or scrim, then
                // come future days, days with messages, unknown days, and finally confirmed-empty
                // days.
                Brush dayTextBrush;
                double dayTextOpacity;
                if (isSelected || hasVisualMedia)
                {
                    dayTextBrush = Brushes.White;
                    dayTextOpacity = (!isInDisplayMonth && hasVisualMedia && !isSelected) ? 0.9 : 1.0;
                }
                else if (isFuture)
                {
                    dayTextBrush = textSubtleBrush;
                    dayTextOpacity = 0.4;
                }
                else if (hasMessages)
                {
                    dayTextBrush = isInDisplayMonth ? textPrimaryBrush : textMutedBrush;
                    dayTextOpacity = isInDisplayMonth ? 1.0 : 0.72;
                }
                else if (!serverKnown)
                {
                    dayTextBrush = isInDisplayMonth ? textMutedBrush : textSubtleBrush;
                    dayTextOpacity = isInDisplayMonth ? 0.78 : 0.45;
                }
                else
                {
                    dayTextBrush = textSubtleBrush;
                    dayTextOpacity = isInDisplayMonth ? 0.46 : 0.3;
                }

                // A selected thumbnail day gets a 2-unit white ring, and an unselected today gets
                // a 1.5-unit accent ring. Selection takes precedence over today.
                var outerRingBrush = (isSelected && hasVisualMedia)
                    ? Brushes.White
                    : (isToday && !isSelected)
                        ? serverBlueBrush
                        : Brushes.Transparent;
                var outerRingThickness = (isSelected && hasVisualMedia)
                    ? 2.0
                    : (isToday && !isSelected)
                        ? 1.5
                        : 0.0;

                // Pre-baked thumbnail scrim color so the DayTile template binds it once.
                var thumbScrim = isSelected ? ThumbScrimSelectedBrush
                    : (isInDisplayMonth ? ThumbScrimInMonthBrush : ThumbScrimOutMonthBrush);

                var tooltip = BuildDayTooltip(cellDate, summary, isFuture, serverKnown);

                // The tile at index i is reused, so after ApplyState it may stand for a different
                // date than before, which the thumbnail loader checks.
                var tile = useExistingVms ? _dayTiles[i] : new CalendarDayTileVm();
                tile.ApplyState(
                    date: cellDate,
                    dayText: cellDate.Day.ToString(CultureInfo.InvariantCulture),
                    accessibleName: cellDate.ToString("MMMM d, yyyy", CultureInfo.InvariantCulture),
                    isCurrentMonth: isInDisplayMonth,
                    isSelected: isSelected,
                    isToday: isToday,
                    hasMessages: hasMessages,
                    hasVisualMedia: hasVisualMedia,
                    isClickable: isClickable,
                    summary: summary,
                    circleBackground: selectionFill,
                    hoverBackground: hoverFill,
                    textBrush: dayTextBrush,
                    textOpacity: dayTextOpacity,
                    dayFontWeight: (isSelected || hasMessages || isToday) ? FontWeights.SemiBold : FontWeights.Normal,
                    ringBrush: outerRingBrush,
                    ringThickness: outerRingThickness,
                    activityDotBrush: isSelected ? Brushes.White : serverBlueBrush,
                    showActivityDot: hasMessages && !hasVisualMedia && !isSelected,
                    thumbnailOpacity: isInDisplayMonth ? 1.0 : 0.56,
                    thumbnailScrimBrush: thumbScrim,
                    tooltipText: tooltip);

                if (!useExistingVms)
                {
                    list!.Add(tile);
                }

                // Only thumbnail days whose tile has no bitmap yet are queued. A reused tile that
                // already holds one is skipped.
                if (hasVisualMedia && summary != null && tile.ThumbnailSource == null)
                {
                    thumbHydrate.Add((tile, summary, cellDate));
                }
            }

            if (!useExistingVms)
            {
                // The whole range is replaced only on the first render, or after ResetState
                // emptied the collection.
                _dayTiles.ReplaceRange(list!);
            }
            if (thumbHydrate.Count > 0)
            {
                // Thumbnails load fire-and-forget under the same generation and token, so a later
                // load or CancelPendingLoads stops them.
                _ = HydrateDayThumbnailsAsync(thumbHydrate, renderGen, ct);
            }
        }

        // Thumbnails are loaded after the grid renders so the layout pass is not
        // blocked by image IO.
        private async Task HydrateDayThumbnailsAsync(List<(CalendarDayTileVm vm, DiscussCalendarDaySummary summary, DateTime tileDate)> jobs, int renderGen, CancellationToken ct)
        {
            // Without a session there is nothing to load from. Each job checks the generation
            // before waiting for a throttle slot, after getting one, after the load, and again on
            // the dispatcher, so stale work is dropped as early as possible.
            if (_session == null)
            {
                return;
            }
            var tasks = jobs.Select(async job =>
            {
                if (ct.IsCancellationRequested || renderGen != Volatile.Read(ref _renderGeneration))
                {
                    return;
                }
                await _thumbThrottle.WaitAsync(ct);
                try
                {
                    if (ct.IsCancellationRequested || renderGen != Volatile.Read(ref _renderGeneration))
                    {
                        return;
                    }
                    // Loads through the session's media service from the day's preview URL and
                    // local path.
                    var bmp = await _session.Media.GetOrLoadThumbnailAsync(job.summary.PreviewMediaUrl, job.summary.PreviewLocalPath, _session.Api, ct, null, 64);
                    if (bmp != null && !ct.IsCancellationRequested && renderGen == Volatile.Read(ref _renderGeneration))
                    {
                        await Dispatcher.InvokeAsync(() =>
                        {
                            if (ct.IsCancellationRequested || renderGen != Volatile.Read(ref _renderGeneration))
                            {
                                return;
                            }
                            // Tiles are reused across renders, so the bitmap is applied only if
                            // the tile still shows the date it was queued for.
                            if (job.vm.Date != job.tileDate)
                            {
                                return;
                            }
                            job.vm.ThumbnailSource = bmp;
                        });
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch
                {
                }
                finally
                {
                    _thumbThrottle.Release();
                }
            });
            // Failures are caught inside each job, and the outer catch keeps this fire-and-forget
            // task from surfacing anything.
            try
            {
                await Task.WhenAll(tasks);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Future days get only the header line. Empty days say either that they have no messages
        /// or, without server coverage, that a click jumps near the date. Example: 3 messages and 1
        /// media item give the header, a newline, then "3 messages • 1 photo/video".
        /// </summary>
        private static string BuildDayTooltip(DateTime date, DiscussCalendarDaySummary? summary, bool isFuture, bool serverKnown)
        {
            var header = date.ToString("MMMM d, yyyy", CultureInfo.InvariantCulture);
            if (isFuture)
            {
                return header;
            }
            if (summary == null || summary.MessageCount <= 0)
            {
                return serverKnown ? $"{header}\nNo messages" : $"{header}\nClick to jump near this date";
            }
            var activityText = summary.MessageCount == 1 ? "1 message" : $"{summary.MessageCount} messages";
            if (summary.MediaCount > 0)
            {
                var mediaText = summary.MediaCount == 1 ? "1 photo/video" : $"{summary.MediaCount} photos/videos";
                return $"{header}\n{activityText} • {mediaText}";
            }
            return $"{header}\n{activityText}";
        }

        /// <summary>
        /// Builds the year pills and the 12 month tiles for _pickerYear from one month result. That
        /// result carries the thread's earliest message time and, for its own year, the set of
        /// active months.
        /// </summary>
        private void RenderMonthPickerGrid(DiscussCalendarMonthResult cal)
        {
            TxtPickerYear.Text = _pickerYear.ToString(CultureInfo.InvariantCulture);

            var today = DateTime.Now.Date;
            var accentBrush = TryFindResource("Evtarel.Accent.BlueButton") as Brush ?? Brushes.DodgerBlue;
            var serverBlueBrush = TryFindResource("Evtarel.Accent.Blue") as Brush ?? Brushes.DodgerBlue;
            var textPrimaryBrush = TryFindResource("Evtarel.Text.Primary") as Brush ?? Brushes.Black;
            var textMutedBrush = TryFindResource("Evtarel.Text.Muted") as Brush ?? Brushes.Gray;
            var textSubtleBrush = TryFindResource("Evtarel.Text.Subtle") as Brush ?? Brushes.LightGray;
            var hoverBrush = TryFindResource("Evtarel.Surface.Hover") as Brush ?? Brushes.LightGray;
            var softBlueBgBrush = TryFindResource("Evtarel.Soft.BlueBg") as Brush ?? hoverBrush;

            // The earliest selectable year is 1970 unless the result reports a first message time.
            // That time is shifted by the result's offset before its year is taken, and the year
            // is clamped to the range from 1970 to the current year.
            var minYearFromApi = 1970;
            if (cal.MinCreatedAtMs > 0)
            {
                // Adding the offset and then reading UtcDateTime gives the wall-clock time at that
                // offset. For example, an offset of 120 minutes adds 7,200,000 ms, so an instant
                // at 23:30 UTC on a year's last day counts in the next year.
                var tzOffsetMs = cal.TimezoneOffsetMinutes * 60_000L;
                minYearFromApi = Math.Clamp(DateTimeOffset.FromUnixTimeMilliseconds(cal.MinCreatedAtMs + tzOffsetMs).UtcDateTime.Year, 1970, today.Year);
            }

            // Show up to five years around _pickerYear, bounded by the first activity year and today.
            var maxYear2 = Math.Min(today.Year, Math.Max(_pickerYear + 2, minYearFromApi + 4));
            // The window holds at most five years. With picker year P, first year F and current
            // year T: a P far from both ends gives P−2 to P+2, a P near T gives T−4 to T, and a P
            // equal to F gives F to F+4, each then cut to the range F to T.
            var minYear2 = Math.Max(minYearFromApi, maxYear2 - 4);

            var yearList = new List<CalendarYearPillVm>(Math.Max(1, maxYear2 - minYear2 + 1));
            for (int y = minYear2; y <= maxYear2; y++)
            {
                var isYearSelected = y == _pickerYear;
                yearList.Add(new CalendarYearPillVm
                {
                    Year = y,
                    Label = y.ToString(CultureInfo.InvariantCulture),
                    BackgroundBrush = isYearSelected ? accentBrush : Brushes.Transparent,
                    HoverBrush = isYearSelected ? accentBrush : hoverBrush,
                    BorderBrush = isYearSelected ? serverBlueBrush : Brushes.Transparent,
                    BorderThickness = new Thickness(isYearSelected ? 1 : 0),
                    TextBrush = isYearSelected ? Brushes.White : textMutedBrush,
                    LabelWeight = isYearSelected ? FontWeights.Bold : FontWeights.SemiBold
                });
            }
            _yearPills.ReplaceRange(yearList);
            // Prev is disabled at the first activity year and Next at the current year.
            BtnPrevYear.IsEnabled = _pickerYear > minYearFromApi;
            BtnNextYear.IsEnabled = _pickerYear < today.Year;

            var monthList = new List<CalendarMonthTileVm>(12);
            for (int m = 1; m <= 12; m++)
            {
                // In the current year, months after the current month are future and never
                // clickable.
                var isFutureMonth = (_pickerYear > today.Year) || (_pickerYear == today.Year && m > today.Month);
                var isCurrentSelection = _pickerYear == _displayYear && m == _displayMonth;
                var monthKey = $"{_pickerYear:0000}-{m:00}";
                // Only a result for the picker year knows its active months, keyed as a
                // zero-padded year-month string. For any other year, every past month is treated
                // as active, so it still shows and can be reached.
                var hasActivity = cal.Year == _pickerYear
                    ? cal.ActiveMonths.Contains(monthKey)
                    : !isFutureMonth;
                // Within the picker year, a month without activity stays clickable while the
                // server has not confirmed coverage.
                var isClickable = !isFutureMonth && (hasActivity || !cal.HasServerCoverage || cal.Year != _pickerYear);

                monthList.Add(new CalendarMonthTileVm
                {
                    Year = _pickerYear,
                    Month = m,
                    Label = CultureInfo.InvariantCulture.DateTimeFormat.GetAbbreviatedMonthName(m),
                    IsClickable = isClickable,
                    ShowActivityDot = hasActivity && !isCurrentSelection,
                    BackgroundBrush = isCurrentSelection ? accentBrush : (hasActivity ? softBlueBgBrush : Brushes.Transparent),
                    HoverBrush = isCurrentSelection ? accentBrush : hoverBrush,
                    BorderBrush = isCurrentSelection ? serverBlueBrush : Brushes.Transparent,
                    BorderThickness = new Thickness(isCurrentSelection ? 1 : 0),
                    TextBrush = isCurrentSelection ? Brushes.White :
                               (isClickable ? textPrimaryBrush :
                               (isFutureMonth ? textSubtleBrush : textMutedBrush)),
                    TextOpacity = isFutureMonth ? 0.4 : (isClickable ? 1.0 : 0.55),
                    LabelWeight = (isCurrentSelection || hasActivity) ? FontWeights.SemiBold : FontWeights.Normal
                });
            }
            _monthTiles.ReplaceRange(monthList);
        }

        /// <summary>
        /// Switches the visible panel and the disclosure arrow between day grid and month picker.
        /// The title always names the displayed month, never the picker year.
        /// </summary>
        private void UpdateHeaderModeUi()
        {
            var monthDate = new DateTime(_displayYear, _displayMonth, 1);
            var fullMonthTitle = monthDate.ToString("MMMM yyyy", CultureInfo.InvariantCulture);
            TxtMonthYearHeader.Text = fullMonthTitle;

            TxtDisclosure.Text = _isMonthYearMode ? "▾" : "▸";
            PnlDayGridView.Visibility = _isMonthYearMode ? Visibility.Collapsed : Visibility.Visible;
            PnlMonthYearPickerView.Visibility = _isMonthYearMode ? Visibility.Visible : Visibility.Collapsed;
            PnlMonthNavChevrons.Visibility = _isMonthYearMode ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Next is enabled only before the current month. Prev stops at the month of the first
        /// message, offset-adjusted as in RenderMonthPickerGrid. With no such time, Prev is
        /// disabled once February 1970 is shown.
        /// </summary>
        private void UpdateMonthNavEnablement()
        {
            var today = DateTime.Now.Date;
            var viewMonthStart = new DateTime(_displayYear, _displayMonth, 1);
            var todayMonthStart = new DateTime(today.Year, today.Month, 1);
            BtnNextMonth.IsEnabled = viewMonthStart < todayMonthStart;

            if (_currentData != null && _currentData.MinCreatedAtMs > 0)
            {
                var tzOffsetMs = _currentData.TimezoneOffsetMinutes * 60_000L;
                var minLocal = DateTimeOffset.FromUnixTimeMilliseconds(_currentData.MinCreatedAtMs + tzOffsetMs).UtcDateTime;
                var minMonthStart = new DateTime(minLocal.Year, minLocal.Month, 1);
                BtnPrevMonth.IsEnabled = viewMonthStart > minMonthStart;
            }
            else
            {
                BtnPrevMonth.IsEnabled = viewMonthStart > new DateTime(1970, 2, 1);
            }
        }

        private void UpdateTodayButtonVisibility()
        {
            var today = DateTime.Now.Date;
            // The Today button is hidden only when the current month is shown and today is the
            // selected date.
            var isDisplayingToday = (_displayYear == today.Year && _displayMonth == today.Month) && _selectedDate.HasValue && _selectedDate.Value.Date == today;
            BtnJumpToday.Visibility = isDisplayingToday ? Visibility.Collapsed : Visibility.Visible;
        }

        private void BtnMonthYearToggle_Click(object sender, RoutedEventArgs e)
        {
            // Opening the picker starts it at the displayed year and draws it from the data
            // already loaded, without a fetch.
            _isMonthYearMode = !_isMonthYearMode;
            if (_isMonthYearMode)
            {
                _pickerYear = _displayYear;
                if (_currentData != null) RenderMonthPickerGrid(_currentData);
            }
            UpdateHeaderModeUi();
            if (!_isMonthYearMode) ReloadDisplayedMonthIfStale();
        }

        private void ReloadDisplayedMonthIfStale()
        {
            // A picker-year load since the last month load may have replaced _currentData.
            if (_pickerYearCts != null)
            {
                _ = LoadMonthAsync(_displayYear, _displayMonth);
            }
        }

        private void BtnPrevMonth_Click(object sender, RoutedEventArgs e) => StepMonth(-1);
        private void BtnNextMonth_Click(object sender, RoutedEventArgs e) => StepMonth(1);

        /// <summary>
        /// Moves the view by delta months and loads it. It refuses months after the current one,
        /// years before 1970, and, when stepping back, months before the first message's month.
        /// Example: while viewing the first message's month, StepMonth(-1) returns without loading.
        /// Buttons, keys and the wheel all step through here.
        /// </summary>
        private void StepMonth(int delta)
        {
            var candidate = new DateTime(_displayYear, _displayMonth, 1).AddMonths(delta);
            var maxMonthStart = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            if (candidate > maxMonthStart || candidate.Year < 1970) return;

            if (delta < 0 && _currentData != null && _currentData.MinCreatedAtMs > 0)
            {
                var tzOffsetMs = _currentData.TimezoneOffsetMinutes * 60_000L;
                var minLocal = DateTimeOffset.FromUnixTimeMilliseconds(_currentData.MinCreatedAtMs + tzOffsetMs).UtcDateTime;
                var minMonthStart = new DateTime(minLocal.Year, minLocal.Month, 1);
                if (candidate < minMonthStart) return;
            }
            _ = LoadMonthAsync(candidate.Year, candidate.Month);
        }

        /// <summary>
        /// RefreshPickerYearAsync gets the previous year so a failed fetch can restore it. Any
        /// exception is logged instead of reaching the dispatcher from this async void handler.
        /// </summary>
        private async void BtnPrevYear_Click(object sender, RoutedEventArgs e)
        {
            if (_pickerYear <= 1970) return;
            var oldYear = _pickerYear;
            _pickerYear -= 1;
            try { await RefreshPickerYearAsync(rollbackYear: oldYear); }
            catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("TelegramCalendarControl", "BtnPrevYear_Click", ex); }
        }

        private async void BtnNextYear_Click(object sender, RoutedEventArgs e)
        {
            if (_pickerYear >= DateTime.Now.Year) return;
            var oldYear = _pickerYear;
            _pickerYear += 1;
            try { await RefreshPickerYearAsync(rollbackYear: oldYear); }
            catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("TelegramCalendarControl", "BtnNextYear_Click", ex); }
        }

        /// <summary>
        /// Fetches the server result for one month of _pickerYear and redraws the picker from it:
        /// the current month when that is this year, January otherwise. The result also becomes
        /// _currentData. No local snapshot is used, and the call's own generation and token let a
        /// later year change win. On a failure other than cancellation, the picker year is restored
        /// if this call is still current.
        /// </summary>
        private async Task RefreshPickerYearAsync(int? rollbackYear = null)
        {
            var localOnlySnapshot = _allowEmptyThreadDateOnly && string.IsNullOrWhiteSpace(_threadId);
            if (!localOnlySnapshot && (_session == null || string.IsNullOrWhiteSpace(_threadId)))
            {
                return;
            }

            // The year to restore on failure is the caller's old year, else the year of the last
            // applied result, else the displayed year.
            var oldYear = rollbackYear ?? _currentData?.Year ?? _displayYear;
            var gen = Interlocked.Increment(ref _pickerYearGen);
            var prevCts = _pickerYearCts;
            _pickerYearCts = null;
            if (prevCts != null)
            {
                try { prevCts.Cancel(); } catch { }
                try { prevCts.Dispose(); } catch { }
            }
            var cts = new CancellationTokenSource();
            _pickerYearCts = cts;
            var ct = cts.Token;

            TxtPickerYear.Text = _pickerYear.ToString(CultureInfo.InvariantCulture);
            BtnNextYear.IsEnabled = _pickerYear < DateTime.Now.Year;

            // Because the result's Year equals _pickerYear, RenderMonthPickerGrid takes that
            // year's activity from the result's ActiveMonths.
            var rightMonth = _pickerYear == DateTime.Now.Year ? DateTime.Now.Month : 1;

            if (localOnlySnapshot)
            {
                var empty = new DiscussCalendarMonthResult { Year = _pickerYear, Month = rightMonth };
                _currentData = empty;
                RenderMonthPickerGrid(empty);
                PrgCalendarSync.Visibility = Visibility.Collapsed;
                return;
            }

            PrgCalendarSync.Visibility = Visibility.Visible;
            try
            {
                var data = await _session!.GetThreadCalendarMonthAsync(_threadId, _pickerYear, rightMonth, false, ct);
                if (ct.IsCancellationRequested || gen != Volatile.Read(ref _pickerYearGen)) return;
                _currentData = data;
                RenderMonthPickerGrid(data);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("TelegramCalendarControl", "RefreshPickerYearAsync", ex);
                if (!ct.IsCancellationRequested && gen == Volatile.Read(ref _pickerYearGen))
                {
                    _pickerYear = oldYear;
                    TxtPickerYear.Text = _pickerYear.ToString(CultureInfo.InvariantCulture);
                    BtnNextYear.IsEnabled = _pickerYear < DateTime.Now.Year;
                }
            }
            finally
            {
                if (gen == Volatile.Read(ref _pickerYearGen))
                {
                    PrgCalendarSync.Visibility = Visibility.Collapsed;
                }
            }
        }

        private async void BtnPickerYearPill_Click(object sender, RoutedEventArgs e)
        {
            // The Tag carries the pill view model bound in the template. Pills for the year
            // already chosen, or outside the range from 1970 to the current year, are ignored.
            if ((sender as FrameworkElement)?.Tag is not CalendarYearPillVm ypill) return;
            if (ypill.Year == _pickerYear || ypill.Year < 1970 || ypill.Year > DateTime.Now.Year) return;
            _pickerYear = ypill.Year;
            try { await RefreshPickerYearAsync(); }
            catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("TelegramCalendarControl", "BtnPickerYearPill_Click", ex); }
        }

        private void BtnPickerMonth_Click(object sender, RoutedEventArgs e)
        {
            // Only clickable months act. Picking one leaves picker mode and loads that month,
            // which also resets _pickerYear to it.
            if ((sender as FrameworkElement)?.Tag is not CalendarMonthTileVm mvm || !mvm.IsClickable) return;
            _isMonthYearMode = false;
            UpdateHeaderModeUi();
            _ = LoadMonthAsync(mvm.Year, mvm.Month);
        }

        private void BtnCalendarDay_Click(object sender, RoutedEventArgs e)
        {
            // Records the selection and passes the tile's summary to the host; that summary is
            // null for days without data. The grid is not redrawn here, so the highlight moves on
            // the next render.
            if ((sender as FrameworkElement)?.Tag is not CalendarDayTileVm dvm || !dvm.IsClickable) return;
            _selectedDate = dvm.Date;
            DatePicked?.Invoke(this, new CalendarDatePickedEventArgs(dvm.Date, dvm.Summary));
        }

        private void BtnJumpToday_Click(object sender, RoutedEventArgs e)
        {
            // Reports today without changing the displayed month. The summary is attached only if
            // the loaded result contains today's key; otherwise it stays null.
            var today = DateTime.Now.Date;
            _selectedDate = today;
            DiscussCalendarDaySummary? sum = null;
            var key = today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            _currentData?.Days.TryGetValue(key, out sum);
            DatePicked?.Invoke(this, new CalendarDatePickedEventArgs(today, sum));
        }

        /// <summary>
        /// The clear and close actions are left entirely to the host through these events.
        /// </summary>
        private void BtnClearFilterDate_Click(object sender, RoutedEventArgs e) => ClearFilterRequested?.Invoke(this, EventArgs.Empty);
        private void BtnCloseCalendar_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, EventArgs.Empty);

        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape first leaves the month picker and closes the calendar only when already in
            // day mode. Page Up and Page Down step months with the same bounds as the arrows, even
            // while the picker is open.
            if (e.Key == Key.Escape)
            {
                if (_isMonthYearMode)
                {
                    _isMonthYearMode = false;
                    UpdateHeaderModeUi();
                    ReloadDisplayedMonthIfStale();
                }
                else
                {
                    CloseRequested?.Invoke(this, EventArgs.Empty);
                }
                e.Handled = true;
            }
            else if (e.Key == Key.PageUp)
            {
                StepMonth(-1);
                e.Handled = true;
            }
            else if (e.Key == Key.PageDown)
            {
                StepMonth(1);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Wheel state: the accumulated delta, when the last wheel event arrived, and when the last
        /// step was taken, all in Environment.TickCount64 milliseconds.
        /// </summary>
        private int _wheelDeltaAccumulator;
        private long _lastWheelTickMs;
        private long _lastWheelStepTickMs;

        /// <summary>
        /// Turns wheel input into month steps in day mode, or year steps in the picker. Every
        /// nonzero event is marked handled so outer scroll viewers do not scroll. Deltas add up
        /// until they reach one 120-unit notch either way, a pause over 260 ms discards a partial
        /// sum, and steps are at least 120 ms apart. Example: three 40-unit events within 260 ms
        /// step once, on the third. Scrolling up (positive delta) moves back in time.
        /// </summary>
        private async void UserControl_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (e.Delta == 0)
            {
                return;
            }
            e.Handled = true;
            var nowTicks = Environment.TickCount64;
            if (nowTicks - _lastWheelTickMs > 260)
            {
                _wheelDeltaAccumulator = 0;
            }
            _lastWheelTickMs = nowTicks;
            _wheelDeltaAccumulator += e.Delta;

            // Allow slower wheel cadence to step, but rate-limit to one step every 120ms.
            if (Math.Abs(_wheelDeltaAccumulator) < 120 || (nowTicks - _lastWheelStepTickMs) < 120)
            {
                return;
            }
            var dir = _wheelDeltaAccumulator > 0 ? -1 : 1;
            _wheelDeltaAccumulator = 0;
            _lastWheelStepTickMs = nowTicks;
            if (_isMonthYearMode)
            {
                // Year steps are clamped to the range from 1970 to the current year. At a bound no
                // fetch is made.
                var next = Math.Clamp(_pickerYear + dir, 1970, DateTime.Now.Year);
                if (next != _pickerYear)
                {
                    _pickerYear = next;
                    try { await RefreshPickerYearAsync(); }
                    catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("TelegramCalendarControl", "UserControl_PreviewMouseWheel", ex); }
                }
            }
            else
            {
                StepMonth(dir);
            }
        }

        /// <summary>
        /// Raised for a day click or the Today button. Handlers receive the date and, when known,
        /// that day's summary.
        /// </summary>
        public event System.EventHandler<CalendarDatePickedEventArgs>? DatePicked;
        public event System.EventHandler? ClearFilterRequested;
        public event System.EventHandler? CloseRequested;
    }
}
