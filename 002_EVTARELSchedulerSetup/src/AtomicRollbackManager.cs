/*
 * Wraps an install-folder upgrade in a backup-and-restore transaction. ExecuteAtomicUpgrade first
 * calls BeginUpgradeSnapshot, which copies every regular file of the live tree into a sibling
 * rollback folder and records each copy's SHA-256. It then runs the caller's upgrade callback,
 * checks the required artifacts and commits, and the commit deletes the snapshot. If any step
 * throws, AtomicUpgradeTransaction.Rollback deletes files that are not in the snapshot, copies
 * back snapshot files whose hash differs, prunes empty folders, and the original error is
 * rethrown. All tree walks skip reparse points, and each relative path is resolved through
 * ValidateZipEntryPath so it stays under its root.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace EVTAREL.Scheduler.Setup
{
    /// <summary>
    /// Install transaction helper for the Windows scheduler setup executable. Provides path-confined
    /// archive entry resolution, critical artifact validation and a backup-and-restore transaction so a
    /// partially upgraded install tree can be restored if the upgrade or its validation fails.
    ///
    /// Design notes:
    /// <list type="bullet">
    ///   <item>
    ///     <description>
    ///     Copy existing files into a sibling rollback directory before overwriting, so a failed
    ///     or interrupted upgrade can restore the prior install.
    ///     </description>
    ///   </item>
    ///   <item>
    ///     <description>
    ///     Validate critical artifacts (<c>EVTAREL.Scheduler.vsto</c>, <c>EVTAREL.Scheduler.dll</c>, and for a
    ///     full install the bundled companion <c>.exe</c> binaries) before commit.
    ///     </description>
    ///   </item>
    /// </list>
    /// </summary>
    public static class AtomicRollbackManager
    {
        /// <summary>Folder name prefix of the rollback snapshot directory that holds the
        /// pre-update install tree before it is overwritten.</summary>
        public const string BackupFolderPrefix = "_evtarel_rollback_";

        /// <summary>Critical Scheduler-only artifacts that must be present and non-empty after apply.</summary>
        public static readonly string[] DefaultCriticalArtifacts = new[]
        {
            "EVTAREL.Scheduler.vsto",
            "EVTAREL.Scheduler.dll"
        };

        /// <summary>Full-install critical artifacts (Scheduler + bundled companion binaries).</summary>
        public static readonly string[] FullInstallCriticalArtifacts = new[]
        {
            "EVTAREL.Scheduler.vsto",
            "EVTAREL.Scheduler.dll",
            "EVTAREL.Discuss.exe",
            "EVTAREL.Screencast.exe"
        };

        /// <summary>
        /// Strips any run of trailing slashes of either kind and appends exactly one platform
        /// separator, so later StartsWith prefix checks match whole folder names: "C:\App" becomes
        /// "C:\App\", which "C:\AppData\x" does not start with. A bare root such as "C:\" comes
        /// back unchanged, and a null path throws.
        /// </summary>
        internal static string EnsureTrailingSeparator(string path)
        {
            var trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return trimmed + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// True when the path itself or any ancestor folder below the drive root is a reparse point
        /// (directory junction or symbolic link at any level), which could redirect trusted paths outside
        /// their intended root. Any error while inspecting the path is treated as unsafe.
        /// </summary>
        public static bool HasReparsePointInPath(string path)
        {
            // Blank input reports "no reparse point" rather than unsafe, so callers must reject
            // blank paths themselves.
            if (string.IsNullOrWhiteSpace(path)) return false;
            try
            {
                // Walks upward one parent at a time with Path.GetDirectoryName and stops before
                // the drive root, so "C:\a\b" checks "C:\a\b" and then "C:\a". Components that do
                // not exist yet are skipped, not treated as unsafe.
                var current = Path.GetFullPath(path.Trim());
                string root = Path.GetPathRoot(current);
                while (!string.IsNullOrEmpty(current) && !string.Equals(current, root, StringComparison.OrdinalIgnoreCase))
                {
                    if (File.Exists(current) || Directory.Exists(current))
                    {
                        var attrs = File.GetAttributes(current);
                        if ((attrs & FileAttributes.ReparsePoint) != 0)
                            return true;
                    }

                    current = Path.GetDirectoryName(current);
                }

                return false;
            }
            catch
            {
                // Any failure, such as an invalid path or a denied attribute read, counts as a
                // reparse point, so every caller refuses the path.
                return true;
            }
        }

        /// <summary>
        /// Validate and resolve a ZIP entry's relative path under <paramref name="targetDir"/>.
        /// Throws <see cref="InvalidOperationException"/> on any path-traversal or
        /// absolute-path attack vector.
        /// </summary>
        public static string ValidateZipEntryPath(string targetDir, string entryFullName)
        {
            // A bad target is a caller error (ArgumentException), while a bad entry is an
            // InvalidOperationException, so callers can tell the two apart.
            if (string.IsNullOrWhiteSpace(targetDir))
                throw new ArgumentException("Target directory is required.", nameof(targetDir));
            if (string.IsNullOrWhiteSpace(entryFullName))
                throw new InvalidOperationException("Blocked empty archive entry path.");
            // Cheap textual rejections run before any path math: an embedded NUL, a rooted name,
            // any colon (which also rules out drive-qualified names) and a leading slash of either
            // kind.
            if (entryFullName.IndexOf('\0') >= 0
                || Path.IsPathRooted(entryFullName)
                || entryFullName.IndexOf(':') >= 0
                || entryFullName.StartsWith("/", StringComparison.Ordinal)
                || entryFullName.StartsWith("\\", StringComparison.Ordinal))
                throw new InvalidOperationException("Blocked unsafe archive entry path: " + entryFullName);

            // Final containment check after both sides are normalised. The resolved path must
            // start with the base plus its separator, so names that climb out, such as "..\x" or
            // "a\..\..\x", are rejected, while "a\..\b" resolves to base\b and is allowed.
            var baseFull = EnsureTrailingSeparator(Path.GetFullPath(targetDir.Trim()));
            var destPath = Path.GetFullPath(Path.Combine(baseFull, entryFullName));
            // The comparison ignores case, matching Windows path rules.
            if (!destPath.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Blocked unsafe archive entry path: " + entryFullName);
            return destPath;
        }

        /// <summary>
        /// Ensures every critical scheduler upgrade artifact exists and is non-empty after
        /// install/publish. Detects partial copies that omit a required artifact
        /// and rejects reparse-point artifact paths.
        /// </summary>
        public static void ValidateCriticalArtifacts(
            string targetDir,
            IEnumerable<string> requiredRelativePaths = null)
        {
            // The folder itself must exist and sit on no reparse point before any artifact is
            // examined.
            if (string.IsNullOrWhiteSpace(targetDir) || !Directory.Exists(targetDir))
                throw new InvalidOperationException("Post-install validation failed: installation directory does not exist.");

            if (HasReparsePointInPath(targetDir))
                throw new InvalidOperationException("Post-install validation failed: installation directory contains a reparse point.");

            // A null list falls back to the Scheduler-only pair. An empty list passes without
            // checking anything.
            var artifacts = requiredRelativePaths ?? DefaultCriticalArtifacts;
            // Problems are collected rather than thrown one at a time, so a single exception names
            // every failing artifact with its reason, for example "EVTAREL.Scheduler.dll
            // (missing), EVTAREL.Discuss.exe (empty)".
            var missing = new List<string>();
            foreach (var rel in artifacts)
            {
                if (string.IsNullOrWhiteSpace(rel)) continue;
                var normalized = rel.Trim();
                // An artifact name that escapes the folder makes ValidateZipEntryPath throw at
                // once, instead of being collected in the list.
                var fullPath = ValidateZipEntryPath(targetDir, normalized);
                if (HasReparsePointInPath(fullPath))
                {
                    missing.Add(normalized + " (reparse point)");
                    continue;
                }

                if (!File.Exists(fullPath))
                {
                    missing.Add(normalized + " (missing)");
                    continue;
                }

                var fi = new FileInfo(fullPath);
                // A zero-length file counts as a failure, which catches copies that created the
                // file but wrote nothing.
                if (fi.Length <= 0L)
                {
                    missing.Add(normalized + " (empty)");
                }
            }

            if (missing.Count > 0)
                throw new InvalidOperationException(
                    "Post-install artifact verification failed: " + string.Join(", ", missing));
        }

        /// <summary>
        /// Snapshot every existing file under <paramref name="targetDir"/> into a sibling rollback
        /// directory before an upgrade overwrites the tree. Records per-file SHA-256 so partial
        /// restores can stay idempotent.
        /// </summary>
        /// <param name="targetDir">Live install directory.</param>
        /// <param name="backupParentDirOverride">
        /// Where to stage the rollback snapshot. Defaults to the parent directory of <paramref name="targetDir"/>
        /// (or the temp folder when it has none).
        /// </param>
        public static AtomicUpgradeTransaction BeginUpgradeSnapshot(string targetDir, string backupParentDirOverride = null)
        {
            if (string.IsNullOrWhiteSpace(targetDir))
                throw new ArgumentException("Target directory is required.", nameof(targetDir));

            // The full path is normalised without a trailing separator. This form is stored as
            // TargetDirectory, and later code adds one separator to it for prefix tests.
            var targetFull = Path.GetFullPath(targetDir.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            // FAIL CLOSED: refuse to snapshot a target reached through a junction or symbolic link.
            if (HasReparsePointInPath(targetFull))
                throw new InvalidOperationException("Installation target path contains an unsafe junction or symbolic link.");

            // A missing target yields a transaction with no backup folder and existedBeforeUpgrade
            // false, so rollback may remove the folder that the upgrade creates.
            if (!Directory.Exists(targetFull))
                return new AtomicUpgradeTransaction(targetFull, string.Empty, existedBeforeUpgrade: false, snapshottedSha256ByRelPath: new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));

            var installFiles = EnumerateFilesNoFollow(targetFull);
            // An existing target with no files also gets no backup folder. Rollback then empties
            // the folder but keeps the folder itself.
            if (installFiles.Count == 0)
                return new AtomicUpgradeTransaction(targetFull, string.Empty, existedBeforeUpgrade: true, snapshottedSha256ByRelPath: new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));

            // By default the snapshot goes beside the target. GetDirectoryName returns null only
            // for a root, and in that case the temp folder is used.
            var backupParent = string.IsNullOrWhiteSpace(backupParentDirOverride)
                ? (Path.GetDirectoryName(targetFull) ?? Path.GetTempPath())
                : Path.GetFullPath(backupParentDirOverride.Trim());

            // The parent is created before the reparse check, so the check below inspects the
            // full, existing folder chain.
            if (!Directory.Exists(backupParent))
                Directory.CreateDirectory(backupParent);

            if (HasReparsePointInPath(backupParent))
                throw new InvalidOperationException("Rollback backup parent directory contains a reparse point.");

            // The transaction id is a UTC timestamp to the millisecond plus six hex digits of a
            // new GUID, so snapshots in the same parent get distinct names. They all share
            // BackupFolderPrefix, which the file walker skips.
            var txId = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture) + "_" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var backupDir = Path.Combine(backupParent, BackupFolderPrefix + txId);
            Directory.CreateDirectory(backupDir);

            var snapshot = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var prefix = EnsureTrailingSeparator(targetFull);

            try
            {
                foreach (var file in installFiles)
                {
                    var fullFile = Path.GetFullPath(file);
                    // Only files under "target\" are copied. The relative part, for example
                    // "bin\x.dll", becomes the snapshot key and the path inside the backup.
                    if (!fullFile.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                    var relative = fullFile.Substring(prefix.Length);

                    // Never include a prior rollback snapshot inside the new snapshot.
                    if (relative.StartsWith(BackupFolderPrefix, StringComparison.OrdinalIgnoreCase)) continue;

                    // The backup location is resolved through ValidateZipEntryPath so the relative
                    // path cannot leave the backup folder, and missing subfolders are created to
                    // mirror the tree.
                    var backupFile = ValidateZipEntryPath(backupDir, relative);
                    var parent = Path.GetDirectoryName(backupFile);
                    if (!string.IsNullOrEmpty(parent) && !Directory.Exists(parent))
                        Directory.CreateDirectory(parent);

                    // A single failed copy aborts the whole snapshot, because rollback could not
                    // restore that file.
                    if (!CopyFileWithRetry(fullFile, backupFile))
                        throw new IOException("Failed to snapshot existing file into rollback backup: " + relative);

                    // The hash is taken from the backup copy, not the live file, so it describes
                    // exactly the bytes that rollback will later restore and compare.
                    snapshot[relative] = ComputeSha256Hex(backupFile);
                }

                return new AtomicUpgradeTransaction(targetFull, backupDir, existedBeforeUpgrade: true, snapshottedSha256ByRelPath: snapshot);
            }
            catch
            {
                // On any failure the partial backup folder is removed and the error is rethrown.
                // No transaction is returned, so the caller's upgrade never starts.
                DeleteDirectoryNoFollow(backupDir, skipPaths: null);
                throw;
            }
        }

        /// <summary>
        /// Run an upgrade action under a transaction: snapshot the live install, execute
        /// <paramref name="upgradeAction"/>, validate artifacts, then commit. On any exception the
        /// install tree is restored from the snapshot and the original exception is rethrown.
        /// </summary>
        /// <param name="targetDir">Live install directory.</param>
        /// <param name="upgradeAction">Callback that replaces files under <paramref name="targetDir"/>.</param>
        /// <param name="requiredArtifacts">Optional explicit artifact list (defaults to <see cref="DefaultCriticalArtifacts"/>).</param>
        /// <param name="backupParentDirOverride">Optional directory in which the rollback snapshot is created.</param>
        /// <param name="runningExecutablePath">Path of the currently running Setup exe; never deleted during restore.</param>
        public static void ExecuteAtomicUpgrade(
            string targetDir,
            Action<string> upgradeAction,
            IEnumerable<string> requiredArtifacts = null,
            string backupParentDirOverride = null,
            string runningExecutablePath = null)
        {
            // The null check comes before the snapshot, so a bad call copies nothing.
            if (upgradeAction == null) throw new ArgumentNullException(nameof(upgradeAction));

            // The snapshot is taken outside the try: if it fails, nothing has changed yet and
            // there is nothing to roll back.
            var tx = BeginUpgradeSnapshot(targetDir, backupParentDirOverride);

            try
            {
                // The target may be missing when there was no prior install, and the callback
                // receives the created folder.
                if (!Directory.Exists(tx.TargetDirectory))
                    Directory.CreateDirectory(tx.TargetDirectory);

                upgradeAction(tx.TargetDirectory);

                // Validation runs inside the try, so a missing or empty artifact also triggers
                // rollback, just like an exception from the callback.
                ValidateCriticalArtifacts(tx.TargetDirectory, requiredArtifacts);
                tx.Commit();
            }
            catch
            {
                // Rollback's own errors are swallowed and its bool result is ignored, so the
                // caller always sees the original exception. When a restore is not complete, the
                // backup folder stays on disk.
                try { tx.Rollback(runningExecutablePath); }
                catch (Exception) { /* best-effort restore; preserve original failure */ }
                throw;
            }
        }

        // ---------------------------------------------------------------
        // internals
        // ---------------------------------------------------------------
        internal static List<string> EnumerateFilesNoFollow(string rootDir)
        {
            // Iterative depth-first walk with an explicit stack that returns the full paths of
            // regular files only, in no sorted order. Files and folders flagged as reparse points
            // are neither listed nor entered, and subfolders whose name starts with
            // BackupFolderPrefix are skipped at every depth. Unreadable entries are dropped
            // silently, so the result can be partial.
            var files = new List<string>();
            if (string.IsNullOrWhiteSpace(rootDir) || !Directory.Exists(rootDir)) return files;

            var stack = new Stack<string>();
            stack.Push(rootDir);

            while (stack.Count > 0)
            {
                var dir = stack.Pop();
                try
                {
                    // The root itself is checked too: a reparse-point root yields an empty list.
                    if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0) continue;

                    foreach (var file in Directory.GetFiles(dir))
                    {
                        try
                        {
                            if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) == 0)
                                files.Add(file);
                        }
                        catch
                        {
                            /* skip unreadable entries */
                        }
                    }

                    foreach (var sub in Directory.GetDirectories(dir))
                    {
                        try
                        {
                            var leaf = Path.GetFileName(sub);
                            if (leaf != null && leaf.StartsWith(BackupFolderPrefix, StringComparison.OrdinalIgnoreCase))
                                continue;

                            if ((File.GetAttributes(sub) & FileAttributes.ReparsePoint) != 0)
                                continue;

                            stack.Push(sub);
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                    /* unreadable directory */
                }
            }

            return files;
        }

        internal static List<string> EnumerateDirectoriesNoFollow(string rootDir)
        {
            // Same stack walk, but it returns subfolders only, without the root. It does not skip
            // rollback-prefixed folders, unlike the file walk.
            var dirs = new List<string>();
            if (string.IsNullOrWhiteSpace(rootDir) || !Directory.Exists(rootDir)) return dirs;

            var stack = new Stack<string>();
            stack.Push(rootDir);

            while (stack.Count > 0)
            {
                var dir = stack.Pop();
                try
                {
                    foreach (var sub in Directory.GetDirectories(dir))
                    {
                        try
                        {
                            if ((File.GetAttributes(sub) & FileAttributes.ReparsePoint) != 0) continue;
                            dirs.Add(sub);
                            stack.Push(sub);
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }
            }

            return dirs;
        }

        /// <summary>
        /// Retries up to maxAttempts times on IOException or UnauthorizedAccessException, such as a
        /// locked file. The wait grows by 25 ms per attempt and is capped at 250 ms, so the default
        /// 15 attempts sleep about 2375 ms in total. Any other exception, or a failure on the last
        /// attempt, returns false instead of throwing.
        /// </summary>
        internal static bool CopyFileWithRetry(string sourcePath, string destPath, int maxAttempts = 15)
        {
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    // A read-only flag is cleared first, because File.Copy with overwrite fails on
                    // a read-only destination.
                    if (File.Exists(destPath))
                    {
                        var attrs = File.GetAttributes(destPath);
                        if ((attrs & FileAttributes.ReadOnly) != 0)
                            File.SetAttributes(destPath, attrs & ~FileAttributes.ReadOnly);
                    }

                    File.Copy(sourcePath, destPath, overwrite: true);

                    // Carrying over the timestamp is best effort; a failure here does not fail the
                    // copy.
                    try { File.SetLastWriteTimeUtc(destPath, File.GetLastWriteTimeUtc(sourcePath)); }
                    catch { }

                    return true;
                }
                catch (Exception ex) when ((ex is IOException || ex is UnauthorizedAccessException) && attempt < maxAttempts)
                {
                    System.Threading.Thread.Sleep(Math.Min(250, 25 * attempt));
                }
                catch
                {
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// A missing file counts as done. The method retries up to 10 times with waits of 20 ms per
        /// attempt, capped at 200 ms (900 ms in total). After the last failure or any other
        /// exception it returns silently, so callers cannot detect a delete that failed.
        /// </summary>
        internal static void DeleteFileWithRetry(string filePath, int maxAttempts = 10)
        {
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    if (!File.Exists(filePath)) return;

                    var attrs = File.GetAttributes(filePath);
                    // The read-only flag is cleared only on non-reparse files.
                    if ((attrs & FileAttributes.ReparsePoint) == 0 && (attrs & FileAttributes.ReadOnly) != 0)
                        File.SetAttributes(filePath, FileAttributes.Normal);

                    File.Delete(filePath);
                    return;
                }
                catch (Exception ex) when ((ex is IOException || ex is UnauthorizedAccessException) && attempt < maxAttempts)
                {
                    System.Threading.Thread.Sleep(Math.Min(200, 20 * attempt));
                }
                catch
                {
                    return;
                }
            }
        }

        /// <summary>Deletes a directory tree without following reparse points (junctions/symlinks).</summary>
        internal static void DeleteDirectoryNoFollow(string dirPath, HashSet<string> skipPaths)
        {
            // Deletes files first, then recurses into each subfolder, then removes the folder only
            // if it ended up empty. skipPaths entries are compared as full paths, so a skipped
            // file keeps its folder and every ancestor alive. Reparse-point subfolders are not
            // entered; they are removed with a non-recursive delete.
            if (string.IsNullOrWhiteSpace(dirPath) || !Directory.Exists(dirPath)) return;

            try
            {
                // A root that is itself a reparse point gets the same non-recursive delete and
                // nothing is enumerated inside it.
                if ((File.GetAttributes(dirPath) & FileAttributes.ReparsePoint) != 0)
                {
                    try { Directory.Delete(dirPath, recursive: false); }
                    catch { }
                    return;
                }
            }
            catch
            {
                // If the root's attributes cannot be read, the method gives up without deleting
                // anything.
                return;
            }

            try
            {
                foreach (var file in Directory.GetFiles(dirPath))
                {
                    var full = Path.GetFullPath(file);
                    if (skipPaths != null && skipPaths.Contains(full)) continue;
                    DeleteFileWithRetry(full);
                }
            }
            catch
            {
            }

            try
            {
                foreach (var sub in Directory.GetDirectories(dirPath))
                {
                    try
                    {
                        if ((File.GetAttributes(sub) & FileAttributes.ReparsePoint) != 0)
                        {
                            Directory.Delete(sub, recursive: false);
                            continue;
                        }

                        DeleteDirectoryNoFollow(sub, skipPaths);

                        if (Directory.Exists(sub) && Directory.GetFileSystemEntries(sub).Length == 0)
                            Directory.Delete(sub, recursive: false);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            try
            {
                // The folder is removed last and only when it is empty, so skipped or undeletable
                // files leave it in place.
                if (Directory.Exists(dirPath) && Directory.GetFileSystemEntries(dirPath).Length == 0)
                    Directory.Delete(dirPath, recursive: false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns 64 lowercase hex characters. FileShare.Read allows other readers while the file
        /// is hashed, and the method throws if the file cannot be opened.
        /// </summary>
        internal static string ComputeSha256Hex(string filePath)
        {
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(fs);
                return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
            }
        }
    }

    /// <summary>
    /// Atomic upgrade session for the Windows scheduler setup executable. When disposed without
    /// <see cref="Commit"/>, restores files from the snapshot backup.
    /// </summary>
    public sealed class AtomicUpgradeTransaction : IDisposable
    {
        /// <summary>
        /// Maps each snapshotted path, relative to the target and compared without case, to the
        /// SHA-256 of its backup copy. Rollback treats this map as the complete pre-upgrade file
        /// set.
        /// </summary>
        private readonly Dictionary<string, string> _snapshottedSha256ByRelPath;
        /// <summary>
        /// Records whether the target folder existed at snapshot time; this decides whether
        /// rollback may remove the folder itself.
        /// </summary>
        private readonly bool _existedBeforeUpgrade;

        public string TargetDirectory { get; private set; }
        public string BackupDirectory { get; private set; }
        /// <summary>
        /// True only when at least one file was snapshotted, which selects the restore branch in
        /// Rollback.
        /// </summary>
        public bool HadExistingFiles { get; private set; }
        public int SnapshottedFileCount { get; private set; }
        public bool IsCommitted { get; private set; }
        public bool IsRolledBack { get; private set; }

        /// <summary>
        /// Builds a fresh array on every call, so callers cannot change the map through it.
        /// </summary>
        public IReadOnlyList<string> SnapshottedRelativePaths =>
            System.Linq.Enumerable.ToArray(_snapshottedSha256ByRelPath.Keys);

        internal AtomicUpgradeTransaction(
            string targetDirectory,
            string backupDirectory,
            bool existedBeforeUpgrade,
            Dictionary<string, string> snapshottedSha256ByRelPath)
        {
            // Null arguments become empty values, so the properties are never null.
            TargetDirectory = targetDirectory ?? string.Empty;
            BackupDirectory = backupDirectory ?? string.Empty;
            _existedBeforeUpgrade = existedBeforeUpgrade;
            _snapshottedSha256ByRelPath = snapshottedSha256ByRelPath ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            SnapshottedFileCount = _snapshottedSha256ByRelPath.Count;
            HadExistingFiles = SnapshottedFileCount > 0;
        }

        public bool ContainsSnapshottedFile(string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath)) return false;
            // Accepts forward slashes and a leading separator: "/bin/app.dll" becomes
            // "bin\app.dll", the same form as the keys. The lookup ignores case.
            var normalized = relativePath.Trim().Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
            return _snapshottedSha256ByRelPath.ContainsKey(normalized);
        }

        public void Commit()
        {
            // Commit after a rollback throws, and a repeated commit does nothing.
            if (IsRolledBack)
                throw new InvalidOperationException("Cannot commit an atomic upgrade transaction that has already been rolled back.");
            if (IsCommitted) return;

            // The flag is set before the backup is deleted, so a later Dispose or Rollback never
            // restores, even if the deletion left files behind.
            IsCommitted = true;

            if (!string.IsNullOrWhiteSpace(BackupDirectory) && Directory.Exists(BackupDirectory))
                AtomicRollbackManager.DeleteDirectoryNoFollow(BackupDirectory, skipPaths: null);
        }

        /// <summary>
        /// Restore the pre-upgrade tree from backup and remove files added after the snapshot.
        /// </summary>
        /// <param name="runningExecutablePath">Current Setup exe path; never deleted during restore.</param>
        public bool Rollback(string runningExecutablePath = null)
        {
            // Commit and rollback exclude each other and each runs once: after a commit this
            // returns false, and a second call returns true without work. The flag is set before
            // any work, so Dispose does not retry a rollback that threw partway through.
            if (IsCommitted) return false;
            if (IsRolledBack) return true;
            IsRolledBack = true;

            // The running setup executable is excluded from every deletion below, because it is
            // compared by its full path.
            var skipDelete = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(runningExecutablePath))
            {
                try { skipDelete.Add(Path.GetFullPath(runningExecutablePath.Trim())); }
                catch { }
            }

            // With no snapshot, everything now in the target was added by the upgrade, so the tree
            // is emptied apart from skipped paths. The folder itself is removed only if it did not
            // exist before and ended up empty. This branch always reports true.
            if (!HadExistingFiles)
            {
                if (Directory.Exists(TargetDirectory)
                    && !AtomicRollbackManager.HasReparsePointInPath(TargetDirectory))
                {
                    if (_existedBeforeUpgrade)
                    {
                        try
                        {
                            foreach (var file in Directory.GetFiles(TargetDirectory))
                            {
                                var full = Path.GetFullPath(file);
                                if (!skipDelete.Contains(full))
                                    AtomicRollbackManager.DeleteFileWithRetry(full);
                            }
                            foreach (var sub in Directory.GetDirectories(TargetDirectory))
                                AtomicRollbackManager.DeleteDirectoryNoFollow(sub, skipDelete);
                        }
                        catch { }
                    }
                    else
                    {
                        AtomicRollbackManager.DeleteDirectoryNoFollow(TargetDirectory, skipDelete);
                    }
                    if (!_existedBeforeUpgrade)
                    {
                        try
                        {
                            if (Directory.Exists(TargetDirectory) && Directory.GetFileSystemEntries(TargetDirectory).Length == 0)
                                Directory.Delete(TargetDirectory, recursive: false);
                        }
                        catch { }
                    }
                }
                return true;
            }

            // When files were snapshotted, a missing backup folder or a reparse point on either
            // side means nothing can be restored: the method reports false and changes nothing.
            if (string.IsNullOrWhiteSpace(BackupDirectory) || !Directory.Exists(BackupDirectory))
                return false;

            if (AtomicRollbackManager.HasReparsePointInPath(TargetDirectory)
                || AtomicRollbackManager.HasReparsePointInPath(BackupDirectory))
                return false;

            if (!Directory.Exists(TargetDirectory))
                Directory.CreateDirectory(TargetDirectory);

            var prefix = AtomicRollbackManager.EnsureTrailingSeparator(Path.GetFullPath(TargetDirectory));

            // Step one deletes files the upgrade added, meaning any regular file whose relative
            // path is not a snapshot key. Rollback-prefixed folders are not enumerated, so older
            // snapshots survive.
            foreach (var file in AtomicRollbackManager.EnumerateFilesNoFollow(TargetDirectory))
            {
                var full = Path.GetFullPath(file);
                if (skipDelete.Contains(full)) continue;
                if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;

                var rel = full.Substring(prefix.Length);
                if (!_snapshottedSha256ByRelPath.ContainsKey(rel))
                    AtomicRollbackManager.DeleteFileWithRetry(full);
            }

            // Step two restores each snapshot file. A missing backup, a failed copy or a hash
            // mismatch after copying clears this flag, but the loop still continues with the
            // remaining files.
            var fullyRestored = true;
            foreach (var kv in _snapshottedSha256ByRelPath)
            {
                var rel = kv.Key;
                var wantedSha = kv.Value;
                var backupFile = Path.Combine(BackupDirectory, rel);
                // ValidateZipEntryPath throws for a key that escapes the target, and that
                // exception ends Rollback early.
                var livePath = AtomicRollbackManager.ValidateZipEntryPath(TargetDirectory, rel);

                if (!File.Exists(backupFile))
                {
                    fullyRestored = false;
                    continue;
                }

                // A live file is hashed only if it exists. When its hash already equals the
                // recorded one it is left alone, so a repeated or partial restore copies only the
                // files that differ.
                var haveSha = File.Exists(livePath)
                    ? AtomicRollbackManager.ComputeSha256Hex(livePath)
                    : string.Empty;
                if (File.Exists(livePath)
                    && string.Equals(haveSha, wantedSha, StringComparison.OrdinalIgnoreCase))
                    continue;

                var parent = Path.GetDirectoryName(livePath);
                if (!string.IsNullOrEmpty(parent) && !Directory.Exists(parent))
                    Directory.CreateDirectory(parent);

                if (!AtomicRollbackManager.CopyFileWithRetry(backupFile, livePath))
                {
                    fullyRestored = false;
                    continue;
                }

                // Each copy is re-hashed to confirm it holds the snapshotted bytes.
                var check = AtomicRollbackManager.ComputeSha256Hex(livePath);
                if (!string.Equals(check, wantedSha, StringComparison.OrdinalIgnoreCase))
                    fullyRestored = false;
            }

            // Folders are pruned after files are restored, so that folders emptied by step one can
            // be removed.
            PruneOrphanEmptySubdirectories(TargetDirectory, BackupDirectory);

            // The backup is deleted only after a complete, verified restore; otherwise it remains
            // on disk.
            if (fullyRestored)
                AtomicRollbackManager.DeleteDirectoryNoFollow(BackupDirectory, skipPaths: null);

            return fullyRestored;
        }

        /// <summary>
        /// Removes empty folders under the target that have no counterpart in the backup. Sorting
        /// by descending path length visits children before parents: "a\b\c" comes before "a\b", so
        /// a chain of newly emptied folders collapses in one pass. The backup holds only folders
        /// that contained snapshotted files, so a folder that was already empty before the upgrade
        /// is also removed.
        /// </summary>
        private static void PruneOrphanEmptySubdirectories(string targetDir, string backupDir)
        {
            try
            {
                var root = AtomicRollbackManager.EnsureTrailingSeparator(Path.GetFullPath(targetDir));
                foreach (var dir in AtomicRollbackManager.EnumerateDirectoriesNoFollow(targetDir)
                    .OrderByDescending(d => d.Length)
                    .ToList())
                {
                    var full = Path.GetFullPath(dir);
                    if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
                    var rel = full.Substring(root.Length);
                    var backupSub = Path.Combine(backupDir, rel);
                    if (Directory.Exists(backupSub)) continue;
                    if (Directory.Exists(full) && Directory.GetFileSystemEntries(full).Length == 0)
                    {
                        try { Directory.Delete(full, recursive: false); }
                        catch { }
                    }
                }
            }
            catch
            {
            }
        }

        public void Dispose()
        {
            // Disposing without commit or rollback runs a rollback with no skip path and swallows
            // its errors. ExecuteAtomicUpgrade calls Commit or Rollback explicitly and does not
            // rely on this.
            if (!IsCommitted && !IsRolledBack)
            {
                try { Rollback(); }
                catch { }
            }
        }
    }
}
