/*
 * Result of an AI drawing scan: Success and Error report the call, the sheet fields hold what was
 * read, and Saved shows whether it was stored.
 */
namespace EVTAREL.Scheduler.Models
{
    /// <summary>POST /api/drawings/ai-scan/{attachmentId}</summary>
    public class DrawingAiScanResultDto
    {
        public bool Success { get; set; }

        public string SheetCode { get; set; }

        public string SheetTitle { get; set; }

        public string Revision { get; set; }

        public string Discipline { get; set; }

        public string Notes { get; set; }

        public bool Saved { get; set; }

        public string Error { get; set; }
    }
}
