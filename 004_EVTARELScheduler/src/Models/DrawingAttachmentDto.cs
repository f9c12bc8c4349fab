/*
 * Describes one drawing attachment and its optional task link, with read-only properties that turn
 * raw fields into list-ready text: a title, a size string, type flags and an icon tag.
 */
using System;

namespace EVTAREL.Scheduler.Models
{
    /// <summary>
    /// EVTAREL 图纸附件。
    /// </summary>
    public class DrawingAttachmentDto
    {
        public int Id { get; set; }

        public string Filename { get; set; }

        public string FileType { get; set; }

        public string FileUrl { get; set; }

        public string DrawingCode { get; set; }

        public string DrawingTitle { get; set; }

        public string Revision { get; set; }

        /// <summary>
        /// Size in bytes; zero or a negative value shows as a dash in DisplaySize.
        /// </summary>
        public long FileSize { get; set; }

        public string Uploader { get; set; }

        public string CreatedAt { get; set; }

        public int PageNumber { get; set; }

        public string Notes { get; set; }

        public string TaskWbs { get; set; }

        public string TaskName { get; set; }

        /// <summary>
        /// Nullable, unlike Id, so a missing task id stays distinct from 0.
        /// </summary>
        public int? TaskUid { get; set; }

        /// <summary>专业：电气 / 给排水 / 暖通 / 消防 / 总图。</summary>
        public string Discipline { get; set; }

        // --- 用于 UI 绑定 ---

        /// <summary>显示标题：优先使用 DrawingTitle，否则回退到 Filename。</summary>
        public string DisplayTitle =>
            string.IsNullOrWhiteSpace(DrawingTitle) ? Filename : DrawingTitle;

        /// <summary>人类可读的文件大小（例如 "2.4 MB"）。</summary>
        public string DisplaySize
        {
            get
            {
                if (FileSize <= 0) return "—";
                if (FileSize < 1024) return $"{FileSize} B";
                // Steps are powers of 1024, and F1 uses the current culture: 1536 bytes gives 1.5
                // KB, and 2516582 / 1048576 gives 2.4 MB.
                if (FileSize < 1024 * 1024) return $"{FileSize / 1024.0:F1} KB";
                return $"{FileSize / (1024.0 * 1024.0):F1} MB";
            }
        }

        /// <summary>文档是否为 PDF？（通过 MIME 判断）</summary>
        public bool IsPdf =>
            FileType != null && FileType.Contains("pdf");

        /// <summary>文档是否为图像（JPEG / PNG / GIF 等）？（通过 MIME）</summary>
        public bool IsImage =>
            FileType != null && FileType.StartsWith("image/");

        /// <summary>文档是否为 AutoCAD DWG？（通过扩展名判断）</summary>
        public bool IsDwg =>
            Filename != null && Filename.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase);

        /// <summary>根据类型返回用于列表展示的文件图标标识。</summary>
        public string FileIcon
        {
            get
            {
                // Order settles overlaps: a PDF type wins over an image type or a .dwg name, and
                // anything unmatched gets FILE.
                if (IsPdf) return "PDF";
                if (IsImage) return "IMG";
                if (IsDwg) return "DWG";
                return "FILE";
            }
        }
    }
}
