/*
 * An immutable launch request; as a record, two requests with equal values compare equal.
 */
namespace EVTAREL.Discuss;

/// <summary>
/// Callers must give the first five values; omitted ones default to false or empty strings.
/// </summary>
public sealed record LaunchTarget(
    string ProjectFile,
    string TaskId,
    string Wbs,
    string TaskName,
    bool ShouldActivate,
    bool StartMinimized = false,
    string AccountUsername = "",
    string ThreadId = "",
    bool IsExternalUri = false,
    string DraftPrompt = "");
