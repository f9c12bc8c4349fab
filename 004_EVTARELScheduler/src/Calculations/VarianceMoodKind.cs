namespace EVTAREL.Scheduler.Calculations
{
    /// <summary>The colour class VarianceMoodBatchPlanner gives a row from its variance or days text.</summary>
    public enum VarianceMoodKind
    {
        None,
        OnTrack,
        Ahead,
        Delay
    }
}
