/*
 * Holds one error report as plain settable properties whose DataMember names set the serialized
 * keys. Unset strings default to empty text, or to "Runtime" and "error" for kind and severity.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace EVTAREL.Scheduler.Services
{
    /// <summary>
    /// Under DataContract only DataMember-marked properties are serialized, so renaming a Name
    /// changes the key the server reads.
    /// </summary>
    [DataContract]
    public sealed class SchedulerDesktopErrorReportDto
    {
        [DataMember(Name = "error_type")]
        public string ErrorType { get; set; } = "Runtime";

        /// <summary>
        /// Stays 0 when no line is known.
        /// </summary>
        [DataMember(Name = "line_number")]
        public int LineNumber { get; set; }

        [DataMember(Name = "message")]
        public string Message { get; set; } = string.Empty;

        [DataMember(Name = "stack_trace")]
        public string StackTrace { get; set; } = string.Empty;

        [DataMember(Name = "source_file")]
        public string SourceFile { get; set; } = string.Empty;

        [DataMember(Name = "function_name")]
        public string FunctionName { get; set; } = string.Empty;

        [DataMember(Name = "context")]
        public string Context { get; set; } = string.Empty;

        [DataMember(Name = "severity")]
        public string Severity { get; set; } = "error";

        [DataMember(Name = "app_version")]
        public string AppVersion { get; set; } = string.Empty;

        [DataMember(Name = "build_id")]
        public string BuildId { get; set; } = string.Empty;

        [DataMember(Name = "git_commit")]
        public string GitCommit { get; set; } = string.Empty;

        [DataMember(Name = "os_version")]
        public string OsVersion { get; set; } = string.Empty;

        /// <summary>
        /// Starts at 100 rather than 0 when never set.
        /// </summary>
        [DataMember(Name = "dpi_scale")]
        public int DpiScale { get; set; } = 100;

        [DataMember(Name = "plan_tier")]
        public string PlanTier { get; set; } = string.Empty;

        /// <summary>
        /// Starts as an empty list, so callers can Add without a null check.
        /// </summary>
        [DataMember(Name = "breadcrumbs")]
        public List<string> Breadcrumbs { get; set; } = new List<string>();
    }
}
