namespace EVTAREL.Scheduler.Calculations
{
    /// <summary>Labels SCurveCalculator writes into a result: the weighting basis and period names.</summary>
    internal static class Strings
    {
        public const string ScheduleDurationDays = "Schedule Duration (days)";
        public const string LaborHours = "Labor Hours";
        public const string TotalProjectCost = "Total Project Cost";
        /// <summary>The trade key of the catch-all work package.</summary>
        public const string OtherWork = "OtherWork";
        public const string Start = "Start";
        public const string WeekPrefix = "W";
        public const string MonthPrefix = "M";
    }
}
