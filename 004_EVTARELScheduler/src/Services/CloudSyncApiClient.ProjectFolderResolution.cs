/*
 * Finds the cloud project folder for a local schedule and posts task discussion messages to the
 * sync server. ResolveProjectFolderAsync tries sources in a fixed order and returns at the first
 * hit. The order is embedded project metadata, then a cached mapping checked against the file's
 * SHA-256, then the server's project registry and hash lookup, then filename and folder
 * heuristics. Successful hash matches are written back through ProjectIdentityService as a saved
 * mapping and stamped metadata, so later calls stop at the first or second step. Both public
 * methods depend on GetEffectiveAuth for the sync token and server address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using EVTAREL.Scheduler.Utilities;

namespace EVTAREL.Scheduler.Services
{
    /// <summary>
    /// Record of one file-to-folder link, with project identifiers, the file hash seen when the
    /// link was made, and timestamp and source text; the resolver reads ProjectFolder and Sha256
    /// from cached mappings.
    /// </summary>
    public class LocalProjectMapping
    {
        public string ProjectFolder { get; set; }
        public int? ProjectId { get; set; }
        public string ProjectCode { get; set; }
        public string ActiveRevCode { get; set; }
        /// <summary>
        /// Compared case-insensitively with a fresh file hash; a null value never matches, so the
        /// cache is bypassed unless heuristics are allowed.
        /// </summary>
        public string Sha256 { get; set; }
        public string LastMatchedAtUtc { get; set; }
        public string Source { get; set; }

        // Custom document properties stamped into the schedule, and the Text30 fallback prefix.
        public const string EmbeddedKey = "EVTAREL_ProjectFolder";
        public const string EmbeddedIdKey = "EVTAREL_ProjectId";
        public const string EmbeddedCodeKey = "EVTAREL_ProjectCode";
        public const string EmbeddedRevKey = "EVTAREL_RevCode";
        public const string EmbeddedDateKey = "EVTAREL_StampedAtUtc";
        public const string EmbeddedFallbackPrefix = "EVTAREL_Folder=";
        public const string SourceEmbedded = "embedded";
        public const string DateFormat = "o";

        // Keys of the local mapping cache file; the short forms are read too.
        public const string CacheVersionKey = "version";
        public const string CacheCollectionKey = "mappings";
        public const string CacheFolderKey = "projectFolder";
        public const string CacheFolderKeyShort = "folder";
        public const string CacheIdKey = "projectId";
        public const string CacheIdShortKey = "id";
        public const string CacheCodeKey = "projectCode";
        public const string CacheCodeShortKey = "code";
        public const string CacheRevKey = "activeRevCode";
        public const string CacheRevShortKey = "rev";
        public const string CacheShaKey = "sha256";
        public const string CacheShaShortKey = "sha";
        public const string CacheDateKey = "lastMatchedAtUtc";
        public const string CacheDateShortKey = "at";
        public const string CacheSourceKey = "source";
        public const string CacheSourceShortKey = "src";
    }

    public static partial class CloudSyncApiClient
    {
        /// <summary>
        /// Returns a folder name or null. Null means invalid input, no sync token, or no verified
        /// match while allowHeuristicMatch is false. When heuristics are allowed, the fallback
        /// constant is returned instead of null once every match fails. allowInteractivePrompt is
        /// only passed on to GetProjectsAsync.
        /// </summary>
        public static async Task<string> ResolveProjectFolderAsync(string fileNameOrPath, Microsoft.Office.Interop.MSProject.Project project = null, bool allowInteractivePrompt = false, bool allowHeuristicMatch = true)
        {
            // With neither a path nor a project there is nothing to identify. A project alone is
            // enough, since only the embedded metadata step needs it.
            if (string.IsNullOrWhiteSpace(fileNameOrPath) && project == null)
            {
                // ResolveProjectFolderAsync inputs invalid
                return null;
            }
            
            // Try to get project from ThisAddIn if not provided
            if (project == null)
            {
                // Any failure reaching the host application is swallowed, leaving project null so
                // the path-based steps still run.
                try
                {
                    var app = Globals.ThisAddIn?.Application;
                    project = app?.ActiveProject;
                }
                catch
                {
                    // Failed to fetch ActiveProject from ThisAddIn
                }
            }

            // ── 1. EMBEDDED METADATA / LOCAL MAPPING ──────────────────────────
            if (project != null)
            {
                try
                {
                    // Metadata stored in the project itself outranks every other source and is
                    // returned without checking the file hash.
                    var metadata = ProjectIdentityService.ReadEmbeddedMetadata(project);
                    if (metadata != null && !string.IsNullOrWhiteSpace(metadata.ProjectFolder))
                    {
                        // The mapping is cached here only in heuristic mode and only for a file on
                        // disk. It is saved with a null hash, so a later non-heuristic call cannot
                        // verify it against the file and falls through to the server.
                        if (allowHeuristicMatch && !string.IsNullOrWhiteSpace(fileNameOrPath) && File.Exists(fileNameOrPath))
                        {
                            ProjectIdentityService.SaveMapping(
                                fileNameOrPath,
                                metadata.ProjectFolder,
                                metadata.ProjectId,
                                metadata.ProjectCode,
                                metadata.ActiveRevCode,
                                null,
                                DateTime.UtcNow.ToString("o")
                            );
                        }
                        // Using embedded project metadata
                        return metadata.ProjectFolder;
                    }
                } catch (Exception)
                {
                     // Failed to read embedded metadata
                }
            }

            // ── 2. CRYPTOGRAPHIC HASH MATCH ──────────────────────────
            string localHash = null;
            if (!string.IsNullOrWhiteSpace(fileNameOrPath))
            {
                try
                {
                    // Check if we already have a cached mapping for this file
                    var cachedMapping = ProjectIdentityService.GetCachedMapping(fileNameOrPath);
                    // A mapping with an empty folder is treated as no mapping at all.
                    if (cachedMapping != null && !string.IsNullOrWhiteSpace(cachedMapping.ProjectFolder))
                    {
                        if (allowHeuristicMatch)
                        {
                            // Heuristic fast-path: use cache immediately
                            return cachedMapping.ProjectFolder;
                        }

                        // Verify the file hash hasn't changed since caching
                        localHash = await Task.Run(() => ProjectIdentityService.ComputeSha256(fileNameOrPath));
                        // Example: a mapping cached with hash "AB12…" is reused only while the
                        // file still hashes to that value. Any edit to the file changes the hash
                        // and sends the call on to the server.
                        if (!string.IsNullOrEmpty(localHash) && string.Equals(cachedMapping.Sha256, localHash, StringComparison.OrdinalIgnoreCase))
                        {
                            // Using cached mapping (Hash Matches file state)
                            return cachedMapping.ProjectFolder;
                        }
                    }
                }
                catch (Exception)
                {
                     // Cache lookup failed
                }
            }

            // Verify Sync Auth before hitting protected endpoints below
            var effectiveAuth = GetEffectiveAuth();
            // This return comes before the heuristic fallback, so a missing token yields null even
            // when heuristics are allowed.
            if (effectiveAuth == null || string.IsNullOrWhiteSpace(effectiveAuth.Item2))
            {
                // Skipping server queries because Sync Auth token is missing.
                return null;
            }

            // If no valid cache, perform full cryptographic identity check
            if (!string.IsNullOrWhiteSpace(fileNameOrPath) && File.Exists(fileNameOrPath))
            {
                try
                {
                    // 2a ─ compute hash
                    if (localHash == null)
                    {
                        // In heuristic mode the hash is computed on the calling thread. Otherwise
                        // it is computed on a pool thread, as in the cache check above.
                        if (allowHeuristicMatch)
                        {
                            localHash = ProjectIdentityService.ComputeSha256(fileNameOrPath);
                        }
                        else
                        {
                            localHash = await Task.Run(() => ProjectIdentityService.ComputeSha256(fileNameOrPath));
                        }
                    }

                    // If hashing returns empty, no server query runs here and control reaches the
                    // fallback.
                    if (!string.IsNullOrEmpty(localHash))
                    {
                        // 2b ─ registry first (fastest; covers every previously transferred file)
                        var allProjects = await GetProjectsAsync(null, null, false, allowInteractivePrompt: allowInteractivePrompt);

                        if (allProjects != null)
                        {
                            foreach (var proj in allProjects)
                            {
                                // The first project whose active file hash equals the local hash
                                // wins. Projects with no recorded hash are skipped.
                                if (!string.IsNullOrEmpty(proj.ActiveFileHash) && string.Equals(proj.ActiveFileHash, localHash, StringComparison.OrdinalIgnoreCase))
                                {
                                    // Matched folder via registry localHash
                                    ProjectIdentityService.SaveMapping(fileNameOrPath, proj.FolderName, proj.ProjectId, proj.ProjectCode, null, localHash, DateTime.UtcNow.ToString("o"));
                                    if (project != null)
                                        ProjectIdentityService.StampProjectMetadata(project, proj.FolderName, proj.ProjectId, proj.ProjectCode, null);
                                    return proj.FolderName;
                                }
                            }
                        }

                        // 2c ─ backend lookup for exact hash (custom or seeded)
                        var hashLookup = await LookupScheduleByHashAsync(localHash);
                        // A response counts only when Found is set and a folder is named. A miss
                        // or a thrown exception both lead on to the name heuristics.
                        if (hashLookup != null && hashLookup.Found && !string.IsNullOrWhiteSpace(hashLookup.ProjectFolder))
                        {
                            // Match found; matched folder
                            ProjectIdentityService.SaveMapping(
                                fileNameOrPath,
                                hashLookup.ProjectFolder,
                                hashLookup.ProjectId,
                                hashLookup.ProjectCode,
                                hashLookup.RevCode,
                                localHash,
                                DateTime.UtcNow.ToString("o")
                            );
                            // Stamping the project lets a later call stop at the embedded metadata
                            // step.
                            if (project != null)
                                ProjectIdentityService.StampProjectMetadata(project, hashLookup.ProjectFolder, hashLookup.ProjectId, hashLookup.ProjectCode, hashLookup.RevCode);
                            return hashLookup.ProjectFolder;
                        }
                        else
                        {
                            // No cryptographic match found for hash
                        }
                    }
                }
                catch (Exception)
                {
                    // Hash identification failed moving to name heuristic fallback

                }
            }

            // ── 3. FALLBACK ─────────────────────────────────────
            if (!allowHeuristicMatch)
            {
                return null;
            }

            // If only a project was given, the path is null, GetFileNameWithoutExtension yields
            // null, and the method returns null.
            string cleanName = Path.GetFileNameWithoutExtension(fileNameOrPath)?.Trim();
            if (string.IsNullOrEmpty(cleanName))
            {
                 return null;
            }

            try
            {
                // The project list is fetched again for the heuristics. A failure here is
                // swallowed by the outer catch, and the default constant is returned.
                var allProjects = await GetProjectsAsync(null, null, false, allowInteractivePrompt: allowInteractivePrompt);
                if (allProjects != null && allProjects.Count > 0)
                {
                    // ── 3a ─ directory tree structural match ──────────────
                    try
                    {
                        // Heuristic 3a: the file's immediate parent folder name is compared,
                        // case-insensitively, with each project folder. This runs before the
                        // generic-name check, so a file called "Schedule" inside a matching folder
                        // still resolves.
                        var parentFolderPath = Path.GetDirectoryName(fileNameOrPath);
                        if (!string.IsNullOrWhiteSpace(parentFolderPath))
                        {
                            var parentFolderName = Path.GetFileName(parentFolderPath);
                            if (!string.IsNullOrWhiteSpace(parentFolderName))
                            {
                                foreach (var proj in allProjects)
                                {
                                    if (string.Equals(proj.FolderName, parentFolderName, StringComparison.OrdinalIgnoreCase))
                                    {
                                        // Match folder via directory structure
                                        return proj.FolderName;
                                    }
                                }
                            }
                        }
                    }
                    catch { }

                    // ── 3b ─ generic structural check ───────────────────────
                    // Ignore highly generic file names
                    string upperName = cleanName.ToUpperInvariant();
                    // Matched only against the whole cleaned name. "SCHEDULE" counts as generic
                    // but "SCHEDULE_V2" does not; a generic name skips all of 3b and falls to the
                    // default.
                    string[] genericTerms = {
                        "PROJECTPLAN", "PROJECT_PLAN",
                        "SCHEDULE", "CURRENT_SCHEDULE",
                        "MPP_FILENAME", "MPP_FILE_NAME",
                        "PLAN", "REVISED_TEMPLATE",
                        "TEMPLATE"
                    };
                    bool isGeneric = false;
                    foreach (var gt in genericTerms)
                    {
                        if (string.Equals(upperName, gt, StringComparison.OrdinalIgnoreCase))
                        {
                            isGeneric = true;
                            break;
                        }
                    }

                    if (!isGeneric)
                    {
                        // 3b-i ─ Check if filename contains exact ProjectCode or FolderName
                        foreach (var proj in allProjects)
                        {
                            // A substring test in list order, so the first project whose code or
                            // folder appears anywhere in the name wins. Example: "abc-tower rev2"
                            // becomes "ABC-TOWER REV2", which contains the code "ABC". Codes and
                            // folders shorter than three characters are ignored to limit chance
                            // hits.
                            if (!string.IsNullOrEmpty(proj.ProjectCode) && proj.ProjectCode.Length >= 3 && upperName.Contains(proj.ProjectCode.ToUpperInvariant()))
                            {
                                // Matched by code name heuristic
                                return proj.FolderName;
                            }
                            if (!string.IsNullOrEmpty(proj.FolderName) && proj.FolderName.Length >= 3 && upperName.Contains(proj.FolderName.ToUpperInvariant()))
                            {
                                // Matched by folder name heuristic
                                return proj.FolderName;
                            }
                        }

                        // 3b-ii ─ Split filename by separators and check segments
                        var segments = cleanName.Split(new[] { '-', '_', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (var seg in segments)
                        {
                            // Segments shorter than three characters, or starting with a digit,
                            // are skipped. Example: "12A_Tower_Plan" gives "12A" (skipped),
                            // "Tower" and "Plan", each compared whole and case-insensitively with
                            // every project's code and folder.
                            if (seg.Length >= 3 && !char.IsDigit(seg[0]))
                            {
                                string segUpper = seg.ToUpperInvariant();
                                foreach (var proj in allProjects)
                                {
                                    if (string.Equals(proj.ProjectCode, segUpper, StringComparison.OrdinalIgnoreCase) ||
                                        string.Equals(proj.FolderName, segUpper, StringComparison.OrdinalIgnoreCase))
                                    {
                                        // Matched by segment heuristic
                                        return proj.FolderName;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch { }

            // Returned whenever heuristics are enabled but no step above produced a folder.
            const string defaultTarget = "SANS";

            return defaultTarget;
        }

        /// <summary>
        /// Sends one discussion message for a task and maps the server's reply into a DTO. An
        /// explicit token is used in preference to the stored one. Non-success responses throw from
        /// EnsureSuccessStatusCode rather than returning a value.
        /// </summary>
        public static async Task<TaskDiscussionMessageDto> PostTaskDiscussionCloudAsync(
            string serverUrl,
            string token,
            string projectFolder,
            string taskId,
            string content,
            string taskName,
            string wbs)
        {
            var auth = GetEffectiveAuth();
            var syncServerUrl = NormalizeServerUrl(serverUrl, auth?.Item1);
            var syncToken = token ?? auth.Item2;

            // The folder is normalized before use in the URL so it matches the key form used by
            // the discussion endpoints.
            string normalizedProjectFolder = NormalizeDiscussionProjectKey(projectFolder);

            var http = HttpClientFactory.Get(TimeSpan.FromSeconds(15));
            // The folder and task id are escaped with EscapeDataString, so characters such as '/'
            // or '?' in them stay inside their own path segment.
            var url = syncServerUrl + VX() + Uri.EscapeDataString(normalizedProjectFolder) + WS() + Uri.EscapeDataString(taskId) + wV();

            // Null text fields are replaced with the O() value, so the serialized payload never
            // carries JSON nulls.
            var payload = new Dictionary<string, object>
            {
                { az(), content ?? O() },
                { aY(), taskName ?? O() },
                { kY(), wbs ?? O() }
            };

            var json = _serializer.Serialize(payload);

            // The request, its content and the response are disposed at the end of the method
            // through using declarations.
            using var request = HttpClientFactory.CreateRequest(HttpMethod.Post, url, syncToken);
            using var stringContent = new StringContent(json, Encoding.UTF8, Vc());
            request.Content = stringContent;

            using var response = await http.SendAsync(request);
            response.EnsureSuccessStatusCode();

            var responseStr = await response.Content.ReadAsStringAsync();
            var dict = _serializer.Deserialize<Dictionary<string, object>>(responseStr);

            // Fields missing from the reply get fallback values. Id and CreatedAt become 0 when
            // absent or null, and Content falls back to the text that was sent. Present numeric
            // values go through Convert, which accepts the int or decimal boxes the serializer may
            // produce.
            return new TaskDiscussionMessageDto
            {
                Id = dict.ContainsKey(Dy()) && dict[Dy()] != null ? Convert.ToInt32(dict[Dy()]) : 0,
                LocalTempId = dict.ContainsKey(WV()) ? dict[WV()]?.ToString() : O(),
                SenderUsername = dict.ContainsKey(aX()) ? dict[aX()]?.ToString() : wv(),
                SenderRole = dict.ContainsKey(WW()) ? dict[WW()]?.ToString() : wv(),
                MessageType = dict.ContainsKey(ay()) ? dict[ay()]?.ToString() : Ww(),
                Content = dict.ContainsKey(az()) ? dict[az()]?.ToString() : content,
                MediaUrl = dict.ContainsKey(WX()) ? dict[WX()]?.ToString() : null,
                FileName = dict.ContainsKey(aZ()) ? dict[aZ()]?.ToString() : null,
                CreatedAt = dict.ContainsKey(dc()) && dict[dc()] != null ? Convert.ToInt64(dict[dc()]) : 0L
            };
        }
    }
}
