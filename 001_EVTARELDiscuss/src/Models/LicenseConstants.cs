/*
 * Compile-time build identity and licensing parameters for the app. It defines the trial length, a
 * UTC build timestamp from which a hard deadline is derived, and version strings composed from the
 * semantic version, commit hash and build id. It also holds server endpoints with their RSA public
 * keys and a short list of release highlights. Everything is a const or static readonly, so
 * reading it needs no setup.
 */
namespace EVTAREL.Discuss.Models;

public static class LicenseConstants
{
    public const string DeveloperUserName = "";
    public const string DeveloperWorkspaceDir = "";

    public static readonly string[] DeveloperMachineIds = Array.Empty<string>();

    public const int TrialDurationDays = 3;

    public static readonly DateTime BuildDate = new(2026, 12, 13, 13, 56, 0, DateTimeKind.Utc);
    public const int HardDeadlineDays = 7;
    /// <summary>
    /// Computed once at type initialisation as BuildDate plus HardDeadlineDays (7 days), and it
    /// stays in UTC like BuildDate.
    /// </summary>
    public static readonly DateTime HardDeadline = BuildDate.AddDays(HardDeadlineDays);

    public const string SemanticVersion = "2.16.0";
    public const string DisplayVersion = $"v{SemanticVersion}";

    public const string GitCommitHash = "ef1ded6";

    /// <summary>Release channel baked into the assembly.</summary>
    public const string Channel = "release";

    /// <summary>
    /// Semantic version followed by the commit hash after "+", which is the SemVer build-metadata
    /// form.
    /// </summary>
    public const string InformationalVersion = $"{SemanticVersion}+{GitCommitHash}";

    /// <summary>
    /// BuildId is declared further down, and constant interpolation resolves it regardless of
    /// declaration order.
    /// </summary>
    public const string FullVersionString =
        $"EVTAREL Scheduler {DisplayVersion} (Build {BuildId} - {GitCommitHash})";

    public const string BuildId = "2026.12.13.1356";

    public const string DefaultServerUrl = "https://server.example";
    public const string FallbackServerUrl = "https://dev.server.example";
    /// <summary>
    /// Public key in .NET's RSAKeyValue XML form (Base64 Modulus and Exponent), readable by
    /// RSA.FromXmlString. The previous key is kept alongside it.
    /// </summary>
    public const string ServerPublicKeyXml =
        "<RSAKeyValue><Modulus>qxTxSNT1F6P5Qf90iNQiS+q7cdCfWfVcRtiPQfnrTn3HgEcGQKf7g6tHHwCZkJ7jGeFYabCm+GqL8pFNOtXdCsdPvyPxuR9Ls6hMlv7b4NDJ+oE2y/BOVfvKa5Rbksgch3JSL3HKML40QqI47EVOzJdcm6OGM+WuxAfZLktnXdJS6K860cssmI7DBE6M/JIq9ER9u3V0Fmvgp+q2E76s7cEehcLQ3breYOdW5QBqBjBJ1rLEHa2P/jXKArMVYHRJN4Or3f1iktziCNjcTUpCMR0ObN1J0Eepm8Pt+Jr4AFIq22ROntygV8pvDwDe4xkvTbOi9s7741qelUJS2vsAQw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    public const string PreviousServerPublicKeyXml =
        "<RSAKeyValue><Modulus>7r47VyplgagMrV+RbqrElR1Mc8VPIH9A4KwVo1v6lJmgn+RJhnqS6GvnMoXwM4f1bl7vxobEzn6hlkoTg1kL5LUVdH2OljDMJv4uuOx30trviGi6afTLJVz1Ysp9dMvWsdPJW/hUnMlfvf+t8WxcLvfdfZCVVRfVkyFk6vzJg5Dxksa2ZpmZ9JpTNalmLNOUjw9px2is3Hzt3KoY09WxCwnfDdVirU2bljXhBtFhCf1w/Wqc5mX1tzmAbklo7G79ACq1kcqOL1EhzvW4uncsblL7PmuVoGxpcf+sHZSjWnY6U6soT0LFanA8eq7J0ZY4ESC0XhdSsGwws7IDSp+Htw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    public const string FallbackServerPublicKeyXml = "";

    public static readonly string[] ReleaseHighlights =
    [
        "Today Tasks: Quick batch plan, 1-tap blocker chips & live team sync",
        "Weekly Progress & S-Curve: clickable scopes, Copy/Save PNG & /today",
        "Calls: unified live timer, VP8 frame drop guard & video recovery",
    ];
}
