/*
 * Captures the leaf tasks of a published schedule as a snapshot, saves it as JSON in a per-project
 * file on local disk, reads the prior file back and compares the two into a summary that renders
 * announcement text. A publish flow uses it in a fixed order: TryLoadPreviousSnapshot, then
 * FromTaskItems for the current tasks, then ComputeDiff(previous, current), then
 * SavePublishedSnapshot(current) so it becomes the next baseline. Saving overwrites the single
 * file kept for that project, so loading must come before saving or the comparison is against
 * itself. Tasks are matched across the two snapshots by a string key, and the summary object
 * carries only what ComputeDiff filled in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;

namespace EVTAREL.Scheduler.Services
{
    /// <summary>
    /// Lightweight local snapshot of a published project's leaf tasks.
    /// Captured on every publish and compared against the next publish to
    /// synthesise a human-readable "what changed since last revision" banner
    /// for the Publish Discussion draft.
    ///
    /// Stored as JSON at <c>%LOCALAPPDATA%\EVTARELScheduler\RevisionSnapshots\&lt;projectKey&gt;.json</c>.
    /// Nothing leaves the machine — this is a private cache.
    /// </summary>
    public static class ScheduleRevisionDiffService
    {
        /// <summary>
        /// Used whenever no override directory is passed; it is resolved on every read from the
        /// per-user local application data folder.
        /// </summary>
        public static string DefaultSnapshotDirectory
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "EVTARELScheduler",
                    "RevisionSnapshots");
            }
        }

        /// <summary>Build a snapshot from a list of leaf task items captured at publish time.</summary>
        public static PublishedScheduleSnapshot FromTaskItems(
            string projectFolder,
            string revisionCode,
            DateTime? statusDate,
            IEnumerable<PublishedTaskSnapshotItem> items)
        {
            // Each kept item is copied into a new object, so later changes to the caller's items
            // do not alter the snapshot; null items and summary tasks are dropped, and a null Wbs
            // or Name becomes an empty string.
            List<PublishedTaskSnapshotItem> leafItems = new List<PublishedTaskSnapshotItem>();
            if (items != null)
            {
                foreach (PublishedTaskSnapshotItem item in items)
                {
                    if (item == null || item.IsSummary) continue;
                    leafItems.Add(new PublishedTaskSnapshotItem
                    {
                        Uid = item.Uid,
                        Wbs = item.Wbs ?? string.Empty,
                        Name = item.Name ?? string.Empty,
                        PercentComplete = item.PercentComplete,
                        StartUtcTicks = item.StartUtcTicks,
                        FinishUtcTicks = item.FinishUtcTicks,
                        IsMilestone = item.IsMilestone,
                        IsSummary = false,
                        IsCritical = item.IsCritical,
                        DurationMinutes = item.DurationMinutes
                    });
                }
            }
            // StatusDateIso is empty when the status date is missing or equals DateTime.MinValue,
            // otherwise a yyyy-MM-dd string; PublishedAtUtcIso records capture time as round-trip
            // "o" UTC text.
            return new PublishedScheduleSnapshot
            {
                ProjectFolder = projectFolder ?? string.Empty,
                RevisionCode = revisionCode ?? string.Empty,
                StatusDateIso = statusDate.HasValue && statusDate.Value != DateTime.MinValue
                    ? statusDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                    : string.Empty,
                PublishedAtUtcIso = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                Tasks = leafItems
            };
        }

        /// <summary>
        /// Compute a diff between a previous snapshot and the current one. Both
        /// snapshots may be null (forward-only diff). When <paramref name="previous"/>
        /// is null, the result reports zero changes with HasPreviousBaseline=false.
        /// </summary>
        public static ScheduleRevisionDiffSummary ComputeDiff(
            PublishedScheduleSnapshot previous,
            PublishedScheduleSnapshot current,
            int milestoneSlipThresholdDays = 5)
        {
            // Summary and null entries are filtered again because a snapshot loaded from disk is
            // not guaranteed clean; a null current gives zero leaves, so every previous task then
            // counts as removed.
            List<PublishedTaskSnapshotItem> currentLeaves = (current?.Tasks ?? new List<PublishedTaskSnapshotItem>())
                .Where(t => t != null && !t.IsSummary)
                .ToList();

            // TotalLeafTasks is filled before the baseline check so the first-publish headline can
            // still report a task count.
            ScheduleRevisionDiffSummary result = new ScheduleRevisionDiffSummary
            {
                HasPreviousBaseline = previous != null && previous.Tasks != null,
                PreviousRevisionCode = previous?.RevisionCode ?? string.Empty,
                TotalLeafTasks = currentLeaves.Count
            };
            // Without a baseline every counter stays zero and every list stays empty.
            if (!result.HasPreviousBaseline) return result;

            Dictionary<string, PublishedTaskSnapshotItem> previousByKey = ToKeyLookup(previous.Tasks);
            Dictionary<string, PublishedTaskSnapshotItem> currentByKey = ToKeyLookup(currentLeaves);

            double actualDeltaSum = 0;
            // Each current key is either absent from the previous lookup, which makes it an added
            // task, or paired with its previous item and compared for progress, milestone date and
            // critical flag.
            foreach (KeyValuePair<string, PublishedTaskSnapshotItem> kvp in currentByKey)
            {
                PublishedTaskSnapshotItem curr = kvp.Value;
                PublishedTaskSnapshotItem prev;
                if (!previousByKey.TryGetValue(kvp.Key, out prev))
                {
                    result.AddedCount++;
                    // Only the first five added tasks with a non-blank name are sampled, in
                    // dictionary enumeration order; unnamed additions are still counted.
                    if (result.SampleAddedNames.Count < 5 && !string.IsNullOrWhiteSpace(curr.Name))
                    {
                        result.SampleAddedNames.Add(string.IsNullOrWhiteSpace(curr.Wbs) ? curr.Name : curr.Wbs + " " + curr.Name);
                    }
                    if (curr.IsCritical) result.CriticalPathAddedCount++;
                    continue;
                }

                // Any inequality counts as one update; for example 40 to 65 adds +25 to the sum
                // and 80 to 70 adds -10, giving an average of 7.5 over two updates.
                if (curr.PercentComplete != prev.PercentComplete)
                {
                    result.ProgressUpdatedCount++;
                    actualDeltaSum += (curr.PercentComplete - prev.PercentComplete);
                    if (result.SampleProgressNames.Count < 5 && !string.IsNullOrWhiteSpace(curr.Name))
                    {
                        result.SampleProgressNames.Add(curr.Name);
                    }
                }

                // Milestone slip: only count date movement, not % complete.
                if (curr.IsMilestone && prev.FinishUtcTicks.HasValue && curr.FinishUtcTicks.HasValue)
                {
                    // Ticks are read as UTC; only forward movement beyond the threshold is
                    // recorded, so a milestone pulled earlier never appears, and a milestone with
                    // no finish on either side is skipped.
                    DateTime prevFinish = new DateTime(prev.FinishUtcTicks.Value, DateTimeKind.Utc);
                    DateTime currFinish = new DateTime(curr.FinishUtcTicks.Value, DateTimeKind.Utc);
                    double slipDays = (currFinish - prevFinish).TotalDays;
                    // With the default threshold of 5, a move of exactly 5.0 days is ignored,
                    // while 7.4 days is recorded as SlipDays 7.
                    if (slipDays > milestoneSlipThresholdDays)
                    {
                        result.SlippedMilestones.Add(new SlippedMilestoneInfo
                        {
                            Wbs = curr.Wbs ?? string.Empty,
                            Name = curr.Name ?? string.Empty,
                            OldFinishUtc = prevFinish,
                            NewFinishUtc = currFinish,
                            SlipDays = (int)Math.Round(slipDays)
                        });
                    }
                }

                // Critical flag shifts.
                if (!prev.IsCritical && curr.IsCritical) result.CriticalPathAddedCount++;
                else if (prev.IsCritical && !curr.IsCritical) result.CriticalPathRemovedCount++;
            }

            // Previous keys missing from the current lookup are removals; a removed critical task
            // also counts as leaving the critical path.
            foreach (KeyValuePair<string, PublishedTaskSnapshotItem> kvp in previousByKey)
            {
                if (!currentByKey.ContainsKey(kvp.Key))
                {
                    result.RemovedCount++;
                    if (kvp.Value.IsCritical) result.CriticalPathRemovedCount++;
                }
            }

            // The guard avoids dividing by zero, leaving the average at 0 when nothing progressed.
            if (result.ProgressUpdatedCount > 0)
            {
                result.AverageActualDeltaPct = Math.Round(actualDeltaSum / result.ProgressUpdatedCount, 1);
            }
            return result;
        }

        /// <summary>
        /// Persist the published snapshot to disk via write-temp + rename
        /// to avoid half-written files on a crash mid-save.
        /// </summary>
        public static void SavePublishedSnapshot(PublishedScheduleSnapshot snapshot, string baseDirOverride = null)
        {
            // A snapshot without a project folder is silently not saved, since the file name is
            // derived from that folder.
            if (snapshot == null || string.IsNullOrWhiteSpace(snapshot.ProjectFolder)) return;
            string dir = string.IsNullOrWhiteSpace(baseDirOverride)
                ? DefaultSnapshotDirectory
                : baseDirOverride.Trim();
            Directory.CreateDirectory(dir);

            // Different folder names that sanitise to the same text, such as "A B" and "A_B",
            // share one snapshot file.
            string filePath = BuildSnapshotFilePath(dir, snapshot.ProjectFolder);
            string tempPath = filePath + ".tmp";
            // FileMode.Create truncates any .tmp file left by an earlier interrupted save.
            using (FileStream stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(PublishedScheduleSnapshot));
                serializer.WriteObject(stream, snapshot);
            }
            // File.Move throws on .NET Framework when the destination exists, so the old file is
            // deleted first.
            if (File.Exists(filePath)) File.Delete(filePath);
            File.Move(tempPath, filePath);
        }

        /// <summary>
        /// Returns null for a blank folder, a missing file or any read or deserialisation error;
        /// ComputeDiff accepts that null and reports no baseline.
        /// </summary>
        public static PublishedScheduleSnapshot TryLoadPreviousSnapshot(string projectFolder, string baseDirOverride = null)
        {
            if (string.IsNullOrWhiteSpace(projectFolder)) return null;
            try
            {
                string dir = string.IsNullOrWhiteSpace(baseDirOverride)
                    ? DefaultSnapshotDirectory
                    : baseDirOverride.Trim();
                string filePath = BuildSnapshotFilePath(dir, projectFolder);
                if (!File.Exists(filePath)) return null;
                using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(PublishedScheduleSnapshot));
                    // The `as` cast yields null when the JSON does not deserialise to a snapshot.
                    return serializer.ReadObject(stream) as PublishedScheduleSnapshot;
                }
            }
            catch
            {
                // Corrupt or missing snapshot — silent fallback so caller can still
                // ship a "(no baseline)" diff. Never block the publish flow.
                return null;
            }
        }

        /// <summary>
        /// Keys compare case-insensitively, and for a duplicate key the first item wins and later
        /// ones are dropped; a Uid of zero or less uses the fallback key.
        /// </summary>
        private static Dictionary<string, PublishedTaskSnapshotItem> ToKeyLookup(IEnumerable<PublishedTaskSnapshotItem> tasks)
        {
            // UID is the stable identity across publishes; WBS+name is a fallback for
            // tasks without a UID.
            Dictionary<string, PublishedTaskSnapshotItem> lookup = new Dictionary<string, PublishedTaskSnapshotItem>(StringComparer.OrdinalIgnoreCase);
            if (tasks == null) return lookup;
            // The fallback key embeds the occurrence count of that WBS+name among tasks without a
            // UID, so repeated WBS+name pairs stay distinct while insertions or removals of other
            // tasks do not change the key.
            Dictionary<string, int> fallbackCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (PublishedTaskSnapshotItem item in tasks)
            {
                if (item == null || item.IsSummary) continue;
                string fallbackBase = (item.Wbs ?? string.Empty).Trim() + "|" + (item.Name ?? string.Empty).Trim();
                int counter = 0;
                if (item.Uid <= 0)
                {
                    fallbackCounts.TryGetValue(fallbackBase, out counter);
                    fallbackCounts[fallbackBase] = counter + 1;
                }
                string key = item.Uid > 0
                    ? "uid:" + item.Uid.ToString(CultureInfo.InvariantCulture)
                    : "wbsName:" + fallbackBase + "|" + counter.ToString();
                if (!lookup.ContainsKey(key))
                {
                    lookup[key] = item;
                }
            }
            return lookup;
        }

        /// <summary>
        /// Every character that is not a letter, digit, hyphen or underscore becomes an underscore,
        /// so "Bridge Deck (Phase 2)" gives Bridge_Deck__Phase_2_.json; a name that is empty after
        /// trimming gives project.json.
        /// </summary>
        private static string BuildSnapshotFilePath(string baseDir, string projectFolder)
        {
            // Replace anything path-invalid with underscores; cap to 80 chars so the
            // filename never overruns path length limits.
            StringBuilder sb = new StringBuilder(projectFolder.Length);
            string trimmed = projectFolder.Trim();
            for (int i = 0; i < trimmed.Length; i++)
            {
                char ch = trimmed[i];
                sb.Append(char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' ? ch : '_');
            }
            string safeName = sb.Length > 0 ? sb.ToString() : "project";
            if (safeName.Length > 80) safeName = safeName.Substring(0, 80);
            return Path.Combine(baseDir, safeName + ".json");
        }
    }

    /// <summary>Structured summary intended for drafting a publish discussion post.</summary>
    public sealed class ScheduleRevisionDiffSummary
    {
        public bool HasPreviousBaseline { get; set; }
        public string PreviousRevisionCode { get; set; }
        public int TotalLeafTasks { get; set; }
        public int AddedCount { get; set; }
        public int RemovedCount { get; set; }
        public int ProgressUpdatedCount { get; set; }
        /// <summary>
        /// Counts tasks added while critical plus matched tasks that became critical;
        /// CriticalPathRemovedCount mirrors this with removed critical tasks and matched tasks that
        /// lost the flag.
        /// </summary>
        public int CriticalPathAddedCount { get; set; }
        public int CriticalPathRemovedCount { get; set; }
        public List<SlippedMilestoneInfo> SlippedMilestones { get; set; } = new List<SlippedMilestoneInfo>();
        public List<string> SampleAddedNames { get; set; } = new List<string>();
        public List<string> SampleProgressNames { get; set; } = new List<string>();
        public bool CriticalPathShifted { get { return CriticalPathAddedCount > 0 || CriticalPathRemovedCount > 0; } }
        /// <summary>
        /// Mean change in percent complete over the tasks whose value changed, rounded to one
        /// decimal; it can be negative.
        /// </summary>
        public double AverageActualDeltaPct { get; set; }
        /// <summary>
        /// The leaf-task total alone never counts as a change.
        /// </summary>
        public bool HasAnyChanges
        {
            get
            {
                return AddedCount > 0
                    || RemovedCount > 0
                    || ProgressUpdatedCount > 0
                    || SlippedMilestones.Count > 0
                    || CriticalPathShifted;
            }
        }

        /// <summary>One-line headline suitable for the announcement body's first paragraph.</summary>
        public string BuildHeadlineSummary()
        {
            // Exactly one of three forms is returned: initial baseline, no changes since the
            // previous revision, or a list of the nonzero parts.
            if (!HasPreviousBaseline)
            {
                return string.Format(CultureInfo.InvariantCulture, "Initial published baseline — {0} leaf tasks.", TotalLeafTasks);
            }
            if (!HasAnyChanges)
            {
                string prev = string.IsNullOrWhiteSpace(PreviousRevisionCode) ? "previous publish" : PreviousRevisionCode;
                return string.Format(CultureInfo.InvariantCulture, "No structural changes since {0} — refresh covers {1} leaf tasks.", prev, TotalLeafTasks);
            }
            List<string> parts = new List<string>();
            // Parts are joined with a middle dot; for example 3 additions and 2 progress updates
            // give "+3 task(s) · 2 progress update(s)".
            if (AddedCount > 0) parts.Add("+" + AddedCount.ToString() + " task(s)");
            if (RemovedCount > 0) parts.Add("−" + RemovedCount.ToString() + " task(s)");
            if (ProgressUpdatedCount > 0) parts.Add(ProgressUpdatedCount.ToString() + " progress update(s)");
            if (SlippedMilestones.Count > 0) parts.Add(SlippedMilestones.Count.ToString() + " milestone" + (SlippedMilestones.Count == 1 ? "" : "s") + " shifted >5 days");
            if (CriticalPathShifted) parts.Add("critical path shifted");
            return string.Join(" · ", parts);
        }

        /// <summary>Multi-line details block — each line is one bullet in the post card.</summary>
        public string BuildDetailsText()
        {
            if (!HasPreviousBaseline)
            {
                return "Leaf tasks are now visible to every team member; future publishes will be diffed automatically against this baseline.";
            }
            List<string> lines = new List<string>();
            if (ProgressUpdatedCount > 0)
            {
                // Only a plus sign is added here; a negative average such as -2.5 already formats
                // with its own minus, giving "-2.5 pts".
                string direction = AverageActualDeltaPct >= 0 ? "+" : "";
                lines.Add(string.Format(CultureInfo.InvariantCulture, "Average progress moved {0}{1:0.0} pts across {2} updated task(s).",
                    direction, AverageActualDeltaPct, ProgressUpdatedCount));
            }
            if (SlippedMilestones.Count > 0)
            {
                // Only the two largest slips are named, and equal SlipDays keep the order in which
                // ComputeDiff found them.
                IEnumerable<string> slipCallouts = SlippedMilestones
                    .OrderByDescending(s => s.SlipDays)
                    .Take(2)
                    .Select(s => string.Format(CultureInfo.InvariantCulture, "{0} (+{1}d)",
                        string.IsNullOrWhiteSpace(s.Wbs) ? s.Name : s.Wbs + " " + s.Name, s.SlipDays));
                lines.Add("Milestone slip: " + string.Join("; ", slipCallouts));
            }
            if (CriticalPathShifted)
            {
                lines.Add(string.Format(CultureInfo.InvariantCulture, "Critical path membership changed — +{0} / −{1} tasks now on/off the path.",
                    CriticalPathAddedCount, CriticalPathRemovedCount));
            }
            // New-scope names appear only when no other detail line was produced, and at most
            // three of the five sampled names are shown.
            if (lines.Count == 0 && AddedCount > 0 && SampleAddedNames.Count > 0)
            {
                lines.Add("New scope highlights: " + string.Join(", ", SampleAddedNames.Take(3)));
            }
            // Reached whenever nothing above applied, which includes a diff holding only removals
            // or only unnamed additions.
            if (lines.Count == 0)
            {
                string prev = string.IsNullOrWhiteSpace(PreviousRevisionCode) ? "the previous baseline" : PreviousRevisionCode;
                lines.Add("Schedule data in this publish matches " + prev + " — published as a refresh.");
            }
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Compose a complete announcement body (headline + detail bullets) ready
        /// to drop into the Publish Discussion's Summary textbox. Caller can further
        /// edit—this is a starting draft, not a final message.
        /// </summary>
        public string FormatDiscussionAnnouncement(
            string projectDisplayName,
            string revisionCode,
            string statusDateDisplay,
            string notes)
        {
            StringBuilder sb = new StringBuilder();
            // Blank inputs fall back to placeholder wording so the first line always has a project
            // and a revision.
            string proj = string.IsNullOrWhiteSpace(projectDisplayName) ? "This project" : projectDisplayName.Trim();
            string rev = string.IsNullOrWhiteSpace(revisionCode) ? "(unrevised)" : revisionCode.Trim();
            sb.Append("EVTAREL refresh — ").Append(proj).Append(" / ").Append(rev).Append(".");
            // The status line is omitted when the display text is blank or reads "Not set" in any
            // letter case.
            if (!string.IsNullOrWhiteSpace(statusDateDisplay) && !string.Equals(statusDateDisplay, "Not set", StringComparison.OrdinalIgnoreCase))
            {
                sb.AppendLine().Append("Status date: ").Append(statusDateDisplay.Trim());
            }
            // The headline is reused as the summary line; BuildDetailsText is not part of this
            // body.
            sb.AppendLine().AppendLine().Append("What changed: ").Append(BuildHeadlineSummary());

            // Cap at the 4 most-slipped milestones so a heavily-shifted project
            // doesn't produce an overly long message body.
            if (SlippedMilestones.Count > 0)
            {
                sb.AppendLine().Append("Milestone slips worth watching:");
                // At most four slips, largest first, each with its old and new finish dates as UTC
                // yyyy-MM-dd.
                foreach (SlippedMilestoneInfo slip in SlippedMilestones.OrderByDescending(s => s.SlipDays).Take(4))
                {
                    string label = string.IsNullOrWhiteSpace(slip.Wbs) ? slip.Name : slip.Wbs + " · " + slip.Name;
                    sb.AppendLine().Append("  • ").Append(label).Append(" — ").Append(slip.SlipDays)
                        .Append(" days (").Append(slip.OldFinishUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
                        .Append(" → ").Append(slip.NewFinishUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Append(')');
                }
            }
            if (CriticalPathShifted)
            {
                sb.AppendLine().AppendFormat(CultureInfo.InvariantCulture,
                    "Critical path shifted: +{0} on / −{1} off.", CriticalPathAddedCount, CriticalPathRemovedCount);
            }
            if (!string.IsNullOrWhiteSpace(notes))
            {
                // Notes are trimmed and placed last, after a blank line.
                sb.AppendLine().AppendLine().Append("Additional context: ").Append(notes.Trim());
            }
            return sb.ToString();
        }
    }
}
