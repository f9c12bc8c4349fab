namespace EVTAREL.Discuss.Models;

/// <summary>
/// Event data describing a change in a thread's auto-translate state.
/// </summary>
public sealed record DiscussAutoTranslateStatusChangedEventArgs(
    string ThreadId,
    bool IsAutoTranslateOn,
    bool IsAutoTranslating,
    AutoTranslatePauseReason PauseReason,
    bool PaidPlanRequired = false,
    string PlanTier = "");
