/*
 * Builds the quick-emoji row and the expandable emoji catalog inside a message's context menu, and
 * runs the in-chat thread search panel. PopulateQuickReactionBar runs on every menu open. It
 * decides whether reactions are offered and works out which emojis the viewer already chose. It
 * stores the menu, the message and that set in shared fields, then reuses or rebuilds the row's
 * buttons. The expand button builds the catalog lazily through
 * EnsureExtendedReactionCategoriesBuilt, which reads those shared fields and a dirty flag. Every
 * button comes from BuildQuickReactionButton and carries a ReactionButtonMeta in its Tag, which
 * the hover, tooltip and click handlers read back. The thread search handlers change filter
 * fields, then refresh the chips, the filter button styles and the results, in that order.
 */
using System.Collections.Concurrent;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Shapes;
using EVTAREL.Discuss.Controls;
using EVTAREL.Discuss.Data;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using Windows.Media.Ocr;

namespace EVTAREL.Discuss
{
    public partial class MainWindow : Window
    {
        // ──────────────────────────────────────────────────────────
        // Quick-emoji reaction row inside the message context menu
        // ──────────────────────────────────────────────────────────

        #region Quick-reaction & full-emoji context-menu helpers (blue-ring)

        private void PopulateQuickReactionBar(ContextMenu menu, DiscussMessageItem? msg)
        {
            // Without a template there are no named parts to look up. ApplyTemplate makes sure the
            // parts exist before FindName is called.
            if (menu.Template == null) return;
            menu.ApplyTemplate();

            // Only the host and the row are required. The expand button, chevron, more panel and
            // categories panel are optional, and every later use of them is null-checked.
            var host = menu.Template.FindName("PART_QuickReactionHost", menu) as FrameworkElement;
            var row  = menu.Template.FindName("PART_QuickReactionRow",  menu) as WrapPanel;
            var expandBtn = menu.Template.FindName("PART_ExpandReactionsBtn", menu) as Button;
            var chevron = menu.Template.FindName("PART_ExpandReactionsChevron", menu) as System.Windows.Shapes.Path;
            var morePanel = menu.Template.FindName("PART_MoreReactionPanel", menu) as FrameworkElement;
            var moreCategories = menu.Template.FindName("PART_MoreReactionCategories", menu) as StackPanel;

            if (host == null || row == null) return;

            // Reactions are offered only for a stored (Id above zero), non-deleted, non-call
            // message that the viewer may react to and that is fully sent. For example, a message
            // with Id 0, or one still pending delivery, collapses the whole row.
            var visible =
                msg != null &&
                msg.Id > 0 &&
                !msg.IsDeleted &&
                !msg.IsCallMessage &&
                msg.CanReactToMessage &&
                msg.DeliveryState == MessageDeliveryState.Sent;
            host.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            // Every open starts collapsed, with the down chevron and the "More reactions" tooltip,
            // so the expander never reappears in the state a previous open left it in.
            if (morePanel != null) morePanel.Visibility = Visibility.Collapsed;
            if (chevron != null && TryFindResource("GeoChevronDown") is Geometry chevronDown) chevron.Data = chevronDown;
            if (expandBtn != null) expandBtn.ToolTip = "More reactions";
            // Template parts are recreated by ApplyTemplate on every menu open. Null stale
            // references here so no post-close state is mirrored back onto
            // (now discarded) control instances.
            if (!visible || msg == null)
            {
                _activeReactionMenu = null;
                _activeReactionMenuMsg = null;
                _activeReactionMenuActiveEmojis = null;
                return;
            }

            // Precompute which emojis the logged-in viewer has already reacted with.
            var viewer = (_authUsername ?? _session.Auth.Username ?? string.Empty).Trim().TrimStart('@');
            // An emoji is active if its chip is flagged as chosen by me or, as a fallback, the
            // viewer's name is in the chip's Users list, compared without case. The viewer name is
            // trimmed and stripped of leading '@', so "@Alex " matches "alex". An empty viewer
            // name turns the fallback off. The set compares ordinally because emojis are matched
            // as exact strings.
            var activeSet = new HashSet<string>(
                msg.OwnReactionChips
                    .Where(c => c.IsChosenByMe || (!string.IsNullOrEmpty(viewer) && c.Users.Any(u => string.Equals(u, viewer, StringComparison.OrdinalIgnoreCase))))
                    .Select(c => c.Emoji),
                StringComparer.Ordinal);

            // The click handler and the extended catalog read these fields later. Setting the
            // dirty flag makes already-built catalog buttons re-check their highlight against this
            // new set the next time the panel is expanded.
            _activeReactionMenu = menu;
            _activeReactionMenuMsg = msg;
            _activeReactionMenuActiveEmojis = activeSet;
            _moreReactionHighlightsDirty = true;
            // When this open's template supplies a different categories panel, the built flag is
            // recomputed from whether that panel already has children. If it is empty, button
            // references from the old panel are dropped, so a highlight refresh never touches
            // discarded buttons.
            if (!ReferenceEquals(_activeMoreReactionCategoriesPanel, moreCategories))
            {
                _activeMoreReactionCategoriesPanel = moreCategories;
                _moreReactionCategoriesBuilt = moreCategories != null && moreCategories.Children.Count > 0;
                if (!_moreReactionCategoriesBuilt) _extendedReactionButtons.Clear();
            }

            // Site poll messages define their own option emoji. Always include
            // that poll keycap row first (poll-specific order), then fill the
            // rest with the default quick reactions.
            const int QuickReactionSlots = 11;
            string poolSource = msg.Content ?? string.Empty;
            var quickOrder = new List<string>(4);
            // Only content containing "SITE POLL:", in any case, adds poll keycaps. Each line is
            // trimmed, and the first entry of PollKeycaps that the line starts with is added once,
            // keeping the order of the lines.
            if (poolSource.Contains("SITE POLL:", StringComparison.OrdinalIgnoreCase))
            {
                // Parse each option line's leading keycap.
                foreach (var rawLine in poolSource.Split('\n'))
                {
                    var line = rawLine.Trim();
                    // Lines starting with '_' must not create a duplicate quick-bar button.
                    if (line.StartsWith("_", StringComparison.Ordinal)) continue;
                    foreach (var cap in PollKeycaps)
                    {
                        if (line.StartsWith(cap, StringComparison.Ordinal) &&
                            !quickOrder.Contains(cap, StringComparer.Ordinal))
                        {
                            quickOrder.Add(cap);
                            // Only the first matching keycap of a line is taken, even if several
                            // entries of PollKeycaps would match.
                            break;
                        }
                    }
                }
            }
            // The final order is poll keycaps first, then each default quick reaction not already
            // present. A keycap that is also a default is not repeated, so the button count varies
            // with the number of poll options.
            var quick = new List<string>(QuickReactionSlots);
            foreach (var cap in quickOrder) quick.Add(cap);
            foreach (var e in DiscussReactionChipItem.QuickReactions)
            {
                if (!quick.Contains(e, StringComparer.Ordinal))
                {
                    quick.Add(e);
                }
            }

            // Reuse needs the same count and, at every position, a Button whose meta emoji equals
            // quick[i]. Any mismatch, such as switching between a poll message and a plain one,
            // rebuilds the whole row.
            var buttonCount = quick.Count;
            // Reuse the existing quick buttons across menu opens when the emoji
            // sequence is unchanged; only the highlight state is refreshed.
            bool reuse = row.Children.Count == buttonCount;
            if (reuse)
            {
                for (int i = 0; i < buttonCount; i++)
                {
                    if (row.Children[i] is not Button btn) { reuse = false; break; }
                    if (btn.Tag is not ReactionButtonMeta existing ||
                        !string.Equals(existing.Emoji, quick[i], StringComparison.Ordinal))
                    {
                        reuse = false;
                        break;
                    }
                }
            }

            if (reuse)
            {
                for (int i = 0; i < buttonCount; i++)
                {
                    var meta = (ReactionButtonMeta)((Button)row.Children[i]).Tag;
                    // On the reuse path only the highlight changes. The Tag cast is safe because
                    // the check above confirmed every child's meta.
                    UpdateReactionButtonHighlight(meta, activeSet.Contains(meta.Emoji));
                }
            }
            else
            {
                // Rebuilding drops the old buttons, along with their handlers and tooltips, and
                // creates one fresh button per emoji in the order of quick.
                row.Children.Clear();
                foreach (var emo in quick)
                {
                    var btn = BuildQuickReactionButton(emo, activeSet.Contains(emo));
                    row.Children.Add(btn);
                }
            }

            // The "wired" Tag records that this button instance already has its Click handler, so
            // reopening the menu on the same template does not stack handlers. The lambda captures
            // the panel, categories and chevron of this open.
            if (expandBtn != null && morePanel != null && moreCategories != null && expandBtn.Tag == null)
            {
                expandBtn.Tag = "wired";
                expandBtn.Click += (_, ev) =>
                {
                    // Marking the routed click handled stops it from travelling further up the
                    // element tree.
                    ev.Handled = true;
                    // The panel toggles. The catalog is built or re-highlighted only when opening;
                    // closing just collapses it.
                    var opening = morePanel.Visibility != Visibility.Visible;
                    if (opening)
                    {
                        EnsureExtendedReactionCategoriesBuilt(moreCategories);
                    }
                    morePanel.Visibility = opening ? Visibility.Visible : Visibility.Collapsed;
                    expandBtn.ToolTip = opening ? "Fewer reactions" : "More reactions";
                    if (chevron != null && TryFindResource(opening ? "GeoChevronUp" : "GeoChevronDown") is Geometry openChevron)
                    {
                        chevron.Data = openChevron;
                    }
                };
            }
        }

