// Stand-in for the MS Project host (not MS Project): one open project held in memory, with its
// tasks, calendars, task tables and views, and the plain scheduling the host does on calculate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Microsoft.Office.Interop.MSProject
{
    public class Project
    {
        internal readonly List<Task> TaskList = new List<Task>();
        internal readonly List<Calendar> CalendarList = new List<Calendar>();
        internal readonly List<Table> TableList = new List<Table>();
        internal readonly List<string> ViewNames = new List<string> { "Gantt Chart", "Tracking Gantt", "Task Usage" };
        internal readonly Dictionary<string, string> ViewTables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        internal readonly DocumentProperties Properties;
        internal readonly Dictionary<PjField, CustomField> CustomFields = new Dictionary<PjField, CustomField>();
        internal readonly Dictionary<Tuple<int, string>, CellFormat> CellFormats = new Dictionary<Tuple<int, string>, CellFormat>();
        internal readonly Task SummaryTask;
        internal ApplicationClass App;
        internal bool Loading;
        internal int NextUniqueId = 1;
        internal DateTime StartDate = DateTime.Today;
        internal DateTime? Status;
        internal string ProjectCalendarName = "Standard";
        internal string FilePath = string.Empty;
        internal string Title = "Project1";

        internal Project(ApplicationClass app)
        {
            App = app;
            Properties = new DocumentProperties(this);
            SummaryTask = new Task(this) { uniqueId = 0, outlineLevel = 0 };
            CalendarList.Add(Calendar.CreateStandard("Standard"));
            TableList.Add(new Table("Entry", new[] { "ID", "Name", "Duration", "Start", "Finish", "Predecessors", "Resource Names" }));
            TableList.Add(new Table("Tracking", new[] { "ID", "Name", "Actual Start", "Actual Finish", "% Complete", "Actual Duration", "Remaining Duration" }));
            ViewTables["Gantt Chart"] = "Entry";
            ViewTables["Tracking Gantt"] = "Entry";
            ViewTables["Task Usage"] = "Entry";
            CurrentView = "Gantt Chart";
            CurrentTable = "Entry";
        }

        public Application Application => App;

        /// <summary>The file name (with extension) once the project has a file, else its title.</summary>
        public string Name => string.IsNullOrEmpty(FilePath) ? Title : System.IO.Path.GetFileName(FilePath);

        public string FullName => string.IsNullOrEmpty(FilePath) ? Title : FilePath;

        public bool Saved { get; set; } = true;

        public bool ReadOnly { get; internal set; }

        public double HoursPerDay { get; set; } = 8;

        internal double MinutesPerDay => HoursPerDay > 0 ? HoursPerDay * 60 : 480;

        public dynamic ProjectStart
        {
            get => SummaryTask.start;
            set
            {
                StartDate = ProjectValues.ToDate((object)value) ?? StartDate;
                Saved = false;
                AfterChange();
            }
        }

        public dynamic ProjectFinish => SummaryTask.finish;

        /// <summary>The status date, or "NA" when none is set.</summary>
        public dynamic StatusDate
        {
            get => Status.HasValue ? (object)Status.Value : Task.NotAvailable;
            set
            {
                Status = ProjectValues.ToDate((object)value);
                Saved = false;
            }
        }

        public dynamic CurrentDate { get; set; } = DateTime.Today;

        public string CurrentView { get; internal set; }

        public string CurrentTable { get; internal set; }

        public Tasks Tasks => new Tasks(this);

        public Task ProjectSummaryTask => SummaryTask;

        public Calendar Calendar => FindCalendar(ProjectCalendarName) ?? CalendarList[0];

        public Calendars BaseCalendars => new Calendars(CalendarList);

        public Tables TaskTables => new Tables(TableList);

        /// <summary>The file's custom properties (late-bound in the add-in: items with Name and Value, and Add).</summary>
        public dynamic CustomDocumentProperties => Properties;

        public void Activate()
        {
            if (App != null) App.ActiveProjectIndex = App.ProjectList.IndexOf(this);
        }

        internal Calendar FindCalendar(string name)
        {
            return string.IsNullOrEmpty(name) ? null : CalendarList.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        internal Calendar CalendarFor(Task task)
        {
            return FindCalendar(task.calendarName) ?? Calendar;
        }

        internal Task AddTask(string name, int before)
        {
            var task = new Task(this) { name = name ?? string.Empty, uniqueId = NextUniqueId++, durationMinutes = MinutesPerDay };
            int index = before >= 1 && before <= TaskList.Count ? before - 1 : TaskList.Count;
            if (index > 0) task.outlineLevel = TaskList[index - 1].IsSummary && index < TaskList.Count && TaskList[index].outlineLevel > TaskList[index - 1].outlineLevel
                ? TaskList[index].outlineLevel : TaskList[index - 1].outlineLevel;
            task.start = StartDate;
            TaskList.Insert(index, task);
            Saved = false;
            AfterChange();
            return task;
        }

        internal void RemoveTask(Task task)
        {
            if (ReferenceEquals(task, SummaryTask)) throw new InvalidOperationException("The project summary task cannot be deleted.");
            var doomed = new List<Task> { task };
            doomed.AddRange(Descendants(task));
            foreach (var t in doomed)
            {
                TaskList.Remove(t);
            }
            foreach (var t in TaskList)
            {
                t.predecessorLinks.RemoveAll(d => doomed.Contains(d.From));
            }
            Saved = false;
            AfterChange();
        }

        internal Task PreviousOf(Task task)
        {
            int i = TaskList.IndexOf(task);
            return i > 0 ? TaskList[i - 1] : null;
        }

        internal List<Task> ChildrenOf(Task task)
        {
            var children = new List<Task>();
            int i = TaskList.IndexOf(task);
            short level = ReferenceEquals(task, SummaryTask) ? (short)0 : task.outlineLevel;
            int childLevel = int.MaxValue;
            for (int j = i + 1; j < TaskList.Count && TaskList[j].outlineLevel > level; j++)
            {
                // A row is a direct child when no shallower row below the parent stands above it.
                if (TaskList[j].outlineLevel <= childLevel)
                {
                    children.Add(TaskList[j]);
                    childLevel = TaskList[j].outlineLevel;
                }
            }
            return children;
        }

        /// <summary>A row is a summary when the row below it is indented deeper.</summary>
        internal bool HasChildren(Task task)
        {
            if (ReferenceEquals(task, SummaryTask)) return TaskList.Count > 0;
            int i = TaskList.IndexOf(task);
            return i >= 0 && i + 1 < TaskList.Count && TaskList[i + 1].outlineLevel > task.outlineLevel;
        }

        internal CustomField CustomFieldInfo(PjCustomField field)
        {
            if (!CustomFields.TryGetValue((PjField)(int)field, out var info))
            {
                info = new CustomField();
                CustomFields[(PjField)(int)field] = info;
            }
            return info;
        }

        internal Dictionary<PjField, string> AliasMap()
        {
            return CustomFields.Where(p => !string.IsNullOrEmpty(p.Value.Alias)).ToDictionary(p => p.Key, p => p.Value.Alias);
        }

        internal Table FindTable(string name)
        {
            return TableList.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("The table \"" + name + "\" does not exist.");
        }

        internal List<string> TableFieldNames()
        {
            var table = TableList.FirstOrDefault(t => string.Equals(t.Name, CurrentTable, StringComparison.OrdinalIgnoreCase));
            return table == null ? new List<string> { "Name" } : table.Fields.Select(f => f.FieldName).ToList();
        }

        internal CellFormat CellFormatOf(Task task, string field)
        {
            var key = Tuple.Create(task.uniqueId, field.ToLowerInvariant());
            if (!CellFormats.TryGetValue(key, out var format))
            {
                format = new CellFormat();
                CellFormats[key] = format;
            }
            return format;
        }

        internal List<Task> Descendants(Task task)
        {
            var list = new List<Task>();
            int i = TaskList.IndexOf(task);
            for (int j = i + 1; j < TaskList.Count && TaskList[j].outlineLevel > task.outlineLevel; j++)
            {
                list.Add(TaskList[j]);
            }
            return list;
        }

        internal string OutlineNumberOf(Task task)
        {
            if (ReferenceEquals(task, SummaryTask)) return "0";
            var parts = new List<int>();
            var counters = new List<int>();
            string result = string.Empty;
            foreach (var t in TaskList)
            {
                int depth = t.outlineLevel;
                while (counters.Count < depth) counters.Add(0);
                while (counters.Count > depth) counters.RemoveAt(counters.Count - 1);
                counters[depth - 1]++;
                if (ReferenceEquals(t, task))
                {
                    result = string.Join(".", counters.Select(c => c.ToString(CultureInfo.InvariantCulture)));
                    break;
                }
            }
            return result;
        }

        /// <summary>True when <paramref name="later"/> already leads, through links, to <paramref name="earlier"/>.</summary>
        internal bool DependsOn(Task later, Task earlier)
        {
            var seen = new HashSet<Task>();
            var stack = new Stack<Task>();
            stack.Push(later);
            while (stack.Count > 0)
            {
                var t = stack.Pop();
                if (!seen.Add(t)) continue;
                foreach (var d in t.predecessorLinks)
                {
                    if (ReferenceEquals(d.From, earlier)) return true;
                    stack.Push(d.From);
                }
            }
            return false;
        }

        /// <summary>Reads predecessor text such as "3,5SS+2d,7FF" (IDs of this project).</summary>
        internal void SetPredecessorsFromText(Task task, string text)
        {
            var links = new List<TaskDependency>();
            foreach (var raw in (text ?? string.Empty).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var part = raw.Trim();
                int k = 0;
                while (k < part.Length && char.IsDigit(part[k])) k++;
                if (k == 0) throw new FormatException("Predecessor '" + part + "' does not start with a task ID.");
                int id = int.Parse(part.Substring(0, k), CultureInfo.InvariantCulture);
                if (id < 1 || id > TaskList.Count) throw new ArgumentException("No task with ID " + id + ".");
                string rest = part.Substring(k).Trim().ToUpperInvariant();
                var type = PjTaskLinkType.pjFinishToStart;
                if (rest.StartsWith("SS")) type = PjTaskLinkType.pjStartToStart;
                else if (rest.StartsWith("FF")) type = PjTaskLinkType.pjFinishToFinish;
                else if (rest.StartsWith("SF")) type = PjTaskLinkType.pjStartToFinish;
                if (rest.Length >= 2 && char.IsLetter(rest[0])) rest = rest.Substring(2);
                double lag = rest.Length > 0 ? ProjectValues.ParseMinutes(rest.TrimStart('+'), MinutesPerDay) : 0;
                var from = TaskList[id - 1];
                if (ReferenceEquals(from, task)) throw new InvalidOperationException("A task cannot precede itself.");
                links.Add(new TaskDependency(from, task, type, lag));
            }
            task.predecessorLinks.Clear();
            task.predecessorLinks.AddRange(links);
        }

        /// <summary>After a write: recalculates when the host is in automatic mode.</summary>
        internal void AfterChange()
        {
            if (Loading) return;
            if (App == null || App.Calculation == PjCalculation.pjAutomatic)
            {
                Recalculate();
                App?.RaiseCalculate(this);
            }
        }

        /// <summary>
        /// The host's plain scheduling: a forward pass over the links (all four types, lag in working
        /// minutes) and constraints gives each leaf task its start and finish on its calendar; started
        /// tasks keep their actual start. Summary rows roll up dates, duration, work and a
        /// duration-weighted % complete. A backward pass from the project finish gives total slack.
        /// </summary>
        internal void Recalculate()
        {
            // Only links, constraints, actual starts and task or project calendars set the dates
            // here; resource names are plain text, unlike MS Project, where the calendars of
            // assigned resources also shape a task's dates.
            var leaves = TaskList.Where(t => !t.IsSummary).ToList();
            var order = TopologicalOrder(leaves);
            foreach (var t in order)
            {
                var cal = CalendarFor(t);
                DateTime earliest = cal.NextWorkingMoment(StartDate);
                bool finishDriven = false;
                DateTime finishFloor = DateTime.MinValue;
                foreach (var d in t.predecessorLinks)
                {
                    var p = d.From;
                    if (p.IsSummary) { p = LastLeafOf(p) ?? p; }
                    switch (d.Type)
                    {
                        case PjTaskLinkType.pjFinishToStart: earliest = Max(earliest, cal.AddWorkingMinutes(p.finish, d.Lag)); break;
                        case PjTaskLinkType.pjStartToStart: earliest = Max(earliest, cal.AddWorkingMinutes(p.start, d.Lag)); break;
                        case PjTaskLinkType.pjFinishToFinish: finishDriven = true; finishFloor = Max(finishFloor, cal.AddWorkingMinutes(p.finish, d.Lag)); break;
                        case PjTaskLinkType.pjStartToFinish: finishDriven = true; finishFloor = Max(finishFloor, cal.AddWorkingMinutes(p.start, d.Lag)); break;
                    }
                }
                if (finishDriven)
                {
                    earliest = Max(earliest, cal.AddWorkingMinutes(finishFloor, -t.durationMinutes));
                }
                // Only Must Start On, Start No Earlier Than, Must Finish On and Finish No Earlier
                // Than move the start in this stub; As Late As Possible, Start No Later Than and
                // Finish No Later Than are ignored, whereas MS Project schedules by those too.
                if (t.constraintDate.HasValue)
                {
                    switch (t.constraintType)
                    {
                        case PjConstraint.pjMSO: earliest = t.constraintDate.Value; break;
                        case PjConstraint.pjSNET: earliest = Max(earliest, t.constraintDate.Value); break;
                        case PjConstraint.pjMFO: earliest = cal.AddWorkingMinutes(t.constraintDate.Value, -t.durationMinutes); break;
                        case PjConstraint.pjFNET: earliest = Max(earliest, cal.AddWorkingMinutes(t.constraintDate.Value, -t.durationMinutes)); break;
                    }
                }
                if (t.actualStart.HasValue) earliest = t.actualStart.Value;
                t.start = t.durationMinutes > 0 ? cal.NextWorkingMoment(earliest) : earliest;
                t.finish = t.durationMinutes > 0 ? cal.AddWorkingMinutes(t.start, t.durationMinutes) : t.start;
                if (t.percentComplete >= 100) t.actualFinish = t.finish;
            }

            // Roll up from the deepest summary rows to the project summary.
            var summaries = TaskList.Where(t => t.IsSummary).OrderByDescending(t => t.outlineLevel).ToList();
            summaries.Add(SummaryTask);
            foreach (var s in summaries)
            {
                var kids = ChildrenOf(s);
                if (kids.Count == 0)
                {
                    s.start = StartDate;
                    s.finish = StartDate;
                    s.durationMinutes = 0;
                    continue;
                }
                s.start = kids.Min(k => k.start);
                s.finish = kids.Max(k => k.finish);
                s.durationMinutes = Calendar.WorkingMinutesBetween(s.start, s.finish);
                s.workMinutes = kids.Sum(k => k.workMinutes);
                s.actualWorkMinutes = kids.Sum(k => k.actualWorkMinutes);
                double total = kids.Sum(k => k.durationMinutes);
                double done = kids.Sum(k => k.durationMinutes * k.percentComplete / 100.0);
                s.percentComplete = total > 0 ? (int)Math.Round(done * 100.0 / total) : (kids.All(k => k.percentComplete >= 100) ? 100 : 0);
                var started = kids.Where(k => k.actualStart.HasValue).ToList();
                s.actualStart = started.Count > 0 ? started.Min(k => k.actualStart) : null;
                s.actualFinish = s.percentComplete >= 100 ? (DateTime?)s.finish : null;
                var withBaseline = kids.Where(k => k.baselineStart.HasValue && k.baselineFinish.HasValue).ToList();
                if (withBaseline.Count > 0)
                {
                    s.baselineStart = withBaseline.Min(k => k.baselineStart);
                    s.baselineFinish = withBaseline.Max(k => k.baselineFinish);
                    s.baselineDurationMinutes = Calendar.WorkingMinutesBetween(s.baselineStart.Value, s.baselineFinish.Value);
                }
            }

            // Backward pass: latest finish of each leaf against the project finish and its successors.
            var lateFinish = new Dictionary<Task, DateTime>();
            DateTime projectFinish = SummaryTask.finish;
            for (int i = order.Count - 1; i >= 0; i--)
            {
                var t = order[i];
                var cal = CalendarFor(t);
                DateTime lf = projectFinish;
                foreach (var succ in leaves.Where(x => x.predecessorLinks.Any(d => ReferenceEquals(d.From, t))))
                {
                    var d = succ.predecessorLinks.First(x => ReferenceEquals(x.From, t));
                    DateTime succLf = lateFinish.TryGetValue(succ, out var v) ? v : projectFinish;
                    DateTime succLs = cal.AddWorkingMinutes(succLf, -succ.durationMinutes);
                    switch (d.Type)
                    {
                        case PjTaskLinkType.pjFinishToStart: lf = Min(lf, cal.AddWorkingMinutes(succLs, -d.Lag)); break;
                        case PjTaskLinkType.pjStartToStart: lf = Min(lf, cal.AddWorkingMinutes(cal.AddWorkingMinutes(succLs, -d.Lag), t.durationMinutes)); break;
                        case PjTaskLinkType.pjFinishToFinish: lf = Min(lf, cal.AddWorkingMinutes(succLf, -d.Lag)); break;
                        case PjTaskLinkType.pjStartToFinish: lf = Min(lf, cal.AddWorkingMinutes(cal.AddWorkingMinutes(succLf, -d.Lag), t.durationMinutes)); break;
                    }
                }
                lateFinish[t] = lf;
                t.totalSlackMinutes = cal.WorkingMinutesBetween(t.finish, lf) * (lf >= t.finish ? 1 : -1);
            }
            foreach (var s in summaries)
            {
                var kids = Descendants(s).Where(k => !k.IsSummary).ToList();
                s.totalSlackMinutes = kids.Count > 0 ? kids.Min(k => k.totalSlackMinutes) : 0;
            }
        }

        private Task LastLeafOf(Task summary)
        {
            return Descendants(summary).Where(k => !k.IsSummary).OrderByDescending(k => k.finish).FirstOrDefault();
        }

        private static List<Task> TopologicalOrder(List<Task> leaves)
        {
            var result = new List<Task>();
            var state = new Dictionary<Task, int>();
            void Visit(Task t)
            {
                state.TryGetValue(t, out int s);
                if (s == 2 || s == 1) return;
                state[t] = 1;
                foreach (var d in t.predecessorLinks)
                {
                    if (leaves.Contains(d.From)) Visit(d.From);
                    else foreach (var leaf in t.Owner.Descendants(d.From).Where(k => !k.IsSummary)) Visit(leaf);
                }
                state[t] = 2;
                result.Add(t);
            }
            foreach (var t in leaves) Visit(t);
            return result;
        }

        private static DateTime Max(DateTime a, DateTime b) => a > b ? a : b;

        private static DateTime Min(DateTime a, DateTime b) => a < b ? a : b;
    }

    /// <summary>What the project holds for one custom field: its alias, formula and roll-up.</summary>
    internal class CustomField
    {
        internal string Alias;
        internal string Formula;
        internal PjCustomFieldAttribute Attribute;
        internal PjSummaryCalc SummaryCalc;
    }

    /// <summary>Formatting written into one cell (task and field) through Font32Ex.</summary>
    internal class CellFormat
    {
        internal bool Bold;
        internal int? Color;
        internal int? CellColor;
    }

    /// <summary>The open projects.</summary>
    public class Projects : IEnumerable
    {
        private readonly List<Project> _list;

        internal Projects(List<Project> list)
        {
            _list = list;
        }

        public int Count => _list.Count;

        public Project this[object Index]
        {
            get
            {
                // A name or full name that matches no open project gives null in this stub,
                // whereas MS Project raises an error for it.
                if (Index is string s)
                    return _list.FirstOrDefault(p => string.Equals(p.Name, s, StringComparison.OrdinalIgnoreCase) || string.Equals(p.FullName, s, StringComparison.OrdinalIgnoreCase));
                return _list[Convert.ToInt32(Index, CultureInfo.InvariantCulture) - 1];
            }
        }

        public IEnumerator GetEnumerator() => _list.ToList().GetEnumerator();
    }

    /// <summary>The project's custom document properties: items with Name and Value.</summary>
    public class DocumentProperties : IEnumerable
    {
        internal readonly List<DocumentProperty> Items = new List<DocumentProperty>();
        private readonly Project _project;

        internal DocumentProperties(Project project)
        {
            _project = project;
        }

        /// <summary>Adds a property (Type 4 is text, the only type the add-in writes).</summary>
        public DocumentProperty Add(string Name, bool LinkToContent, object Type = null, object Value = null, object LinkSource = null)
        {
            if (Items.Any(p => string.Equals(p.Name, Name, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException("A property named " + Name + " exists.");
            var property = new DocumentProperty(_project) { Name = Name };
            property.Value = Value;
            Items.Add(property);
            return property;
        }

        public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();
    }

    public class DocumentProperty
    {
        private readonly Project _project;
        private object _value;

        internal DocumentProperty(Project project)
        {
            _project = project;
        }

        public string Name { get; set; }

        public object Value
        {
            get => _value;
            set
            {
                _value = value;
                if (_project != null && !_project.Loading) _project.Saved = false;
            }
        }
    }
}
