/*
 * Builds the items behind a chat info panel's shared tabs: media tiles grouped by month, files,
 * project drawings, voice notes and links. Each item wraps one DiscussMessageItem and reduces it
 * to display text, with fallbacks such as "Teammate" when fields are blank. Files, links, drawings
 * and voice text are computed once in the constructor, while media tiles and voice colours read
 * live on each get. ChatInfoMediaVirtualRow lays media out as header rows or rows of Columns
 * tiles. SharedDrawingItem can also exist without any message, built from task context, and it
 * resolves which drawing, WBS, page and pin to open. ChatInfoSharedSnapshot bundles the finished
 * lists.
 */
using EVTAREL.Discuss.Services;
using EVTAREL.Discuss.Themes;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;

namespace EVTAREL.Discuss.Models;

public sealed class SharedMediaGridItem
{
    public DiscussMessageItem Message { get; }
    /// <summary>
    /// These read the message on every get, so they follow later changes to it, unlike the text the
    /// other item types compute in their constructors.
    /// </summary>
    public bool IsVideo => Message.IsVideoMedia;
    public bool HasDuration => IsVideo && !string.IsNullOrWhiteSpace(Message.VideoDurationText);
    public string VideoDurationText => Message.VideoDurationText;

    public string Sender
    {
        get
        {
            // A blank sender falls back to "Message" here, not to "Teammate" as in the other
            // items.
            if (!string.IsNullOrWhiteSpace(Message.Sender)) return Message.Sender;
            return "Message";
        }
    }
    public string TimeText => Message.DisplayTimeText;

    public SharedMediaGridItem(DiscussMessageItem message)
    {
        // A null message is rejected up front because every property dereferences it.
        Message = message ?? throw new ArgumentNullException(nameof(message));
    }
}
public sealed class SharedMediaMonthGroup
{
    public string MonthTitle { get; }
    /// <summary>
    /// Starts empty and is filled by the caller; tiles appear in the order they are added.
    /// </summary>
    public List<SharedMediaGridItem> Items { get; } = new List<SharedMediaGridItem>();

    public SharedMediaMonthGroup(string monthTitle)
    {
        MonthTitle = monthTitle;
    }
}

public sealed class ChatInfoMediaVirtualRow : INotifyPropertyChanged
{
    /// <summary>
    /// Tile height used until layout assigns one.
    /// </summary>
    private double _tileHeight = 100;

    public bool IsHeader { get; init; }

    public string MonthTitle { get; init; } = string.Empty;

    public IReadOnlyList<SharedMediaGridItem> RowItems { get; init; } = Array.Empty<SharedMediaGridItem>();
    public int Columns { get; init; } = 3;

    public double TileHeight
    {
        get => _tileHeight;
        set
        {
            // Changes under half a unit are ignored, so layout jitter such as 100 to 100.3 raises
            // no event and triggers no relayout.
            if (Math.Abs(_tileHeight - value) < 0.5)
            {
                return;
            }

            _tileHeight = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TileHeight)));
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;
}

public sealed class SharedFileItem
{
    public DiscussMessageItem Message { get; }
    public string FileName { get; }
    public string ExtensionTag { get; }
    public string BadgeBgHex { get; }
    public string MetaLine { get; }

    public SharedFileItem(DiscussMessageItem message)
    {
        Message = message ?? throw new ArgumentNullException(nameof(message));
        // Blank names become "Attached Document". The trimmed raw name, not the formatted display
        // name, feeds the badge, so the badge is resolved from the name as sent.
        var rawName = string.IsNullOrWhiteSpace(message.FileName) ? "Attached Document" : message.FileName.Trim();
        FileName = DiscussMessageItem.FormatDisplayFileName(rawName);
        (ExtensionTag, BadgeBgHex) = DiscussMessageItem.ResolveAttachmentBadge(rawName);
        var sender = string.IsNullOrWhiteSpace(message.Sender) ? "Teammate" : message.Sender;
        // Both constructors of files, links and drawings build this same "sender • time" line.
        MetaLine = sender + " • " + message.DisplayTimeText;
    }
}

public sealed class SharedVoiceItem : INotifyPropertyChanged
{
    private bool _isPlaying;