        /// <summary>
        /// Either builds the whole categorized catalog into the given panel or, if it already
        /// exists, only refreshes highlights when a newer menu open set the dirty flag. Highlights
        /// come from the active-emoji set stored by PopulateQuickReactionBar; when that set is
        /// null, nothing is highlighted.
        /// </summary>
        private void EnsureExtendedReactionCategoriesBuilt(StackPanel moreCategories)
        {
            // Build the extended catalog once, then only refresh highlight state
            // (flagged dirty by the quick row rebuild, which owns the active-emoji set).
            var activeSet = _activeReactionMenuActiveEmojis;

            // A full build also happens if the panel was emptied after being built. Clearing both
            // the panel and the button list first prevents duplicate headings and stale
            // references.
            if (!_moreReactionCategoriesBuilt || moreCategories.Children.Count == 0)
            {
                moreCategories.Children.Clear();
                _extendedReactionButtons.Clear();

                // Entries are grouped in the order of EmojiCatalog.Categories, matching category
                // keys without case. A category with no entries gets no heading, and an entry
                // whose key matches no category is never shown.
                var entries = EmojiCatalog.GetExtendedReactionEntries(DiscussReactionChipItem.QuickReactions);
                foreach (var cat in EmojiCatalog.Categories)
                {
                    var rows = entries.Where(entry => string.Equals(entry.CategoryKey, cat.Key, StringComparison.OrdinalIgnoreCase)).ToList();
                    if (rows.Count == 0) continue;

                    // The first heading has no top margin; each later heading gets 6 pixels of
                    // space above it to separate it from the previous grid.
                    var title = new TextBlock
                    {
                        Text = cat.Title,
                        FontSize = 10.5,
                        FontWeight = FontWeights.SemiBold,
                        Margin = new Thickness(4, moreCategories.Children.Count == 0 ? 0 : 6, 4, 3),
                    };
                    title.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Text.Muted");
                    moreCategories.Children.Add(title);

                    // Each 34×34 cell holds a 30×30 pill plus a 1-pixel button margin on every
                    // side (32), leaving 1 spare pixel per side.
                    var wrap = new WrapPanel
                    {
                        Orientation = Orientation.Horizontal,
                        ItemWidth = 34,
                        ItemHeight = 34,
                    };

                    foreach (var entry in rows)
                    {
                        var isChosenByMe = activeSet != null && activeSet.Contains(entry.Emoji);
                        var btn = BuildQuickReactionButton(entry.Emoji, isChosenByMe);
                        _extendedReactionButtons.Add(btn);
                        wrap.Children.Add(btn);
                    }

                    moreCategories.Children.Add(wrap);
                }

                // After a full build the highlights already match the current set, so the dirty
                // flag is cleared as well.
                _moreReactionCategoriesBuilt = true;
                _moreReactionHighlightsDirty = false;
            }
            else if (_moreReactionHighlightsDirty)
            {
                // This refresh runs only after a new menu open marked the set as changed.
                // Expanding again within the same open does nothing.
                foreach (var btn in _extendedReactionButtons)
                {
                    if (btn.Tag is ReactionButtonMeta meta)
                    {
                        UpdateReactionButtonHighlight(meta, activeSet != null && activeSet.Contains(meta.Emoji));
                    }
                }
                _moreReactionHighlightsDirty = false;
            }
        }

