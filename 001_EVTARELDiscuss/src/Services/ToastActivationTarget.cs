namespace EVTAREL.Discuss.Services;

/// <summary>
/// The parsed form of an Windows toast activation arguments string. Every
/// receiver of a toast activation consumes the same shape.
/// </summary>
/// <param name="Action">The action the toast carries: <c>open</c>, EVTAREL.Discuss's
/// <c>mark-read</c> read-only marker, or <c>quick-reply</c>.</param>
/// <param name="ProjectFile">The EVTAREL project that owns the thread the toast refers
/// to. May be empty for an activation with no thread to open.</param>
/// <param name="TaskId">The task the thread's call was raised against. May be empty.</param>
/// <param name="CallId">The call the toast announces. May be empty.</param>
/// <param name="AccountUsername">The EVTAREL Discuss account tenant the thread belongs
/// to. May be empty — an argument built before the account field existed carries no
/// account, and the receiver falls back to the active account.</param>
/// <param name="ThreadId">The thread to open directly, Slack's <c>thread_ts</c>.
/// May be empty — older toasts carried only a call id, and the receiver then
/// resolves the root from the call mapping.</param>
/// <param name="QuickReplyText">An inline reply the user typed on the toast,
/// pre-filled in the Thread Panel for confirmation — never sent without one. May be
/// empty.</param>
/// <param name="ReminderId">The reminder a reminder toast announces. May be empty —
/// every other toast leaves it unset.</param>
public sealed record ToastActivationTarget(
    string Action,
    string ProjectFile,
    string TaskId,
    string CallId,
    string AccountUsername = "",
    string ThreadId = "",
    string QuickReplyText = "",
    string ReminderId = "");
