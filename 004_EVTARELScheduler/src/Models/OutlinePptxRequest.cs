/*
 * What SCurveForm posts to the backend for an outline PowerPoint deck: the saved file's hash, the
 * outline level, the on-screen (overall) curve and one curve per selected work package keyed by its
 * summary task's Unique ID.
 */
using System.Collections.Generic;

namespace EVTAREL.Scheduler.Models
{
    public class OutlinePptxRequest
    {
        public string FileHash { get; set; } = string.Empty;
        public int Level { get; set; }
        public bool AllLevelScopes { get; set; }
        public SCurveResult Overall { get; set; }
        public List<KeyValuePair<int, SCurveResult>> Curves { get; set; } = new List<KeyValuePair<int, SCurveResult>>();
    }
}