    public DiscussMessageItem Message { get; }
    public string Sender { get; }
    public string TimeText { get; }
    public string DurationText { get; }
    public string PreviewText { get; }
    public bool HasPreviewText => !string.IsNullOrWhiteSpace(PreviewText);
    /// <summary>
    /// Also raises changes for the two colour properties, because both depend on IsPlaying. Without
    /// those events the play button would keep its old colours.
    /// </summary>
    public bool IsPlaying
    {
        get => _isPlaying;
        set
        {
            if (_isPlaying == value) return;
            _isPlaying = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ActionButtonBgHex));
            OnPropertyChanged(nameof(ActionIconHex));
        }
    }
    public string ActionButtonBgHex => IsPlaying
        ? ThemePalette.GetHex("Evtarel.Accent.BlueButton")
        : ThemePalette.GetHex("Evtarel.Soft.BlueBg");

    public string ActionIconHex => IsPlaying
        ? ThemePalette.GetHex("Evtarel.Text.OnAccent")
        : ThemePalette.GetHex("Evtarel.Accent.Blue");

    /// <summary>
    /// Re-reads the palette-backed colours after a theme switch; the playing state is left as it
    /// is.
    /// </summary>
    public void NotifyThemeChanged()
    {
        OnPropertyChanged(nameof(ActionButtonBgHex));
        OnPropertyChanged(nameof(ActionIconHex));
    }

    public SharedVoiceItem(DiscussMessageItem message)
    {
        Message = message ?? throw new ArgumentNullException(nameof(message));
        Sender = string.IsNullOrWhiteSpace(message.Sender) ? "Teammate" : message.Sender;
        TimeText = message.DisplayTimeText;
        // A duration of zero or less shows "Voice note" instead of a time.
        DurationText = message.AudioDurationSeconds > 0 ? message.AudioDurationText : "Voice note";
        var content = (message.Content ?? string.Empty).Trim();
        // Content becomes preview text only when it is not blank and is not one of the two
        // placeholder labels. The check runs after trimming and ignores case, so "voice message"
        // gives an empty preview and HasPreviewText is false.
        PreviewText = !string.IsNullOrWhiteSpace(content)
                      && !content.Equals("Voice message", StringComparison.OrdinalIgnoreCase)
                      && !content.Equals("🎤 Voice message", StringComparison.OrdinalIgnoreCase)
            ? content
            : string.Empty;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string prop = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
}

public sealed class SharedLinkItem
{
    public DiscussMessageItem Message { get; }

    public string Url { get; }

    public string Host { get; }

    public string SiteName { get; }

    public string Title { get; }

    public string Snippet { get; }

    public string Description { get; }

    public bool HasSnippet => !string.IsNullOrWhiteSpace(Snippet);

    public bool HasDescription => !string.IsNullOrWhiteSpace(Description);

    public BitmapSource ThumbnailSource { get; }

    public bool HasThumbnail => ThumbnailSource is not null;

    public bool IsYouTube { get; }

    public string MetaLine { get; }

    public SharedLinkItem(DiscussMessageItem message, string url, string host, string snippet)
    {
        Message = message ?? throw new ArgumentNullException(nameof(message));
        Url = url;
        Host = host;
        Snippet = snippet;
        // Fetched preview metadata wins. Otherwise the site name falls back to the host, the title
        // falls back to the snippet and then the host, and the description falls back to the
        // snippet.
        SiteName = !string.IsNullOrWhiteSpace(message.LinkPreviewSiteLabel)
            ? message.LinkPreviewSiteLabel
            : host;
        Title = !string.IsNullOrWhiteSpace(message.LinkPreviewTitle)
            ? message.LinkPreviewTitle
            : !string.IsNullOrWhiteSpace(snippet)
                ? snippet
                : host;
        Description = !string.IsNullOrWhiteSpace(message.LinkPreviewDescription)
            ? message.LinkPreviewDescription
            : snippet;
        var visual = message.ResolveVisualPreviewInfo();
        // Tries the link preview image first, then the cached visual preview bitmap, then the
        // message's own thumbnail. If all are null, HasThumbnail is false.
        ThumbnailSource = message.LinkPreviewThumbnail
                          ?? visual.CachedBitmap
                          ?? message.ThumbnailSource;
        // A link counts as YouTube if the message marks it as a video preview or a video id can be
        // extracted from the url.
        IsYouTube = message.IsVideoLinkPreview
                    || !string.IsNullOrWhiteSpace(LinkPreviewService.TryExtractYouTubeVideoId(url));
        var sender = string.IsNullOrWhiteSpace(message.Sender) ? "Teammate" : message.Sender;
        MetaLine = sender + " • " + message.DisplayTimeText;
    }
}

