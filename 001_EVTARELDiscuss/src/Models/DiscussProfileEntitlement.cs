namespace EVTAREL.Discuss.Models;

// Profile entitlement snapshot carrying the chat translation flags.
public sealed record DiscussProfileEntitlement(
    string PlanTier,
    bool? ChatTranslationAllowed,
    string ChatTranslationTier,
    int? UserId = null);