        /// <summary>
        /// The hover scale is always reset. Brushes are touched only when the chosen state actually
        /// changes. Resource references make the tint follow theme changes, and unchosen pills
        /// return to transparent with no border.
        /// </summary>
        private static void UpdateReactionButtonHighlight(ReactionButtonMeta meta, bool isChosenByMe)
        {
            // A recycled menu could otherwise keep an old button's hover scale.
            meta.HoverScale.ScaleX = 1.0;
            meta.HoverScale.ScaleY = 1.0;
            if (meta.IsChosenByMe == isChosenByMe) return;
            meta.IsChosenByMe = isChosenByMe;
            meta.PillBorder.BorderThickness = new Thickness(isChosenByMe ? 1 : 0);
            if (isChosenByMe)
            {
                meta.PillBorder.SetResourceReference(Border.BackgroundProperty, "Evtarel.Soft.BlueBg");
                meta.PillBorder.SetResourceReference(Border.BorderBrushProperty, "Evtarel.Accent.Blue");
            }
            else
            {
                meta.PillBorder.Background = Brushes.Transparent;
                meta.PillBorder.BorderBrush = Brushes.Transparent;
            }
        }

        private Button BuildQuickReactionButton(string emoji, bool isChosenByMe)
        {
            // Prefer the vector Twemoji glyph from ColorEmojiEngine; fall back to a
            // plain Segoe UI Emoji TextBlock when no drawing is available.
            FrameworkElement emojiElement;
            DrawingImage? emojiImage = null;
            // A vector glyph is used only when the engine reports success with a non-null drawing.
            // Otherwise emojiImage stays null, which later stops the rich tooltip from being
            // built.
            if (ColorEmojiEngine.Instance.TryGetDrawingImage(emoji, out var drawing) && drawing != null)
            {
                emojiImage = drawing;
                emojiElement = new ColorEmojiVectorGlyph
                {
                    SourceImage = drawing,
                    Width = 21,
                    Height = 21,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
            }
            else
            {
                var fallback = new TextBlock
                {
                    Text = emoji,
                    FontFamily = new FontFamily("Segoe UI Emoji, Segoe UI"),
                    FontSize = 15.0,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                TextOptions.SetTextFormattingMode(fallback, TextFormattingMode.Ideal);
                emojiElement = fallback;
            }

            // One ScaleTransform per button, centred at (0.5, 0.5) so the hover growth expands
            // from the middle. It is stored in meta so the handlers and the highlight reset can
            // reach it.
            var hoverScale = new ScaleTransform(1.0, 1.0);
            emojiElement.RenderTransformOrigin = new Point(0.5, 0.5);
            emojiElement.RenderTransform = hoverScale;

            // Transparent by default; the block below applies the blue tint if
            // the viewer already reacted with this emoji.
            var pill = new Border
            {
                Width = 30,
                Height = 30,
                CornerRadius = new CornerRadius(15),
                Background = Brushes.Transparent,
                BorderBrush = Brushes.Transparent,
                BorderThickness = new Thickness(isChosenByMe ? 1 : 0),
                Child = emojiElement
            };

            if (isChosenByMe)
            {
                // Subtle blue tint + accent border marks "my existing reaction".
                pill.SetResourceReference(Border.BackgroundProperty, "Evtarel.Soft.BlueBg");
                pill.SetResourceReference(Border.BorderBrushProperty, "Evtarel.Accent.Blue");
            }

            // The meta in Tag is the only per-button state. Every handler recovers it with a type
            // test and returns if it is missing.
            var meta = new ReactionButtonMeta
            {
                Emoji = emoji,
                PillBorder = pill,
                HoverScale = hoverScale,
                EmojiImage = emojiImage,
                IsChosenByMe = isChosenByMe,
            };

            // All buttons share one control template. The margin of 1 is part of the 34-pixel cell
            // arithmetic used in the extended grid.
            var btn = new Button
            {
                Content = pill,
                Tag = meta,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                Margin = new Thickness(1),
                Cursor = Cursors.Hand,
                ToolTip = "React with " + emoji,
                Template = SharedQuickReactionButtonTemplate
            };

            // The handlers are named methods rather than closures, so buttons capture no per-open
            // state. The click handler reads the current target from the shared fields instead.
            btn.ToolTipOpening += OnReactionButtonToolTipOpening;
            btn.MouseEnter += OnReactionButtonMouseEnter;
            btn.MouseLeave += OnReactionButtonMouseLeave;
            btn.Click += OnReactionButtonClick;

            return btn;
        }

        // Each button starts with a plain string tooltip; the rich tooltip
        // (text + vector glyph) is built only on the first hover.
        private static void OnReactionButtonToolTipOpening(object sender, ToolTipEventArgs e)
        {
            // The rich tooltip is built at most once per button. Without a vector image the plain
            // string tooltip stays in place.
            if (sender is not Button btn || btn.Tag is not ReactionButtonMeta meta) return;
            if (meta.RichToolTipBuilt || meta.EmojiImage == null) return;
            meta.RichToolTipBuilt = true;

            var emojiGlyph = new ColorEmojiVectorGlyph
            {
                SourceImage = meta.EmojiImage,
                Width = 14,
                Height = 14,
                Margin = new Thickness(5, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };

            var sp = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                UseLayoutRounding = true,
                SnapsToDevicePixels = true
            };
            sp.Children.Add(new TextBlock { Text = "React with", VerticalAlignment = VerticalAlignment.Center });
            sp.Children.Add(emojiGlyph);

            // Replacing the tooltip with a StackPanel shows the text followed by a 14-pixel glyph
            // from this hover onward.
            btn.ToolTip = sp;
        }

        private static void OnReactionButtonMouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not ReactionButtonMeta meta) return;
            // A scale of 1.18 grows the 21-pixel glyph to about 24.8 pixels inside its 30-pixel
            // pill. The hover background applies only to unchosen buttons, so a chosen button
            // keeps its blue tint.
            meta.HoverScale.ScaleX = 1.18;
            meta.HoverScale.ScaleY = 1.18;
            if (!meta.IsChosenByMe)
            {
                meta.PillBorder.SetResourceReference(Border.BackgroundProperty, "Evtarel.Surface.Hover");
            }
        }

