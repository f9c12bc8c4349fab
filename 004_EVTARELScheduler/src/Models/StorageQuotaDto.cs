/*
 * Carries a project's drawing storage quota: raw byte counts and a percent for calculation, a
 * status level, and server-formatted strings ready to show without client formatting.
 */
namespace EVTAREL.Scheduler.Models
{
    /// <summary>
    /// Mirrors the JSON returned by GET /api/drawings/quota/{projectId}.
    /// </summary>
    public class StorageQuotaDto
    {
        public int ProjectId { get; set; }

        public long QuotaBytes { get; set; }

        public long UsedBytes { get; set; }

        public double PercentUsed { get; set; }

        /// <summary>"ok" | "warning" | "critical" | "exceeded"</summary>
        public string Status { get; set; }

        /// <summary>
        /// Server-side formatted strings ("1.2 GB" / "2.0 GB").
        /// </summary>
        public string UsedFormatted { get; set; }

        public string QuotaFormatted { get; set; }

        public string RemainingFormatted { get; set; }
    }
}
