/*
 * Wraps one nullable project id, so a missing id stays distinct from 0.
 */
namespace EVTAREL.Scheduler.Models
{
    /// <summary>
    /// <c>GET /api/drawings/resolve-project</c> 的响应体。
    /// </summary>
    public class ProjectIdResolverDto
    {
        public int? ProjectId { get; set; }
    }
}
