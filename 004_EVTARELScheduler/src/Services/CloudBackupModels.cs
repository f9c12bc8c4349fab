/*
 * Plain records for one project's cloud history: its revisions, its backup files and the wrapper
 * holding both lists. Every string starts empty and every list starts as an empty list, so a
 * freshly built record holds no nulls.
 */
using System.Collections.Generic;

namespace EVTAREL.Scheduler.Services
{
    public class CloudRevisionDto
    {
        public int Id { get; set; }
        public string RevisionCode { get; set; } = string.Empty;
        public string RevisionType { get; set; } = string.Empty;
        public string CutoffDate { get; set; } = string.Empty;
        public string PublishedBy { get; set; } = string.Empty;
        public string PublishedAt { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
        public string BackupFilename { get; set; } = string.Empty;
        public long FileSizeBytes { get; set; }

        /// <summary>
        /// Zero or negative shows "-"; below 1,048,576 bytes the size shows in KB with one decimal,
        /// otherwise in MB with two. For example, 1536 gives "1.5 KB" and 3,145,728 gives "3.00
        /// MB", with the decimal separator of the current culture.
        /// </summary>
        public string DisplaySize =>
            FileSizeBytes <= 0 ? "-"
            : FileSizeBytes < 1048576 ? $"{FileSizeBytes / 1024.0:F1} KB"
            : $"{FileSizeBytes / 1048576.0:F2} MB";
    }

    public class CloudBackupDto
    {
        public string Filename { get; set; } = string.Empty;
        public long FileSizeBytes { get; set; }
        public string ModifiedAt { get; set; } = string.Empty;

        /// <summary>
        /// Same thresholds and formatting as CloudRevisionDto.DisplaySize.
        /// </summary>
        public string DisplaySize =>
            FileSizeBytes <= 0 ? "-"
            : FileSizeBytes < 1048576 ? $"{FileSizeBytes / 1024.0:F1} KB"
            : $"{FileSizeBytes / 1048576.0:F2} MB";
    }

    public class CloudHistoryResultDto
    {
        public string ProjectFolder { get; set; } = string.Empty;
        public string ProjectCode { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string ActiveSchedule { get; set; } = string.Empty;
        public int RevisionsCount { get; set; }
        public List<CloudRevisionDto> Revisions { get; set; } = new List<CloudRevisionDto>();
        public List<CloudBackupDto> Backups { get; set; } = new List<CloudBackupDto>();
    }
}
