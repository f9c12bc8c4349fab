/*
 * Option sets for control visuals: empty-state motifs, S-curve chart mode and range, and bubble
 * child and footer roles.
 */
namespace EVTAREL.Discuss.Controls;

public enum EvtarelEmptyMotif
{
    Welcome,
    Discussion,
    Schedule,
    Blueprints,
    AllClear,
    Search,
    Projects,
    Documents,
    People,
    Reminders,
    Media,
    Voice,
    Links,
    LoadingPulse,
    NoSearchResults,
    /// <summary>No motif chosen; the card shows Discussion.</summary>
    Unknown
}

/// <summary>
/// Cumulative is member 0, so it is the default mode.
/// </summary>
public enum SCurveChartMode
{
    Cumulative,
    Combo,
    WeeklyBars
}

public enum SCurveChartRange
{
    FullProject,
    ToStatusDate,
    Last16Weeks
}

public enum TelegramBubbleChildRole
{
    Normal,
    Footer
}

public enum TelegramBubbleFooterRole
{
    Body,
    Translation,
    LinkPreview,
    Reactions,
    Meta
}
