/*
 * Describes a live group call so the UI can show a banner for it. BannerText names the call by its
 * title, then its task name, then its project file, and shows the participant count only when that
 * count is above zero.
 */
using System;
using System.Collections.Generic;
using EVTAREL.Discuss.Services;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Models
{
    public class ActiveGroupCallInfo
    {
        public string CallId { get; set; } = string.Empty;
        public string ProjectFile { get; set; } = string.Empty;
        public string TaskId { get; set; } = string.Empty;
        public string TaskName { get; set; } = string.Empty;
        public string Wbs { get; set; } = string.Empty;
        public string HostUsername { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public List<string> Participants { get; set; } = new();
        public int ParticipantCount { get; set; }
        public bool IsVideo { get; set; }
        public string BannerText
        {
            get
            {
                var target = !string.IsNullOrWhiteSpace(Title)
                    ? Title
                    : !string.IsNullOrWhiteSpace(TaskName) ? TaskName : ProjectFile;
                // The larger of the reported count and the listed participants is used, so
                // ParticipantCount 0 with three names in the list still shows "(3 active)".
                var count = Math.Max(ParticipantCount, Participants.Count);
                return count <= 0
                    ? $"🟢 Live Group Call · {target}"
                    : $"🟢 Live Group Call ({count} active) · {target}";
            }
        }
    }
}
