/*
 * Fetches a project's conversation threads, its contacts and its drawings from the discussion
 * server, and returns each as a result object with a success flag, items and HTTP status. Every
 * call builds its URL from the auth server URL with trailing slashes trimmed, sends through
 * SendWithBestTokenAsync with a request factory, and reads the body through
 * ReadBoundedStringAsync, capped at MaxJsonResponseBytes. Threads are de-duplicated by id and
 * sorted newest first. Contacts try the mobile endpoint and fall back to the desktop one. Failed
 * thread and contact calls pass the response to an auth-failure inspector, then report
 * LastSyncError with a transient flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Services;

public sealed partial class DiscussApiClient : IDisposable
{
    /// <summary>
    /// Returns one entry per thread id, keeping the newest copy, sorted by LastMessageTime
    /// descending; a JSON parse failure is not caught here and propagates to the caller.
    /// </summary>
    public async Task<DiscussFetchResult<DiscussDialogItem>> FetchThreadSummariesAsync(string? projectFile, CancellationToken ct = default)
    {
        // Null, blank or "NON_PROJECT" in any letter case, after trimming, selects non-project
        // mode; for example " non_project " counts as non-project.
        bool isNonProjectOnly = string.IsNullOrWhiteSpace(projectFile) || string.Equals(projectFile.Trim(), "NON_PROJECT", StringComparison.OrdinalIgnoreCase);
        string normalizedFile = isNonProjectOnly ? "NON_PROJECT" : projectFile!.Trim();
        string baseUrl = _auth.ServerUrl.TrimEnd('/');

        string url = $"{baseUrl}/api/mobile/v1/discussion/threads?file={Uri.EscapeDataString(normalizedFile)}";
        // The helper receives a factory, not a built message, so it can create a fresh
        // HttpRequestMessage for each send.
        using var response = await SendWithBestTokenAsync(() => new HttpRequestMessage(HttpMethod.Get, url), ct).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            await InspectSingleAuthFailureAsync(response, ct, false).ConfigureAwait(false);
            // Codes 408, 429, 0 and anything from 500 up are marked transient; for example 404
            // gives IsTransientError false, while 503 gives true.
            int statusCode = (int)response.StatusCode;
            return new DiscussFetchResult<DiscussDialogItem>
            {
                Success = false,
                HttpStatusCode = statusCode,
                IsTransientError = statusCode == 408 || statusCode == 429 || statusCode >= 500 || statusCode == 0,
                ErrorMessage = LastSyncError
            };
        }

        string json = await ReadBoundedStringAsync(response.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);
        // The normalized file value, not the raw argument, is handed to the parser, so blank input
        // is parsed as "NON_PROJECT".
        var rawItems = ParseThreadsFromJson(json, normalizedFile);

        // Keys ignore case, so ids "T1" and "t1" count as the same thread.
        var uniqueThreads = new Dictionary<string, DiscussDialogItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in rawItems)
        {
            if (string.IsNullOrWhiteSpace(item.ThreadId)) continue;

            // Enforce strict thread isolation and tab conversation boundaries
            if (isNonProjectOnly && !item.EffectiveIsDirectMessage) continue;
            if (!isNonProjectOnly && item.EffectiveIsDirectMessage) continue;

            // Because of >=, a later copy with an equal time replaces the earlier one; copies at
            // 10:05 and 10:00 keep 10:05 in either order.
            if (!uniqueThreads.TryGetValue(item.ThreadId, out var existing) || item.LastMessageTime >= existing.LastMessageTime)
            {
                uniqueThreads[item.ThreadId] = item;
            }
        }

        List<DiscussDialogItem> filtered = new List<DiscussDialogItem>(uniqueThreads.Values);
        // Comparing b to a gives descending order, so the newest thread comes first.
        filtered.Sort((a, b) => b.LastMessageTime.CompareTo(a.LastMessageTime));

        return new DiscussFetchResult<DiscussDialogItem>
        {
            Success = true,
            Items = filtered,
            HttpStatusCode = (int)response.StatusCode
        };
    }

    /// <summary>
    /// Returns contacts from the first endpoint that answers with a JSON array; exceptions from
    /// JSON parsing are not caught.
    /// </summary>
    public async Task<DiscussFetchResult<DiscussTeamMember>> FetchContactsAsync(string? projectFile = null, CancellationToken ct = default)
    {
        List<DiscussTeamMember> items = new List<DiscussTeamMember>();
        string baseUrl = _auth.ServerUrl.TrimEnd('/');
        // The project filter is applied only for a non-blank value other than "NON_PROJECT",
        // matching the non-project rule used for threads.
        bool hasProject = !string.IsNullOrWhiteSpace(projectFile) && !string.Equals(projectFile!.Trim(), "NON_PROJECT", StringComparison.OrdinalIgnoreCase);

        // Priority 1: Mobile discussion contacts endpoint
        string mobUrl = hasProject
            ? $"{baseUrl}/api/mobile/v1/discussion/contacts?project_file={Uri.EscapeDataString(projectFile!)}"
            : $"{baseUrl}/api/mobile/v1/discussion/contacts";

        using var mobResponse = await SendWithBestTokenAsync(() => new HttpRequestMessage(HttpMethod.Get, mobUrl), ct).ConfigureAwait(false);
        // A mobile success counts only if the body is non-blank and its root is an array; a 200
        // with an object or empty body still falls through to the desktop endpoint.
        if (mobResponse.IsSuccessStatusCode)
        {
            string mobJson = await ReadBoundedStringAsync(mobResponse.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(mobJson))
            {
                using var mobDoc = JsonDocument.Parse(mobJson);
                if (mobDoc.RootElement.ValueKind == JsonValueKind.Array)
                {
                    foreach (var el in mobDoc.RootElement.EnumerateArray())
                    {
                        // Each element is parsed with the signed-in username passed along.
                        items.Add(ParseTeamMemberElement(el, _auth.Username));
                    }
                    return new DiscussFetchResult<DiscussTeamMember>
                    {
                        Success = true,
                        Items = items,
                        HttpStatusCode = (int)mobResponse.StatusCode
                    };
                }
            }
        }

        // Priority 2: Desktop API users endpoint
        string deskUrl = hasProject
            ? $"{baseUrl}/api/desktop/v1/users?project={Uri.EscapeDataString(projectFile!)}"
            : $"{baseUrl}/api/desktop/v1/users";

        using var deskResponse = await SendWithBestTokenAsync(() => new HttpRequestMessage(HttpMethod.Get, deskUrl), ct).ConfigureAwait(false);
        if (!deskResponse.IsSuccessStatusCode)
        {
            // Both failed-or-unused responses go to the inspector; the mobile response is still
            // open because its using scope lasts to the end of the method.
            await InspectPairAuthFailureAsync(mobResponse, deskResponse, ct).ConfigureAwait(false);
            int statusCode = (int)deskResponse.StatusCode;
            // Items is always empty here, because the mobile branch adds items only when it also
            // returns.
            return new DiscussFetchResult<DiscussTeamMember>
            {
                Success = false,
                Items = items,
                HttpStatusCode = statusCode,
                IsTransientError = statusCode == 408 || statusCode == 429 || statusCode >= 500 || statusCode == 0,
                ErrorMessage = LastSyncError
            };
        }

        string json = await ReadBoundedStringAsync(deskResponse.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);
        // A blank or non-array desktop body still returns Success with an empty list.
        if (!string.IsNullOrWhiteSpace(json))
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in doc.RootElement.EnumerateArray())
                {
                    items.Add(ParseTeamMemberElement(el, _auth.Username));
                }
            }
        }

        return new DiscussFetchResult<DiscussTeamMember>
        {
            Success = true,
            Items = items,
            HttpStatusCode = (int)deskResponse.StatusCode
        };
    }

    /// <summary>
    /// Returns drawings for a project given by file name, a positive id, or both; every failure,
    /// including a JSON error or cancellation, becomes a result with Success false.
    /// </summary>
    public async Task<DiscussionProjectDrawingsResult> FetchProjectDrawingsAsync(
        string? projectFile,
        int? projectId = null,
        CancellationToken ct = default)
    {
        try
        {
            var queryParams = new List<string>();
            if (!string.IsNullOrWhiteSpace(projectFile))
                queryParams.Add($"project_file={Uri.EscapeDataString(projectFile.Trim())}");
            if (projectId.HasValue && projectId.Value > 0)
                queryParams.Add($"project_id={projectId.Value}");

            // With no usable file and no positive id, no request is sent.
            if (queryParams.Count == 0)
                return new DiscussionProjectDrawingsResult { Success = false, ErrorMessage = "Project context is required." };

            string url = $"{_auth.ServerUrl.TrimEnd('/')}/api/mobile/v1/discussion/project-drawings?{string.Join("&", queryParams)}";
            // Uses the media client and reads the whole body before returning.
            using var response = await SendWithBestTokenAsync(
                () => new HttpRequestMessage(HttpMethod.Get, url),
                ct,
                _mediaHttp,
                HttpCompletionOption.ResponseContentRead);

            if (!response.IsSuccessStatusCode)
            {
                // The "Load Drawings" label is passed so the error text names the operation.
                var errMsg = await ReadOperationErrorAsync(response, "Load Drawings", ct);
                return new DiscussionProjectDrawingsResult { Success = false, ErrorMessage = errMsg };
            }

            string json = await ReadBoundedStringAsync(response.Content, MaxJsonResponseBytes, ct);
            // There is no blank check before parsing, so an empty body throws and ends in the
            // catch below.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            var drawings = new List<DiscussionProjectDrawingItem>();
            if (root.TryGetProperty("drawings", out var drawingsElement) && drawingsElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in drawingsElement.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object)
                        continue;

                    // Entries with a missing, zero or negative id are skipped.
                    var id = GetInt(item, "id", 0);
                    if (id <= 0)
                        continue;

                    drawings.Add(new DiscussionProjectDrawingItem
                    {
                        Id = id,
                        ProjectId = GetInt(item, "project_id", 0) is var pid && pid > 0 ? pid : null,
                        ProjectFile = GetStr(item, "project_file", ""),
                        Filename = GetStr(item, "filename", ""),
                        FileType = GetStr(item, "file_type", "application/pdf"),
                        DrawingCode = GetStr(item, "drawing_code", ""),
                        DrawingTitle = GetStr(item, "drawing_title", ""),
                        Revision = GetStr(item, "revision", "Rev 0"),
                        Discipline = GetStr(item, "discipline", "GENERAL"),
                        PageNumber = Math.Max(1, GetInt(item, "page_number", 1)),
                        PageCount = Math.Max(1, GetInt(item, "page_count", 1)),
                        PhotoPinCount = Math.Max(0, GetInt(item, "photo_pin_count", 0)),
                        SmartPinCount = Math.Max(0, GetInt(item, "smart_pin_count", 0)),
                    });
                }
            }

            return new DiscussionProjectDrawingsResult
            {
                Success = true,
                ProjectId = GetInt(root, "project_id", 0) is var resolvedProjectId && resolvedProjectId > 0 ? resolvedProjectId : null,
                ProjectName = GetStr(root, "project_name", ""),
                Drawings = drawings,
            };
        }
        catch (Exception ex)
        {
            // Only the exception message is returned; the stack trace is dropped.
            return new DiscussionProjectDrawingsResult { Success = false, ErrorMessage = ex.Message };
        }
    }

}
