namespace EVTAREL.Scheduler.Models
{
    /// <summary>How the work package grid is organized.</summary>
    public enum WorkPackageViewMode
    {
        /// <summary>Rows grouped by trade (classic).</summary>
        Trades = 0,
        /// <summary>WBS outline: expandable package scope / assemblies.</summary>
        Outline = 1
    }
}
