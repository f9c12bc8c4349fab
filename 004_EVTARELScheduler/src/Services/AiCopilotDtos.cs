/*
 * Requests and answers of the AI copilot backend (AiCopilotApiClient) and the task photo routes
 * beside it. Raw JSON objects are kept as dictionaries where the client passes them on unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EVTAREL.Scheduler.Services
{
    public class AiChatbotExecuteRequestDto
    {
        public string Prompt { get; set; }
        public string Filename { get; set; }
        public string ResponseStyle { get; set; }
        public bool Stream { get; set; }
        public bool UseWebSearch { get; set; }
        /// <summary>The status date as yyyy-MM-dd.</summary>
        public string DataDate { get; set; }
        /// <summary>
        /// The keys and values of ProjectInfo are not checked here; the dictionary is serialized as
        /// given.
        /// </summary>
        public Dictionary<string, object> ProjectInfo { get; set; }
        /// <summary>
        /// The task and link lists start empty rather than null, so callers can add to them at
        /// once.
        /// </summary>
        public List<AiChatbotContextTaskDto> TasksContext { get; set; } = new List<AiChatbotContextTaskDto>();
        public List<AiChatbotContextLinkDto> LinksContext { get; set; } = new List<AiChatbotContextLinkDto>();
    }

    /// <summary>One task of the schedule as the copilot sees it.</summary>
    public class AiChatbotContextTaskDto
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public string StartDate { get; set; }
        public string EndDate { get; set; }
        public double Duration { get; set; }
        /// <summary>0..1.</summary>
        public double Progress { get; set; }
        public string Parent { get; set; }
        public string Type { get; set; }
        public string Owners { get; set; }
        public bool IsCritical { get; set; }
        public bool IsSummary { get; set; }
        public string Predecessors { get; set; }
        public string Wbs { get; set; }
    }

    public class AiChatbotContextLinkDto
    {
        public string Id { get; set; }
        public string Source { get; set; }
        public string Target { get; set; }
        public string Type { get; set; }
        public double Lag { get; set; }
    }

    /// <summary>
    /// AiChatHistoryResponseDto, AiUndoRedoResponseDto and TaskPhotosResponseDto carry the same
    /// Success, AuthRequired, StatusCode and Error fields.
    /// </summary>
    public class AiChatbotExecuteResponseDto
    {
        public bool Success { get; set; }
        public bool AuthRequired { get; set; }
        public int StatusCode { get; set; }
        public string Error { get; set; }
        public string ThoughtProcess { get; set; }
        public int ThinkingMs { get; set; }
        public string Summary { get; set; }
        public bool HasRestoredData { get; set; }
        public List<string> Suggestions { get; set; } = new List<string>();
        public List<AiScheduleActionDto> Actions { get; set; } = new List<AiScheduleActionDto>();
        public string ExplanationText { get; set; }
    }

    public class AiChatHistoryResponseDto
    {
        public bool Success { get; set; }
        public bool AuthRequired { get; set; }
        public int StatusCode { get; set; }
        public string Error { get; set; }
        public bool HasMore { get; set; }
        public int Total { get; set; }
        public List<AiChatHistoryItemDto> History { get; set; } = new List<AiChatHistoryItemDto>();
    }

    public class AiChatHistoryItemDto
    {
        public string Role { get; set; }
        public string Text { get; set; }
        public string ImageUrl { get; set; }
        public string ThoughtProcess { get; set; }
        /// <summary>
        /// Unlike ThinkingMs on AiChatbotExecuteResponseDto, this one is nullable, so a history
        /// item can carry no value at all.
        /// </summary>
        public int? ThinkingMs { get; set; }
        public List<AiScheduleActionDto> Actions { get; set; } = new List<AiScheduleActionDto>();
        public string Timestamp { get; set; }
    }

    /// <summary>
    /// One schedule action the copilot proposes: its name and the raw data object, read by key
    /// without regard to case through the Get* helpers.
    /// </summary>
    public class AiScheduleActionDto
    {
        public string Action { get; set; }
        /// <summary>
        /// The setter can replace this with a case-sensitive dictionary, so the helpers below never
        /// use dictionary lookup; they compare each key themselves, ignoring case.
        /// </summary>
        public Dictionary<string, object> Data { get; set; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// HasKey reports a key even when its value is null, whereas GetRaw skips such entries;
        /// with Data {"start": null}, HasKey("start") is true but GetRaw("start") returns null.
        /// </summary>
        public bool HasKey(string key)
        {
            return Data != null && key != null && Data.Keys.Any(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The value of the first of the keys that is present and not null.</summary>
        public object GetRaw(params string[] keys)
        {
            // A null Data or a null key array gives null rather than an exception.
            if (Data == null || keys == null) return null;
            // The order of the keys sets priority, not the order of the dictionary: with both
            // "finish" and "end" present, GetRaw("end", "finish") returns the value of "end". Each
            // key scans every entry, so the cost is keys times entries.
            foreach (var key in keys)
            {
                foreach (var pair in Data)
                {
                    // A matching key whose value is null is passed over, and the search moves on
                    // to the next key.
                    if (string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase) && pair.Value != null)
                        return pair.Value;
                }
            }
            return null;
        }

        public string GetString(params string[] keys)
        {
            var raw = GetRaw(keys);
            if (raw == null) return null;
            // Numbers and dates are formatted with the invariant culture, so 1.5 becomes "1.5"
            // even where the machine's culture writes "1,5"; other objects use their own ToString.
            return raw is IFormattable formattable
                ? formattable.ToString(null, System.Globalization.CultureInfo.InvariantCulture)
                : raw.ToString();
        }

        public double? GetDouble(params string[] keys)
        {
            // The raw value passed on is null when no key matched; the conversion itself is left
            // to AiValueParser.ToNullableDouble.
            return AiValueParser.ToNullableDouble(GetRaw(keys));
        }
    }

    public class AiUndoRedoResponseDto
    {
        public bool Success { get; set; }
        public bool AuthRequired { get; set; }
        public int StatusCode { get; set; }
        public string Error { get; set; }
        public string Prompt { get; set; }
        public List<Dictionary<string, object>> RestoredTasks { get; set; } = new List<Dictionary<string, object>>();
        public List<Dictionary<string, object>> RestoredLinks { get; set; } = new List<Dictionary<string, object>>();
        /// <summary>
        /// TaskCount and LinkCount are set separately from the restored lists, and nothing here
        /// keeps them equal to those lists' counts.
        /// </summary>
        public int TaskCount { get; set; }
        public int LinkCount { get; set; }
    }

    public class TaskPhotosResponseDto
    {
        public bool Success { get; set; }
        public bool AuthRequired { get; set; }
        public int StatusCode { get; set; }
        public string Error { get; set; }
        public string ProjectFolder { get; set; }
        public string TaskId { get; set; }
        /// <summary>
        /// TotalPhotos is its own field, apart from Photos.Count, and nothing in this class ties
        /// the two together.
        /// </summary>
        public int TotalPhotos { get; set; }
        public List<TaskPhotoItemDto> Photos { get; set; } = new List<TaskPhotoItemDto>();
    }

    public class TaskPhotoItemDto
    {
        public int Id { get; set; }
        public string Source { get; set; }
        public string Url { get; set; }
        public string ThumbnailBase64 { get; set; }
        public string Caption { get; set; }
        public string Sender { get; set; }
        /// <summary>
        /// CapturedAt stays as the text received; nothing here parses it into a date.
        /// </summary>
        public string CapturedAt { get; set; }
    }

    public class PhotoDownloadResult
    {
        public bool Success { get; set; }
        public string Error { get; set; }
        /// <summary>
        /// Bytes starts out null and is set only by whoever fills the result.
        /// </summary>
        public byte[] Bytes { get; set; }
        public string ContentType { get; set; }
        public bool UsedAuthenticatedClient { get; set; }
        public bool UsedBase64Thumbnail { get; set; }
        public bool WasBlockedForSecurity { get; set; }
    }
}
