/*
 * JSON keys and code values of the AI copilot protocol that AiCopilotApiClient writes and reads.
 */
namespace EVTAREL.Scheduler.Constants
{
    /// <summary>
    /// Each value is the exact text of a key on the wire, so renaming a constant is harmless but
    /// editing its string changes what is sent or looked up.
    /// </summary>
    public static class ChatbotJsonKeys
    {
        public const string Success = "success";
        public const string Message = "message";
        public const string Data = "data";
        public const string Text = "text";
        public const string Role = "role";
        public const string Error = "error";
        public const string Action = "action";
        public const string Actions = "actions";
        public const string Summary = "summary";
        public const string Suggestions = "suggestions";
        /// <summary>
        /// Unlike the single-word keys above, these two keys are written in snake_case, and their
        /// text must keep the underscore.
        /// </summary>
        public const string ThoughtProcess = "thought_process";
        public const string ThinkingMs = "thinking_ms";
    }

    /// <summary>
    /// Keys used when building a request body, kept apart from the keys of the response envelope
    /// above.
    /// </summary>
    public static class ChatbotRequestKeys
    {
        public const string Prompt = "prompt";
        public const string Filename = "filename";
        public const string UseWebSearch = "use_web_search";
    }

    /// <summary>
    /// The one response style the client names.
    /// </summary>
    public static class ChatbotResponseStyles
    {
        public const string Default = "default";
    }

    /// <summary>
    /// The one conversation role named here.
    /// </summary>
    public static class ChatbotConversationRoles
    {
        public const string Model = "model";
    }

    /// <summary>Dependency codes as written in MS Project's Predecessors text.</summary>
    public static class ChatbotLinkTypeCodes
    {
        /// <summary>
        /// These are the two-letter codes of MS Project's Predecessors notation; LinkTypes below
        /// lists the same four dependencies in the same order, in snake_case.
        /// </summary>
        public const string FinishToStart = "FS";
        public const string StartToStart = "SS";
        public const string FinishToFinish = "FF";
        public const string StartToFinish = "SF";
    }

    /// <summary>Dependency types as the copilot context names them.</summary>
    public static class LinkTypes
    {
        public const string FinishToStart = "finish_to_start";
        public const string StartToStart = "start_to_start";
        public const string FinishToFinish = "finish_to_finish";
        public const string StartToFinish = "start_to_finish";
    }

    /// <summary>
    /// The three kinds of task, in lower case.
    /// </summary>
    public static class TaskTypes
    {
        public const string Task = "task";
        public const string Summary = "summary";
        public const string Milestone = "milestone";
    }

    /// <summary>
    /// Parent ids are held as text, so a top-level task is marked with the string "0" and not the
    /// number zero.
    /// </summary>
    public static class ParentReferences
    {
        /// <summary>The parent id of a top-level task.</summary>
        public const string None = "0";
    }

    /// <summary>
    /// A prefix put in front of a link's id.
    /// </summary>
    public static class PrefixedIdentifiers
    {
        public const string LinkPrefix = "link_";
    }

    /// <summary>
    /// Same "message" text as ChatbotJsonKeys.Message, but kept in its own class for sync replies.
    /// </summary>
    public static class SyncJsonKeys
    {
        public const string Message = "message";
    }
}
