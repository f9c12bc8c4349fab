/*
 * Links schedule documents to a project folder, an optional numeric id, a code and a revision
 * code. It keeps two stores: tags written inside the open document, and a per-user JSON cache
 * keyed by normalized file path. StampProjectMetadata writes the tags as custom document
 * properties, plus a one-line copy in the summary task's Text30 field. ReadEmbeddedMetadata reads
 * them back, preferring the properties. SaveMapping and GetCachedMapping keep the cache, which is
 * loaded lazily from disk once and rewritten in full on every change. Each entry records a SHA-256
 * fingerprint from ComputeSha256, which memoizes hashes per path, size and write time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Office.Interop.MSProject;
using Exception = System.Exception;

namespace EVTAREL.Scheduler.Services
{
    /// <summary>
    /// Resilient metadata tagging and identification service for Microsoft Project documents.
    /// Saves local mapping of ProjectFolder IDs so files can be relocated or moved safely without Publisher-side edits.
    /// </summary>
    public static class ProjectIdentityService
    {
        /// <summary>
        /// Guards the mapping dictionary and the cache file, so reading, loading, updating and
        /// writing to disk all happen under one lock.
        /// </summary>
        private static readonly object _fileLock = new object();
        /// <summary>
        /// Guards only the hash memo; it is separate from the file lock so hashing does not hold up
        /// mapping lookups.
        /// </summary>
        private static readonly object _shaCacheLock = new object();
        /// <summary>
        /// One serializer is shared for loading and saving the cache file.
        /// </summary>
        private static readonly System.Web.Script.Serialization.JavaScriptSerializer _serializer = 
            new System.Web.Script.Serialization.JavaScriptSerializer();

        // Cache location: %APPDATA%\EVTAREL-Scheduler\Cache\project_mappings.json
        private static readonly string _mappingFilePath;
        /// <summary>
        /// Null means the cache file has not been loaded yet; EnsureCacheLoaded replaces it with a
        /// case-insensitive dictionary.
        /// </summary>
        private static Dictionary<string, LocalProjectMapping> _mappingsCache = null;

        // Single-shot SHA-256 memo keyed by (path, length, lastWriteTicks).
        // Re-uses the prior hash while a file is unchanged so doubled hash IO is eliminated.
        private static readonly Dictionary<string, Tuple<long, long, string>> _shaCache
            = new Dictionary<string, Tuple<long, long, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Works out the cache path once per process. If creating the folder fails, the path stays
        /// null. Loading and saving then quietly do nothing, and mappings live only in memory.
        /// </summary>
        static ProjectIdentityService()
        {
            try
            {
                string dataDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "EVTAREL-Scheduler",
                    "Cache");

                // CreateDirectory does nothing if the folder already exists, so repeated runs are
                // harmless.
                Directory.CreateDirectory(dataDir);
                _mappingFilePath = Path.Combine(dataDir, "project_mappings.json");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Extracts embedded identity properties from an open MPP project.
        /// 1. Custom document properties: EVTAREL_ProjectFolder, EVTAREL_ProjectId, EVTAREL_Code, EVTAREL_RevCode
        /// 2. Project Summary Task notes: Text30 containing 'EVTAREL:'
        /// </summary>
        public static LocalProjectMapping ReadEmbeddedMetadata(Project project)
        {
            // A null document gives null, the same as a document with no folder tag.
            if (project == null) return null;

            string folder = null;
            int? projId = null;
            string code = null;
            string revCode = null;

            // 1) Read from CustomDocumentProperties
            try
            {
                // Any failure here, such as a COM error getting the collection, only skips the
                // properties pass; the Text30 fallback below still runs.
                dynamic props = project.CustomDocumentProperties;
                if (props != null)
                {
                    // CustomDocumentProperties is a 'dynamic' (late-bound COM) collection, so
                    // foreach yields dynamic items and 'as CustomProperty' always fails.
                    // Use dynamic member access (Name/Value) per item instead.
                    foreach (dynamic prop in props)
                    {
                        // Each property is read in its own try, so one bad item does not stop the
                        // scan of the rest.
                        try
                        {
                            string name = prop.Name?.ToString();
                            // Keys match case-insensitively. If a key occurs twice, the later item
                            // wins.
                            if (string.Equals(name, LocalProjectMapping.EmbeddedKey, StringComparison.OrdinalIgnoreCase))
                            {
                                folder = prop.Value?.ToString()?.Trim();
                            }
                            else if (string.Equals(name, LocalProjectMapping.EmbeddedIdKey, StringComparison.OrdinalIgnoreCase))
                            {
                                // An id that is not a whole number, for example "12a", leaves
                                // projId null instead of failing the read.
                                object v = prop.Value;
                                int parsedId;
                                if (v != null && int.TryParse(v.ToString(), out parsedId)) projId = parsedId;
                            }
                            else if (string.Equals(name, LocalProjectMapping.EmbeddedCodeKey, StringComparison.OrdinalIgnoreCase))
                            {
                                code = prop.Value?.ToString()?.Trim();
                            }
                            else if (string.Equals(name, LocalProjectMapping.EmbeddedRevKey, StringComparison.OrdinalIgnoreCase))
                            {
                                revCode = prop.Value?.ToString()?.Trim();
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }

            // 2) Fallback to reading from Project Summary Task Notes (Text30)
            if (string.IsNullOrWhiteSpace(folder))
            {
                // Runs only when the properties gave no folder. Id, code and revision found in the
                // properties are kept unless Text30 supplies its own.
                try
                {
                    Task summaryTask = project.ProjectSummaryTask;
                    if (summaryTask != null)
                    {
                        // Text30 is the summary task's custom text field, read as the backup copy
                        // of the tags.
                        string notes = summaryTask.Text30;
                        if (!string.IsNullOrWhiteSpace(notes) && (notes.StartsWith("EVTAREL:", StringComparison.OrdinalIgnoreCase)
                            || notes.StartsWith(LocalProjectMapping.EmbeddedFallbackPrefix, StringComparison.OrdinalIgnoreCase)))
                        {
                            // Format: "EVTAREL:Folder=P123;ProjectId=123;Code=101;RevCode=AA;", or
                            // "EVTAREL_Folder=P123;..." as StampProjectMetadata writes it; both
                            // prefixes before "Folder=" are eight characters long.
                            string[] parts = notes.Substring("EVTAREL:".Length).Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                            // Pairs without exactly one '=' are skipped, so "Code=A=B" or a bare
                            // word changes nothing.
                            foreach (var part in parts)
                            {
                                var kv = part.Split(new char[] { '=' });
                                if (kv.Length == 2)
                                {
                                    // Keys are upper-cased here, so "folder=" and "Folder=" both
                                    // match.
                                    string key = kv[0].Trim().ToUpperInvariant();
                                    string val = kv[1].Trim();

                                    if (key == "FOLDER") folder = val;
                                    else if (key == "PROJECTID" && int.TryParse(val, out int id)) projId = id;
                                    else if (key == "CODE") code = val;
                                    else if (key == "REVCODE") revCode = val;
                                }
                            }
                        }
                    }
                }
                catch { }
            }

            // A folder is the least a match needs. Id, code and revision may still be null in the
            // result.
            if (!string.IsNullOrWhiteSpace(folder))
            {
                // The mapping is marked with the embedded source and timestamped now. Sha256 is
                // left unset because the document is not hashed here.
                return new LocalProjectMapping
                {
                    ProjectFolder = folder,
                    ProjectId = projId,
                    ProjectCode = code,
                    ActiveRevCode = revCode,
                    LastMatchedAtUtc = DateTime.UtcNow.ToString(LocalProjectMapping.DateFormat),
                    Source = LocalProjectMapping.SourceEmbedded
                };
            }

            return null;
        }

        /// <summary>
        /// Embeds active project metadata inside a MPP document to secure its association with the EVTAREL system
        /// even if publishing context or folder locations change.
        /// </summary>
        public static void StampProjectMetadata(Project project, string projectFolder, int? projectId, string projectCode, string revCode)
        {
            // Without a folder nothing is written, which matches the reader, since it ignores tags
            // that lack a folder.
            if (project == null || string.IsNullOrWhiteSpace(projectFolder)) return;

            // Write CustomDocumentProperties
            try
            {
                dynamic props = project.CustomDocumentProperties;
                if (props != null)
                {
                    SetCustomProperty(props, LocalProjectMapping.EmbeddedKey, projectFolder);
                    // Optional values are written only when present. A property left over from an
                    // earlier stamp keeps its old value when the new argument is null or blank.
                    if (projectId.HasValue) SetCustomProperty(props, LocalProjectMapping.EmbeddedIdKey, projectId.Value.ToString());
                    if (!string.IsNullOrWhiteSpace(projectCode)) SetCustomProperty(props, LocalProjectMapping.EmbeddedCodeKey, projectCode);
                    if (!string.IsNullOrWhiteSpace(revCode)) SetCustomProperty(props, LocalProjectMapping.EmbeddedRevKey, revCode);

                    // Date verification timestamp
                    SetCustomProperty(props, LocalProjectMapping.EmbeddedDateKey, DateTime.UtcNow.ToString(LocalProjectMapping.DateFormat));
                }
            }
            catch (Exception) { }

            // Backup writing to ProjectSummaryTask Notes (Text30)
            try
            {
                // The Text30 copy is always fully rewritten. Unlike the properties, it clears old
                // values: a null id is written as 0 and null code or revision as empty.
                Task summaryTask = project.ProjectSummaryTask;
                if (summaryTask != null)
                {
                    summaryTask.Text30 = $"{LocalProjectMapping.EmbeddedFallbackPrefix}{projectFolder};" +
                                         $"ProjectId={projectId ?? 0};" +
                                         $"Code={projectCode ?? ""};" +
                                         $"RevCode={revCode ?? ""};";
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Updates the first property whose name matches case-insensitively, otherwise adds a new
        /// string property. Every error is swallowed, so a failed write leaves no trace.
        /// </summary>
        private static void SetCustomProperty(dynamic props, string key, string value)
        {
            try
            {
                foreach (var prop in props) // dynamic enumeration
                {
                    try
                    {
                        string name = prop.Name?.ToString();
                        if (string.Equals(name, key, StringComparison.OrdinalIgnoreCase))
                        {
                            // Returns straight after the update so that a second property with the
                            // same name is not created.
                            prop.Value = value;
                            return;
                        }
                    }
                    catch { }
                }
                // Arguments follow the Office DocumentProperties.Add order: name, link-to-content
                // flag, type, value.
                props.Add(key, false, 4 /* msoPropertyTypeString */, value);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Fast-lookup of cached project metadata based on local path.
        /// </summary>
        public static LocalProjectMapping GetCachedMapping(string filePath)
        {
            // Blank paths return null before any normalization or cache load.
            if (string.IsNullOrWhiteSpace(filePath)) return null;
            EnsureCacheLoaded();

            string normPath = NormalizePath(filePath);
            lock (_fileLock)
            {
                // The lookup uses the normalized key. Entries loaded from disk keep the key text
                // they were saved with.
                if (_mappingsCache != null && _mappingsCache.TryGetValue(normPath, out LocalProjectMapping mapping))
                {
                    // The shared cached object is returned, not a copy, so callers that change it
                    // change the cache.
                    return mapping;
                }
            }
            return null;
        }

        /// <summary>
        /// Saves discovered file metadata to the local project identity cache.
        /// </summary>
        public static void SaveMapping(string filePath, string projectFolder, int? projectId = null, string projectCode = null, string revCode = null, string sha256 = null, string source = "publish")
        {
            // Without a path and a folder there is nothing worth remembering, so the call is
            // ignored.
            if (string.IsNullOrWhiteSpace(filePath) || string.IsNullOrWhiteSpace(projectFolder))
                return;

            EnsureCacheLoaded();
            string normPath = NormalizePath(filePath);

            lock (_fileLock)
            {
                // Kept as a safety net, although EnsureCacheLoaded has already set the dictionary.
                if (_mappingsCache == null) _mappingsCache = new Dictionary<string, LocalProjectMapping>(StringComparer.OrdinalIgnoreCase);

                // A hash passed in by the caller is trusted as given. Otherwise the file is
                // hashed, and a missing or unreadable file gives null.
                string fileSha = sha256 ?? ComputeSha256(filePath);

                // Skip rewrite if all identifying fields are unchanged.
                if (_mappingsCache.TryGetValue(normPath, out LocalProjectMapping existing) && existing != null)
                {
                    // All six fields must match before the disk write is skipped. Text compares
                    // case-insensitively with null treated as empty. For example, a re-save where
                    // only the hash changes still rewrites.
                    if (string.Equals(existing.ProjectFolder ?? "", projectFolder ?? "", StringComparison.OrdinalIgnoreCase)
                        && existing.ProjectId == projectId
                        && string.Equals(existing.ProjectCode ?? "", projectCode ?? "", StringComparison.OrdinalIgnoreCase)
                        && string.Equals(existing.ActiveRevCode ?? "", revCode ?? "", StringComparison.OrdinalIgnoreCase)
                        && string.Equals(existing.Sha256 ?? "", fileSha ?? "", StringComparison.OrdinalIgnoreCase)
                        && string.Equals(existing.Source ?? "", source ?? "", StringComparison.OrdinalIgnoreCase))
                    {
                        // Leaves the old LastMatchedAtUtc untouched, so an unchanged re-save does
                        // not refresh the timestamp.
                        return;
                    }
                }

                // A new object replaces the old entry, so fields not passed in are reset, not
                // merged.
                var mapping = new LocalProjectMapping
                {
                    ProjectFolder = projectFolder,
                    ProjectId = projectId,
                    ProjectCode = projectCode,
                    ActiveRevCode = revCode,
                    Sha256 = fileSha,
                    LastMatchedAtUtc = DateTime.UtcNow.ToString(LocalProjectMapping.DateFormat),
                    Source = source
                };

                // The entry is stored and then the whole file is written under the same lock, so
                // two writers cannot interleave their saves.
                _mappingsCache[normPath] = mapping;
                SaveMapToDisk();
            }
        }

        /// <summary>
        /// Computes a stable SHA-256 signature for the given file, used as a secondary
        /// identifying fingerprint when the file is moved or renamed. Results are
        /// memoized per (path, length, lastWriteTicks) so repeated hashes on a
        /// non-changing file are O(1) instead of doubling IO.
        /// </summary>
        /// <summary>The SHA-256 of the project's saved file, or null when it has none on disk.</summary>
        public static string GetActiveFileHash(Project project)
        {
            string path = null;
            try { path = project?.FullName; } catch { }
            return !string.IsNullOrWhiteSpace(path) && File.Exists(path) ? ComputeSha256(path) : null;
        }

        public static string ComputeSha256(string filePath)
        {
            // Every failure, such as a locked or vanished file, gives null instead of throwing.
            try
            {
                if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                    return null;

                // The memo uses the same normalized key as the mapping cache, so differently
                // written forms of one path share an entry.
                string lookupKey = NormalizePath(filePath);
                FileInfo fi = new FileInfo(filePath);
                long len = fi.Length;
                // A stored hash is reused only while the size and last-write time both still
                // match; any save that changes either forces a fresh hash.
                long ticks = fi.LastWriteTimeUtc.Ticks;

                lock (_shaCacheLock)
                {
                    // An empty stored hash is treated as a miss.
                    if (_shaCache.TryGetValue(lookupKey, out var cached)
                        && cached.Item1 == len && cached.Item2 == ticks
                        && !string.IsNullOrEmpty(cached.Item3))
                    {
                        // A hit returns without opening the file at all.
                        return cached.Item3;
                    }
                }

                // Hashing runs outside the lock. Two threads may hash the same file at once; both
                // get the same result and the later one simply overwrites the memo.
                using (SHA256 sha = SHA256.Create())
                using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    byte[] hash = sha.ComputeHash(stream);
                    StringBuilder sb = new StringBuilder(hash.Length * 2);
                    foreach (byte b in hash)
                    {
                        // Each byte becomes two lowercase hex digits, so the result is always 64
                        // characters.
                        sb.Append(b.ToString("x2"));
                    }
                    string computed = sb.ToString();

                    // The memo is cleared all at once rather than trimmed. With 129 entries
                    // stored, the next new hash empties it and becomes the only entry.
                    lock (_shaCacheLock)
                    {
                        // Bound the dictionary size — purge if it crosses 128 entries.
                        if (_shaCache.Count > 128) _shaCache.Clear();
                        _shaCache[lookupKey] = Tuple.Create(len, ticks, computed);
                    }
                    return computed;
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Normalizes a file path for consistent dictionary key lookups.
        /// </summary>
        public static string NormalizePath(string path)
        {
            // Resolves relative paths against the current directory and lower-cases the result, so
            // "C:\A\..\B.mpp" and "c:\b.mpp" give the same key.
            try
            {
                // Both stores key by this value, so any change here makes existing cache entries
                // unreachable.
                return Path.GetFullPath(path).ToLowerInvariant();
            }
            catch
            {
                // Paths that GetFullPath rejects are only trimmed and lower-cased. Callers check
                // for blank input first.
                return path.Trim().ToLowerInvariant();
            }
        }

        /// <summary>
        /// Uses double-checked locking: the first check avoids the lock once loaded, and the second
        /// stops two threads that both saw null from loading twice.
        /// </summary>
        private static void EnsureCacheLoaded()
        {
            if (_mappingsCache != null) return;

            lock (_fileLock)
            {
                if (_mappingsCache != null) return;
                // The empty dictionary is set before reading. A missing, corrupt or partly read
                // file therefore still counts as loaded, and loading is never retried.
                _mappingsCache = new Dictionary<string, LocalProjectMapping>(StringComparer.OrdinalIgnoreCase);

                try
                {
                    if (!string.IsNullOrEmpty(_mappingFilePath) && File.Exists(_mappingFilePath))
                    {
                        string json = File.ReadAllText(_mappingFilePath);
                        var data = _serializer.Deserialize<Dictionary<string, object>>(json);
                        // The file must contain the collection key; any other shape is ignored and
                        // the cache starts empty.
                        if (data != null && data.ContainsKey(LocalProjectMapping.CacheCollectionKey))
                        {
                            var entries = data[LocalProjectMapping.CacheCollectionKey] as Dictionary<string, object>;
                            if (entries != null)
                            {
                                foreach (var kvp in entries)
                                {
                                    // Entries that are not JSON objects are skipped.
                                    if (kvp.Value is Dictionary<string, object> m)
                                    {
                                        // Each field tries its main key first, then its short key,
                                        // and otherwise becomes null. This lets older files that
                                        // use the other spelling still load.
                                        _mappingsCache[kvp.Key] = new LocalProjectMapping
                                        {
                                            ProjectFolder = m.ContainsKey(LocalProjectMapping.CacheFolderKey)
                                                ? m[LocalProjectMapping.CacheFolderKey]?.ToString()
                                                : (m.ContainsKey(LocalProjectMapping.CacheFolderKeyShort) ? m[LocalProjectMapping.CacheFolderKeyShort]?.ToString() : null),

                                            ProjectId = m.ContainsKey(LocalProjectMapping.CacheIdKey) && m[LocalProjectMapping.CacheIdKey] != null
                                                ? Convert.ToInt32(m[LocalProjectMapping.CacheIdKey])
                                                : (m.ContainsKey(LocalProjectMapping.CacheIdShortKey) && m[LocalProjectMapping.CacheIdShortKey] != null
                                                    ? Convert.ToInt32(m[LocalProjectMapping.CacheIdShortKey])
                                                    : (int?)null),

                                            ProjectCode = m.ContainsKey(LocalProjectMapping.CacheCodeKey)
                                                ? m[LocalProjectMapping.CacheCodeKey]?.ToString()
                                                : (m.ContainsKey(LocalProjectMapping.CacheCodeShortKey) ? m[LocalProjectMapping.CacheCodeShortKey]?.ToString() : null),

                                            ActiveRevCode = m.ContainsKey(LocalProjectMapping.CacheRevKey)
                                                ? m[LocalProjectMapping.CacheRevKey]?.ToString()
                                                : (m.ContainsKey(LocalProjectMapping.CacheRevShortKey) ? m[LocalProjectMapping.CacheRevShortKey]?.ToString() : null),

                                            Sha256 = m.ContainsKey(LocalProjectMapping.CacheShaKey)
                                                ? m[LocalProjectMapping.CacheShaKey]?.ToString()
                                                : (m.ContainsKey(LocalProjectMapping.CacheShaShortKey) ? m[LocalProjectMapping.CacheShaShortKey]?.ToString() : null),

                                            LastMatchedAtUtc = m.ContainsKey(LocalProjectMapping.CacheDateKey)
                                                ? m[LocalProjectMapping.CacheDateKey]?.ToString()
                                                : (m.ContainsKey(LocalProjectMapping.CacheDateShortKey) ? m[LocalProjectMapping.CacheDateShortKey]?.ToString() : null),

                                            Source = m.ContainsKey(LocalProjectMapping.CacheSourceKey)
                                                ? m[LocalProjectMapping.CacheSourceKey]?.ToString()
                                                : (m.ContainsKey(LocalProjectMapping.CacheSourceShortKey) ? m[LocalProjectMapping.CacheSourceShortKey]?.ToString() : null)
                                        };
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Rewrites the whole cache each time, with a version number beside the entries. It must be
        /// called while holding _fileLock, as SaveMapping does.
        /// </summary>
        private static void SaveMapToDisk()
        {
            try
            {
                // With no usable cache path, only the in-memory cache is kept.
                if (string.IsNullOrEmpty(_mappingFilePath)) return;

                var data = new Dictionary<string, object>
                {
                    [LocalProjectMapping.CacheVersionKey] = 1,
                    [LocalProjectMapping.CacheCollectionKey] = _mappingsCache
                };

                string json = _serializer.Serialize(data);
                // Write errors are swallowed, so the in-memory cache can be newer than the file
                // until the next successful save.
                File.WriteAllText(_mappingFilePath, json);
            }
            catch (Exception) { }
        }
    }
}