        private static void OnReactionButtonMouseLeave(object sender, MouseEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not ReactionButtonMeta meta) return;
            meta.HoverScale.ScaleX = 1.0;
            meta.HoverScale.ScaleY = 1.0;
            if (!meta.IsChosenByMe)
            {
                // Chosen buttons keep their tint on leave; only unchosen ones return to
                // transparent.
                meta.PillBorder.Background = Brushes.Transparent;
            }
        }

        /// <summary>
        /// This is an async void event handler, so every failure of the toggle is caught here
        /// rather than escaping to the dispatcher.
        /// </summary>
        private async void OnReactionButtonClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (sender is not Button btn || btn.Tag is not ReactionButtonMeta meta) return;

            // The target message is read before the menu is closed, fixing the message this click
            // applies to.
            var msg = _activeReactionMenuMsg;
            // The menu is a light-dismiss popup; close it before dispatching the toggle.
            if (_activeReactionMenu != null) _activeReactionMenu.IsOpen = false;
            // The emoji is recorded as recent even when no message is attached.
            EmojiCatalog.RecordRecent(meta.Emoji);
            if (msg == null) return;

            try
            {
                // The toggle is never cancelled. A failure is logged and its message is shown as
                // an error toast.
                await _session.ToggleReactionAsync(msg, meta.Emoji, CancellationToken.None);
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("MainWindow.QuickReactionsAndEmoji", "OnReactionButtonClick", ex, null);
                ShowChatToast(ex.Message, true);
            }
        }

        #endregion

        /// <summary>
        /// Composer popups are hidden even when no dialog is open. A recording in progress is
        /// cancelled before the dialog is cleared, and the focus move is deferred and re-checks
        /// visibility because the pane may be hidden by then.
        /// </summary>
        private void ExitActiveChatScreen()
        {
            HideComposerFormattingPopups();
            if (_session.SelectedDialog == null) return;
            if (_voiceRecorderService.State != VoiceRecordingState.Idle)
                CancelVoiceRecordingUi(true, null);
            HideStickyDatePill(true);
            _session.ClearSelectedDialog();
            Dispatcher.InvokeAsync(() => { if (RightChatPane.IsVisible) RightChatPane.Focus(); },
                DispatcherPriority.Input);
        }

        #region Thread search
        /// <summary>
        /// A single button toggles the panel, using its current visibility as the state.
        /// </summary>
        private void BtnToggleThreadSearch_Click(object sender, RoutedEventArgs e)
        {
            if (PnlThreadSearch.Visibility == Visibility.Visible)
                CloseThreadSearchPanel();
            else
                OpenThreadSearchPanel();
        }

        private void BtnCloseThreadSearch_Click(object sender, RoutedEventArgs e)
            => CloseThreadSearchPanel();

        /// <summary>
        /// Opening requires a selected dialog. The UI pieces are refreshed in the same order the
        /// filter handlers use, and focus is deferred to Input priority so the just-shown text box
        /// can accept it.
        /// </summary>
        private void OpenThreadSearchPanel()
        {
            if (_session.SelectedDialog == null) return;
            PnlThreadSearch.Visibility = Visibility.Visible;
            RefreshAutoTranslateBarUi(false);
            UpdateThreadSearchChipsUi();
            UpdateThreadSearchFilterButtonStyles();
            RefreshThreadSearchResults(0);
            Dispatcher.InvokeAsync(() =>
            {
                TxtThreadSearch.Focus();
                TxtThreadSearch.SelectAll();
            }, DispatcherPriority.Input);
        }

        private void CloseThreadSearchPanel()
        {
            // The pending search's token source is cancelled first, then every filter, paging and
            // selection field returns to its default, so a reopened panel starts unfiltered.
            CancelAndDisposeThreadSearchCts();
            _threadSearchFilter = ThreadMessageFilterKind.All;
            _threadSearchSenderFilter = null;
            _threadSearchIndex = -1;
            _threadSearchDateBeforeMs = null;
            _selectedThreadSearchDate = null;
            _threadSearchHasMore = false;
            _threadSearchNextBeforeMs = null;
            _threadSearchNextBeforeId = null;
            _threadSearchTotalEstimate = 0;
            _isLoadingMoreThreadSearch = false;

            // The shared calendar popup is closed only when thread search opened it.
            if (PopupTelegramCalendar != null && PopupTelegramCalendar.IsOpen && _calendarPopupFromThreadSearch)
                PopupTelegramCalendar.IsOpen = false;
            if (PopupThreadSearchMembers != null && PopupThreadSearchMembers.IsOpen)
                PopupThreadSearchMembers.IsOpen = false;

            // Restores the same default tooltip that the date-clear handler also sets.
            BtnThreadSearchCalendar.ToolTip = "Jump to date or filter messages by date (Ctrl+G)";
            TxtThreadSearch.Text = string.Empty;
            _threadSearchMatches.Clear();
            UpdateThreadSearchChipsUi();
            UpdateThreadSearchFilterButtonStyles();
            PnlThreadSearch.Visibility = Visibility.Collapsed;
            TxtThreadSearchCount.Text = string.Empty;
            RefreshAutoTranslateBarUi(false);

            // Focus goes back to the chat pane only while a dialog is shown. Visibility is checked
            // again when the deferred call runs.
            if (_session.SelectedDialog != null && RightChatPane.IsVisible)
                Dispatcher.InvokeAsync(() => { if (RightChatPane.IsVisible) RightChatPane.Focus(); },
                    DispatcherPriority.Input);
        }

        private void BtnClearThreadSearchSender_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the sender follows the same pattern as every filter change: update the
            // field, refresh the chips and button styles, then re-run the search.
            _threadSearchSenderFilter = null;
            UpdateThreadSearchChipsUi();
            UpdateThreadSearchFilterButtonStyles();
            RefreshThreadSearchResults(0);
        }

        private void BtnClearThreadSearchDate_Click(object sender, RoutedEventArgs e)
        {
            // Both the selected date and its timestamp bound are cleared, so neither one keeps
            // filtering on its own.
            _selectedThreadSearchDate = null;
            _threadSearchDateBeforeMs = null;
            BtnThreadSearchCalendar.ToolTip = "Jump to date or filter messages by date (Ctrl+G)";
            UpdateThreadSearchChipsUi();
            UpdateThreadSearchFilterButtonStyles();
            RefreshThreadSearchResults(0);
        }

        private void BtnClearThreadSearchCategory_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the category means applying the All filter.
            ApplyThreadSearchFilter(ThreadMessageFilterKind.All);
        }

        private void BtnMsgFilterMember_Click(object sender, RoutedEventArgs e)
        {
            OpenThreadSearchMembersPopup(BtnMsgFilterMember);
        }

        /// <summary>
        /// Clicking the same anchor while the popup is open closes it. Otherwise the popup is
        /// placed on the anchor and filled with sender options built from the session.
        /// </summary>
        private void OpenThreadSearchMembersPopup(FrameworkElement anchor)
        {
            if (PopupThreadSearchMembers == null || LstThreadSearchMembers == null) return;
            if (PopupThreadSearchMembers.IsOpen && ReferenceEquals(PopupThreadSearchMembers.PlacementTarget, anchor))
            {
                PopupThreadSearchMembers.IsOpen = false;
                return;
            }
            PopupThreadSearchMembers.PlacementTarget = anchor;
            var opts = DiscussSession.BuildInChatSenderFilterOptions(
                _session.SelectedDialog,
                _session.ActiveMessages,
                _session.ProjectMembers,
                _session.Auth.Username,
                _session.CurrentUserDisplayName);
            // The suppress flag stops SelectionChanged from treating the programmatic ItemsSource
            // and SelectedIndex changes as a user pick, which would close the popup and apply a
            // filter. The finally block clears the flag even if filling fails.
            _suppressThreadSearchMemberSelection = true;
            try
            {
                LstThreadSearchMembers.ItemsSource = opts;
                int idx;
                if (!string.IsNullOrWhiteSpace(_threadSearchSenderFilter))
                {
                    // The current sender is matched without case. When there is no sender or it is
                    // not in the list, the first option is selected.
                    idx = opts.FindIndex(s => string.Equals(s, _threadSearchSenderFilter, StringComparison.OrdinalIgnoreCase));
                }
                else
                {
                    idx = 0;
                }
                LstThreadSearchMembers.SelectedIndex = idx >= 0 ? idx : 0;
            }
            finally
            {
                _suppressThreadSearchMemberSelection = false;
            }
            PopupThreadSearchMembers.IsOpen = true;
        }

        private void LstThreadSearchMembers_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressThreadSearchMemberSelection) return;
            var sel = LstThreadSearchMembers?.SelectedItem as string;
            if (sel == null) return;
            if (PopupThreadSearchMembers != null) PopupThreadSearchMembers.IsOpen = false;
            // Picking "All Members" means no sender filter, stored as null; any other pick becomes
            // the sender filter. The popup closes on every real selection.
            _threadSearchSenderFilter = string.Equals(sel, "All Members", StringComparison.Ordinal) ? null : sel;
            UpdateThreadSearchChipsUi();
            UpdateThreadSearchFilterButtonStyles();
            RefreshThreadSearchResults(0);
        }

        private void BtnThreadSearchCalendar_Click(object sender, RoutedEventArgs e)
        {
            // The same button closes the calendar when thread search opened it. Otherwise the
            // start date is the selected search date, else the date at the top of the viewport,
            // else today.
            if (PopupTelegramCalendar.IsOpen && _calendarPopupFromThreadSearch)
            {
                PopupTelegramCalendar.IsOpen = false;
                return;
            }
            OpenTelegramCalendarPopup(
                BtnThreadSearchCalendar,
                _selectedThreadSearchDate ?? ResolveTopVisibleViewportDate() ?? DateTime.Now.Date,
                _selectedThreadSearchDate ?? ResolveTopVisibleViewportDate() ?? DateTime.Now.Date,
                true,
                false);
        }

        private void ApplyThreadSearchFilter(ThreadMessageFilterKind kind)
        {
            // Each category change re-runs the search through the same refresh sequence as the
            // other filters.
            _threadSearchFilter = kind;
            UpdateThreadSearchChipsUi();
            UpdateThreadSearchFilterButtonStyles();
            RefreshThreadSearchResults(0);
        }

        #endregion
    }
}
