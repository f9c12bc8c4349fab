/*
 * Defines the data objects behind the calendar overlay. The year pill has init-only values fixed
 * when it is built. The day tile raises PropertyChanged for each property whose value changes, so
 * one tile object can be reused as the grid shifts. ApplyState pushes a tile's whole state in one
 * call, and only the values that really differ fire notifications. It also drops the tile's bitmap
 * whenever the date or the preview keys change, so an image set for one day is not left on
 * another. ShowThumbnail is derived from ThumbnailSource and is notified together with it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Controls.Overlays;

/// <summary>Year strip pill for the Calendar overlay.</summary>
public sealed class CalendarYearPillVm
{
    /// <summary>
    /// Every value is init-only and no notification is raised, so a pill's look cannot change after
    /// creation; a different look needs a new pill.
    /// </summary>
    public int Year { get; init; }
    public string Label { get; init; } = string.Empty;
    public Brush BackgroundBrush { get; init; } = Brushes.Transparent;
    public Brush HoverBrush { get; init; } = Brushes.Transparent;
    public Thickness BorderThickness { get; init; }
    public Brush BorderBrush { get; init; } = Brushes.Transparent;
    public Brush TextBrush { get; init; } = Brushes.Black;
    public FontWeight LabelWeight { get; init; } = FontWeights.SemiBold;
}

/// <summary>Single day tile for the calendar overlay (INotifyPropertyChanged for diff updates).</summary>
public sealed class CalendarDayTileVm : INotifyPropertyChanged
{
    private DateTime _date;
    private string _dayText = string.Empty;
    private string _accessibleName = string.Empty;
    private bool _isCurrentMonth;
    private bool _isSelected;
    private bool _isToday;
    private bool _hasMessages;
    private bool _hasVisualMedia;
    private bool _isClickable;
    private DiscussCalendarDaySummary? _summary;
    private Brush _circleBackground = Brushes.Transparent;
    private Brush _hoverBackground = Brushes.Transparent;
    private Brush _textBrush = Brushes.Black;
    private double _textOpacity = 1;
    private FontWeight _dayFontWeight = FontWeights.Normal;
    private Brush _ringBrush = Brushes.Transparent;
    private double _ringThickness;
    private Brush _activityDotBrush = Brushes.DodgerBlue;
    private bool _showActivityDot;
    private double _thumbnailOpacity = 1;
    private Brush _thumbnailScrimBrush = Brushes.Transparent;
    private BitmapSource? _thumbnailSource;
    /// <summary>
    /// Preview keys that the current ThumbnailSource was set for. ApplyState compares them with the
    /// incoming summary to decide whether the bitmap still fits. Both are null when the day has no
    /// visual media.
    /// </summary>
    private string? _thumbUrlKey;
    private string? _thumbPathKey;
    private string _tooltipText = string.Empty;

    public DateTime Date
    {
        get => _date;
        set => SetField(ref _date, value);
    }

    public string DayText
    {
        get => _dayText;
        set => SetField(ref _dayText, value);
    }

    public string AccessibleName
    {
        get => _accessibleName;
        set => SetField(ref _accessibleName, value);
    }

    public bool IsCurrentMonth
    {
        get => _isCurrentMonth;
        set => SetField(ref _isCurrentMonth, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }

    public bool IsToday
    {
        get => _isToday;
        set => SetField(ref _isToday, value);
    }

    public bool HasMessages
    {
        get => _hasMessages;
        set => SetField(ref _hasMessages, value);
    }

    public bool HasVisualMedia
    {
        get => _hasVisualMedia;
        set => SetField(ref _hasVisualMedia, value);
    }

    public bool IsClickable
    {
        get => _isClickable;
        set => SetField(ref _isClickable, value);
    }

    public DiscussCalendarDaySummary? Summary
    {
        get => _summary;
        set => SetField(ref _summary, value);
    }

    public Brush CircleBackground
    {
        get => _circleBackground;
        set => SetField(ref _circleBackground, value);
    }

    public Brush HoverBackground
    {
        get => _hoverBackground;
        set => SetField(ref _hoverBackground, value);
    }

    public Brush TextBrush
    {
        get => _textBrush;
        set => SetField(ref _textBrush, value);
    }

    public double TextOpacity
    {
        get => _textOpacity;
        set => SetField(ref _textOpacity, value);
    }

    public FontWeight DayFontWeight
    {
        get => _dayFontWeight;
        set => SetField(ref _dayFontWeight, value);
    }

    public Brush RingBrush
    {
        get => _ringBrush;
        set => SetField(ref _ringBrush, value);
    }

    public double RingThickness
    {
        get => _ringThickness;
        set => SetField(ref _ringThickness, value);
    }

    public Brush ActivityDotBrush
    {
        get => _activityDotBrush;
        set => SetField(ref _activityDotBrush, value);
    }

    public bool ShowActivityDot
    {
        get => _showActivityDot;
        set => SetField(ref _showActivityDot, value);
    }

    public double ThumbnailOpacity
    {
        get => _thumbnailOpacity;
        set => SetField(ref _thumbnailOpacity, value);
    }

    public Brush ThumbnailScrimBrush
    {
        get => _thumbnailScrimBrush;
        set => SetField(ref _thumbnailScrimBrush, value);
    }

    public string TooltipText
    {
        get => _tooltipText;
        set => SetField(ref _tooltipText, value);
    }

    /// <summary>
    /// Unlike the other properties this one does not use SetField. It compares by reference, and
    /// every change also notifies ShowThumbnail, which is computed from this field and has no
    /// setter of its own to raise its notification.
    /// </summary>
    public BitmapSource? ThumbnailSource
    {
        get => _thumbnailSource;
        set
        {
            if (!ReferenceEquals(_thumbnailSource, value))
            {
                _thumbnailSource = value;
                OnPropertyChanged(nameof(ThumbnailSource));
                OnPropertyChanged(nameof(ShowThumbnail));
            }
        }
    }

    /// <summary>
    /// True exactly while a bitmap is set; ApplyState clearing ThumbnailSource to null turns it
    /// off.
    /// </summary>
    public bool ShowThumbnail => _thumbnailSource is not null;

    /// <summary>
    /// Refreshes the whole tile in one call. Each setter fires only on a real change, so applying
    /// the same state twice raises no notifications and keeps the existing bitmap.
    /// </summary>
    internal void ApplyState(
        DateTime date,
        string dayText,
        string accessibleName,
        bool isCurrentMonth,
        bool isSelected,
        bool isToday,
        bool hasMessages,
        bool hasVisualMedia,
        bool isClickable,
        DiscussCalendarDaySummary? summary,
        Brush circleBackground,
        Brush hoverBackground,
        Brush textBrush,
        double textOpacity,
        FontWeight dayFontWeight,
        Brush ringBrush,
        double ringThickness,
        Brush activityDotBrush,
        bool showActivityDot,
        double thumbnailOpacity,
        Brush thumbnailScrimBrush,
        string tooltipText)
    {
        // The keys are null whenever hasVisualMedia is false, even if the summary holds preview
        // values, so a day without visual media always compares as changed and loses its bitmap.
        var urlKey = hasVisualMedia ? summary?.PreviewMediaUrl : null;
        var pathKey = hasVisualMedia ? summary?.PreviewLocalPath : null;
        // The bitmap is cleared if the date moved, the day has no visual media, or either key
        // differs by ordinal comparison, where case matters. Example: a tile reused for the 3rd
        // after showing the 2nd with the same URL is cleared because the date differs. The same
        // date with the same keys keeps its bitmap.
        if (_date != date || !hasVisualMedia
            || !string.Equals(_thumbUrlKey, urlKey, StringComparison.Ordinal)
            || !string.Equals(_thumbPathKey, pathKey, StringComparison.Ordinal))
            ThumbnailSource = null;

        // The keys are stored only after the comparison above, which must read the old _date and
        // old keys. Updating them first would make every check match and keep stale images.
        _thumbUrlKey = urlKey;
        _thumbPathKey = pathKey;

        Date = date;
        DayText = dayText;
        AccessibleName = accessibleName;
        IsCurrentMonth = isCurrentMonth;
        IsSelected = isSelected;
        IsToday = isToday;
        HasMessages = hasMessages;
        HasVisualMedia = hasVisualMedia;
        IsClickable = isClickable;
        Summary = summary;
        CircleBackground = circleBackground;
        HoverBackground = hoverBackground;
        TextBrush = textBrush;
        TextOpacity = textOpacity;
        DayFontWeight = dayFontWeight;
        RingBrush = ringBrush;
        RingThickness = ringThickness;
        ActivityDotBrush = activityDotBrush;
        ShowActivityDot = showActivityDot;
        ThumbnailOpacity = thumbnailOpacity;
        ThumbnailScrimBrush = thumbnailScrimBrush;
        TooltipText = tooltipText;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Returns false and raises nothing when the default equality comparer finds the values equal.
    /// The property name comes from the calling setter through CallerMemberName.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    /// <summary>
    /// The ThumbnailSource setter passes names explicitly so it can notify both itself and
    /// ShowThumbnail.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
