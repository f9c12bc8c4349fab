// Stand-in for the MS Project host (not MS Project): the plain project file that FileOpenEx reads
// and FileSave writes. One XML document (the README describes it):
//   <Project title start statusDate hoursPerDay calendar>
//     <Calendars><Calendar name><WeekDay day shifts="08:00-12:00,13:00-17:00"/><Exception name start finish shifts/></Calendar></Calendars>
//     <CustomFields><Field id="Text5" alias formula summaryCalc/></CustomFields>
//     <Properties><Property name value/></Properties>
//     <Tables><Table name><Column field title width align/></Table></Tables>
//     <Views current table><View name table/></Views>
//     <Tasks><Task uid name level duration percentComplete predecessors baselineStart ... text5 number1 flag1/></Tasks>
//   </Project>
// Start and finish are calculated on open from the project start, links, constraints and actual
// starts; FileSave writes them too, for reading only.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Office.Interop.MSProject
{
    internal static class ProjectFile
    {
        private const string DateOnly = "yyyy-MM-dd";
        private const string DateTimeFormat = "yyyy-MM-ddTHH:mm";

        /// <summary>
        /// Only the XML layout above opens here; MS Project's FileOpenEx also opens its own .mpp
        /// files, which fail in this stub because they are not an XML document with a
        /// &lt;Project&gt; root.
        /// </summary>
        internal static Project Load(ApplicationClass app, string path)
        {
            var root = XDocument.Load(path).Root;
            if (root == null || root.Name.LocalName != "Project")
                throw new InvalidDataException(path + " is not a project file (its root element must be <Project>).");

            var project = new Project(app) { Loading = true, FilePath = path };
            project.Title = Attr(root, "title") ?? Path.GetFileNameWithoutExtension(path);
            project.SummaryTask.name = project.Title;
            project.HoursPerDay = Num(root, "hoursPerDay") ?? 8;
            project.StartDate = Date(root, "start") ?? DateTime.Today;
            project.Status = Date(root, "statusDate");
            if (Date(root, "currentDate") is DateTime current) project.CurrentDate = current;

            foreach (var c in root.Elements("Calendars").Elements("Calendar"))
            {
                string name = Attr(c, "name") ?? "Standard";
                var cal = project.FindCalendar(name);
                if (cal == null)
                {
                    cal = Calendar.CreateStandard(name);
                    project.CalendarList.Add(cal);
                }
                foreach (var wd in c.Elements("WeekDay"))
                {
                    var day = (DayOfWeek)Enum.Parse(typeof(DayOfWeek), Attr(wd, "day"), true);
                    cal.Days[(int)day].SetShifts(Shifts(Attr(wd, "shifts")));
                }
                foreach (var ex in c.Elements("Exception"))
                {
                    var exception = new Exception
                    {
                        Name = Attr(ex, "name") ?? string.Empty,
                        StartDate = Date(ex, "start") ?? throw new InvalidDataException("A calendar exception needs a start."),
                    };
                    exception.FinishDate = Date(ex, "finish") ?? exception.StartDate;
                    exception.SetShifts(Shifts(Attr(ex, "shifts")));
                    cal.ExceptionList.Add(exception);
                }
            }
            project.ProjectCalendarName = Attr(root, "calendar") ?? project.CalendarList[0].Name;

            foreach (var f in root.Elements("CustomFields").Elements("Field"))
            {
                var field = (PjCustomField)Enum.Parse(typeof(PjCustomField), "pjCustomTask" + Attr(f, "id"), true);
                var info = project.CustomFieldInfo(field);
                info.Alias = Attr(f, "alias") ?? string.Empty;
                info.Formula = Attr(f, "formula") ?? string.Empty;
                info.Attribute = string.IsNullOrEmpty(info.Formula) ? PjCustomFieldAttribute.pjFieldAttributeNone : PjCustomFieldAttribute.pjFieldAttributeFormula;
                info.SummaryCalc = (PjSummaryCalc)Enum.Parse(typeof(PjSummaryCalc), "pjCalc" + (Attr(f, "summaryCalc") ?? "None"), true);
            }

            foreach (var p in root.Elements("Properties").Elements("Property"))
            {
                project.Properties.Items.Add(new DocumentProperty(project) { Name = Attr(p, "name"), Value = Attr(p, "value") ?? string.Empty });
            }

            foreach (var t in root.Elements("Tables").Elements("Table"))
            {
                string name = Attr(t, "name");
                project.TableList.RemoveAll(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                var table = new Table(name);
                foreach (var col in t.Elements("Column"))
                {
                    var align = (PjAlignment)Enum.Parse(typeof(PjAlignment), "pj" + (Attr(col, "align") ?? "Left"), true);
                    table.Fields.Add(new TableField(Attr(col, "field"), Attr(col, "title") ?? string.Empty, (int)(Num(col, "width") ?? 10), align));
                }
                project.TableList.Add(table);
            }

            var views = root.Element("Views");
            if (views != null)
            {
                foreach (var v in views.Elements("View"))
                {
                    string name = Attr(v, "name");
                    if (!project.ViewNames.Contains(name, StringComparer.OrdinalIgnoreCase)) project.ViewNames.Add(name);
                    if (Attr(v, "table") is string table) project.ViewTables[name] = table;
                }
                project.CurrentView = Attr(views, "current") ?? project.CurrentView;
                project.CurrentTable = Attr(views, "table") ?? project.CurrentTable;
            }

            var predecessorText = new List<Tuple<Task, string>>();
            foreach (var e in root.Elements("Tasks").Elements("Task"))
            {
                var task = new Task(project);
                task.uniqueId = (int)(Num(e, "uid") ?? project.NextUniqueId);
                project.NextUniqueId = Math.Max(project.NextUniqueId, task.uniqueId + 1);
                task.name = Attr(e, "name") ?? string.Empty;
                task.outlineLevel = (short)(Num(e, "level") ?? 1);
                task.durationMinutes = ProjectValues.ParseMinutes(Attr(e, "duration") ?? "0", project.MinutesPerDay);
                task.wbsCode = Attr(e, "wbs");
                task.notes = Attr(e, "notes") ?? string.Empty;
                task.resourceNames = Attr(e, "resourceNames") ?? string.Empty;
                task.calendarName = Attr(e, "calendar") ?? string.Empty;
                task.hyperlink = Attr(e, "hyperlink") ?? string.Empty;
                task.hyperlinkAddress = Attr(e, "hyperlinkAddress") ?? string.Empty;
                task.milestoneFlag = Attr(e, "milestone") == "true";
                task.active = Attr(e, "active") != "false";
                task.workMinutes = ProjectValues.ParseMinutes(Attr(e, "work") ?? "0", project.MinutesPerDay);
                task.actualWorkMinutes = ProjectValues.ParseMinutes(Attr(e, "actualWork") ?? "0", project.MinutesPerDay);
                task.percentComplete = (int)(Num(e, "percentComplete") ?? 0);
                task.actualStart = Date(e, "actualStart");
                task.baselineStart = Date(e, "baselineStart");
                task.baselineFinish = Date(e, "baselineFinish");
                if (Attr(e, "baselineDuration") is string bd) task.baselineDurationMinutes = ProjectValues.ParseMinutes(bd, project.MinutesPerDay);
                if (Attr(e, "constraintType") is string ct) task.constraintType = (PjConstraint)Enum.Parse(typeof(PjConstraint), "pj" + ct, true);
                task.constraintDate = Date(e, "constraintDate");
                for (int n = 1; n <= 30; n++) task.text[n] = Attr(e, "text" + n);
                for (int n = 1; n <= 20; n++) task.number[n] = Num(e, "number" + n) ?? 0;
                for (int n = 1; n <= 20; n++) task.flag[n] = Attr(e, "flag" + n) == "true";
                project.TaskList.Add(task);
                if (Attr(e, "predecessors") is string preds) predecessorText.Add(Tuple.Create(task, preds));
            }
            foreach (var pair in predecessorText)
            {
                project.SetPredecessorsFromText(pair.Item1, pair.Item2);
            }

            project.Recalculate();
            foreach (var task in project.TaskList.Where(t => !t.IsSummary))
            {
                if (task.percentComplete > 0 && !task.actualStart.HasValue) task.actualStart = task.start;
                if (!task.baselineDurationMinutes.HasValue && task.baselineStart.HasValue && task.baselineFinish.HasValue)
                    task.baselineDurationMinutes = project.CalendarFor(task).WorkingMinutesBetween(task.baselineStart.Value, task.baselineFinish.Value);
                if (task.workMinutes > 0 && task.actualWorkMinutes <= 0) task.actualWorkMinutes = task.workMinutes * task.percentComplete / 100.0;
            }
            project.Recalculate();
            project.Loading = false;
            project.Saved = true;
            return project;
        }

        /// <summary>
        /// FileSave in MS Project writes its own project file format; this stub writes only the XML
        /// layout that Load reads back.
        /// </summary>
        internal static void Save(Project project, string path)
        {
            var root = new XElement("Project",
                new XAttribute("title", string.IsNullOrEmpty(project.SummaryTask.name) ? project.Title : project.SummaryTask.name),
                new XAttribute("start", project.StartDate.ToString(StartFormat(project.StartDate), CultureInfo.InvariantCulture)),
                new XAttribute("hoursPerDay", project.HoursPerDay.ToString(CultureInfo.InvariantCulture)),
                new XAttribute("calendar", project.ProjectCalendarName));
            if (project.Status.HasValue) root.Add(new XAttribute("statusDate", FormatDate(project.Status.Value)));

            root.Add(new XElement("Calendars", project.CalendarList.Select(c => new XElement("Calendar",
                new XAttribute("name", c.Name),
                c.Days.Select(d => new XElement("WeekDay", new XAttribute("day", ((DayOfWeek)(d.Index - 1)).ToString()), new XAttribute("shifts", FormatShifts(d)))),
                c.ExceptionList.Select(x => new XElement("Exception",
                    new XAttribute("name", x.Name ?? string.Empty),
                    new XAttribute("start", FormatDate(x.StartDate)),
                    new XAttribute("finish", FormatDate(x.FinishDate)),
                    new XAttribute("shifts", FormatShifts(x))))))));

            root.Add(new XElement("CustomFields", project.CustomFields
                .Where(p => !string.IsNullOrEmpty(p.Value.Alias) || !string.IsNullOrEmpty(p.Value.Formula) || p.Value.SummaryCalc != PjSummaryCalc.pjCalcNone)
                .Select(p => new XElement("Field",
                    new XAttribute("id", p.Key.ToString().Substring("pjTask".Length)),
                    new XAttribute("alias", p.Value.Alias ?? string.Empty),
                    new XAttribute("formula", p.Value.Formula ?? string.Empty),
                    new XAttribute("summaryCalc", p.Value.SummaryCalc.ToString().Substring("pjCalc".Length))))));

            root.Add(new XElement("Properties", project.Properties.Items.Select(p => new XElement("Property",
                new XAttribute("name", p.Name ?? string.Empty),
                new XAttribute("value", Convert.ToString(p.Value, CultureInfo.InvariantCulture) ?? string.Empty)))));

            root.Add(new XElement("Tables", project.TableList.Select(t => new XElement("Table",
                new XAttribute("name", t.Name),
                t.Fields.Select(f => new XElement("Column",
                    new XAttribute("field", f.FieldName),
                    new XAttribute("title", f.Title ?? string.Empty),
                    new XAttribute("width", f.Width),
                    new XAttribute("align", f.AlignData.ToString().Substring(2))))))));

            root.Add(new XElement("Views",
                new XAttribute("current", project.CurrentView ?? string.Empty),
                new XAttribute("table", project.CurrentTable ?? string.Empty),
                project.ViewNames.Select(v => new XElement("View", new XAttribute("name", v),
                    project.ViewTables.TryGetValue(v, out var table) ? new XAttribute("table", table) : null))));

            double mpd = project.MinutesPerDay;
            root.Add(new XElement("Tasks", project.TaskList.Select(t =>
            {
                var e = new XElement("Task",
                    new XAttribute("uid", t.uniqueId),
                    new XAttribute("name", t.name),
                    new XAttribute("level", t.outlineLevel));
                if (!t.IsSummary) e.Add(new XAttribute("duration", Days(t.durationMinutes, mpd)));
                e.Add(new XAttribute("start", FormatDate(t.start)), new XAttribute("finish", FormatDate(t.finish)));
                if (!t.IsSummary && t.percentComplete > 0)
                {
                    e.Add(new XAttribute("percentComplete", t.percentComplete));
                    if (t.actualStart.HasValue) e.Add(new XAttribute("actualStart", FormatDate(t.actualStart.Value)));
                }
                if (t.predecessorLinks.Count > 0) e.Add(new XAttribute("predecessors", t.Predecessors));
                if (!t.IsSummary && t.baselineStart.HasValue) e.Add(new XAttribute("baselineStart", FormatDate(t.baselineStart.Value)));
                if (!t.IsSummary && t.baselineFinish.HasValue) e.Add(new XAttribute("baselineFinish", FormatDate(t.baselineFinish.Value)));
                if (!t.IsSummary && t.baselineDurationMinutes.HasValue) e.Add(new XAttribute("baselineDuration", Days(t.baselineDurationMinutes.Value, mpd)));
                if (t.constraintType != PjConstraint.pjASAP) e.Add(new XAttribute("constraintType", t.constraintType.ToString().Substring(2)));
                if (t.constraintDate.HasValue) e.Add(new XAttribute("constraintDate", FormatDate(t.constraintDate.Value)));
                if (!string.IsNullOrEmpty(t.wbsCode)) e.Add(new XAttribute("wbs", t.wbsCode));
                if (t.milestoneFlag) e.Add(new XAttribute("milestone", "true"));
                if (!t.active) e.Add(new XAttribute("active", "false"));
                if (!t.IsSummary && t.workMinutes > 0) e.Add(new XAttribute("work", (t.workMinutes / 60).ToString("0.##", CultureInfo.InvariantCulture) + "h"));
                if (!t.IsSummary && t.actualWorkMinutes > 0) e.Add(new XAttribute("actualWork", (t.actualWorkMinutes / 60).ToString("0.##", CultureInfo.InvariantCulture) + "h"));
                AddText(e, "resourceNames", t.resourceNames);
                AddText(e, "calendar", t.calendarName);
                AddText(e, "hyperlink", t.hyperlink);
                AddText(e, "hyperlinkAddress", t.hyperlinkAddress);
                AddText(e, "notes", t.notes);
                for (int n = 1; n <= 30; n++) AddText(e, "text" + n, t.text[n]);
                for (int n = 1; n <= 20; n++) if (Math.Abs(t.number[n]) > 0) e.Add(new XAttribute("number" + n, t.number[n].ToString("R", CultureInfo.InvariantCulture)));
                for (int n = 1; n <= 20; n++) if (t.flag[n]) e.Add(new XAttribute("flag" + n, "true"));
                return e;
            })));

            var temp = path + ".tmp";
            new XDocument(root).Save(temp);
            if (File.Exists(path)) File.Delete(path);
            File.Move(temp, path);
        }

        private static void AddText(XElement e, string name, string value)
        {
            if (!string.IsNullOrEmpty(value)) e.Add(new XAttribute(name, value));
        }

        private static string Days(double minutes, double minutesPerDay)
        {
            return (minutes / minutesPerDay).ToString("0.####", CultureInfo.InvariantCulture) + "d";
        }

        private static string StartFormat(DateTime d) => d.TimeOfDay == TimeSpan.Zero ? DateOnly : DateTimeFormat;

        private static string FormatDate(DateTime d) => d.ToString(StartFormat(d), CultureInfo.InvariantCulture);

        private static string FormatShifts(ShiftHolder holder)
        {
            return string.Join(",", holder.Shifts.Where(s => s.IsSet && s.To > s.From)
                .Select(s => s.From.ToString(@"hh\:mm", CultureInfo.InvariantCulture) + "-" + (s.To >= TimeSpan.FromHours(24) ? "24:00" : s.To.ToString(@"hh\:mm", CultureInfo.InvariantCulture))));
        }

        /// <summary>"08:00-12:00,13:00-17:00" to a list of times; empty text is a non-working day.</summary>
        private static List<TimeSpan> Shifts(string text)
        {
            var times = new List<TimeSpan>();
            foreach (var part in (text ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var ends = part.Split('-');
                if (ends.Length != 2) throw new InvalidDataException("A shift reads like 08:00-12:00, not " + part + ".");
                times.Add(Time(ends[0]));
                times.Add(Time(ends[1]));
            }
            return times;
        }

        private static TimeSpan Time(string text)
        {
            text = text.Trim();
            return text == "24:00" ? TimeSpan.FromHours(24) : TimeSpan.ParseExact(text, @"hh\:mm", CultureInfo.InvariantCulture);
        }

        private static string Attr(XElement e, string name) => e.Attribute(name)?.Value;

        private static double? Num(XElement e, string name)
        {
            var v = Attr(e, name);
            return v == null ? (double?)null : double.Parse(v, CultureInfo.InvariantCulture);
        }

        private static DateTime? Date(XElement e, string name)
        {
            var v = Attr(e, name);
            return v == null ? (DateTime?)null : DateTime.Parse(v, CultureInfo.InvariantCulture, DateTimeStyles.None);
        }
    }
}