/// <summary>
/// One drawing row, built either from a message or, through FromTaskContext, from the active task's
/// drawing with no message. CanJumpToMessage tells the two apart.
/// </summary>
public sealed class SharedDrawingItem
{
    public DiscussMessageItem Message { get; }

    public int? LinkedDrawingId { get; }

    public int? PinnedDrawingPinId { get; }

    public int? PinnedDrawingPage { get; }

    public string PinnedDrawingZone { get; }

    public string Code { get; }

    public string Title { get; }

    public string Revision { get; }

    public string Discipline { get; }

    public string FileName { get; }

    public string ExtensionTag { get; }

    public string BadgeBgHex { get; }

    public string MetaLine { get; }

    public bool CanJumpToMessage => Message is not null;

    public bool IsLinkedProjectDrawing { get; }

    public bool IsTaskContextDrawing { get; }

    public bool HasRevisionBadge => !string.IsNullOrWhiteSpace(Revision);

    /// <summary>
    /// Both constructors store pin ids of zero or less as null, so this is false for them.
    /// </summary>
    public bool HasPinnedDrawingPin => PinnedDrawingPinId.HasValue && PinnedDrawingPinId.Value > 0;

    public string PrimaryTitle
    {
        get
        {
            // Precedence: code and title joined, for example "A-101 · Ground Floor", then either
            // one alone, then the file name, then a fixed label.
            if (!string.IsNullOrWhiteSpace(Code) && !string.IsNullOrWhiteSpace(Title))
            {
                return Code + " · " + Title;
            }

            if (!string.IsNullOrWhiteSpace(Code))
            {
                return Code;
            }

            if (!string.IsNullOrWhiteSpace(Title))
            {
                return Title;
            }

            return string.IsNullOrWhiteSpace(FileName) ? "Project Drawing" : FileName;
        }
    }

