/*
 * Holds an immutable snapshot of the ongoing call: every property is init-only, so a changed call
 * state means building a new object, and every text field defaults to empty rather than null.
 */
using System.Collections.Concurrent;
using EVTAREL.Discuss;

namespace EVTAREL.Discuss.Services
{
    public sealed class ActiveCallStatus
    {
        /// <summary>
        /// A snapshot built with no initializers has every flag false and every string empty.
        /// </summary>
        public bool   HasCall        { get; init; }
        public bool   IsVideo        { get; init; }
        public bool   IsGroupCall    { get; init; }
        public bool   IsMuted        { get; init; }
        public bool   IsCameraOn     { get; init; }
        public string CallId         { get; init; } = string.Empty;
        public string Title          { get; init; } = string.Empty;
        public string Subtitle       { get; init; } = string.Empty;
        public string RemoteUsername { get; init; } = string.Empty;
        public string ProjectFile    { get; init; } = string.Empty;
        public string TaskId         { get; init; } = string.Empty;
        public string StateLabel     { get; init; } = string.Empty;
    }
}
