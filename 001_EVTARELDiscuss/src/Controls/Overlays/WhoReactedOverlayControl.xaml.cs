/*
 * Shows who reacted to a message and lets the user filter the list by emoji. OpenReactions, or
 * LoadReactions on its own, stores a map from emoji to reactor entries and an optional id-to-name
 * lookup, sets the title total, rebuilds the tabs and renders rows into the collection bound to
 * LstReactors. Clicking a tab sets _selectedEmoji, restyles every tab and re-renders from the
 * stored map. The close button and backdrop only raise CloseRequested, so the host then calls
 * ResetStateOnClose to hide the overlay and drop the data; unloading the control also drops it.
 */
using System.Windows;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;
using System.Collections.Generic;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Controls.Overlays;

/// <summary>
/// One list row; the XAML shows HandleSubtitle only while HasDistinctHandle is true.
/// </summary>
public sealed class WhoReactedRowVm
{
    public string DisplayName { get; init; } = string.Empty;
    public string HandleSubtitle { get; init; } = string.Empty;
    public bool HasDistinctHandle { get; init; }
    public string Emoji { get; init; } = string.Empty;
}

public partial class WhoReactedOverlayControl : UserControl
{
    /// <summary>
    /// Emoji key to raw reactor entries, compared ordinally so emoji sequences that differ in any
    /// code unit stay separate; LoadReactions keeps the caller's dictionary itself, not a copy.
    /// </summary>
    private Dictionary<string, List<string>> _reactions = new(StringComparer.Ordinal);
    /// <summary>
    /// Case-insensitive, so a reactor id "Sam" still finds a name stored under "sam".
    /// </summary>
    private Dictionary<string, string> _displayNames = new(StringComparer.OrdinalIgnoreCase);
    private readonly RangeObservableCollection<WhoReactedRowVm> _rows = new();

    /// <summary>
    /// Tabs in creation order: All first with an empty filter, then one per non-empty emoji list in
    /// dictionary order.
    /// </summary>
    private readonly List<(string EmojiFilter, Button Button)> _tabButtons = [];
    /// <summary>
    /// Empty means the All tab, so no rows are filtered out.
    /// </summary>
    private string _selectedEmoji = string.Empty;

    public WhoReactedOverlayControl()
    {
        InitializeComponent();
        LstReactors.ItemsSource = _rows;
        // Clears the data on unload as well, in case the host removes the control without calling
        // ResetStateOnClose.
        Unloaded += (_, _) => ClearRetainedReactions();
    }

    internal void OpenReactions(
        Dictionary<string, List<string>> reactions,
        IReadOnlyDictionary<string, string>? displayNameLookup = null)
    {
        // The data is loaded before the overlay is made visible and animated.
        LoadReactions(reactions, displayNameLookup);
        WhoReactedOverlay.Visibility = Visibility.Visible;
        DiscussMotionHelper.AnimateModalOpen(WhoReactedCard, WhoReactedOverlay, 8);
    }

