/*
 * Loads the replies under a root chat message, posts new replies to it, and submits field-progress
 * entries for schedule tasks. GetSubThreadRepliesAsync merges replies fetched from the server with
 * replies found in the live message list and the per-thread history cache. Replies are keyed by a
 * sync identity, so a server copy wins over a local copy of the same reply.
 * SubmitFieldProgressFromDiscussAsync sends an entry; on success
 * FinalizeSuccessfulFieldProgressSubmitAsync approves it when the role allows, merges it into the
 * schedule, updates the cached task progress and posts a summary card. Transient failures go to
 * the on-disk outbox, which DrainFieldProgressOutboxAsync resends one row at a time behind a
 * single-entry gate. The realtime handlers drop events for inactive sessions or unauthorized
 * projects before updating cards.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Windows;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Data;

public sealed partial class DiscussSession : IDisposable
{
	// ---------------------------------------------------------------------
    // SUB-THREAD REPLY APIs
    // ---------------------------------------------------------------------
    public async Task<DiscussSubThreadResult> GetSubThreadRepliesAsync(
        string? threadId,
        DiscussMessageItem rootMessage,
        CancellationToken ct = default)
    {
        // A null root gives an empty result instead of throwing.
        if (rootMessage == null)
            return new DiscussSubThreadResult();

        // The thread id comes from the trimmed argument first, then the root's own ThreadId, then
        // the selected thread, and otherwise is empty. An empty id skips both the server fetch and
        // the history-cache lookup, so only live messages can contribute.
        var effectiveThreadId = string.IsNullOrWhiteSpace(threadId)
            ? (string.IsNullOrWhiteSpace(rootMessage.ThreadId)
                ? _selectedThreadId ?? string.Empty
                : rootMessage.ThreadId)
            : threadId.Trim();

        var localMatches = new List<DiscussMessageItem>();
        // ActiveMessages is read only when this runs on the captured UI context (_uiCtx). On any
        // other context, live messages are skipped and only the history cache supplies local
        // replies.
        if (ReferenceEquals(SynchronizationContext.Current, _uiCtx))
        {
            foreach (var message in ActiveMessages)
            {
                if (message != null)
                    localMatches.Add(message);
            }
        }

        DiscussSubThreadResult? remote = null;
        // The server is asked only for a root that has a server id (Id > 0) and only while a
        // usable sign-in exists. A root with Id <= 0 also skips the local pass below, so it always
        // comes back with no replies.
        if (!string.IsNullOrWhiteSpace(effectiveThreadId)
            && rootMessage.Id > 0
            && _auth.HasAnyToken
            && !_authRejected)
        {
            remote = await _api.GetMessageSubThreadAsync(
                effectiveThreadId,
                rootMessage.Id,
                200,
                ct).ConfigureAwait(false);
        }

        // ordered maps a sync identity key, compared ordinally, to one reply. messageIds holds the
        // ids known to belong to this sub-thread and starts with the root, so direct replies
        // match.
        var ordered = new Dictionary<string, DiscussMessageItem>(StringComparer.Ordinal);
        var messageIds = new HashSet<long>();
        if (rootMessage.Id > 0)
            messageIds.Add(rootMessage.Id);

        if (remote?.Replies != null)
        {
            foreach (var reply in remote.Replies)
            {
                // Deleted server replies are dropped before any per-reply state is applied.
                if (reply == null || reply.IsDeleted)
                    continue;

                // Viewer reactions, bookmark and pin state, and the thumbnail are applied to each
                // server reply before it is returned, so the caller gets display-ready items.
                reply.SetReactionViewerUsername(_auth.Username);
                ApplyBookmarkStateToMessage(reply);
                ApplyPinStateToMessage(reply);
                HydrateThumbnailIfNeeded(reply, false, 720);
                if (reply.Id > 0)
                    messageIds.Add(reply.Id);
                // The indexer assignment means a later server reply with the same key replaces an
                // earlier one.
                ordered[GetMessageSyncIdentityKey(reply)] = reply;
            }
        }

        if (!string.IsNullOrWhiteSpace(effectiveThreadId))
        {
            // The cached snapshot is read under _historySync and appended after the live messages.
            // Live items are therefore checked first, and they win over cached copies with the
            // same key.
            lock (_historySync)
            {
                if (_historyCache.TryGetValue(effectiveThreadId, out var snapshot))
                    localMatches.AddRange(snapshot);
            }
        }

        if (rootMessage.Id > 0)
        {
            foreach (var reply in localMatches)
            {
                // The root itself is never listed among its own replies.
                if (reply == null || reply.IsDeleted || reply.Id == rootMessage.Id)
                    continue;

                var parentId = reply.ReplyToId ?? 0L;
                // A local reply is kept when it answers the root or a message already in
                // messageIds, which holds every server reply and every local reply accepted so
                // far. For example, with root 10, local A (id 11, reply to 10) and then B (id 12,
                // reply to 11), A is accepted and adds 11, then B is accepted. If B came before A
                // in the walk, B would be skipped.
                if (parentId <= 0 ||
                    (parentId != rootMessage.Id && !(parentId > 0 && messageIds.Contains(parentId))))
                    continue;

                if (reply.Id > 0)
                    messageIds.Add(reply.Id);

                var key = GetMessageSyncIdentityKey(reply);
                // A local copy never replaces an entry already present, whether that entry is a
                // server copy or an earlier local one.
                if (!ordered.ContainsKey(key))
                    ordered[key] = reply;
            }
        }

        var list = ordered.Values.ToList();
        // Replies are sorted by CreatedAt, with ties broken by ascending Id. For example, two
        // replies with the same timestamp and ids 40 and 41 come out 40 first.
        list.Sort((a, b) =>
        {
            var c = a.CreatedAt.CompareTo(b.CreatedAt);
            return c != 0 ? c : a.Id.CompareTo(b.Id);
        });

        // ReplyCount is changed on the UI thread and only grows, except that a deleted root is
        // reset to 0. A stored count of 5 with 3 replies found stays 5; with 7 found it becomes 7.
        PostUi(() =>
        {
            if (rootMessage.IsDeleted)
                rootMessage.ReplyCount = 0;
            else if (list.Count > rootMessage.ReplyCount)
                rootMessage.ReplyCount = list.Count;
        });

        // Root prefers the server's copy. Total is the size of the merged list, not a server-side
        // count.
        return new DiscussSubThreadResult
        {
            Root = remote?.Root ?? rootMessage,
            Replies = list,
            Total = list.Count
        };
    }

    public async Task SendSubThreadReplyAsync(
        DiscussMessageItem rootMessage,
        string text,
        CancellationToken ct = default)
    {
        // A null or deleted root, or blank text, returns silently without sending.
        if (rootMessage == null || rootMessage.IsDeleted || string.IsNullOrWhiteSpace(text))
            return;

        var dialog = SelectedDialog;
        if (dialog == null)
            return;

        // A reply is sent only when the root's thread matches the selected dialog's thread,
        // trimmed and compared case-insensitively. A root with a blank ThreadId is accepted for
        // any selected dialog.
        if (!string.IsNullOrWhiteSpace(rootMessage.ThreadId) &&
            !string.Equals(rootMessage.ThreadId.Trim(), dialog.ThreadId?.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Cancellation is checked only here. The token is not passed to the send, so a cancel
        // after this point does not stop it.
        ct.ThrowIfCancellationRequested();

        await SendTextMessageAsync(
            text,
            rootMessage,
            false,
            0L).ConfigureAwait(false);

        // Sub-thread counts are recomputed on the UI thread after the send completes.
        PostUi(() => RecomputeLocalSubThreadCounts(ActiveMessages));
    }
    // ---------------------------------------------------------------------
    // SCHEDULE / FIELD PROGRESS APIs
    // ---------------------------------------------------------------------
    private void UpdateScheduleTaskCacheProgress(
        string projectFile,
        string taskId,
        string? rowTaskId,
        string? wbs,
        int newPercent)
    {
        // The percent is turned into a 0–1 fraction and clamped. For example, 45 gives 0.45, 130
        // gives 1.0 and -5 gives 0.
        var pct = Math.Clamp(newPercent / 100d, 0d, 1d);
        var normalizedFile = (projectFile ?? string.Empty).Trim();
        // A blank file or a file with no cache entry makes this a no-op: nothing is saved and the
        // UI is not refreshed.
        if (string.IsNullOrWhiteSpace(normalizedFile) ||
            !_scheduleTasksCache.TryGetValue(normalizedFile, out var list) ||
            list == null)
        {
            return;
        }

        var updated = list.ToList();
        foreach (var task in updated)
        {
            if (task == null)
                continue;

            // A task matches by Id, or by RowTaskId or Wbs when those are given, each compared
            // case-insensitively. Only the first matching task in list order is updated, even if a
            // later task matches on Id.
            var isMatch = string.Equals(task.Id, taskId, StringComparison.OrdinalIgnoreCase) ||
                          (!string.IsNullOrWhiteSpace(rowTaskId) &&
                           string.Equals(task.RowTaskId, rowTaskId!, StringComparison.OrdinalIgnoreCase)) ||
                          (!string.IsNullOrWhiteSpace(wbs) &&
                           string.Equals(task.Wbs, wbs!, StringComparison.OrdinalIgnoreCase));
            if (!isMatch)
                continue;

            task.Progress = pct;
            task.VariancePercent = null;
            task.NumDays = null;
            break;
        }

        // The copied list is re-cached and saved even when no task matched. The save is not
        // awaited, so its errors are not observed here.
        CacheScheduleTasks(normalizedFile, updated);
        _ = _storage.SaveScheduleTasksAsync(normalizedFile, updated);
        // The UI refresh is skipped if the session was disposed before the posted action runs.
        PostUi(() =>
        {
            if (!_disposed)
                ApplyCachedTaskProgressToActiveDialogsOnUi();
        });
    }

    private DiscussDialogItem? ResolveDialogForFieldProgressCard(
        FieldProgressSubmitRequestModel req,
        string? targetThreadId)
    {
        // Without a project file there is no dialog, so no summary card is posted.
        if (req == null || string.IsNullOrWhiteSpace(req.ProjectFile))
            return null;

        var cleanTid = (targetThreadId ?? string.Empty).Trim();
        DiscussProjectItem? authProj;
        // The authorized-project lookup runs under _collectionsSync, as the Locked suffix of the
        // helper requires.
        lock (_collectionsSync)
        {
            authProj = FindAuthorizedProjectLocked(req.ProjectFile);
        }

        // Prefer the explicit target thread when one is given.
        if (!string.IsNullOrWhiteSpace(cleanTid))
        {
            DiscussDialogItem? byThread;
            lock (_collectionsSync)
            {
                // A thread match never picks a direct message. It is used only if
                // IsScheduleDialogForCardRouting accepts it; otherwise the search falls through.
                byThread = _allDialogs.FirstOrDefault(d =>
                    !d.IsDirectMessage &&
                    string.Equals(d.ThreadId?.Trim(), cleanTid, StringComparison.OrdinalIgnoreCase));
            }

            if (IsScheduleDialogForCardRouting(byThread))
                return byThread;
        }

        // The selected dialog is checked only by the routing predicate, not against
        // req.ProjectFile.
        if (IsScheduleDialogForCardRouting(SelectedDialog))
            return SelectedDialog;

        DiscussDialogItem? byFile;
        lock (_collectionsSync)
        {
            // Next comes the first general, non-direct, non-saved-messages dialog whose project
            // keys match the request's file.
            byFile = _allDialogs.FirstOrDefault(d =>
                DoesDialogMatchProjectKeys(d, req.ProjectFile) &&
                !d.IsDirectMessage &&
                !d.EffectiveIsSavedMessages &&
                IsGeneralDialog(d));
        }

        if (byFile != null)
            return byFile;

        // When nothing matches, a new dialog is built rather than taken from _allDialogs. It is
        // the canonical general dialog for an authorized project-scope item, and otherwise a
        // synthesized one.
        DiscussDialogItem? dialog;
        if (authProj != null && !authProj.IsNonProjectScope)
        {
            dialog = CreateCanonicalGeneralProjectDialog(authProj);
        }
        else
        {
            var normalizedFile = req.ProjectFile.Trim();
            // The dialog name is built from the file name alone. For example,
            // "Jobs\Tower\plan.xml" becomes "Jobs/Tower/plan.xml", then "plan.xml", then ThreadId
            // "thread_plan.xml_GENERAL". Edge slashes are trimmed first, so "a/b/" yields "b".
            var compact = normalizedFile.Replace('\\', '/').Trim('/');
            var slash = compact.LastIndexOf('/');
            var fileNameOnly = slash >= 0
                ? compact[(slash + 1)..]
                : compact;
            // A path made only of slashes trims to nothing, so the untouched trimmed path is used
            // instead.
            if (string.IsNullOrWhiteSpace(fileNameOnly))
                fileNameOnly = normalizedFile;

            dialog = new DiscussDialogItem
            {
                ThreadId = "thread_" + fileNameOnly + "_GENERAL",
                ProjectFile = normalizedFile,
                TaskId = "GENERAL",
                TaskName = "General Project Discussion",
                Wbs = "ALL",
                IsDirectMessage = false
            };
        }

        lock (_collectionsSync)
        {
            // The current user's identity is stamped under _collectionsSync, because the
            // display-name resolver is a Locked helper.
            dialog.ApplyCurrentUserIdentity(_auth.Username, ResolveCurrentUserDisplayNameLocked());
        }

        return dialog;
    }

    private async Task<FieldProgressSubmitOutcome> FinalizeSuccessfulFieldProgressSubmitAsync(
        FieldProgressSubmitRequestModel req,
        string clientRequestId,
        int submissionId,
        string submitStatus,
        string? targetThreadId,
        bool skipMsProjectWrite,
        CancellationToken ct)
    {
        // A blank server status is treated as "pending".
        var finalStatus = string.IsNullOrWhiteSpace(submitStatus) ? "pending" : submitStatus;
        var cloudApproved = false;
        var warnings = new List<string>();

        // Automatic approval runs only for an approver role with a real submission id. The
        // approval request id is derived from the submit id, so resending the same outbox row
        // reuses the same approval id.
        if (FieldProgressHelpers.IsApproverRole(_auth.Role) && submissionId > 0)
        {
            var (approved, approveMsg) = await _api.ApproveFieldProgressAsync(
                    req.ProjectFile,
                    req.StatusDateIso,
                    submissionId,
                    "Logged and approved via EVTAREL Discuss workflow bridge",
                    clientRequestId + "_approve",
                    ct)
                .ConfigureAwait(false);
            if (approved)
            {
                cloudApproved = true;
                finalStatus = "approved";
            }
            else if (!string.IsNullOrWhiteSpace(approveMsg))
            {
                // A failed approval does not fail the outcome. It adds a warning only when the
                // server gave a message.
                warnings.Add($"Saved as pending approval ({approveMsg}).");
            }
        }

        // When skipMsProjectWrite is set, the entry counts as applied if the request asked for it.
        // The drain passes each row's MsProjectApplied here, so an already-applied row is reported
        // as applied without writing again.
        var mspApplied = skipMsProjectWrite && req.ApplyToMsProject;
        if (req.ApplyToMsProject && !skipMsProjectWrite)
        {
            // The schedule merge runs only after approval in this call. Status becomes "applied"
            // only when mergedOk is true, while mspApplied takes merged on its own. A merge that
            // reports merged but not ok therefore shows as synced with status "approved".
            if (cloudApproved)
            {
                var (mergedOk, merged, mergeMsg) = await MergeApprovedProgressAsync(
                        req.ProjectFile,
                        submissionId,
                        ct)
                    .ConfigureAwait(false);
                mspApplied = merged;
                if (mergedOk)
                    finalStatus = "applied";
                else
                    warnings.Add(mergeMsg);
            }
            else
            {
                warnings.Add("Cloud approval is required before applying progress to MS Project.");
            }
        }

        // The cached task progress is updated whatever the approval or merge outcome was.
        UpdateScheduleTaskCacheProgress(req.ProjectFile, req.TaskId, req.RowTaskId, req.Wbs, req.NewPercent);

        var chatPosted = false;
        var targetDialog = req.PostSummaryToChat
            ? ResolveDialogForFieldProgressCard(req, targetThreadId)
            : null;

        if (req.PostSummaryToChat && targetDialog != null)
        {
            try
            {
                // The label uses the WBS when one is given. For example, a blank Wbs and TaskId 17
                // give "Task #17", while Wbs 1.2.3 gives "WBS 1.2.3".
                var taskLabel = string.IsNullOrWhiteSpace(req.Wbs) ? $"Task #{req.TaskId}" : $"WBS {req.Wbs}";
                var delta = req.NewPercent - req.CurrentPercent;
                // Only positive deltas get an explicit plus sign. For example, 40→55 gives "+15%",
                // 55→40 gives "-15%", and no change gives "0%".
                var deltaText = delta == 0 ? "0%" : delta > 0 ? $"+{delta}%" : $"{delta}%";
                // Status text checks merged first, then approved, then pending, matching the
                // card's StatusLabel below.
                var statusText = finalStatus == "applied" ? "Merged" : cloudApproved ? "Approved" : "Pending PM Review";
                var mspSuffix = mspApplied ? " · MS Project synced" : string.Empty;
                var summaryPlain = new System.Text.StringBuilder();
                summaryPlain.Append(
                    $"📊 Field Progress Logged · {taskLabel}: {req.CurrentPercent}% → {req.NewPercent}% ({deltaText})");
                summaryPlain.Append($"\nStatus: {statusText}{mspSuffix} · Cutoff {req.StatusDateIso}");
                if (!string.IsNullOrWhiteSpace(req.DelayCategory))
                    summaryPlain.Append(
                        $"\nDelay Reason: {req.DelayCategory}{(string.IsNullOrWhiteSpace(req.DelayReason) ? string.Empty : " — " + req.DelayReason)}");
                if (!string.IsNullOrWhiteSpace(req.Notes))
                {
                    // The chat note is flattened to one line and cut to 180 characters plus "...".
                    // The card's Notes field keeps the full trimmed text.
                    var note = req.Notes.Trim().Replace("\r\n", " ").Replace("\n", " ");
                    if (note.Length > 180) note = note[..180] + "...";
                    summaryPlain.Append($"\nNote: {note}");
                }

                // A card needs a server submission id. Without one, the plain summary is queued as
                // an ordinary text message.
                if (submissionId > 0)
                {
                    // A negative planned percent means none and becomes null. Otherwise the value
                    // is rounded to one decimal.
                    double? planned = req.PlannedPercent < 0 ? null : Math.Round((double)req.PlannedPercent, 1);
                    var card = new FieldProgressCardInfo
                    {
                        SubmissionId = submissionId,
                        ScheduleFile = req.ProjectFile.Trim(),
                        TaskId = req.TaskId.Trim(),
                        TaskName = req.TaskName.Trim(),
                        Wbs = req.Wbs.Trim(),
                        StatusDate = req.StatusDateIso.Trim(),
                        PreviousPercent = req.CurrentPercent,
                        ProposedPercent = req.NewPercent,
                        PlannedPercent = planned,
                        DeltaPercent = req.NewPercent - req.CurrentPercent
                    };
                    // The card's Status is the final status, trimmed and lowercased, with blank
                    // falling back to "pending".
                    card.Status = string.IsNullOrWhiteSpace(finalStatus)
                        ? "pending"
                        : finalStatus.Trim().ToLowerInvariant();
                    card.StatusLabel = finalStatus == "applied"
                        ? "Merged in MS Project"
                        : cloudApproved
                            ? "Approved on Cloud"
                            : "Pending PM Review";
                    card.SubmittedBy = _auth.Username ?? string.Empty;
                    card.SubmitterRole = _auth.Role ?? string.Empty;
                    // ReviewedBy is the current user whenever the entry was approved or applied in
                    // this call, and null otherwise.
                    card.ReviewedBy = (cloudApproved || mspApplied) ? (_auth.Username ?? string.Empty) : null;
                    card.Notes = string.IsNullOrWhiteSpace(req.Notes) ? null : req.Notes.Trim();
                    card.DelayCategory = string.IsNullOrWhiteSpace(req.DelayCategory)
                        ? null
                        : req.DelayCategory.Trim();
                    card.DelayReason = string.IsNullOrWhiteSpace(req.DelayReason)
                        ? null
                        : req.DelayReason.Trim();
                    // A single evidence URI is the only photo source, so PhotoCount is 0 or 1.
                    card.PhotoCount = string.IsNullOrWhiteSpace(req.PhotoEvidenceUri) ? 0 : 1;
                    card.PhotoUrl = string.IsNullOrWhiteSpace(req.PhotoEvidenceUri)
                        ? null
                        : req.PhotoEvidenceUri.Trim();
                    card.UpdatedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                    await SendProgressCardMessageToDialogAsync(
                            targetDialog,
                            summaryPlain.ToString(),
                            submissionId,
                            card)
                        .ConfigureAwait(false);
                }
                else
                {
                    await EnqueueOptimisticMessageAsync(targetDialog, "TEXT", summaryPlain.ToString(), null, null, 0)
                        .ConfigureAwait(false);
                }

                // chatPosted becomes true only if building and sending the message threw nothing.
                chatPosted = true;
            }
            catch (Exception sendEx)
            {
                // The submission has already succeeded at this point, so a failed chat post is
                // only logged. It leaves chatPosted false without failing the outcome.
                DiscussDiagnosticLogger.TraceSwallowed(
                    "session",
                    "finalize_successful_field_progress_submit_async",
                    sendEx);
            }
        }

        // The user message checks applied first, then approved, then submitted.
        var msg = mspApplied
            ? $"Saved {req.NewPercent}% to Cloud & updated MS Project"
            : cloudApproved
                ? $"Saved & approved {req.NewPercent}% on Cloud"
                : $"Submitted {req.NewPercent}% for PM approval";

        // A successful outcome is never marked queued. Warnings are joined with spaces, which
        // gives an empty string when there are none.
        return new FieldProgressSubmitOutcome(
            true,
            cloudApproved,
            mspApplied,
            chatPosted,
            submissionId,
            finalStatus,
            msg,
            string.Join(" ", warnings),
            false);
    }

    public async Task<FieldProgressSubmitOutcome> SubmitFieldProgressFromDiscussAsync(
        FieldProgressSubmitRequestModel req,
        CancellationToken ct = default,
        string? explicitClientRequestId = null,
        string? explicitThreadId = null,
        bool queueOnTransientFailure = true,
        bool skipMsProjectWrite = false)
    {
        // Any missing session or sign-in state returns a non-queued failure with a sign-in prompt
        // and makes no server call.
        if (req == null || _disposed || _authRejected || !_auth.HasAnyToken)
        {
            return new FieldProgressSubmitOutcome(
                false,
                false,
                false,
                false,
                0,
                string.Empty,
                "Sign in to EVTAREL Discuss before logging field progress.",
                string.Empty,
                false);
        }

        // The client request id is the caller's trimmed id or "fp_" plus a 32-hex-digit GUID. The
        // outbox row stores the same id, so later resends reuse it.
        var clientRequestId = !string.IsNullOrWhiteSpace(explicitClientRequestId)
            ? explicitClientRequestId.Trim()
            : $"fp_{Guid.NewGuid():N}";

        var targetSameAsCurrent = false;
        // With no explicit thread and a project dialog selected, the card targets the current
        // thread when that dialog belongs to the request's project. The check uses the authorized
        // project item when one is found, and key equivalence otherwise.
        if (string.IsNullOrWhiteSpace(explicitThreadId) &&
            SelectedDialog is { EffectiveIsDirectMessage: false, EffectiveIsSavedMessages: false })
        {
            DiscussProjectItem? batchProject;
            lock (_collectionsSync)
            {
                batchProject = FindAuthorizedProjectLocked(req.ProjectFile);
            }

            targetSameAsCurrent = batchProject != null
                ? DoesProjectItemMatchFileKey(batchProject, SelectedDialog.ProjectFile)
                : AreProjectKeysEquivalent(SelectedDialog.ProjectFile, req.ProjectFile);
        }
        
        // The target thread is the explicit id, then the selected thread, then empty. An empty
        // target lets card routing fall back to the selected or general dialog.
        var targetThreadId = !string.IsNullOrWhiteSpace(explicitThreadId)
            ? explicitThreadId.Trim()
            : targetSameAsCurrent
                ? SelectedDialog!.ThreadId
                : string.Empty;

        var (success, submissionId, submitStatus, failureMessage, queueEligible) =
            await _api.SubmitFieldProgressDetailedAsync(req, clientRequestId, ct)
                .ConfigureAwait(false);

        if (!success)
        {
            // A row is queued only when the caller allows it and the API marks the failure as
            // eligible. The cached progress is updated at once, before the server has accepted it.
            if (queueOnTransientFailure && queueEligible)
            {
                UpdateScheduleTaskCacheProgress(req.ProjectFile, req.TaskId, req.RowTaskId, req.Wbs, req.NewPercent);
                var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // A new row starts with no retries, and its first retry is due 15000 ms (15 s)
                // after creation.
                var q = new FieldProgressOutboxRecord
                {
                    Id = clientRequestId,
                    ThreadId = targetThreadId,
                    Request = req,
                    Status = "queued",
                    RetryCount = 0,
                    CreatedUtcMs = nowMs,
                    UpdatedUtcMs = nowMs,
                    NextRetryUtcMs = nowMs + 15000L,
                    LastError = failureMessage,
                    MsProjectApplied = false
                };
                // The row is upserted by client id, so resubmitting with the same explicit id
                // replaces the earlier row.
                await _storage.UpsertFieldProgressOutboxAsync(q).ConfigureAwait(false);
                await RefreshPendingFieldProgressCountAsync().ConfigureAwait(false);

                var queuedMsg =
                    $"Saved {req.NewPercent}% offline · Will auto-sync when reconnected";
                // A queued result reports not successful, with status "queued" and the queued flag
                // set, so callers can tell it apart from a hard failure.
                return new FieldProgressSubmitOutcome(
                    false,
                    false,
                    false,
                    false,
                    0,
                    "queued",
                    queuedMsg,
                    string.Empty,
                    true);
            }

            // A failure that is not queued passes the server's failure message straight through.
            return new FieldProgressSubmitOutcome(
                false,
                false,
                false,
                false,
                0,
                string.Empty,
                failureMessage,
                string.Empty,
                false);
        }

        return await FinalizeSuccessfulFieldProgressSubmitAsync(
                req,
                clientRequestId,
                submissionId,
                submitStatus,
                targetThreadId,
                skipMsProjectWrite,
                ct)
            .ConfigureAwait(false);
    }

    public Task<List<FieldProgressOutboxRecord>> LoadPendingFieldProgressOutboxAsync()
    {
        // A disposed session returns an empty list without touching storage.
        if (_disposed)
            return Task.FromResult(new List<FieldProgressOutboxRecord>());
        return _storage.LoadPendingFieldProgressOutboxAsync(200);
    }

    public async Task RefreshPendingFieldProgressCountAsync()
    {
        if (_disposed)
            return;
        try
        {
            // If counting fails, the error is logged and swallowed and the shown count is left as
            // it was.
            var count = await _storage.CountPendingFieldProgressOutboxAsync().ConfigureAwait(false);
            UpdatePendingFieldProgressCount(count);
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed("session", "refresh_pending_field_progress_count_async", ex);
        }
    }

    public async Task DiscardFieldProgressOutboxItemAsync(string id)
    {
        if (_disposed || string.IsNullOrWhiteSpace(id))
            return;
        // The row is deleted before the count is refreshed, so the badge reflects the removal.
        await _storage.DeleteFieldProgressOutboxAsync(id).ConfigureAwait(false);
        await RefreshPendingFieldProgressCountAsync().ConfigureAwait(false);
    }

    public async Task<int> DiscardFailedFieldProgressOutboxItemsAsync()
    {
        if (_disposed)
            return 0;
        // Only rows returned by the pending load are checked. Those with status "failed", compared
        // case-insensitively, are deleted one by one, and the number removed is returned.
        var rows = await _storage.LoadPendingFieldProgressOutboxAsync(200).ConfigureAwait(false);
        var removed = 0;
        foreach (var row in rows)
        {
            if (!string.Equals(row.Status, "failed", StringComparison.OrdinalIgnoreCase))
                continue;
            await _storage.DeleteFieldProgressOutboxAsync(row.Id).ConfigureAwait(false);
            removed++;
        }

        await RefreshPendingFieldProgressCountAsync().ConfigureAwait(false);
        return removed;
    }

    public async Task<int> DrainFieldProgressOutboxAsync(
        bool forceImmediate = false,
        CancellationToken ct = default)
    {
        // Nothing is sent unless the session is live and signed in; 0 is returned otherwise.
        if (_disposed || _authRejected || !_auth.HasAnyToken)
            return 0;

        var gateTaken = false;
        try
        {
            // WaitAsync(0) tries to take the gate without waiting. A drain that is already running
            // makes this call return 0 at once, and a disposed gate does the same.
            gateTaken = await _progressOutboxDrainGate.WaitAsync(0, ct).ConfigureAwait(false);
        }
        catch (ObjectDisposedException)
        {
            return 0;
        }

        if (!gateTaken)
            return 0;

        var syncedCount = 0;
        // The session generation is read once. If it changes during the drain, the loop stops and
        // the count refresh at the end is skipped.
        var sessionGen = Volatile.Read(ref _sessionGeneration);

        try
        {
            var queue = await _storage.LoadPendingFieldProgressOutboxAsync(200).ConfigureAwait(false);
            foreach (var rec in queue)
            {
                if (ct.IsCancellationRequested || _disposed || _authRejected || !_auth.HasAnyToken ||
                    sessionGen != Volatile.Read(ref _sessionGeneration))
                    break;

                // Failed rows and rows not yet due are skipped unless forceImmediate is set, which
                // also ignores NextRetryUtcMs.
                if (string.Equals(rec.Status, "failed", StringComparison.OrdinalIgnoreCase) && !forceImmediate)
                    continue;

                var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                if (!forceImmediate && rec.NextRetryUtcMs > nowMs)
                    continue;

                // Each row is resent with its stored id as the client request id.
                var (success, submissionId, submitStatus, failure, retryable) =
                    await _api.SubmitFieldProgressDetailedAsync(rec.Request, rec.Id, ct).ConfigureAwait(false);

                // Checked again after the await: a result that arrives for an outdated or disposed
                // session is dropped and the row is left untouched.
                if (sessionGen != Volatile.Read(ref _sessionGeneration) || _disposed || _authRejected)
                    break;

                if (success)
                {
                    // A successful resend is finalized with the row's stored thread and
                    // MsProjectApplied flag. The row is deleted only after finalizing succeeds, so
                    // an exception there keeps it for a later drain.
                    await FinalizeSuccessfulFieldProgressSubmitAsync(
                            rec.Request,
                            rec.Id,
                            submissionId,
                            submitStatus,
                            rec.ThreadId,
                            rec.MsProjectApplied,
                            ct)
                        .ConfigureAwait(false);
                    await _storage.DeleteFieldProgressOutboxAsync(rec.Id).ConfigureAwait(false);
                    syncedCount++;
                    continue;
                }

                // Retryable failures wait 15000 ms times 2^min(RetryCount, 4), capped at 300000
                // ms. RetryCount 1 gives 30 s, 2 gives 60 s, 3 gives 120 s, and 4 or more gives
                // 240 s. The break ends the whole drain at the first transient failure, leaving
                // later rows for the next run.
                if (retryable)
                {
                    rec.RetryCount++;
                    rec.Status = "queued";
                    rec.LastError = failure;
                    rec.UpdatedUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    var backoff = Math.Min(
                        300000L,
                        15000L * (1L << Math.Min(rec.RetryCount, 4)));
                    rec.NextRetryUtcMs = rec.UpdatedUtcMs + backoff;
                    await _storage.UpsertFieldProgressOutboxAsync(rec).ConfigureAwait(false);
                    break;
                }
                else
                {
                    // A permanent failure is marked "failed" and the loop moves on to the next
                    // row. Such rows are skipped until a forced drain or a discard.
                    rec.Status = "failed";
                    rec.LastError = failure;
                    rec.UpdatedUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    await _storage.UpsertFieldProgressOutboxAsync(rec).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Queue rows stay on disk for retry.
            DiscussDiagnosticLogger.TraceSwallowed(
                "session",
                "drain_field_progress_outbox_async",
                ex);
        }
        finally
        {
            try
            {
                // The pending count is refreshed only while the same session is still live.
                if (!_disposed && sessionGen == Volatile.Read(ref _sessionGeneration))
                    await RefreshPendingFieldProgressCountAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed(
                    "session",
                    "drain_field_progress_outbox_async",
                    ex);
            }

            try
            {
                // Reaching this point means the gate was taken, so it is always released here even
                // after an exception.
                _progressOutboxDrainGate.Release();
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed(
                    "session",
                    "drain_field_progress_outbox_async_release_gate",
                    ex);
            }
        }

        // The result counts only rows that were successfully resent and deleted.
        return syncedCount;
    }

    /// <summary>
    /// The same role check decides automatic approval during finalization.
    /// </summary>
    public bool CanCurrentUserApproveFieldProgress =>
        FieldProgressHelpers.IsApproverRole(_auth.Role);

    public event EventHandler<RealtimeDailyPlanSyncEventArgs>? DailyPlanSynced;
    private void OnRealtimeDailyPlanSynced(object? sender, RealtimeDailyPlanSyncEventArgs e)
    {
        // Events are relayed only for an active, signed-in session that is not paused for
        // reauthentication.
        if (_disposed || _authRejected || IsReauthPaused || !_auth.HasAnyToken || e == null)
            return;
        // A blank project file passes this check; a named one must be an authorized project.
        if (!string.IsNullOrWhiteSpace(e.ProjectFile) && !IsAuthorizedProject(e.ProjectFile))
            return;
        DailyPlanSynced?.Invoke(this, e);
    }
    private void OnRealtimeProgressCardUpdated(object? sender, RealtimeProgressCardUpdatedEventArgs e)
    {
        // A realtime card update is ignored for an inactive session or when the event has no card.
        if (_disposed || _authRejected || IsReauthPaused || !_auth.HasAnyToken || e.Card == null)
            return;

        // The event's project file is used first, and the card's schedule file otherwise.
        var projectFile = !string.IsNullOrWhiteSpace(e.ProjectFile)
            ? e.ProjectFile
            : e.Card.ScheduleFile;
        if (!IsAuthorizedProject(projectFile))
            return;

        // A blank channel or "GLOBAL_CALLS" passes. Any other channel must match the project's
        // key, otherwise the update is ignored.
        if (!string.IsNullOrWhiteSpace(e.Channel) &&
            !string.Equals(e.Channel, "GLOBAL_CALLS", StringComparison.Ordinal) &&
            !AreProjectKeysEquivalent(e.Channel, projectFile))
        {
            return;
        }

        ApplyProgressCardUpdate(
            e.ThreadId,
            e.MessageId,
            e.SubmissionId,
            e.Card,
            projectFile);
    }
    private void OnRealtimeProgressBatchCardUpdated(object? sender, RealtimeProgressBatchCardUpdatedEventArgs e)
    {
        // The batch update uses the same guards as a single card update.
        if (_disposed || _authRejected || IsReauthPaused || !_auth.HasAnyToken || e.Card == null)
            return;

        var projectFile = !string.IsNullOrWhiteSpace(e.ProjectFile)
            ? e.ProjectFile
            : e.Card.ScheduleFile;
        if (!IsAuthorizedProject(projectFile))
            return;

        // Same channel rule as for single cards: blank or "GLOBAL_CALLS", or a channel equivalent
        // to the project key.
        if (!string.IsNullOrWhiteSpace(e.Channel) &&
            !string.Equals(e.Channel, "GLOBAL_CALLS", StringComparison.Ordinal) &&
            !AreProjectKeysEquivalent(e.Channel, projectFile))
        {
            return;
        }

        // The batch content is passed along with the card so the message text can be updated too.
        ApplyProgressBatchCardUpdate(
            e.ThreadId,
            e.MessageId,
            e.BatchId,
            e.Card,
            e.Content,
            projectFile);
    }
}
