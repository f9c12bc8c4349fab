/*
 * Shows EmojiText in a TextBlock, with colour emoji drawn as inline sprite images. A change to
 * EmojiText, SingleLine or FontSize runs RebuildInlines, which clears the caches and picks one of
 * three outputs: plain Text, full emoji inlines, or a build that fits a given width. In
 * single-line mode, SizeChanged reruns the width build whenever the width changes. While
 * InteractiveResizeSession is active, a build that would need clipping is parked in
 * _deferredSingleLineAvailW, and FlushDeferredSingleLineLayout must be called afterwards to finish
 * it. Two caches, one of the last build key and one of the measured total width, let repeated
 * calls skip work.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Controls;

/// <summary>
/// 仅用于富文本/小标题内的彩色 Emoji（样式同聊天输入框）；<c>EmojiSpritePool</c> / 插入器可无依赖复用。
/// <see cref="SingleLine"/> 时：单 Run 不分词；复杂文本按块测宽，超宽则尽量完整放置块，最后才部分文本并接 «…»。
/// </summary>
public class EmojiInlineTextBlock : TextBlock
{
    /// <summary>
    /// Changing the text both invalidates layout and rebuilds the inlines through the shared change
    /// callback.
    /// </summary>
    public static readonly DependencyProperty EmojiTextProperty = DependencyProperty.Register(
        nameof(EmojiText), typeof(string), typeof(EmojiInlineTextBlock),
        new FrameworkPropertyMetadata(string.Empty,
            FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsRender,
            OnEmojiLayoutPropertyChanged));

    /// <summary>
    /// <see langword="true"/>：单行预览——行首尾空白与 \r\n\t 压空格拉平，禁止自动换行，开启裁剪。
    /// <see langword="false"/>（默认）：原 <see cref="TextBlock.Text"/> 不做拉平规则，与 <see cref="TextBlock"/> 同类换行与排版，仅将纯文本 Run 按 Emoji 片段拆分。
    /// </summary>
    public static readonly DependencyProperty SingleLineProperty = DependencyProperty.Register(
        nameof(SingleLine), typeof(bool), typeof(EmojiInlineTextBlock),
        new FrameworkPropertyMetadata(false,
            FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsRender,
            OnEmojiLayoutPropertyChanged));

    /// <summary>
    /// <see cref="FontSize"/> 变化时同样需设 <see cref="_hadComplexEmojiInlines"/> 并重建：
    /// 否则仅 Run 字体变、容器未清时会沿用含 Emoji 的旧富文本而缺 «…»（例如字段「业务描述」↔「附录描述」只差字号 13 vs 12）。
    /// </summary>
    static EmojiInlineTextBlock()
    {
        // The default of 13 matches the fallback font size used when measuring, and Inherits is
        // kept so the font size still flows down from parents.
        FontSizeProperty.OverrideMetadata(typeof(EmojiInlineTextBlock),
            new FrameworkPropertyMetadata(13.0,
                FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsRender
                | FrameworkPropertyMetadataOptions.Inherits,
                OnEmojiLayoutPropertyChanged));
    }

    public string EmojiText
    {
        get => (string)GetValue(EmojiTextProperty);
        set => SetValue(EmojiTextProperty, value);
    }

    public bool SingleLine
    {
        get => (bool)GetValue(SingleLineProperty);
        set => SetValue(SingleLineProperty, value);
    }

    private static void OnEmojiLayoutPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // All three layout-affecting properties land here, so every change starts a full rebuild
        // with the caches reset.
        if (d is EmojiInlineTextBlock t)
            t.RebuildInlines();
    }

    /// <summary>
    /// Null or whitespace-only input gives an empty string. Text with no break characters is only
    /// trimmed. Otherwise the text is split on CR, LF and tab, empty pieces are dropped, and the
    /// rest is joined with one space, so " a\r\n\tb " becomes "a b". Runs of ordinary spaces such
    /// as "a  b" are not collapsed.
    /// </summary>
    internal static string NormalizeSingleLine(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return string.Empty;
        if (raw.IndexOfAny(SingleLineBreakChars) < 0)
            return raw.Trim();
        return string.Join(" ", raw.Split(SingleLineBreakChars, StringSplitOptions.RemoveEmptyEntries)).Trim();
    }

    /// <summary>
    /// Holds the inputs of the last width build, with the width rounded to 0.1 DIP. A call with an
    /// equal key returns at once.
    /// </summary>
    private (string Flat, double AvailWDipRounded, double FontSizeRounded, FontWeight Weight, string FontFamilyKey)?
        _lastSingleLineBuildKey;

    /// <summary>与 <see cref="_lastSingleLineBuildKey"/> 同步的「块总宽」缓存（flat/字号/字重/字族/DPI）。选区/拖拽只改宿主宽度、Emoji 未变时，避免反复逐块测宽。</summary>
    private (string Flat, double FontSizeRounded, FontWeight Weight, string FontFamilyKey, double Ppd, double TotalW)?
        _cachedSingleLineTotalWidth;

    /// <summary>上次单行重建是否走了不带「…」的整段点缀路径；可再收到更宽 <c>availW</c> 时若流排版无截断可跳过重建。</summary>
    private bool _lastBuildWasUnclipped;

    /// <summary>窗口拖拽改宽时暂挂最近一次可用宽度，松手后再按需重建、避免满屏反复测宽。</summary>
    private double? _deferredSingleLineAvailW;

    /// <summary>
    /// 当前富文本是否来自「足以含 Emoji」的重建。为 false 时若本次可走纯文本分支，需将已挂载的 Emoji 集合清掉，否则手动改回无 Emoji 的 Text 也不会更新。
    /// </summary>
    private bool _hadComplexEmojiInlines;

    private static readonly char[] SingleLineBreakChars = ['\r', '\n', '\t'];

    // ═════════════════════════════ 构造 ═════════════════════════════

    public EmojiInlineTextBlock()
    {
        // Subscribing in the constructor means every width change after layout can recompute the
        // ellipsis for the new width.
        SizeChanged += OnSingleLineSizeChanged;
    }

    private void OnSingleLineSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Only real width changes in single-line mode matter. Text without emoji is plain Text,
        // and TextBlock's own CharacterEllipsis trims that text, so it is skipped.
        if (!SingleLine || !e.WidthChanged || e.NewSize.Width <= 0)
            return;
        string flat = NormalizeSingleLine(EmojiText);
        if (string.IsNullOrEmpty(flat) || !EmojiTextTokenizer.MayContainEmoji(flat))
            return;
        // Horizontal padding is not available to content, and the result is clamped at 0 so a
        // narrow control never gives a negative budget.
        double availW = Math.Max(0, e.NewSize.Width - Padding.Left - Padding.Right);
        RebuildSingleLineInlinesForWidth(flat, availW);
    }

    internal bool HasDeferredSingleLineLayout => _deferredSingleLineAvailW != null;

    /// <summary>在窗口改尺寸结束后补算单行省略；调用前应尽量已退出 <see cref="InteractiveResizeSession"/>。</summary>
    internal void FlushDeferredSingleLineLayout()
    {
        if (_deferredSingleLineAvailW is not { } pending)
            return;
        // The pending value is cleared before the other checks, so each deferral is flushed at
        // most once.
        _deferredSingleLineAvailW = null;
        if (!SingleLine)
            return;
        string flat = NormalizeSingleLine(EmojiText);
        if (string.IsNullOrEmpty(flat))
            return;
        // The current ActualWidth is preferred because the parked width may be stale after the
        // resize ends. The parked value is used only when the control has no width yet.
        double availW = ActualWidth > 0
            ? Math.Max(0, ActualWidth - Padding.Left - Padding.Right)
            : pending;
        RebuildSingleLineInlinesForWidth(flat, availW);
    }

    private void RebuildInlines()
    {
        string raw = EmojiText ?? "";
        // These resets make the next width build remeasure everything, because text, font or mode
        // may have changed.
        _lastSingleLineBuildKey = null;
        _cachedSingleLineTotalWidth = null;
        _lastBuildWasUnclipped = false;
        _deferredSingleLineAvailW = null;

        // These three settings are reapplied on every single-line rebuild, because TextBlock's own
        // ellipsis for plain text depends on them.
        if (SingleLine)
        {
            // 每次进入单行分支补齐设置：仅在编辑器类基类上开启、或 ClipToBounds 曾被关，省略号依赖二者。
            if (TextWrapping != TextWrapping.NoWrap)
                TextWrapping = TextWrapping.NoWrap;
            if (TextTrimming != TextTrimming.CharacterEllipsis)
                TextTrimming = TextTrimming.CharacterEllipsis;
            if (!ClipToBounds)
                ClipToBounds = true;
            raw = NormalizeSingleLine(raw);
        }

        if (raw.Length == 0)
        {
            // Inlines are cleared only if emoji inlines were built earlier. Otherwise clearing
            // Text is enough.
            if (_hadComplexEmojiInlines)
            {
                Inlines.Clear();
                _hadComplexEmojiInlines = false;
            }

            if (!string.IsNullOrEmpty(Text))
                Text = string.Empty;
            return;
        }

        // With no emoji possible, plain Text plus CharacterEllipsis handles trimming, so no
        // measuring is needed.
        if (SingleLine && !EmojiTextTokenizer.MayContainEmoji(raw))
        {
            if (_hadComplexEmojiInlines)
            {
                Inlines.Clear();
                _hadComplexEmojiInlines = false;
            }

            if (!string.Equals(Text, raw, StringComparison.Ordinal))
                Text = raw;
            return;
        }

        _hadComplexEmojiInlines = true;
        Inlines.Clear();

        // Before the first layout there is no width to fit, so the full content is populated. The
        // SizeChanged handler later replaces it with the width-fitted build.
        if (SingleLine && ActualWidth > 0)
        {
            double initAvailW = Math.Max(0, ActualWidth - Padding.Left - Padding.Right);
            RebuildSingleLineInlinesForWidth(raw, initAvailW);
            return;
        }

        // In multi-line mode the raw text is kept unflattened and wraps like a normal TextBlock.
        ColorEmojiSpriteHelper.PopulateInlineCollection(Inlines, raw, FontSize);
    }

    /// <summary>根据可用宽度，组装内联（测宽端点收缩，内部用 <c>ActualWidth - Padding</c>）</summary>
    private void RebuildSingleLineInlinesForWidth(string flat, double availW)
    {
        // 同一文本反复 SetInlineText（选区拖拽等）会多次进退出；keep 上次结果避免逻辑闪烁
        double availW2 = Math.Round(availW, 1);
        // A non-positive FontSize falls back to 13, the same default registered for the property.
        double fontSize = FontSize > 0 ? FontSize : 13;
        string ffSource = FontFamily?.Source ?? string.Empty;
        var currentKey = (flat, availW2, fontSize, FontWeight, ffSource);
        // Widths that round to the same 0.1 DIP, such as 200.04 and 200.01, count as no change and
        // skip the rebuild.
        if (_lastSingleLineBuildKey is { } pk && pk == currentKey)
            return;

        var dpi = VisualTreeHelper.GetDpi(this);
        double ppd = dpi.PixelsPerDip;
        // A non-positive pixels-per-DIP value is replaced with 1 so FormattedText gets a usable
        // value and the cache comparison stays meaningful.
        if (ppd <= 0d)
            ppd = 1d;

        if (_cachedSingleLineTotalWidth is { } cache
            && string.Equals(cache.Flat, flat, StringComparison.Ordinal)
            && Math.Abs(cache.FontSizeRounded - fontSize) < 0.01
            && cache.Weight == FontWeight
            && string.Equals(cache.FontFamilyKey, ffSource, StringComparison.Ordinal)
            && Math.Abs(cache.Ppd - ppd) < 0.01)
        {
            // The 0.5 DIP tolerance absorbs rounding. If the content fits and is already shown
            // without clipping, only the key is updated.
            if (cache.TotalW <= availW + 0.5 && _lastBuildWasUnclipped)
            {
                _lastSingleLineBuildKey = currentKey;
                _deferredSingleLineAvailW = null;
                return;
            }

            // During an interactive resize, a cached total that still needs clipping is parked
            // without tokenizing or measuring.
            if (InteractiveResizeSession.IsActive && cache.TotalW > availW + 0.5)
            {
                _deferredSingleLineAvailW = availW;
                return;
            }
        }

        var typeface = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);
        var fmt = TextOptions.GetTextFormattingMode(this);

        double MeasureTextWidth(string dt)
        {
            if (string.IsNullOrEmpty(dt)) return 0;
            var ft = new FormattedText(dt, CultureInfo.CurrentUICulture, FlowDirection, typeface,
                fontSize, Brushes.Black, null!, fmt, ppd);
            // Trailing whitespace is included because pieces are placed end to end, so a space at
            // the end of a piece still takes up width.
            return ft.WidthIncludingTrailingWhitespace;
        }

        double[]? totalWidthsFromMiss = null;
        List<EmojiTextSegment> segs;
        double total;
        if (_cachedSingleLineTotalWidth is { } tw
            && string.Equals(tw.Flat, flat, StringComparison.Ordinal)
            && Math.Abs(tw.FontSizeRounded - fontSize) < 0.01
            && tw.Weight == FontWeight
            && string.Equals(tw.FontFamilyKey, ffSource, StringComparison.Ordinal)
            && Math.Abs(tw.Ppd - ppd) < 0.01)
        {
            total = tw.TotalW;
            // On a cache hit the text is tokenized again but not measured, so the per-piece width
            // array stays null.
            segs = EmojiTextTokenizer.Tokenize(flat).ToList();
        }
        else
        {
            segs = EmojiTextTokenizer.Tokenize(flat).ToList();
            total = 0;
            totalWidthsFromMiss = new double[segs.Count];
            for (int i = 0; i < segs.Count; i++)
            {
                var sg = segs[i];
                // An emoji's width is its sprite width plus 1.
                double w = sg.IsEmoji && sg.EmojiImage != null
                    ? ColorEmojiSpriteHelper.ComputeSpriteSize(sg.EmojiImage, fontSize).Item1 + 1
                    : MeasureTextWidth(sg.Text);
                totalWidthsFromMiss[i] = w;
                total += w;
            }

            _cachedSingleLineTotalWidth = (flat, fontSize, FontWeight, ffSource, ppd, total);
        }

        // Only a build that needs clipping is deferred during a resize. Content that fits is laid
        // out at once.
        if (InteractiveResizeSession.IsActive && total > availW + 0.5)
        {
            _deferredSingleLineAvailW = availW;
            return;
        }

        _lastSingleLineBuildKey = currentKey;
        _deferredSingleLineAvailW = null;

        if (total <= availW + 0.5)
        {
            // The full unclipped content is already shown, so a wider width needs no change.
            if (_lastBuildWasUnclipped && Inlines.Count > 0)
                return;
            // 下面会 Clear；逐块测宽的 totalWidths 在测宽缓存命中且本次未测宽时会为 null，此前 Count==0 时仍会继续 Clear，徒增闪动
            Inlines.Clear();
            ColorEmojiSpriteHelper.PopulateInlineCollection(Inlines, flat, fontSize);
            _lastBuildWasUnclipped = true;
            return;
        }

        _lastBuildWasUnclipped = false;
        // On a total-width cache hit the per-piece widths were never measured, so the clipping
        // path measures them here.
        if (totalWidthsFromMiss == null)
        {
            totalWidthsFromMiss = new double[segs.Count];
            for (int i = 0; i < segs.Count; i++)
            {
                var sg = segs[i];
                totalWidthsFromMiss[i] = sg.IsEmoji && sg.EmojiImage != null
                    ? ColorEmojiSpriteHelper.ComputeSpriteSize(sg.EmojiImage, fontSize).Item1 + 1
                    : MeasureTextWidth(sg.Text);
            }
        }

        Inlines.Clear();
        const string ell = "…";
        double ellW = MeasureTextWidth(ell);
        // Room is kept for the ellipsis plus 1 DIP. For example, availW 100 and an ellipsis 8 wide
        // leave a budget of 91. Because total is greater than availW + 0.5, which is more than
        // this budget, the loop below always ends by adding the ellipsis.
        double rightBudget = Math.Max(0, availW - ellW - 1);
        double acc = 0;
        for (int i = 0; i < segs.Count; i++)
        {
            var s = segs[i];
            double w = totalWidthsFromMiss[i];
            if (s.IsEmoji && s.EmojiImage != null)
            {
                // Emoji are never cut. The first emoji that does not fit is replaced by the
                // ellipsis, and all pieces after it are dropped.
                if (acc + w <= rightBudget)
                {
                    var img = ColorEmojiSpriteHelper.CreateInlineImage(s.Text, s.EmojiImage, fontSize);
                    // The emoji's source text is stored in Tag.
                    Inlines.Add(new InlineUIContainer(img)
                    {
                        BaselineAlignment = BaselineAlignment.Center,
                        Tag = s.Text
                    });
                    acc += w;
                }
                else
                {
                    Inlines.Add(new Run(ell));
                    return;
                }
            }
            else if (!string.IsNullOrEmpty(s.Text))
            {
                // 文本块（含空格/标点）：整体装得下就原样放入，不无端加「…」
                if (acc + w <= rightBudget)
                {
                    Inlines.Add(new Run(s.Text));
                    acc += w;
                }
                else
                {
                    // 文本块装不下：按字簇二分截断
                    double rem = Math.Max(0, rightBudget - acc);
                    // ParseCombiningCharacters gives the start index of each text element, so cuts
                    // never split a surrogate pair or a combining sequence.
                    var clusters = StringInfo.ParseCombiningCharacters(s.Text);
                    int lo = 0, hi = clusters.Length, best = 0;
                    while (lo <= hi)
                    {
                        // This searches on how many elements to keep. When mid equals the element
                        // count, the whole piece is tested. mid 0 gives an empty prefix of width
                        // 0, which always fits. For "abcd" where "ab" fits and "abc" does not: mid
                        // 2 fits, so best is 2, then mid 3 fails, so best stays 2.
                        int mid = lo + (hi - lo) / 2;
                        int end = mid >= clusters.Length ? s.Text.Length : clusters[mid];
                        if (MeasureTextWidth(s.Text[..end]) <= rem) { best = end; lo = mid + 1; }
                        else hi = mid - 1;
                    }

                    // Trailing spaces are removed so the ellipsis sits right after the last
                    // visible character. If best is 0, the run is only the ellipsis.
                    string head = s.Text[..best].TrimEnd();
                    Inlines.Add(new Run(head + ell));
                    return;
                }
            }
        }
    }
}
