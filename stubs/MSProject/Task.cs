// Stand-in for the MS Project host (not MS Project): one task row of a project held in memory.
// Date fields answer "NA" when unset, durations and work are minutes, and every write goes through
// the host's before-task-change event and, in automatic calculation mode, a recalculation.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Microsoft.Office.Interop.MSProject
{
    public class Task
    {
        internal const string NotAvailable = "NA";

        internal readonly Project Owner;
        internal string name = string.Empty;
        internal string notes = string.Empty;
        internal string hyperlink = string.Empty;
        internal string hyperlinkAddress = string.Empty;
        internal string resourceNames = string.Empty;
        internal string calendarName = string.Empty;
        internal string wbsCode;
        internal int uniqueId;
        internal short outlineLevel = 1;
        internal bool active = true;
        internal bool milestoneFlag;
        internal double durationMinutes;
        internal double workMinutes;
        internal double actualWorkMinutes;
        internal int percentComplete;
        internal DateTime start;
        internal DateTime finish;
        internal DateTime? actualStart;
        internal DateTime? actualFinish;
        internal DateTime? baselineStart;
        internal DateTime? baselineFinish;
        internal double? baselineDurationMinutes;
        internal PjConstraint constraintType = PjConstraint.pjASAP;
        internal DateTime? constraintDate;
        internal double totalSlackMinutes;
        internal readonly string[] text = new string[31];
        internal readonly double[] number = new double[21];
        internal readonly bool[] flag = new bool[21];
        internal readonly List<TaskDependency> predecessorLinks = new List<TaskDependency>();

        internal Task(Project owner)
        {
            Owner = owner;
        }

        /// <summary>The row number in the project (1-based); 0 for the project summary task.</summary>
        public int ID => Owner == null || ReferenceEquals(this, Owner.SummaryTask) ? 0 : Owner.TaskList.IndexOf(this) + 1;

        public int UniqueID => uniqueId;

        public string Name
        {
            get => name;
            set => Change(PjField.pjTaskName, value, () => name = value ?? string.Empty);
        }

        public string Notes
        {
            get => notes;
            set => Change(PjField.pjTaskNotes, value, () => notes = value ?? string.Empty);
        }

        public string Hyperlink
        {
            get => hyperlink;
            set => Change(PjField.pjTaskHyperlink, value, () => hyperlink = value ?? string.Empty);
        }

        public string HyperlinkAddress
        {
            get => hyperlinkAddress;
            set => Change(PjField.pjTaskHyperlinkAddress, value, () => hyperlinkAddress = value ?? string.Empty);
        }

        public string ResourceNames
        {
            get => resourceNames;
            set => Change(PjField.pjTaskResourceNames, value, () => resourceNames = value ?? string.Empty);
        }

        /// <summary>The task calendar's name, or "None" when the task follows the project calendar.</summary>
        public string Calendar
        {
            get => string.IsNullOrEmpty(calendarName) ? "None" : calendarName;
            set => Change(PjField.pjTaskCalendar, value, () => calendarName = string.Equals(value, "None", StringComparison.OrdinalIgnoreCase) ? string.Empty : (value ?? string.Empty));
        }

        public string WBS
        {
            get => string.IsNullOrEmpty(wbsCode) ? OutlineNumber : wbsCode;
            set => Change(PjField.pjTaskWBS, value, () => wbsCode = value);
        }

        public string OutlineNumber => Owner == null ? string.Empty : Owner.OutlineNumberOf(this);

        public short OutlineLevel
        {
            get => ReferenceEquals(this, Owner?.SummaryTask) ? (short)0 : outlineLevel;
            set => Change(PjField.pjTaskOutlineLevel, value, () => outlineLevel = Math.Max((short)1, value));
        }

        public dynamic Summary => IsSummary;

        internal bool IsSummary => Owner != null && Owner.HasChildren(this);

        /// <summary>The object that holds the task: its project.</summary>
        public Project Parent => Owner;

        public dynamic Active
        {
            get => active;
            set => Change(PjField.pjTaskActive, (object)value, () => active = Convert.ToBoolean((object)value, CultureInfo.InvariantCulture));
        }

        public dynamic Milestone
        {
            get => milestoneFlag || (!IsSummary && durationMinutes <= 0);
            set => Change(PjField.pjTaskMilestone, (object)value, () => milestoneFlag = Convert.ToBoolean((object)value, CultureInfo.InvariantCulture));
        }

        public dynamic Critical => !IsSummary ? totalSlackMinutes <= 0 && percentComplete < 100 : Owner.ChildrenOf(this).Any(c => Convert.ToBoolean((object)c.Critical));

        /// <summary>Duration in working minutes; a write takes minutes or text such as "5d", "4h", "2w".</summary>
        public dynamic Duration
        {
            get => durationMinutes;
            set => Change(PjField.pjTaskDuration, (object)value, () => durationMinutes = ProjectValues.ParseMinutes((object)value, Owner?.MinutesPerDay ?? 480));
        }

        internal double RemainingMinutes => durationMinutes * (100 - percentComplete) / 100.0;

        public dynamic ActualDuration => durationMinutes * percentComplete / 100.0;

        public dynamic BaselineDuration => baselineDurationMinutes.HasValue ? (object)baselineDurationMinutes.Value : 0.0;

        public dynamic Work
        {
            get => workMinutes;
            set => Change(PjField.pjTaskWork, (object)value, () => workMinutes = ProjectValues.ParseMinutes((object)value, Owner?.MinutesPerDay ?? 480));
        }

        public dynamic ActualWork
        {
            get => actualWorkMinutes;
            set => Change(PjField.pjTaskActualWork, (object)value, () => actualWorkMinutes = ProjectValues.ParseMinutes((object)value, Owner?.MinutesPerDay ?? 480));
        }

        public dynamic PercentComplete
        {
            get => percentComplete;
            set => Change(PjField.pjTaskPercentComplete, (object)value, () => SetPercentComplete(Convert.ToInt32(Convert.ToDouble((object)value, CultureInfo.InvariantCulture))));
        }

        public dynamic PercentWorkComplete => workMinutes > 0 ? (int)Math.Round(actualWorkMinutes * 100.0 / workMinutes) : percentComplete;

        /// <summary>Writing a start date pins the task with a start-no-earlier-than constraint.</summary>
        public dynamic Start
        {
            get => start;
            set => Change(PjField.pjTaskStart, (object)value, () =>
            {
                var date = ProjectValues.ToDate((object)value) ?? start;
                constraintType = PjConstraint.pjSNET;
                constraintDate = date;
                start = date;
                if (actualStart.HasValue) actualStart = date;
            });
        }

        /// <summary>Writing a finish date keeps the start and changes the duration to fit.</summary>
        public dynamic Finish
        {
            get => finish;
            set => Change(PjField.pjTaskFinish, (object)value, () =>
            {
                var date = ProjectValues.ToDate((object)value) ?? finish;
                durationMinutes = Math.Max(0, Owner.CalendarFor(this).WorkingMinutesBetween(start, date));
                finish = date;
            });
        }

        public dynamic ActualStart
        {
            get => actualStart.HasValue ? (object)actualStart.Value : NotAvailable;
            set => Change(PjField.pjTaskActualStart, (object)value, () => actualStart = ProjectValues.ToDate((object)value));
        }

        public dynamic ActualFinish
        {
            get => actualFinish.HasValue ? (object)actualFinish.Value : NotAvailable;
            set => Change(PjField.pjTaskActualFinish, (object)value, () =>
            {
                actualFinish = ProjectValues.ToDate((object)value);
                if (actualFinish.HasValue) SetPercentComplete(100);
            });
        }

        public dynamic ConstraintType
        {
            get => (int)constraintType;
            set => Change(PjField.pjTaskConstraintType, (object)value, () => constraintType = (PjConstraint)Convert.ToInt32((object)value, CultureInfo.InvariantCulture));
        }

        public dynamic ConstraintDate
        {
            get => constraintDate.HasValue ? (object)constraintDate.Value : NotAvailable;
            set => Change(PjField.pjTaskConstraintDate, (object)value, () => constraintDate = ProjectValues.ToDate((object)value));
        }

        public dynamic TotalSlack => totalSlackMinutes;

        /// <summary>Predecessors as the host shows them: "3,5SS+2d" (IDs, link type unless FS, lag in days).</summary>
        public string Predecessors
        {
            get => string.Join(",", predecessorLinks.Select(d => d.ToPredecessorText(Owner?.MinutesPerDay ?? 480)));
            set => Change(PjField.pjTaskPredecessors, value, () => Owner.SetPredecessorsFromText(this, value));
        }

        public TaskDependencies TaskDependencies => new TaskDependencies(this);

        /// <summary>
        /// This stub has properties only for Text1 to Text10 and Text30, while the host's Task has
        /// Text1 through Text30; the others are reached here only through GetField and SetField.
        /// </summary>
        public string Text1 { get => GetText(1); set => SetText(1, value); }
        public string Text2 { get => GetText(2); set => SetText(2, value); }
        public string Text3 { get => GetText(3); set => SetText(3, value); }
        public string Text4 { get => GetText(4); set => SetText(4, value); }
        public string Text5 { get => GetText(5); set => SetText(5, value); }
        public string Text6 { get => GetText(6); set => SetText(6, value); }
        public string Text7 { get => GetText(7); set => SetText(7, value); }
        public string Text8 { get => GetText(8); set => SetText(8, value); }
        public string Text9 { get => GetText(9); set => SetText(9, value); }
        public string Text10 { get => GetText(10); set => SetText(10, value); }
        public string Text30 { get => GetText(30); set => SetText(30, value); }

        /// <summary>
        /// This stub has only Number1 to Number10 as properties, while the host has Number1 through
        /// Number20; the rest are reached only through GetField and SetField.
        /// </summary>
        public double Number1 { get => number[1]; set => SetNumber(1, value); }
        public double Number2 { get => number[2]; set => SetNumber(2, value); }
        public double Number3 { get => number[3]; set => SetNumber(3, value); }
        public double Number4 { get => number[4]; set => SetNumber(4, value); }
        public double Number5 { get => number[5]; set => SetNumber(5, value); }
        public double Number6 { get => number[6]; set => SetNumber(6, value); }
        public double Number7 { get => number[7]; set => SetNumber(7, value); }
        public double Number8 { get => number[8]; set => SetNumber(8, value); }
        public double Number9 { get => number[9]; set => SetNumber(9, value); }
        public double Number10 { get => number[10]; set => SetNumber(10, value); }

        /// <summary>
        /// Flag1 is the only flag property in this stub, while the host has Flag1 through Flag20.
        /// </summary>
        public bool Flag1 { get => flag[1]; set => SetFlag(1, value); }

        /// <summary>The field's display text, as the host shows it in a table cell.</summary>
        public string GetField(PjField FieldID)
        {
            return ProjectValues.FieldText(this, FieldID);
        }

        /// <summary>Writes a field from its text.</summary>
        public void SetField(PjField FieldID, string Value)
        {
            ProjectValues.SetFieldText(this, FieldID, Value);
        }

        public void OutlineIndent(object Levels = null)
        {
            short by = Levels == null || Levels == Type.Missing ? (short)1 : Convert.ToInt16(Levels, CultureInfo.InvariantCulture);
            var previous = Owner.PreviousOf(this);
            short max = previous == null ? (short)1 : (short)(previous.outlineLevel + 1);
            OutlineLevel = Math.Min(max, (short)(outlineLevel + by));
        }

        public void OutlineOutdent(object Levels = null)
        {
            short by = Levels == null || Levels == Type.Missing ? (short)1 : Convert.ToInt16(Levels, CultureInfo.InvariantCulture);
            OutlineLevel = (short)Math.Max(1, outlineLevel - by);
        }

        public void Delete()
        {
            Owner.RemoveTask(this);
        }

        internal string GetText(int n) => text[n] ?? string.Empty;

        internal void SetText(int n, string value)
        {
            Change((PjField)(1000 + n), value, () => text[n] = value ?? string.Empty);
        }

        internal void SetNumber(int n, double value)
        {
            Change((PjField)(1100 + n), value, () => number[n] = value);
        }

        internal void SetFlag(int n, bool value)
        {
            Change((PjField)(1200 + n), value, () => flag[n] = value);
        }

        internal void SetPercentComplete(int value)
        {
            percentComplete = Math.Max(0, Math.Min(100, value));
            if (percentComplete > 0 && !actualStart.HasValue) actualStart = start;
            if (percentComplete == 0) actualStart = null;
            actualFinish = percentComplete >= 100 ? (DateTime?)finish : null;
            if (workMinutes > 0) actualWorkMinutes = workMinutes * percentComplete / 100.0;
        }

        /// <summary>
        /// Raises the host's before-task-change event; a cancel keeps the old value. Otherwise the
        /// value is written, the project is marked unsaved and, in automatic mode, recalculated.
        /// </summary>
        internal void Change(PjField field, object newValue, Action apply)
        {
            if (Owner == null || Owner.Loading)
            {
                apply();
                return;
            }
            if (ReferenceEquals(this, Owner.SummaryTask) && field != PjField.pjTaskName && field != PjField.pjTaskNotes && (int)field < 1000)
                throw new InvalidOperationException("The project summary task's scheduled fields are calculated.");
            if (Owner.App != null && Owner.App.RaiseBeforeTaskChange(this, field, newValue))
                return;
            apply();
            Owner.Saved = false;
            Owner.AfterChange();
        }
    }

    /// <summary>The tasks of a project (1-based, by ID), or a selection of them.</summary>
    public class Tasks : IEnumerable
    {
        private readonly Project _project;
        private readonly List<Task> _fixed;

        internal Tasks(Project project, List<Task> fixedList = null)
        {
            _project = project;
            _fixed = fixedList;
        }

        private List<Task> Items => _fixed ?? _project.TaskList;

        public int Count => Items.Count;

        public Task this[object Index]
        {
            get
            {
                if (Index is string s)
                    return Items.FirstOrDefault(t => string.Equals(t.Name, s, StringComparison.OrdinalIgnoreCase))
                        ?? throw new ArgumentException("No task named " + s + ".");
                int i = Convert.ToInt32(Index, CultureInfo.InvariantCulture);
                if (i < 1 || i > Items.Count) throw new ArgumentOutOfRangeException(nameof(Index));
                return Items[i - 1];
            }
        }

        /// <summary>The tasks by unique ID: UniqueID[uid].</summary>
        public TasksByUniqueId UniqueID => new TasksByUniqueId(Items);

        /// <summary>Adds a task at the end, or before the given row number.</summary>
        public Task Add(object Name = null, object Before = null)
        {
            if (_fixed != null) throw new InvalidOperationException("A selection does not take new tasks.");
            int before = Before == null || Before == Type.Missing ? 0 : Convert.ToInt32(Before, CultureInfo.InvariantCulture);
            return _project.AddTask(Name == null || Name == Type.Missing ? string.Empty : Convert.ToString(Name, CultureInfo.InvariantCulture), before);
        }

        public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();
    }

    /// <summary>The UniqueID indexer of Tasks.</summary>
    public class TasksByUniqueId
    {
        private readonly List<Task> _items;

        internal TasksByUniqueId(List<Task> items) => _items = items;

        public Task this[object Index]
        {
            get
            {
                int uid = Convert.ToInt32(Index, CultureInfo.InvariantCulture);
                return _items.FirstOrDefault(t => t.UniqueID == uid) ?? throw new ArgumentException("No task with unique ID " + uid + ".");
            }
        }
    }

    /// <summary>One link: From is the predecessor, To the successor; Lag is in minutes.</summary>
    public class TaskDependency
    {
        internal TaskDependency(Task from, Task to, PjTaskLinkType type, double lagMinutes)
        {
            From = from;
            To = to;
            Type = type;
            Lag = lagMinutes;
        }

        public Task From { get; }
        /// <summary>
        /// To, Type and Lag are internal fields in this stub, while the host's TaskDependency
        /// exposes them, like From, as public properties.
        /// </summary>
        internal readonly Task To;
        internal readonly PjTaskLinkType Type;
        internal readonly double Lag;

        public void Delete()
        {
            To.Change(PjField.pjTaskPredecessors, null, () => To.predecessorLinks.Remove(this));
        }

        internal string ToPredecessorText(double minutesPerDay)
        {
            string code = Type == PjTaskLinkType.pjFinishToStart ? string.Empty
                : Type == PjTaskLinkType.pjStartToStart ? "SS"
                : Type == PjTaskLinkType.pjFinishToFinish ? "FF" : "SF";
            string text = From.ID.ToString(CultureInfo.InvariantCulture) + code;
            if (Math.Abs(Lag) > 0.0001)
            {
                if (code.Length == 0) text += "FS";
                double days = Lag / (minutesPerDay > 0 ? minutesPerDay : 480);
                text += (days > 0 ? "+" : "-") + Math.Abs(days).ToString("0.##", CultureInfo.InvariantCulture) + "d";
            }
            return text;
        }
    }

    /// <summary>The predecessor links of one task.</summary>
    public class TaskDependencies : IEnumerable
    {
        private readonly Task _task;

        internal TaskDependencies(Task task)
        {
            _task = task;
        }

        public int Count => _task.predecessorLinks.Count;

        public TaskDependency this[object Index] => _task.predecessorLinks[Convert.ToInt32(Index, CultureInfo.InvariantCulture) - 1];

        /// <summary>Links From (the predecessor) to this collection's task; Lag in minutes or as text ("2d").</summary>
        public TaskDependency Add(Task From, PjTaskLinkType Type = PjTaskLinkType.pjFinishToStart, object Lag = null)
        {
            if (From == null) throw new ArgumentNullException(nameof(From));
            if (ReferenceEquals(From, _task) || _task.Owner.DependsOn(From, _task))
                throw new InvalidOperationException("The link would make a circular relationship.");
            double lag = Lag == null || Lag == System.Type.Missing ? 0 : ProjectValues.ParseMinutes(Lag, _task.Owner.MinutesPerDay);
            var dependency = new TaskDependency(From, _task, Type, lag);
            _task.Change(PjField.pjTaskPredecessors, From.ID, () =>
            {
                _task.predecessorLinks.RemoveAll(d => ReferenceEquals(d.From, From));
                _task.predecessorLinks.Add(dependency);
            });
            return dependency;
        }

        public IEnumerator GetEnumerator() => _task.predecessorLinks.ToList().GetEnumerator();
    }
}
