/*
 * Implements a RichTextBox-based message editor. Its FlowDocument is the working model, and its
 * Text property reads and writes chat markdown through RichTextFlowDocumentHelper and
 * TelegramMessageFormatter. Every edit path wraps its mutations in BeginChange/EndChange. It then
 * invalidates a version-stamped cache of plain text, markdown and caret offset, re-syncs list
 * indentation, updates IsComposerEmpty and HasNonEmptySelection, and raises
 * FormattingStateChanged. Positions that must survive structural edits are held as logical offsets
 * into the extracted plain text and turned back into TextPointers with
 * ResolvePointerAtLogicalOffset; such edits include run splits, paragraph splits and prefix
 * insertion. Key shortcuts, text input, paste and copy all funnel into the same toggle and insert
 * methods, while a few flags keep programmatic document swaps and re-entrant change handling out
 * of the normal sync.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using EVTAREL.Discuss.Services;
using EVTAREL.Discuss.Themes;
using Block = System.Windows.Documents.Block;
using Brushes = System.Windows.Media.Brushes;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using Inline = System.Windows.Documents.Inline;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace EVTAREL.Discuss.Controls;

/// <summary>
/// Telegram-style rich composer. Internal canonical model is <see cref="FlowDocument"/>;
/// public <see cref="Text"/> is Markdown for Telegram.
/// </summary>
public class TelegramRichComposer : RichTextBox
{
    /// <summary>
    /// One sealed template shared by every instance. It hosts the document in a bare ScrollViewer
    /// named PART_ContentHost, the part RichTextBox looks for, so the control draws no border or
    /// chrome of its own.
    /// </summary>
    private static readonly ControlTemplate MinimalContentHostTemplate = CreateContentHostTemplate();

    /// <summary>
    /// Bindable flag that is true while the document has no text and a single block. It starts true
    /// to match the one empty paragraph the constructor creates, and it is written only through
    /// UpdateEmptyAndSelectionProperties.
    /// </summary>
    public static readonly DependencyProperty IsComposerEmptyProperty =
        DependencyProperty.Register(
            nameof(IsComposerEmpty),
            typeof(bool),
            typeof(TelegramRichComposer),
            new FrameworkPropertyMetadata(true));

    /// <summary>
    /// Bindable flag for a non-collapsed selection, kept in step by OnSelectionChanged and
    /// UpdateEmptyAndSelectionProperties; it starts false because a new composer has only a caret.
    /// </summary>
    public static readonly DependencyProperty HasNonEmptySelectionProperty =
        DependencyProperty.Register(
            nameof(HasNonEmptySelection),
            typeof(bool),
            typeof(TelegramRichComposer),
            new FrameworkPropertyMetadata(false));

    /// <summary>
    /// True while the Document object is being swapped or reset in code. OnTextChanged and
    /// OnSelectionChanged then skip their sync and event work, and the code doing the swap performs
    /// that work itself once it is done.
    /// </summary>
    private bool _suppressInternalDocSync;
    /// <summary>
    /// Re-entry guard for RefreshListParagraphIndentation: a call made while a sync is already
    /// running returns at once instead of starting a second pass.
    /// </summary>
    private bool _isSyncingListIndent;
    /// <summary>
    /// Set for the duration of OnTextChanged so ResetEmptyTypingFormattingIfNeeded queues its
    /// document replacement on the dispatcher instead of swapping the Document from inside the
    /// change notification.
    /// </summary>
    private bool _isInsideTextChanged;
    /// <summary>
    /// Keeps at most one deferred empty-format reset queued at a time; it is cleared when the
    /// queued reset runs or when a reset runs directly.
    /// </summary>
    private bool _pendingEmptyFormatReset;
    /// <summary>
    /// Incremented on every document mutation via <see cref="InvalidateDocumentCache"/>.
    /// </summary>
    private long _docVersion;
    /// <summary>
    /// Cache of document version for extracted plain & markdown text.
    /// </summary>
    private long _cachedPlainVersion = -1L;
    /// <summary>
    /// The version stamps start at -1, while _docVersion starts at 0 and only grows. A stamp of -1
    /// can therefore never match, and it always means the cached string is stale.
    /// </summary>
    private string _cachedPlainText = string.Empty;
    private long _cachedMarkdownVersion = -1L;
    private string _cachedMarkdownText = string.Empty;

    /// <summary>
    /// Single point of cache invalidation: it bumps the version and drops the plain, markdown and
    /// caret caches together. Every mutating path must reach this, directly or through
    /// OnTextChanged. Otherwise Text, PlainText and CaretIndex keep returning values from before
    /// the edit.
    /// </summary>
    private void InvalidateDocumentCache()
    {
        _docVersion++;
        _cachedPlainVersion = -1L;
        _cachedMarkdownVersion = -1L;
        _cachedCaretDocVersion = -1L;
        _cachedCaretPointer = null;
        _cachedCaretDocument = null;
    }

    // ─── Caret logical-offset cache ──────────────────────────────────────
    private long _cachedCaretDocVersion = -1L;
    /// <summary>
    /// The caret cache also remembers which FlowDocument and which TextPointer it was computed for.
    /// A swapped Document or a moved caret must miss even when the version number has not changed.
    /// </summary>
    private FlowDocument? _cachedCaretDocument;
    private TextPointer? _cachedCaretPointer;
    private int _cachedCaretIndex;

    /// <summary>
    /// Current <see cref="_docVersion"/> (increments on every <see cref="InvalidateDocumentCache"/> call).
    /// </summary>
    internal long DocumentVersion => _docVersion;

    /// <summary>Test-only: counts how many times the plain-text extraction actually ran (cache misses).</summary>
    internal int PlainExtractCountForTests { get; private set; }
    /// <summary>Test-only: counts how many times the markdown serialisation actually ran (cache misses).</summary>
    internal int MarkdownExtractCountForTests { get; private set; }
    /// <summary>Test-only: counts how many times <see cref="GetCachedCaretLogicalOffset"/> recomputed.</summary>
    internal int CaretComputeCountForTests { get; private set; }

    /// <summary>
    /// Block count seen at the end of the last OnTextChanged. A change that leaves the count equal
    /// is treated as in-paragraph typing, so only the caret's paragraph has its list indentation
    /// re-synced.
    /// </summary>
    private int _lastBlockCount = 1;

    /// <summary>
    /// Raised after edits, formatting toggles and selection changes so listeners can re-read
    /// GetSelectionStyleState and Text.
    /// </summary>
    public event EventHandler? FormattingStateChanged;
    /// <summary>
    /// Raised on Ctrl+K. The composer shows nothing itself; a link only appears once ApplyLink is
    /// called.
    /// </summary>
    public event EventHandler? LinkDialogRequested;

    // ─── Caret logical-offset cache ──────────────────────────────────────
    /// <summary>Returns the logical char offset of the caret, using a cached value when the document has not changed.</summary>
    private int GetCachedCaretLogicalOffset()
    {
        var doc = Document;
        var ptr = CaretPosition;
        if (doc is null || ptr is null) { return 0; }
        // A hit needs three things: the same version, the same Document instance, and a cached
        // pointer at the caret's position. On a miss the offset is recomputed with
        // GetLogicalOffsetFromPointer, whose cost grows with the amount of text before the caret.
        if (_cachedCaretDocVersion == _docVersion && ReferenceEquals(_cachedCaretDocument, doc) && _cachedCaretPointer is not null)
        {
            // TextPointer.CompareTo throws when the two pointers belong to different text
            // containers. That exception is swallowed and treated as a cache miss.
            try
            {
                if (_cachedCaretPointer.CompareTo(ptr) == 0)
                {
                    return _cachedCaretIndex;
                }
            }
            catch { }
        }
        var index = GetLogicalOffsetFromPointer(ptr);
        CaretComputeCountForTests++;
        _cachedCaretDocVersion = _docVersion;
        _cachedCaretDocument = doc;
        _cachedCaretPointer = ptr;
        _cachedCaretIndex = index;
        return index;
    }

    public TelegramRichComposer()
    {
        // Chrome is stripped (no border, padding or margin, and a transparent background) so the
        // host layout decides the look. Height grows from 22 to 126 device-independent units,
        // after which the vertical scroll bar appears; horizontal scrolling stays off so lines
        // wrap.
        BorderThickness = new Thickness(0);
        Background = Brushes.Transparent;
        Padding = new Thickness(0);
        Margin = new Thickness(0);
        MinHeight = 22d;
        MaxHeight = 126d;
        AcceptsReturn = true;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);
        TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);
        // Caret and selection brushes are resource references by key, so they follow theme
        // dictionary swaps without code here.
        SetResourceReference(TextBoxBase.CaretBrushProperty, "Evtarel.Accent.Blue");
        SetResourceReference(TextBoxBase.SelectionBrushProperty, "Evtarel.Accent.Blue");
        SelectionOpacity = 0.32;
        // The template is replaced before the document is assigned, so the later ApplyTemplate
        // builds the minimal content host rather than the default RichTextBox chrome.
        Template = MinimalContentHostTemplate;

        IsUndoEnabled = true;

        // Ensure a default empty paragraph is available immediately upon initialization.
        Document = CreateEmptyDocument();
        // The template is applied immediately after the document is set, so PART_ContentHost
        // exists and OnApplyTemplate can zero the PagePadding even before the control is loaded.
        ApplyTemplate();

        // Paste and copy are hooked at the DataObject level, so keyboard, context menu and command
        // paste all get the markdown-aware handling, not just TryPasteRichClipboard.
        DataObject.AddPastingHandler(this, OnDataObjectPasting);
        DataObject.AddCopyingHandler(this, OnDataObjectCopying);
    }

    public bool IsComposerEmpty
    {
        get => (bool)GetValue(IsComposerEmptyProperty);
        private set => SetValue(IsComposerEmptyProperty, value);
    }

    public bool HasNonEmptySelection
    {
        get => (bool)GetValue(HasNonEmptySelectionProperty);
        private set => SetValue(HasNonEmptySelectionProperty, value);
    }

    /// <summary>
    /// Passed to DiscussSendShortcutHelper.EvaluateKey to decide which Enter combinations mean a
    /// new line in this composer.
    /// </summary>
    public DiscussSendShortcutMode SendShortcutMode { get; set; }

    /// <summary>Serialized Telegram Markdown of the current document.</summary>
    public string Text
    {
        // Reading goes through the markdown cache. Assigning replaces the whole document outside
        // the undo stack (see SetMarkdownText).
        get => GetMarkdownText();
        set => SetMarkdownText(value);
    }

    /// <summary>
    /// Served from the plain-text cache, so repeated reads between edits do not walk the document
    /// again.
    /// </summary>
    public string PlainText => ExtractPlainText();

    /// <summary>Markdown for the current selection only (empty when none).</summary>
    public string GetSelectedMarkdownText()
    {
        // A collapsed selection returns an empty string rather than the markdown of the whole
        // document.
        if (Document is null || Selection is null || Selection.IsEmpty)
        {
            return string.Empty;
        }

        return RichTextFlowDocumentHelper.ExtractFormattedMarkdown(Selection.Start, Selection.End);
    }

    /// <summary>
    /// Replaces selection (or inserts at the caret) with parsed Telegram Markdown as one undoable edit.
    /// When <paramref name="replaceSelectionOnly"/> is false the whole document is replaced first.
    /// </summary>
    public void ReplaceRangeWithMarkdownUndoable(string markdown, bool replaceSelectionOnly, bool insertBelow = false)
    {
        // Whitespace-only input is a no-op. Line endings are normalised to \n before trimming, so
        // "a\r\nb\r" becomes "a\nb".
        if (string.IsNullOrWhiteSpace(markdown) || Selection is null)
        {
            return;
        }

        var body = markdown.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Trim();
        if (body.Length == 0)
        {
            return;
        }

        // Undo is forced on and the template is applied, so everything between BeginChange and
        // EndChange is recorded as one undo unit.
        IsUndoEnabled = true;
        ApplyTemplate();
        BeginChange();
        try
        {
            Document ??= CreateEmptyDocument();
            // The insertion anchor is the selection end when replacing a selection, else the
            // document end. If the composer already has text, a blank separator paragraph and a
            // fresh target paragraph are added after the anchor paragraph, so the new content
            // lands two lines below the existing text. On an empty composer the content simply
            // goes where the caret lands.
            if (insertBelow)
            {
                var insertPos = replaceSelectionOnly && !Selection.IsEmpty
                    ? Selection.End
                    : Document.ContentEnd;
                Selection.Select(insertPos, insertPos);
                if (!string.IsNullOrWhiteSpace(ExtractPlainText()))
                {
                    var insertPara = Selection.Start.Paragraph;
                    if (insertPara is null)
                    {
                        // Fall back to the last paragraph (or a new one) as the anchor.
                        insertPara = Document.Blocks.LastBlock as Paragraph;
                        if (insertPara is null)
                        {
                            insertPara = new Paragraph { Margin = new Thickness(0), Padding = new Thickness(0) };
                        }
                    }

                    var sourcePara = insertPara;
                    // A fallback paragraph built above is not yet in the document, and InsertAfter
                    // needs the anchor to be a member of Blocks, so it is added first.
                    if (sourcePara.Parent is null)
                    {
                        Document.Blocks.Add(sourcePara);
                    }

                    // Blank separator line
                    var emptyPara = new Paragraph { Margin = new Thickness(0), Padding = new Thickness(0) };
                    Document.Blocks.InsertAfter(sourcePara, emptyPara);

                    // Fresh target paragraph for the inserted content
                    var targetPara = new Paragraph { Margin = new Thickness(0), Padding = new Thickness(0) };
                    Document.Blocks.InsertAfter(emptyPara, targetPara);

                    Selection.Select(targetPara.ContentStart, targetPara.ContentStart);
                }
            }
            else if (!replaceSelectionOnly || Selection.IsEmpty)
            {
                // Whole-document replacement deletes all text. The surviving first paragraph then
                // loses its quote, code-block, font, background and list-indent styling, so the
                // new content does not inherit the old block look.
                Selection.Select(Document.ContentStart, Document.ContentEnd);
                Selection.Text = string.Empty;
                if (Document.Blocks.FirstBlock is Paragraph firstP)
                {
                    RichTextFlowDocumentHelper.ClearBlockquoteParagraphStyle(firstP);
                    RichTextElementProps.SetIsCodeBlock(firstP, false);
                    RichTextElementProps.SetCodeLanguage(firstP, null);
                    firstP.ClearValue(FontFamilyProperty);
                    firstP.ClearValue(FontSizeProperty);
                    firstP.ClearValue(BackgroundProperty);
                    RichTextFlowDocumentHelper.ApplyParagraphListIndentation(firstP, false);
                    Selection.Select(firstP.ContentStart, firstP.ContentStart);
                }
            }

            // InsertParsedMarkdownAtSelection opens its own BeginChange/EndChange, which nests
            // inside this one. The clearing and the insertion therefore undo as one step.
            InsertParsedMarkdownAtSelection(body);
        }
        finally
        {
            EndChange();
        }

        // Caches are invalidated again after the change block closes. Focus, the empty/selection
        // flags and FormattingStateChanged follow, so the toolbar reflects the inserted content.
        InvalidateDocumentCache();
        Focus();
        UpdateEmptyAndSelectionProperties();
        FormattingStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The caret position counted as characters of extracted plain text before the caret, the same
    /// measure GetLogicalOffsetFromPointer uses. Setting it resolves the count back to a
    /// TextPointer: values of 0 or less go to the first insertion position, and values past the
    /// text go to ContentEnd.
    /// </summary>
    public int CaretIndex
    {
        get => GetCachedCaretLogicalOffset();
        set => MoveCaretToLogicalOffset(value);
    }

    /// <summary>
    /// Keeps the document's page padding at zero once the template is applied.
    /// </summary>
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        // Keeps text flush with the control's edges for any document, including one assigned after
        // construction.
        if (Document != null)
        {
            if (Document.PagePadding != new Thickness(0))
            {
                Document.PagePadding = new Thickness(0);
            }
        }
    }

    /// <summary>
    /// Forces the template to be applied before measuring so the document area is always hosted.
    /// </summary>
    protected override Size MeasureOverride(Size constraint)
    {
        // Measure can run before Loaded. Applying the template here makes sure PART_ContentHost
        // exists when base.MeasureOverride lays out the document.
        if (Template is null || !IsLoaded)
        {
            ApplyTemplate();
        }

        // Ensure PagePadding is clean even if document was lazily initialized mid-layout
        if (Document != null)
        {
            if (Document.PagePadding != new Thickness(0))
            {
                Document.PagePadding = new Thickness(0);
            }
        }

        return base.MeasureOverride(constraint);
    }

    public string GetMarkdownText()
    {
        if (Document is null)
        {
            return string.Empty;
        }

        // Cache hit: document has not changed since the last call — reuse the string.
        if (_cachedMarkdownVersion == _docVersion)
        {
            return _cachedMarkdownText;
        }

        string result;
        // Skip full FlowDocument serialization when the composer holds no characters.
        if (ExtractPlainText().Length == 0)
        {
            // Emptiness is decided from the cached plain text. A composer with no characters
            // therefore serialises to an empty string without running the serializer, even if its
            // paragraphs still carry quote or list styling.
            result = string.Empty;
        }
        else
        {
            result = RichTextFlowDocumentHelper.ExtractFormattedMarkdown(Document.ContentStart, Document.ContentEnd);
            MarkdownExtractCountForTests++;
        }

        // Both outcomes are stored under the current version, so repeated reads between edits cost
        // nothing. MarkdownExtractCountForTests counts only real serialisations.
        _cachedMarkdownText = result;
        _cachedMarkdownVersion = _docVersion;
        return result;
    }

    public string ExtractPlainText()
    {
        if (Document is null)
        {
            return string.Empty;
        }

        // Cache hit: document has not changed since the last call — reuse the string.
        if (_cachedPlainVersion == _docVersion)
        {
            return _cachedPlainText;
        }
        // This extractor also defines logical offsets, so PlainText.Length equals the logical
        // offset of Document.ContentEnd.
        var result = ColorEmojiSelectableText.ExtractPlainText(Document.ContentStart, Document.ContentEnd);
        PlainExtractCountForTests++;
        _cachedPlainText = result;
        _cachedPlainVersion = _docVersion;
        return result;
    }

    /// <summary>
    /// Replace document content with Telegram Markdown (conversation switch / restore draft).
    /// Not undo-tracked so switching chats does not grow the undo stack with unrelated session edits.
    /// </summary>
    public void SetMarkdownText(string? markdown)
    {
        // Null becomes empty and line endings are normalised before parsing. Assigning a new
        // Document object replaces the content without touching the undo stack.
        var body = (markdown ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        // Suppresses the OnTextChanged and OnSelectionChanged sync while the Document object is
        // swapped. The steps after the finally block do that sync by hand, exactly once.
        _suppressInternalDocSync = true;
        try
        {
            if (body.Length == 0)
            {
                Document = CreateEmptyDocument();
            }
            else
            {
                var parsed = TelegramMessageFormatter.Parse(body);
                Document = BuildDocumentFromParsed(parsed);
            }
        }
        finally
        {
            _suppressInternalDocSync = false;
        }

        // These steps are what OnTextChanged would have done: reset the block-count baseline,
        // re-sync indentation, update the flags and notify. A TextChanged event with
        // UndoAction.None is raised last so external subscribers see the new content.
        InvalidateDocumentCache();
        _lastBlockCount = Document?.Blocks.Count ?? 0;
        RefreshListParagraphIndentation();
        if (Document is not null)
        {
            // The caret goes to the end so typing continues after a restored draft.
            CaretPosition = Document.ContentEnd;
        }
        UpdateEmptyAndSelectionProperties();
        FormattingStateChanged?.Invoke(this, EventArgs.Empty);
        RaiseEvent(new TextChangedEventArgs(TextBoxBase.TextChangedEvent, UndoAction.None));
    }

    /// <summary>
    /// Inserts plain text at the caret as one change, replacing any selection; no markdown is
    /// parsed. Outside a quote, multi-line text splits the paragraph so each line becomes its own
    /// paragraph. Inside a quote, or for single-line text, lines are joined with LineBreak elements
    /// in the current paragraph.
    /// </summary>
    public void InsertTextAtCaret(string text)
    {
        if (string.IsNullOrEmpty(text) || Selection is null)
        {
            return;
        }

        // An empty composer with leftover formatting is reset first, so inserted text does not
        // inherit a stale bold, link or quote style.
        ResetEmptyTypingFormattingIfNeeded();

        // This snapshot is compared after EndChange to tell whether OnTextChanged already
        // invalidated the caches.
        var vBefore = _docVersion;
        BeginChange();
        try
        {
            if (!Selection.IsEmpty)
            {
                Selection.Text = string.Empty;
            }

            var ptr = Selection.Start;
            // A selection outside any paragraph (for example in an empty block list) gets a fresh
            // paragraph, so the insertions below have a text container to work in.
            if (ptr.Paragraph is null && Document is not null)
            {
                var newPara = new Paragraph { Margin = new Thickness(0), Padding = new Thickness(0) };
                Document.Blocks.Add(newPara);
                ptr = newPara.ContentStart;
            }

            var lines = text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n');
            // currentLogicalOffset follows the insertion point through every mutation. After each
            // insert the pointer is re-resolved from it, which places the pointer after the text
            // just added whatever the old pointer's gravity was.
            var currentLogicalOffset = GetLogicalOffsetFromPointer(ptr);
            var inQuote = ptr.Paragraph is not null && RichTextElementProps.GetIsQuote(ptr.Paragraph);
            var insertedAfterLink = false;

            // When the caret trails an explicit link run, insert outside it so the link is not extended.
            if (TryGetTrailingExplicitLinkRun(ptr, out var hyperlinkRun))
            {
                // Only a link run that is a direct child of a Paragraph is handled here. A link
                // run nested elsewhere leaves insertedAfterLink false, and the normal path runs.
                var para = hyperlinkRun!.Parent as Paragraph;
                if (para is not null)
                {
                    // Multi-line text outside a quote: a plain run holding the first line is
                    // placed right after the link, and the pointer moves to its end.
                    // insertedAfterLink stays false, so the paragraph-split path below continues
                    // from there.
                    if (!inQuote && lines.Length > 1 && Document is not null)
                    {
                        if (lines[0].Length > 0)
                        {
                            var runAfter = new Run(lines[0]);
                            para.Inlines.InsertAfter(hyperlinkRun, runAfter);
                            currentLogicalOffset += lines[0].Length;
                            ptr = runAfter.ContentEnd;
                            lines[0] = string.Empty;
                        }
                        else
                        {
                            var runAfter = new Run(string.Empty);
                            para.Inlines.InsertAfter(hyperlinkRun, runAfter);
                            ptr = runAfter.ContentEnd;
                        }
                    }
                    else
                    {
                        // Insert the lines as new runs inside the same paragraph
                        // without mutating the hyperlink Run itself.
                        var runInProgress = hyperlinkRun;
                        // Each line after the first adds a LineBreak after the previous run (one
                        // logical character) and then a plain run. Empty lines still get an empty
                        // run so the next break has an anchor. An empty first line inserts
                        // nothing, so the first break sits directly after the link. Example:
                        // "a\n\nb" gives run a, break, empty run, break, run b, and the offset
                        // grows by 4.
                        for (int i = 0; i < lines.Length; i++)
                        {
                            if (i > 0)
                            {
                                var lb = new LineBreak(runInProgress.ElementEnd);
                                currentLogicalOffset++;
                                if (!string.IsNullOrEmpty(lines[i]))
                                {
                                    var newR = new Run(lines[i]);
                                    para.Inlines.InsertAfter(lb, newR);
                                    currentLogicalOffset += lines[i].Length;
                                    runInProgress = newR;
                                    ptr = newR.ContentEnd;
                                }
                                else
                                {
                                    var newEmpty = new Run(string.Empty);
                                    para.Inlines.InsertAfter(lb, newEmpty);
                                    runInProgress = newEmpty;
                                    ptr = newEmpty.ContentEnd;
                                }
                            }
                            else if (lines[0].Length > 0)
                            {
                                var newN = new Run(lines[0]);
                                para.Inlines.InsertAfter(runInProgress, newN);
                                currentLogicalOffset += lines[0].Length;
                                runInProgress = newN;
                                ptr = newN.ContentEnd;
                            }
                        }
                        RefreshListParagraphIndentation();
                        CaretPosition = ptr;
                        insertedAfterLink = true;
                    }
                }
            }

            if (!insertedAfterLink)
            {
                var splitIntoParagraphs = false;

                // Multi-line splitting and mid-paragraph splice:
                // Preserve formatted tail runs in the original paragraph and move them to a new paragraph.
                if (!inQuote && lines.Length > 1)
                {
                    // Tail-split example: caret in "ab|cd" with text "x\ny". "x" goes in at the
                    // caret, the run is split after it and the "cd" inline is lifted out. A new
                    // paragraph gets "y" and then receives "cd", giving "abx" and "ycd" with the
                    // caret after "y" (offset 2+1+1+1 = 5).
                    var pGuard = ptr.Paragraph;
                    if (pGuard is not null && Document is not null)
                    {
                        // 1. Insert the first line text at the caret.
                        if (lines[0].Length > 0)
                        {
                            ptr.InsertTextInRun(lines[0]);
                            currentLogicalOffset += lines[0].Length;
                            ptr = ResolvePointerAtLogicalOffset(currentLogicalOffset);
                        }

                        // 2. Re-resolve the pointer and paragraph after the first insertion
                        var tailEnd = ResolvePointerAtLogicalOffset(currentLogicalOffset);
                        // Splitting makes the insertion point fall on an inline boundary, so the
                        // loop below moves whole inlines. The pointer is resolved again because
                        // the split rewrote the run's text.
                        SplitRunAtPointerIfMidRun(tailEnd);
                        tailEnd = ResolvePointerAtLogicalOffset(currentLogicalOffset);
                        var pLatest = tailEnd.Paragraph;
                        if (pLatest is not null)
                        {
                            pGuard = pLatest;
                        }

                        var inlinesToMove = new List<Inline>();
                        // The inlines are snapshotted with ToList because they are removed while
                        // iterating. Every inline starting at or after the split point belongs to
                        // the tail.
                        foreach (var child in pGuard!.Inlines.ToList())
                        {
                            if (child.ElementStart.CompareTo(tailEnd) >= 0)
                            {
                                pGuard.Inlines.Remove(child);
                                inlinesToMove.Add(child);
                            }
                        }

                        var currentPara = pGuard;
                        for (int i = 1; i < lines.Length; i++)
                        {
                            // Each extra line becomes a zero-margin paragraph inserted after the
                            // previous one, so the lines keep their order.
                            var newP = new Paragraph { Margin = new Thickness(0), Padding = new Thickness(0) };
                            Document.Blocks.InsertAfter(currentPara, newP);
                            if (lines[i].Length > 0)
                            {
                                newP.Inlines.Add(new Run(lines[i]));
                            }
                            currentLogicalOffset += 1 + lines[i].Length; // account for paragraph boundary (1) and text
                            currentPara = newP;
                        }

                        // Move the captured tail inlines into the last paragraph split.
                        foreach (var ch in inlinesToMove)
                        {
                            currentPara.Inlines.Add(ch);
                        }

                        // The caret ends after the last inserted line, in front of the moved tail.
                        ptr = ResolvePointerAtLogicalOffset(currentLogicalOffset);
                        splitIntoParagraphs = true;
                    }
                }

                // Used for single-line text, text inside a quote, or when no paragraph was found.
                // Each line after the first is preceded by a LineBreak created at the pointer,
                // which counts as one logical character.
                if (!splitIntoParagraphs)
                {
                    // Default inline individual run/linebreak insertion
                    for (int i = 0; i < lines.Length; i++)
                    {
                        if (i > 0)
                        {
                            var lb = new LineBreak(ptr);
                            currentLogicalOffset++;
                            ptr = ResolvePointerAtLogicalOffset(currentLogicalOffset);
                        }

                        if (lines[i].Length > 0)
                        {
                            ptr.InsertTextInRun(lines[i]);
                            currentLogicalOffset += lines[i].Length;
                            ptr = ResolvePointerAtLogicalOffset(currentLogicalOffset);
                        }
                    }
                }

                // Inserted lines may start with list markers such as "1. ", so indentation is
                // re-synced over the whole document before the caret is placed.
                RefreshListParagraphIndentation();
                CaretPosition = ptr;
            }
        }
        finally
        {
            EndChange();
        }

        // OnTextChanged normally runs when EndChange closes the block, and it bumps the version.
        // This fallback fires only when it did not, so invalidation and state events are neither
        // skipped nor repeated.
        if (_docVersion == vBefore)
        {
            // Nothing invalidated the caches during the edit: do it here and propagate the change.
            InvalidateDocumentCache();
            UpdateEmptyAndSelectionProperties();
            FormattingStateChanged?.Invoke(this, EventArgs.Empty);
        }
        Focus();
    }

    /// <summary>
    /// Reports the trigger character and the text typed after it for the @, # or / token ending at
    /// the caret, without its position. Returns false on an empty composer or when no token is
    /// active.
    /// </summary>
    public bool TryGetActiveTriggerToken(out char triggerChar, out string query)
    {
        triggerChar = '\0';
        query = string.Empty;
        if (Document is null || CaretPosition is null || IsComposerEmpty)
        {
            return false;
        }

        if (!TryResolveActiveTriggerSpan(out triggerChar, out query, out _, out _))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Replaces the active trigger token, from its trigger character to the caret, with parsed
    /// markdown. An empty replacement just deletes the token. Returns false when no token is
    /// active.
    /// </summary>
    public bool ReplaceActiveTriggerToken(string replacementMarkdown)
    {
        if (Document is null || Selection is null || CaretPosition is null)
        {
            return false;
        }

        if (!TryResolveActiveTriggerSpan(out var triggerChar, out _, out var startLogicalOffset, out var endLogicalOffset))
        {
            return false;
        }

        var tokenStart = ResolvePointerAtLogicalOffset(startLogicalOffset);
        var tokenEnd = ResolvePointerAtLogicalOffset(endLogicalOffset);
        Selection.Select(tokenStart, tokenEnd);

        var md = replacementMarkdown ?? string.Empty;
        // The delete-only path does its own invalidation and notifications, because
        // InsertParsedMarkdownAtSelection is not called here.
        if (md.Length == 0)
        {
            BeginChange();
            try
            {
                if (!Selection.IsEmpty)
                {
                    Selection.Text = string.Empty;
                }
            }
            finally
            {
                EndChange();
            }

            InvalidateDocumentCache();
            UpdateEmptyAndSelectionProperties();
            FormattingStateChanged?.Invoke(this, EventArgs.Empty);
            return true;
        }

        // InsertParsedMarkdownAtSelection deletes the selected token itself before inserting, all
        // within one change.
        InsertParsedMarkdownAtSelection(md);
        return true;
    }

    private bool TryResolveActiveTriggerSpan(
        out char triggerChar,
        out string query,
        out int startLogicalOffset,
        out int endLogicalOffset)
    {
        triggerChar = '\0';
        query = string.Empty;
        startLogicalOffset = 0;
        endLogicalOffset = 0;

        if (Document is null || CaretPosition is null || IsComposerEmpty)
        {
            return false;
        }

        // Only text up to the caret is scanned. At the document end the cached full plain text is
        // reused; elsewhere the prefix is extracted fresh.
        var fullPlain = CaretPosition.CompareTo(Document.ContentEnd) == 0
            ? ExtractPlainText()
            : ColorEmojiSelectableText.ExtractPlainText(Document.ContentStart, CaretPosition);
        if (string.IsNullOrEmpty(fullPlain))
        {
            return false;
        }

        // Walks back from the caret to just after the nearest whitespace. Example: "hi @ann" with
        // the caret at the end stops at index 3, so triggerChar is '@', query is "ann" and the
        // span is [3, 7). A caret right after a space leaves lastSpace equal to the length and
        // returns false.
        var lastSpace = fullPlain.Length;
        while (lastSpace > 0 && !char.IsWhiteSpace(fullPlain[lastSpace - 1]))
        {
            lastSpace--;
        }

        if (lastSpace >= fullPlain.Length)
        {
            return false;
        }

        var startChar = fullPlain[lastSpace];
        // Only @, # and / open a token, and the token must start at the beginning of the text or
        // right after whitespace, so "a@b" does not count.
        if (startChar is not ('@' or '#' or '/'))
        {
            return false;
        }

        triggerChar = startChar;
        query = fullPlain.Substring(lastSpace + 1);
        startLogicalOffset = lastSpace;
        endLogicalOffset = fullPlain.Length;
        return true;
    }

    /// <summary>
    /// The decision uses the aggregated selection state: a mixed selection is made all bold, and
    /// only an all-bold selection is cleared. At a collapsed caret the value goes into the pending
    /// formatting for the next typed text.
    /// </summary>
    public void ToggleBold()
    {
        var state = GetSelectionStyleState();
        ApplySelectionProperty(
            TextElement.FontWeightProperty,
            state.IsBold ? FontWeights.Normal : FontWeights.Bold);
    }

    /// <summary>
    /// Same pattern as ToggleBold but with FontStyle: a partly italic selection becomes all italic
    /// first.
    /// </summary>
    public void ToggleItalic()
    {
        var state = GetSelectionStyleState();
        ApplySelectionProperty(
            TextElement.FontStyleProperty,
            state.IsItalic ? FontStyles.Normal : FontStyles.Italic);
    }

    public void ToggleUnderline() => ApplyDecorationToggle(toggleUnderline: true, toggleStrike: false);

    public void ToggleStrikethrough() => ApplyDecorationToggle(toggleUnderline: false, toggleStrike: true);

    /// <summary>
    /// Inline code toggle. At a collapsed caret only the pending font, size and background are set,
    /// because there is no run yet to flag. With a selection the runs are split to the exact
    /// bounds, and each is flagged IsCode and restyled.
    /// </summary>
    public void ToggleMonospace()
    {
        if (Selection is null)
        {
            return;
        }

        var state = GetSelectionStyleState();
        var enableCode = !state.IsCode;
        if (Selection.IsEmpty)
        {
            BeginChange();
            try
            {
                if (enableCode)
                {
                    Selection.ApplyPropertyValue(TextElement.FontFamilyProperty, RichTextFlowDocumentHelper.MonospaceFont);
                    // The code font size is FontSize × 0.92 but at least 11.5: a FontSize of 14
                    // gives 12.88, and 12 gives 11.04, raised to 11.5.
                    Selection.ApplyPropertyValue(TextElement.FontSizeProperty, Math.Max(11.5, FontSize * 0.92));
                    Selection.ApplyPropertyValue(
                        TextElement.BackgroundProperty,
                        ThemePalette.CreateBrush("Evtarel.Surface.Muted"));
                }
                else
                {
                    Selection.ApplyPropertyValue(TextElement.FontFamilyProperty, FontFamily);
                    Selection.ApplyPropertyValue(TextElement.FontSizeProperty, FontSize);
                    // Turning code off keeps the background when a spoiler is active, because both
                    // features paint the background brush.
                    if (!state.IsSpoiler)
                    {
                        Selection.ApplyPropertyValue(TextElement.BackgroundProperty, null);
                    }
                }
            }
            finally
            {
                EndChange();
            }

            InvalidateDocumentCache();
            Focus();
            FormattingStateChanged?.Invoke(this, EventArgs.Empty);
            return;
        }

        WithSplitSelectedRuns(selectedRuns =>
        {
            foreach (var run in selectedRuns)
            {
                if (enableCode)
                {
                    // IsCode is the flag that GetSelectionStyleState and ReapplyRunThemeBrushes
                    // read; the font family and size provide the look.
                    RichTextElementProps.SetIsCode(run, true);
                    run.FontFamily = RichTextFlowDocumentHelper.MonospaceFont;
                    run.FontSize = Math.Max(11.5, FontSize * 0.92);
                }
                else
                {
                    run.ClearValue(RichTextElementProps.IsCodeProperty);
                    run.ClearValue(TextElement.FontFamilyProperty);
                    run.ClearValue(TextElement.FontSizeProperty);
                    if (!RichTextElementProps.GetIsSpoiler(run))
                    {
                        run.ClearValue(TextElement.BackgroundProperty);
                    }
                }

                // The theme brushes are re-applied, so a run that is still a spoiler gets its
                // spoiler background back after code is removed.
                ReapplyRunThemeBrushes(run);
            }
        });
    }

    /// <summary>
    /// Spoiler toggle with the same collapsed/selected split as ToggleMonospace. Every selected run
    /// is put into spoiler group 1.
    /// </summary>
    public void ToggleSpoiler()
    {
        if (Selection is null)
        {
            return;
        }

        var state = GetSelectionStyleState();
        var enableSpoiler = !state.IsSpoiler;
        if (Selection.IsEmpty)
        {
            BeginChange();
            try
            {
                if (enableSpoiler)
                {
                    Selection.ApplyPropertyValue(
                        TextElement.BackgroundProperty,
                        ThemePalette.CreateBrush("Evtarel.Surface.SelectedSoft"));
                }
                else if (state.IsCode)
                {
                    // Turning the spoiler off at the caret falls back to the code background when
                    // code is active; otherwise the background is cleared.
                    Selection.ApplyPropertyValue(
                        TextElement.BackgroundProperty,
                        ThemePalette.CreateBrush("Evtarel.Surface.Muted"));
                }
                else
                {
                    Selection.ApplyPropertyValue(TextElement.BackgroundProperty, null);
                }
            }
            finally
            {
                EndChange();
            }

            InvalidateDocumentCache();
            Focus();
            FormattingStateChanged?.Invoke(this, EventArgs.Empty);
            return;
        }

        WithSplitSelectedRuns(selectedRuns =>
        {
            foreach (var run in selectedRuns)
            {
                if (enableSpoiler)
                {
                    RichTextElementProps.SetIsSpoiler(run, true);
                    RichTextElementProps.SetSpoilerGroupId(run, 1);
                }
                else
                {
                    run.ClearValue(RichTextElementProps.IsSpoilerProperty);
                    run.ClearValue(RichTextElementProps.SpoilerGroupIdProperty);
                    // A run that is still code keeps its muted code background.
                    if (!RichTextElementProps.GetIsCode(run))
                    {
                        run.ClearValue(TextElement.BackgroundProperty);
                    }
                }

                ReapplyRunThemeBrushes(run);
            }
        });
    }

    public void ToggleBlockquote()
    {
        if (Document is null)
        {
            return;
        }

        var paragraphs = GetSelectedParagraphs();
        if (paragraphs.Count == 0)
        {
            return;
        }

        // The quote toggle is all-or-nothing over the selected paragraphs. If every one is already
        // quoted they are all unquoted; otherwise they all become quoted.
        var allQuoted = paragraphs.All(RichTextElementProps.GetIsQuote);
        BeginChange();
        try
        {
            foreach (var paragraph in paragraphs)
            {
                if (allQuoted)
                {
                    RichTextFlowDocumentHelper.ClearBlockquoteParagraphStyle(paragraph);
                }
                else
                {
                    RichTextFlowDocumentHelper.ApplyBlockquoteParagraphStyle(paragraph);
                }
            }

            // Quote paragraphs are laid out flush, so list indentation is re-synced after the
            // quote flag changes.
            RefreshListParagraphIndentation();
        }
        finally
        {
            EndChange();
        }

        InvalidateDocumentCache();
        Focus();
        FormattingStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Applies a numbered list style to the selected paragraph(s). These paragraphs will be
    /// serialized as Telegram-native numbered list lines (`1. item`).
    /// </summary>
    public void ToggleNumberedList() => ToggleList(isNumbered: true);

    /// <summary>
    /// Applies a bullet list style to the selected paragraph(s). These paragraphs will be
    /// serialized as Telegram-native bullet list lines (`• item`).
    /// </summary>
    public void ToggleBulletList() => ToggleList(isNumbered: false);

    /// <summary>
    /// Continues a numbered or bulleted list on a new-line keystroke. If the caret sits inside
    /// an active list item, opens a new paragraph with the next list prefix. Returns true when
    /// the keystroke is fully handled.
    /// </summary>
    public bool HandleShiftEnterSmartList()
    {
        // Returns false only without a document or caret, or when the caret is in a quote or code
        // block. Every other case is handled here and returns true, so a plain paragraph also gets
        // a structural paragraph split, just with no list prefix.
        if (Document is null || CaretPosition is null)
        {
            return false;
        }

        var activeParagraph = CaretPosition.Paragraph;
        if (activeParagraph is not null)
        {
            // Inside blockquotes or code blocks, let standard Shift+Enter break behavior occur
            if (RichTextElementProps.GetIsQuote(activeParagraph) || RichTextElementProps.GetIsCodeBlock(activeParagraph))
            {
                return false;
            }
        }

        BeginChange();
        try
        {
            // If there is an active selection, delete it first so we split at a clean caret position
            if (Selection is not null && !Selection.IsEmpty)
            {
                // Deleting the selection first makes the split happen at a single clean caret
                // position.
                Selection.Text = string.Empty;
            }

            // If caret is not in a paragraph (e.g. at empty end of flow), materialize one
            if (CaretPosition.Paragraph is null)
            {
                var magicPara = new Paragraph { Margin = new Thickness(0), Padding = new Thickness(0) };
                Document.Blocks.Add(magicPara);
                CaretPosition = magicPara.ContentStart;
            }

            // Record and normalize logical caret index
            var initialLogicalOffset = GetLogicalOffsetFromPointer(CaretPosition);

            // Normalize any pre-existing hard LineBreaks in the source paragraph to structural paragraph boundaries
            var sourcePara = CaretPosition.Paragraph;
            if (sourcePara is not null)
            {
                // Splitting soft line breaks into paragraphs leaves the caret's line as its own
                // paragraph, so the list evaluation sees only that line.
                NormalizeParagraphLineBreaks(sourcePara);
            }

            // Re-resolve the caret on the normalized document
            var pCaret = ResolvePointerAtLogicalOffset(initialLogicalOffset);
            // The offset was taken before normalisation. ResolvePointerAtLogicalOffset counts a
            // LineBreak and a paragraph boundary as one character each, so the same offset still
            // marks the same spot after the breaks became paragraphs.
            var paraFinal = pCaret.Paragraph;
            if (paraFinal is null)
            {
                // Late auto-materialize if normalization collapsed empty paragraph
                paraFinal = Document.Blocks.LastBlock as Paragraph ?? new Paragraph { Margin = new Thickness(0), Padding = new Thickness(0) };
                if (paraFinal.Parent is null)
                {
                    Document.Blocks.Add(paraFinal);
                }
                pCaret = paraFinal.ContentEnd;
            }

            // Only the text from the paragraph start up to the caret is evaluated, so anything
            // after the caret does not affect the list decision.
            var result = DiscussSmartListHelper.EvaluateNewlineOnLine(ColorEmojiSelectableText.ExtractPlainText(paraFinal.ContentStart, pCaret));
            if (result.Kind == SmartListActionKind.ExitList)
            {
                // User pressed Enter on empty list item (e.g. "1. " or "• "). Clear prefix and exit list safely.
                var backupLogicalOffset = GetLogicalOffsetFromPointer(paraFinal.ContentStart);
                // Clearing all inlines removes the empty item's prefix. The caret returns to the
                // offset where the paragraph starts.
                paraFinal.Inlines.Clear();
                RefreshListParagraphIndentation();
                CaretPosition = ResolvePointerAtLogicalOffset(backupLogicalOffset);
            }
            else
            {
                // Open a new paragraph with captured indent and incremented prefix
                var isCaretAtIsolatedEnd = string.IsNullOrEmpty(ColorEmojiSelectableText.ExtractPlainText(pCaret, paraFinal.ContentEnd));
                // The new paragraph goes right after the current one. When nothing follows the
                // caret it stays empty apart from the prefix added below.
                var newParagraph = new Paragraph { Margin = new Thickness(0), Padding = new Thickness(0) };
                Document.Blocks.InsertAfter(paraFinal, newParagraph);

                // When text follows the caret, it is split off and moved, the same technique
                // InsertTextAtCaret uses, so the new list item carries the rest of the line.
                if (!isCaretAtIsolatedEnd)
                {
                    // Split the run at the caret
                    SplitRunAtPointerIfMidRun(pCaret);
                    // The pointer is re-resolved after the split because the split rewrote the
                    // run's text, and moving inlines by position needs a pointer into the current
                    // runs.
                    pCaret = ResolvePointerAtLogicalOffset(initialLogicalOffset);
                    var paraLatest = pCaret.Paragraph;
                    if (paraLatest is not null)
                    {
                        paraFinal = paraLatest;
                    }

                    // Move all successor inline elements to the new paragraph
                    foreach (var child in paraFinal.Inlines.ToList())
                    {
                        if (child.ElementStart.CompareTo(pCaret) >= 0)
                        {
                            paraFinal.Inlines.Remove(child);
                            newParagraph.Inlines.Add(child);
                        }
                    }
                }

                // Generate injected list prefix text
                var injectText = result.Kind switch
                {
                    SmartListActionKind.ContinueNumbered => $"{result.Indent}{result.NextNumber}. ",
                    SmartListActionKind.ContinueBullet => $"{result.Indent}{result.BulletSymbol} ",
                    _ => string.Empty,
                };

                // The prefix is built from the helper's result; for example, an indent of two
                // spaces with NextNumber 3 gives "  3. ". It is placed before any moved tail, so
                // the new item reads prefix then text.
                if (injectText.Length > 0)
                {
                    var prefixRun = new Run(injectText);
                    if (newParagraph.Inlines.FirstInline is not null)
                    {
                        newParagraph.Inlines.InsertBefore(newParagraph.Inlines.FirstInline, prefixRun);
                    }
                    else
                    {
                        newParagraph.Inlines.Add(prefixRun);
                    }
                }

                // Recalculate renumbering shifts
                if (result.Kind == SmartListActionKind.ContinueNumbered && isCaretAtIsolatedEnd)
                {
                    // Renumbering runs only when the new item was opened at the end of a line. A
                    // mid-line split carries existing text into the new item and leaves later
                    // numbers alone.
                    RenumberFollowingContiguousParagraphs(newParagraph, result.Indent, result.NextNumber);
                }

                RefreshListParagraphIndentation();
                // The new caret is the old offset, plus 1 for the new paragraph boundary, plus the
                // prefix length. Example: caret at 8 and prefix "2. " gives 8+1+3 = 12, right
                // after the new prefix.
                CaretPosition = ResolvePointerAtLogicalOffset(initialLogicalOffset + 1 + injectText.Length);
            }
        }
        finally
        {
            EndChange();
        }

        InvalidateDocumentCache();
        Focus();
        UpdateEmptyAndSelectionProperties();
        FormattingStateChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// Aligns <see cref="Paragraph.Padding"/>.Left and <see cref="RichTextElementProps.IsListItem"/> with
    /// the actual content prefix (e.g. <c>• </c>, <c>2. </c>) after typing, paste, or undo.
    /// Hanging indent for list items; plain paragraphs and quotes are flush.
    /// </summary>
    public void RefreshListParagraphIndentation() => RefreshListParagraphIndentation(null);

    /// <summary>
    /// Typing fast-path: when <paramref name="singleParagraphOnly"/> belongs to the document, only that
    /// paragraph is synced instead of the whole document.
    /// </summary>
    public void RefreshListParagraphIndentation(Paragraph? singleParagraphOnly)
    {
        // Returns at once when a sync is already running or there is no document.
        if (_isSyncingListIndent || Document is null)
        {
            return;
        }

        _isSyncingListIndent = true;
        try
        {
            // The fast path is taken only when the paragraph is a direct child of Document. A
            // paragraph held in another block, or one already removed, falls back to a full pass.
            if (singleParagraphOnly is not null && ReferenceEquals(singleParagraphOnly.Parent, Document))
            {
                SyncParagraphListIndentation(singleParagraphOnly);
                return;
            }

            foreach (var block in Document.Blocks)
            {
                if (block is Paragraph p)
                {
                    SyncParagraphListIndentation(p);
                }
            }
        }
        finally
        {
            _isSyncingListIndent = false;
        }
    }

    /// <summary>
    /// Code blocks are never indented. The first line's first 32 characters decide whether the
    /// paragraph is a list item. Indentation is re-applied when the IsListItem flag disagrees with
    /// that, or when a list item's left padding is below 12 units.
    /// </summary>
    private static void SyncParagraphListIndentation(Paragraph p)
    {
        if (RichTextElementProps.GetIsCodeBlock(p))
        {
            return;
        }

        var probe = GetParagraphListPrefixProbe(p, maxChars: 32);
        var detectsList = DiscussSmartListHelper.IsListLine(probe);
        // Keep `IsListItem` in sync even when already set.
        if (RichTextElementProps.GetIsListItem(p) != detectsList || (detectsList && p.Padding.Left < 12d))
        {
            RichTextFlowDocumentHelper.ApplyParagraphListIndentation(p, detectsList);
        }
    }

    private static string GetParagraphListPrefixProbe(Paragraph paragraph, int maxChars)
    {
        var sb = new StringBuilder(maxChars);
        AppendInlineProbeText(paragraph.Inlines, sb, maxChars);
        return sb.ToString();
    }

    /// <summary>
    /// Appends run text depth-first until the first newline, the first LineBreak, or maxChars
    /// characters, and returns true to tell callers to stop. Example with maxChars 32 and inlines
    /// Run("• it"), Bold(Run("em")), LineBreak, Run("x"): the probe is "• item".
    /// </summary>
    private static bool AppendInlineProbeText(InlineCollection inlines, StringBuilder sb, int maxChars)
    {
        foreach (var inline in inlines)
        {
            if (inline is Run run)
            {
                var text = run.Text;
                if (string.IsNullOrEmpty(text))
                {
                    continue;
                }

                var nl = text.IndexOf('\n');
                // take stops at the newline when there is one and never exceeds the remaining
                // capacity, so the builder cannot grow past maxChars.
                var take = nl >= 0 ? Math.Min(nl, maxChars - sb.Length) : Math.Min(text.Length, maxChars - sb.Length);
                if (take > 0)
                {
                    sb.Append(text, 0, take);
                }

                if (nl >= 0 || sb.Length >= maxChars)
                {
                    return true;
                }

                continue;
            }

            if (inline is Span span)
            {
                if (AppendInlineProbeText(span.Inlines, sb, maxChars))
                {
                    return true;
                }

                continue;
            }

            if (inline is LineBreak)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A second block counts as content even when blank, so a composer holding two empty paragraphs
    /// is not empty. A lone block that is not a paragraph also counts.
    /// </summary>
    private bool HasAnyTextContent()
    {
        if (Document is null)
        {
            return false;
        }

        var blockCount = 0;
        foreach (var block in Document.Blocks)
        {
            blockCount++;
            if (blockCount > 1)
            {
                return true;
            }

            if (block is Paragraph p && HasAnyContentInInlines(p.Inlines))
            {
                return true;
            }

            if (block is not Paragraph)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Empty runs are ignored and nested spans are searched. A LineBreak or an InlineUIContainer
    /// counts as content even without characters.
    /// </summary>
    private static bool HasAnyContentInInlines(InlineCollection inlines)
    {
        foreach (var inline in inlines)
        {
            if (inline is Run run)
            {
                if (run.Text.Length > 0)
                {
                    return true;
                }

                continue;
            }

            if (inline is Span span)
            {
                if (HasAnyContentInInlines(span.Inlines))
                {
                    return true;
                }

                continue;
            }

            if (inline is InlineUIContainer or LineBreak)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Numbers or bullets the selected paragraphs by editing their leading text rather than by
    /// using a WPF List block. Markers are literal text such as "1. " or "• ", and indentation
    /// follows from SyncParagraphListIndentation.
    /// </summary>
    private void ToggleList(bool isNumbered)
    {
        if (Document is null || Selection is null)
        {
            return;
        }

        BeginChange();
        try
        {
            // 1. Snapshot logical selection bounds before normalization mutations
            var initStart = GetLogicalOffsetFromPointer(Selection.Start);
            var initEnd = GetLogicalOffsetFromPointer(Selection.End);
            // Whether the selection was collapsed decides, at the end, between placing a caret and
            // restoring a range.
            var hadEmptySelection = Selection.IsEmpty;

            // 2. Normalize any in-paragraph LineBreaks in the targeted paragraphs to native boundaries
            foreach (var p in GetSelectedParagraphs())
            {
                // After normalisation a selected paragraph with two soft lines becomes two
                // paragraphs, so each line gets its own marker.
                NormalizeParagraphLineBreaks(p);
            }

            // 3. Re-materialize selection bounds on the normalized structural DOM
            Selection.Select(ResolvePointerAtLogicalOffset(initStart), ResolvePointerAtLogicalOffset(initEnd));
            // Paragraph membership is recomputed on the normalised structure, so paragraphs
            // created from line breaks are included.
            var paragraphs = GetSelectedParagraphs();
            if (paragraphs.Count == 0)
            {
                // Returning here still runs the finally block, so the change block is always
                // closed.
                return;
            }

            // 4. Determine if entire selection is already formatted as the requested list type
            var allRequestedListItems = true;
            foreach (var p in paragraphs)
            {
                // Toggling off requires every selected paragraph to carry the requested marker
                // type. A mix, or bullets when numbers were asked for, re-prefixes all of them
                // instead.
                var firstLine = GetParagraphFirstLine(p);
                var matches = isNumbered
                    ? DiscussSmartListHelper.IsNumberedListLine(firstLine)
                    : DiscussSmartListHelper.IsBulletListLine(firstLine);
                if (!matches)
                {
                    allRequestedListItems = false;
                    break;
                }
            }

            // 5. Resolve starting number (continue numbering from preceding paragraph if applicable)
            var startNumber = 1;
            // Numbering continues from the paragraph just before the selection. If
            // DetectPrecedingNumber reports 4 there, the selected paragraphs become 5., 6. and so
            // on, with the start clamped to 1..9999.
            if (!allRequestedListItems && isNumbered)
            {
                var precedingParagraph = paragraphs[0].PreviousBlock as Paragraph;
                var numToDetect = precedingParagraph is not null ? DiscussSmartListHelper.DetectPrecedingNumber(GetParagraphFirstLine(precedingParagraph)) : null;
                if (numToDetect.HasValue)
                {
                    startNumber = Math.Clamp(numToDetect.Value + 1, 1, 9999);
                }
            }

            // 6. Adjust list prefixes paragraph by paragraph
            var firstStart = GetLogicalOffsetFromPointer(paragraphs[0].ContentStart);
            var lastEnd = firstStart;
            for (int i = 0; i < paragraphs.Count; i++)
            {
                var p = paragraphs[i];
                var plain = ColorEmojiSelectableText.ExtractPlainText(p.ContentStart, p.ContentEnd);
                // Each paragraph's start offset is recomputed here because earlier inserted or
                // removed prefixes shift everything after them.
                var pStart = GetLogicalOffsetFromPointer(p.ContentStart);

                if (DiscussSmartListHelper.TryParseListPrefix(
                        plain,
                        out var indent,
                        out var consumedLen,
                        out _,
                        out _,
                        out _))
                {
                    // Paragraph already contains list prefix.
                    var prefixEndOffset = pStart + indent.Length;
                    // The existing marker, consumedLen characters right after the indent, is
                    // deleted. Unless toggling off, a new marker goes in at the same spot, so
                    // converting bullets to numbers keeps the indent and swaps only the marker.
                    var removeEndOffset = prefixEndOffset + consumedLen;

                    var removalRange = new TextRange(
                        ResolvePointerAtLogicalOffset(prefixEndOffset),
                        ResolvePointerAtLogicalOffset(removeEndOffset));
                    removalRange.Text = string.Empty;

                    if (!allRequestedListItems)
                    {
                        var prefix = isNumbered ? $"{startNumber + i}. " : "• ";
                        InsertRunAtPointer(ResolvePointerAtLogicalOffset(prefixEndOffset), new Run(prefix));
                    }
                }
                else if (!allRequestedListItems)
                {
                    // Paragraph does not contain list prefix — inject one after leading space padding.
                    var leadingSpaces = 0;
                    // Leading spaces and tabs are skipped so the marker goes after the
                    // indentation; for "\tabc" it is inserted at index 1.
                    while (leadingSpaces < plain.Length && (plain[leadingSpaces] == ' ' || plain[leadingSpaces] == '\t'))
                    {
                        leadingSpaces++;
                    }

                    var insertOffset = pStart + leadingSpaces;
                    var prefix = isNumbered ? $"{startNumber + i}. " : "• ";
                    InsertRunAtPointer(ResolvePointerAtLogicalOffset(insertOffset), new Run(prefix));
                }

                // Track trailing boundary for folding the selection or caret range
                lastEnd = GetLogicalOffsetFromPointer(p.ContentEnd);
            }

            RefreshListParagraphIndentation();

            // Preserve selection state (caret vs. range)
            if (hadEmptySelection && paragraphs.Count <= 1)
            {
                // A caret in a single paragraph ends at that paragraph's end, after its text.
                // Otherwise the selection spans from the first paragraph's start to the last
                // paragraph's end.
                CaretPosition = ResolvePointerAtLogicalOffset(lastEnd);
            }
            else
            {
                Selection.Select(ResolvePointerAtLogicalOffset(firstStart), ResolvePointerAtLogicalOffset(lastEnd));
            }
        }
        finally
        {
            EndChange();
        }

        InvalidateDocumentCache();
        Focus();
        UpdateEmptyAndSelectionProperties();
        FormattingStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Walks forward from the inserted item and bumps each following numbered item by one while it
    /// has the same indent and exactly the number expected next. Example: with expectedFirstOldNum
    /// 2 and following items "2. b", "3. c", "5. d", they become "3. b" and "4. c", and the walk
    /// stops at 5. Quotes, code blocks, non-numbered lines and numbers of 9999 or more also stop
    /// it.
    /// </summary>
    private void RenumberFollowingContiguousParagraphs(Paragraph insertedPara, string indent, int expectedFirstOldNum)
    {
        var expectedOldNum = expectedFirstOldNum;
        var nextBlock = insertedPara.NextBlock;

        while (nextBlock is Paragraph nextPara)
        {
            // Stop cascade at containers or exempt blocks
            if (RichTextElementProps.GetIsCodeBlock(nextPara) || RichTextElementProps.GetIsQuote(nextPara))
            {
                break;
            }

            var plain = ColorEmojiSelectableText.ExtractPlainText(nextPara.ContentStart, nextPara.ContentEnd);
            if (!DiscussSmartListHelper.TryParseListPrefix(
                    plain,
                    out var pIndent,
                    out _,
                    out var isNumbered,
                    out var oldNum,
                    out _) || !isNumbered || (!string.Equals(pIndent, indent, StringComparison.Ordinal)) || oldNum != expectedOldNum || oldNum >= 9999)
            {
                // Cascade halts immediately at list gaps, indent shifts, or explicit restart boundaries
                break;
            }

            // Widening-safe substitution: calculate pre-edit offsets for old and target digit regions
            var startOffset = GetLogicalOffsetFromPointer(nextPara.ContentStart) + pIndent.Length;
            // Only the old digit characters are replaced, so 9 becomes 10 in place even though the
            // text grows. Each following paragraph recomputes its offset from its own
            // ContentStart, so the extra character does not misplace later edits.
            var oldDigitsLen = oldNum.ToString(CultureInfo.InvariantCulture).Length;
            var endOffset = startOffset + oldDigitsLen;

            var digitRange = new TextRange(
                ResolvePointerAtLogicalOffset(startOffset),
                ResolvePointerAtLogicalOffset(endOffset));

            var incrementedNum = oldNum + 1;
            digitRange.Text = incrementedNum.ToString(CultureInfo.InvariantCulture);

            // Advance expectations
            expectedOldNum++;

            // Move to next sibling block
            nextBlock = nextPara.NextBlock;
        }
    }

    /// <summary>
    /// Turns each LineBreak in a plain paragraph into a paragraph boundary, moving the following
    /// inlines into new zero-margin paragraphs. For example, inlines a, break, b, break, c become
    /// three paragraphs. New paragraphs get only zero margin and padding. Quotes and code blocks
    /// keep their breaks, because their lines belong to one block.
    /// </summary>
    private void NormalizeParagraphLineBreaks(Paragraph paragraph)
    {
        if (Document is null || RichTextElementProps.GetIsQuote(paragraph) || RichTextElementProps.GetIsCodeBlock(paragraph))
        {
            return;
        }

        var children = paragraph.Inlines.ToList();
        if (!children.OfType<LineBreak>().Any())
        {
            return;
        }

        // The inlines are cleared and re-added from the snapshot; LineBreak elements are not
        // re-added, because each one is replaced by a paragraph boundary.
        paragraph.Inlines.Clear();
        var current = paragraph;
        foreach (var child in children)
        {
            if (child is LineBreak)
            {
                var newPara = new Paragraph { Margin = new Thickness(0), Padding = new Thickness(0) };
                Document.Blocks.InsertAfter(current, newPara);
                current = newPara;
            }
            else
            {
                current.Inlines.Add(child);
            }
        }
    }

    /// <summary>
    /// Only the text before the first '\n' is returned, so list detection looks at the first visual
    /// line only.
    /// </summary>
    private static string GetParagraphFirstLine(Paragraph paragraph)
    {
        var plain = ColorEmojiSelectableText.ExtractPlainText(paragraph.ContentStart, paragraph.ContentEnd);
        var nl = plain.IndexOf('\n');
        return nl >= 0 ? plain.Substring(0, nl) : plain;
    }

    /// <summary>
    /// Inserts a new link run at the caret, after deleting any selection. Returns false when
    /// TryValidateSafeExternalUrl rejects the URL or there is no selection object. The label
    /// defaults to the URL the validator hands back. The run takes bold, italic, strikethrough,
    /// code and spoiler from the style state read before the deletion, with underline passed as
    /// false.
    /// </summary>
    public bool ApplyLink(string displayText, string rawUrl)
    {
        if (!TelegramMessageFormatter.TryValidateSafeExternalUrl(rawUrl, out var url, true))
        {
            return false;
        }

        if (Selection is null)
        {
            return false;
        }

        var label = string.IsNullOrWhiteSpace(displayText) ? url : displayText.Trim();

        var state = GetSelectionStyleState();

        BeginChange();
        try
        {
            if (!Selection.IsEmpty)
            {
                Selection.Text = string.Empty;
            }

            // Use the logical offset as the stable anchor: split the run first,
            // then resolve a fresh pointer from the logical offset.
            Document ??= CreateEmptyDocument();
            // The offset is taken after the deletion, so it marks where the selection used to
            // start.
            var insertLogicalOffset = GetLogicalOffsetFromPointer(Selection.Start);
            var pointerBeforeSplit = ResolvePointerAtLogicalOffset(insertLogicalOffset);
            if (pointerBeforeSplit is not null)
            {
                SplitRunAtPointerIfMidRun(pointerBeforeSplit);
            }

            // Re-resolve pointer after potential link split
            var insertPos = ResolvePointerAtLogicalOffset(insertLogicalOffset) ?? Selection.Start;
            if (insertPos.Paragraph is null && Document is not null)
            {
                // Auto-materialize paragraph on empty document body
                var newPara = new Paragraph { Margin = new Thickness(0), Padding = new Thickness(0) };
                Document.Blocks.Add(newPara);
                insertPos = newPara.ContentStart;
            }

            // The spoiler group id is 1 when the spoiler flag is on and 0 otherwise, matching what
            // ToggleSpoiler assigns.
            var styledRun = new TelegramStyledRun(
                label,
                state.IsBold,
                state.IsItalic,
                false,
                state.IsStrikethrough,
                state.IsCode,
                state.IsSpoiler,
                state.IsSpoiler ? 1 : 0,
                url);

            var linkRun = RichTextFlowDocumentHelper.CreateStyledRun(
                label,
                styledRun,
                FontSize,
                spoilerRevealed: true,
                forComposer: true);

            InsertRunAtPointer(insertPos!, linkRun);
            CaretPosition = linkRun.ElementEnd;
            // The whole document passes through AttachDynamicThemeReferences, so every top-level
            // run and quote has its theme brushes re-applied after the insertion.
            AttachDynamicThemeReferences(Document!);
            RefreshListParagraphIndentation();
        }
        finally
        {
            EndChange();
        }

        InvalidateDocumentCache();
        Focus();
        UpdateEmptyAndSelectionProperties();
        FormattingStateChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// At a collapsed caret, resets the pending formatting to the control's defaults and drops the
    /// link, code and spoiler flags. With a selection, runs are split to the selection bounds and
    /// every local style value is cleared. Both paths unquote the selected paragraphs; list markers
    /// stay, because they are text.
    /// </summary>
    public void ClearFormatting()
    {
        if (Selection is null)
        {
            return;
        }

        if (Selection.IsEmpty)
        {
            // Collapsed selection clears pending formatting state.
            BeginChange();
            try
            {
                Selection.ApplyPropertyValue(TextElement.FontWeightProperty, FontWeights.Normal);
                Selection.ApplyPropertyValue(TextElement.FontStyleProperty, FontStyles.Normal);
                Selection.ApplyPropertyValue(Inline.TextDecorationsProperty, new TextDecorationCollection());
                Selection.ApplyPropertyValue(TextElement.FontFamilyProperty, FontFamily);
                Selection.ApplyPropertyValue(TextElement.FontSizeProperty, FontSize);
                Selection.ApplyPropertyValue(
                    TextElement.ForegroundProperty,
                    Foreground ?? ThemePalette.CreateBrush("Evtarel.Text.Primary"));
                Selection.ApplyPropertyValue(TextElement.BackgroundProperty, null);
                // These attached values are cleared on the entire run that holds the caret, not
                // just on text typed next.
                if (Selection.Start.Parent is Run collapsedRun)
                {
                    // Clear explicit link URL on this pending run so the next-typed run is not a hyperlink
                    collapsedRun.ClearValue(RichTextElementProps.LinkUrlProperty);
                    // Also drop inline code + spoiler flags so the next-typed run does not inherit them.
                    collapsedRun.ClearValue(RichTextElementProps.IsCodeProperty);
                    collapsedRun.ClearValue(RichTextElementProps.IsSpoilerProperty);
                    collapsedRun.ClearValue(RichTextElementProps.SpoilerGroupIdProperty);
                }

                // Clear block-level blockquote on selection paragraphs
                foreach (var p in GetSelectedParagraphs())
                {
                    RichTextFlowDocumentHelper.ClearBlockquoteParagraphStyle(p);
                }

                RefreshListParagraphIndentation();
            }
            finally
            {
                EndChange();
            }

            InvalidateDocumentCache();
            Focus();
            FormattingStateChanged?.Invoke(this, EventArgs.Empty);
            return;
        }

        WithSplitSelectedRuns(selectedRuns =>
        {
            foreach (var run in selectedRuns)
            {
                run.ClearValue(TextElement.FontWeightProperty);
                run.ClearValue(TextElement.FontStyleProperty);
                run.ClearValue(Inline.TextDecorationsProperty);
                run.ClearValue(TextElement.FontFamilyProperty);
                run.ClearValue(TextElement.FontSizeProperty);
                run.ClearValue(TextElement.ForegroundProperty);
                run.ClearValue(TextElement.BackgroundProperty);
                // Remove inline code + spoiler + link tokens so the run reverts to plain text.
                run.ClearValue(RichTextElementProps.IsCodeProperty);
                run.ClearValue(RichTextElementProps.IsSpoilerProperty);
                run.ClearValue(RichTextElementProps.SpoilerGroupIdProperty);
                run.ClearValue(RichTextElementProps.LinkUrlProperty);
            }

            // Clear block-level blockquote on selection paragraphs
            foreach (var p in GetSelectedParagraphs())
            {
                RichTextFlowDocumentHelper.ClearBlockquoteParagraphStyle(p);
            }

            RefreshListParagraphIndentation();
        });
    }

    /// <summary>
    /// Builds the toolbar state. Quote, numbered and bullet are true only when every selected
    /// paragraph qualifies. At a collapsed caret the values come from the pending formatting
    /// reported for the caret plus the run it sits in. With a selection, an inline flag is true
    /// only when every non-empty run in range has it, and the link URL survives only if all runs
    /// share the same one.
    /// </summary>
    public ComposerSelectionStyleState GetSelectionStyleState()
    {
        if (Selection is null)
        {
            return new ComposerSelectionStyleState(false, string.Empty, false, false, false, false, false, false, false, null, false, false);
        }

        var hasSelection = !Selection.IsEmpty;
        var selectionText = hasSelection
            ? ColorEmojiSelectableText.ExtractPlainText(Selection.Start, Selection.End)
            : string.Empty;

        var paragraphs = GetSelectedParagraphs();
        var isQuote = paragraphs.Count > 0 && paragraphs.All(RichTextElementProps.GetIsQuote);
        var isNumberedList = paragraphs.Count > 0 && paragraphs.All(p => DiscussSmartListHelper.IsNumberedListLine(GetParagraphFirstLine(p)));
        var isBulletList = paragraphs.Count > 0 && paragraphs.All(p => DiscussSmartListHelper.IsBulletListLine(GetParagraphFirstLine(p)));

        if (!hasSelection)
        {
            var weightVal = Selection.GetPropertyValue(TextElement.FontWeightProperty);
            // Weights of SemiBold (600) and heavier count as bold, so both Bold and SemiBold text
            // light the bold button.
            var isBold = weightVal is FontWeight fw && fw >= FontWeights.SemiBold;
            var styleVal = Selection.GetPropertyValue(TextElement.FontStyleProperty);
            var isItalic = styleVal is FontStyle fs && fs == FontStyles.Italic;
            var decVal = Selection.GetPropertyValue(Inline.TextDecorationsProperty) as TextDecorationCollection;
            var activeRun = Selection.Start.Parent as Run;
            var activeLinkUrl = activeRun is not null ? RichTextElementProps.GetLinkUrl(activeRun) : null;
            // Underline is hidden for link runs because links carry an underline of their own.
            // This keeps the underline button from looking active on a plain link.
            var isUnderline = RichTextFlowDocumentHelper.HasTextDecoration(decVal, TextDecorationLocation.Underline) && string.IsNullOrEmpty(activeLinkUrl);
            var isStrike = RichTextFlowDocumentHelper.HasTextDecoration(decVal, TextDecorationLocation.Strikethrough);
            // Code is detected from the run's flag or from a pending font family whose name
            // contains Consolas. The font check covers monospace formatting set at a caret before
            // any run has been typed.
            var isCode = activeRun is not null && RichTextElementProps.GetIsCode(activeRun)
                || Selection.GetPropertyValue(TextElement.FontFamilyProperty) is FontFamily ff
                && ff.Source.Contains("Consolas", StringComparison.OrdinalIgnoreCase);
            var isSpoiler = activeRun is not null && RichTextElementProps.GetIsSpoiler(activeRun);
            return new ComposerSelectionStyleState(
                false,
                string.Empty,
                isBold,
                isItalic,
                isUnderline,
                isStrike,
                isCode,
                isSpoiler,
                isQuote,
                activeLinkUrl,
                isNumberedList,
                isBulletList);
        }

        // Runs only partly inside the selection are counted whole, so their formatting affects the
        // aggregate.
        var runs = EnumerateSelectedNonEmptyRuns(Selection.Start, Selection.End);
        if (runs.Count == 0)
        {
            // A selection containing no text runs, for example only line breaks, reports every
            // inline flag as false.
            return new ComposerSelectionStyleState(true, selectionText, false, false, false, false, false, false, isQuote, null, isNumberedList, isBulletList);
        }

        var allBold = true;
        var allItalic = true;
        var allUnderline = true;
        var allStrike = true;
        var allCode = true;
        var allSpoiler = true;

        var commonUrl = RichTextElementProps.GetLinkUrl(runs[0]);
        foreach (var run in runs)
        {
            if (run.FontWeight < FontWeights.SemiBold)
                allBold = false;
            if (run.FontStyle != FontStyles.Italic)
                allItalic = false;

            var runUrl = RichTextElementProps.GetLinkUrl(run);
            if (!string.Equals(commonUrl, runUrl, StringComparison.Ordinal))
                commonUrl = null;

            var isLink = !string.IsNullOrEmpty(runUrl);
            var isUnderlineActual = RichTextFlowDocumentHelper.HasTextDecoration(run.TextDecorations, TextDecorationLocation.Underline) && !isLink;
            var isStrikeActual = RichTextFlowDocumentHelper.HasTextDecoration(run.TextDecorations, TextDecorationLocation.Strikethrough);
            if (!isUnderlineActual)
                allUnderline = false;
            if (!isStrikeActual)
                allStrike = false;
            if (!RichTextElementProps.GetIsCode(run))
                allCode = false;
            if (!RichTextElementProps.GetIsSpoiler(run))
                allSpoiler = false;
        }

        return new ComposerSelectionStyleState(
            true,
            selectionText,
            allBold,
            allItalic,
            allUnderline,
            allStrike,
            allCode,
            allSpoiler,
            isQuote,
            commonUrl,
            isNumberedList,
            isBulletList);
    }

    /// <summary>
    /// Viewport rect for the current text selection, for attaching a floating formatting toolbar.
    /// Returns <see cref="Rect.Empty"/> when nothing is selected or the range is off-screen.
    /// </summary>
    public Rect GetSelectionAnchorRect()
    {
        if (Selection is null || Selection.IsEmpty)
        {
            return Rect.Empty;
        }

        try
        {
            var start = Selection.Start.GetCharacterRect(LogicalDirection.Forward);
            var end = Selection.End.GetCharacterRect(LogicalDirection.Backward);
            if (start.IsEmpty && end.IsEmpty)
            {
                return Rect.Empty;
            }

            // Each edge is clamped into the control's bounds, with right and bottom kept no
            // smaller than left and top, so a selection partly scrolled out of view still gives a
            // valid rect. With a width of 300, a rect spanning x = -20..350 becomes 0..300.
            var rect = start.IsEmpty ? end : (end.IsEmpty ? start : Rect.Union(start, end));
            var left = Math.Clamp(rect.Left, 0, Math.Max(0, ActualWidth));
            var top = Math.Clamp(rect.Top, 0, Math.Max(0, ActualHeight));
            var right = Math.Clamp(rect.Right, left, Math.Max(left, ActualWidth));
            var bottom = Math.Clamp(rect.Bottom, top, Math.Max(top, ActualHeight));
            return new Rect(new Point(left, top), new Point(right, bottom));
        }
        catch
        {
            // Any exception from the character-rect queries is treated as "no anchor".
            return Rect.Empty;
        }
    }

    /// <summary>
    /// Order of preference: plain text only when requested; otherwise the application's own
    /// markdown clipboard format, then HTML converted to markdown when the conversion carries
    /// formatting, then plain text. Returns true once something was inserted, and false when the
    /// clipboard has none of these or throws.
    /// </summary>
    public bool TryPasteRichClipboard(bool plainTextOnly)
    {
        try
        {
            if (plainTextOnly)
            {
                if (Clipboard.ContainsText())
                {
                    InsertTextAtCaret(Clipboard.GetText());
                    return true;
                }

                return false;
            }

            if (Clipboard.ContainsData("EVTAREL.Discuss.MarkdownText")
                && Clipboard.GetData("EVTAREL.Discuss.MarkdownText") is string evtarelMd
                && !string.IsNullOrEmpty(evtarelMd))
            {
                InsertParsedMarkdownAtSelection(evtarelMd);
                return true;
            }

            if (Clipboard.ContainsData(DataFormats.Html)
                && Clipboard.GetData(DataFormats.Html) is string html
                && !string.IsNullOrWhiteSpace(html))
            {
                var convertedMd = TelegramMessageFormatter.FromWindowsClipboardHtml(html);
                // HTML that converts to unformatted markdown falls through to the plain-text
                // branch, so unstyled web text is inserted as text.
                if (TelegramMessageFormatter.Parse(convertedMd).HasFormatting && !string.IsNullOrEmpty(convertedMd))
                {
                    InsertParsedMarkdownAtSelection(convertedMd);
                    return true;
                }
            }

            if (Clipboard.ContainsText())
            {
                InsertTextAtCaret(Clipboard.GetText());
                return true;
            }
        }
        catch
        {
            // Clipboard may be unavailable.
        }

        return false;
    }

    /// <summary>Re-applies explicit theme bindings after theme brush updates.</summary>
    public void RefreshThemeBrushes()
    {
        if (Document is null)
        {
            return;
        }

        // Only top-level paragraphs and the runs directly inside them are visited. Runs nested
        // inside Span elements keep whatever brushes they already have.
        foreach (var block in Document.Blocks)
        {
            if (block is Paragraph p)
            {
                if (RichTextElementProps.GetIsQuote(p))
                {
                    RichTextFlowDocumentHelper.ApplyBlockquoteParagraphStyle(p);
                }

                foreach (var il in p.Inlines)
                {
                    if (il is Run r)
                    {
                        ReapplyRunThemeBrushes(r);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Link runs get the accent foreground. A run flagged as code, or whose font family name
    /// contains Consolas, is flagged as code and given the muted background. That background takes
    /// precedence over the spoiler background when both apply.
    /// </summary>
    private static void ReapplyRunThemeBrushes(Run r)
    {
        if (!string.IsNullOrEmpty(RichTextElementProps.GetLinkUrl(r)))
        {
            RichTextFlowDocumentHelper.ApplyThemeBrush(r, TextElement.ForegroundProperty, "Evtarel.Accent.Blue");
        }

        if (RichTextElementProps.GetIsCode(r) || r.FontFamily?.Source.Contains("Consolas", StringComparison.OrdinalIgnoreCase) == true)
        {
            RichTextElementProps.SetIsCode(r, true);
            RichTextFlowDocumentHelper.ApplyThemeBrush(r, TextElement.BackgroundProperty, "Evtarel.Surface.Muted");
        }
        else if (RichTextElementProps.GetIsSpoiler(r))
        {
            RichTextFlowDocumentHelper.ApplyThemeBrush(r, TextElement.BackgroundProperty, "Evtarel.Surface.SelectedSoft");
        }
    }

    /// <summary>
    /// Acts only when the extracted text is empty but HasStickyEmptyFormatting finds leftovers,
    /// such as a quote or list flag, pending bold, or an extra blank paragraph. It then swaps in a
    /// fresh document and sets neutral pending formatting at the caret, so the next typed character
    /// is plain.
    /// </summary>
    public void ResetEmptyTypingFormattingIfNeeded()
    {
        if (Document is null || ExtractPlainText().Length > 0)
        {
            return;
        }

        if (!HasStickyEmptyFormatting())
        {
            return;
        }

        // Inside OnTextChanged the Document is not swapped; the reset is queued instead.
        if (_isInsideTextChanged)
        {
            ScheduleEmptyTypingFormattingReset();
            return;
        }

        _pendingEmptyFormatReset = false;
        // The swap runs with the sync suppressed, and the invalidation and notifications below are
        // done once, explicitly.
        _suppressInternalDocSync = true;
        try
        {
            Document = CreateEmptyDocument();
            CaretPosition = Document.ContentStart;
            if (Selection is not null)
            {
                Selection.Select(Document.ContentStart, Document.ContentStart);
                Selection.ApplyPropertyValue(TextElement.FontWeightProperty, FontWeights.Normal);
                Selection.ApplyPropertyValue(TextElement.FontStyleProperty, FontStyles.Normal);
                Selection.ApplyPropertyValue(Inline.TextDecorationsProperty, new TextDecorationCollection());
                Selection.ApplyPropertyValue(TextElement.FontFamilyProperty, FontFamily);
                Selection.ApplyPropertyValue(TextElement.FontSizeProperty, FontSize);
                Selection.ApplyPropertyValue(TextElement.ForegroundProperty, Foreground ?? ThemePalette.CreateBrush("Evtarel.Text.Primary"));
                Selection.ApplyPropertyValue(TextElement.BackgroundProperty, null);
            }
        }
        finally
        {
            _suppressInternalDocSync = false;
        }

        InvalidateDocumentCache();
        UpdateEmptyAndSelectionProperties();
        FormattingStateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ScheduleEmptyTypingFormattingReset()
    {
        if (_pendingEmptyFormatReset)
        {
            return;
        }

        _pendingEmptyFormatReset = true;
        // DispatcherPriority.Send is the highest dispatcher priority, so the queued reset runs
        // before pending input and render work once the current handler returns.
        Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
        {
            _pendingEmptyFormatReset = false;
            ResetEmptyTypingFormattingIfNeeded();
        }));
    }

    /// <summary>
    /// Anything that would carry over into new typing counts as sticky: more than one block, a
    /// non-paragraph block, quote, code-block or list-item flags, or a non-Run inline. So does a
    /// run with link, code or spoiler flags, bold, italic, decorations, or a local foreground,
    /// background or font family. At a collapsed caret the pending weight, style, decorations and
    /// background are checked too.
    /// </summary>
    private bool HasStickyEmptyFormatting()
    {
        if (Document is null)
        {
            return false;
        }

        var blockCount = 0;
        foreach (var block in Document.Blocks)
        {
            blockCount++;
            if (blockCount > 1 || block is not Paragraph paragraph)
            {
                return true;
            }

            if (RichTextElementProps.GetIsQuote(paragraph) ||
                RichTextElementProps.GetIsCodeBlock(paragraph) ||
                RichTextElementProps.GetIsListItem(paragraph))
            {
                return true;
            }

            foreach (var inline in paragraph.Inlines)
            {
                if (inline is not Run run)
                {
                    return true;
                }

                if (!string.IsNullOrEmpty(RichTextElementProps.GetLinkUrl(run)) ||
                    RichTextElementProps.GetIsCode(run) ||
                    RichTextElementProps.GetIsSpoiler(run) ||
                    run.FontWeight >= FontWeights.SemiBold ||
                    run.FontStyle == FontStyles.Italic ||
                    run.TextDecorations is { Count: > 0 } ||
                    run.ReadLocalValue(TextElement.ForegroundProperty) != DependencyProperty.UnsetValue ||
                    run.ReadLocalValue(TextElement.BackgroundProperty) != DependencyProperty.UnsetValue ||
                    run.ReadLocalValue(TextElement.FontFamilyProperty) != DependencyProperty.UnsetValue)
                {
                    return true;
                }
            }
        }

        if (Selection is not null && Selection.IsEmpty)
        {
            if (Selection.Start.Parent is Run selectionRun &&
                (!string.IsNullOrEmpty(RichTextElementProps.GetLinkUrl(selectionRun)) ||
                 RichTextElementProps.GetIsCode(selectionRun) ||
                 RichTextElementProps.GetIsSpoiler(selectionRun)))
            {
                return true;
            }

            var weight = Selection.GetPropertyValue(TextElement.FontWeightProperty);
            var style = Selection.GetPropertyValue(TextElement.FontStyleProperty);
            var decorations = Selection.GetPropertyValue(Inline.TextDecorationsProperty) as TextDecorationCollection;
            if ((weight is FontWeight fw && fw >= FontWeights.SemiBold) ||
                (style is FontStyle fs && fs == FontStyles.Italic) ||
                (decorations is { Count: > 0 }) ||
                Selection.GetPropertyValue(TextElement.BackgroundProperty) is Brush)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Finds a link run that ends exactly at the caret. Either the caret is inside a link run at
    /// its ContentEnd, or it sits between inlines with a link run right behind it. A caret inside a
    /// non-link run, or inside a link before its end, gives false.
    /// </summary>
    private static bool TryGetTrailingExplicitLinkRun(TextPointer caret, out Run? linkRun)
    {
        linkRun = null;
        if (caret is null)
        {
            return false;
        }

        if (caret.Parent is Run parentRun)
        {
            if (!string.IsNullOrEmpty(RichTextElementProps.GetLinkUrl(parentRun)) &&
                parentRun.ContentEnd is not null &&
                caret.CompareTo(parentRun.ContentEnd) == 0)
            {
                linkRun = parentRun;
                return true;
            }

            return false;
        }

        if (caret.GetAdjacentElement(LogicalDirection.Backward) is Run adjacentRun &&
            !string.IsNullOrEmpty(RichTextElementProps.GetLinkUrl(adjacentRun)))
        {
            linkRun = adjacentRun;
            return true;
        }

        return false;
    }

    internal bool TryInsertPlainTextOutsideTrailingLinkForTests(string text) =>
        TryInsertPlainTextOutsideTrailingLink(text);

    /// <summary>
    /// Text typed right after a link goes into a new plain run after it, so the link's URL and
    /// styling are not extended to the typed text. Control characters, non-empty selections and
    /// read-only mode are refused, leaving those cases to the default editing.
    /// </summary>
    private bool TryInsertPlainTextOutsideTrailingLink(string text)
    {
        if (string.IsNullOrEmpty(text) || Selection is null || !Selection.IsEmpty || IsReadOnly)
        {
            return false;
        }

        for (var i = 0; i < text.Length; i++)
        {
            // One control character anywhere rejects the whole input, so compositions such as
            // Enter or Backspace follow the normal path.
            if (char.IsControl(text[i]))
            {
                return false;
            }
        }

        if (!TryGetTrailingExplicitLinkRun(Selection.Start, out var hyperlinkRun))
        {
            return false;
        }

        if (hyperlinkRun?.Parent is not Paragraph para)
        {
            return false;
        }

        BeginChange();
        try
        {
            var plainRun = new Run(text);
            para.Inlines.InsertAfter(hyperlinkRun!, plainRun);
            CaretPosition = plainRun.ContentEnd;
        }
        finally
        {
            EndChange();
        }

        InvalidateDocumentCache();
        UpdateEmptyAndSelectionProperties();
        FormattingStateChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// Resets leftover formatting of an empty composer and types plain text outside a trailing link.
    /// </summary>
    protected override void OnPreviewTextInput(TextCompositionEventArgs e)
    {
        // Already-handled input is left alone. Otherwise the empty-composer reset runs before each
        // keystroke, and text typed after a link is intercepted before the base class inserts it.
        if (!e.Handled)
        {
            ResetEmptyTypingFormattingIfNeeded();
            if (TryInsertPlainTextOutsideTrailingLink(e.Text))
            {
                e.Handled = true;
                return;
            }
        }

        base.OnPreviewTextInput(e);
    }

    protected override void OnTextChanged(TextChangedEventArgs e)
    {
        // Marks the handler as running so ResetEmptyTypingFormattingIfNeeded defers its document
        // swap. The finally block clears the mark even if a listener throws.
        _isInsideTextChanged = true;
        try
        {
            // Invalidate the caches before anything can read from them.
            InvalidateDocumentCache();

            if (!_suppressInternalDocSync)
            {
                // When all text is gone but formatting remains, for example after deleting
                // everything that was bold, a reset is queued rather than done here, since the
                // reset replaces the Document.
                if (!HasAnyTextContent() && HasStickyEmptyFormatting())
                {
                    ScheduleEmptyTypingFormattingReset();
                }

                var currentBlockCount = Document?.Blocks.Count ?? 0;
                // A single change with an unchanged block count is treated as typing within one
                // paragraph, so only the caret's paragraph is re-synced. Changes that add or
                // remove blocks, such as Enter, paste or a multi-line delete, trigger a full pass.
                var onlyTypingChange = e.Changes is { Count: 1 } && currentBlockCount == _lastBlockCount;
                var caretForSync = onlyTypingChange ? CaretPosition?.Paragraph : null;
                if (caretForSync is not null)
                {
                    RefreshListParagraphIndentation(caretForSync);
                }
                else
                {
                    RefreshListParagraphIndentation();
                }

                _lastBlockCount = currentBlockCount;

                UpdateEmptyAndSelectionProperties();
            }

            // The base class raises the public TextChanged event after the caches and flags were
            // updated, so subscribers read fresh Text and IsComposerEmpty.
            base.OnTextChanged(e);

            // FormattingStateChanged is skipped during programmatic swaps, whose callers raise it
            // themselves.
            if (!_suppressInternalDocSync)
            {
                FormattingStateChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        finally
        {
            _isInsideTextChanged = false;
        }
    }

    /// <summary>
    /// Only HasNonEmptySelection changes here, because moving the selection cannot change
    /// emptiness. Nothing runs during a programmatic swap.
    /// </summary>
    protected override void OnSelectionChanged(RoutedEventArgs e)
    {
        base.OnSelectionChanged(e);
        if (_suppressInternalDocSync)
        {
            return;
        }

        var hasSelection = Selection is not null && !Selection.IsEmpty;
        if (HasNonEmptySelection != hasSelection)
        {
            HasNonEmptySelection = hasSelection;
        }

        FormattingStateChanged?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Only Ctrl, Shift and Alt are compared, so the Windows key does not stop a shortcut.
        // Combinations that include Alt match neither branch and reach the base class.
        var mods = Keyboard.Modifiers;
        var maskedMods = mods & (ModifierKeys.Control | ModifierKeys.Shift | ModifierKeys.Alt);
        var ctrlOnly = maskedMods == ModifierKeys.Control;
        var ctrlShiftOnly = maskedMods == (ModifierKeys.Control | ModifierKeys.Shift);

        if (ctrlOnly)
        {
            switch (e.Key)
            {
                case Key.B:
                    e.Handled = true;
                    ToggleBold();
                    return;
                case Key.I:
                    e.Handled = true;
                    ToggleItalic();
                    return;
                case Key.U:
                    e.Handled = true;
                    ToggleUnderline();
                    return;
                // Ctrl+K only raises the event; the host decides how to collect the URL.
                case Key.K:
                    e.Handled = true;
                    LinkDialogRequested?.Invoke(this, EventArgs.Empty);
                    return;
            }
        }
        else if (ctrlShiftOnly)
        {
            switch (e.Key)
            {
                case Key.X:
                    e.Handled = true;
                    ToggleStrikethrough();
                    return;
                case Key.M:
                    e.Handled = true;
                    ToggleMonospace();
                    return;
                case Key.P:
                    e.Handled = true;
                    ToggleSpoiler();
                    return;
                // Ctrl+Shift+Period toggles the quote. Ctrl+Shift+7 and Ctrl+Shift+8, from the
                // number row or the number pad, toggle numbered and bullet lists.
                case Key.OemPeriod:
                    e.Handled = true;
                    ToggleBlockquote();
                    return;
                case Key.N:
                    e.Handled = true;
                    ClearFormatting();
                    return;
                case Key.D7:
                case Key.NumPad7:
                    e.Handled = true;
                    ToggleNumberedList();
                    return;
                case Key.D8:
                case Key.NumPad8:
                    e.Handled = true;
                    ToggleBulletList();
                    return;
                // Ctrl+Shift+V pastes clipboard text with no formatting, skipping the markdown and
                // HTML paths.
                case Key.V:
                    e.Handled = true;
                    _ = TryPasteRichClipboard(plainTextOnly: true);
                    return;
            }
        }

        // Enter combinations are examined after the formatting shortcuts; everything else goes to
        // the base class.
        if (HandleSendShortcutReturnKey(e.Key, mods))
        {
            e.Handled = true;
            return;
        }

        base.OnPreviewKeyDown(e);
    }

    /// <summary>
    /// Acts only when DiscussSendShortcutHelper maps the key to a new line under the current
    /// SendShortcutMode; sending is left to the caller. HandleShiftEnterSmartList handles nearly
    /// every case, so the Ctrl branch is reached only when it declines, for example in a quote or
    /// code block. Returning false lets the base class handle the key.
    /// </summary>
    internal bool HandleSendShortcutReturnKey(Key key, ModifierKeys mods)
    {
        var action = DiscussSendShortcutHelper.EvaluateKey(key, mods, SendShortcutMode);
        if (action != SendKeyAction.InsertNewLine)
        {
            return false;
        }

        if (HandleShiftEnterSmartList())
        {
            return true;
        }

        // With Ctrl held, the newline goes through InsertTextAtCaret: a LineBreak inside a quote,
        // a paragraph split elsewhere.
        if ((mods & ModifierKeys.Control) != 0)
        {
            InsertTextAtCaret("\n");
            return true;
        }

        return false;
    }

    /// <summary>
    /// Passes both the selection's markdown and its plain text to
    /// DiscussClipboardHelper.PopulateDataObject. A collapsed selection, or one yielding neither
    /// text nor markdown, leaves the default copy data untouched.
    /// </summary>
    private void OnDataObjectCopying(object sender, DataObjectCopyingEventArgs e)
    {
        if (Selection is null || Selection.IsEmpty)
        {
            return;
        }

        var plainText = ColorEmojiSelectableText.ExtractPlainText(Selection.Start, Selection.End);
        var formattedMd = RichTextFlowDocumentHelper.ExtractFormattedMarkdown(Selection.Start, Selection.End);
        if (string.IsNullOrEmpty(plainText) && string.IsNullOrEmpty(formattedMd))
        {
            return;
        }

        if (e.DataObject is DataObject dataObject)
        {
            DiscussClipboardHelper.PopulateDataObject(dataObject, formattedMd, plainText);
        }
    }

    private void OnDataObjectPasting(object sender, DataObjectPastingEventArgs e)
    {
        if (e.DataObject is null)
        {
            return;
        }

        try
        {
            if (e.DataObject.GetDataPresent("EVTAREL.Discuss.MarkdownText")
                && e.DataObject.GetData("EVTAREL.Discuss.MarkdownText") is string md
                && !string.IsNullOrEmpty(md))
            {
                // The default paste is cancelled, and the markdown insertion is queued on the
                // dispatcher so it runs after the paste command has unwound rather than inside it.
                e.CancelCommand();
                _ = Dispatcher.BeginInvoke(new Action(() => InsertParsedMarkdownAtSelection(md)));
                return;
            }

            if (e.DataObject.GetDataPresent(DataFormats.Html)
                && e.DataObject.GetData(DataFormats.Html) is string html
                && !string.IsNullOrWhiteSpace(html))
            {
                var convertedMd = TelegramMessageFormatter.FromWindowsClipboardHtml(html);
                if (TelegramMessageFormatter.Parse(convertedMd).HasFormatting && !string.IsNullOrEmpty(convertedMd))
                {
                    e.CancelCommand();
                    _ = Dispatcher.BeginInvoke(new Action(() => InsertParsedMarkdownAtSelection(convertedMd)));
                    return;
                }

                // HTML without formatting is pasted as Unicode text, so the base paste does not
                // bring in the HTML source's styling.
                if (e.DataObject.GetDataPresent(DataFormats.UnicodeText))
                {
                    e.FormatToApply = DataFormats.UnicodeText;
                }
            }
        }
        catch
        {
            // ignore malformed payloads
        }
    }

    /// <summary>
    /// Parses markdown and inserts typed runs at the selection as one change. Input with no
    /// formatting, or whose only formatting is links that IsSelfMatchingAutoLink accepts, is
    /// inserted through InsertTextAtCaret as plain text.
    /// </summary>
    private void InsertParsedMarkdownAtSelection(string markdown)
    {
        if (Selection is null || string.IsNullOrEmpty(markdown))
        {
            return;
        }

        // Raw Telegram markdown pastes parse into typed inlines
        var parsed = TelegramMessageFormatter.Parse(markdown);
        // Only the parsed plain text is inserted on this path, so markup characters that the
        // parser consumed do not reappear.
        if (!parsed.HasFormatting || !HasNonAutoLinkFormatting(parsed))
        {
            InsertTextAtCaret(parsed.PlainText);
            return;
        }

        BeginChange();
        try
        {
            if (!Selection.IsEmpty)
            {
                Selection.Text = string.Empty;
            }

            Document ??= CreateEmptyDocument();

            var insertPos = Selection.Start;
            if (insertPos.Paragraph is null)
            {
                // Materialise a paragraph anchor for the inserted content.
                var newPara = new Paragraph { Margin = new Thickness(0), Padding = new Thickness(0) };
                Document.Blocks.Add(newPara);
                insertPos = newPara.ContentStart;
            }

            // A single body paragraph is merged inline at the caret. Otherwise the first parsed
            // paragraph fills the caret's paragraph, and each later one gets a new paragraph after
            // the previous insertion point, keeping their order. A leading quote paragraph
            // therefore styles the caret's existing paragraph.
            if (parsed.Paragraphs.Count == 1 && parsed.Paragraphs[0].Kind == TelegramParagraphKind.Normal)
            {
                insertPos = InsertRunsIntoParagraphAt(insertPos, parsed.Paragraphs[0].Runs);
            }
            else
            {
                for (var pIdx = 0; pIdx < parsed.Paragraphs.Count; pIdx++)
                {
                    var pInfo = parsed.Paragraphs[pIdx];
                    Paragraph targetPara;
                    if (pIdx == 0 && insertPos.Paragraph is not null)
                    {
                        targetPara = insertPos.Paragraph;
                    }
                    else
                    {
                        targetPara = new Paragraph { Margin = new Thickness(0), Padding = new Thickness(0) };
                        if (insertPos.Paragraph is not null)
                        {
                            Document.Blocks.InsertAfter(insertPos.Paragraph, targetPara);
                        }
                        else
                        {
                            Document.Blocks.Add(targetPara);
                        }

                        // The pointer moves to the new paragraph's end, so the next parsed
                        // paragraph is inserted after this one.
                        insertPos = targetPara.ContentEnd;
                    }

                    if (pInfo.Kind == TelegramParagraphKind.Blockquote)
                    {
                        RichTextFlowDocumentHelper.ApplyBlockquoteParagraphStyle(targetPara);
                    }

                    if (pInfo.Runs.Count > 0)
                    {
                        insertPos = InsertRunsIntoParagraphAt(insertPos, pInfo.Runs);
                    }
                }

                CaretPosition = insertPos;
            }

            AttachDynamicThemeReferences(Document!);
            RefreshListParagraphIndentation();
        }
        finally
        {
            EndChange();
        }

        InvalidateDocumentCache();
        Focus();
        UpdateEmptyAndSelectionProperties();
        FormattingStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Any non-body paragraph counts as formatting, as does any run with an inline style or a link
    /// whose text does not match its URL.
    /// </summary>
    private static bool HasNonAutoLinkFormatting(TelegramParsedDocument parsed)
    {
        for (var pIdx = 0; pIdx < parsed.Paragraphs.Count; pIdx++)
        {
            var pInfo = parsed.Paragraphs[pIdx];
            if (pInfo.Kind != TelegramParagraphKind.Normal)
            {
                return true;
            }

            for (var rIdx = 0; rIdx < pInfo.Runs.Count; rIdx++)
            {
                var run = pInfo.Runs[rIdx];
                if (run.IsBold || run.IsItalic || run.IsUnderline || run.IsStrikethrough || run.IsCode || run.IsSpoiler)
                {
                    return true;
                }

                if (!string.IsNullOrEmpty(run.LinkUrl) && !TelegramMessageFormatter.IsSelfMatchingAutoLink(run.Text, run.LinkUrl))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Each styled run is split on '\n'. Every break becomes a LineBreak at the caret, and every
    /// non-empty piece becomes a new run with that run's styles, so a bold "a\nb" becomes bold "a",
    /// a LineBreak, and bold "b". The caret is set to, and returned as, the position after the last
    /// inserted element.
    /// </summary>
    private TextPointer InsertRunsIntoParagraphAt(TextPointer insertPos, IReadOnlyList<TelegramStyledRun> runs)
    {
        var caret = insertPos;
        // A non-positive FontSize falls back to 14 as the base size for styled runs.
        var baseFont = FontSize > 0 ? FontSize : 14.0;

        foreach (var styled in runs)
        {
            if (string.IsNullOrEmpty(styled.Text))
            {
                continue;
            }

            var segments = styled.Text.Split('\n');
            for (var i = 0; i < segments.Length; i++)
            {
                if (i > 0)
                {
                    // The LineBreak constructor that takes a TextPointer inserts the break at that
                    // position. The caret then moves past it.
                    var lb = new LineBreak(caret);
                    caret = lb.ElementEnd;
                }

                if (segments[i].Length == 0)
                {
                    continue;
                }

                var newRun = RichTextFlowDocumentHelper.CreateStyledRun(segments[i], styled, baseFont, spoilerRevealed: true, forComposer: true);
                caret = InsertRunAtPointer(caret, newRun);
            }
        }

        CaretPosition = caret;
        return caret;
    }

    /// <summary>
    /// Applies one property to the selection as one undoable change; at a collapsed caret it sets
    /// the pending formatting.
    /// </summary>
    private void ApplySelectionProperty(DependencyProperty dp, object value)
    {
        if (Selection is null)
        {
            return;
        }

        BeginChange();
        try
        {
            Selection.ApplyPropertyValue(dp, value);
        }
        finally
        {
            EndChange();
        }

        InvalidateDocumentCache();
        Focus();
        FormattingStateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ApplyDecorationToggle(bool toggleUnderline, bool toggleStrike)
    {
        if (Selection is null)
        {
            return;
        }

        var state = GetSelectionStyleState();
        // At a collapsed caret the whole decoration set is rebuilt from the current flags with one
        // flipped, and an active link keeps underline on. When both are off an empty collection is
        // applied, so the pending underline or strike is removed.
        if (Selection.IsEmpty)
        {
            var nextU = toggleUnderline ? !state.IsUnderline : state.IsUnderline;
            var nextS = toggleStrike ? !state.IsStrikethrough : state.IsStrikethrough;

            // Force underline when an explicit link is currently active
            if (!string.IsNullOrEmpty(state.LinkUrl))
            {
                nextU = true;
            }

            var collection = RichTextFlowDocumentHelper.BuildMergedTextDecorations(nextU, nextS) ?? new TextDecorationCollection();
            ApplySelectionProperty(Inline.TextDecorationsProperty, collection);
            return;
        }

        // One target value covers the whole selection: if every run already has the decoration it
        // is removed from all of them, otherwise it is added to all.
        var enableTarget = toggleUnderline ? !state.IsUnderline : !state.IsStrikethrough;
        WithSplitSelectedRuns(selectedRuns =>
        {
            foreach (var run in selectedRuns)
            {
                var isLink = !string.IsNullOrEmpty(RichTextElementProps.GetLinkUrl(run));
                var isUnderlineActual = RichTextFlowDocumentHelper.HasTextDecoration(run.TextDecorations, TextDecorationLocation.Underline);
                var isStrikeActual = RichTextFlowDocumentHelper.HasTextDecoration(run.TextDecorations, TextDecorationLocation.Strikethrough);

                // Explicit links are forced Underline=True regardless of UI state.
                var nextU = toggleUnderline ? (enableTarget || isLink) : (isUnderlineActual || isLink);
                var nextS = toggleStrike ? enableTarget : isStrikeActual;
                var collection = RichTextFlowDocumentHelper.BuildMergedTextDecorations(nextU, nextS);
                // A null merged collection means no decorations, so the local value is cleared
                // rather than set to an empty collection.
                if (collection is not null)
                {
                    run.TextDecorations = collection;
                }
                else
                {
                    run.ClearValue(Inline.TextDecorationsProperty);
                }
            }
        });

        // WithSplitSelectedRuns already invalidated the caches, so only focus and the state event
        // remain.
        Focus();
        FormattingStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Splits runs at both selection edges, then hands mutateRuns exactly the runs inside the
    /// selection. Splitting only moves text between runs without adding characters, so logical
    /// offsets stay valid while pointers are re-resolved. Example: selecting "ell" in a "hello" run
    /// (offsets 1..4) splits it into "h", "ell" and "o", and only "ell" is mutated.
    /// </summary>
    private void WithSplitSelectedRuns(Action<IReadOnlyList<Run>> mutateRuns)
    {
        if (Document is null || Selection is null || Selection.IsEmpty)
        {
            return;
        }

        var start = GetLogicalOffsetFromPointer(Selection.Start);
        var end = GetLogicalOffsetFromPointer(Selection.End);
        if (end <= start)
        {
            return;
        }

        BeginChange();
        try
        {
            var splitEnd = ResolvePointerAtLogicalOffset(end);
            SplitRunAtPointerIfMidRun(splitEnd);

            var splitStart = ResolvePointerAtLogicalOffset(start);
            SplitRunAtPointerIfMidRun(splitStart);

            var s = ResolvePointerAtLogicalOffset(start);
            var e = ResolvePointerAtLogicalOffset(end);
            var runs = EnumerateSelectedNonEmptyRuns(s, e);
            mutateRuns(runs);
            // The selection is restored from offsets, because the split runs replaced the
            // positions the old selection pointed into.
            Selection.Select(ResolvePointerAtLogicalOffset(start), ResolvePointerAtLogicalOffset(end));
        }
        finally
        {
            EndChange();
        }

        InvalidateDocumentCache();
    }

    /// <summary>
    /// Splits only a run that is a direct child of a Paragraph; runs nested in Span or Hyperlink
    /// elements stay whole, and a pointer at a run's edge does nothing. Example: "hello" with the
    /// pointer at offset 2 keeps "he" and inserts a styled copy holding "llo" after it.
    /// </summary>
    private static void SplitRunAtPointerIfMidRun(TextPointer? pos)
    {
        if (pos is null || pos.Parent is not Run run || run.Parent is not Paragraph paragraph)
        {
            return;
        }

        var start = run.ContentStart.GetOffsetToPosition(pos);
        var total = run.Text.Length;
        if (start <= 0 || start >= total)
        {
            return;
        }

        var left = run.Text[..start];
        var right = run.Text[start..];
        run.Text = left;
        var tail = new Run(right);
        CopyRunStyleProperties(run, tail);
        paragraph.Inlines.InsertAfter(run, tail);
    }

    /// <summary>
    /// Copies only the listed values. Weight and style are always copied, and font family and size
    /// only when set locally. Decorations are copied as a clone, and the link, code and spoiler
    /// attached values come with their theme brushes. A new run-level attached property must be
    /// added here, or the right half of every split run loses it.
    /// </summary>
    private static void CopyRunStyleProperties(Run source, Run target)
    {
        target.FontWeight = source.FontWeight;
        target.FontStyle = source.FontStyle;
        if (source.ReadLocalValue(TextElement.FontFamilyProperty) != DependencyProperty.UnsetValue)
        {
            target.FontFamily = source.FontFamily;
        }

        if (source.ReadLocalValue(TextElement.FontSizeProperty) != DependencyProperty.UnsetValue)
        {
            target.FontSize = source.FontSize;
        }

        if (source.TextDecorations is { Count: > 0 })
        {
            // Cloning gives the new run its own collection instead of sharing one instance with
            // the source.
            target.TextDecorations = source.TextDecorations.Clone();
        }

        var url = RichTextElementProps.GetLinkUrl(source);
        if (!string.IsNullOrEmpty(url))
        {
            RichTextElementProps.SetLinkUrl(target, url);
            RichTextFlowDocumentHelper.ApplyThemeBrush(target, Inline.ForegroundProperty, "Evtarel.Accent.Blue");
        }

        if (RichTextElementProps.GetIsCode(source))
        {
            RichTextElementProps.SetIsCode(target, true);
            RichTextFlowDocumentHelper.ApplyThemeBrush(target, Inline.BackgroundProperty, "Evtarel.Surface.Muted");
        }

        if (RichTextElementProps.GetIsSpoiler(source))
        {
            RichTextElementProps.SetIsSpoiler(target, true);
            RichTextElementProps.SetSpoilerGroupId(target, RichTextElementProps.GetSpoilerGroupId(source));
            if (!RichTextElementProps.GetIsCode(source))
            {
                RichTextFlowDocumentHelper.ApplyThemeBrush(target, Inline.BackgroundProperty, "Evtarel.Surface.SelectedSoft");
            }
        }
    }

    /// <summary>
    /// Places newRun at insertPos and returns its ElementEnd, the position right after it. After a
    /// mid-run split the pointer sits at the end of the left half, so the run goes after it. A
    /// pointer at a run's start inserts before that run.
    /// </summary>
    private TextPointer InsertRunAtPointer(TextPointer insertPos, Run newRun)
    {
        SplitRunAtPointerIfMidRun(insertPos);

        if (insertPos.Parent is Run leftRun && leftRun.Parent is Paragraph hostPara)
        {
            if (leftRun.ContentStart.GetOffsetToPosition(insertPos) <= 0)
            {
                hostPara.Inlines.InsertBefore(leftRun, newRun);
            }
            else
            {
                hostPara.Inlines.InsertAfter(leftRun, newRun);
            }

            return newRun.ElementEnd;
        }

        var paragraph = insertPos.Paragraph;
        if (paragraph is not null)
        {
            // Between inlines, insertion goes before the next sibling if there is one, else after
            // the previous. The Contains checks make sure the neighbour is a direct child of this
            // paragraph and not an element nested inside a Span.
            var nextSibling = insertPos.GetAdjacentElement(LogicalDirection.Forward) as Inline;
            var prevSibling = insertPos.GetAdjacentElement(LogicalDirection.Backward) as Inline;
            if (nextSibling is not null && paragraph.Inlines.Contains(nextSibling))
            {
                paragraph.Inlines.InsertBefore(nextSibling, newRun);
            }
            else if (prevSibling is not null && paragraph.Inlines.Contains(prevSibling))
            {
                paragraph.Inlines.InsertAfter(prevSibling, newRun);
            }
            else
            {
                paragraph.Inlines.Add(newRun);
            }

            return newRun.ElementEnd;
        }

        // A pointer outside any paragraph appends to the last paragraph, creating one when the
        // document has no blocks.
        var lastPara = Document?.Blocks.LastBlock as Paragraph;
        if (lastPara is null)
        {
            // Auto-materialize paragraph when document contains no blocks
            lastPara = new Paragraph { Margin = new Thickness(0), Padding = new Thickness(0) };
            Document?.Blocks.Add(lastPara);
        }

        lastPara.Inlines.Add(newRun);
        return newRun.ElementEnd;
    }

    /// <summary>
    /// Re-applies theme brushes to quote paragraphs and runs of <paramref name="doc"/>.
    /// </summary>
    private static void AttachDynamicThemeReferences(FlowDocument? doc)
    {
        if (doc is null)
        {
            return;
        }

        // Same traversal as RefreshThemeBrushes: top-level paragraphs and their direct runs only.
        foreach (var block in doc.Blocks)
        {
            if (block is Paragraph p)
            {
                if (RichTextElementProps.GetIsQuote(p))
                {
                    RichTextFlowDocumentHelper.ApplyBlockquoteParagraphStyle(p);
                }

                foreach (var il in p.Inlines)
                {
                    if (il is Run r)
                    {
                        ReapplyRunThemeBrushes(r);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Re-applies theme brushes only to runs that have text inside the current selection.
    /// </summary>
    private void AttachDynamicThemeReferencesInSelection()
    {
        if (Selection is null || Selection.IsEmpty)
        {
            return;
        }

        var selectedRuns = EnumerateSelectedNonEmptyRuns(Selection.Start, Selection.End);
        foreach (var run in selectedRuns)
        {
            ReapplyRunThemeBrushes(run);
        }
    }

    /// <summary>
    /// The document always starts with one empty paragraph, so the caret has somewhere to go.
    /// </summary>
    private FlowDocument CreateEmptyDocument()
    {
        var document = new FlowDocument
        {
            PagePadding = new Thickness(0),
            TextAlignment = TextAlignment.Left,
            LineStackingStrategy = LineStackingStrategy.MaxHeight,
        };

        // The implicit Paragraph style, keyed by type, gives every paragraph zero margin and
        // padding with MaxHeight line stacking. This includes paragraphs created by built-in
        // editing commands.
        var plainParagraphStyle = new Style(typeof(Paragraph));
        plainParagraphStyle.Setters.Add(new Setter(Block.MarginProperty, new Thickness(0)));
        plainParagraphStyle.Setters.Add(new Setter(Block.PaddingProperty, new Thickness(0)));
        plainParagraphStyle.Setters.Add(new Setter(Block.LineStackingStrategyProperty, LineStackingStrategy.MaxHeight));
        document.Resources.Add(typeof(Paragraph), plainParagraphStyle);

        document.Blocks.Add(new Paragraph { Margin = new Thickness(0), Padding = new Thickness(0) });
        return document;
    }

    /// <summary>
    /// Rebuilds a document from parsed paragraphs. Quotes get quote styling. Code blocks take the
    /// text of their first run and split it into code-styled runs separated by LineBreaks. Other
    /// paragraphs turn each run's '\n' into LineBreaks. Input with no paragraphs still yields one
    /// empty paragraph.
    /// </summary>
    private FlowDocument BuildDocumentFromParsed(TelegramParsedDocument parsed)
    {
        var document = CreateEmptyDocument();
        // The default empty paragraph is removed so the parsed paragraphs are not preceded by a
        // blank line.
        document.Blocks.Clear();
        var baseFont = FontSize > 0 ? FontSize : 14.0;

        if (parsed.Paragraphs.Count == 0)
        {
            document.Blocks.Add(new Paragraph { Margin = new Thickness(0), Padding = new Thickness(0) });
            return document;
        }

        foreach (var pInfo in parsed.Paragraphs)
        {
            var paragraph = new Paragraph { Margin = new Thickness(0), Padding = new Thickness(0) };
            if (pInfo.Kind == TelegramParagraphKind.Blockquote)
            {
                RichTextFlowDocumentHelper.ApplyBlockquoteParagraphStyle(paragraph);
            }
            else if (pInfo.Kind == TelegramParagraphKind.CodeBlock)
            {
                // Code block body: each line becomes a code-styled run, separated by line breaks.
                var codeLines = (pInfo.Runs.Count > 0 ? pInfo.Runs[0].Text : string.Empty)
                    .Split('\n');
                for (var cli = 0; cli < codeLines.Length; cli++)
                {
                    if (cli > 0)
                    {
                        paragraph.Inlines.Add(new LineBreak());
                    }

                    // Empty code lines add no run, so consecutive LineBreaks keep the blank lines.
                    if (codeLines[cli].Length == 0)
                    {
                        continue;
                    }

                    var codeRun = RichTextFlowDocumentHelper.CreateStyledRun(
                        codeLines[cli],
                        new TelegramStyledRun(
                            codeLines[cli],
                            IsBold: false,
                            IsItalic: false,
                            IsUnderline: false,
                            IsStrikethrough: false,
                            IsCode: true,
                            IsSpoiler: false,
                            SpoilerGroupId: 0,
                            LinkUrl: null),
                        baseFontSize: baseFont,
                        spoilerRevealed: true,
                        forComposer: true);
                    paragraph.Inlines.Add(codeRun);
                }

                document.Blocks.Add(paragraph);
                continue;
            }

            foreach (var styled in pInfo.Runs)
            {
                if (string.IsNullOrEmpty(styled.Text))
                {
                    continue;
                }

                var segments = styled.Text.Split('\n');
                for (var i = 0; i < segments.Length; i++)
                {
                    if (i > 0)
                    {
                        paragraph.Inlines.Add(new LineBreak());
                    }

                    if (segments[i].Length == 0)
                    {
                        continue;
                    }

                    var run = RichTextFlowDocumentHelper.CreateStyledRun(segments[i], styled, baseFont, spoilerRevealed: true, forComposer: true);
                    paragraph.Inlines.Add(run);
                }
            }

            document.Blocks.Add(paragraph);
        }

        // A document must hold at least one paragraph for the caret, so an empty result gets one.
        if (document.Blocks.Count == 0)
        {
            document.Blocks.Add(new Paragraph { Margin = new Thickness(0), Padding = new Thickness(0) });
        }

        return document;
    }

    /// <summary>
    /// Each property is written only when its value changes, so bindings see no redundant
    /// notifications.
    /// </summary>
    private void UpdateEmptyAndSelectionProperties()
    {
        var hasContent = HasAnyTextContent();
        var isEmpty = !hasContent;
        if (IsComposerEmpty != isEmpty)
        {
            IsComposerEmpty = isEmpty;
        }

        var hasSelection = Selection is not null && !Selection.IsEmpty;
        if (HasNonEmptySelection != hasSelection)
        {
            HasNonEmptySelection = hasSelection;
        }
    }

    /// <summary>
    /// When collapsed, returns the caret's paragraph, or else the first block if it is a paragraph.
    /// For a range, returns every top-level paragraph that overlaps it, falling back to the caret's
    /// paragraph when none do.
    /// </summary>
    private List<Paragraph> GetSelectedParagraphs()
    {
        var paragraphs = new List<Paragraph>();
        if (Document is null)
        {
            return paragraphs;
        }

        if (Selection is null || Selection.IsEmpty)
        {
            var activeParagraph = CaretPosition?.Paragraph;
            if (activeParagraph is not null)
            {
                paragraphs.Add(activeParagraph);
            }
            else if (Document.Blocks.FirstBlock is Paragraph firstPara)
            {
                paragraphs.Add(firstPara);
            }

            return paragraphs;
        }

        foreach (var block in Document.Blocks)
        {
            if (block is Paragraph paragraph
                && paragraph.ContentEnd.CompareTo(Selection.Start) >= 0
                && paragraph.ContentStart.CompareTo(Selection.End) <= 0)
            {
                // A paragraph that merely starts where the selection ends is skipped once others
                // were found, so a selection ending at the start of the next line does not pull in
                // that line.
                if (paragraph.ContentStart.CompareTo(Selection.End) == 0 &&
                    paragraph.ContentEnd.CompareTo(Selection.Start) > 0 &&
                    paragraphs.Count > 0)
                {
                    continue;
                }

                paragraphs.Add(paragraph);
            }
        }

        if (paragraphs.Count == 0)
        {
            var caretParagraph = CaretPosition?.Paragraph;
            if (caretParagraph is not null)
            {
                paragraphs.Add(caretParagraph);
            }
        }

        return paragraphs;
    }

    /// <summary>
    /// Walks symbol contexts from start to end and collects each Run that has text ahead of a
    /// visited position, once each and in document order. Runs only partly in range are returned
    /// whole, which is why callers that edit runs split them first.
    /// </summary>
    private List<Run> EnumerateSelectedNonEmptyRuns(TextPointer start, TextPointer end)
    {
        var runs = new List<Run>();
        if (start is null || end is null || start.CompareTo(end) >= 0)
        {
            return runs;
        }

        for (var p = start; p is not null && p.CompareTo(end) < 0; p = p.GetNextContextPosition(LogicalDirection.Forward))
        {
            if (p.GetPointerContext(LogicalDirection.Forward) != TextPointerContext.Text)
            {
                continue;
            }

            if (p.Parent is not Run run)
            {
                continue;
            }

            if (!runs.Contains(run))
            {
                runs.Add(run);
            }
        }

        return runs;
    }

    /// <summary>
    /// The offset is the length of the plain text extracted from the document start to target. The
    /// cost is linear in the text before it, which is why the caret value is cached.
    /// </summary>
    private int GetLogicalOffsetFromPointer(TextPointer? target)
    {
        if (Document is null || target is null)
        {
            return 0;
        }

        return ColorEmojiSelectableText.ExtractPlainText(Document.ContentStart, target).Length;
    }

    private void MoveCaretToLogicalOffset(int offset)
    {
        if (Document is null)
        {
            return;
        }

        CaretPosition = ResolvePointerAtLogicalOffset(offset);
    }

    /// <summary>
    /// Inverse of GetLogicalOffsetFromPointer. It walks the document's symbols, counting each text
    /// character, one per LineBreak, one per paragraph boundary, and the Tag length of embedded
    /// elements with a string Tag. With paragraphs "ab" and "cd": offset 2 is the end of "ab", 3
    /// the start of "cd", and 10 resolves to the document end. Throws when there is no document.
    /// </summary>
    private TextPointer ResolvePointerAtLogicalOffset(int offset)
    {
        if (Document is null)
        {
            throw new InvalidOperationException("Document is null.");
        }

        // Any offset of 0 or less maps to the first insertion position, never to a position before
        // the first paragraph's content.
        if (offset <= 0)
        {
            return Document.ContentStart.GetInsertionPosition(LogicalDirection.Forward);
        }

        var remaining = offset;
        var context = Document.ContentStart;
        // The boundary between paragraphs is charged lazily, only when content of a following
        // paragraph is reached. The end of the last paragraph therefore adds nothing, and totals
        // match text like "ab\ncd".
        var pendingParagraphBoundaryBeforeInline = false;

        while (context is not null)
        {
            switch (context.GetPointerContext(LogicalDirection.Forward))
            {
                case TextPointerContext.ElementStart:
                    // Account for the paragraph boundary lazily
                    if (context.GetAdjacentElement(LogicalDirection.Forward) is Paragraph && pendingParagraphBoundaryBeforeInline)
                    {
                        pendingParagraphBoundaryBeforeInline = false;
                        // Landing exactly on a paragraph boundary (remaining 1) returns the first
                        // insertion position of the next paragraph, that is, the start of the next
                        // line.
                        if (remaining <= 1)
                        {
                            return context.GetInsertionPosition(LogicalDirection.Forward);
                        }
                        remaining--;
                    }
                    // Account for soft LineBreak elements that produce a '\n' in plain text
                    else if (context.GetAdjacentElement(LogicalDirection.Forward) is LineBreak)
                    {
                        // A boundary still pending when a LineBreak is reached is charged first.
                        // The break itself then consumes one character, and an offset ending on it
                        // resolves to the next context position.
                        if (pendingParagraphBoundaryBeforeInline)
                        {
                            pendingParagraphBoundaryBeforeInline = false;
                            remaining--;
                        }
                        if (remaining <= 1)
                        {
                            return context.GetNextContextPosition(LogicalDirection.Forward) ?? Document.ContentEnd;
                        }
                        remaining--;
                    }

                    context = context.GetNextContextPosition(LogicalDirection.Forward);
                    break;

                case TextPointerContext.ElementEnd:
                    // A closing paragraph only marks the boundary as pending; it is charged when
                    // the next content appears.
                    if (context.GetAdjacentElement(LogicalDirection.Forward) is Paragraph)
                    {
                        pendingParagraphBoundaryBeforeInline = true;
                    }

                    context = context.GetNextContextPosition(LogicalDirection.Forward);
                    break;

                case TextPointerContext.Text:
                    if (pendingParagraphBoundaryBeforeInline)
                    {
                        pendingParagraphBoundaryBeforeInline = false;
                        remaining--;
                    }

                    var runText = context.GetTextInRun(LogicalDirection.Forward);
                    // An offset up to the run's length lands inside or at the end of this text. At
                    // the end of a run the pointer stays on this run instead of moving to the next
                    // line.
                    if (remaining <= runText.Length)
                    {
                        return context.GetPositionAtOffset(Math.Max(0, remaining), LogicalDirection.Forward) ?? Document.ContentEnd;
                    }

                    remaining -= runText.Length;
                    context = context.GetNextContextPosition(LogicalDirection.Forward);
                    break;

                case TextPointerContext.EmbeddedElement:
                    if (pendingParagraphBoundaryBeforeInline)
                    {
                        pendingParagraphBoundaryBeforeInline = false;
                        remaining--;
                    }

                    // An embedded element whose Tag holds its display text counts as that many characters.
                    var embedded = context.GetAdjacentElement(LogicalDirection.Forward) as FrameworkElement;
                    // An offset falling anywhere within the tag's characters resolves to just past
                    // the element, because there is no position inside it. Embedded elements
                    // without a string Tag count as zero characters.
                    if (embedded?.Tag is string tagText && !string.IsNullOrEmpty(tagText))
                    {
                        if (remaining <= tagText.Length)
                        {
                            return context.GetNextContextPosition(LogicalDirection.Forward) ?? Document.ContentEnd;
                        }

                        remaining -= tagText.Length;
                    }

                    context = context.GetNextContextPosition(LogicalDirection.Forward);
                    break;

                default:
                    context = context.GetNextContextPosition(LogicalDirection.Forward);
                    break;
            }
        }

        // Offsets beyond the text resolve to ContentEnd.
        return Document.ContentEnd;
    }

    /// <summary>
    /// Built in code with FrameworkElementFactory and sealed, so the single static instance can be
    /// shared by every composer.
    /// </summary>
    private static ControlTemplate CreateContentHostTemplate()
    {
        var t = new ControlTemplate(typeof(TelegramRichComposer));
        var factory = new FrameworkElementFactory(typeof(ScrollViewer));
        factory.Name = "PART_ContentHost";
        factory.SetValue(FrameworkElement.MarginProperty, new Thickness(0));
        factory.SetValue(Control.PaddingProperty, new Thickness(0));
        // The ScrollViewer is not focusable, so focus stays on the composer. Deferred scrolling is
        // off, so the content follows the scroll bar thumb while it is dragged.
        factory.SetValue(UIElement.FocusableProperty, false);
        factory.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
        factory.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
        factory.SetValue(ScrollViewer.IsDeferredScrollingEnabledProperty, false);
        t.VisualTree = factory;
        t.Seal();
        return t;
    }
}
