/*
 * Builds test projects by writing an XML project file into a new temp folder and opening it with
 * ApplicationClass.FileOpenEx, then returning the active project. Callers pass only Task lines;
 * Write wraps them with the project header, the standard calendar and any extra XML placed before
 * the tasks. Every call uses its own GUID-named folder, so tests never share a file.
 */
using System;
using System.IO;
using Microsoft.Office.Interop.MSProject;

namespace EVTAREL.Scheduler.Tests.Scheduler
{
    /// <summary>Opens small projects in the MS Project stand-in from its XML project format.</summary>
    internal static class TestProjects
    {
        /// <summary>
        /// Weekdays have two four-hour shifts, 8 hours or 480 minutes a day, and weekends have no
        /// shifts. The one-day exception has no shifts, so it is read as a non-working holiday,
        /// which shifts work scheduled across it by a day.
        /// </summary>
        public const string StandardCalendar = @"
    <Calendar name=""Standard"">
      <WeekDay day=""Sunday"" shifts=""""/>
      <WeekDay day=""Saturday"" shifts=""""/>
      <WeekDay day=""Monday"" shifts=""08:00-12:00,13:00-17:00""/>
      <WeekDay day=""Tuesday"" shifts=""08:00-12:00,13:00-17:00""/>
      <WeekDay day=""Wednesday"" shifts=""08:00-12:00,13:00-17:00""/>
      <WeekDay day=""Thursday"" shifts=""08:00-12:00,13:00-17:00""/>
      <WeekDay day=""Friday"" shifts=""08:00-12:00,13:00-17:00""/>
      <Exception name=""Holiday"" start=""2025-01-15"" finish=""2025-01-15""/>
    </Calendar>";

        /// <summary>Writes the project (tasks given as &lt;Task .../&gt; lines) to a temp file and opens it.</summary>
        public static Project Open(string tasksXml, string statusDate = "2025-01-23", string start = "2025-01-06", string extra = "")
        {
            // A new application per call means the file just opened is the one ActiveProject
            // returns.
            var app = new ApplicationClass();
            app.FileOpenEx(Write(tasksXml, statusDate, start, extra));
            return app.ActiveProject;
        }

        /// <summary>Writes the project to a new temp folder and gives its path.</summary>
        public static string Write(string tasksXml, string statusDate = "2025-01-23", string start = "2025-01-06", string extra = "", string fileName = "plan.xml")
        {
            // Values are concatenated without escaping, so arguments must not contain quotes or
            // angle brackets. The extra XML lands between the calendars and the tasks.
            string xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n"
                + "<Project title=\"Test Plan\" start=\"" + start + "\" statusDate=\"" + statusDate + "\" hoursPerDay=\"8\" calendar=\"Standard\">\n"
                + "  <Calendars>" + StandardCalendar + "\n  </Calendars>\n" + extra
                + "  <Tasks>\n" + tasksXml + "\n  </Tasks>\n</Project>\n";
            // The "N" format gives 32 hex digits without dashes, so each call gets a unique folder
            // name.
            string folder = Path.Combine(Path.GetTempPath(), "evtarel-sched-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, fileName);
            File.WriteAllText(path, xml);
            return path;
        }

        /// <summary>Two packages of two tasks each, chained, with baselines; task 3 is done and task 4 half done.</summary>
        public static Project TwoPackages() => Open(TwoPackagesTasks);

        /// <summary>
        /// Plan is the level-1 summary, and Civil and Services are level-2 summaries. The level-3
        /// work is chained 3 → 4 → 6 → 7 and ends in a zero-duration milestone. Excavate is
        /// complete, Pour footing is half done, and three tasks carry baseline dates and a text4
        /// label.
        /// </summary>
        public const string TwoPackagesTasks = @"
    <Task uid=""1"" name=""Plan"" level=""1""/>
    <Task uid=""2"" name=""Civil"" level=""2""/>
    <Task uid=""3"" name=""Excavate"" level=""3"" duration=""5d"" percentComplete=""100"" baselineStart=""2025-01-06T08:00"" baselineFinish=""2025-01-10T17:00"" text4=""Earthworks""/>
    <Task uid=""4"" name=""Pour footing"" level=""3"" duration=""5d"" predecessors=""3"" percentComplete=""50"" baselineStart=""2025-01-13T08:00"" baselineFinish=""2025-01-17T17:00"" text4=""Concrete""/>
    <Task uid=""5"" name=""Services"" level=""2""/>
    <Task uid=""6"" name=""Lay pipes"" level=""3"" duration=""10d"" predecessors=""4"" baselineStart=""2025-01-20T08:00"" baselineFinish=""2025-01-31T17:00"" text4=""Water Works""/>
    <Task uid=""7"" name=""Handover"" level=""3"" duration=""0d"" milestone=""true"" predecessors=""6""/>";

        /// <summary>
        /// Returns a path for an output file in a new folder without creating the file. The
        /// extension is appended to "out" as given, so it should include its dot.
        /// </summary>
        public static string TempFile(string extension)
        {
            string folder = Path.Combine(Path.GetTempPath(), "evtarel-sched-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "out" + extension);
        }
    }
}
