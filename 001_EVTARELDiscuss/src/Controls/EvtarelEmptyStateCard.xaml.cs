/*
 * Fills an empty-state card's named XAML elements from its dependency properties. Each property's
 * change callback runs one of four Sync methods. Callbacks do nothing while IsInitialized is
 * false, and the constructor's full sync applies whatever values exist at that point. Cached
 * applied values let the motif, sizing and button-style work be skipped when the effective value
 * has not changed, while text and visibility are always rewritten.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace EVTAREL.Discuss.Controls;

public partial class EvtarelEmptyStateCard : System.Windows.Controls.UserControl
{
    /// <summary>
    /// The default is Discussion, and SyncMotif also maps Unknown to Discussion.
    /// </summary>
    public static readonly DependencyProperty MotifProperty =
        DependencyProperty.Register(nameof(Motif), typeof(EvtarelEmptyMotif), typeof(EvtarelEmptyStateCard),
            new PropertyMetadata(EvtarelEmptyMotif.Discussion, OnMotifChanged));

    public static readonly DependencyProperty EyebrowProperty =
        DependencyProperty.Register(nameof(Eyebrow), typeof(string), typeof(EvtarelEmptyStateCard),
            new PropertyMetadata(string.Empty, OnCopyChanged));

    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(EvtarelEmptyStateCard),
            new PropertyMetadata(string.Empty, OnCopyChanged));

    public static readonly DependencyProperty SubtitleProperty =
        DependencyProperty.Register(nameof(Subtitle), typeof(string), typeof(EvtarelEmptyStateCard),
            new PropertyMetadata(string.Empty, OnCopyChanged));

    public static readonly DependencyProperty ShortcutHintProperty =
        DependencyProperty.Register(nameof(ShortcutHint), typeof(string), typeof(EvtarelEmptyStateCard),
            new PropertyMetadata(string.Empty, OnCopyChanged));

    public static readonly DependencyProperty ActionTextProperty =
        DependencyProperty.Register(nameof(ActionText), typeof(string), typeof(EvtarelEmptyStateCard),
            new PropertyMetadata(string.Empty, OnActionChanged));

    /// <summary>
    /// "Green" and "Ghost" are matched case-insensitively; any other value, including the default
    /// "Blue", selects the blue style.
    /// </summary>
    public static readonly DependencyProperty ActionVariantProperty =
        DependencyProperty.Register(nameof(ActionVariant), typeof(string), typeof(EvtarelEmptyStateCard),
            new PropertyMetadata("Blue", OnActionChanged));

    /// <summary>
    /// Has no change callback; it is read only when the button is clicked.
    /// </summary>
    public static readonly DependencyProperty ActionCommandProperty =
        DependencyProperty.Register(nameof(ActionCommand), typeof(ICommand), typeof(EvtarelEmptyStateCard),
            new PropertyMetadata(null));

    /// <summary>
    /// IsCompact and ShowCardChrome share one callback because the chrome's corner radii and
    /// padding depend on the compact setting.
    /// </summary>
    public static readonly DependencyProperty IsCompactProperty =
        DependencyProperty.Register(nameof(IsCompact), typeof(bool), typeof(EvtarelEmptyStateCard),
            new PropertyMetadata(false, OnChromeOrSizingChanged));

    public static readonly DependencyProperty ShowCardChromeProperty =
        DependencyProperty.Register(nameof(ShowCardChrome), typeof(bool), typeof(EvtarelEmptyStateCard),
            new PropertyMetadata(true, OnChromeOrSizingChanged));

    /// <summary>
    /// The last values pushed to the visuals. Null means nothing has been applied yet, so the first
    /// pass always does its work.
    /// </summary>
    private EvtarelEmptyMotif? _appliedMotif;
    private bool? _appliedIsCompact;
    private bool? _appliedShowCardChrome;
    private string? _appliedActionStyleKey;

    public EvtarelEmptyStateCard()
    {
        InitializeComponent();
        SyncAllVisualState();
    }

    /// <summary>
    /// Counts Sync passes that get past their early-exit checks; SyncCopy and SyncAction count on
    /// every call.
    /// </summary>
    internal int SyncPassCountForTests { get; private set; }

    /// <summary>
    /// Raised after the command (if any) has run, whether or not the command executed.
    /// </summary>
    public event RoutedEventHandler? ActionClick;

    public EvtarelEmptyMotif Motif
    {
        get => (EvtarelEmptyMotif)GetValue(MotifProperty);
        set => SetValue(MotifProperty, value);
    }

    public string Eyebrow
    {
        get => (string)GetValue(EyebrowProperty);
        set => SetValue(EyebrowProperty, value);
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Subtitle
    {
        get => (string)GetValue(SubtitleProperty);
        set => SetValue(SubtitleProperty, value);
    }

    public string ShortcutHint
    {
        get => (string)GetValue(ShortcutHintProperty);
        set => SetValue(ShortcutHintProperty, value);
    }

    public string ActionText
    {
        get => (string)GetValue(ActionTextProperty);
        set => SetValue(ActionTextProperty, value);
    }

    public string ActionVariant
    {
        get => (string)GetValue(ActionVariantProperty);
        set => SetValue(ActionVariantProperty, value);
    }

    public ICommand? ActionCommand
    {
        get => (ICommand?)GetValue(ActionCommandProperty);
        set => SetValue(ActionCommandProperty, value);
    }

    public bool IsCompact
    {
        get => (bool)GetValue(IsCompactProperty);
        set => SetValue(IsCompactProperty, value);
    }

    public bool ShowCardChrome
    {
        get => (bool)GetValue(ShowCardChromeProperty);
        set => SetValue(ShowCardChromeProperty, value);
    }

    private static void OnMotifChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is EvtarelEmptyStateCard card && card.IsInitialized)
            card.SyncMotif();
    }

    private static void OnChromeOrSizingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is EvtarelEmptyStateCard card && card.IsInitialized)
            card.SyncChromeAndSizing();
    }

    private static void OnCopyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is EvtarelEmptyStateCard card && card.IsInitialized)
            card.SyncCopy();
    }

    private static void OnActionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is EvtarelEmptyStateCard card && card.IsInitialized)
            card.SyncAction();
    }

    /// <summary>
    /// Called once from the constructor after InitializeComponent, because the named elements exist
    /// only from then on.
    /// </summary>
    private void SyncAllVisualState()
    {
        SyncMotif();
        SyncChromeAndSizing();
        SyncCopy();
        SyncAction();
    }

    /// <summary>
    /// Example: changing Motif from Unknown to Discussion gives the same effective value, so the
    /// pass is skipped. The template is looked up by the key "MotifTemplate_" plus the enum name in
    /// the control's own Resources. The motif is recorded even when no template is found, so
    /// setting the same motif again does not retry.
    /// </summary>
    private void SyncMotif()
    {
        var motif = Motif == EvtarelEmptyMotif.Unknown ? EvtarelEmptyMotif.Discussion : Motif;
        if (_appliedMotif is { } existingMotif && existingMotif == motif)
            return;

        _appliedMotif = motif;
        SyncPassCountForTests++;
        if (Resources[$"MotifTemplate_{motif}"] is System.Windows.DataTemplate template)
        {
            MotifContentHost.ContentTemplate = template;
            // The enum value becomes the template's data item.
            MotifContentHost.Content = motif;
        }
    }

    /// <summary>
    /// Returns early only when both compact and chrome are unchanged. The sizing block reruns only
    /// when compact changed, but the chrome block reruns on every pass that gets this far. Example:
    /// compact set to true with chrome on gives 56-pixel art, a surface radius of 18, a highlight
    /// radius of 17 and padding of 16/14.
    /// </summary>
    private void SyncChromeAndSizing()
    {
        var compact = IsCompact;
        var shellChrome = ShowCardChrome;
        if (_appliedIsCompact is { } existingCompact
            && existingCompact == compact
            && _appliedShowCardChrome is { } existingChrome
            && existingChrome == shellChrome)
        {
            return;
        }

        SyncPassCountForTests++;
        if (_appliedIsCompact is not { } appliedCompact || appliedCompact != compact)
        {
            _appliedIsCompact = compact;
            ArtViewbox.Width = compact ? 56 : 76;
            ArtViewbox.Height = compact ? 56 : 76;
            ArtViewbox.Margin = compact ? new Thickness(0, 0, 0, 8) : new Thickness(0, 0, 0, 12);
            TxtTitle.FontSize = compact ? 13 : 14.5;
            TxtSubtitle.FontSize = compact ? 11.5 : 12.5;
            TxtSubtitle.LineHeight = compact ? 16 : 18;
            TxtSubtitle.MaxWidth = compact ? 235 : 270;
        }

        _appliedShowCardChrome = shellChrome;
        if (shellChrome)
        {
            CardShadowLayer.Visibility = Visibility.Visible;
            CardInnerHighlightLayer.Visibility = Visibility.Visible;
            // Resource references rather than fixed brushes, so the surface follows later changes
            // to these resources; the chrome-off branch overrides them with local Transparent
            // values.
            CardSurfaceLayer.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "Evtarel.Glass.SurfaceBrush");
            CardSurfaceLayer.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "Evtarel.Glass.RimBrush");
            CardSurfaceLayer.BorderThickness = new Thickness(1);
            CardSurfaceLayer.CornerRadius = new CornerRadius(compact ? 18 : 20);
            CardShadowLayer.CornerRadius = new CornerRadius(compact ? 18 : 20);
            CardInnerHighlightLayer.CornerRadius = new CornerRadius(compact ? 17 : 19);
            CardSurfaceLayer.Padding = compact ? new Thickness(16, 14, 16, 14) : new Thickness(26, 24, 26, 24);
            return;
        }

        CardShadowLayer.Visibility = Visibility.Collapsed;
        CardInnerHighlightLayer.Visibility = Visibility.Collapsed;
        CardSurfaceLayer.Background = System.Windows.Media.Brushes.Transparent;
        CardSurfaceLayer.BorderBrush = System.Windows.Media.Brushes.Transparent;
        CardSurfaceLayer.BorderThickness = new Thickness(0);
        CardSurfaceLayer.Padding = compact ? new Thickness(12, 10, 12, 10) : new Thickness(20, 18, 20, 18);
    }

    /// <summary>
    /// Not cached: a change to any one of the four texts rewrites all four. Null becomes empty
    /// text, and whitespace-only text collapses its element.
    /// </summary>
    private void SyncCopy()
    {
        SyncPassCountForTests++;
        TxtEyebrow.Text = Eyebrow ?? string.Empty;
        TxtEyebrow.Visibility = string.IsNullOrWhiteSpace(Eyebrow) ? Visibility.Collapsed : Visibility.Visible;

        TxtTitle.Text = Title ?? string.Empty;
        TxtTitle.Visibility = string.IsNullOrWhiteSpace(Title) ? Visibility.Collapsed : Visibility.Visible;

        TxtSubtitle.Text = Subtitle ?? string.Empty;
        TxtSubtitle.Visibility = string.IsNullOrWhiteSpace(Subtitle) ? Visibility.Collapsed : Visibility.Visible;

        TxtShortcutHint.Text = ShortcutHint ?? string.Empty;
        // For the shortcut hint, the surrounding border is collapsed, not just the text.
        BdrShortcutHint.Visibility = string.IsNullOrWhiteSpace(ShortcutHint) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Empty or whitespace text collapses the button but keeps its current style.
    /// </summary>
    private void SyncAction()
    {
        SyncPassCountForTests++;
        if (!string.IsNullOrWhiteSpace(ActionText))
        {
            BtnAction.Content = ActionText;
            BtnAction.Visibility = Visibility.Visible;
            var styleKey = string.Equals(ActionVariant, "Green", StringComparison.OrdinalIgnoreCase)
                ? "GreenPillButtonStyle"
                : string.Equals(ActionVariant, "Ghost", StringComparison.OrdinalIgnoreCase)
                    ? "GlassPillButtonStyle"
                    : "BluePillButtonStyle";
            // The style is looked up with TryFindResource, which also searches parent elements and
            // application resources. The key is recorded only when the lookup succeeds, so a
            // missing style is retried on the next pass.
            if (!string.Equals(_appliedActionStyleKey, styleKey, StringComparison.Ordinal)
                && TryFindResource(styleKey) is Style actionStyle)
            {
                _appliedActionStyleKey = styleKey;
                BtnAction.Style = actionStyle;
            }
        }
        else
        {
            BtnAction.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// The command receives a null parameter and runs only if CanExecute(null) is true.
    /// </summary>
    private void BtnAction_Click(object sender, RoutedEventArgs e)
    {
        if (ActionCommand != null && ActionCommand.CanExecute(null))
            ActionCommand.Execute(null);

        ActionClick?.Invoke(this, e);
    }
}
