/*
 * User preferences that SettingsService keeps as XML in the roaming application-data folder. Each
 * section is its own class so XmlSerializer writes it as one element; Clone copies through the
 * same serializer.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace EVTAREL.Scheduler.Models
{
    /// <summary>
    /// Whether Excel opens the workbook after an export: ask, always or never.
    /// </summary>
    public enum AutoOpenPreference
    {
        AskEachTime,
        AlwaysOpen,
        NeverOpen
    }

    /// <summary>
    /// The default weighting basis, held in SCurveSettings.DefaultWeightingMode.
    /// </summary>
    public enum WeightingModePreference
    {
        Duration,
        Work,
        Cost
    }

    /// <summary>How periods are numbered from the first boundary: W0 (0, 1, 2…) or W1 (1, 2, 3…).</summary>
    public enum StartWeekOption
    {
        /// <summary>
        /// W0 numbers the first period 0, and W1 numbers it 1.
        /// </summary>
        W0,
        W1,
        /// <summary>Weeks begin on the Monday anchor and are numbered from 1, as W1.</summary>
        Monday = W1
    }

    /// <summary>
    /// Only one month start exists, First.
    /// </summary>
    public enum StartMonthOption
    {
        First
    }

    /// <summary>
    /// With CustomFolder, exports go to ExcelExportSettings.CustomExportDirectory.
    /// </summary>
    public enum ExportFolderMode
    {
        ProjectFolder,
        CustomFolder
    }

    public class AppSettings
    {
        /// <summary>The backend used when no signed-in session names one.</summary>
        public const string DefaultServerUrl = "https://app.suite.example";

        /// <summary>
        /// Each section starts as a new instance, so a fresh AppSettings has its defaults, and
        /// XmlSerializer keeps those defaults for any section missing from the XML.
        /// </summary>
        public GeneralSettings General { get; set; } = new GeneralSettings();
        public AutomationSettings Automation { get; set; } = new AutomationSettings();
        public CustomFieldSettings CustomFields { get; set; } = new CustomFieldSettings();
        public ExcelExportSettings ExcelExport { get; set; } = new ExcelExportSettings();
        public HealthAuditSettings HealthAudit { get; set; } = new HealthAuditSettings();
        public SCurveSettings SCurve { get; set; } = new SCurveSettings();

        /// <summary>
        /// Makes a deep copy by an XML round trip, so only what XmlSerializer writes (public
        /// read/write properties) reaches the copy. Each call creates a new serializer.
        /// </summary>
        public AppSettings Clone()
        {
            var serializer = new XmlSerializer(typeof(AppSettings));
            using (var stream = new MemoryStream())
            {
                serializer.Serialize(stream, this);
                // The stream is rewound before reading, or Deserialize would begin at the end of
                // the data just written.
                stream.Position = 0;
                return (AppSettings)serializer.Deserialize(stream);
            }
        }
    }

    public class GeneralSettings
    {
        /// <summary>
        /// These defaults, a Thursday anchor with W1 numbering, match the defaults in
        /// ExportOptions.
        /// </summary>
        public DayOfWeek DefaultWeekAnchor { get; set; } = DayOfWeek.Thursday;
        public StartWeekOption DefaultStartWeek { get; set; } = StartWeekOption.W1;
        public StartMonthOption DefaultStartMonth { get; set; } = StartMonthOption.First;
        /// <summary>
        /// A .NET custom date format: a two-digit day, the abbreviated month name and a four-digit
        /// year.
        /// </summary>
        public string DateFormat { get; set; } = "dd-MMM-yyyy";
        public bool WarnMissingStatusDate { get; set; } = true;
        public bool EnableSubtleSoundscape { get; set; } = true;
    }

    public class AutomationSettings
    {
        /// <summary>
        /// The master switch for the save-time checks; the three Check…OnSave flags choose which
        /// checks run.
        /// </summary>
        public bool EnableBeforeSaveCheck { get; set; } = true;
        public bool CheckMissingStatusDateOnSave { get; set; } = true;
        public bool CheckFormulasOnSave { get; set; } = true;
        public bool CheckCriticalHealthOnSave { get; set; } = true;
        public bool AutoRefreshTaskPaneOnCalculate { get; set; } = true;
        public bool AutoShowTaskPaneOnStartup { get; set; } = true;
    }

    public class CustomFieldSettings
    {
        public bool AutoCheckOnOpen { get; set; } = true;
    }

    public class ExcelExportSettings
    {
        /// <summary>
        /// Text settings default to empty strings rather than null.
        /// </summary>
        public string CompanyHeader { get; set; } = string.Empty;
        public string ReportSubtitle { get; set; } = string.Empty;
        public ExportFolderMode DefaultExportFolderMode { get; set; } = ExportFolderMode.ProjectFolder;
        public string CustomExportDirectory { get; set; } = string.Empty;
        public AutoOpenPreference AutoOpenExcel { get; set; } = AutoOpenPreference.AskEachTime;
        public bool IncludeIncrementSheet { get; set; } = true;
        public bool IncludeOverdueSheet { get; set; } = true;
        public bool IncludeNextMonthlySheet { get; set; } = true;
        /// <summary>
        /// This is the only export flag that defaults to false.
        /// </summary>
        public bool AutoHideSCurveSheet { get; set; }
    }

    public class HealthAuditSettings
    {
        public bool EnableHighDurationCheck { get; set; } = true;
        /// <summary>
        /// Thresholds in days: durations and float of 44, and lag of 10.
        /// </summary>
        public int HighDurationDays { get; set; } = 44;
        public bool EnableHighFloatCheck { get; set; } = true;
        public int HighFloatDays { get; set; } = 44;
        public bool EnableMaxLagCheck { get; set; } = true;
        public int MaxLagDays { get; set; } = 10;
        public bool IgnoreSummaryForLogic { get; set; } = true;
        public bool IgnoreMilestonesForPredecessors { get; set; } = true;
    }

    public class SCurveSettings
    {
        public WeightingModePreference DefaultWeightingMode { get; set; } = WeightingModePreference.Duration;
        public WorkPackageViewMode DefaultWorkPackageViewMode { get; set; } = WorkPackageViewMode.Trades;
        /// <summary>
        /// The outline level defaults to 2, the same as ExportOptions.OutlineExportLevel.
        /// </summary>
        public int DefaultOutlineLevel { get; set; } = 2;
        public bool ShowDataLabelsByDefault { get; set; } = true;
        public bool ShowTargetLine { get; set; } = true;
    }
}