    public string SecondarySubtitle
    {
        get
        {
            // Parts are joined with bullets in this order: discipline, pin location, file name,
            // meta line.
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(Discipline))
            {
                parts.Add(Discipline);
            }

            if (HasPinnedDrawingPin || PinnedDrawingPage is > 0 || !string.IsNullOrWhiteSpace(PinnedDrawingZone))
            {
                var pagePart = PinnedDrawingPage is > 0 ? $"p.{PinnedDrawingPage}" : string.Empty;
                var zonePart = !string.IsNullOrWhiteSpace(PinnedDrawingZone) ? PinnedDrawingZone : string.Empty;
                // Page 3 with zone "B2" gives "Pin p.3 (B2)". A zone alone gives "Pin B2", and a
                // pin id with no page or zone gives "Pinned Location".
                var pinLine = !string.IsNullOrWhiteSpace(pagePart) && !string.IsNullOrWhiteSpace(zonePart)
                    ? $"Pin {pagePart} ({zonePart})"
                    : !string.IsNullOrWhiteSpace(zonePart)
                        ? "Pin " + zonePart
                        : !string.IsNullOrWhiteSpace(pagePart)
                            ? "Pin " + pagePart
                            : "Pinned Location";
                parts.Add(pinLine);
            }

            // The file name is skipped when PrimaryTitle already fell back to it, so it is not
            // shown twice.
            if (!string.IsNullOrWhiteSpace(FileName) && !FileName.Equals(PrimaryTitle, StringComparison.OrdinalIgnoreCase))
            {
                parts.Add(FileName);
            }

            if (!string.IsNullOrWhiteSpace(MetaLine))
            {
                parts.Add(MetaLine);
            }

            return parts.Count > 0 ? string.Join(" • ", parts) : "Engineering Drawing";
        }
    }

    public SharedDrawingItem(DiscussMessageItem message)
    {
        Message = message ?? throw new ArgumentNullException(nameof(message));
        LinkedDrawingId = message.LinkedDrawingId;
        // Zero and negative pin ids and pages are stored as null, so HasValue alone means a usable
        // value.
        PinnedDrawingPinId = message.PinnedDrawingPinId is > 0 ? message.PinnedDrawingPinId : null;
        PinnedDrawingPage = message.PinnedDrawingPage is > 0 ? message.PinnedDrawingPage : null;
        PinnedDrawingZone = (message.PinnedDrawingZone ?? string.Empty).Trim();
        Code = (message.LinkedDrawingCode ?? string.Empty).Trim();
        Title = (message.LinkedDrawingTitle ?? string.Empty).Trim();
        Revision = (message.LinkedDrawingRevision ?? string.Empty).Trim();
        Discipline = (message.LinkedDrawingDiscipline ?? string.Empty).Trim();
        FileName = !string.IsNullOrWhiteSpace(message.FileName) ? message.FileName.Trim() : string.Empty;
        IsLinkedProjectDrawing = message.HasLinkedDrawing;
        IsTaskContextDrawing = false;

        // Without a file name the badge defaults to a DWG tag.
        if (!string.IsNullOrWhiteSpace(FileName))
        {
            (ExtensionTag, BadgeBgHex) = DiscussMessageItem.ResolveAttachmentBadge(FileName);
        }
        else
        {
            ExtensionTag = "DWG";
            BadgeBgHex = "#0284C7";
        }

        var sender = string.IsNullOrWhiteSpace(message.Sender) ? "Teammate" : message.Sender;
        MetaLine = sender + " • " + message.DisplayTimeText;
    }

    /// <summary>
    /// Task-context item: with no message, CanJumpToMessage is false and MetaLine is a fixed label.
    /// The strings arrive already trimmed from FromTaskContext, which is the only caller.
    /// </summary>
    private SharedDrawingItem(
        int drawingId,
        string code,
        string title,
        string revision,
        string discipline,
        int? pinId,
        int? page,
        string zone)
    {
        Message = null;
        LinkedDrawingId = drawingId;
        PinnedDrawingPinId = pinId is > 0 ? pinId : null;
        PinnedDrawingPage = page is > 0 ? page : null;
        PinnedDrawingZone = zone;
        Code = code;
        Title = title;
        Revision = revision;
        Discipline = discipline;
        FileName = string.Empty;
        ExtensionTag = "CAD";
        BadgeBgHex = "#0284C7";
        MetaLine = "Linked to active task";
        IsLinkedProjectDrawing = true;
        IsTaskContextDrawing = true;
    }

    /// <summary>
    /// Turns null strings into empty ones and trims all of them before the private constructor
    /// stores them.
    /// </summary>
    public static SharedDrawingItem FromTaskContext(
        int drawingId,
        string code,
        string title,
        string revision,
        string discipline,
        int? pinId = null,
        int? page = null,
        string zone = null)
    {
        return new SharedDrawingItem(
            drawingId,
            (code ?? string.Empty).Trim(),
            (title ?? string.Empty).Trim(),
            (revision ?? string.Empty).Trim(),
            (discipline ?? string.Empty).Trim(),
            pinId,
            page,
            (zone ?? string.Empty).Trim());
    }

    /// <summary>
    /// Drawing id comes from the item, then the message, then 0. WBS comes from the task context,
    /// then the dialog's Wbs, then the dialog's TaskId, and is null when no dialog is given. Pin
    /// and page come from the item, then the message, and zero or less becomes null. For example,
    /// with no task context and a dialog with a blank Wbs and TaskId "T7", the WBS is "T7".
    /// </summary>
    internal (int DrawingId, string Wbs, int? PinId, int? Page) ResolveOpenTarget(
        TaskContextCardInfo taskContext,
        DiscussDialogItem dialog)
    {
        var effectiveDrawingId = LinkedDrawingId ?? Message?.LinkedDrawingId ?? 0;
        var effectiveWbs = !string.IsNullOrWhiteSpace(taskContext?.Wbs)
            ? taskContext.Wbs
            : !string.IsNullOrWhiteSpace(dialog?.Wbs)
                ? dialog.Wbs
                : dialog?.TaskId;
        var pinId = PinnedDrawingPinId ?? Message?.PinnedDrawingPinId;
        var page = PinnedDrawingPage ?? Message?.PinnedDrawingPage;
        return (
            effectiveDrawingId,
            effectiveWbs,
            pinId is > 0 ? pinId : null,
            page is > 0 ? page : null);
    }
}

public sealed class ChatInfoSharedSnapshot
{
    /// <summary>
    /// Set by whoever builds the snapshot; it is not computed from MediaGroups.
    /// </summary>
    public int MediaCount { get; init; }
    public List<SharedMediaMonthGroup> MediaGroups { get; init; } = new List<SharedMediaMonthGroup>();
    public List<SharedFileItem> Files { get; init; } = new List<SharedFileItem>();
    public List<SharedDrawingItem> Drawings { get; init; } = new List<SharedDrawingItem>();
    public List<SharedVoiceItem> Voices { get; init; } = new List<SharedVoiceItem>();
    public List<SharedLinkItem> Links { get; init; } = new List<SharedLinkItem>();
}
