/*
 * A persisted record of one outgoing message, kept so the message can be retried until it is
 * delivered. It holds the message content and its target thread and task, the local file and its
 * hash, its reply context and its schedule. It also holds the delivery state, the retry count and
 * the last error, and the progress of a multipart upload.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Models
{
    public class OutboxWalRecord
    {
        public string LocalTempId { get; set; } = string.Empty;
        public string ThreadId { get; set; } = string.Empty;
        public string ProjectFile { get; set; } = string.Empty;
        public string TaskId { get; set; } = string.Empty;
        public string TaskName { get; set; } = string.Empty;
        public string Wbs { get; set; } = string.Empty;
        public string MessageType { get; set; } = "TEXT";
        public string Content { get; set; } = string.Empty;
        public string LocalFilePath { get; set; } = string.Empty;
        public string LocalFileSha256 { get; set; } = string.Empty;
        public string MediaUrl { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public long FileSizeBytes { get; set; }
        public int AudioDurationSeconds { get; set; }
        public string QuickTag { get; set; } = string.Empty;
        public long CreatedAtMs { get; set; }
        /// <summary>
        /// The default is taken when the object is constructed, so a deserialized record keeps the
        /// stored value only if the JSON includes this property.
        /// </summary>
        public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
        public MessageDeliveryState State { get; set; }
        public int RetryCount { get; set; }
        public string LastError { get; set; } = string.Empty;
        /// <summary>
        /// A null value means the message is not a reply; the sender and content fields are then
        /// left empty by default.
        /// </summary>
        public long? ReplyToId { get; set; }
        public string ReplyToSender { get; set; } = string.Empty;
        public string ReplyToContent { get; set; } = string.Empty;
        public bool IsSilent { get; set; }
        public long ScheduledAtMs { get; set; }
        public int? SubmissionId { get; set; }
        public string UploadIntentId { get; set; } = string.Empty;
        public int UploadPartSizeBytes { get; set; }
        /// <summary>
        /// Keyed by part number. Null means no uploaded parts have been recorded, which is
        /// different from an empty dictionary.
        /// </summary>
        public Dictionary<int, string>? UploadedPartETags { get; set; }
    }
}
