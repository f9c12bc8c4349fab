/*
 * Handles reviewer actions on site progress cards. Single cards can be approved, sent back for
 * revision or merged into the desktop scheduler, and batch cards are approved in one call. Each
 * action first calls the cloud through _api, and only on success builds an updated card. That card
 * goes to ApplyProgressCardUpdate or ApplyProgressBatchCardUpdate, which find matching messages in
 * _historyCache under _historySync, persist patched copies through _storage and broadcast the card
 * on the UI thread. The realtime reminder handlers write to storage on a worker task, but only if
 * the session generation and account key captured at event time still hold.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Data;

// ── Main session class ───────────────────────────────────────────────────────

public sealed partial class DiscussSession : IDisposable
{
    /// <summary>
    /// Applies a progress batch card update to every cached message that carries the matching
    /// batch card, then persists patched copies of those messages.
    /// </summary>
    internal void ApplyProgressBatchCardUpdate(
        string hintThreadId,
        long messageId,
        string batchId,
        ProgressBatchCardInfo updatedCard,
        string? updatedContent = null,
        string? expectedProjectFile = null)
    {
        // Nothing can be matched without a card and some identifier. For example, messageId 0 with
        // a blank batchId and a blank card BatchId returns before any work is done.
        if (updatedCard == null || (messageId <= 0 && string.IsNullOrWhiteSpace(batchId) && string.IsNullOrWhiteSpace(updatedCard.BatchId)))
            return;
        int sessionGen = Volatile.Read(ref _sessionGeneration);

        string cleanHintTid = (hintThreadId ?? string.Empty).Trim();
        // An explicit batchId takes precedence over the card's own BatchId, and both are trimmed
        // before matching.
        string effBatchId = !string.IsNullOrWhiteSpace(batchId) ? batchId.Trim() : updatedCard.BatchId.Trim();
        // The project filter prefers expectedProjectFile over the card's ScheduleFile. An empty
        // filter skips the authorization check, while an unauthorized non-empty one drops the
        // whole update, so there is no broadcast and no persistence.
        string cleanProjFilter = !string.IsNullOrWhiteSpace(expectedProjectFile)
            ? expectedProjectFile.Trim()
            : (updatedCard.ScheduleFile ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(cleanProjFilter) && !IsAuthorizedProject(cleanProjFilter))
            return;

        // Pairs of thread id and patched copy are collected inside the lock and written to storage
        // only after it is released.
        var persistPlan = new List<(string ThreadId, DiscussMessageItem Msg)>();
        List<DiscussMessageItem> cacheMatches = new();
        lock (_historySync)
        {
            // A hint naming a cached thread limits the scan to that thread. A blank or uncached
            // hint falls back to scanning every cached thread.
            bool narrowToThread = !string.IsNullOrWhiteSpace(cleanHintTid) && _historyCache.TryGetValue(cleanHintTid, out _);
            IEnumerable<KeyValuePair<string, List<DiscussMessageItem>>> tids = narrowToThread
                ? new[] { new KeyValuePair<string, List<DiscussMessageItem>>(cleanHintTid, _historyCache[cleanHintTid]) }
                : _historyCache;
            foreach (KeyValuePair<string, List<DiscussMessageItem>> kv in tids)
            {
                bool touchedThread = false;
                foreach (DiscussMessageItem m in kv.Value)
                {
                    // A message is patched only when IsProgressBatchMessageMatch accepts it for
                    // the given message id and effective batch id.
                    if (!IsProgressBatchMessageMatch(m, messageId, effBatchId))
                        continue;

                    cacheMatches.Add(m);
                    touchedThread = true;
                    try
                    {
                        // The JSON round trip yields a separate instance, so the patch lands on
                        // the copy that gets persisted rather than on the cached object.
                        string msgJson = JsonSerializer.Serialize(m);
                        var clone = JsonSerializer.Deserialize<DiscussMessageItem>(msgJson);
                        // A null copy is skipped, so the message still counts as matched but
                        // nothing is persisted for it.
                        if (clone == null)
                            continue;
                        clone.ApplyProgressBatchCardUpdate(updatedCard, updatedContent);
                        persistPlan.Add((kv.Key, clone));
                    }
                    catch (Exception ex)
                    {
                        // A serialization failure is logged and only that message is skipped; the
                        // remaining matches are still processed.
                        DiscussDiagnosticLogger.TraceSwallowed("session", "apply_progress_batch_card_update_json", ex);
                    }
                }
                // Called while _historySync is still held, once for each thread that had at least
                // one match.
                if (touchedThread)
                    TouchHistoryLruLocked(kv.Key);
            }
        }

        // The permission is read here and captured, so the UI callback broadcasts with the value
        // current at update time.
        bool approve = CanCurrentUserApproveFieldProgress;
        // The broadcast is queued even when no cached message matched. It is skipped if the
        // session was disposed or auth was rejected by the time the callback runs.
        PostUi(() =>
        {
            if (_disposed || _authRejected)
                return;
            BroadcastProgressBatchCardUpdate(updatedCard, updatedContent, expectedProjectFile, approve);
        });
        // Storage gets one upsert per thread, with thread ids grouped case-insensitively. The
        // tasks are discarded, so this method returns without waiting for the writes.
        foreach (var group in persistPlan.GroupBy(x => x.ThreadId, StringComparer.OrdinalIgnoreCase))
            _ = _storage.UpsertMessagesAsync(group.Key, group.Select(x => x.Msg).ToList(), true);
    }

    /// <summary>
    /// Approves every still-pending submission of a batch card in one cloud call, then patches the
    /// cached card so that it shows the batch as reviewed.
    /// </summary>
    public async Task<(bool Ok, string Message)> ApproveProgressBatchCardAsync(DiscussMessageItem msg, CancellationToken ct = default)
    {
        var card = msg?.ProgressBatchCard;
        // A missing message, a missing batch card or an empty pending list fails before any role
        // check or cloud call.
        if (msg == null || card == null || card.PendingSubmissionIds == null || card.PendingSubmissionIds.Count == 0)
            return (false, "No pending submissions left in this batch.");

        if (!CanCurrentUserApproveFieldProgress)
            return (false, "Only PM, Planner, Admin, or Owner roles can approve progress.");

        // Ids of zero or below and duplicates are dropped. For example, [5, 5, 0, 7] becomes [5,
        // 7]; if nothing is left, the call fails without contacting the cloud.
        var pendingIds = card.PendingSubmissionIds
            .Where(id => id > 0)
            .Distinct()
            .ToArray();

        if (pendingIds.Length == 0)
            return (false, "No pending submissions left in this batch.");

        // The busy flag is set through PostUi because this method may run off the UI thread; the
        // finally block always clears it.
        PostUi(() => msg.IsProgressCardActionBusy = true);
        try
        {
            // The card's ScheduleFile falls back to the message's ProjectFile. A blank status date
            // is replaced by the default reporting Thursday computed from today.
            string schedFile = !string.IsNullOrWhiteSpace(card.ScheduleFile) ? card.ScheduleFile : msg.ProjectFile;
            string statusDate = string.IsNullOrWhiteSpace(card.StatusDate)
                ? FieldProgressHelpers.ComputeDefaultReportingThursdayIso(DateTime.Today)
                : card.StatusDate;
            // The request id is "pb_app_", the BatchId, "_" and 32 hex digits, cut to 64
            // characters. With a 10-character BatchId it is 7 + 10 + 1 + 32 = 50 characters and is
            // kept whole.
            string requestId = $"pb_app_{card.BatchId}_{Guid.NewGuid():N}";
            if (requestId.Length > 64)
                requestId = requestId.Substring(0, 64);

            var (ok, error) = await _api.ApproveProgressBatchAsync(
                schedFile,
                statusDate,
                pendingIds,
                "Batch approved from EVTAREL Discuss",
                requestId,
                ct
            ).ConfigureAwait(false);

            // On cloud failure the cloud's error text, or a generic message, is returned and the
            // cached card is left untouched.
            if (!ok)
                return (false, string.IsNullOrWhiteSpace(error) ? "Failed to approve progress batch." : error);

            // Locally synthesize updated batch card.
            var updatedCard = new ProgressBatchCardInfo
            {
                BatchId = card.BatchId,
                ScheduleFile = card.ScheduleFile,
                ProjectName = card.ProjectName,
                StatusDate = card.StatusDate,
                SubmittedBy = card.SubmittedBy,
                TotalCount = card.TotalCount,
                PendingCount = 0,
                ApprovedCount = card.ApprovedCount + pendingIds.Length,
                AppliedCount = card.AppliedCount,
                RejectedCount = card.RejectedCount,
                PhotoCount = card.PhotoCount,
                DelayCount = card.DelayCount,
                AvgDeltaPercent = card.AvgDeltaPercent,
                Status = card.RejectedCount > 0 ? "partial" : "approved",
                StatusLabel = card.RejectedCount > 0
                    ? $"Reviewed ({(card.ApprovedCount + pendingIds.Length + card.AppliedCount)}/{card.TotalCount} Approved)"
                    : "Approved by PM",
                ReviewedBy = _auth.Username,
                SubmissionIds = card.SubmissionIds.ToList(),
                PendingSubmissionIds = new List<int>(),
                PreviewItems = card.PreviewItems.ToList(),
                MoreCount = card.MoreCount,
                UpdatedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
            // The card built above moves all pending submissions into ApprovedCount. For example,
            // Total 10, Approved 2, Applied 1, Rejected 2 and 5 pending give ApprovedCount 7,
            // status "partial" and the label "Reviewed (8/10 Approved)"; with no rejections the
            // status is "approved". schedFile is passed as the project filter so that the
            // authorization check applies to the resolved file.
            ApplyProgressBatchCardUpdate(msg.ThreadId, msg.Id, card.BatchId, updatedCard, null, schedFile);
            return (true, $"Approved {pendingIds.Length} progress update(s)!");
        }
        finally
        {
            // Runs on every exit path, including failed calls, exceptions and cancellation.
            PostUi(() => msg.IsProgressCardActionBusy = false);
        }
    }

    /// <summary>
    /// Applies a per-task patch to cached progress *card* messages. Only copies and re-serializes
    /// messages whose <see cref="FieldProgressCardInfo.SubmissionId"/> matches (or the hinted message Id).
    /// </summary>
    internal void ApplyProgressCardUpdate(
        string hintThreadId,
        long messageId,
        int submissionId,
        FieldProgressCardInfo? updatedCard,
        string? expectedProjectFile = null)
    {
        // Requires a card and at least one positive identifier, either the message id or the
        // submission id.
        if (updatedCard == null || (messageId <= 0 && submissionId <= 0))
            return;
        int sessionGen = Volatile.Read(ref _sessionGeneration);
        string cleanHintTid = (hintThreadId ?? string.Empty).Trim();
        // The filter prefers expectedProjectFile over the card's ScheduleFile. A null or blank
        // result skips the authorization check, and an unauthorized project drops the update
        // entirely.
        string? cleanProjFilter = string.IsNullOrWhiteSpace(expectedProjectFile)
            ? updatedCard.ScheduleFile?.Trim()
            : expectedProjectFile.Trim();
        if (!string.IsNullOrWhiteSpace(cleanProjFilter) && !IsAuthorizedProject(cleanProjFilter))
            return;
        var touchedThreads = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var persistPlan = new List<(string ThreadId, DiscussMessageItem Msg)>();
        List<DiscussMessageItem> cacheMatches = new();
        lock (_historySync)
        {
            // Same narrowing as for batch cards: the scan is limited only when the hinted thread
            // is in the cache.
            bool narrowToThread = !string.IsNullOrWhiteSpace(cleanHintTid) && _historyCache.TryGetValue(cleanHintTid, out _);
            IEnumerable<KeyValuePair<string, List<DiscussMessageItem>>> tids = narrowToThread
                ? new[] { new KeyValuePair<string, List<DiscussMessageItem>>(cleanHintTid!, _historyCache[cleanHintTid!]) }
                : _historyCache;
            foreach (KeyValuePair<string, List<DiscussMessageItem>> kv in tids)
            {
                bool touchedThread = false;
                foreach (DiscussMessageItem m in kv.Value)
                {
                    // Matching is delegated to IsProgressCardMessageMatch with both the message id
                    // and the submission id.
                    bool match = IsProgressCardMessageMatch(m, messageId, submissionId);
                    if (!match)
                        continue;
                    cacheMatches.Add(m);
                    touchedThread = true;
                    touchedThreads.Add(kv.Key);
                    try
                    {
                        // The patch is applied to a JSON-round-tripped copy, which is what gets
                        // persisted.
                        string msgJson = JsonSerializer.Serialize(m);
                        var tClone = JsonSerializer.Deserialize<DiscussMessageItem>(msgJson);
                        if (tClone == null)
                            continue;
                        tClone.ApplyProgressCardUpdate(updatedCard);
                        persistPlan.Add((kv.Key, tClone));
                    }
                    catch (Exception ex)
                    {
                        // A failure for one message is logged and the loop moves on to the next
                        // match.
                        DiscussDiagnosticLogger.TraceSwallowed("session", "apply_progress_card_update_json", ex);
                    }
                }
                if (touchedThread)
                    TouchHistoryLruLocked(kv.Key);
            }
        }

        bool approve = CanCurrentUserApproveFieldProgress;
        PostUi(() =>
        {
            if (_disposed || _authRejected)
                return;
            // expectedProjectFile is passed as given, possibly null, not the filter resolved
            // above.
            BroadcastProgressCardUpdate(updatedCard, expectedProjectFile, approve);
        });
        // Storage gets one upsert per thread with case-insensitive grouping; these writes are not
        // awaited.
        foreach (var g in persistPlan.GroupBy(x => x.ThreadId, StringComparer.OrdinalIgnoreCase))
            _ = _storage.UpsertMessagesAsync(g.Key, g.Select(x => x.Msg).ToList(), true);
    }

    /// <summary>
    /// Approves a single submission on the cloud and, on success, marks the cached card as
    /// approved.
    /// </summary>
    public async Task<(bool Ok, string Message)> ApproveProgressCardAsync(DiscussMessageItem msg, CancellationToken ct = default)
    {
        var card = msg?.ProgressCard;
        if (msg == null || card == null || card.SubmissionId <= 0)
            return (false, "Invalid progress card.");

        PostUi(() => msg.IsProgressCardActionBusy = true);
        try
        {
            string schedFile = string.IsNullOrWhiteSpace(card.ScheduleFile)
                ? msg.ProjectFile
                : card.ScheduleFile!;
            string statusDate = string.IsNullOrWhiteSpace(card.StatusDate)
                ? FieldProgressHelpers.ComputeDefaultReportingThursdayIso(DateTime.Today)
                : card.StatusDate!;
            // The string is "pc_app_", the id, "_" and 32 hex digits, always at least 41
            // characters, so taking the first 32 never fails. With SubmissionId 1234 the prefix
            // uses 12 characters, leaving 20 hex digits.
            string requestId =
                $"pc_app_{card.SubmissionId}_{Guid.NewGuid():N}"[..32];
            var (ok, error) = await _api.ApproveFieldProgressAsync(
                schedFile,
                statusDate,
                card.SubmissionId,
                "Approved from EVTAREL Discuss",
                requestId,
                ct
            ).ConfigureAwait(false);

            if (!ok)
                return (false, string.IsNullOrWhiteSpace(error) ? "Failed to approve progress." : error);

            // The copy keeps every field of the original and records the reviewer and the note for
            // the approval.
            var updatedCard = CloneCardWithStatus(card, "approved", "Approved on Cloud",
                _auth.Username, "Approved from EVTAREL Discuss");
            // No project filter is passed, so the authorization check uses
            // updatedCard.ScheduleFile when it is set.
            ApplyProgressCardUpdate(msg.ThreadId, msg.Id, card.SubmissionId, updatedCard);
            // Math.Round rounds midpoints to even by default, so a ProposedPercent of 62.5 is
            // shown as 62%.
            return (true, $"Approved WBS {card.Wbs} ({Math.Round(card.ProposedPercent, 0):0}%)");
        }
        finally
        {
            PostUi(() => msg.IsProgressCardActionBusy = false);
        }
    }

    /// <summary>
    /// Sends a single Field Progress card back to the Site Engineer for
    /// revision (pending → rejected). Posts the rejection to the cloud and
    /// locally patches the cached card so the row resolves immediately.
    /// </summary>
    public async Task<(bool Ok, string Message)> RejectProgressCardAsync(
        DiscussMessageItem msg, string reason, CancellationToken ct = default)
    {
        var card = msg?.ProgressCard;
        if (msg == null || card == null || card.SubmissionId <= 0)
            return (false, "Invalid progress card.");

        // A blank reason is replaced with a default text, otherwise it is trimmed. The same text
        // goes to the cloud and into the card's ReviewNotes.
        string cleanReason = string.IsNullOrWhiteSpace(reason)
            ? "Revision requested from EVTAREL Discuss"
            : reason.Trim();

        PostUi(() => msg.IsProgressCardActionBusy = true);
        try
        {
            string schedFile = string.IsNullOrWhiteSpace(card.ScheduleFile)
                ? msg.ProjectFile
                : card.ScheduleFile!;
            string statusDate = string.IsNullOrWhiteSpace(card.StatusDate)
                ? FieldProgressHelpers.ComputeDefaultReportingThursdayIso(DateTime.Today)
                : card.StatusDate!;

            // The request id follows the approval's shape, "pc_rej_", the id, "_" and a guid,
            // truncated to 32 characters.
            var (ok, error) = await _api.RejectFieldProgressAsync(
                schedFile,
                statusDate,
                card.SubmissionId,
                cleanReason,
                $"pc_rej_{card.SubmissionId}_{Guid.NewGuid():N}"[..32],
                ct
            ).ConfigureAwait(false);

            if (!ok)
                return (false, string.IsNullOrWhiteSpace(error) ? "Failed to request revision." : error);

            // Status becomes "rejected" with the reviewer recorded, so the row resolves without
            // waiting for a refresh.
            var updatedCard = CloneCardWithStatus(card, "rejected", "Needs Revision",
                _auth.Username, cleanReason);
            ApplyProgressCardUpdate(msg.ThreadId, msg.Id, card.SubmissionId, updatedCard);
            return (true, "Sent revision request back to Site Engineer");
        }
        finally
        {
            PostUi(() => msg.IsProgressCardActionBusy = false);
        }
    }

    /// <summary>
    /// Merges an already approved card into the desktop schedule through
    /// MergeApprovedProgressAsync, then marks the card as applied.
    /// </summary>
    public async Task<(bool Ok, string Message)> ApplyProgressCardToMsProjectAsync(
        DiscussMessageItem msg, CancellationToken ct = default)
    {
        var card = msg?.ProgressCard;
        if (msg == null || card == null || card.SubmissionId <= 0)
            return (false, "Invalid progress card.");

        // The role, approval-state and project-access checks all run before the busy flag is set,
        // so a rejected request never shows the card as busy.
        if (!CanCurrentUserApproveFieldProgress)
            return (false, "Only PM, Planner, Scheduler, Admin, or Owner roles can apply field progress to MS Project.");

        if (!card.IsApproved)
            return (false, "Progress card must be approved on Cloud before applying to MS Project.");

        string schedFile = string.IsNullOrWhiteSpace(card.ScheduleFile) ? msg.ProjectFile : card.ScheduleFile!;
        if (!IsAuthorizedProject(schedFile))
            return (false, "You do not have access to this schedule project.");

        PostUi(() => msg.IsProgressCardActionBusy = true);
        try
        {
            // If the local save succeeded but the cloud did not confirm it, mergeOk is false, so
            // the card keeps its approved status and the action can be retried. When the cloud
            // already records the submission as applied, mergeOk is true and the card is marked
            // applied without a new save.
            var (mergeOk, merged, mergeResult) = await MergeApprovedProgressAsync(schedFile, card.SubmissionId, ct).ConfigureAwait(false);
            if (!mergeOk)
                return (false, mergeResult);

            // The merge message also becomes the card's ReviewNotes.
            var updatedCard = CloneCardWithStatus(card, "applied", "Merged in MS Project",
                _auth.Username, mergeResult);
            ApplyProgressCardUpdate(msg.ThreadId, msg.Id, card.SubmissionId, updatedCard);
            return (true, mergeResult);
        }
        finally
        {
            PostUi(() => msg.IsProgressCardActionBusy = false);
        }
    }

    /// <summary>
    /// Returns Ok for an overall success and Merged when the local schedule was saved in this call.
    /// It fetches the merge target from the cloud, checks the target path, saves through
    /// SchedulerFocusIpcClient and then acknowledges the merge to the cloud.
    /// </summary>
    internal async Task<(bool Ok, bool Merged, string Message)> MergeApprovedProgressAsync(
        string scheduleFile, int submissionId, CancellationToken ct)
    {
        // The folder is the first path segment after normalizing backslashes. For example,
        // "SiteA\Tower.mpp" gives "SiteA", and a name with no separator is used whole.
        string folder = scheduleFile.Replace('\\', '/').Split('/')[0].Trim();
        // The user and server are captured here so that a sign-in change or server switch between
        // awaits can be detected.
        string actor = _auth.Username ?? string.Empty;
        var server = _auth.ServerUrl;

        // Re-evaluated after each await. It fails when the session is disposed, the username or
        // server has changed, or the project is no longer authorized.
        bool HasMergeAccess() =>
            !_disposed &&
            string.Equals(_auth.Username ?? string.Empty, actor, StringComparison.Ordinal) &&
            Equals(_auth.ServerUrl, server) &&
            IsAuthorizedProject(scheduleFile);

        if (!HasMergeAccess())
            return (false, false, "You do not have access to apply progress to this project.");

        var (target, error) = await _api.GetFieldProgressMergeTargetAsync(folder, submissionId, ct).ConfigureAwait(false);
        if (target == null)
            return (false, false, error);

        // Access may have changed while the target was being fetched.
        if (!HasMergeAccess())
            return (false, false, "Project access changed. Reopen the progress card to continue.");

        // Ok but not Merged: nothing is written locally.
        if (target.AlreadyApplied)
            return (true, false, "Cloud already records this submission as applied.");

        // The target must be exactly folder/file.mpp in the same folder (compared
        // case-insensitively) and authorized. "SiteA/Tower.mpp" passes for folder SiteA, while
        // "SiteA/sub/Tower.mpp" or "SiteB/Tower.mpp" is refused.
        string path = target.ScheduleFile.Replace('\\', '/');
        string[] segs = path.Split('/');
        if (segs.Length != 2 ||
            !string.Equals(folder, segs[0], StringComparison.OrdinalIgnoreCase) ||
            !segs[1].EndsWith(".mpp", StringComparison.OrdinalIgnoreCase) ||
            !IsAuthorizedProject(path))
        {
            return (false, false, "Open Pull Field Progress in Scheduler to apply this submission to the intended native schedule.");
        }

        // The save sends the path, task id, WBS, percent, notes, actor, submission id and project
        // id of the cloud's merge target, not values taken from the card.
        var saved = await SchedulerFocusIpcClient.ApplyProgressAsync(
            path,
            target.TaskId,
            target.Wbs,
            target.Percent,
            target.Notes,
            true,
            12000,
            ct,
            actor,
            submissionId,
            target.ProjectId
        ).ConfigureAwait(false);
        // The save counts only if it reports success and a NewPercent exactly equal to the target
        // percent.
        if (!saved.Success || saved.AppliedPercent != target.Percent)
            return (false, false, string.IsNullOrWhiteSpace(saved.Message) ? "MS Project did not confirm the save." : saved.Message);

        // From here on the local save has happened, so every failure returns Merged true with a
        // retry message. When access has changed, no acknowledgement is sent.
        if (!HasMergeAccess())
            return (false, true, "MS Project saved the progress. Cloud did not confirm it. Retry to sync the status.");

        try
        {
            // The target's UpdatedAt value is sent along with the acknowledgement.
            var (acknowledged, _) = await _api.AcknowledgeFieldProgressAsync(
                folder,
                submissionId,
                $"Merged {target.Percent}% into MS Project from EVTAREL Discuss",
                ct,
                target.UpdatedAt
            ).ConfigureAwait(false);
            if (acknowledged)
                return (true, true, saved.Message);

            // An unacknowledged call is followed by a re-read of the merge target. If the cloud
            // now records the submission as applied, the merge counts as confirmed.
            var (recheck, _) = await _api.GetFieldProgressMergeTargetAsync(folder, submissionId, ct).ConfigureAwait(false);
            if (recheck?.AlreadyApplied ?? false)
                return (true, true, saved.Message);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException)
        {
            // Only network, IO and cancellation errors are swallowed here. Any other exception
            // propagates to the caller, whose finally block still clears the busy flag.
            DiscussDiagnosticLogger.TraceSwallowed("session", "confirm_saved_progress", ex);
        }
        return (false, true, "MS Project saved the progress. Cloud did not confirm it. Retry to sync the status.");
    }

    /// <summary>
    /// Builds a new card that copies every field of the source and sets the new status and label.
    /// reviewedBy and reviewNotes replace the source values only when they are non-blank.
    /// ReviewedAt is the current UTC time in round-trip "o" format, and UpdatedAtMs is in Unix
    /// milliseconds.
    /// </summary>
    private static FieldProgressCardInfo CloneCardWithStatus(
        FieldProgressCardInfo src, string status, string statusLabel,
        string? reviewedBy, string? reviewNotes)
    {
        return new FieldProgressCardInfo
        {
            SubmissionId = src.SubmissionId,
            ScheduleFile = src.ScheduleFile,
            TaskId = src.TaskId,
            TaskName = src.TaskName,
            Wbs = src.Wbs,
            StatusDate = src.StatusDate,
            PreviousPercent = src.PreviousPercent,
            ProposedPercent = src.ProposedPercent,
            PlannedPercent = src.PlannedPercent,
            DeltaPercent = src.DeltaPercent,
            Status = status,
            StatusLabel = statusLabel,
            SubmittedBy = src.SubmittedBy,
            SubmitterRole = src.SubmitterRole,
            ReviewedBy = string.IsNullOrWhiteSpace(reviewedBy) ? src.ReviewedBy : reviewedBy,
            ReviewedAt = DateTimeOffset.UtcNow.ToString("o"),
            ReviewNotes = string.IsNullOrWhiteSpace(reviewNotes) ? src.ReviewNotes : reviewNotes,
            Notes = src.Notes,
            DelayCategory = src.DelayCategory,
            DelayReason = src.DelayReason,
            PhotoCount = src.PhotoCount,
            PhotoUrl = src.PhotoUrl,
            HasQuantityTracking = src.HasQuantityTracking,
            ActualQuantity = src.ActualQuantity,
            TotalQuantity = src.TotalQuantity,
            Unit = src.Unit,
            UpdatedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    /// <summary>
    /// The event is raised on the UI thread and is suppressed if the session was disposed or auth
    /// was rejected before the callback runs.
    /// </summary>
    private void RaiseRemindersChangedOnUi()
    {
        PostUi(() =>
        {
            if (!_disposed && !_authRejected) RemindersChanged?.Invoke(this, EventArgs.Empty);
        });
    }

    /// <summary>
    /// Events are ignored while the session is disposed, auth is rejected, reauth is paused, no
    /// token is held or the event carries no reminder. The session generation and account key are
    /// captured so the worker can detect a sign-out or account switch.
    /// </summary>
    private void OnRealtimeReminderSynced(object? sender, RealtimeReminderEventArgs e)
    {
        if (_disposed || _authRejected || IsReauthPaused || !_auth.HasAnyToken || e.Reminder == null) return;
        int sessionGen = Volatile.Read(ref _sessionGeneration);
        string acctKey = _storage.AccountKey;
        _ = Task.Run(async () =>
        {
            try
            {
                // If the generation or account has changed, the reminder is not reconciled, so it
                // never lands in another account's storage.
                if (!IsSessionGenerationValid(sessionGen) ||
                    !string.Equals(acctKey, _storage.AccountKey, StringComparison.Ordinal)) return;
                await _storage.ReconcileCloudRemindersAsync(new[] { e.Reminder }).ConfigureAwait(false);
                // Listeners are notified only if the session is still the same one after the
                // reconcile.
                if (IsSessionGenerationValid(sessionGen)) RaiseRemindersChangedOnUi();
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("session", "realtime_reminder_synced_handle", ex);
            }
        });
    }

    /// <summary>
    /// Same entry guards and captured state as the synced handler. Here the reminder is also
    /// checked against the user's project access.
    /// </summary>
    private void OnRealtimeReminderDue(object? sender, RealtimeReminderEventArgs e)
    {
        if (_disposed || _authRejected || IsReauthPaused || !_auth.HasAnyToken || e.Reminder == null) return;
        int sessionGen = Volatile.Read(ref _sessionGeneration);
        string acctKey = _storage.AccountKey;
        _ = Task.Run(async () =>
        {
            try
            {
                bool stillValid = IsSessionGenerationValid(sessionGen) &&
                                  string.Equals(acctKey, _storage.AccountKey, StringComparison.Ordinal);
                // A reminder with a non-empty ProjectFile that the user is not authorized for is
                // treated like one from a stale session.
                if (stillValid && e.Reminder!.ProjectFile is { Length: > 0 } f && !IsAuthorizedProject(f))
                    stillValid = false;
                // This path marks the reminder as processed locally only while the captured session
                // and account still hold, and returns without raising RemindersChanged.
                if (!stillValid)
                {
                    if (IsSessionGenerationValid(sessionGen) &&
                        string.Equals(acctKey, _storage.AccountKey, StringComparison.Ordinal))
                        await _storage.MarkCloudReminderProcessedLocalOnlyAsync(e.Reminder).ConfigureAwait(false);
                    return;
                }
                await _storage.MarkCloudReminderProcessedLocalOnlyAsync(e.Reminder).ConfigureAwait(false);
                if (IsSessionGenerationValid(sessionGen))
                {
                    RaiseRemindersChangedOnUi();
                    var due = e.Reminder!;
                    PostUi(() => { if (!_disposed && IsSessionGenerationValid(sessionGen)) CloudReminderDue?.Invoke(this, due); });
                }
            }
            catch (Exception ex)
            {
                // Errors from the worker are logged and never reach the realtime caller.
                DiscussDiagnosticLogger.TraceSwallowed("session", "realtime_reminder_due_handle", ex);
            }
        });
    }
}
