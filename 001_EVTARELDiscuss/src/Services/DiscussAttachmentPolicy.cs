/*
 * Sorts attachment extensions into four tiers and answers upload and open questions from them.
 * Every check first reduces its input to a lowercase extension with NormalizeExtension, then looks
 * it up in one tier set or in a set built from tiers when the type initializes. Uploads accept
 * tiers 1, 2 and 2b but never the tier 3 denylist; tiers 1 and 2 open without a prompt, and tier
 * 2b asks first. Separately, it refuses paths that are, or pass through, a symbolic link or
 * junction, reading the reparse tag through a Win32 directory lookup, and it counts the sheets in
 * an .xlsx package.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Xml;

namespace EVTAREL.Discuss.Services
{
    /// <summary>
    /// Desktop upload/open policy for Discussion Home attachments.
    /// Permissive execution policy, denylist executables, tiered opening UX.
    /// </summary>
    public static class DiscussAttachmentPolicy
    {
        /// <summary>
        /// 500 MiB, that is 500 × 1024 × 1024 = 524,288,000 bytes.
        /// </summary>
        public const long MaxAttachmentBytes = 500L * 1024L * 1024L;
        /// <summary>
        /// 128 MiB, 134,217,728 bytes, a tighter cap than the general attachment limit.
        /// </summary>
        public const long MaxVideoBytes = 128L * 1024L * 1024L;

        /// <summary>Tier 1 — inline preview in Discussion Home / Quote All.</summary>
        public static readonly HashSet<string> Tier1InlineMediaExtensions =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ".jpg", ".jpeg", ".jfif", ".png", ".webp", ".gif", ".bmp",
                ".mp3", ".wav", ".m4a", ".aac", ".ogg", ".opus", ".amr", ".caf", ".3ga",
                ".mp4", ".mov", ".m4v", ".mkv", ".webm"
            };

        /// <summary>Tier 2 — convenience open: may open-with-default app if user chooses Open.</summary>
        public static readonly HashSet<string> Tier2SafeDirectOpenExtensions =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ".pdf", ".docx", ".xlsx", ".pptx", ".csv", ".tsv", ".txt", ".md", ".rtf", ".log",
                ".json", ".yaml", ".yml", ".odt", ".ods", ".odp",
                ".mpp", ".mpt", ".xer", ".dwg", ".dxf", ".dwf", ".dwfx", ".rvt", ".rfa", ".rte",
                ".ifc", ".skp", ".step", ".stp", ".3dm", ".kmz", ".las", ".laz", ".e57",
                ".heic", ".heif", ".tif", ".tiff", ".avif", ".flac", ".3gp", ".avi"
            };

        /// <summary>Tier 2b — legacy Office / macro / markup / BIM: require confirmation before default app.</summary>
        public static readonly HashSet<string> Tier2ConfirmBeforeOpenExtensions =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ".doc", ".xls", ".ppt", ".xlsm", ".xlsb", ".pptm",
                ".xml", ".kml",
                ".stl", ".obj", ".iges", ".igs",
                ".nwd", ".nwc", ".nwf",
                ".zip", ".rar", ".7z", ".tar", ".gz", ".tgz",
                ".bin"
            };

        /// <summary>Tier 3 — executables / script hosts (denylist at upload; pack at open only).</summary>
        public static readonly HashSet<string> Tier3BlockedExecutableExtensions =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ".exe", ".msi", ".msp", ".msu", ".bat", ".cmd", ".com", ".scr", ".pif",
                ".ps1", ".psm1", ".psd1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".hta",
                ".cpl", ".dll", ".sys", ".drv", ".ocx", ".lnk", ".url", ".inf", ".reg", ".scf",
                ".jar", ".apk", ".ipa", ".app", ".dmg", ".pkg", ".sh", ".bash", ".zsh", ".csh", ".ksh",
                ".py", ".pyc", ".rb", ".pl", ".php", ".asp", ".aspx", ".jsp",
                ".html", ".htm", ".xhtml", ".mhtml", ".svg", ".svgz", ".chm", ".iso", ".img",
                ".vhd", ".vhdx"
            };

        /// <summary>
        /// Static field initializers run in textual order, so the tier sets above are already built
        /// when this runs; placing these two fields above the tiers would hand null sets to the
        /// builders and fail type initialization.
        /// </summary>
        public static readonly HashSet<string> SafeDirectOpenWithoutPromptExtensions =
            BuildSafeDirectOpenWithoutPrompt();

        /// <summary>
        /// Union of tiers 1, 2 and 2b; tier 3 is not part of it, and IsAllowedUploadExtension tests
        /// the denylist on its own as well.
        /// </summary>
        public static readonly HashSet<string> AllowedUploadExtensions = BuildAllowedUploadExtensions();

        private static HashSet<string> BuildSafeDirectOpenWithoutPrompt()
        {
            // Copying with an explicit OrdinalIgnoreCase comparer keeps lookups case-insensitive,
            // and the copy means later edits to the public tier sets do not change this set.
            var set = new HashSet<string>(Tier1InlineMediaExtensions, StringComparer.OrdinalIgnoreCase);
            set.UnionWith(Tier2SafeDirectOpenExtensions);
            return set;
        }

        private static HashSet<string> BuildAllowedUploadExtensions()
        {
            // Same construction as above plus tier 2b, so for example .zip is uploadable but never
            // opened without a prompt.
            var set = new HashSet<string>(Tier1InlineMediaExtensions, StringComparer.OrdinalIgnoreCase);
            set.UnionWith(Tier2SafeDirectOpenExtensions);
            set.UnionWith(Tier2ConfirmBeforeOpenExtensions);
            return set;
        }

        /// <summary>
        /// Reduces a path, a URL-like string or a bare extension to a lowercase extension with its
        /// dot, or to empty when there is none; every Is... check below treats empty as no match.
        /// </summary>
        public static string NormalizeExtension(string pathOrExt)
        {
            if (string.IsNullOrWhiteSpace(pathOrExt))
            {
                return string.Empty;
            }

            var value = pathOrExt.Trim();
            // Cuts at the first ?, or in a URL at the first ? or #, so a query or fragment does not
            // end up in the extension: report.PDF?v=2 becomes report.PDF and then .pdf.
            var queryIndex = value.Contains("://") ? value.IndexOfAny(new[] { '?', '#' }) : value.IndexOf('?');
            if (queryIndex >= 0)
            {
                value = value.Substring(0, queryIndex);
            }

            // A value that starts with a dot and holds no separator is taken as a bare extension
            // and returned whole, so .Jpg gives .jpg, and .tar.gz stays .tar.gz and matches no
            // set.
            if (value.StartsWith('.') && !value.Contains(Path.DirectorySeparatorChar) && !value.Contains('/'))
            {
                return value.ToLowerInvariant();
            }

            try
            {
                // Examples: C:\data.v2\notes yields an empty extension, and a\b.tar.gz yields .gz,
                // so only the last suffix decides the tier.
                var fileName = Path.GetFileName(value);
                return (Path.GetExtension(fileName) ?? string.Empty).Trim().ToLowerInvariant();
            }
            catch
            {
                return string.Empty;
            }
        }

        public static bool IsBlockedExecutableExtension(string pathOrExt)
        {
            var normalized = NormalizeExtension(pathOrExt);
            // Empty input is never reported as blocked here; IsAllowedUploadExtension is what
            // rejects extensionless names.
            return !string.IsNullOrEmpty(normalized) && Tier3BlockedExecutableExtensions.Contains(normalized);
        }

        /// <summary>Desktop upload: not Tier 3 denylist and on Tier 1 or Tier 2 lists.</summary>
        public static bool IsAllowedUploadExtension(string pathOrExt)
        {
            var normalized = NormalizeExtension(pathOrExt);
            // The denylist is tested before the allow set, so an extension placed on both tier 3
            // and an allowed tier would still be refused.
            return !string.IsNullOrEmpty(normalized)
                && !Tier3BlockedExecutableExtensions.Contains(normalized)
                && AllowedUploadExtensions.Contains(normalized);
        }

        /// <summary>Open with default app without confirmation (Tier 1 display + Tier 2 safe set).</summary>
        public static bool IsSafeDirectOpenWithoutPrompt(string pathOrExt)
        {
            var normalized = NormalizeExtension(pathOrExt);
            return !string.IsNullOrEmpty(normalized) && SafeDirectOpenWithoutPromptExtensions.Contains(normalized);
        }

        /// <summary>Tier 2b legacy/markup/BIM — confirm before Windows shell open.</summary>
        public static bool RequiresConfirmBeforeDirectOpen(string pathOrExt)
        {
            // In the lists shown, tier 2b shares no extension with tiers 1 and 2, so at most one
            // of this method and IsSafeDirectOpenWithoutPrompt returns true; both are false for
            // tier 3 and for unknown extensions.
            var normalized = NormalizeExtension(pathOrExt);
            return !string.IsNullOrEmpty(normalized) && Tier2ConfirmBeforeOpenExtensions.Contains(normalized);
        }

        public static string BuildOpenFileDialogFilter()
        {
            // The groups name only part of the allowed extensions, and the final All Files group
            // shows any file, so this filter only narrows the dialog view; the upload decision
            // comes from IsAllowedUploadExtension.
            return
                "All Supported Files|*.pdf;*.xlsx;*.xls;*.xlsm;*.xlsb;*.docx;*.doc;*.pptx;*.ppt;*.csv;*.txt;*.xml;*.json;" +
                "*.mpp;*.mpt;*.xer;*.dwg;*.dxf;*.dwf;*.rvt;*.ifc;*.nwd;*.nwc;*.skp;*.zip;*.rar;*.7z;" +
                "*.jpg;*.jpeg;*.jfif;*.png;*.webp;*.gif;*.bmp;*.heic;*.mp4;*.mov;*.m4v;*.mkv;*.webm;" +
                "*.mp3;*.m4a;*.wav;*.ogg|" +
                "Documents & Spreadsheets|*.pdf;*.xlsx;*.xls;*.xlsm;*.xlsb;*.docx;*.doc;*.pptx;*.ppt;*.csv;*.txt;*.rtf;*.md;*.xml;*.json;*.odt;*.ods;*.odp|" +
                "Schedules, CAD & BIM|*.mpp;*.mpt;*.xer;*.dwg;*.dxf;*.dwf;*.dwfx;*.rvt;*.rfa;*.ifc;*.nwd;*.nwc;*.nwf;*.skp;*.step;*.stp;*.kmz;*.kml|" +
                "Archives|*.zip;*.rar;*.7z;*.tar;*.gz;*.tgz|" +
                "Photos & Videos|*.jpg;*.jpeg;*.jfif;*.png;*.webp;*.gif;*.bmp;*.heic;*.heif;*.tif;*.tiff;*.mp4;*.mov;*.m4v;*.mkv;*.webm|" +
                "All Files|*.*";
        }

        /// <summary>
        /// FindFirstFileW returns INVALID_HANDLE_VALUE, all bits set, when the lookup fails; the
        /// two tags are the Win32 values for a junction (mount point) and a symbolic link.
        /// </summary>
        private static readonly IntPtr InvalidHandleValue = new(-1);
        private const uint IoReparseTagMountPoint = 0xA0000003;
        private const uint IoReparseTagSymlink = 0xA000000C;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr FindFirstFileW(string lpFileName, out WIN32_FIND_DATAW lpFindFileData);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FindClose(IntPtr hFindFile);

        /// <summary>
        /// Field order and sizes must match the native WIN32_FIND_DATAW so that dwReserved0, which
        /// carries the reparse tag for reparse points, is read from the right offset; 260 and 14
        /// are the fixed lengths of the native name buffers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WIN32_FIND_DATAW
        {
            public uint dwFileAttributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
            public uint nFileSizeHigh;
            public uint nFileSizeLow;
            public uint dwReserved0;
            public uint dwReserved1;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string cFileName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
            public string cAlternateFileName;
        }

        /// <summary>True if this path is a single-entry symlink/junction (not any parent).</summary>
        private static bool IsSingleEntrySymlinkOrJunction(string fullPath)
        {
            try
            {
                // A path that does not exist counts as not a link and returns false.
                if (!File.Exists(fullPath) && !Directory.Exists(fullPath))
                {
                    return false;
                }

                // Only entries with the reparse-point attribute go on to the Win32 lookup; any
                // error other than not-found, such as access denied, makes the method answer true,
                // so the path is treated as a link.
                var attrs = File.GetAttributes(fullPath);
                if ((attrs & FileAttributes.ReparsePoint) == 0)
                {
                    return false;
                }
            }
            catch (FileNotFoundException) { return false; }
            catch (DirectoryNotFoundException) { return false; }
            catch { return true; }

            // Trailing separators are trimmed so the lookup describes the entry itself rather than
            // its contents; the result holds the entry's own attributes and reparse tag.
            var handle = FindFirstFileW(fullPath.TrimEnd('\\', '/'), out var data);
            if (handle == InvalidHandleValue)
            {
                try
                {
                    // When the lookup fails, .NET's LinkTarget decides instead: a non-empty target
                    // means a link, and any exception again answers true.
                    FileSystemInfo info = Directory.Exists(fullPath)
                        ? new DirectoryInfo(fullPath)
                        : new FileInfo(fullPath);
                    return !string.IsNullOrEmpty(info.LinkTarget);
                }
                catch
                {
                    return true;
                }
            }

            try
            {
                // 0x400 is FILE_ATTRIBUTE_REPARSE_POINT; a reparse point with any tag other than
                // symlink or mount point returns false.
                if ((data.dwFileAttributes & 0x400u) == 0u)
                {
                    return false;
                }

                var tag = data.dwReserved0;
                return tag == IoReparseTagSymlink || tag == IoReparseTagMountPoint;
            }
            finally
            {
                // Runs on both returns, so the search handle is always released.
                FindClose(handle);
            }
        }

        /// <summary>
        /// Blocks symlink/junction at the path itself OR through any directory component in the path.
        /// </summary>
        public static bool IsBlockedSymlinkOrJunction(string path)
        {
            // Empty input answers false, while every other failure below answers true.
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            try
            {
                // Relative paths are resolved against the current directory first, so the walk
                // below sees every ancestor.
                var fullPath = Path.GetFullPath(path.Trim());
                if (IsSingleEntrySymlinkOrJunction(fullPath))
                {
                    return true;
                }

                // Walks ancestors up to but not including the drive root: for C:\a\b\f.txt it
                // tests f.txt, then C:\a\b, then C:\a, and stops at C:\.
                var parentDir = Path.GetDirectoryName(fullPath);
                while (!string.IsNullOrEmpty(parentDir))
                {
                    var root = Path.GetPathRoot(parentDir);
                    if (string.Equals(parentDir, root, StringComparison.OrdinalIgnoreCase))
                    {
                        break;
                    }

                    if (IsSingleEntrySymlinkOrJunction(parentDir))
                    {
                        return true;
                    }

                    parentDir = Path.GetDirectoryName(parentDir);
                }

                return false;
            }
            catch
            {
                // Any exception, for example from GetFullPath, makes the path count as blocked.
                return true;
            }
        }

        /// <summary>
        /// Returns the number of sheet elements in an .xlsx workbook part, or null when the name
        /// does not end in .xlsx, the package lacks xl/workbook.xml, the workbook lists no sheets,
        /// or anything fails while reading.
        /// </summary>
        public static int? TryReadXlsxSheetCount(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) ||
                !string.Equals(Path.GetExtension(filePath), ".xlsx", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            try
            {
                // Sharing ReadWrite and Delete lets the count be read while another program still
                // has the workbook open.
                using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: false);
                var workbookEntry = archive.GetEntry("xl/workbook.xml");
                if (workbookEntry is null)
                {
                    return null;
                }

                using var entryStream = workbookEntry.Open();
                // With DTDs prohibited and no resolver, a document carrying a DTD throws instead
                // of expanding entities or fetching outside resources, and the catch turns that
                // into null.
                var xmlSettings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null,
                    IgnoreComments = true,
                    IgnoreWhitespace = true
                };

                using var reader = XmlReader.Create(entryStream, xmlSettings);
                var sheetCount = 0;
                while (reader.Read())
                {
                    // Matching on LocalName ignores the namespace prefix, and the enclosing sheets
                    // element does not match, so <sheets><sheet/><sheet/></sheets> counts 2.
                    if (reader.NodeType == XmlNodeType.Element &&
                        string.Equals(reader.LocalName, "sheet", StringComparison.OrdinalIgnoreCase))
                    {
                        sheetCount++;
                    }
                }

                // Zero is mapped to null, so callers see the same value for an empty sheet list as
                // for a failed read.
                return sheetCount > 0 ? sheetCount : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
