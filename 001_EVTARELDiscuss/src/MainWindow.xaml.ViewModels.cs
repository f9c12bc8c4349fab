/*
 * Partial MainWindow members that hold per-window UI state and small view models. A timer tick
 * refreshes the elapsed-time text for the selected thread's running slash command and stops the
 * timer once no thread has a run processing. The selectable option classes (appearance presets,
 * tint swatches, group-call members, translation pills) read ThemePalette each time a color is
 * read. They raise change events when selection flips, or when NotifyThemeChanged is called after
 * a theme switch. A window message hook brackets an interactive resize with a flag, and the paging
 * and focus helpers forward to anchor-keeping loaders or overlay controls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using EVTAREL.Discuss.Themes;

namespace EVTAREL.Discuss;

public partial class MainWindow : Window
{
    /// <summary>
    /// Built once when the type initializes and shared by every open-file dialog the window shows.
    /// </summary>
    private static readonly string AttachmentDialogFilter = DiscussAttachmentPolicy.BuildOpenFileDialogFilter();
    /// <summary>
    /// One template built at type initialization and reused by every quick reaction button, so no
    /// button builds its own.
    /// </summary>
    private static readonly ControlTemplate SharedQuickReactionButtonTemplate = BuildSharedQuickReactionButtonTemplate();
    /// <summary>
    /// Nine entries with indexes 0 to 8; any index past 8 is out of range.
    /// </summary>
    private static readonly string[] PollKeycaps = ["1️⃣", "2️⃣", "3️⃣", "4️⃣", "5️⃣", "6️⃣", "7️⃣", "8️⃣", "9️⃣"];
    /// <summary>
    /// Fixed order of palette category names, with "All" first at index 0.
    /// </summary>
    private static readonly string[] CommandPaletteCategories =
    [
        "All",
        "Chats",
        "People",
        "Projects",
        "Tasks",
        "Bookmarks",
        "Actions"
    ];
    /// <summary>
    /// Attached property that can hold a FrameworkElement on any DependencyObject; it reads null
    /// until a value is set.
    /// </summary>
    private static readonly DependencyProperty CachedInlineDateButtonProperty =
        DependencyProperty.RegisterAttached(
            "CachedInlineDateButton",
            typeof(FrameworkElement),
            typeof(MainWindow),
            new PropertyMetadata(null));
    /// <summary>
    /// Message template resource keys, kept together so they can be looked up as a group.
    /// </summary>
    private static readonly string[] InitialMessageTemplateKeys =
    [
        "MessageBubbleStreamItemTemplate",
        "MsgPayloadSingleImageTemplate",
        "MsgPayloadImageAlbumTemplate",
        "MsgPayloadVideoTemplate",
        "MsgPayloadVoiceTemplate",
        "MsgPayloadSingleFileTemplate",
        "MsgPayloadDocumentGroupTemplate",
        "MsgLinkPreviewCardTemplate",
        "MsgBubbleTopHeaderTemplate",
        "MsgInlineDateSeparatorTemplate"
    ];

    /// <summary>Slim left nav rail (icon-only).</summary>
    public static readonly DependencyProperty IsCompactSidebarRailProperty =
        DependencyProperty.Register(
            "IsCompactSidebarRail",
            typeof(bool),
            typeof(MainWindow),
            new PropertyMetadata(false));

    /// <summary>
    /// Static, so it is shared by all windows. Keys compare ignoring case, so "Online" and "online"
    /// resolve to one brush, and the concurrent type keeps multi-threaded access consistent.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SolidColorBrush> HeaderStatusBrushCache =
        new ConcurrentDictionary<string, SolidColorBrush>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Does nothing when the task picker overlay has not been created yet.
    /// </summary>
    private void FocusTaskPickerSearch()
    {
        var pickerOverlay = this._taskPickerOverlayControl;
        if (pickerOverlay == null)
        {
            return;
        }
        pickerOverlay.TxtTaskPickerSearch.Focus();
    }

    private void SlashCmdElapsedTimer_Tick(object? sender, EventArgs e)
    {
        // With no selected dialog the id is the empty string, which is then looked up like any
        // other thread id.
        var tid = _session.SelectedDialog?.ThreadId ?? string.Empty;
        // Only a run for the selected thread that is in the Processing phase gets its text
        // refreshed; a missing, null or other-phase run takes this branch.
        if (!_slashCommandRuns.TryGet(tid, out var run) || run == null || run.Phase !=
            SlashCommandRunPhase.Processing)
        {
            // The timer keeps ticking while another thread still has a processing run, so
            // switching back to that thread finds its text still updating. It stops only when no
            // run anywhere is processing.
            if (!_slashCommandRuns.HasAnyProcessing)
            {
                this._slashCmdElapsedTimer?.Stop();
            }
            return;
        }

        // One timestamp feeds both labels, so the subtitle and badge show the same elapsed time
        // within a tick.
        var now = DateTime.UtcNow;
        // Each label is checked on its own, so a missing one does not stop the other from
        // updating.
        if (this.TxtSlashCmdSubtitle != null)
        {
            this.TxtSlashCmdSubtitle.Text = SlashCommandRunTracker.FormatSubtitle(run, now);
        }
        if (this.TxtSlashCmdStatusBadge != null)
        {
            this.TxtSlashCmdStatusBadge.Text = SlashCommandRunTracker.FormatStatusBadge(run, now);
        }
    }

    /// <summary>
    /// Returns null when the Telegram overlay is absent; otherwise returns the result of Focus,
    /// which is false if the box could not take focus.
    /// </summary>
    private bool? FocusTelegramPhoneNumber()
    {
        return this._telegramSessionOverlayControl?.TxtTgPhoneNumber.Focus();
    }

    private bool? FocusTelegramLoginCode()
    {
        return this._telegramSessionOverlayControl?.TxtTgLoginCode.Focus();
    }

    /// <summary>
    /// Targets the same phone number box and returns the same null-or-Focus result.
    /// </summary>
    private bool? RefocusTelegramPhoneNumber()
    {
        return this._telegramSessionOverlayControl?.TxtTgPhoneNumber.Focus();
    }

    /// <summary>
    /// Keeps one tab's load flags and paging cursor next to the messages it has loaded.
    /// </summary>
    private sealed class ChatInfoServerTabCache
    {
        public bool Loaded
        {
            get;
            set;
        }

        public bool IsLoading
        {
            get;
            set;
        }

        public bool HasMore
        {
            get;
            set;
        }

        public long? NextBeforeMs
        {
            get;
            set;
        }

        public long? NextBeforeId
        {
            get;
            set;
        }

        /// <summary>
        /// Get-only and created with the object, so Messages and SeenIds are never null and are
        /// changed in place, never replaced.
        /// </summary>
        public List<DiscussMessageItem> Messages
        {
            get;
        } = new List<DiscussMessageItem>();

        /// <summary>
        /// A HashSet keeps each id once; adding an id already present returns false and changes
        /// nothing.
        /// </summary>
        public HashSet<long> SeenIds
        {
            get;
        } = new HashSet<long>();
    }

    /// <summary>
    /// Row data for the pinned list; every property except the computed HasThumb is fixed once the
    /// object is initialized.
    /// </summary>
    internal sealed class PinnedMessageOverlayItem
    {
        public long MessageId
        {
            get;
            init;
        }

        public string ThreadId
        {
            get;
            init;
        } = "";

        public string PinNumberLabel
        {
            get;
            init;
        } = "#1";

        public string Sender
        {
            get;
            init;
        } = "";

        public string Preview
        {
            get;
            init;
        } = "";

        public string TimestampText
        {
            get;
            init;
        } = "";

        public ImageSource? ThumbnailSource
        {
            get;
            init;
        }

        /// <summary>
        /// Computed on each read, so it always follows ThumbnailSource and needs no change event.
        /// </summary>
        public bool HasThumb => this.ThumbnailSource != null;

        public bool IsVideoMedia
        {
            get;
            init;
        }

        /// <summary>
        /// Required, so an object initializer that leaves out Message does not compile.
        /// </summary>
        public required DiscussMessageItem Message
        {
            get;
            init;
        }
    }

    private sealed record SelectedCopyPayload(string PlainText, string MarkdownText);

    /// <summary>
    /// Emoji, PillBorder and HoverScale must be set at creation. Only IsChosenByMe and
    /// RichToolTipBuilt can change afterwards.
    /// </summary>
    private sealed class ReactionButtonMeta
    {
        public DrawingImage? EmojiImage
        {
            get;
            init;
        }

        public required string Emoji
        {
            get;
            init;
        }

        public required Border PillBorder
        {
            get;
            init;
        }

        public required ScaleTransform HoverScale
        {
            get;
            init;
        }

        public bool IsChosenByMe
        {
            get;
            set;
        }

        public bool RichToolTipBuilt
        {
            get;
            set;
        }
    }

    /// <summary>
    /// A readonly record struct is copied by value and compares field by field, so two mementos
    /// with the same filter, expansion and offset are equal.
    /// </summary>
    private readonly record struct SidebarNavigationMemento(
        DialogFilterKind Filter,
        bool QuietProjectsExpanded,
        double ScrollOffset);

    /// <summary>
    /// Pairs a message's list index and item with its container and that container's left, top,
    /// width and height.
    /// </summary>
    internal readonly record struct RealizedMessageContainerInfo(
        int Index,
        DiscussMessageItem Item,
        FrameworkElement Container,
        double Left,
        double Top,
        double Width,
        double Height);

    /// <summary>
    /// Wraps one background preset for a bindable list. Preview colors come from Info, while card
    /// colors come from the current theme and the selection state.
    /// </summary>
    private sealed class AppearancePresetOption : INotifyPropertyChanged
    {
        private bool _isSelected;

        public DiscussBackgroundPresetInfo Info
        {
            get;
        }

        public DiscussBackgroundPreset Preset => this.Info.Preset;
        public string Title
        {
            get
            {
                return this.Info.Title;
            }
        }
        public string Subtitle
        {
            get
            {
                return this.Info.Subtitle;
            }
        }
        /// <summary>
        /// Reads ThemePalette.IsDarkActive on every get. Bindings show the other mode's hex only
        /// after NotifyThemeChanged raises change events.
        /// </summary>
        public string PreviewSidebarHex
        {
            get
            {
                if (ThemePalette.IsDarkActive)
                {
                    return this.Info.NightSidebarHex;
                }
                return this.Info.LightSidebarHex;
            }
        }
        public string PreviewCanvasHex
        {
            get
            {
                if (ThemePalette.IsDarkActive)
                {
                    return this.Info.NightCanvasHex;
                }
                return this.Info.LightCanvasHex;
            }
        }
        public string PreviewBubbleHex
        {
            get
            {
                if (ThemePalette.IsDarkActive)
                {
                    return this.Info.NightBubbleHex;
                }
                return this.Info.LightBubbleHex;
            }
        }
        /// <summary>
        /// Example: selecting a card moves its background from the Surface.Elevated key to
        /// Soft.BlueBg, and its border from Border.Subtle to Border.SelectedFocus.
        /// </summary>
        public string CardBgHex
        {
            get
            {
                if (!this.IsSelected)
                {
                    return ThemePalette.GetHex("Evtarel.Surface.Elevated");
                }
                return ThemePalette.GetHex("Evtarel.Soft.BlueBg");
            }
        }
        public string CardBorderHex
        {
            get
            {
                if (!this.IsSelected)
                {
                    return ThemePalette.GetHex("Evtarel.Border.Subtle");
                }
                return ThemePalette.GetHex("Evtarel.Border.SelectedFocus");
            }
        }
        public bool IsSelected
        {
            get
            {
                return this._isSelected;
            }
            set
            {
                // Setting the current value raises nothing. A real change also raises both card
                // hexes, because their getters depend on IsSelected.
                if (this._isSelected != value)
                {
                    this._isSelected = value;
                    this.OnPropertyChanged("IsSelected");
                    this.OnPropertyChanged("CardBgHex");
                    this.OnPropertyChanged("CardBorderHex");
                }
            }
        }

        /// <summary>
        /// Raises every theme-dependent property so bound previews and cards re-read ThemePalette
        /// after a light or night switch.
        /// </summary>
        public void NotifyThemeChanged()
        {
            this.OnPropertyChanged("PreviewSidebarHex");
            this.OnPropertyChanged("PreviewCanvasHex");
            this.OnPropertyChanged("PreviewBubbleHex");
            this.OnPropertyChanged("CardBgHex");
            this.OnPropertyChanged("CardBorderHex");
        }

        public AppearancePresetOption(DiscussBackgroundPresetInfo info)
        {
            this.Info = info;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Every call in this class passes a name explicitly; the CallerMemberName default applies
        /// only to a call made with no argument.
        /// </summary>
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? prop = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
        }
    }

    private sealed class CustomTintSwatchOption : INotifyPropertyChanged
    {
        private bool _isSelected;

        public string Label
        {
            get;
        }

        public string SwatchHex
        {
            get;
        }

        /// <summary>
        /// The ring uses the primary text color when selected and the subtle border otherwise, read
        /// fresh from the theme on each get.
        /// </summary>
        public string RingBorderHex
        {
            get
            {
                if (!this.IsSelected)
                {
                    return ThemePalette.GetHex("Evtarel.Border.Subtle");
                }
                return ThemePalette.GetHex("Evtarel.Text.Primary");
            }
        }

        public bool IsSelected
        {
            get
            {
                return this._isSelected;
            }
            set
            {
                if (this._isSelected != value)
                {
                    this._isSelected = value;
                    this.OnPropertyChanged("IsSelected");
                    this.OnPropertyChanged("RingBorderHex");
                }
            }
        }

        public void NotifyThemeChanged()
        {
            this.OnPropertyChanged("RingBorderHex");
        }

        public CustomTintSwatchOption(string label, string swatchHex)
        {
            this.Label = label;
            this.SwatchHex = swatchHex;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? prop = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
        }
    }

    /// <summary>
    /// A member row with a check box whose fill and border switch between input and accent colors
    /// as IsSelected changes.
    /// </summary>
    private sealed class GroupCallMemberOption : INotifyPropertyChanged
    {
        private bool _isSelected;
        public DiscussTeamMember Member
        {
            get;
        }
        public string CheckBgHex
        {
            get
            {
                if (!this.IsSelected)
                {
                    return ThemePalette.GetHex("Evtarel.Surface.Input");
                }
                return ThemePalette.GetHex("Evtarel.Accent.BlueButton");
            }
        }
        public string CheckBorderHex
        {
            get
            {
                if (!this.IsSelected)
                {
                    return ThemePalette.GetHex("Evtarel.Border.Strong");
                }
                return ThemePalette.GetHex("Evtarel.Accent.BlueButton");
            }
        }

        public void NotifyThemeChanged()
        {
            this.OnPropertyChanged("CheckBgHex");
            this.OnPropertyChanged("CheckBorderHex");
        }

        public bool IsSelected
        {
            get
            {
                return this._isSelected;
            }
            set
            {
                // Same guard as the other options: only a real change raises IsSelected and the
                // two check colors.
                if (this._isSelected != value)
                {
                    this._isSelected = value;
                    this.OnPropertyChanged("IsSelected");
                    this.OnPropertyChanged("CheckBgHex");
                    this.OnPropertyChanged("CheckBorderHex");
                }
            }
        }

        public GroupCallMemberOption(DiscussTeamMember member)
        {
            this.Member = member;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? prop = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
        }
    }

    private sealed class TranslateLangPillOption : INotifyPropertyChanged
    {
        private bool _isSelected;

        public string Code
        {
            get;
        }

        public string PillLabel
        {
            get;
        }

        public bool IsEmeraldStyle
        {
            get;
        }

        /// <summary>
        /// Unselected pills look the same in both styles. When selected, the emerald style takes
        /// the green soft keys and the other style takes the blue accent keys.
        /// </summary>
        public string PillBgHex
        {
            get
            {
                if (!this.IsSelected)
                {
                    return ThemePalette.GetHex("Evtarel.Surface.Elevated");
                }
                string key;
                if (!this.IsEmeraldStyle)
                {
                    key = "Evtarel.Accent.BlueButton";
                }
                else
                {
                    key = "Evtarel.Soft.GreenBg";
                }
                return ThemePalette.GetHex(key);
            }
        }

        public string PillFgHex
        {
            get
            {
                if (!this.IsSelected)
                {
                    return ThemePalette.GetHex("Evtarel.Text.Primary");
                }
                string key;
                if (!this.IsEmeraldStyle)
                {
                    key = "Evtarel.Text.OnAccent";
                }
                else
                {
                    key = "Evtarel.Soft.GreenFg";
                }
                return ThemePalette.GetHex(key);
            }
        }

        public string PillBorderHex
        {
            get
            {
                if (!this.IsSelected)
                {
                    return ThemePalette.GetHex("Evtarel.Border.Subtle");
                }
                string key;
                if (!this.IsEmeraldStyle)
                {
                    key = "Evtarel.Accent.BlueButtonHover";
                }
                else
                {
                    key = "Evtarel.Soft.GreenBrightBorder";
                }
                return ThemePalette.GetHex(key);
            }
        }

        public bool IsSelected
        {
            get
            {
                return this._isSelected;
            }
            set
            {
                if (this._isSelected != value)
                {
                    this._isSelected = value;
                    this.OnPropertyChanged("IsSelected");
                    // Reuses NotifyThemeChanged because all three pill colors depend on IsSelected
                    // as well as the theme.
                    this.NotifyThemeChanged();
                }
            }
        }

        public void NotifyThemeChanged()
        {
            this.OnPropertyChanged("PillBgHex");
            this.OnPropertyChanged("PillFgHex");
            this.OnPropertyChanged("PillBorderHex");
        }

        public TranslateLangPillOption(string code, string pillLabel, bool isEmeraldStyle)
        {
            this.Code = code;
            this.PillLabel = pillLabel;
            this.IsEmeraldStyle = isEmeraldStyle;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? prop = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
        }
    }

    private nint WindowSizeMoveHook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        switch (msg)
        {
            // The first message code starts an interactive resize. The flag makes a repeat of it
            // do nothing until the second code ends the resize, so Begin and End always pair up.
            case 561:
                if (!this._inWindowSizeMove)
                {
                    this._inWindowSizeMove = true;
                    this.BeginInteractiveResize();
                }
                break;
            case 562:
                if (this._inWindowSizeMove)
                {
                    this._inWindowSizeMove = false;
                    this.EndInteractiveResize();
                }
                break;
        }
        // Returns zero and never sets handled, so the window still processes both messages
        // normally.
        return IntPtr.Zero;
    }

    /// <summary>
    /// Awaits the anchor-keeping loader, so any exception it throws surfaces to this method's
    /// caller.
    /// </summary>
    private async Task LoadOlderPageRequestedAsync()
    {
        await this.LoadOlderPageWithAnchorAsync();
    }

    /// <summary>
    /// Same forwarding for newer pages, with the same exception behavior.
    /// </summary>
    private async Task LoadNewerPageRequestedAsync()
    {
        await this.LoadNewerPageWithAnchorAsync();
    }
}
