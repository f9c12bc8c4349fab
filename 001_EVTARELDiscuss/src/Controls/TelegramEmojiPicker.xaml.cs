/*
 * Renders an emoji picker whose body is rebuilt from a text signature of the active category tab,
 * the trimmed search text and the recent-emoji list, so nothing is redrawn when none of these
 * changed. Tab clicks, search edits (debounced), opening and resetting all end in
 * RebuildSectionsIfNeeded, which calls RebuildSections only when the signature differs. Category
 * sections and recent tiles are built once and moved back into SectionsHost on later renders,
 * while search results are built fresh each time. A tile click records the emoji through
 * EmojiCatalog and raises EmojiPicked with the emoji string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Controls {
    public partial class TelegramEmojiPicker : UserControl {
        /// <summary>
        /// Created the first time the "all" view has recents, then reused; its tiles are refilled
        /// on each render.
        /// </summary>
        private TextBlock _recentSectionHeader;
        private WrapPanel _recentSectionGrid;
        private System.Windows.Threading.DispatcherTimer _searchDebounceTimer;
        /// <summary>
        /// Signature of the last render; RebuildSections sets it in every branch, and it is
        /// compared with a freshly built one.
        /// </summary>
        private string _lastRenderedSignature;
        /// <summary>
        /// Built once per category key and reused across renders; with the case-insensitive
        /// comparer, "Work" and "work" share one entry.
        /// </summary>
        private readonly Dictionary<string, (TextBlock Header, WrapPanel Grid)> _cachedCategorySections
            = new Dictionary<string, (TextBlock Header, WrapPanel Grid)>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Recent tiles keyed by the exact emoji string, so an emoji that stays in the recent list
        /// keeps its Button.
        /// </summary>
        private readonly Dictionary<string, Button> _cachedRecentTiles
            = new Dictionary<string, Button>(StringComparer.Ordinal);

        /// <summary>Test hook: counts <see cref="RebuildSections"/> calls.</summary>
        internal int RebuildCountForTests { get; private set; }
        /// <summary>Test hook: counts <see cref="BuildEmojiTile"/> invocations.</summary>
        internal int TileAllocationCountForTests { get; private set; }

        /// <summary>
        /// Built once and sealed so every tile in every picker can share it; it has only a centered
        /// ContentPresenter, so tiles get no default button chrome and hover visuals come from the
        /// inner Border.
        /// </summary>
        private static readonly ControlTemplate SharedEmojiTileTemplate = CreateSharedEmojiTileTemplate();

        /// <summary>
        /// Raised with the picked emoji string after it has been recorded as recent.
        /// </summary>
        public event EventHandler<string> EmojiPicked;

        private string _activeCategory = "all";

        public TelegramEmojiPicker() {
            InitializeComponent();
            InitCategoryIcons();
            UpdateCategoryTabVisuals();

            // The first real render waits for Loaded; RebuildSectionsIfNeeded reads TxtEmojiSearch
            // and SectionsHost, which exist after InitializeComponent.
            Loaded += (_, _) => RebuildSectionsIfNeeded();

            // Stops a pending debounce so it does not rebuild while the control is unloaded.
            Unloaded += (_, _) => _searchDebounceTimer?.Stop();
        }

        /// <summary>
        /// Does not reset the category or the search; it redraws only if the signature changed
        /// since the last render, for example because recents changed.
        /// </summary>
        public void RefreshForOpen() {
            UpdateCategoryTabVisuals();
            RebuildSectionsIfNeeded();
            ScrollEmojis.ScrollToTop();
        }

        public void ResetSearch() {
            // Setting Text raises TextChanged, which rebuilds at once under the old category
            // because the query is now blank; the guard skips that when the box is already empty.
            if (!string.IsNullOrEmpty(TxtEmojiSearch.Text)) {
                TxtEmojiSearch.Text = string.Empty;
            }

            // Cancels a debounce started by earlier typing so it cannot fire after the reset.
            _searchDebounceTimer?.Stop();
            BtnClearSearch.Visibility = Visibility.Collapsed;
            _activeCategory = "all";
            UpdateCategoryTabVisuals();
            RebuildSectionsIfNeeded();
            ScrollEmojis.ScrollToTop();
        }

        private void InitCategoryIcons() {
            // While the engine warms up, the glyphs get emoji strings; afterwards they get a
            // drawing only when the engine returns a non-null one, and otherwise stay unset.
            if (ColorEmojiEngine.Instance.IsWarmingUp) {
                ImgCatReactions.Emoji = "\U0001F60A";
                ImgCatGestures.Emoji = "\U0001F44F";
                ImgCatWork.Emoji = "\U0001F6A7";
                return;
            }

            if (ColorEmojiEngine.Instance.TryGetDrawingImage("\U0001F60A", out var reactions) && reactions != null) {
                ImgCatReactions.SourceImage = reactions;
            }
            if (ColorEmojiEngine.Instance.TryGetDrawingImage("\U0001F44F", out var gestures) && gestures != null) {
                ImgCatGestures.SourceImage = gestures;
            }
            if (ColorEmojiEngine.Instance.TryGetDrawingImage("\U0001F6A7", out var work) && work != null) {
                ImgCatWork.SourceImage = work;
            }
        }

        private void CategoryTab_Click(object sender, RoutedEventArgs e) {
            // Tab keys come from the XAML Tag values ("all", "reactions", "gestures", "work"); a
            // button without a string Tag changes nothing.
            if (sender is Button btn && btn.Tag is string key && !string.IsNullOrEmpty(key)) {
                _activeCategory = key;
                UpdateCategoryTabVisuals();
                RebuildSectionsIfNeeded();
                ScrollEmojis.ScrollToTop();
            }
        }

        private void TxtEmojiSearch_TextChanged(object sender, TextChangedEventArgs e) {
            var q = TxtEmojiSearch.Text ?? string.Empty;
            BtnClearSearch.Visibility = string.IsNullOrWhiteSpace(q) ? Visibility.Collapsed : Visibility.Visible;

            // A blank query, or one typed before Loaded, is rendered at once, so clearing the box
            // shows the full view without the 90 ms delay.
            if (!IsLoaded || string.IsNullOrWhiteSpace(q)) {
                _searchDebounceTimer?.Stop();
                RebuildSectionsIfNeeded();
                ScrollEmojis.ScrollToTop();
                return;
            }

            // The timer is created lazily on first use and runs at Background priority on this
            // control's dispatcher.
            if (_searchDebounceTimer is null) {
                _searchDebounceTimer = new System.Windows.Threading.DispatcherTimer(
                    System.Windows.Threading.DispatcherPriority.Background, Dispatcher) {
                        Interval = TimeSpan.FromMilliseconds(90)
                    };
                // Stopping inside Tick makes each burst of typing produce one rebuild.
                _searchDebounceTimer.Tick += (_, _) => {
                    _searchDebounceTimer?.Stop();
                    RebuildSectionsIfNeeded();
                    ScrollEmojis.ScrollToTop();
                };
            }

            // Stop then Start restarts the 90 ms wait, so typing three letters 50 ms apart
            // triggers one rebuild 90 ms after the last one.
            _searchDebounceTimer.Stop();
            _searchDebounceTimer.Start();
        }

        private void BtnClearSearch_Click(object sender, RoutedEventArgs e) {
            // Sets the text only; TextChanged then hides this button and rebuilds.
            TxtEmojiSearch.Text = string.Empty;
            TxtEmojiSearch.Focus();
        }

        private void UpdateCategoryTabVisuals() {
            ApplyTabStyle(BtnCatAll, string.Equals(_activeCategory, "all", StringComparison.OrdinalIgnoreCase));
            ApplyTabStyle(BtnCatReactions, string.Equals(_activeCategory, "reactions", StringComparison.OrdinalIgnoreCase));
            ApplyTabStyle(BtnCatGestures, string.Equals(_activeCategory, "gestures", StringComparison.OrdinalIgnoreCase));
            ApplyTabStyle(BtnCatWork, string.Equals(_activeCategory, "work", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Active tabs use resource references so they follow theme changes; inactive tabs get
        /// fixed transparent background and border brushes, which replace those references.
        /// </summary>
        private void ApplyTabStyle(Button btn, bool active) {
            if (active) {
                btn.SetResourceReference(Control.BackgroundProperty, "Evtarel.Soft.BlueBg");
                btn.SetResourceReference(Control.BorderBrushProperty, "Evtarel.Border.BlueMedium");
                btn.SetResourceReference(Control.ForegroundProperty, "Evtarel.Accent.Blue");
            } else {
                btn.Background = Brushes.Transparent;
                btn.BorderBrush = Brushes.Transparent;
                btn.SetResourceReference(Control.ForegroundProperty, "Evtarel.Text.Secondary");
            }
        }

        /// <summary>
        /// Example: category "all", empty query and recents "x" then "y" give "all||||x|y"; a
        /// search "cat" on "work" gives "work||cat||".
        /// </summary>
        private string BuildRenderSignature(string query, IReadOnlyList<EmojiCatalogEntry> recents) {
            var recentSig = recents is { Count: > 0 }
                ? string.Join("|", recents.Select(r => r.Emoji))
                : string.Empty;
            return $"{_activeCategory}||{query}||{recentSig}";
        }

        internal void RebuildSectionsIfNeeded() {
            var q = (TxtEmojiSearch.Text ?? string.Empty).Trim();
            // Recents are read only for the unfiltered "all" view, the only view that shows them,
            // so their changes do not cause redraws elsewhere.
            var recents = string.IsNullOrEmpty(q) && string.Equals(_activeCategory, "all", StringComparison.OrdinalIgnoreCase)
                ? EmojiCatalog.GetRecentEntries() : null;
            var signature = BuildRenderSignature(q, recents);
            // An empty host always rebuilds even when the signature matches, for example when a
            // category yielded no entries.
            if (string.Equals(_lastRenderedSignature, signature, StringComparison.Ordinal)
                && SectionsHost.Children.Count > 0) {
                return;
            }

            RebuildSections();
        }

        internal void RebuildSections() {
            // Clear detaches every cached header, grid and tile from SectionsHost, so the branches
            // below can add them back.
            SectionsHost.Children.Clear();
            RebuildCountForTests++;

            var q = (TxtEmojiSearch.Text ?? string.Empty).Trim();
            if (!string.IsNullOrEmpty(q)) {
                // Passes null recents so the value matches what RebuildSectionsIfNeeded computes
                // for a non-empty query.
                _lastRenderedSignature = BuildRenderSignature(q, null);
                // Search honors the active tab; results are new tiles each time, not cached.
                var results = EmojiCatalog.Filter(q, _activeCategory);
                if (results.Count == 0) {
                    var empty = new TextBlock {
                        Text = "No matching emojis",
                        FontSize = 12,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Margin = new Thickness(0, 26, 0, 26)
                    };
                    empty.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Text.Muted");
                    SectionsHost.Children.Add(empty);
                } else {
                    AddSection("Search results", results);
                }
            } else if (string.Equals(_activeCategory, "all", StringComparison.OrdinalIgnoreCase)) {
                var recents = EmojiCatalog.GetRecentEntries();
                // Stored before the recent row is drawn; a later RecordRecent changes this
                // signature and forces a redraw.
                _lastRenderedSignature = BuildRenderSignature(string.Empty, recents);
                if (recents.Count > 0) {
                    AddOrReuseRecentSection(recents);
                }

                // Sections are added in EmojiCatalog.Categories order after the recent row.
                foreach (var category in EmojiCatalog.Categories) {
                    AddOrReuseCachedCategorySection(category.Key, category.Title);
                }
            } else {
                _lastRenderedSignature = BuildRenderSignature(string.Empty, null);
                // An unknown tab key falls back to the title "Emojis" and the raw key.
                var tabCat = EmojiCatalog.Categories.FirstOrDefault(c => string.Equals(c.Key, _activeCategory, StringComparison.OrdinalIgnoreCase));
                var title = tabCat?.Title ?? "Emojis";
                var key = tabCat?.Key ?? _activeCategory;
                AddOrReuseCachedCategorySection(key, title);
            }
        }

        /// <summary>
        /// On a cache miss the category's full entry list is fetched and built once; an empty
        /// category is neither cached nor shown, so it is queried again on every render.
        /// </summary>
        private void AddOrReuseCachedCategorySection(string categoryKey, string title) {
            if (!_cachedCategorySections.TryGetValue(categoryKey, out var cached)) {
                var entries = EmojiCatalog.Filter(null, categoryKey);
                if (entries.Count == 0) {
                    return;
                }

                cached = BuildSectionVisuals(title, entries, marginTop: 0);
                _cachedCategorySections[categoryKey] = cached;
            }

            // The top margin is reset on each reuse because position varies: 0 when first in the
            // host, 8 after recents or another section.
            cached.Header.Margin = new Thickness(4, SectionsHost.Children.Count == 0 ? 0 : 8, 4, 4);
            // A UIElement can belong to one panel only, so a cached element still attached
            // elsewhere is detached before being added.
            if (cached.Header.Parent is Panel hp) {
                hp.Children.Remove(cached.Header);
            }
            if (cached.Grid.Parent is Panel gp) {
                gp.Children.Remove(cached.Grid);
            }
            SectionsHost.Children.Add(cached.Header);
            SectionsHost.Children.Add(cached.Grid);
        }

        private void AddOrReuseRecentSection(IReadOnlyList<EmojiCatalogEntry> recents) {
            if (recents.Count == 0) {
                return;
            }

            if (_recentSectionHeader is null || _recentSectionGrid is null) {
                _recentSectionHeader = new TextBlock {
                    Text = "Recently used",
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold
                };
                _recentSectionHeader.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Text.Muted");
                _recentSectionGrid = new WrapPanel { Orientation = Orientation.Horizontal, ItemWidth = 38, ItemHeight = 38 };
            }

            _recentSectionHeader.Margin = new Thickness(4, SectionsHost.Children.Count == 0 ? 0 : 8, 4, 4);
            // Clearing first detaches the reused tiles, so they can be added again in current
            // recent order.
            _recentSectionGrid.Children.Clear();
            for (var i = 0; i < recents.Count; i++) {
                var entry = recents[i];
                if (!_cachedRecentTiles.TryGetValue(entry.Emoji, out var tile)) {
                    tile = BuildEmojiTile(entry);
                    _cachedRecentTiles[entry.Emoji] = tile;
                } else if (tile.Parent is Panel tileParent && tileParent != _recentSectionGrid) {
                    tileParent.Children.Remove(tile);
                }

                _recentSectionGrid.Children.Add(tile);
            }

            if (_recentSectionHeader.Parent is Panel headerParent) {
                headerParent.Children.Remove(_recentSectionHeader);
            }
            if (_recentSectionGrid.Parent is Panel gridParent) {
                gridParent.Children.Remove(_recentSectionGrid);
            }
            SectionsHost.Children.Add(_recentSectionHeader);
            SectionsHost.Children.Add(_recentSectionGrid);
        }

        /// <summary>
        /// Used only for search results; the top margin follows the same 0-or-8 rule as the cached
        /// sections.
        /// </summary>
        private void AddSection(string title, IReadOnlyList<EmojiCatalogEntry> entries) {
            if (entries.Count == 0) {
                return;
            }
            var (header, grid) = BuildSectionVisuals(title, entries, SectionsHost.Children.Count == 0 ? 0 : 8);
            SectionsHost.Children.Add(header);
            SectionsHost.Children.Add(grid);
        }

        private (TextBlock Header, WrapPanel Grid) BuildSectionVisuals(
            string title,
            IReadOnlyList<EmojiCatalogEntry> entries,
            double marginTop) {
            var header = new TextBlock {
                Text = title,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(4, marginTop, 4, 4)
            };
            header.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Text.Muted");
            var grid = new WrapPanel { Orientation = Orientation.Horizontal, ItemWidth = 38, ItemHeight = 38 };
            foreach (var entry in entries) {
                grid.Children.Add(BuildEmojiTile(entry));
            }
            return (header, grid);
        }

        private static ControlTemplate CreateSharedEmojiTileTemplate() {
            var template = new ControlTemplate(typeof(Button));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            template.VisualTree = content;
            template.Seal();
            return template;
        }

        /// <summary>
        /// Each tile is a 36 px Button with a 1 px margin, 38 px in total, matching the WrapPanel
        /// ItemWidth and ItemHeight of 38; it holds a 34 px round Border with a 22 px glyph.
        /// </summary>
        private Button BuildEmojiTile(EmojiCatalogEntry entry) {
            TileAllocationCountForTests++;

            FrameworkElement glyph;
            // Three sources in order: the emoji string while the engine warms up, the engine's
            // cached drawing, then plain text in an emoji font.
            if (ColorEmojiEngine.Instance.IsWarmingUp) {
                glyph = new ColorEmojiVectorGlyph {
                    Emoji = entry.Emoji,
                    Width = 22,
                    Height = 22,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
            } else if (ColorEmojiEngine.Instance.TryGetDrawingImage(entry.Emoji, out var cached) && cached != null) {
                glyph = new ColorEmojiVectorGlyph {
                    SourceImage = cached,
                    Width = 22,
                    Height = 22,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
            } else {
                var fallback = new TextBlock {
                    Text = entry.Emoji,
                    FontFamily = new FontFamily("Segoe UI Emoji, Segoe UI"),
                    FontSize = 17,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                TextOptions.SetTextFormattingMode(fallback, TextFormattingMode.Ideal);
                glyph = fallback;
            }

            // The Border carries hover visuals, and its center origin makes the scale grow evenly
            // from the middle.
            var inner = new Border {
                Width = 34,
                Height = 34,
                CornerRadius = new CornerRadius(17),
                Background = Brushes.Transparent,
                Child = glyph,
                RenderTransformOrigin = new Point(0.5, 0.5)
            };

            var button = new Button {
                Width = 36,
                Height = 36,
                Margin = new Thickness(1),
                Padding = new Thickness(0),
                Tag = entry.Emoji,
                ToolTip = entry.Label,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Content = inner,
                Template = SharedEmojiTileTemplate
            };

            // Handlers are the instance methods, so a tile raises events on the picker that built
            // it.
            button.MouseEnter += EmojiTile_MouseEnter;
            button.MouseLeave += EmojiTile_MouseLeave;
            button.Click += EmojiTile_Click;
            return button;
        }

        private void EmojiTile_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e) {
            if (sender is not Button btn || btn.Content is not Border b) {
                return;
            }

            // Scaling 1.16 turns the 34 px circle into about 39.4 px, larger than the 36 px
            // button, without changing layout.
            b.SetResourceReference(Border.BackgroundProperty, "Evtarel.Surface.Hover");
            // The ScaleTransform is created on the first hover and then changed in place.
            if (b.RenderTransform is not ScaleTransform scale) {
                scale = new ScaleTransform(1.16, 1.16);
                b.RenderTransform = scale;
            } else {
                scale.ScaleX = 1.16;
                scale.ScaleY = 1.16;
            }
        }

        private void EmojiTile_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e) {
            if (sender is not Button btn || btn.Content is not Border b) {
                return;
            }

            // Leaving sets a plain transparent brush, replacing the hover resource reference, and
            // returns the scale to 1.
            b.Background = Brushes.Transparent;
            if (b.RenderTransform is ScaleTransform scale) {
                scale.ScaleX = 1;
                scale.ScaleY = 1;
            }
        }

        private void EmojiTile_Click(object sender, RoutedEventArgs e) {
            if (sender is Button btn && btn.Tag is string s && !string.IsNullOrEmpty(s)) {
                // Marked handled so the Click does not bubble to the picker's ancestors.
                e.Handled = true;
                // Recorded before EmojiPicked is raised, so the recent list already includes the
                // emoji when the host handles the event.
                EmojiCatalog.RecordRecent(s);
                EmojiPicked?.Invoke(this, s);
            }
        }
    }
}