    internal void LoadReactions(
        Dictionary<string, List<string>> reactions,
        IReadOnlyDictionary<string, string>? displayNameLookup = null)
    {
        // A null map becomes an empty one so the sums and loops below need no null checks.
        _reactions = reactions ?? new Dictionary<string, List<string>>(StringComparer.Ordinal);
        // The lookup is copied into a case-insensitive dictionary; with no lookup every row falls
        // back to the bare user id.
        _displayNames = displayNameLookup != null
            ? new Dictionary<string, string>(displayNameLookup, StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Every load starts on the All tab.
        _selectedEmoji = string.Empty;

        // Null lists count as zero, and blank entries that RenderRows skips are still counted, so
        // the title can exceed the rows shown; lists of 2 and 1 give "3 Reactions", and exactly 1
        // gives the singular.
        var total = _reactions.Values.Sum(v => v?.Count ?? 0);
        TxtTitle.Text = total == 1 ? "1 Reaction" : $"{total} Reactions";

        BuildTabs();
        RenderRows();
    }

    internal void ResetStateOnClose()
    {
        DiscussMotionHelper.ResetMotionState(WhoReactedCard, WhoReactedOverlay);
        WhoReactedOverlay.Visibility = Visibility.Collapsed;
        ClearRetainedReactions();
    }

    private void ClearRetainedReactions()
    {
        _rows.Clear();
        _reactions = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        _displayNames.Clear();
        _tabButtons.Clear();
        PnlEmojiTabs.Children.Clear();
        _selectedEmoji = string.Empty;
    }

    /// <summary>
    /// Test hook: the buttons in tab order.
    /// </summary>
    internal IReadOnlyList<Button> TabButtonsForTests =>
        _tabButtons.Select(t => t.Button).ToList();

    /// <summary>
    /// Test hook that does what a tab click does without raising Click; null selects All.
    /// </summary>
    internal void SelectTabForTests(string emojiFilter)
    {
        _selectedEmoji = emojiFilter ?? string.Empty;
        UpdateTabStyles();
        RenderRows();
    }

    private void BuildTabs()
    {
        PnlEmojiTabs.Children.Clear();
        _tabButtons.Clear();

        var totalCount = _reactions.Values.Sum(v => v?.Count ?? 0);
        AddTab($"All ({totalCount})", string.Empty, totalCount);

        foreach (var kvp in _reactions)
        {
            // Emoji with null or empty lists get no tab.
            if (kvp.Value == null || kvp.Value.Count == 0) continue;
            AddTab($"{kvp.Key} {kvp.Value.Count}", kvp.Key, kvp.Value.Count);
        }

        UpdateTabStyles();
    }

    /// <summary>
    /// For emoji tabs the label is unused; the button shows the glyph and the count, while the All
    /// tab shows the label text.
    /// </summary>
    private void AddTab(string label, string emojiFilter, int count)
    {
        object? content;
        if (!string.IsNullOrEmpty(emojiFilter))
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            sp.Children.Add(new ColorEmojiVectorGlyph
            {
                Emoji = emojiFilter,
                Width = 15,
                Height = 15,
                Margin = new Thickness(0, 0, 5, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            sp.Children.Add(new TextBlock { Text = count.ToString(), VerticalAlignment = VerticalAlignment.Center });
            content = sp;
        }
        else
        {
            content = label;
        }

        var button = new Button
        {
            Content = content,
            Height = 28,
            Padding = new Thickness(10, 0, 10, 0),
            Margin = new Thickness(0, 0, 6, 6),
            FontSize = 12,
            Cursor = Cursors.Hand
        };
        // Emoji tabs get a spoken name such as "Filter by <emoji> (2)", since their visible
        // content is a glyph.
        System.Windows.Automation.AutomationProperties.SetName(
            button,
            string.IsNullOrEmpty(emojiFilter)
                ? label
                : $"Filter by {emojiFilter} ({count})");

        // Each handler captures its own emojiFilter, so the All tab selects the empty string.
        button.Click += (_, _) =>
        {
            _selectedEmoji = emojiFilter;
            UpdateTabStyles();
            RenderRows();
        };

        _tabButtons.Add((emojiFilter, button));
        PnlEmojiTabs.Children.Add(button);
    }

    private void UpdateTabStyles()
    {
        // Looked up on every call; a missing resource yields null, which leaves the button on its
        // default style.
        var blueStyle = TryFindResource("BluePillButtonStyle") as Style;
        var defaultStyle = TryFindResource("PillButtonStyle") as Style;

        foreach (var (emojiFilter, button) in _tabButtons)
        {
            var isSelected = string.Equals(_selectedEmoji, emojiFilter, StringComparison.Ordinal);
            button.Style = isSelected ? blueStyle : defaultStyle;
        }
    }

    private void RenderRows()
    {
        var rows = new List<WhoReactedRowVm>();

        foreach (var kvp in _reactions)
        {
            if (!string.IsNullOrEmpty(_selectedEmoji)
                && !string.Equals(kvp.Key, _selectedEmoji, StringComparison.Ordinal))
                continue;

            if (kvp.Value == null) continue;

            foreach (var val in kvp.Value)
            {
                if (string.IsNullOrWhiteSpace(val)) continue;

                // Trims and drops every leading @, so "  @@sam " becomes "sam".
                var userId = val.Trim().TrimStart('@');
                // A blank mapped name is ignored and the id is shown instead.
                var displayName = _displayNames.TryGetValue(userId, out var mapped)
                    && !string.IsNullOrWhiteSpace(mapped)
                    ? mapped.Trim()
                    : userId;

                var handleSubtitle = "@" + userId;
                // Case-insensitive: name "Sam" for id "sam" hides the subtitle, while "Sam Lee"
                // shows "@sam" under it.
                var hasDistinctHandle = !string.Equals(displayName, userId, StringComparison.OrdinalIgnoreCase);

                rows.Add(new WhoReactedRowVm
                {
                    DisplayName = displayName,
                    HandleSubtitle = handleSubtitle,
                    HasDistinctHandle = hasDistinctHandle,
                    Emoji = kvp.Key
                });
            }
        }

        // All rows go in through one ReplaceRange call on each render.
        _rows.ReplaceRange(rows);
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke();

    private void Backdrop_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only a left click on the dimmed border itself closes, not a click on anything inside it.
        if (e.ChangedButton == MouseButton.Left && ReferenceEquals(e.OriginalSource, WhoReactedOverlay))
            CloseRequested?.Invoke();
    }

    /// <summary>
    /// Marks clicks inside the card as handled so they stop before the backdrop handler.
    /// </summary>
    private void Card_MouseDown(object sender, MouseButtonEventArgs e) => e.Handled = true;

    /// <summary>
    /// The control never hides itself here; subscribers should call ResetStateOnClose.
    /// </summary>
    public event Action? CloseRequested;
}
