/*
 * Holds a sign-in outcome as mutable fields: success flag, error text, username, role, plan tier
 * and chat translation access. Strings start empty rather than null.
 */
namespace EVTAREL.Discuss.Services;

public sealed class DiscussAuthResult
{
    public bool Success { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    public string PlanTier { get; set; } = string.Empty;
    public bool ChatTranslationAllowed { get; set; }
    public string ChatTranslationTier { get; set; } = string.Empty;
}
