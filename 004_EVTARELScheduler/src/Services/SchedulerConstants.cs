/*
 * Named values the Scheduler's services use: AI action names, constraint names, field names of the
 * EVTAREL views, log and user texts, the pinned signing keys, the suite's URLs and pipe names, and
 * the folder and file names of the settings.
 */
using System;
using System.Collections.Generic;

namespace EVTAREL.Scheduler.Services
{
    /// <summary>The action names of the AI copilot's schedule actions (compared lower-case).</summary>
    public static class ScheduleActionNames
    {
        /// <summary>
        /// Every action name is lower-case with underscores between the words, so a new entry
        /// written with capitals would never equal a lower-cased incoming name.
        /// </summary>
        public const string Info = "info";
        public const string GetTask = "get_task";
        public const string QueryTasks = "query_tasks";
        public const string GetProjectInfo = "get_project_info";
        public const string AddTask = "add_task";
        public const string UpdateTask = "update_task";
        public const string DeleteTask = "delete_task";
        public const string IndentTask = "indent_task";
        public const string OutdentTask = "outdent_task";
        public const string AddLink = "add_link";
        public const string RemoveLink = "remove_link";
        public const string BaselineTask = "baseline_task";
        public const string SetStatusDate = "set_status_date";
        public const string ShiftSchedule = "shift_schedule";
        public const string AssignResource = "assign_resource";
        public const string AssignMaterial = "assign_material";
        public const string UpdateResource = "update_resource";
        public const string UpdateBaselineResource = "update_baseline_resource";
        public const string UpdateProjectProperties = "update_project_properties";
    }

    /// <summary>Constraint types as the AI actions name them (compared lower-case).</summary>
    public static class ConstraintTypeNames
    {
        /// <summary>
        /// The eight values are kept as short lower-case abbreviations and are compared as whole
        /// strings, so a caller's extra spaces or punctuation keep a value from matching.
        /// </summary>
        public const string Asap = "asap";
        public const string Alap = "alap";
        public const string Snet = "snet";
        public const string Snlt = "snlt";
        public const string Fnet = "fnet";
        public const string Fnlt = "fnlt";
        public const string Mso = "mso";
        public const string Mfo = "mfo";
    }

    /// <summary>
    /// A single date pattern used where the services turn dates into text or read them back.
    /// </summary>
    public static class AppDateFormats
    {
        /// <summary>
        /// Custom .NET pattern: four-digit year, then month with a leading zero (capital MM, since
        /// lower-case mm means minutes), then day; month three of a year prints as "-03-".
        /// </summary>
        public const string Date = "yyyy-MM-dd";
    }

    /// <summary>The fields of the EVTAREL Progress and Quality tables, and their column titles.</summary>
    public static class AutomationFieldCatalog
    {
        /// <summary>
        /// Each value is the exact field or column title, spaces and symbols included, so it has to
        /// stay character for character as the view shows it.
        /// </summary>
        public const string Wbs = "WBS";
        public const string TaskName = "Name";
        public const string Duration = "Duration";
        public const string Start = "Start";
        public const string Finish = "Finish";
        /// <summary>
        /// The "% " at the start is part of the title, not a format sign.
        /// </summary>
        public const string PercentComplete = "% Complete";
        public const string Status = "Status";
        public const string DurationText = "Duration Text";
        public const string ObservedDuration = "Observed Duration";
        public const string Remaining = "Remaining";
        public const string DaysRemaining = "Days Remaining";
        /// <summary>
        /// From here down most fields come in pairs: the full title, then a "Short" form that
        /// abbreviates words and ends them with a period.
        /// </summary>
        public const string OriginalDurationText = "Original Duration";
        public const string OriginalDurationShort = "Orig. Dur.";
        public const string ExpectedStart = "Expected Start";
        public const string ExpectedStartShort = "Exp. Start";
        public const string ExpectedFinish = "Expected Finish";
        public const string ExpectedFinishShort = "Exp. Finish";
        public const string CausingDuration = "Causing Duration";
        public const string CausingDurationShort = "Causing Dur.";
        public const string VarianceDays = "Variance Days";
        public const string VarianceDaysShort = "Var. Days";
        public const string PercentageDuration = "Percentage Duration";
        /// <summary>
        /// Unlike the pairs above, PercentDuration is not named "Short", though "% Duration" is a
        /// second text for a similar title.
        /// </summary>
        public const string PercentDuration = "% Duration";
        public const string Progress = "Progress";
        public const string ParentActivity = "Parent Activity";
        public const string Activities = "Activities";
        /// <summary>
        /// The working-location fields follow the same long/short pairing, with PCM and QA kept as
        /// they stand.
        /// </summary>
        public const string WorkingLocationPcm = "Working Location PCM";
        public const string WorkingLocationPcmShort = "Loc. PCM";
        public const string WorkingLocationQa = "Working Location QA";
        public const string WorkingLocationQaShort = "Loc. QA";
        public const string Comment = "Comment";
        public const string SyncDateIssue = "Sync Date Issue";
    }

