// Stand-in for the MS Project host (not MS Project): the host application as the add-in sees it
// (Application / _MSProject) with its events, open projects, selection, calculation mode, custom
// fields, tables and views, and FileOpenEx/FileSave over the plain XML project file (ProjectFile.cs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Microsoft.Office.Interop.MSProject
{
    public delegate void _EProjectApp2_ProjectBeforeSaveEventHandler(Project pj, bool SaveAsUi, ref bool Cancel);
    public delegate void _EProjectApp2_ProjectCalculateEventHandler(Project pj);
    public delegate void _EProjectApp2_ProjectBeforeTaskChangeEventHandler(Task tsk, PjField Field, object NewVal, ref bool Cancel);
    public delegate void _EProjectApp2_WindowActivateEventHandler(Window activatedWindow);
    public delegate void _EProjectApp2_WindowSelectionChangeEventHandler(Window Window, Selection sel, object selType);

    /// <summary>The host application's methods and properties.</summary>
    public interface _MSProject
    {
        Project ActiveProject { get; }
        Projects Projects { get; }
        Selection ActiveSelection { get; }
        Cell ActiveCell { get; }
        PjCalculation Calculation { get; set; }
        bool ScreenUpdating { get; set; }
        bool DisplayAlerts { get; set; }

        void CalculateAll();
        void CalculateProject();
        string CustomFieldGetFormula(PjCustomField FieldID);
        void CustomFieldSetFormula(PjCustomField FieldID, string Formula);
        string CustomFieldGetName(PjCustomField FieldID);
        void CustomFieldRename(PjCustomField FieldID, string NewName, object Information = null);
        void CustomFieldPropertiesEx(PjCustomField FieldID, PjCustomFieldAttribute Attribute, PjSummaryCalc SummaryCalc = PjSummaryCalc.pjCalcNone, object GraphicalIndicators = null, object Required = null);
        PjField FieldNameToFieldConstant(string FieldName, PjFieldType FieldType = PjFieldType.pjTask);

        bool FileOpenEx(object Name = null, object ReadOnly = null, object Merge = null, object TaskInformation = null, object Table = null,
            object Sheet = null, object NoAuto = null, object UserID = null, object DatabasePassWord = null, object FormatID = null,
            object Map = null, object openPool = null, object Password = null, object WriteResPassword = null,
            object IgnoreReadOnlyRecommended = null, object XMLName = null, object DoNotLoadFromEnterprise = null);
        bool FileSave();
        void Quit(object SaveChanges = null);
        void Activate();

        bool SelectAll();
        bool EditGoTo(object ID = null, object Date = null);
        bool SelectRow(object Row = null, object RowRelative = null, object Height = null, object Add = null, object Extend = null);
        bool SelectTaskField(object Row, object Column, object RowRelative = null, object Width = null, object Height = null, object Add = null, object Extend = null);
        bool SelectTaskColumn(object Column = null, object Additional = null, object Add = null, object Extend = null);
        bool FindEx(object Field = null, object Test = null, object Value = null, object Next = null, object MatchCase = null, object FieldName2 = null, object Test2 = null, object Value2 = null, object Operation = null);
        bool Font32Ex(object Name = null, object Size = null, object Bold = null, object Italic = null, object Underline = null,
            object Color = null, object Reset = null, object CellColor = null, object Pattern = null, object Strikethrough = null);

        bool ViewApply(object Name, object SinglePane = null, object Toggle = null);
        bool ViewEditSingle(object Name, object Create = null, object NewName = null, object Screen = null, object ShowInMenu = null,
            object HighlightFilter = null, object Table = null, object Filter = null, object Group = null);
        bool TableApply(object Name);
        bool TableEdit(object Name, object TaskTable, object Create = null, object OverwriteExisting = null, object NewName = null,
            object FieldName = null, object NewFieldName = null, object Title = null, object Width = null, object Align = null,
            object ShowInMenu = null, object LockFirstColumn = null, object DateFormat = null, object RowHeight = null,
            object ColumnPosition = null, object AlignTitle = null);
        bool TableEditEx(object Name, object TaskTable, object Create = null, object OverwriteExisting = null, object NewName = null,
            object FieldName = null, object NewFieldName = null, object Title = null, object Width = null, object Align = null,
            object ShowInMenu = null, object LockFirstColumn = null, object DateFormat = null, object RowHeight = null,
            object ColumnPosition = null, object AlignTitle = null, object HeaderAutoRowHeightAdjustment = null, object WrapText = null);
    }

    /// <summary>The host application's events.</summary>
    public interface _EProjectApp2_Event
    {
        event _EProjectApp2_ProjectBeforeSaveEventHandler ProjectBeforeSave;
        event _EProjectApp2_ProjectCalculateEventHandler ProjectCalculate;
        event _EProjectApp2_ProjectBeforeTaskChangeEventHandler ProjectBeforeTaskChange;
        event _EProjectApp2_WindowActivateEventHandler WindowActivate;
        event _EProjectApp2_WindowSelectionChangeEventHandler WindowSelectionChange;
    }

    public interface Application : _MSProject, _EProjectApp2_Event
    {
    }

    /// <summary>The host application object that a host program creates and hands to the add-in.</summary>
    public class ApplicationClass : Application
    {
        internal readonly List<Project> ProjectList = new List<Project>();
        internal int ActiveProjectIndex = -1;
        private readonly List<Task> _selectedTasks = new List<Task>();
        private readonly List<string> _selectedFields = new List<string>();
        private PjCalculation _calculation = PjCalculation.pjAutomatic;

        public event _EProjectApp2_ProjectBeforeSaveEventHandler ProjectBeforeSave;
        public event _EProjectApp2_ProjectCalculateEventHandler ProjectCalculate;
        public event _EProjectApp2_ProjectBeforeTaskChangeEventHandler ProjectBeforeTaskChange;
        public event _EProjectApp2_WindowActivateEventHandler WindowActivate;
        public event _EProjectApp2_WindowSelectionChangeEventHandler WindowSelectionChange;

        public Project ActiveProject => ActiveProjectIndex >= 0 && ActiveProjectIndex < ProjectList.Count ? ProjectList[ActiveProjectIndex] : null;

        public Projects Projects => new Projects(ProjectList);

        public Selection ActiveSelection => ActiveProject == null ? null : new Selection(ActiveProject, _selectedTasks.Where(t => ActiveProject.TaskList.Contains(t)).ToList());

        public Cell ActiveCell
        {
            get
            {
                var task = _selectedTasks.FirstOrDefault(t => ActiveProject != null && ActiveProject.TaskList.Contains(t));
                return task == null ? null : new Cell(task);
            }
        }

        /// <summary>Manual mode holds recalculation until CalculateProject/CalculateAll or the switch back to automatic.</summary>
        public PjCalculation Calculation
        {
            get => _calculation;
            set
            {
                bool resume = _calculation == PjCalculation.pjManual && value == PjCalculation.pjAutomatic;
                _calculation = value;
                if (resume) CalculateAll();
            }
        }

        public bool ScreenUpdating { get; set; } = true;

        public bool DisplayAlerts { get; set; } = true;

        public void CalculateAll()
        {
            foreach (var p in ProjectList.ToList())
            {
                p.Recalculate();
                RaiseCalculate(p);
            }
        }

        public void CalculateProject()
        {
            var p = RequireProject();
            p.Recalculate();
            RaiseCalculate(p);
        }

        // ----- custom fields (held per project, saved in its file) -----

        public string CustomFieldGetFormula(PjCustomField FieldID)
        {
            return RequireProject().CustomFieldInfo(FieldID).Formula ?? string.Empty;
        }

        /// <summary>Stores the formula; the stand-in keeps it with the field and does not evaluate it.</summary>
        public void CustomFieldSetFormula(PjCustomField FieldID, string Formula)
        {
            var p = RequireProject();
            p.CustomFieldInfo(FieldID).Formula = Formula ?? string.Empty;
            p.Saved = false;
        }

        public string CustomFieldGetName(PjCustomField FieldID)
        {
            return RequireProject().CustomFieldInfo(FieldID).Alias ?? string.Empty;
        }

        public void CustomFieldRename(PjCustomField FieldID, string NewName, object Information = null)
        {
            var p = RequireProject();
            string name = (NewName ?? string.Empty).Trim();
            if (name.Length > 0 && ProjectValues.TryFindField(name, p.AliasMap(), out var existing) && (int)existing != (int)FieldID)
                throw new ArgumentException("The name " + name + " is already used by another field.");
            p.CustomFieldInfo(FieldID).Alias = name;
            p.Saved = false;
        }

        public void CustomFieldPropertiesEx(PjCustomField FieldID, PjCustomFieldAttribute Attribute, PjSummaryCalc SummaryCalc = PjSummaryCalc.pjCalcNone, object GraphicalIndicators = null, object Required = null)
        {
            // GraphicalIndicators and Required are ignored here, whereas the host applies them to
            // the field.
            var p = RequireProject();
            var info = p.CustomFieldInfo(FieldID);
            info.Attribute = Attribute;
            info.SummaryCalc = SummaryCalc;
            p.Saved = false;
        }

        /// <summary>A task field by its name or a custom field's alias; an unknown name throws, as the host does.</summary>
        public PjField FieldNameToFieldConstant(string FieldName, PjFieldType FieldType = PjFieldType.pjTask)
        {
            // FieldType is ignored, so only task fields and aliases are looked up. The host uses
            // it to choose between task and resource fields.
            if (ProjectValues.TryFindField(FieldName, ActiveProject?.AliasMap(), out var field)) return field;
            throw new ArgumentException("The field \"" + FieldName + "\" does not exist.");
        }

        // ----- files -----

        /// <summary>Opens a project file (the stand-in's XML format) and makes it the active project.</summary>
        public bool FileOpenEx(object Name = null, object ReadOnly = null, object Merge = null, object TaskInformation = null, object Table = null,
            object Sheet = null, object NoAuto = null, object UserID = null, object DatabasePassWord = null, object FormatID = null,
            object Map = null, object openPool = null, object Password = null, object WriteResPassword = null,
            object IgnoreReadOnlyRecommended = null, object XMLName = null, object DoNotLoadFromEnterprise = null)
        {
            // Only Name and ReadOnly are used. Merge, Password, FormatID, Map and the other
            // arguments have no effect here, while the host honours them.
            string path = Name as string;
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("FileOpenEx needs a file name.");
            path = System.IO.Path.GetFullPath(path);
            var already = ProjectList.FirstOrDefault(p => string.Equals(p.FilePath, path, StringComparison.OrdinalIgnoreCase));
            if (already != null)
            {
                already.Activate();
                RaiseWindowActivate(already);
                return true;
            }
            var project = ProjectFile.Load(this, path);
            project.ReadOnly = ReadOnly is bool ro && ro;
            ProjectList.Add(project);
            ActiveProjectIndex = ProjectList.Count - 1;
            _selectedTasks.Clear();
            RaiseWindowActivate(project);
            return true;
        }

        /// <summary>Saves the active project to its file after the before-save event; a cancel keeps it unsaved.</summary>
        public bool FileSave()
        {
            var project = RequireProject();
            if (project.ReadOnly) throw new InvalidOperationException("The project is read-only.");
            bool cancel = false;
            ProjectBeforeSave?.Invoke(project, false, ref cancel);
            if (cancel) return false;
            // A project without a path is written to its title plus ".xml" in the current
            // directory without asking. The host shows a Save As dialog instead.
            if (string.IsNullOrEmpty(project.FilePath))
                project.FilePath = System.IO.Path.GetFullPath(project.Title + ".xml");
            ProjectFile.Save(project, project.FilePath);
            project.Saved = true;
            return true;
        }

        /// <summary>Closes every project (saving them with pjSave) and tells the host program to end.</summary>
        public void Quit(object SaveChanges = null)
        {
            // With no argument, or pjPromptSave, nothing is saved and no prompt appears. Only
            // pjSave writes unsaved projects, while the host's default prompts the user.
            var save = SaveChanges is PjSaveType s ? s : PjSaveType.pjDoNotSave;
            foreach (var p in ProjectList.ToList())
            {
                CloseProject(p, save);
            }
            QuitRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Host program side (not part of the add-in's surface): raised when Quit ends the host.</summary>
        public event EventHandler QuitRequested;

        public void Activate()
        {
            ActivateRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Host program side (not part of the add-in's surface): raised when the add-in brings the host to the front.</summary>
        public event EventHandler ActivateRequested;

        private void CloseProject(Project project, PjSaveType save)
        {
            if (save == PjSaveType.pjSave && !project.Saved && !project.ReadOnly)
            {
                int keep = ActiveProjectIndex;
                ActiveProjectIndex = ProjectList.IndexOf(project);
                FileSave();
                ActiveProjectIndex = keep;
            }
            ProjectList.Remove(project);
            project.App = null;
            ActiveProjectIndex = ProjectList.Count - 1;
            _selectedTasks.RemoveAll(t => ReferenceEquals(t.Owner, project));
        }

        // ----- selection -----

        public bool SelectAll()
        {
            var p = RequireProject();
            return Select(p.TaskList.ToList(), p.TableFieldNames());
        }

        /// <summary>Selects the task with the given ID (the Date is not scrolled to here).</summary>
        public bool EditGoTo(object ID = null, object Date = null)
        {
            var p = RequireProject();
            return Select(new List<Task> { new Tasks(p)[ID] }, p.TableFieldNames());
        }

        /// <summary>Selects the row with the given ID (or, with RowRelative true, that many rows below the current one).</summary>
        public bool SelectRow(object Row = null, object RowRelative = null, object Height = null, object Add = null, object Extend = null)
        {
            var p = RequireProject();
            var rows = RowsFrom(p, Row, RowRelative, Height);
            // Extend is ignored here. With Add true, the new rows are appended to the old
            // selection, but the selected fields are reset to the current table's columns.
            var tasks = Truthy(Add) ? _selectedTasks.Concat(rows).Distinct().ToList() : rows;
            return Select(tasks, p.TableFieldNames());
        }

        /// <summary>Selects one field's cell in a row, widened by Width columns to the right (current table) and Height rows down.</summary>
        public bool SelectTaskField(object Row, object Column, object RowRelative = null, object Width = null, object Height = null, object Add = null, object Extend = null)
        {
            var p = RequireProject();
            string column = RequireShownField(p, Column);
            var rows = RowsFrom(p, Row, RowRelative, Height);
            // Add and Extend are ignored, so this always replaces the selection, unlike in the
            // host.
            return Select(rows, ColumnsFrom(p, column, Width));
        }

        /// <summary>Selects a whole column (and Additional columns to its right) over every row.</summary>
        public bool SelectTaskColumn(object Column = null, object Additional = null, object Add = null, object Extend = null)
        {
            var p = RequireProject();
            // Add and Extend are ignored here as well.
            string column = Column == null || Column == Type.Missing ? (_selectedFields.FirstOrDefault() ?? "Name") : RequireShownField(p, Column);
            return Select(p.TaskList.ToList(), ColumnsFrom(p, column, Additional));
        }

        /// <summary>Finds the next task whose field passes the test ("equals", "contains", "does not equal", "is greater than", "is less than") and selects it.</summary>
        public bool FindEx(object Field = null, object Test = null, object Value = null, object Next = null, object MatchCase = null, object FieldName2 = null, object Test2 = null, object Value2 = null, object Operation = null)
        {
            var p = RequireProject();
            string fieldName = Convert.ToString(Field, CultureInfo.InvariantCulture);
            if (!ProjectValues.TryFindField(fieldName, p.AliasMap(), out var field)) throw new ArgumentException("The field \"" + fieldName + "\" does not exist.");
            string test = (Convert.ToString(Test, CultureInfo.InvariantCulture) ?? "equals").Trim().ToLowerInvariant();
            string wanted = Convert.ToString(Value, CultureInfo.InvariantCulture) ?? string.Empty;
            var comparison = Truthy(MatchCase) ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            // The search always starts at the first task and stops at the first match. Next,
            // FieldName2, Test2, Value2 and Operation are ignored, whereas the host searches
            // onward from the active cell and can combine two tests.
            foreach (var t in p.TaskList)
            {
                string have = ProjectValues.FieldText(t, field);
                bool hit;
                switch (test)
                {
                    case "contains": hit = have.IndexOf(wanted, comparison) >= 0; break;
                    case "does not equal": hit = !string.Equals(have, wanted, comparison); break;
                    case "is greater than": hit = Compare(have, wanted) > 0; break;
                    case "is less than": hit = Compare(have, wanted) < 0; break;
                    default: hit = string.Equals(have, wanted, comparison); break;
                }
                if (hit) return Select(new List<Task> { t }, new List<string> { fieldName });
            }
            return false;
        }

        /// <summary>Formats the selected cells: bold and colour are recorded per task and field (the project keeps them until closed).</summary>
        public bool Font32Ex(object Name = null, object Size = null, object Bold = null, object Italic = null, object Underline = null,
            object Color = null, object Reset = null, object CellColor = null, object Pattern = null, object Strikethrough = null)
        {
            // Name, Size, Italic, Underline, Reset, Pattern and Strikethrough have no effect here,
            // though the host applies them to the selected cells.
            var p = RequireProject();
            if (_selectedTasks.Count == 0) throw new InvalidOperationException("Nothing is selected.");
            foreach (var t in _selectedTasks)
            {
                foreach (var f in _selectedFields)
                {
                    var format = p.CellFormatOf(t, f);
                    if (Bold != null && Bold != Type.Missing) format.Bold = Convert.ToBoolean(Bold, CultureInfo.InvariantCulture);
                    if (Color != null && Color != Type.Missing) format.Color = Convert.ToInt32(Color, CultureInfo.InvariantCulture);
                    if (CellColor != null && CellColor != Type.Missing) format.CellColor = Convert.ToInt32(CellColor, CultureInfo.InvariantCulture);
                }
            }
            return true;
        }

        // ----- views and tables -----

        public bool ViewApply(object Name, object SinglePane = null, object Toggle = null)
        {
            // SinglePane and Toggle are ignored.
            var p = RequireProject();
            string name = Convert.ToString(Name, CultureInfo.InvariantCulture);
            string known = p.ViewNames.FirstOrDefault(v => string.Equals(v, name, StringComparison.OrdinalIgnoreCase));
            if (known == null) throw new ArgumentException("The view \"" + name + "\" does not exist.");
            p.CurrentView = known;
            if (p.ViewTables.TryGetValue(known, out var table)) p.CurrentTable = table;
            return true;
        }

        /// <summary>Creates a view (Create true: a copy of Name called NewName) or edits the view Name; Table binds its table.</summary>
        public bool ViewEditSingle(object Name, object Create = null, object NewName = null, object Screen = null, object ShowInMenu = null,
            object HighlightFilter = null, object Table = null, object Filter = null, object Group = null)
        {
            // Screen, ShowInMenu, HighlightFilter, Filter and Group are ignored. Only the view
            // name and its bound table are kept.
            var p = RequireProject();
            string name = Convert.ToString(Name, CultureInfo.InvariantCulture);
            string target;
            if (Truthy(Create))
            {
                target = NewName == null || NewName == Type.Missing ? name : Convert.ToString(NewName, CultureInfo.InvariantCulture);
                if (!p.ViewNames.Contains(target, StringComparer.OrdinalIgnoreCase)) p.ViewNames.Add(target);
                if (p.ViewTables.TryGetValue(name, out var source) && !p.ViewTables.ContainsKey(target)) p.ViewTables[target] = source;
            }
            else
            {
                target = p.ViewNames.FirstOrDefault(v => string.Equals(v, name, StringComparison.OrdinalIgnoreCase))
                    ?? throw new ArgumentException("The view \"" + name + "\" does not exist.");
            }
            if (Table != null && Table != Type.Missing)
            {
                string table = Convert.ToString(Table, CultureInfo.InvariantCulture);
                p.FindTable(table);
                p.ViewTables[target] = table;
            }
            p.Saved = false;
            return true;
        }

        public bool TableApply(object Name)
        {
            var p = RequireProject();
            p.CurrentTable = p.FindTable(Convert.ToString(Name, CultureInfo.InvariantCulture)).Name;
            return true;
        }

        public bool TableEdit(object Name, object TaskTable, object Create = null, object OverwriteExisting = null, object NewName = null,
            object FieldName = null, object NewFieldName = null, object Title = null, object Width = null, object Align = null,
            object ShowInMenu = null, object LockFirstColumn = null, object DateFormat = null, object RowHeight = null,
            object ColumnPosition = null, object AlignTitle = null)
        {
            return TableEditEx(Name, TaskTable, Create, OverwriteExisting, NewName, FieldName, NewFieldName, Title, Width, Align,
                ShowInMenu, LockFirstColumn, DateFormat, RowHeight, ColumnPosition, AlignTitle);
        }

        /// <summary>
        /// Edits a task table. Create makes the table (OverwriteExisting empties one that exists) with
        /// NewFieldName as its first column; otherwise NewFieldName is inserted at ColumnPosition
        /// (0-based; past the end appends), or FieldName's column is retitled. Unknown fields throw.
        /// </summary>
        public bool TableEditEx(object Name, object TaskTable, object Create = null, object OverwriteExisting = null, object NewName = null,
            object FieldName = null, object NewFieldName = null, object Title = null, object Width = null, object Align = null,
            object ShowInMenu = null, object LockFirstColumn = null, object DateFormat = null, object RowHeight = null,
            object ColumnPosition = null, object AlignTitle = null, object HeaderAutoRowHeightAdjustment = null, object WrapText = null)
        {
            // TaskTable, NewName, ShowInMenu, LockFirstColumn, DateFormat, RowHeight, AlignTitle,
            // HeaderAutoRowHeightAdjustment and WrapText are ignored here. This means TaskTable
            // does not pick between task and resource tables as it does in the host.
            var p = RequireProject();
            string tableName = Convert.ToString(Name, CultureInfo.InvariantCulture);
            var table = p.TableList.FirstOrDefault(t => string.Equals(t.Name, tableName, StringComparison.OrdinalIgnoreCase));
            if (Truthy(Create))
            {
                if (table != null && !Truthy(OverwriteExisting)) throw new InvalidOperationException("The table \"" + tableName + "\" exists.");
                if (table == null)
                {
                    table = new Table(tableName);
                    p.TableList.Add(table);
                }
                table.Fields.Clear();
            }
            else if (table == null)
            {
                throw new ArgumentException("The table \"" + tableName + "\" does not exist.");
            }

            string title = Title == null || Title == Type.Missing ? string.Empty : Convert.ToString(Title, CultureInfo.InvariantCulture);
            int width = Width == null || Width == Type.Missing ? 10 : Convert.ToInt32(Width, CultureInfo.InvariantCulture);
            var align = Align == null || Align == Type.Missing ? PjAlignment.pjLeft : (PjAlignment)Convert.ToInt32(Align, CultureInfo.InvariantCulture);
            if (NewFieldName != null && NewFieldName != Type.Missing)
            {
                string field = RequireField(p, NewFieldName);
                int position = ColumnPosition == null || ColumnPosition == Type.Missing ? table.Fields.Count : Convert.ToInt32(ColumnPosition, CultureInfo.InvariantCulture);
                position = Math.Max(0, Math.Min(table.Fields.Count, position));
                table.Fields.Insert(position, new TableField(field, title, width, align));
            }
            else if (FieldName != null && FieldName != Type.Missing)
            {
                string field = RequireField(p, FieldName);
                var column = table.Fields.FirstOrDefault(f => string.Equals(f.FieldName, field, StringComparison.OrdinalIgnoreCase))
                    ?? throw new ArgumentException("The table has no column " + field + ".");
                column.Title = title;
                column.Width = width;
                column.AlignData = align;
            }
            p.Saved = false;
            return true;
        }

        // ----- what the projects raise through the application -----

        internal bool RaiseBeforeTaskChange(Task task, PjField field, object newValue)
        {
            bool cancel = false;
            ProjectBeforeTaskChange?.Invoke(task, field, newValue, ref cancel);
            return cancel;
        }

        internal void RaiseCalculate(Project project)
        {
            ProjectCalculate?.Invoke(project);
        }

        private void RaiseWindowActivate(Project project)
        {
            WindowActivate?.Invoke(new Window(project));
        }

        private bool Select(List<Task> tasks, List<string> fields)
        {
            _selectedTasks.Clear();
            _selectedTasks.AddRange(tasks);
            _selectedFields.Clear();
            _selectedFields.AddRange(fields);
            var p = ActiveProject;
            WindowSelectionChange?.Invoke(new Window(p), new Selection(p, tasks.ToList()), null);
            return true;
        }

        private Project RequireProject()
        {
            return ActiveProject ?? throw new InvalidOperationException("No project is open.");
        }

        private static string RequireField(Project p, object column)
        {
            string name = Convert.ToString(column, CultureInfo.InvariantCulture);
            if (!ProjectValues.TryFindField(name, p.AliasMap(), out _)) throw new ArgumentException("The field \"" + name + "\" does not exist.");
            return name;
        }

        /// <summary>A cell can only be selected in a column that the current table shows.</summary>
        private static string RequireShownField(Project p, object column)
        {
            string name = RequireField(p, column);
            var aliases = p.AliasMap();
            ProjectValues.TryFindField(name, aliases, out var field);
            string shown = p.TableFieldNames().FirstOrDefault(n => ProjectValues.TryFindField(n, aliases, out var f) && f == field);
            return shown ?? throw new ArgumentException("The current table has no column \"" + name + "\".");
        }

        private List<Task> RowsFrom(Project p, object row, object rowRelative, object height)
        {
            int start;
            if (Truthy(rowRelative))
            {
                int current = _selectedTasks.Count > 0 ? p.TaskList.IndexOf(_selectedTasks[0]) + 1 : 1;
                start = current + (row == null || row == Type.Missing ? 0 : Convert.ToInt32(row, CultureInfo.InvariantCulture));
            }
            else
            {
                start = row == null || row == Type.Missing ? 1 : Convert.ToInt32(row, CultureInfo.InvariantCulture);
            }
            if (start < 1 || start > p.TaskList.Count) throw new ArgumentOutOfRangeException(nameof(row), "No row " + start + ".");
            int extra = height == null || height == Type.Missing ? 0 : Convert.ToInt32(height, CultureInfo.InvariantCulture);
            int end = Math.Min(p.TaskList.Count, start + Math.Max(0, extra));
            return p.TaskList.GetRange(start - 1, end - start + 1);
        }

        private static List<string> ColumnsFrom(Project p, string column, object additional)
        {
            var columns = new List<string> { column };
            int extra = additional == null || additional == Type.Missing ? 0 : Convert.ToInt32(additional, CultureInfo.InvariantCulture);
            var names = p.TableFieldNames();
            int at = names.FindIndex(n => string.Equals(n, column, StringComparison.OrdinalIgnoreCase));
            for (int i = 1; i <= extra && at >= 0 && at + i < names.Count; i++)
            {
                columns.Add(names[at + i]);
            }
            return columns;
        }

        private static bool Truthy(object value)
        {
            return value != null && value != Type.Missing && Convert.ToBoolean(value, CultureInfo.InvariantCulture);
        }

        private static int Compare(string a, string b)
        {
            if (double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out var x) && double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
                return x.CompareTo(y);
            return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
