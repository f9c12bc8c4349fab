/*
 * Renders a message string as a read-only, selectable rich text document and sizes that document
 * to its content. Setting TextContent normalizes line endings and calls RebuildDocument.
 * RebuildDocument parses the text, builds paragraphs with emoji sprites, spoilers, links and code
 * blocks (or edits plain paragraphs in place), and records whether any run is clickable.
 * MeasureOverride and MeasureWrappedLineMetrics both derive a page width from unwrapped line
 * widths through ComputeEffectiveWrapConstraint. The nested TextSource classes let a per-thread
 * TextFormatter count wrapped lines, treating each emoji as a fixed-size object. Results live in a
 * one-entry cache per instance and in two bounded static dictionaries guarded by one lock, while
 * the mouse and copy handlers act on the RichInlineMeta found under the pointer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using EVTAREL.Discuss.Services;
using EVTAREL.Discuss.Themes;

namespace EVTAREL.Discuss.Controls;

/// <summary>
/// Read-only, selectable rich text control that renders formatted message text
/// with inline color emoji sprites, spoilers, links and code.
/// </summary>
public class ColorEmojiSelectableText : RichTextBox, ISelectableMessageText
{
    #region Dependency Properties

    /// <summary>
    /// Raw message text; its change callback normalizes line endings and rebuilds the document, and
    /// the metadata flags make any change invalidate both measure and render.
    /// </summary>
    public static readonly DependencyProperty TextContentProperty =
        DependencyProperty.Register(
            nameof(TextContent),
            typeof(string),
            typeof(ColorEmojiSelectableText),
            new FrameworkPropertyMetadata(
                string.Empty,
                FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsMeasure,
                OnTextContentChanged));

    #endregion

    // ── Template cache ────────────────────────────────────────────────────────
    // Content-agnostic, so shared across all instances to save one
    // ControlTemplate.Seal() per row.
    private static readonly ControlTemplate MinimalContentHostTemplate = CreateContentHostTemplate();

    /// <summary>
    /// Cap shared by both static metric dictionaries; once a dictionary holds this many entries it
    /// is emptied completely before the next insert, not trimmed.
    /// </summary>
    private const int MaxSharedMetricsCacheEntries = 512;

    /// <summary>
    /// Guards SharedUnwrappedMetricsCache and SharedWrappedMetricsCache. The measuring itself runs
    /// outside the lock, so two callers may compute the same key and the later write simply
    /// replaces the earlier one.
    /// </summary>
    private static readonly object SharedMetricsCacheLock = new object();

    /// <summary>
    /// ThreadStatic gives every thread its own lazily created formatter, so the static measuring
    /// methods never share one TextFormatter between threads.
    /// </summary>
    [ThreadStatic]
    private static TextFormatter _threadIdealFormatter;

    /// <summary>
    /// Text currently shown, with line breaks already normalized to '\n'. Every metric cache is
    /// keyed on it, and spoiler reveals rebuild from it.
    /// </summary>
    private string _renderedNormalizedText = string.Empty;
    /// <summary>
    /// Parse result for _renderedNormalizedText; it decides between the plain and rich paths in
    /// building and in both measuring methods.
    /// </summary>
    private TelegramParsedDocument _parsedDoc = TelegramParsedDocument.Empty;
    /// <summary>
    /// Set by RebuildDocument when any parsed run is a spoiler, link or code run; when false, hover
    /// handling skips hit testing altogether.
    /// </summary>
    private bool _hasInteractiveRuns;
    /// <summary>
    /// Ids of spoiler groups the user has revealed. Only ids above zero are stored, and the set is
    /// emptied whenever a different text is rendered.
    /// </summary>
    private readonly HashSet<int> _revealedSpoilerGroups = new HashSet<int>();
    /// <summary>
    /// Press position, compared on release so that only a near-stationary click triggers spoiler,
    /// link or code actions.
    /// </summary>
    private Point _mouseDownPoint;
    /// <summary>
    /// Starts as NaN so that the first hover always runs a hit test; later moves of under 2 DIP on
    /// both axes reuse the last result.
    /// </summary>
    private Point _lastHoverCheckPoint = new Point(double.NaN, double.NaN);
    /// <summary>
    /// Lazily built from the four font properties and reset when any of them except FontSize
    /// changes.
    /// </summary>
    private Typeface _cachedTypeface;
    /// <summary>
    /// Records that ComputeEffectiveWrapConstraint returned a 16-DIP bucketed width during an
    /// interactive resize, so InvalidatePostResizeMeasureIfNeeded knows a remeasure at the exact
    /// width is still due.
    /// </summary>
    private bool _usedInteractiveResizeBucket;

    /// <summary>
    /// One-entry per-instance memo of the last wrapped measurement; checked before the shared
    /// dictionary so that repeated measures of the same row avoid both the lock and the key
    /// hashing.
    /// </summary>
    private (string Text, double Size, string Family, FontWeight Weight, FontStyle Style,
        double Width, double Dip, WrappedLineMetrics Metrics)? _wrappedMetricsCache;

    /// <summary>
    /// One-entry per-instance memo of the last unwrapped measurement, holding the four
    /// UnwrappedLineMetrics fields spread out.
    /// </summary>
    private (string Text, double Size, string Family, FontWeight Weight, FontStyle Style,
        FontStretch Stretch, double Dip, int LineCount, double MaxLineWidth, double LastLineWidth,
        bool ForceLastLineFullWidth)? _unwrappedMetricsCache;

    /// <summary>
    /// Raised with a short message after a click copies an email address or code, or when a link
    /// cannot be opened.
    /// </summary>
    public event EventHandler<string> StatusToastRequested;

    /// <summary>
    /// Turns the RichTextBox into a borderless, transparent, read-only viewer with no caret, undo
    /// or tab stop, and installs the shared minimal template.
    /// </summary>
    public ColorEmojiSelectableText()
    {
        IsReadOnly = true;
        IsReadOnlyCaretVisible = false;
        IsUndoEnabled = false;
        UndoLimit = 0;
        IsTabStop = false;
        // With IsDocumentEnabled false, clicks on document content go through the preview mouse
        // handlers below rather than to embedded elements.
        IsDocumentEnabled = false;
        BorderThickness = new Thickness(0);
        Padding = new Thickness(0);
        Margin = new Thickness(0);
        Background = Brushes.Transparent;
        CaretBrush = Brushes.Transparent;
        AcceptsReturn = true;
        Cursor = Cursors.IBeam;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
        VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
        // Reuses the single sealed static template instead of building a template for each
        // instance.
        Template = MinimalContentHostTemplate;
        Document = new FlowDocument
        {
            PagePadding = new Thickness(0),
            TextAlignment = TextAlignment.Left
        };
        // Routes every copy from this control through OnDataObjectCopying so emoji images and
        // formatting survive on the clipboard.
        DataObject.AddCopyingHandler(this, OnDataObjectCopying);
    }

    public string TextContent
    {
        get => (string)GetValue(TextContentProperty);
        set => SetValue(TextContentProperty, value);
    }

    /// <summary>
    /// Exposes whether hover and click handling has any interactive runs to act on.
    /// </summary>
    internal bool HasInteractiveRuns => _hasInteractiveRuns;

    public bool HasSelection => Selection != null && !Selection.IsEmpty;

    /// <summary>
    /// Plain text of the selection, built by ExtractPlainText so that embedded emoji containers
    /// contribute their emoji text and runs marked SkipCopy are left out.
    /// </summary>
    public string SelectedTextWithEmojis
    {
        get
        {
            if (Selection != null && !Selection.IsEmpty)
                return ExtractPlainText(Selection.Start, Selection.End);
            return string.Empty;
        }
    }

    /// <summary>
    /// Markdown form of the selection, produced by the flow document helper; empty when nothing is
    /// selected.
    /// </summary>
    public string SelectedMarkdownWithEmojis
    {
        get
        {
            if (Selection != null && !Selection.IsEmpty)
                return RichTextFlowDocumentHelper.ExtractFormattedMarkdown(Selection.Start, Selection.End);
            return string.Empty;
        }
    }

    /// <summary>
    /// Built once per font change; OnPropertyChanged clears it for family, weight, style and
    /// stretch, while FontSize is not part of a Typeface.
    /// </summary>
    private Typeface GetCachedTypeface()
    {
        return _cachedTypeface ??= new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);
    }

    /// <summary>
    /// Collapses a non-empty selection to the document start, which is how selection is removed in
    /// a RichTextBox.
    /// </summary>
    public void ClearSelection()
    {
        if (Document != null && Selection != null && !Selection.IsEmpty)
            Selection.Select(Document.ContentStart, Document.ContentStart);
    }

    /// <summary>
    /// Group ids of zero or less mean the run is not a spoiler, so they are never reported as
    /// revealed.
    /// </summary>
    internal bool IsSpoilerGroupRevealed(int spoilerGroupId)
    {
        return spoilerGroupId > 0 && _revealedSpoilerGroups.Contains(spoilerGroupId);
    }

    /// <summary>
    /// HashSet.Add returns false for an already revealed group, so a repeated reveal does no extra
    /// rebuild.
    /// </summary>
    internal void RevealSpoilerGroupForInteraction(int spoilerGroupId)
    {
        if (spoilerGroupId <= 0 || !_revealedSpoilerGroups.Add(spoilerGroupId))
            return;

        // Rebuilds with preserveSpoilers true so the newly added group keeps its state. The hidden
        // spoiler runs and emoji hosts are replaced by revealed ones.
        RebuildDocument(_renderedNormalizedText, true);
    }

    /// <summary>
    /// Keeps the document's page padding at zero after a template is applied.
    /// </summary>
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (Document != null)
            Document.PagePadding = new Thickness(0);
    }

    /// <summary>
    /// Font changes invalidate every metric cache, because font size, family, weight, style and
    /// stretch are all part of the cache keys.
    /// </summary>
    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);

        // FontSize is baked into emoji sprite sizes, code block styling and the language label
        // when the document is built, so a size change needs a full rebuild rather than just a
        // remeasure.
        if (e.Property == FontSizeProperty)
        {
            _wrappedMetricsCache = null;
            _unwrappedMetricsCache = null;
            if (!string.IsNullOrEmpty(_renderedNormalizedText))
                RebuildDocument(_renderedNormalizedText, true);
        }
        else if (e.Property == FontFamilyProperty
                 || e.Property == FontWeightProperty
                 || e.Property == FontStyleProperty
                 || e.Property == FontStretchProperty)
        {
            // Family, weight, style and stretch changes only drop the typeface and metric caches
            // and remeasure; the document itself is not rebuilt.
            _cachedTypeface = null;
            _wrappedMetricsCache = null;
            _unwrappedMetricsCache = null;
            InvalidateMeasure();
        }
    }

    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        _mouseDownPoint = e.GetPosition(this);
        base.OnPreviewMouseLeftButtonDown(e);
    }

    /// <summary>
    /// Switches between the hand and I-beam cursors depending on whether the pointer is over a
    /// hidden spoiler, a link or inline code.
    /// </summary>
    protected override void OnPreviewMouseMove(MouseEventArgs e)
    {
        base.OnPreviewMouseMove(e);

        // Leaves the cursor alone while the button is held, so drag-selecting over links does no
        // hit testing.
        if (e.LeftButton == MouseButtonState.Pressed)
            return;

        // Documents without interactive runs never need a hand cursor, so hit testing is skipped
        // and the I-beam is restored.
        if (!_hasInteractiveRuns)
        {
            if (Cursor != Cursors.IBeam)
                Cursor = Cursors.IBeam;
            return;
        }

        Point position = e.GetPosition(this);
        // Hover throttle: a move from (100, 50) to (101.5, 50.9) is under 2 DIP on both axes and
        // reuses the cursor already chosen.
        if (!double.IsNaN(_lastHoverCheckPoint.X)
            && Math.Abs(position.X - _lastHoverCheckPoint.X) < 2
            && Math.Abs(position.Y - _lastHoverCheckPoint.Y) < 2)
            return;

        _lastHoverCheckPoint = position;

        // The cursor is chosen by the same resolver that the click handler uses, so hover and
        // click agree on what is interactive.
        RichInlineMeta meta = ResolveInteractiveMetaAtPoint(position);
        // A spoiler only counts while its group is still hidden; once revealed, its text shows the
        // normal I-beam unless it is also a link or code.
        bool interactive = meta != null
            && ((meta.SpoilerGroupId > 0 && !_revealedSpoilerGroups.Contains(meta.SpoilerGroupId))
                || !string.IsNullOrEmpty(meta.LinkUrl)
                || meta.IsInlineCode);

        Cursor cursor = interactive ? Cursors.Hand : Cursors.IBeam;
        if (Cursor != cursor)
            Cursor = cursor;
    }

    /// <summary>
    /// Treats a release as a click only when nothing is selected and the pointer moved at most 4.5
    /// DIP on each axis since the press. Actions are checked in a fixed order: hidden spoiler
    /// first, then link, then inline code.
    /// </summary>
    protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseLeftButtonUp(e);

        Point position = e.GetPosition(this);
        // A drag of 5 DIP, or any selection left behind by the gesture, means the user was
        // selecting text, so no action runs.
        if (HasSelection
            || Math.Abs(position.X - _mouseDownPoint.X) > 4.5
            || Math.Abs(position.Y - _mouseDownPoint.Y) > 4.5)
            return;

        RichInlineMeta meta = ResolveInteractiveMetaAtPoint(position);
        if (meta == null)
            return;

        // A hidden spoiler swallows the click even if it also carries a link. Its meta has a null
        // LinkUrl until revealed, so the link needs a second click.
        if (meta.SpoilerGroupId > 0 && !_revealedSpoilerGroups.Contains(meta.SpoilerGroupId))
        {
            RevealSpoilerGroupForInteraction(meta.SpoilerGroupId);
            e.Handled = true;
            return;
        }

        // Only a URL that TryValidateSafeExternalUrl accepts is acted on. A rejected link falls
        // through to the inline-code check.
        if (!string.IsNullOrEmpty(meta.LinkUrl)
            && TelegramMessageFormatter.TryValidateSafeExternalUrl(meta.LinkUrl, out string safeUrl, false))
        {
            // The launcher result decides the path taken: success ends here, while failure tries
            // the mailto fallback and then the failure toast.
            if (EVTAREL.Scheduler.Services.UnelevatedShellLauncher.TryOpenUrl(safeUrl))
            {
                e.Handled = true;
                return;
            }

            if (safeUrl.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
            {
                string address = safeUrl.Substring("mailto:".Length).Trim();
                if (!string.IsNullOrEmpty(address))
                {
                    try
                    {
                        Clipboard.SetText(address);
                    }
                    catch
                    {
                        // Clipboard may be locked by another process.
                    }

                    // The toast is raised even if the clipboard call threw, because the catch
                    // above only suppresses the exception.
                    StatusToastRequested?.Invoke(this, "Copied email: " + address);
                    e.Handled = true;
                    return;
                }
            }

            // Reached when launching failed and the link is not a mailto with a non-empty address.
            StatusToastRequested?.Invoke(this, "Could not open link.");
            e.Handled = true;
            return;
        }

        // CopyCodeText holds the whole code run's text, not only the line that was clicked, so a
        // multi-line inline code run is copied in full.
        if (meta.IsInlineCode && !string.IsNullOrEmpty(meta.CopyCodeText))
        {
            try
            {
                Clipboard.SetText(meta.CopyCodeText);
                StatusToastRequested?.Invoke(this, "Code copied");
                e.Handled = true;
            }
            catch
            {
                // Clipboard may be locked by another process.
            }
        }
    }

    /// <summary>
    /// Finds the RichInlineMeta under a point, or null. Visual hit testing comes first because
    /// hidden spoiler emojis are UI elements rather than text; then text positions are checked. Any
    /// exception during layout changes yields null.
    /// </summary>
    private RichInlineMeta ResolveInteractiveMetaAtPoint(Point point)
    {
        try
        {
            // Walks up from the hit visual, falling back to the logical parent where there is no
            // visual one, and stops at this control. A SpoilerEmojiHost yields meta carrying only
            // its group id.
            if (InputHitTest(point) is DependencyObject hit)
            {
                for (DependencyObject current = hit; current != null && current != this;
                     current = VisualTreeHelper.GetParent(current) ?? LogicalTreeHelper.GetParent(current))
                {
                    if (current is SpoilerEmojiHost host)
                        return new RichInlineMeta(null, host.SpoilerGroupId, false, null);
                }
            }

            // Passing false makes GetPositionFromPoint return null when the point is not over
            // text, so blank space resolves to no meta.
            TextPointer pointer = GetPositionFromPoint(point, false);
            if (pointer == null)
                return null;

            // The position is checked first inside a tagged Run, then at the Run just after it and
            // the Run just before it, so points at the edges of a Run still resolve.
            if (pointer.Parent is Run parentRun && parentRun.Tag is RichInlineMeta parentMeta)
                return parentMeta;

            if (pointer.GetAdjacentElement(LogicalDirection.Forward) is Run nextRun
                && nextRun.Tag is RichInlineMeta nextMeta)
                return nextMeta;

            if (pointer.GetAdjacentElement(LogicalDirection.Backward) is Run previousRun
                && previousRun.Tag is RichInlineMeta previousMeta)
                return previousMeta;
        }
        catch
        {
            // Hit testing can fail while the layout is being rebuilt.
        }

        return null;
    }

    /// <summary>
    /// Returns the link under a point, or null. A hidden spoiler's meta has no LinkUrl, so links
    /// inside unrevealed spoilers are not reported.
    /// </summary>
    public string HitTestLinkUrlAt(Point point)
    {
        RichInlineMeta meta = ResolveInteractiveMetaAtPoint(point);
        if (!string.IsNullOrEmpty(meta?.LinkUrl))
            return meta.LinkUrl;
        return null;
    }

    /// <summary>
    /// Picks the page width. It uses the text's natural width when that fits, otherwise the
    /// available width, rounded down to a multiple of 16 during an interactive resize.
    /// </summary>
    internal double ComputeEffectiveWrapConstraint(double maxAvail, double unwrappedMaxLineWidth)
    {
        // Adds 8 DIP of slack to the rounded-up widest line, with a floor of 12: a widest line of
        // 300.2 gives 309, which is returned whenever maxAvail is at least 309.
        double natural = Math.Max(12, Math.Ceiling(unwrappedMaxLineWidth) + 8);
        if (natural <= maxAvail)
            return natural;

        // During a resize the width is bucketed so that small size changes map to the same width
        // and hit the metric caches: a maxAvail of 250 gives floor(250/16)*16 = 240.
        if (InteractiveResizeSession.IsActive)
        {
            _usedInteractiveResizeBucket = true;
            return Math.Max(12, Math.Floor(maxAvail / 16) * 16);
        }

        return maxAvail;
    }

    /// <summary>
    /// Sizes the document to its content rather than always filling the offered width, so short
    /// messages produce narrow bubbles.
    /// </summary>
    protected override Size MeasureOverride(Size constraint)
    {
        // Applies the template first so the content host exists before base.MeasureOverride lays
        // out the document.
        ApplyTemplate();

        // An unbounded or NaN width falls back to 560; any finite width is raised to at least 12.
        double available = double.IsInfinity(constraint.Width) || double.IsNaN(constraint.Width)
            ? 560
            : Math.Max(12, constraint.Width);

        string text = _renderedNormalizedText;
        double pageWidth;
        // Empty text gets a page width of 1 (or less if less is available) instead of running text
        // measurement.
        if (string.IsNullOrEmpty(text))
        {
            pageWidth = Math.Min(available, 1);
        }
        else
        {
            double maxLineWidth = MeasureMaxLineWidth(text);
            pageWidth = ComputeEffectiveWrapConstraint(available, maxLineWidth);
        }

        if (Document != null)
        {
            Thickness zero = new Thickness(0);
            if (Document.PagePadding != zero)
                Document.PagePadding = zero;

            // PageWidth is written only when unset or off by more than 0.25 DIP, so repeated
            // measures with the same result do not disturb the document's layout.
            if (double.IsNaN(Document.PageWidth) || Math.Abs(Document.PageWidth - pageWidth) > 0.25)
                Document.PageWidth = pageWidth;
        }

        return base.MeasureOverride(new Size(pageWidth, constraint.Height));
    }

    /// <summary>
    /// Walks the flow content between two positions and returns its text. Emoji containers
    /// contribute their emoji text, and runs marked SkipCopy are left out. A null, equal or
    /// reversed range gives an empty string.
    /// </summary>
    internal static string ExtractPlainText(TextPointer start, TextPointer end)
    {
        if (start == null || end == null || start.CompareTo(end) >= 0)
            return string.Empty;

        StringBuilder builder = new StringBuilder();
        TextPointer pointer = start;
        // A paragraph break is deferred until more content follows: paragraphs "a", "" and "b"
        // give "a\n\nb", with no trailing newline after "b".
        bool pendingParagraphBreak = false;

        while (pointer != null && pointer.CompareTo(end) < 0)
        {
            switch (pointer.GetPointerContext(LogicalDirection.Forward))
            {
                case TextPointerContext.ElementStart:
                {
                    DependencyObject element = pointer.GetAdjacentElement(LogicalDirection.Forward);
                    // Starting a paragraph only emits a pending break. A LineBreak emits any
                    // pending break and then its own '\n'.
                    if (element is Paragraph)
                    {
                        if (pendingParagraphBreak)
                        {
                            builder.Append('\n');
                            pendingParagraphBreak = false;
                        }
                    }
                    else if (element is LineBreak)
                    {
                        if (pendingParagraphBreak)
                        {
                            builder.Append('\n');
                            pendingParagraphBreak = false;
                        }
                        builder.Append('\n');
                    }
                    pointer = pointer.GetNextContextPosition(LogicalDirection.Forward);
                    break;
                }
                case TextPointerContext.ElementEnd:
                    // At an ElementEnd the forward adjacent element is the one being closed, so
                    // closing a Paragraph arms the deferred break.
                    if (pointer.GetAdjacentElement(LogicalDirection.Forward) is Paragraph)
                        pendingParagraphBreak = true;
                    pointer = pointer.GetNextContextPosition(LogicalDirection.Forward);
                    break;
                // Embedded UI elements such as emoji containers add the emoji text that the helper
                // reads from them, or nothing.
                case TextPointerContext.EmbeddedElement:
                {
                    if (pendingParagraphBreak)
                    {
                        builder.Append('\n');
                        pendingParagraphBreak = false;
                    }
                    string emoji = RichTextFlowDocumentHelper.ExtractEmojiTagFromEmbeddedPointer(pointer);
                    if (!string.IsNullOrEmpty(emoji))
                        builder.Append(emoji);
                    pointer = pointer.GetNextContextPosition(LogicalDirection.Forward);
                    break;
                }
                case TextPointerContext.Text:
                {
                    if (pendingParagraphBreak)
                    {
                        builder.Append('\n');
                        pendingParagraphBreak = false;
                    }
                    string runText = pointer.GetTextInRun(LogicalDirection.Forward);
                    TextPointer next = pointer.GetNextContextPosition(LogicalDirection.Forward);
                    DependencyObject parent = pointer.Parent;
                    // SkipCopy is read from the text's parent element, so skipped text still
                    // advances the pointer but adds no characters.
                    bool skipCopy = parent != null && RichTextElementProps.GetSkipCopy(parent);
                    // A run that ends at or before the range end is copied whole. A run crossing
                    // the end is cut at the end offset, e.g. run "hello" with the end two
                    // characters in gives "he".
                    if (next != null && next.CompareTo(end) <= 0)
                    {
                        if (!skipCopy)
                            builder.Append(runText);
                        pointer = next;
                    }
                    else
                    {
                        if (!skipCopy)
                        {
                            // The clamp keeps the count between 0 and the run's length, so the
                            // substring call cannot run past either end.
                            int count = Math.Clamp(pointer.GetOffsetToPosition(end), 0, runText.Length);
                            if (count > 0)
                                builder.Append(runText, 0, count);
                        }
                        pointer = end;
                    }
                    break;
                }
                default:
                    pointer = pointer.GetNextContextPosition(LogicalDirection.Forward);
                    break;
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Normalizes "\r\n" and then lone '\r' to '\n', so "a\r\nb\rc" becomes "a\nb\nc". The rebuild
    /// is skipped when that text is already rendered and the document has content, or the text is
    /// empty.
    /// </summary>
    private static void OnTextContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ColorEmojiSelectableText control)
            return;

        string normalized = (e.NewValue as string ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n');
        if (string.Equals(control._renderedNormalizedText, normalized, StringComparison.Ordinal)
            && control.Document != null
            && (control.Document.Blocks.Count > 0 || string.IsNullOrEmpty(normalized)))
            return;

        control.RebuildDocument(normalized, false);
    }

    /// <summary>
    /// Re-parses the text, resets every metric cache and the resize flag, then either edits a plain
    /// document in place or clears and rebuilds all blocks. It ends with a measure invalidation so
    /// the new page width is computed.
    /// </summary>
    private void RebuildDocument(string normalized, bool preserveSpoilers)
    {
        // Revealed spoilers are kept for the same text and for spoiler-driven rebuilds; new text
        // clears them, since group ids belong to the text they were parsed from.
        if (!preserveSpoilers && !string.Equals(_renderedNormalizedText, normalized, StringComparison.Ordinal))
            _revealedSpoilerGroups.Clear();

        _renderedNormalizedText = normalized;
        _wrappedMetricsCache = null;
        _unwrappedMetricsCache = null;
        _usedInteractiveResizeBucket = false;
        _parsedDoc = TelegramMessageFormatter.Parse(normalized);
        _hasInteractiveRuns = false;

        // Scans the parsed runs only until the first spoiler, link or code run is found; plain
        // text never has interactive runs.
        if (_parsedDoc.HasFormatting)
        {
            IReadOnlyList<TelegramParsedParagraph> paragraphs = _parsedDoc.Paragraphs;
            for (int p = 0; p < paragraphs.Count && !_hasInteractiveRuns; p++)
            {
                IReadOnlyList<TelegramStyledRun> runs = paragraphs[p].Runs;
                for (int r = 0; r < runs.Count; r++)
                {
                    TelegramStyledRun run = runs[r];
                    if (run.IsSpoiler || !string.IsNullOrEmpty(run.LinkUrl) || run.IsCode)
                    {
                        _hasInteractiveRuns = true;
                        break;
                    }
                }
            }
        }

        FlowDocument document = Document;
        if (document == null)
        {
            document = new FlowDocument
            {
                PagePadding = new Thickness(0),
                TextAlignment = TextAlignment.Left,
                LineStackingStrategy = LineStackingStrategy.MaxHeight
            };
        }
        else
        {
            Thickness zero = new Thickness(0);
            if (document.PagePadding != zero)
                document.PagePadding = zero;
            if (document.TextAlignment != TextAlignment.Left)
                document.TextAlignment = TextAlignment.Left;
            if (document.LineStackingStrategy != LineStackingStrategy.MaxHeight)
                document.LineStackingStrategy = LineStackingStrategy.MaxHeight;

            // In-place reuse needs parsed text without formatting and without emoji, since the
            // reuse path only writes plain Runs. It also needs every existing paragraph to pass
            // IsPlainReusableParagraph.
            if (!_parsedDoc.HasFormatting
                && !EmojiTextTokenizer.MayContainEmoji(normalized.AsSpan())
                && TryReusePlainFlowDocumentInPlace(document, normalized))
            {
                // The selection is collapsed because reused paragraphs may now hold different text
                // beneath it.
                if (Selection != null && !Selection.IsEmpty)
                    Selection.Select(document.ContentStart, document.ContentStart);
                InvalidateMeasure();
                return;
            }

            document.Blocks.Clear();
        }

        // A non-positive FontSize falls back to 14.5 for sprite and code sizing, the same fallback
        // the measuring methods use.
        double fontSize = FontSize > 0 ? FontSize : 14.5;

        // Without formatting, each '\n'-separated line becomes its own paragraph, so "a\n\nb"
        // produces three paragraphs, the middle one empty.
        if (!_parsedDoc.HasFormatting)
        {
            foreach (string line in normalized.Split('\n'))
            {
                Paragraph paragraph = new Paragraph
                {
                    Margin = new Thickness(0),
                    Padding = new Thickness(0),
                    LineStackingStrategy = LineStackingStrategy.MaxHeight
                };
                if (!string.IsNullOrEmpty(line))
                    ColorEmojiSpriteHelper.PopulateInlineCollection(paragraph.Inlines, line, fontSize);
                // List detection runs per line on the raw text and indents the whole paragraph.
                if (DiscussSmartListHelper.IsListLine(line))
                    RichTextFlowDocumentHelper.ApplyParagraphListIndentation(paragraph, true);
                document.Blocks.Add(paragraph);
            }
        }
        else
        {
            foreach (TelegramParsedParagraph parsed in _parsedDoc.Paragraphs)
            {
                Paragraph paragraph = new Paragraph
                {
                    Margin = new Thickness(0),
                    Padding = new Thickness(0),
                    LineStackingStrategy = LineStackingStrategy.MaxHeight
                };

                if (parsed.Kind == TelegramParagraphKind.Blockquote)
                {
                    RichTextFlowDocumentHelper.ApplyBlockquoteParagraphStyle(paragraph);
                }
                else if (parsed.Kind == TelegramParagraphKind.CodeBlock)
                {
                    // Code blocks take a single paragraph. An optional language label comes first,
                    // then the code lines joined by LineBreaks; the code is not tokenized for
                    // emoji.
                    RichTextFlowDocumentHelper.ApplyCodeBlockParagraphStyle(paragraph, fontSize, parsed.Language);

                    // The label font is SemiBold at max(10, fontSize*0.74), e.g. 10.73 at 14.5.
                    // MeasureUnwrappedLineMetrics uses the same formula to measure it.
                    if (!string.IsNullOrWhiteSpace(parsed.Language))
                    {
                        TextBlock label = new TextBlock
                        {
                            Text = parsed.Language,
                            FontFamily = FontFamily,
                            FontSize = Math.Max(10, fontSize * 0.74),
                            FontWeight = FontWeights.SemiBold,
                            Margin = new Thickness(0, 0, 0, 2)
                        };
                        RichTextFlowDocumentHelper.ApplyThemeBrush(label, TextBlock.ForegroundProperty, "Evtarel.Text.Subtle");
                        // SkipCopy is set on both the label and its container so that selection
                        // copies leave the language name out.
                        RichTextElementProps.SetSkipCopy(label, true);

                        InlineUIContainer labelContainer = new InlineUIContainer(label)
                        {
                            BaselineAlignment = BaselineAlignment.Center
                        };
                        RichTextElementProps.SetSkipCopy(labelContainer, true);
                        paragraph.Inlines.Add(labelContainer);
                        paragraph.Inlines.Add(new LineBreak());
                    }

                    // Only the first parsed run's text is used as the code body. Empty code lines
                    // add no Run but still get their LineBreak, keeping blank lines in place.
                    string[] codeLines = (parsed.Runs.Count > 0 ? parsed.Runs[0].Text : string.Empty).Split('\n');
                    for (int i = 0; i < codeLines.Length; i++)
                    {
                        if (i > 0)
                            paragraph.Inlines.Add(new LineBreak());
                        if (!string.IsNullOrEmpty(codeLines[i]))
                        {
                            // The empty meta makes hit testing return a non-null result that
                            // enables no action. Its non-null Tag also makes
                            // IsPlainReusableParagraph reject the paragraph, so later plain text
                            // forces a full rebuild.
                            paragraph.Inlines.Add(new Run(codeLines[i])
                            {
                                Tag = new RichInlineMeta(null, 0, false, null)
                            });
                        }
                    }

                    document.Blocks.Add(paragraph);
                    continue;
                }

                // List indentation is decided by the paragraph's first logical line only, using
                // ExtractFirstParagraphLine.
                PopulateStyledParagraphInlines(paragraph.Inlines, parsed.Runs, fontSize);
                if (DiscussSmartListHelper.IsListLine(ExtractFirstParagraphLine(parsed.Runs)))
                    RichTextFlowDocumentHelper.ApplyParagraphListIndentation(paragraph, true);
                document.Blocks.Add(paragraph);
            }
        }

        // Assigns Document only when a new one had to be created, so a reused document keeps its
        // identity.
        if (Document != document)
            Document = document;

        InvalidateMeasure();
    }

    /// <summary>
    /// Reports whether a paragraph carries nothing but optional plain text, so
    /// TryReusePlainFlowDocumentInPlace can rewrite it. singleRun is its only Run, or null when it
    /// has no inlines.
    /// </summary>
    private static bool IsPlainReusableParagraph(Paragraph paragraph, out Run singleRun)
    {
        singleRun = null;

        // Borders, backgrounds, other line stacking, quote or code block flags disqualify a
        // paragraph. Padding is tolerated only on list items.
        if (paragraph.BorderThickness != default(Thickness)
            || paragraph.Background != null
            || (!RichTextElementProps.GetIsListItem(paragraph) && paragraph.Padding != default(Thickness))
            || paragraph.LineStackingStrategy != LineStackingStrategy.MaxHeight
            || RichTextElementProps.GetIsQuote(paragraph)
            || RichTextElementProps.GetIsCodeBlock(paragraph))
            return false;

        if (paragraph.Inlines.Count == 0)
            return true;

        // A lone Run qualifies only if it has no Tag, normal weight and style, no decorations and
        // no background, which rules out styled, linked and code runs.
        if (paragraph.Inlines.Count == 1
            && paragraph.Inlines.FirstInline is Run run
            && run.Tag == null
            && run.FontWeight == FontWeights.Normal
            && run.FontStyle == FontStyles.Normal
            && run.TextDecorations.Count == 0
            && run.Background == null)
        {
            singleRun = run;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Rewrites plain paragraphs in place instead of clearing the document: the i-th line updates
    /// the i-th paragraph, extra lines get new paragraphs and surplus paragraphs are removed. It
    /// returns false with nothing changed when the document is empty, the text is empty, or any
    /// block cannot be reused.
    /// </summary>
    private static bool TryReusePlainFlowDocumentInPlace(FlowDocument doc, string normalized)
    {
        if (doc.Blocks.Count == 0 || string.IsNullOrEmpty(normalized))
            return false;

        int blockCount = doc.Blocks.Count;
        List<Paragraph> paragraphs = new List<Paragraph>(blockCount);
        List<Run> runs = new List<Run>(blockCount);
        for (Block block = doc.Blocks.FirstBlock; block != null; block = block.NextBlock)
        {
            if (block is not Paragraph paragraph || !IsPlainReusableParagraph(paragraph, out Run run))
                return false;
            paragraphs.Add(paragraph);
            runs.Add(run);
        }

        int lineIndex = 0;
        int start = 0;
        // The condition start <= Length yields a final empty line after a trailing '\n', so "a\n"
        // maps to two paragraphs, matching Split('\n') in the full build path.
        while (start <= normalized.Length)
        {
            int newline = normalized.IndexOf('\n', start);
            int length = newline >= 0 ? newline - start : normalized.Length - start;
            string line = length == 0 ? string.Empty : normalized.Substring(start, length);
            bool isList = line.Length > 0 && DiscussSmartListHelper.IsListLine(line);

            if (lineIndex < paragraphs.Count)
            {
                Paragraph paragraph = paragraphs[lineIndex];
                Run run = runs[lineIndex];
                // An empty line clears the paragraph's inlines; otherwise the existing Run's text
                // is replaced only when it differs, or a Run is added to an empty paragraph.
                if (line.Length == 0)
                {
                    if (run != null)
                        paragraph.Inlines.Clear();
                }
                else if (run != null)
                {
                    if (!string.Equals(run.Text, line, StringComparison.Ordinal))
                        run.Text = line;
                }
                else
                {
                    paragraph.Inlines.Add(new Run(line));
                }

                // List indentation is reapplied only when the list flag disagrees with the new
                // line, in either direction.
                if (RichTextElementProps.GetIsListItem(paragraph) != isList)
                    RichTextFlowDocumentHelper.ApplyParagraphListIndentation(paragraph, isList);
            }
            else
            {
                Paragraph paragraph = new Paragraph
                {
                    Margin = new Thickness(0),
                    Padding = new Thickness(0),
                    LineStackingStrategy = LineStackingStrategy.MaxHeight
                };
                if (line.Length > 0)
                    paragraph.Inlines.Add(new Run(line));
                if (isList)
                    RichTextFlowDocumentHelper.ApplyParagraphListIndentation(paragraph, true);
                doc.Blocks.Add(paragraph);
            }

            lineIndex++;
            if (newline < 0)
                break;
            start = newline + 1;
        }

        // Example: three existing paragraphs and text "x\ny" update the first two, then remove the
        // third from the end.
        while (doc.Blocks.Count > lineIndex && doc.Blocks.LastBlock != null)
            doc.Blocks.Remove(doc.Blocks.LastBlock);

        return true;
    }

    /// <summary>
    /// Builds inlines for one formatted paragraph. Each run's text is split on '\n' into LineBreaks
    /// and tokenized into text and emoji pieces. Styling comes from the flow document helper, and
    /// clickable pieces are tagged with RichInlineMeta for the mouse handlers.
    /// </summary>
    private void PopulateStyledParagraphInlines(InlineCollection inlines, IReadOnlyList<TelegramStyledRun> runs, double fontSize)
    {
        foreach (TelegramStyledRun run in runs)
        {
            if (string.IsNullOrEmpty(run.Text))
                continue;

            // A run counts as revealed unless it is a spoiler whose group has not been clicked
            // open.
            bool revealed = !run.IsSpoiler || _revealedSpoilerGroups.Contains(run.SpoilerGroupId);
            string[] lines = run.Text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                if (i > 0)
                    inlines.Add(new LineBreak());

                string line = lines[i];
                if (line.Length == 0)
                    continue;

                foreach (EmojiTextSegment segment in EmojiTextTokenizer.Tokenize(line))
                {
                    if (segment.IsEmoji && segment.EmojiImage != null)
                    {
                        FrameworkElement image = ColorEmojiSpriteHelper.CreateInlineImage(segment.Text, segment.EmojiImage, fontSize);
                        InlineUIContainer container;
                        // A hidden spoiler emoji is kept at full layout size but fully transparent
                        // inside a SpoilerEmojiHost, whose themed background covers it and whose
                        // group id the resolver finds by visual hit testing.
                        if (run.IsSpoiler && !revealed)
                        {
                            image.Opacity = 0;
                            image.Margin = new Thickness(0);
                            SpoilerEmojiHost host = new SpoilerEmojiHost
                            {
                                SpoilerGroupId = run.SpoilerGroupId,
                                CornerRadius = new CornerRadius(4),
                                Margin = new Thickness(0.5, 0, 0.5, 0),
                                Child = image,
                                Tag = segment.Text,
                                ToolTip = "Click to reveal spoiler"
                            };
                            RichTextFlowDocumentHelper.ApplyThemeBrush(host, Border.BackgroundProperty, "Evtarel.Border.Strong");
                            container = new InlineUIContainer(host)
                            {
                                BaselineAlignment = BaselineAlignment.Center,
                                Tag = segment.Text
                            };
                        }
                        else
                        {
                            container = new InlineUIContainer(image)
                            {
                                BaselineAlignment = BaselineAlignment.Center,
                                Tag = segment.Text
                            };
                        }

                        RichTextFlowDocumentHelper.ApplyStyleToInlineContainer(container, run);
                        inlines.Add(container);
                    }
                    else if (!string.IsNullOrEmpty(segment.Text))
                    {
                        Run styled = RichTextFlowDocumentHelper.CreateStyledRun(segment.Text, run, fontSize, revealed, false);
                        // Only code, link or hidden spoiler text gets a Tag; other text keeps a
                        // null Tag, which the resolver treats as non-interactive.
                        if (run.IsCode || !string.IsNullOrEmpty(run.LinkUrl) || (run.IsSpoiler && !revealed))
                        {
                            // While its spoiler is hidden, a link is withheld and inline code is
                            // not marked, so the first click only reveals. CopyCodeText is the
                            // whole run's text, so every line of a multi-line code run copies the
                            // full run.
                            styled.Tag = new RichInlineMeta(
                                run.IsSpoiler && !revealed ? null : run.LinkUrl,
                                run.SpoilerGroupId,
                                run.IsCode && revealed,
                                run.IsCode ? run.Text : null);
                        }
                        inlines.Add(styled);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Call when an interactive resize ends: if a bucketed width was used, the wrapped cache is
    /// dropped and measure rerun at the exact width. The unwrapped cache does not depend on width
    /// and is kept.
    /// </summary>
    public void InvalidatePostResizeMeasureIfNeeded()
    {
        if (!_usedInteractiveResizeBucket)
            return;

        _usedInteractiveResizeBucket = false;
        _wrappedMetricsCache = null;
        InvalidateMeasure();
    }

    /// <summary>
    /// Predicts line count, longest line and last line width of the rendered text at a given width,
    /// for the bubble layout. Text that fits unwrapped is answered directly; otherwise lines are
    /// counted by the wrapping formatter, going through the per-instance memo, then the shared
    /// dictionary, then fresh measurement.
    /// </summary>
    public WrappedLineMetrics MeasureWrappedLineMetrics(double availableWidth)
    {
        string text = _renderedNormalizedText;
        if (string.IsNullOrEmpty(text))
            return new WrappedLineMetrics(0, 0, 0);

        double fontSize = FontSize > 0 ? FontSize : 14.5;
        double pixelsPerDip = ResolvePixelsPerDip();
        double available = double.IsInfinity(availableWidth) || double.IsNaN(availableWidth)
            ? 560
            : Math.Max(12, availableWidth);
        // Measurement uses 4 DIP less than the width offered: an available width of 300 leaves a
        // text width of 296.
        double textWidth = Math.Max(12, available - 4);

        UnwrappedLineMetrics unwrapped = MeasureUnwrappedLineMetrics(text);
        // Fast path: if the widest unwrapped line fits with half a DIP to spare, the unwrapped
        // counts are returned. A trailing paragraph of non-default kind reports the full text
        // width as its last line.
        if (unwrapped.LineCount > 0 && unwrapped.MaxLineWidth <= textWidth - 0.5)
        {
            return new WrappedLineMetrics(
                unwrapped.LineCount,
                unwrapped.MaxLineWidth,
                unwrapped.ForceLastLineFullWidth ? textWidth : unwrapped.LastLineWidth);
        }

        double constraint = ComputeEffectiveWrapConstraint(available, unwrapped.MaxLineWidth);
        double wrapWidth = Math.Max(12, constraint - 4);
        double roundedWidth = Math.Round(wrapWidth, 1);
        string familySource = FontFamily?.Source ?? string.Empty;

        // The memo compares exact text and weight and style, and allows small tolerances on size,
        // width and DPI. Widths are compared after rounding to one decimal.
        if (_wrappedMetricsCache is { } cached
            && string.Equals(cached.Text, text, StringComparison.Ordinal)
            && Math.Abs(cached.Size - fontSize) < 0.01
            && string.Equals(cached.Family, familySource, StringComparison.Ordinal)
            && cached.Weight == FontWeight
            && cached.Style == FontStyle
            && Math.Abs(cached.Width - roundedWidth) < 0.05
            && Math.Abs(cached.Dip - pixelsPerDip) < 0.01)
            return cached.Metrics;

        // Shared key holds size ×10, width ×10 and DPI ×100 as integers: size 14.5, width 296.04
        // and DPI 1.25 become 145, 2960 and 125.
        var key = (text, (int)Math.Round(fontSize * 10), familySource, FontWeight, FontStyle, FontStretch,
            FlowDirection, (int)Math.Round(roundedWidth * 10), (int)Math.Round(pixelsPerDip * 100));

        // Only the dictionary lookup and store take the lock; the formatter work below runs
        // without it.
        lock (SharedMetricsCacheLock)
        {
            if (SharedWrappedMetricsCache.TryGetValue(key, out WrappedLineMetrics shared))
            {
                _wrappedMetricsCache = (text, fontSize, familySource, FontWeight, FontStyle, roundedWidth, pixelsPerDip, shared);
                return shared;
            }
        }

        // Formatted text goes through the styled source with per-run fonts; plain text uses the
        // cached typeface and the emoji-aware source.
        WrappedLineMetrics metrics = _parsedDoc.HasFormatting
            ? MeasureWrappedRichMetrics(_parsedDoc, FontFamily ?? DiscussTypography.ResolvePrimaryUiFont(),
                FontStyle, FontWeight, FontStretch, fontSize, FlowDirection, wrapWidth)
            : MeasureWrappedTextMetrics(text, GetCachedTypeface(), fontSize, FlowDirection, pixelsPerDip, wrapWidth, true);

        _wrappedMetricsCache = (text, fontSize, familySource, FontWeight, FontStyle, roundedWidth, pixelsPerDip, metrics);

        lock (SharedMetricsCacheLock)
        {
            // At 512 entries the dictionary is emptied completely before this entry is stored.
            if (SharedWrappedMetricsCache.Count >= MaxSharedMetricsCacheEntries)
                SharedWrappedMetricsCache.Clear();
            SharedWrappedMetricsCache[key] = metrics;
        }

        return metrics;
    }

    /// <summary>
    /// Ideal formatting mode, created once per thread on first use.
    /// </summary>
    private static TextFormatter GetThreadIdealFormatter()
    {
        return _threadIdealFormatter ??= TextFormatter.Create(TextFormattingMode.Ideal);
    }

    /// <summary>
    /// Counts wrapped lines of plain text by formatting each '\n' line with the thread's formatter.
    /// It returns the line count, the widest line, and the width of the final line. Empty text
    /// gives all zeros.
    /// </summary>
    internal static WrappedLineMetrics MeasureWrappedTextMetrics(string normalized, Typeface typeface, double fontSize,
        FlowDirection flowDirection, double pixelsPerDip, double maxWidth, bool tokenizeEmojis)
    {
        if (string.IsNullOrEmpty(normalized))
            return new WrappedLineMetrics(0, 0, 0);

        double size = fontSize > 0 ? fontSize : 14.5;
        double width = double.IsInfinity(maxWidth) || double.IsNaN(maxWidth) ? 560 : Math.Max(12, maxWidth);
        TextFormatter formatter = GetThreadIdealFormatter();
        MeasureTextRunProperties runProps = new MeasureTextRunProperties(typeface, size);
        MeasureTextParagraphProperties paragraphProps = new MeasureTextParagraphProperties(flowDirection, runProps);

        int lineCount = 0;
        double longest = 0;
        double last = 0;

        // An empty source line counts as one line of width 0 and resets the last line width.
        foreach (string line in normalized.Split('\n'))
        {
            if (line.Length == 0)
            {
                lineCount++;
                last = 0;
                continue;
            }

            // List lines get a 12 DIP indent. The indent narrows the wrap width and is added back
            // to each line's width: width 200 gives a lineMax of 188, and a 150-wide line reports
            // 162.
            double indent = DiscussSmartListHelper.IsListLine(line) ? 12 : 0;
            double lineMax = Math.Max(12, width - indent);
            EmojiAwareTextSource source = new EmojiAwareTextSource(line, size, runProps, tokenizeEmojis);
            TextLineBreak lineBreak = null;
            int position = 0;
            // Each FormatLine call starts where the previous line ended and receives its line
            // break state. A zero-length line stops the loop so it cannot spin.
            while (position < source.TotalLength)
            {
                using TextLine textLine = formatter.FormatLine(source, position, lineMax, paragraphProps, lineBreak);
                if (textLine.Length <= 0)
                    break;

                lineCount++;
                // Trailing whitespace is included, and the result is capped at the full width so
                // an overlong unbreakable piece never reports more than the width.
                double lineWidth = Math.Min(width, Math.Max(textLine.Width, textLine.WidthIncludingTrailingWhitespace) + indent);
                if (lineWidth > longest)
                    longest = lineWidth;
                last = lineWidth;
                position += textLine.Length;
                lineBreak = textLine.GetTextLineBreak();
            }
        }

        return new WrappedLineMetrics(lineCount, longest, last);
    }

    /// <summary>
    /// Counts wrapped lines of parsed formatted text. It applies indents per paragraph kind, counts
    /// code block language labels as an extra line, and splits each paragraph into logical lines
    /// measured with per-run fonts.
    /// </summary>
    private static WrappedLineMetrics MeasureWrappedRichMetrics(TelegramParsedDocument doc, FontFamily baseFontFamily,
        FontStyle baseFontStyle, FontWeight baseFontWeight, FontStretch baseFontStretch, double fontSize,
        FlowDirection flowDirection, double maxWidth)
    {
        if (doc.Paragraphs.Count == 0)
            return new WrappedLineMetrics(0, 0, 0);

        double size = fontSize > 0 ? fontSize : 14.5;
        double width = double.IsInfinity(maxWidth) || double.IsNaN(maxWidth) ? 560 : Math.Max(12, maxWidth);
        TextFormatter formatter = GetThreadIdealFormatter();
        MeasureTextRunProperties runProps = new MeasureTextRunProperties(
            new Typeface(baseFontFamily, baseFontStyle, baseFontWeight, baseFontStretch), size);
        MeasureTextParagraphProperties paragraphProps = new MeasureTextParagraphProperties(flowDirection, runProps);

        int lineCount = 0;
        double longest = 0;
        double last = 0;

        for (int p = 0; p < doc.Paragraphs.Count; p++)
        {
            TelegramParsedParagraph paragraph = doc.Paragraphs[p];
            bool isCodeBlock = paragraph.Kind == TelegramParagraphKind.CodeBlock;
            bool isList = !isCodeBlock && DiscussSmartListHelper.IsListLine(ExtractFirstParagraphLine(paragraph.Runs));
            // Indents by kind: quote 20, quote list 32, code block 22, list 12, otherwise 0.
            // MeasureUnwrappedLineMetrics uses the same table, so the two must change together.
            double indent = paragraph.Kind switch
            {
                TelegramParagraphKind.Blockquote => 20 + (isList ? 12 : 0),
                TelegramParagraphKind.CodeBlock => 22,
                _ => isList ? 12 : 0
            };
            double lineMax = Math.Max(12, width - indent);

            // The language label is a separate line in the rendered code block, so it adds one to
            // the count without affecting width.
            if (isCodeBlock && !string.IsNullOrWhiteSpace(paragraph.Language))
                lineCount++;

            List<IReadOnlyList<TelegramStyledRun>> logicalLines = SplitParagraphRunsIntoLogicalLines(paragraph.Runs);
            // Empty logical lines still occupy one line whose width is the indent alone.
            if (logicalLines.Count == 0)
            {
                lineCount++;
                last = indent;
                if (indent > longest)
                    longest = indent;
            }
            else
            {
                foreach (IReadOnlyList<TelegramStyledRun> lineRuns in logicalLines)
                {
                    if (lineRuns.Count == 0)
                    {
                        lineCount++;
                        last = indent;
                        if (indent > longest)
                            longest = indent;
                        continue;
                    }

                    StyledEmojiTextSource source = new StyledEmojiTextSource(lineRuns, isCodeBlock,
                        baseFontFamily, baseFontStyle, baseFontWeight, baseFontStretch, size);
                    TextLineBreak lineBreak = null;
                    int position = 0;
                    while (position < source.TotalLength)
                    {
                        using TextLine textLine = formatter.FormatLine(source, position, lineMax, paragraphProps, lineBreak);
                        if (textLine.Length <= 0)
                            break;

                        lineCount++;
                        double measured = Math.Max(textLine.Width, textLine.WidthIncludingTrailingWhitespace);
                        double lineWidth = Math.Min(width, measured + indent);
                        if (lineWidth > longest)
                            longest = lineWidth;
                        last = lineWidth;
                        position += textLine.Length;
                        lineBreak = textLine.GetTextLineBreak();
                    }
                }
            }

            // When the final paragraph has a non-default Kind, the last line is reported at full
            // width, matching ForceLastLineFullWidth in the unwrapped path.
            if (p == doc.Paragraphs.Count - 1 && paragraph.Kind != default)
                last = width;
        }

        return new WrappedLineMetrics(lineCount, longest, last);
    }

    /// <summary>
    /// Concatenates run texts up to the first '\n' across all runs: runs "1. " and "bold\nmore"
    /// give "1. bold", which list detection then checks.
    /// </summary>
    internal static string ExtractFirstParagraphLine(IReadOnlyList<TelegramStyledRun> runs)
    {
        if (runs.Count == 0)
            return string.Empty;

        StringBuilder builder = new StringBuilder();
        foreach (TelegramStyledRun run in runs)
        {
            if (string.IsNullOrEmpty(run.Text))
                continue;

            int newline = run.Text.IndexOf('\n');
            if (newline >= 0)
            {
                builder.Append(run.Text, 0, newline);
                break;
            }
            builder.Append(run.Text);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Splits runs at every '\n' into lists of runs per logical line, keeping each piece's styling.
    /// Empty pieces are dropped, so "a\n\nb" gives [a], [], [b]. The result always has at least one
    /// list, possibly empty.
    /// </summary>
    internal static List<IReadOnlyList<TelegramStyledRun>> SplitParagraphRunsIntoLogicalLines(IReadOnlyList<TelegramStyledRun> runs)
    {
        List<IReadOnlyList<TelegramStyledRun>> lines = new List<IReadOnlyList<TelegramStyledRun>>();
        List<TelegramStyledRun> current = new List<TelegramStyledRun>();

        foreach (TelegramStyledRun run in runs)
        {
            // Every part after the first closes the current line, so a run ending in '\n' leaves
            // an empty final line: "x\n" gives [x] and [].
            string[] parts = run.Text.Split('\n');
            for (int i = 0; i < parts.Length; i++)
            {
                if (i > 0)
                {
                    lines.Add(current);
                    current = new List<TelegramStyledRun>();
                }

                if (!string.IsNullOrEmpty(parts[i]))
                {
                    TelegramStyledRun piece = run with { Text = parts[i] };
                    current.Add(piece);
                }
            }
        }

        // The line still being built is always appended, so a run list with no newline yields
        // exactly one line.
        lines.Add(current);
        return lines;
    }

    /// <summary>
    /// DPI scale of the visual, or 1 when it is zero, negative or unavailable because the control
    /// is not yet connected.
    /// </summary>
    private double ResolvePixelsPerDip()
    {
        try
        {
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            if (dpi.PixelsPerDip > 0)
                return dpi.PixelsPerDip;
        }
        catch
        {
            // Not yet connected to a presentation source.
        }

        return 1;
    }

    /// <summary>
    /// Widest unwrapped line, taken from the cached unwrapped measurement.
    /// </summary>
    private double MeasureMaxLineWidth(string normalized)
    {
        return MeasureUnwrappedLineMetrics(normalized).MaxLineWidth;
    }

    /// <summary>
    /// Measures each hard line without wrapping, returning line count, widest and last widths, and
    /// whether the last line should count as full width. It uses the per-instance memo, then the
    /// shared dictionary, then FormattedText and emoji sprite sizes.
    /// </summary>
    private UnwrappedLineMetrics MeasureUnwrappedLineMetrics(string normalized)
    {
        double fontSize = FontSize > 0 ? FontSize : 14.5;
        double pixelsPerDip = ResolvePixelsPerDip();
        string familySource = FontFamily?.Source ?? string.Empty;

        // Unlike the wrapped memo, this check also compares FontStretch; the text must match
        // exactly.
        if (_unwrappedMetricsCache is { } cached
            && string.Equals(cached.Text, normalized, StringComparison.Ordinal)
            && Math.Abs(cached.Size - fontSize) < 0.01
            && string.Equals(cached.Family, familySource, StringComparison.Ordinal)
            && cached.Weight == FontWeight
            && cached.Style == FontStyle
            && cached.Stretch == FontStretch
            && Math.Abs(cached.Dip - pixelsPerDip) < 0.01)
        {
            return new UnwrappedLineMetrics(cached.LineCount, cached.MaxLineWidth, cached.LastLineWidth, cached.ForceLastLineFullWidth);
        }

        // Same key layout as the wrapped cache without the width: text, size ×10, family, weight,
        // style, stretch, flow direction and DPI ×100.
        var key = (normalized, (int)Math.Round(fontSize * 10), familySource, FontWeight, FontStyle, FontStretch,
            FlowDirection, (int)Math.Round(pixelsPerDip * 100));

        lock (SharedMetricsCacheLock)
        {
            if (SharedUnwrappedMetricsCache.TryGetValue(key, out UnwrappedLineMetrics shared))
            {
                _unwrappedMetricsCache = (normalized, fontSize, familySource, FontWeight, FontStyle, FontStretch, pixelsPerDip,
                    shared.LineCount, shared.MaxLineWidth, shared.LastLineWidth, shared.ForceLastLineFullWidth);
                return shared;
            }
        }

        // FormattedText requires a brush; the colour has no effect on widths.
        Brush foreground = Foreground ?? Brushes.Black;

        // Width of one plain line: 12 for a list line, plus text widths including trailing
        // whitespace, plus each emoji sprite's width and 1 DIP. The 1 DIP matches the embedded
        // object width used when wrapping.
        double MeasurePlainLineWidth(string line, Typeface typeface)
        {
            if (line.Length == 0)
                return 0;

            double width = DiscussSmartListHelper.IsListLine(line) ? 12 : 0;
            // Lines without possible emoji are measured in one FormattedText call instead of being
            // tokenized.
            if (!EmojiTextTokenizer.MayContainEmoji(line.AsSpan()))
            {
                FormattedText formatted = new FormattedText(line, CultureInfo.CurrentUICulture, FlowDirection,
                    typeface, fontSize, foreground, pixelsPerDip);
                return width + formatted.WidthIncludingTrailingWhitespace;
            }

            foreach (EmojiTextSegment segment in EmojiTextTokenizer.Tokenize(line))
            {
                if (segment.IsEmoji && segment.EmojiImage != null)
                {
                    // Item1 of ComputeSpriteSize is the sprite width; the same sprite sizing is
                    // used by the wrapping text sources.
                    double spriteWidth = ColorEmojiSpriteHelper.ComputeSpriteSize(segment.EmojiImage, fontSize).Item1;
                    width += spriteWidth + 1;
                }
                else if (!string.IsNullOrEmpty(segment.Text))
                {
                    FormattedText formatted = new FormattedText(segment.Text, CultureInfo.CurrentUICulture, FlowDirection,
                        typeface, fontSize, foreground, pixelsPerDip);
                    width += formatted.WidthIncludingTrailingWhitespace;
                }
            }

            return width;
        }

        double maxWidth = 0;
        double lastWidth = 0;
        int lineCount = 0;
        bool forceLastLineFullWidth = false;

        if (!_parsedDoc.HasFormatting)
        {
            Typeface typeface = GetCachedTypeface();
            // A single-line text skips Split and reports one line whose width is both the maximum
            // and the last width.
            if (normalized.IndexOf('\n') < 0)
            {
                lineCount = 1;
                lastWidth = MeasurePlainLineWidth(normalized, typeface);
                maxWidth = lastWidth;
            }
            else
            {
                // "a\n" counts two lines, the last of width 0, matching the two paragraphs the
                // document builds.
                string[] lines = normalized.Split('\n');
                lineCount = lines.Length;
                foreach (string line in lines)
                {
                    double width = MeasurePlainLineWidth(line, typeface);
                    lastWidth = width;
                    if (width > maxWidth)
                        maxWidth = width;
                }
            }
        }
        else
        {
            IReadOnlyList<TelegramParsedParagraph> paragraphs = _parsedDoc.Paragraphs;
            for (int p = 0; p < paragraphs.Count; p++)
            {
                TelegramParsedParagraph paragraph = paragraphs[p];
                bool isCodeBlock = paragraph.Kind == TelegramParagraphKind.CodeBlock;
                bool isList = !isCodeBlock && DiscussSmartListHelper.IsListLine(ExtractFirstParagraphLine(paragraph.Runs));
                double indent = paragraph.Kind switch
                {
                    TelegramParagraphKind.Blockquote => 20 + (isList ? 12 : 0),
                    TelegramParagraphKind.CodeBlock => 22,
                    _ => isList ? 12 : 0
                };

                // The label widens the maximum but not the last line width, since it always
                // precedes the code.
                if (isCodeBlock && !string.IsNullOrWhiteSpace(paragraph.Language))
                {
                    lineCount++;
                    FormattedText label = new FormattedText(paragraph.Language, CultureInfo.CurrentUICulture, FlowDirection,
                        new Typeface(FontFamily, FontStyle, FontWeights.SemiBold, FontStretch),
                        Math.Max(10, fontSize * 0.74), foreground, pixelsPerDip);
                    maxWidth = Math.Max(maxWidth, indent + label.WidthIncludingTrailingWhitespace);
                }

                // Each logical line, including empty ones, counts once and starts at the
                // paragraph's indent.
                foreach (IReadOnlyList<TelegramStyledRun> lineRuns in SplitParagraphRunsIntoLogicalLines(paragraph.Runs))
                {
                    lineCount++;
                    double lineWidth = indent;
                    foreach (TelegramStyledRun run in lineRuns)
                    {
                        // Code blocks use max(11, size*0.9) and inline code max(11.5, size*0.92):
                        // at 14.5 that is 13.05 and 13.34. StyledEmojiTextSource uses the same
                        // formulas.
                        double runFontSize = isCodeBlock
                            ? Math.Max(11, fontSize * 0.9)
                            : run.IsCode ? Math.Max(11.5, fontSize * 0.92) : fontSize;
                        FontFamily runFamily = run.IsCode || isCodeBlock
                            ? RichTextFlowDocumentHelper.MonospaceFont
                            : FontFamily ?? DiscussTypography.ResolvePrimaryUiFont();
                        FontWeight runWeight = run.IsBold ? FontWeights.Bold : FontWeight;
                        FontStyle runStyle = run.IsItalic ? FontStyles.Italic : FontStyle;
                        Typeface typeface = new Typeface(runFamily, runStyle, runWeight, FontStretch);

                        // Code block text is measured as plain monospace text without emoji
                        // tokenizing, as it is rendered.
                        if (isCodeBlock)
                        {
                            FormattedText formatted = new FormattedText(run.Text, CultureInfo.CurrentUICulture, FlowDirection,
                                typeface, runFontSize, foreground, pixelsPerDip);
                            lineWidth += formatted.WidthIncludingTrailingWhitespace;
                            continue;
                        }

                        foreach (EmojiTextSegment segment in EmojiTextTokenizer.Tokenize(run.Text))
                        {
                            if (segment.IsEmoji && segment.EmojiImage != null)
                            {
                                double spriteWidth = ColorEmojiSpriteHelper.ComputeSpriteSize(segment.EmojiImage, runFontSize).Item1;
                                lineWidth += spriteWidth + 1;
                            }
                            else if (!string.IsNullOrEmpty(segment.Text))
                            {
                                FormattedText formatted = new FormattedText(segment.Text, CultureInfo.CurrentUICulture, FlowDirection,
                                    typeface, runFontSize, foreground, pixelsPerDip);
                                lineWidth += formatted.WidthIncludingTrailingWhitespace;
                            }
                        }
                    }

                    lastWidth = lineWidth;
                    if (lineWidth > maxWidth)
                        maxWidth = lineWidth;
                }

                // A final paragraph of non-default Kind sets the flag that
                // MeasureWrappedLineMetrics turns into a full-width last line.
                if (p == paragraphs.Count - 1 && paragraph.Kind != default)
                    forceLastLineFullWidth = true;
            }
        }

        UnwrappedLineMetrics metrics = new UnwrappedLineMetrics(lineCount, maxWidth, lastWidth, forceLastLineFullWidth);
        _unwrappedMetricsCache = (normalized, fontSize, familySource, FontWeight, FontStyle, FontStretch, pixelsPerDip,
            lineCount, maxWidth, lastWidth, forceLastLineFullWidth);

        // Stored under the lock with the same clear-at-512 rule as the wrapped dictionary.
        lock (SharedMetricsCacheLock)
        {
            if (SharedUnwrappedMetricsCache.Count >= MaxSharedMetricsCacheEntries)
                SharedUnwrappedMetricsCache.Clear();
            SharedUnwrappedMetricsCache[key] = metrics;
        }

        return metrics;
    }

    /// <summary>
    /// Hands both the markdown and the plain text of the selection to
    /// DiscussClipboardHelper.PopulateDataObject. If the selection yields no plain text, the copy
    /// goes ahead unchanged.
    /// </summary>
    private void OnDataObjectCopying(object sender, DataObjectCopyingEventArgs e)
    {
        string text = SelectedTextWithEmojis;
        if (string.IsNullOrEmpty(text))
            return;

        if (e.DataObject is DataObject dataObject)
        {
            string markdown = SelectedMarkdownWithEmojis;
            DiscussClipboardHelper.PopulateDataObject(dataObject, markdown, text);
        }
    }

    /// <summary>
    /// Builds a template whose only part is a ScrollViewer named PART_ContentHost, the part a
    /// RichTextBox looks for to host its document, with hidden scroll bars and no focus. It is
    /// sealed once and shared by every instance.
    /// </summary>
    private static ControlTemplate CreateContentHostTemplate()
    {
        ControlTemplate template = new ControlTemplate(typeof(ColorEmojiSelectableText));
        FrameworkElementFactory host = new FrameworkElementFactory(typeof(ScrollViewer)) { Name = "PART_ContentHost" };
        host.SetValue(MarginProperty, new Thickness(0));
        host.SetValue(PaddingProperty, new Thickness(0));
        host.SetValue(FocusableProperty, false);
        host.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden);
        host.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden);
        host.SetValue(ScrollViewer.IsDeferredScrollingEnabledProperty, false);
        template.VisualTree = host;
        template.Seal();
        return template;
    }

    // ── Shared metrics caches ──────────────────────────────────────────────
    // Shared across all instances, keyed by text, font, flow direction and DPI.
    private static readonly System.Collections.Generic.Dictionary<
        (string, int, string, System.Windows.FontWeight, System.Windows.FontStyle,
         System.Windows.FontStretch, System.Windows.FlowDirection, int), UnwrappedLineMetrics>
        SharedUnwrappedMetricsCache = new();

    /// <summary>
    /// Wrapped key adds the width ×10 as the final int.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<
        (string, int, string, System.Windows.FontWeight, System.Windows.FontStyle,
         System.Windows.FontStretch, System.Windows.FlowDirection, int, int), WrappedLineMetrics>
        SharedWrappedMetricsCache = new();

    // ── Selection ──────────────────────────────────────────────────────────

    void ISelectableMessageText.SelectAll() => base.SelectAll();

    // ── Nested types ───────────────────────────────────────────────────────

    internal sealed record RichInlineMeta(string LinkUrl, int SpoilerGroupId, bool IsInlineCode, string CopyCodeText);

    /// <summary>
    /// Border that wraps a hidden spoiler emoji; the resolver finds it by visual hit testing and
    /// reads its group id.
    /// </summary>
    private sealed class SpoilerEmojiHost : Border
    {
        public int SpoilerGroupId { get; init; }
    }

    /// <summary>
    /// Result of wrapped measurement: line count, widest line and width of the last line, all in
    /// DIPs.
    /// </summary>
    public readonly record struct WrappedLineMetrics(int LineCount, double LongestLineWidth, double LastLineWidth);

    /// <summary>
    /// Result of unwrapped measurement; ForceLastLineFullWidth marks a trailing paragraph of
    /// non-default Kind.
    /// </summary>
    private readonly record struct UnwrappedLineMetrics(int LineCount, double MaxLineWidth, double LastLineWidth, bool ForceLastLineFullWidth);

    /// <summary>
    /// Minimal run properties for measuring only: a fixed typeface and size, no decorations or
    /// effects, and a black foreground that is never drawn.
    /// </summary>
    internal sealed class MeasureTextRunProperties : TextRunProperties
    {
        private readonly Typeface _typeface;
        private readonly double _fontSize;

        public MeasureTextRunProperties(Typeface typeface, double fontSize)
        {
            _typeface = typeface;
            _fontSize = fontSize;
        }

        public override Typeface Typeface => _typeface;
        public override double FontRenderingEmSize => _fontSize;
        public override double FontHintingEmSize => _fontSize;
        public override TextDecorationCollection TextDecorations => null;
        public override Brush ForegroundBrush => Brushes.Black;
        public override Brush BackgroundBrush => null;
        public override CultureInfo CultureInfo => CultureInfo.CurrentUICulture;
        public override TextEffectCollection TextEffects => null;
    }

    /// <summary>
    /// Left-aligned, wrapping paragraph properties with no indent and automatic line height, so
    /// that FormatLine breaks lines at the given width.
    /// </summary>
    internal sealed class MeasureTextParagraphProperties : TextParagraphProperties
    {
        private readonly FlowDirection _flowDirection;
        private readonly TextRunProperties _defaultRunProps;

        public MeasureTextParagraphProperties(FlowDirection flowDirection, TextRunProperties defaultRunProps)
        {
            _flowDirection = flowDirection;
            _defaultRunProps = defaultRunProps;
        }

        public override FlowDirection FlowDirection => _flowDirection;
        public override TextAlignment TextAlignment => TextAlignment.Left;
        public override double LineHeight => 0;
        public override bool FirstLineInParagraph => false;
        public override TextRunProperties DefaultTextRunProperties => _defaultRunProps;
        public override TextWrapping TextWrapping => TextWrapping.Wrap;
        public override TextMarkerProperties TextMarkerProperties => null;
        public override double Indent => 0;
    }

    /// <summary>
    /// Stands in for an emoji sprite during line formatting: a fixed-size object that covers the
    /// emoji's characters, can break on either side, and draws nothing.
    /// </summary>
    private sealed class EmojiEmbeddedMeasureObject : TextEmbeddedObject
    {
        private readonly int _length;
        private readonly double _width;
        private readonly double _height;
        private readonly TextRunProperties _props;

        public EmojiEmbeddedMeasureObject(int length, double width, double height, TextRunProperties props)
        {
            // Length is at least 1 so the formatter always advances past the object.
            _length = Math.Max(1, length);
            _width = width;
            _height = height;
            _props = props;
        }

        public override LineBreakCondition BreakBefore => LineBreakCondition.BreakPossible;
        public override LineBreakCondition BreakAfter => LineBreakCondition.BreakPossible;
        public override bool HasFixedSize => true;
        public override int Length => _length;
        public override TextRunProperties Properties => _props;
        public override CharacterBufferReference CharacterBufferReference => new CharacterBufferReference(string.Empty, 0);

        /// <summary>
        /// Reports the sprite size with a baseline at 80% of its height; the remaining paragraph
        /// width is ignored because the size is fixed.
        /// </summary>
        public override TextEmbeddedObjectMetrics Format(double remainingParagraphWidth)
        {
            return new TextEmbeddedObjectMetrics(_width, _height, _height * 0.8);
        }

        public override Rect ComputeBoundingBox(bool rightToLeft, bool sideways)
        {
            return new Rect(0, 0, _width, _height);
        }

        /// <summary>
        /// Nothing is drawn because these lines are only measured, never rendered.
        /// </summary>
        public override void Draw(DrawingContext drawingContext, Point origin, bool rightToLeft, bool sideways)
        {
        }
    }

    /// <summary>
    /// Feeds one plain line to the formatter as contiguous entries of text and emoji objects, using
    /// shared run properties. The offsets match the tokenized text lengths.
    /// </summary>
    private sealed class EmojiAwareTextSource : TextSource
    {
        private readonly TextRunProperties _runProps;
        private readonly List<TextRunEntry> _entries = new List<TextRunEntry>();

        public int TotalLength { get; }

        public EmojiAwareTextSource(string paragraph, double fontSize, TextRunProperties runProps, bool tokenizeEmojis)
        {
            _runProps = runProps;

            // With tokenizing off, the whole line is one text entry and emoji characters are
            // measured as glyphs.
            if (!tokenizeEmojis)
            {
                _entries.Add(new TextRunEntry(0, paragraph.Length, paragraph, 0, 0));
                TotalLength = paragraph.Length;
                return;
            }

            int position = 0;
            foreach (EmojiTextSegment segment in EmojiTextTokenizer.Tokenize(paragraph))
            {
                if (string.IsNullOrEmpty(segment.Text))
                    continue;

                if (segment.IsEmoji && segment.EmojiImage != null)
                {
                    (double spriteWidth, double spriteHeight) = ColorEmojiSpriteHelper.ComputeSpriteSize(segment.EmojiImage, fontSize);
                    // Emoji entries get the sprite width plus 1 DIP, so their width is always
                    // positive and IsEmbedded is true.
                    _entries.Add(new TextRunEntry(position, segment.Text.Length, segment.Text, spriteWidth + 1, spriteHeight));
                }
                else
                {
                    _entries.Add(new TextRunEntry(position, segment.Text.Length, segment.Text, 0, 0));
                }
                position += segment.Text.Length;
            }

            TotalLength = position;
        }

        /// <summary>
        /// Finds the entry covering the index by a linear scan and returns the rest of it from that
        /// point: index 5 inside an entry spanning 3..9 returns the last 4 characters.
        /// </summary>
        public override TextRun GetTextRun(int textSourceCharacterIndex)
        {
            if (textSourceCharacterIndex < 0)
                throw new ArgumentOutOfRangeException(nameof(textSourceCharacterIndex));

            // Past the last entry the source reports the end of the paragraph, which ends
            // FormatLine's line.
            if (textSourceCharacterIndex >= TotalLength)
                return new TextEndOfParagraph(1);

            // Entries are contiguous from 0, so the final fallback return is reached only if no
            // entry covers the index.
            foreach (TextRunEntry entry in _entries)
            {
                int entryEnd = entry.Start + entry.Length;
                if (textSourceCharacterIndex >= entry.Start && textSourceCharacterIndex < entryEnd)
                {
                    int offset = textSourceCharacterIndex - entry.Start;
                    int remaining = entry.Length - offset;
                    if (entry.IsEmbedded)
                        return new EmojiEmbeddedMeasureObject(remaining, entry.EmbeddedWidth, entry.EmbeddedHeight, _runProps);
                    return new TextCharacters(entry.Text, offset, remaining, _runProps);
                }
            }

            return new TextEndOfParagraph(1);
        }

        /// <summary>
        /// No preceding text is offered, so the formatter gets no context before the requested
        /// index.
        /// </summary>
        public override TextSpan<CultureSpecificCharacterBufferRange> GetPrecedingText(int textSourceCharacterIndexLimit)
        {
            return new TextSpan<CultureSpecificCharacterBufferRange>(0,
                new CultureSpecificCharacterBufferRange(CultureInfo.CurrentUICulture, CharacterBufferRange.Empty));
        }

        public override int GetTextEffectCharacterIndexFromTextSourceCharacterIndex(int textSourceCharacterIndex)
        {
            return textSourceCharacterIndex;
        }

        /// <summary>
        /// One span of the line: its start offset, its length, the text it covers, and the embedded
        /// size for emoji entries, which is zero for text.
        /// </summary>
        private readonly struct TextRunEntry
        {
            public int Start { get; }
            public int Length { get; }
            public string Text { get; }
            public double EmbeddedWidth { get; }
            public double EmbeddedHeight { get; }
            /// <summary>
            /// An entry is an emoji object exactly when its width is positive.
            /// </summary>
            public bool IsEmbedded => EmbeddedWidth > 0;

            public TextRunEntry(int start, int length, string text, double embeddedWidth, double embeddedHeight)
            {
                Start = start;
                Length = length;
                Text = text;
                EmbeddedWidth = embeddedWidth;
                EmbeddedHeight = embeddedHeight;
            }
        }
    }

    /// <summary>
    /// Like EmojiAwareTextSource but for one logical line of styled runs. Each entry carries its
    /// own run properties, so bold, italic and code fonts and sizes affect wrapping.
    /// </summary>
    private sealed class StyledEmojiTextSource : TextSource
    {
        private readonly List<StyledEntry> _entries = new List<StyledEntry>();

        public int TotalLength { get; }

        /// <summary>
        /// Builds entries from each run's family, weight, style and size rules. These match
        /// MeasureUnwrappedLineMetrics, so that wrapped and unwrapped widths agree.
        /// </summary>
        public StyledEmojiTextSource(IReadOnlyList<TelegramStyledRun> runs, bool isCodeBlock, FontFamily baseFamily,
            FontStyle baseStyle, FontWeight baseWeight, FontStretch baseStretch, double fontSize)
        {
            int position = 0;
            foreach (TelegramStyledRun run in runs)
            {
                if (string.IsNullOrEmpty(run.Text))
                    continue;

                double runFontSize = isCodeBlock
                    ? Math.Max(11, fontSize * 0.9)
                    : run.IsCode ? Math.Max(11.5, fontSize * 0.92) : fontSize;
                FontFamily family = run.IsCode || isCodeBlock ? RichTextFlowDocumentHelper.MonospaceFont : baseFamily;
                FontWeight weight = run.IsBold ? FontWeights.Bold : baseWeight;
                FontStyle style = run.IsItalic ? FontStyles.Italic : baseStyle;
                MeasureTextRunProperties runProps = new MeasureTextRunProperties(new Typeface(family, style, weight, baseStretch), runFontSize);

                // Code block runs become one text entry with no emoji tokenizing, matching how
                // code blocks are built and measured elsewhere.
                if (isCodeBlock)
                {
                    _entries.Add(new StyledEntry(position, run.Text.Length, run.Text, 0, 0, runProps));
                    position += run.Text.Length;
                    continue;
                }

                foreach (EmojiTextSegment segment in EmojiTextTokenizer.Tokenize(run.Text))
                {
                    if (string.IsNullOrEmpty(segment.Text))
                        continue;

                    if (segment.IsEmoji && segment.EmojiImage != null)
                    {
                        (double spriteWidth, double spriteHeight) = ColorEmojiSpriteHelper.ComputeSpriteSize(segment.EmojiImage, runFontSize);
                        _entries.Add(new StyledEntry(position, segment.Text.Length, segment.Text, spriteWidth + 1, spriteHeight, runProps));
                    }
                    else
                    {
                        _entries.Add(new StyledEntry(position, segment.Text.Length, segment.Text, 0, 0, runProps));
                    }
                    position += segment.Text.Length;
                }
            }

            TotalLength = position;
        }

        /// <summary>
        /// Same lookup as EmojiAwareTextSource.GetTextRun, except that each returned run uses the
        /// entry's own properties.
        /// </summary>
        public override TextRun GetTextRun(int textSourceCharacterIndex)
        {
            if (textSourceCharacterIndex < 0)
                throw new ArgumentOutOfRangeException(nameof(textSourceCharacterIndex));

            if (textSourceCharacterIndex >= TotalLength)
                return new TextEndOfParagraph(1);

            foreach (StyledEntry entry in _entries)
            {
                int entryEnd = entry.Start + entry.Length;
                if (textSourceCharacterIndex >= entry.Start && textSourceCharacterIndex < entryEnd)
                {
                    int offset = textSourceCharacterIndex - entry.Start;
                    int remaining = entry.Length - offset;
                    if (entry.IsEmbedded)
                        return new EmojiEmbeddedMeasureObject(remaining, entry.EmbeddedWidth, entry.EmbeddedHeight, entry.RunProps);
                    return new TextCharacters(entry.Text, offset, remaining, entry.RunProps);
                }
            }

            return new TextEndOfParagraph(1);
        }

        public override TextSpan<CultureSpecificCharacterBufferRange> GetPrecedingText(int textSourceCharacterIndexLimit)
        {
            return new TextSpan<CultureSpecificCharacterBufferRange>(0,
                new CultureSpecificCharacterBufferRange(CultureInfo.CurrentUICulture, CharacterBufferRange.Empty));
        }

        public override int GetTextEffectCharacterIndexFromTextSourceCharacterIndex(int textSourceCharacterIndex)
        {
            return textSourceCharacterIndex;
        }

        /// <summary>
        /// Span with its own run properties; a positive EmbeddedWidth marks an emoji object.
        /// </summary>
        private readonly struct StyledEntry
        {
            public int Start { get; }
            public int Length { get; }
            public string Text { get; }
            public double EmbeddedWidth { get; }
            public double EmbeddedHeight { get; }
            public TextRunProperties RunProps { get; }
            public bool IsEmbedded => EmbeddedWidth > 0;

            public StyledEntry(int start, int length, string text, double embeddedWidth, double embeddedHeight, TextRunProperties runProps)
            {
                Start = start;
                Length = length;
                Text = text;
                EmbeddedWidth = embeddedWidth;
                EmbeddedHeight = embeddedHeight;
                RunProps = runProps;
            }
        }
    }
}
