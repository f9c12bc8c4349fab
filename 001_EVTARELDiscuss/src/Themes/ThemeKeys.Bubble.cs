/*
 * Adds message-bubble keys to ThemeKeys: background and border pairs for In and Out bubbles and
 * for call, missed and deleted variants, plus delivery checks, overlays, jump highlight,
 * translation and link-preview colours. Variant keys nest with an extra dot, so BubbleInBg maps to
 * Evtarel.Bubble.In.Bg. The later keys instead use one flat segment, such as
 * Evtarel.Bubble.OverlaySent.
 */
namespace EVTAREL.Discuss.Themes;

public static partial class ThemeKeys
{
    public const string BubbleInBg = "Evtarel.Bubble.In.Bg";
    public const string BubbleInBorder = "Evtarel.Bubble.In.Border";
    public const string BubbleInHoverThumb = "Evtarel.Bubble.In.HoverThumb";
    public const string BubbleOutBg = "Evtarel.Bubble.Out.Bg";
    public const string BubbleOutBorder = "Evtarel.Bubble.Out.Border";
    public const string BubbleOutMeta = "Evtarel.Bubble.Out.Meta";
    public const string BubbleOutTime = "Evtarel.Bubble.Out.Time";
    /// <summary>
    /// QuoteContent sits directly under Evtarel.Bubble with no In or Out segment, so both
    /// directions share this one key.
    /// </summary>
    public const string BubbleQuoteContent = "Evtarel.Bubble.QuoteContent";

    /// <summary>
    /// Read and sent check marks are separate keys, so one theme can colour the two states
    /// differently.
    /// </summary>
    public const string BubbleOutCheckRead = "Evtarel.Bubble.Out.CheckRead";

    public const string BubbleOutCheckSent = "Evtarel.Bubble.Out.CheckSent";

    public const string BubbleCallBg = "Evtarel.Bubble.Call.Bg";
    public const string BubbleCallBorder = "Evtarel.Bubble.Call.Border";
    public const string BubbleMissedBg = "Evtarel.Bubble.Missed.Bg";
    public const string BubbleMissedBorder = "Evtarel.Bubble.Missed.Border";
    public const string BubbleDeletedBg = "Evtarel.Bubble.Deleted.Bg";
    public const string BubbleDeletedBorder = "Evtarel.Bubble.Deleted.Border";

    public const string BubbleJumpHighlight = "Evtarel.Bubble.JumpHighlight";
    /// <summary>
    /// The overlay keys cover four send states (failed, sending, sent and read), and each state
    /// needs its own resource.
    /// </summary>
    public const string BubbleOverlayFailed = "Evtarel.Bubble.OverlayFailed";
    public const string BubbleOverlaySending = "Evtarel.Bubble.OverlaySending";
    public const string BubbleOverlaySent = "Evtarel.Bubble.OverlaySent";
    public const string BubbleOverlayRead = "Evtarel.Bubble.OverlayRead";
    public const string BubbleTranslationDivider = "Evtarel.Bubble.TranslationDivider";
    public const string BubbleTranslationChipBg = "Evtarel.Bubble.TranslationChipBg";
    public const string BubbleTranslationChipHover = "Evtarel.Bubble.TranslationChipHover";
    public const string BubbleLinkPreviewBg = "Evtarel.Bubble.LinkPreviewBg";
    public const string BubbleLinkPreviewBgHover = "Evtarel.Bubble.LinkPreviewBgHover";
    public const string BubbleLinkPreviewBorder = "Evtarel.Bubble.LinkPreviewBorder";
}
