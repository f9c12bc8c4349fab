/*
 * Shows SourceText in this TextBlock, bolding and colouring the segments that
 * DiscussSearchSnippetBuilder.SplitHighlightSegments marks as matches of the query. A change to
 * the source text, the local query or the inherited query only sets a dirty flag and queues one
 * dispatcher callback at DataBind priority, so several changes in a row cause one rebuild. The
 * rebuild uses the local query, falls back to the inherited one, trims it, and does nothing when
 * both source and query equal those last rendered.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Themes;

namespace EVTAREL.Discuss.Controls;

public sealed class HighlightedSearchTextBlock : TextBlock
{
    public static readonly DependencyProperty SourceTextProperty =
        DependencyProperty.Register(
            nameof(SourceText),
            typeof(string),
            typeof(HighlightedSearchTextBlock),
            new FrameworkPropertyMetadata(
                string.Empty,
                FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsRender,
                OnSearchHighlightPropertyChanged));

    public static readonly DependencyProperty HighlightQueryProperty =
        DependencyProperty.Register(
            nameof(HighlightQuery),
            typeof(string),
            typeof(HighlightedSearchTextBlock),
            new FrameworkPropertyMetadata(
                string.Empty,
                FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsRender,
                OnSearchHighlightPropertyChanged));

    /// <summary>
    /// Registered with Inherits, so a value set on a container reaches every descendant. It is read
    /// only when HighlightQuery is empty.
    /// </summary>
    public static readonly DependencyProperty InheritedHighlightQueryProperty =
        DependencyProperty.RegisterAttached(
            "InheritedHighlightQuery",
            typeof(string),
            typeof(HighlightedSearchTextBlock),
            new FrameworkPropertyMetadata(
                string.Empty,
                FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits,
                OnInheritedHighlightQueryChanged));

    public static string GetInheritedHighlightQuery(DependencyObject element)
        => (string)element.GetValue(InheritedHighlightQueryProperty);

    /// <summary>
    /// This setter stores null as an empty string.
    /// </summary>
    public static void SetInheritedHighlightQuery(DependencyObject element, string value)
        => element.SetValue(InheritedHighlightQueryProperty, value ?? string.Empty);

    public string SourceText
    {
        get => (string)GetValue(SourceTextProperty);
        set => SetValue(SourceTextProperty, value);
    }

    public string HighlightQuery
    {
        get => (string)GetValue(HighlightQueryProperty);
        set => SetValue(HighlightQueryProperty, value);
    }

    /// <summary>
    /// Both start null, so the first rebuild always runs, even for empty text, because an ordinal
    /// compare of null with "" fails.
    /// </summary>
    private string? _lastRenderedSource;
    private string? _lastRenderedQuery;
    /// <summary>
    /// _inlinesDirty marks a pending change, and _inlinesQueued keeps at most one dispatcher
    /// callback outstanding.
    /// </summary>
    private bool _inlinesDirty;
    private bool _inlinesQueued;

    /// <summary>Test hook: how many times highlighted runs were rebuilt.</summary>
    internal int RebuildCountForTests { get; private set; }

    /// <summary>Test hook: synchronously rebuild highlight runs if a property update is queued.</summary>
    internal void FlushHighlightForTests() => EnsureInlinesUpToDate();

    private static void OnSearchHighlightPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is HighlightedSearchTextBlock tb)
            tb.MarkInlinesDirty();
    }

    private static void OnInheritedHighlightQueryChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is HighlightedSearchTextBlock tb)
            tb.MarkInlinesDirty();
    }

    private void MarkInlinesDirty()
    {
        _inlinesDirty = true;
        // The queued callback reads the current property values when it runs, so a second one is
        // not needed.
        if (_inlinesQueued)
            return;
        _inlinesQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.DataBind, new Action(EnsureInlinesUpToDate));
    }

    private void EnsureInlinesUpToDate()
    {
        // Cleared before the dirty check so a later change queues a new callback. The test flush
        // can run with nothing queued and returns at once if nothing is dirty.
        _inlinesQueued = false;
        if (!_inlinesDirty)
            return;
        _inlinesDirty = false;
        RebuildHighlightedInlines();
    }

    private void RebuildHighlightedInlines()
    {
        var source = SourceText ?? string.Empty;
        // Example: an empty HighlightQuery with an inherited " foo " gives "foo". A local query of
        // only spaces is not empty, so it hides the inherited query and trims to "", which leaves
        // the text plain.
        var query = (string.IsNullOrEmpty(HighlightQuery)
            ? GetInheritedHighlightQuery(this) ?? string.Empty
            : HighlightQuery).Trim();

        // A change that ends at the same source and query does not rebuild and does not raise
        // RebuildCountForTests.
        if (string.Equals(_lastRenderedSource, source, StringComparison.Ordinal)
            && string.Equals(_lastRenderedQuery, query, StringComparison.Ordinal))
        {
            return;
        }

        _lastRenderedSource = source;
        _lastRenderedQuery = query;
        RebuildCountForTests++;

        Inlines.Clear();
        if (source.Length == 0)
        {
            Text = string.Empty;
            return;
        }

        // With no query, or no case-insensitive occurrence of it, the text is shown plain and no
        // runs are built.
        if (query.Length == 0 || source.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0)
        {
            Text = source;
            return;
        }

        var segments = DiscussSearchSnippetBuilder.SplitHighlightSegments(source, query);
        // With an Application, SetResourceReference makes the runs follow later theme resource
        // changes. Without one, ThemePalette creates the brushes once.
        var hasApp = Application.Current != null;
        foreach (var (text, highlighted) in segments)
        {
            // Empty segments are skipped, so no empty Run is added.
            if (string.IsNullOrEmpty(text))
                continue;

            var run = new Run(text);
            if (highlighted)
            {
                run.FontWeight = FontWeights.Bold;
                if (hasApp)
                {
                    run.SetResourceReference(Run.ForegroundProperty, "Evtarel.Accent.Blue");
                    run.SetResourceReference(Run.BackgroundProperty, "Evtarel.Soft.BlueBg");
                }
                else
                {
                    run.Foreground = ThemePalette.CreateBrush("Evtarel.Accent.Blue");
                    run.Background = ThemePalette.CreateBrush("Evtarel.Soft.BlueBg");
                }
            }

            Inlines.Add(run);
        }
    }
}
