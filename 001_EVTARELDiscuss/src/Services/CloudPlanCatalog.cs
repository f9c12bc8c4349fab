namespace EVTAREL.Discuss.Services;

/// <summary>Plan tier names the profile endpoint answers with.</summary>
public static class CloudPlanCatalog
{
    /// <summary>The tier of an account without an active paid licence.</summary>
    public const string FreeTier = "free";
}
