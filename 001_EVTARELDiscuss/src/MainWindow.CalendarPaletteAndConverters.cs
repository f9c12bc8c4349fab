/*
 * Adds the behaviour behind the main window's calendar jump, command palette and Windows Hello
 * unlock, along with WPF value converters and a view model for filmstrip tiles. A calendar jump
 * turns a local day into a millisecond range, loads history around an anchor if needed, and picks
 * a target message through a chain of fallbacks. Command palette refreshes cancel any earlier run,
 * reuse a snapshot cached per session generation, and apply results only if the request is still
 * current. The Hello unlock disables the overlay inputs while the prompt is open and re-enables
 * them in a finally block, whatever the outcome.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using EVTAREL.Discuss;
using EVTAREL.Discuss.Controls.Overlays;
using EVTAREL.Discuss.Data;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using EVTAREL.Discuss.Themes;

namespace EVTAREL.Discuss;

public partial class MainWindow : Window
{
    internal enum AppLockEditorMode
    {
        None,
        Set,
        Change,
        Disable
    }

    /// <summary>
    /// Sequential layout keeps X before Y in memory, so the struct matches a native point of two
    /// consecutive 32-bit integers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint
    {
        public int X;

        public int Y;
    }

    /// <summary>
    /// Does nothing without a selected dialog or while another jump is running; the jump flag is
    /// cleared in finally, so an exception cannot leave jumps blocked.
    /// </summary>
    private async Task OpenCalendarDayAsync(DateTime localDate, DiscussCalendarDaySummary? daySummary)
    {
        if (_session.SelectedDialog == null || _isLoadingMoreForJump)
        {
            return;
        }
        // The bounds are local midnight to 23:59:59.999 converted to Unix milliseconds, so the
        // range follows the user's day: on a UTC+2 machine, local 00:00 maps to 22:00 UTC of the
        // previous day.
        DateTime day = localDate.Date;
        DateTime startOfDay = new DateTime(day.Year, day.Month, day.Day, 0, 0, 0, DateTimeKind.Local);
        DateTime endOfDay = new DateTime(day.Year, day.Month, day.Day, 23, 59, 59, 999, DateTimeKind.Local);
        long startOfDayMs = new DateTimeOffset(startOfDay).ToUnixTimeMilliseconds();
        long endOfDayMs = new DateTimeOffset(endOfDay).ToUnixTimeMilliseconds();
        _programmaticScrollVersion++;
        _scrollTracker.MarkUnpinnedForHistoryNavigation(180.0);
        _isLoadingMoreForJump = true;
        try
        {
            // Summary values are used only when positive; a summary with FirstMessageId 0 gives no
            // preferred id, so history is anchored by timestamp alone, or by start of day if
            // FirstCreatedAtMs is also 0.
            long? preferredMsgId = daySummary != null && daySummary.FirstMessageId > 0
                ? daySummary.FirstMessageId
                : null;
            long anchorCreatedAtMs = daySummary != null && daySummary.FirstCreatedAtMs > 0
                ? daySummary.FirstCreatedAtMs
                : startOfDayMs;
            DiscussMessageItem? preferred = preferredMsgId.HasValue
                ? _session.ActiveMessages.FirstOrDefault(m => m.Id == preferredMsgId.Value)
                : null;
            long? anchorId;
            // If the preferred message is already loaded, no history load is needed and its id
            // becomes the anchor.
            if (preferred != null)
            {
                anchorId = preferred.Id;
            }
            else
            {
                // The returned anchor id may be null or non-positive, which is why it is only
                // tried later in the chain.
                anchorId = await _session.LoadHistoryWindowAroundAsync(preferredMsgId, anchorCreatedAtMs, CancellationToken.None);
            }

            // Fallback order: preferred id, first non-deleted message inside the day, the loaded
            // anchor, first message at or after start of day, last at or before end of day, then
            // any non-deleted message.
            DiscussMessageItem? target = null;
            if (preferredMsgId.HasValue)
            {
                target = _session.ActiveMessages.FirstOrDefault(m => m.Id == preferredMsgId.Value);
            }
            if (target == null)
            {
                target = _session.ActiveMessages.FirstOrDefault(m => !m.IsDeleted && m.CreatedAt >= startOfDayMs && m.CreatedAt <= endOfDayMs);
            }
            if (target == null && anchorId.HasValue && anchorId.Value > 0)
            {
                target = _session.ActiveMessages.FirstOrDefault(m => m.Id == anchorId.Value);
            }
            if (target == null)
            {
                target = _session.ActiveMessages.FirstOrDefault(m => m.CreatedAt >= startOfDayMs)
                    ?? _session.ActiveMessages.LastOrDefault(m => m.CreatedAt <= endOfDayMs)
                    ?? _session.ActiveMessages.FirstOrDefault(m => !m.IsDeleted);
            }
            // Reached only when nothing is loaded or every loaded message is deleted.
            if (target == null)
            {
                ShowChatToast($"No messages found near {day:MMM d, yyyy}", true);
                return;
            }
            // A hidden target is swapped for the first visible message of the same day; if none
            // exists, the hidden target is kept.
            if (target.IsHiddenFromTimeline)
            {
                DiscussMessageItem? visible = _session.ActiveMessages.FirstOrDefault(m => !m.IsHiddenFromTimeline && m.CreatedAt >= startOfDayMs && m.CreatedAt <= endOfDayMs);
                if (visible != null)
                {
                    target = visible;
                }
            }
            await ScrollMessageIntoViewAndHighlightAsync(target, true);
        }
        finally
        {
            _isLoadingMoreForJump = false;
        }
    }

    /// <summary>
    /// Each call cancels and disposes the previous token source and installs its own, so only the
    /// newest refresh can apply results.
    /// </summary>
    private async Task RefreshCommandPaletteResultsAsync(bool debounce)
    {
        CommandPaletteOverlayControl? overlay = _commandPaletteOverlayControl;
        if (overlay == null)
        {
            return;
        }
        // Cancel and Dispose are wrapped separately, so a failure in one still lets the other run
        // and a fresh source is always installed.
        try
        {
            _commandPaletteCts?.Cancel();
        }
        catch
        {
        }
        try
        {
            _commandPaletteCts?.Dispose();
        }
        catch
        {
        }
        CancellationTokenSource cts = new CancellationTokenSource();
        _commandPaletteCts = cts;
        CancellationToken token = cts.Token;
        // Query, category and generation are captured before any await, so results are judged
        // against the state at request time.
        string query = overlay.TxtCommandPaletteSearch.Text ?? string.Empty;
        string category = _commandPaletteCategory;
        int generation = _session.SessionGeneration;
        List<CommandPaletteItem> items;
        try
        {
            // Only non-blank queries are delayed 110 ms; a keystroke inside that window cancels
            // the delay, and the resulting OperationCanceledException ends this run quietly.
            if (debounce && !string.IsNullOrWhiteSpace(query))
            {
                await Task.Delay(110, token);
            }
            DiscussSession.CommandPaletteSnapshot? snapshot = _commandPaletteSnapshot;
            // The snapshot is reused while the session generation is unchanged; a rebuilt one is
            // cached only if it is still current and the overlay is open, so a snapshot from an
            // earlier session is never stored.
            if (snapshot == null || snapshot.SessionGeneration != generation)
            {
                snapshot = await _session.BuildCommandPaletteSnapshotAsync(token);
                if (!token.IsCancellationRequested && generation == _session.SessionGeneration && IsCommandPaletteOverlayOpen)
                {
                    _commandPaletteSnapshot = snapshot;
                }
            }
            items = await _session.BuildCommandPaletteItemsAsync(query, category, token, snapshot);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed("MainWindow", nameof(RefreshCommandPaletteResultsAsync), ex);
            if (!token.IsCancellationRequested && generation == _session.SessionGeneration && IsCommandPaletteOverlayOpen)
            {
                ShowChatToast("Could not load command palette results", true);
            }
            return;
        }
        // Rechecked after the awaits, because the user may have typed again, switched session or
        // closed the palette meanwhile.
        if (token.IsCancellationRequested || generation != _session.SessionGeneration || !IsCommandPaletteOverlayOpen)
        {
            return;
        }
        _commandPaletteItems.ReplaceRange(items);
        _commandPaletteAppliedQuery = query;
        _commandPaletteAppliedCategory = category;
        // Resetting to -1 first means the following call starts from no selection, then selects
        // the first item, or none when the list is empty.
        _commandPaletteSelectedIndex = -1;
        SetCommandPaletteSelectedIndex(_commandPaletteItems.Count > 0 ? 0 : -1);
        overlay.PnlCommandPaletteEmpty.Visibility = _commandPaletteItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Gives "1 item" for one and "0 items" or "3 items" otherwise.
        overlay.TxtCommandPaletteCount.Text = _commandPaletteItems.Count == 1 ? "1 item" : $"{_commandPaletteItems.Count} items";
    }

    private async Task TryUnlockWithWindowsHelloFromOverlayAsync(bool showFailureBanner)
    {
        // Skips overlapping prompts, prompts during a passcode check, and prompts when the
        // workspace is not locked.
        if (_appLockHelloPromptInFlight || _isAppLockVerifying || !_appLockService.IsLocked)
        {
            return;
        }
        _appLockHelloPromptInFlight = true;
        // The Hello button is assumed present, while the unlock button and passcode box are
        // null-checked before being disabled.
        AppLockOverlayControl? overlay = _appLockOverlayControl;
        if (overlay != null)
        {
            overlay.BtnAppLockWindowsHello.IsEnabled = false;
            if (overlay.BtnAppLockUnlock != null)
            {
                overlay.BtnAppLockUnlock.IsEnabled = false;
            }
            if (overlay.PwdAppLockPasscode != null)
            {
                overlay.PwdAppLockPasscode.IsEnabled = false;
            }
        }
        try
        {
            nint ownerHandle = ResolveWindowsHelloOwnerHandle();
            AppLockHelloResult result = await _appLockService.TryUnlockWithWindowsHelloAsync("Unlock EVTAREL Discuss", ownerHandle);
            // After the await, the window may be closing or the overlay may have closed; the
            // result is then ignored, but finally still re-enables the inputs.
            if (_allowClose || !IsAppLockOverlayOpen)
            {
                return;
            }
            if (result == AppLockHelloResult.Verified)
            {
                UnlockWorkspaceUi();
                return;
            }
            if (showFailureBanner)
            {
                AppLockOverlayControl? current = _appLockOverlayControl;
                if (current != null && IsAppLockOverlayOpen)
                {
                    // Canceled and Failed get their own text; any other result is reported as
                    // unavailable. Every message points the user to the passcode.
                    current.TxtAppLockError.Text = result switch
                    {
                        AppLockHelloResult.Canceled => "Windows Hello canceled. Enter your passcode.",
                        AppLockHelloResult.Failed => "Windows Hello verification failed. Enter your passcode.",
                        _ => "Windows Hello unavailable. Enter your passcode."
                    };
                    current.TxtAppLockError.Visibility = Visibility.Visible;
                    try
                    {
                        // Focus failures are ignored so they cannot hide the error text already
                        // shown.
                        current.PwdAppLockPasscode?.Focus();
                    }
                    catch
                    {
                    }
                }
            }
        }
        finally
        {
            _appLockHelloPromptInFlight = false;
            // The overlay is read again rather than reusing the one captured before the await, so
            // the controls of whichever overlay is current get re-enabled.
            AppLockOverlayControl? current = _appLockOverlayControl;
            if (current != null)
            {
                current.BtnAppLockWindowsHello.IsEnabled = true;
                if (current.BtnAppLockUnlock != null)
                {
                    current.BtnAppLockUnlock.IsEnabled = true;
                }
                if (current.PwdAppLockPasscode != null)
                {
                    current.PwdAppLockPasscode.IsEnabled = true;
                }
            }
        }
    }
}
/// <summary>
/// True gives Collapsed; false, null or any non-bool gives Visible. Only one-way binding is
/// supported.
/// </summary>
public sealed class InverseBoolToVisConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is bool b && b ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
/// <summary>
/// Only a string with a non-whitespace character is Visible; null, non-strings and blank text
/// collapse.
/// </summary>
public sealed class NotEmptyToVisConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        string text = value as string;
        return (text != null && !string.IsNullOrWhiteSpace(text)) ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
public sealed class HexToBrushConverter : IValueConverter
{
    /// <summary>
    /// Shared by all converter instances and threads; keys ignore case, so "#ff0000" and "#FF0000"
    /// share one brush.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SolidColorBrush> _cache = new ConcurrentDictionary<string, SolidColorBrush>(StringComparer.OrdinalIgnoreCase);

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        string text = value as string;
        if (string.IsNullOrWhiteSpace(text))
        {
            return Brushes.Transparent;
        }
        if (_cache.TryGetValue(text, out SolidColorBrush value2))
        {
            return value2;
        }
        // At 512 entries the whole cache is emptied rather than trimmed, so later colours refill
        // it from scratch.
        if (_cache.Count >= 512)
        {
            _cache.Clear();
        }
        // Accepts anything ColorConverter parses, such as "#FF0000" or a named colour; unparseable
        // text caches Transparent, so it is not parsed again. Freezing makes the brush immutable
        // and usable from any thread.
        return _cache.GetOrAdd(text, delegate(string hex)
        {
            try
            {
                SolidColorBrush val = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
                val.Freeze();
                return val;
            }
            catch
            {
                return Brushes.Transparent;
            }
        });
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
/// <summary>
/// One tile per media message in a strip; selection drives the tile's size, border, opacity and the
/// visibility of its video badge.
/// </summary>
public sealed class MediaFilmstripItemVm : INotifyPropertyChanged
{
    /// <summary>
    /// Arguments are alpha, red, green, blue; the unselected border is white at alpha 51 of 255,
    /// about 20% opaque.
    /// </summary>
    private static readonly Brush SelectedBorderBrush = CreateFrozenBrush(255, 56, 189, 248);

    private static readonly Brush UnselectedBorderBrush = CreateFrozenBrush(51, 255, 255, 255);

    private BitmapSource? _thumbnailSource;

    private bool _isSelected;

    /// <summary>
    /// 0 means unclaimed and 1 means claimed; it is changed only through Interlocked.
    /// </summary>
    private int _hydrateClaimed;

    public int Index { get; }

    public DiscussMessageItem Message { get; }

    public BitmapSource? ThumbnailSource
    {
        get
        {
            return _thumbnailSource;
        }
        set
        {
            // Raises a notification only when a different instance is assigned.
            if (_thumbnailSource != value)
            {
                _thumbnailSource = value;
                OnPropertyChanged("ThumbnailSource");
            }
        }
    }

    public bool IsVideo => Message.IsVideoMedia;

    public Visibility VideoBadgeVisibility
    {
        get
        {
            if (!IsVideo)
            {
                return Visibility.Collapsed;
            }
            return Visibility.Visible;
        }
    }

    public bool IsSelected
    {
        get
        {
            return _isSelected;
        }
        set
        {
            if (_isSelected != value)
            {
                // The tile properties are computed from _isSelected, so one change must notify all
                // of them; a new derived property needs a line here too.
                _isSelected = value;
                OnPropertyChanged("IsSelected");
                OnPropertyChanged("TileSize");
                OnPropertyChanged("TileBorderBrush");
                OnPropertyChanged("TileBorderThickness");
                OnPropertyChanged("TileOpacity");
            }
        }
    }

    public double TileSize
    {
        get
        {
            if (!_isSelected)
            {
                // Selected tiles grow from 38 to 46.
                return 38.0;
            }
            return 46.0;
        }
    }

    public Brush TileBorderBrush
    {
        get
        {
            if (!_isSelected)
            {
                return UnselectedBorderBrush;
            }
            return SelectedBorderBrush;
        }
    }

    public Thickness TileBorderThickness
    {
        get
        {
            if (!_isSelected)
            {
                return new Thickness(1.0);
            }
            return new Thickness(2.0);
        }
    }

    public double TileOpacity
    {
        get
        {
            if (!_isSelected)
            {
                return 0.62;
            }
            return 1.0;
        }
    }

    /// <summary>
    /// The index is shown 1-based: index 2 with a blank sender gives "3 · Media".
    /// </summary>
    public string TooltipText => $"{Index + 1} · {(string.IsNullOrWhiteSpace(Message.Sender) ? "Media" : Message.Sender)}";

    public event PropertyChangedEventHandler? PropertyChanged;

    public MediaFilmstripItemVm(int index, DiscussMessageItem message)
    {
        Index = index;
        Message = message;
        // The thumbnail is copied once at construction; later changes on the message are not
        // tracked here.
        _thumbnailSource = message.ThumbnailSource;
    }

    /// <summary>
    /// Atomic check-and-set: only the first caller gets true until the claim is reset, so two
    /// threads cannot both start hydrating the same tile.
    /// </summary>
    internal bool TryClaimHydration()
    {
        return Interlocked.CompareExchange(ref _hydrateClaimed, 1, 0) == 0;
    }

    /// <summary>
    /// Clears the claim so a later TryClaimHydration can succeed again.
    /// </summary>
    internal void ResetHydrationClaim()
    {
        Interlocked.Exchange(ref _hydrateClaimed, 0);
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        // Callers pass explicit property names, so CallerMemberName applies only when the name is
        // omitted.
        this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    private static Brush CreateFrozenBrush(byte a, byte r, byte g, byte b)
    {
        System.Windows.Media.Color color = System.Windows.Media.Color.FromArgb(a, r, g, b);
        SolidColorBrush val = new SolidColorBrush(color);
        // Frozen brushes are immutable and can be shared across threads and tiles.
        if (val.CanFreeze)
        {
            val.Freeze();
        }
        return val;
    }
}
