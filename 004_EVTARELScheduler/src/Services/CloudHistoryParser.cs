/*
 * Maps a loosely typed key-value payload of one project's cloud history into a
 * CloudHistoryResultDto. ParseHistory reads the project fields, then each revision and backup
 * entry, trying snake_case keys before camelCase ones through ReadString and ReadInt64. Missing or
 * unparsable values become empty strings or 0 rather than errors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace EVTAREL.Scheduler.Services
{
    internal static class CloudHistoryParser
    {
        public static global::EVTAREL.Scheduler.Services.CloudHistoryResultDto ParseHistory(Dictionary<string, object> values, string projectFolder)
        {
            // values must not be null, since every read calls TryGetValue on it.
            global::EVTAREL.Scheduler.Services.CloudHistoryResultDto result = new global::EVTAREL.Scheduler.Services.CloudHistoryResultDto
            {
                ProjectFolder = projectFolder,
                ProjectCode = ReadString(values, "project_code"),
                DisplayName = ReadString(values, "display_name"),
                ActiveSchedule = ReadString(values, "active_schedule")
            };

            // An absent or non-enumerable revisions value leaves the list empty, and entries that
            // are not Dictionary<string, object> are skipped.
            if (values.TryGetValue("revisions", out object revisionsValue) && revisionsValue is System.Collections.IEnumerable revisionItems)
            {
                foreach (object item in revisionItems)
                {
                    if (!(item is Dictionary<string, object> revisionValues))
                    {
                        continue;
                    }

                    global::EVTAREL.Scheduler.Services.CloudRevisionDto revision = new global::EVTAREL.Scheduler.Services.CloudRevisionDto
                    {
                        // Id goes through its string form, so 7 or "7" give 7, while a string
                        // "7.0" or a missing id gives 0.
                        Id = int.TryParse(ReadString(revisionValues, "id"), out int id)
                            ? id
                            : 0,
                        RevisionCode = ReadString(revisionValues, "revision_code", "revisionCode", "code"),
                        RevisionType = ReadString(revisionValues, "revision_type"),
                        CutoffDate = ReadString(revisionValues, "cutoff_date"),
                        PublishedBy = ReadString(revisionValues, "published_by", "publishedBy"),
                        PublishedAt = ReadString(revisionValues, "published_at", "publishedAt"),
                        Notes = ReadString(revisionValues, "notes"),
                        BackupFilename = ReadString(revisionValues, "backup_filename", "backupFilename"),
                        FileSizeBytes = ReadInt64(revisionValues, "file_size_bytes", "fileSizeBytes")
                    };

                    result.Revisions.Add(revision);

                    // A blank top-level active_schedule is filled from the first revision whose
                    // is_active is a real bool true; a string "true" does not count, and once
                    // filled with non-blank text later revisions cannot change it.
                    if (string.IsNullOrWhiteSpace(result.ActiveSchedule) &&
                        revisionValues.TryGetValue("is_active", out object activeValue) &&
                        activeValue is bool isActive &&
                        isActive)
                    {
                        result.ActiveSchedule = revision.BackupFilename;
                    }
                }
            }

            if (values.TryGetValue("backups", out object backupsValue) && backupsValue is System.Collections.IEnumerable backupItems)
            {
                foreach (object item in backupItems)
                {
                    if (!(item is Dictionary<string, object> backupValues))
                    {
                        continue;
                    }

                    result.Backups.Add(new global::EVTAREL.Scheduler.Services.CloudBackupDto
                    {
                        Filename = ReadString(backupValues, "filename", "fileName"),
                        FileSizeBytes = ReadInt64(backupValues, "file_size_bytes", "fileSizeBytes"),
                        ModifiedAt = ReadString(backupValues, "modified_at")
                    });
                }
            }

            // RevisionsCount always equals the number of parsed revisions, whatever count the
            // payload may carry.
            result.RevisionsCount = result.Revisions.Count;
            return result;
        }

        /// <summary>
        /// Keys are tried in order, and the first present key with non-blank text wins. A present
        /// but blank value falls through to the next key, and nothing found gives an empty string.
        /// Invariant culture keeps numbers such as 1.5 formatted with a dot.
        /// </summary>
        private static string ReadString(Dictionary<string, object> values, params string[] keys)
        {
            foreach (string key in keys)
            {
                if (!values.TryGetValue(key, out object value))
                {
                    continue;
                }

                string text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return text;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Parses that text as an integer in invariant culture, allowing surrounding whitespace and
        /// a leading sign. "2048" gives 2048, while "2 KB", "1.5e3" or a value too large for a long
        /// give 0.
        /// </summary>
        private static long ReadInt64(Dictionary<string, object> values, params string[] keys)
        {
            return long.TryParse(
                ReadString(values, keys),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out long number)
                ? number
                : 0;
        }
    }
}