    /// <summary>The built-in Gantt view and table that "reset to standard" brings back.</summary>
    public static class EvtarelMondayExcelContract
    {
        /// <summary>
        /// OrdinalIgnoreCase makes "progresstab" and "ProgressTab" find the same entry.
        /// </summary>
        private static readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "ProgressTab", "Gantt Chart" },
            { "ChartTable", "Entry" }
        };

        /// <summary>
        /// Returns the mapped text or string.Empty, never throws: ReadVal("charttable") gives
        /// "Entry", ReadVal("Other") and ReadVal(null) give an empty string.
        /// </summary>
        public static string ReadVal(string key)
        {
            string value;
            // The null test comes first because Dictionary.TryGetValue throws
            // ArgumentNullException for a null key.
            return key != null && Values.TryGetValue(key, out value) ? value : string.Empty;
        }
    }

    /// <summary>Log and file texts of ProjectDataService.</summary>
    public static class LanguageRegistry
    {
        /// <summary>
        /// Texts ending in "start", "done" or "canceled" mark the stages of one extraction, and the
        /// "...Format" entries are composite formats.
        /// </summary>
        public static class Common
        {
            public const string ExtractProjectDataStart = "ExtractProjectData: start";
            public const string ExtractProjectDataAsyncStart = "ExtractProjectDataAsync: start";
            public const string ExtractProjectDataDone = "ExtractProjectData: done";
            public const string ExtractProjectDataCanceled = "ExtractProjectData: canceled";
            public const string ExtractMetadataDone = "Metadata read";
            public const string ExtractCalendarsDone = "Calendars read";
            public const string ExtractTasksProgress = "Reading tasks";
            public const string ExtractTasksFinalizing = "Finalizing tasks";
            public const string ExtractTasksDone = "Tasks read";
            /// <summary>
            /// Used with string.Format: a count of 3 gives "3 calendars".
            /// </summary>
            public const string CalendarsFormat = "{0} calendars";
            public const string TasksFormat = "{0} tasks";
            public const string NullSnapshot = "no project";
            /// <summary>
            /// The extension keeps its leading dot, matching the form Path.GetExtension returns.
            /// </summary>
            public const string MppFileExtension = ".mpp";
            /// <summary>The text MS Project shows for an empty date field.</summary>
            public const string NoneValue = "NA";
        }

        public static class Tasks
        {
            /// <summary>
            /// The text shown as a task's calendar when it has none of its own.
            /// </summary>
            public const string CalendarDefault = "None";
        }

        public static class Culture
        {
            public const string InvariantName = "";
        }
    }

    /// <summary>Texts and request headers of LicenseApiClient.</summary>
    public static class SchedulerText
    {
        /// <summary>
        /// Texts that end in ": " are prefixes; the caller appends the failure detail after the
        /// colon and space.
        /// </summary>
        public const string SchedulerActivationFailed = "Activation failed: ";
        public const string SchedulerSuiteLoggedOut = "Signed out.";
        public const string SchedulerSuiteLocalRemembered = "Signed out on this computer.";
        public const string SchedulerSuiteLogoutFailed = "Sign-out failed: ";
        public const string SchedulerSuiteResponseEmpty = "The server sent an empty answer.";
        public const string SchedulerLicenseTypePerpetual = "perpetual";
        public const string SchedulerRevokedShort = "Licence revoked.";
        public const string SchedulerLicenseActive = "Licence active.";
        public const string SchedulerSeatReleased = "Desktop seat released.";
        public const string SchedulerSeatReleaseFailed = "Releasing the desktop seat failed: ";
        public const string SchedulerVoucherUnknown = "The voucher could not be redeemed.";
        /// <summary>
        /// Names of the two request headers whose values come from SchedulerMachineId and
        /// SchedulerOsInfo below.
        /// </summary>
        public const string SchedulerHeaderMachineId = "X-Machine-Id";
        public const string SchedulerHeaderOsInfo = "X-OS-Info";
        /// <summary>
        /// Being a const, this concatenation is fixed when the assembly is built, so CurrentVersion
        /// must itself be a compile-time constant.
        /// </summary>
        public const string SchedulerUserAgent = "EVTAREL-Scheduler/" + Models.LicenseConstants.CurrentVersion;

        /// <summary>
        /// Expression-bodied, so every read calls GetMachineId again; nothing is cached here.
        /// </summary>
        public static string SchedulerMachineId => MachineFingerprintService.GetMachineId();

        /// <summary>
        /// Read from the running system on each access.
        /// </summary>
        public static string SchedulerOsInfo => Environment.OSVersion.VersionString;
    }

    /// <summary>The pinned keys that sign licence tokens and update manifests (the vault pins the same).</summary>
    public static class CloudConstants
    {
        /// <summary>
        /// The three keys alias the vault's constants, so both classes always hold the same texts;
        /// being consts, they are copied into any assembly compiled against them.
        /// </summary>
        public const string PublicKeyXml = SuiteSessionVault.ServerPublicKeyXml;
        public const string BackupPublicKeyXml = SuiteSessionVault.PreviousServerPublicKeyXml;
        public const string DevPublicKeyXml = SuiteSessionVault.FallbackServerPublicKeyXml;
    }

    /// <summary>The hosted EVTAREL cloud.</summary>
    public static class EvtarelHostedUrl
    {
        /// <summary>
        /// EvtarelHostedUrl, AppUrlConfig and AigisIntegrationCloudConfiguration all resolve to the
        /// same vault default server URL.
        /// </summary>
        public const string Canonical = SuiteSessionVault.DefaultServerUrl;
    }

    public static class AppUrlConfig
    {
        public const string DefaultRuntimeServerUrl = SuiteSessionVault.DefaultServerUrl;
        /// <summary>
        /// Channel name used when no other update channel is chosen.
        /// </summary>
        public const string DefaultDesktopUpdateChannel = "stable";
        /// <summary>
        /// The installer link is the default server URL followed by a fixed download path, so it
        /// moves with that server URL.
        /// </summary>
        public const string DefaultDesktopInstallerUrl = SuiteSessionVault.DefaultServerUrl + "/downloads/EVTAREL.Scheduler.Setup.exe";
    }

    public static class AigisIntegrationCloudConfiguration
    {
        public const string HostedCloudBaseUrl = SuiteSessionVault.DefaultServerUrl;
    }

    /// <summary>The per-user named pipes of Discuss and of the Scheduler (a user hash is appended).</summary>
    public static class DiscussProcessLauncher
    {
        /// <summary>
        /// Both names end with an underscore so the appended user hash stays separated from the
        /// prefix.
        /// </summary>
        public const string DiscussPipeName = "EVTAREL_Discuss_IPC_";
        public const string SchedulerPipeName = "EVTAREL_Scheduler_IPC_";
    }

    public static class EvtarelScheduler
    {
        public static class ComCompatIdentifiers
        {
            /// <summary>
            /// The settings file name is joined under this folder name to form the settings path.
            /// </summary>
            public const string AppDataFolderName = "EVTAREL.Scheduler";
            public const string SettingsFileName = "settings.xml";
        }
    }

    public static class VersionProvider
    {
        /// <summary>
        /// Prefixes the licence constants' version with a lower-case "v".
        /// </summary>
        public static string GetDisplayVersion() => "v" + Models.LicenseConstants.CurrentVersion;
    }

    /// <summary>Revision types a publish carries.</summary>
    public static class Transmittal
    {
        /// <summary>
        /// The only revision type defined here.
        /// </summary>
        public const string REVTYPE_REV = "REV";
    }
}
