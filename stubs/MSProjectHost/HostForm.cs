// Example host for the EVTAREL Scheduler add-in over the MS Project stand-in (not MS Project): the
// host window. The add-in's ribbon tab is shown as buttons, the active project as its current task
// table (the columns of the table the add-in applies, with the cell formatting it writes); selecting
// a row selects the task in the host, Save and Calculate do what the host's commands do.
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using EVTAREL.Scheduler;
using Microsoft.Office.Interop.MSProject;
using Microsoft.Office.Tools.Ribbon;

namespace MSProjectHost
{
    internal sealed class HostForm : Form
    {
        private readonly ApplicationClass _app;
        private readonly ThisAddIn _addIn;
        private readonly FlowLayoutPanel _ribbon = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4) };
        private readonly DataGridView _grid = new DataGridView
        {
            Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, RowHeadersVisible = false,
            BackgroundColor = Color.White, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells,
        };
        private readonly ToolStripStatusLabel _status = new ToolStripStatusLabel();
        private bool _syncing;

        public HostForm(ApplicationClass app, ThisAddIn addIn)
        {
            _app = app;
            _addIn = addIn;
            Text = "MS Project stand-in";
            ClientSize = new Size(1200, 700);

            var tools = new ToolStrip();
            tools.Items.Add("Save", null, (s, e) => Run(() => _app.FileSave()));
            tools.Items.Add("Calculate", null, (s, e) => Run(() => _app.CalculateProject()));
            var statusStrip = new StatusStrip();
            statusStrip.Items.Add(_status);
            Controls.Add(_grid);
            Controls.Add(_ribbon);
            Controls.Add(tools);
            Controls.Add(statusStrip);

            _grid.SelectionChanged += (s, e) => SelectInHost();
            _app.ProjectCalculate += pj => RefreshTable();
            _app.WindowActivate += w => RefreshTable();
            _app.WindowSelectionChange += (w, sel, type) => ShowSelection(sel);
            _app.QuitRequested += (s, e) => BeginInvoke(new Action(Close));
            _app.ActivateRequested += (s, e) => Activate();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            RefreshTable();
            Run(() => _addIn.OnStartup());
            BuildRibbon();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            Run(() => _addIn.OnShutdown());
            base.OnFormClosing(e);
        }

        /// <summary>One box per ribbon group, one button per ribbon button; a click raises the button's Click.</summary>
        private void BuildRibbon()
        {
            _ribbon.Controls.Clear();
            var ribbon = _addIn.Ribbon;
            if (ribbon == null) return;
            foreach (var tab in ribbon.Tabs)
            {
                foreach (var group in tab.Groups)
                {
                    var box = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(2) };
                    box.Controls.Add(new Label { Text = group.Label, AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(4, 8, 4, 4) });
                    foreach (var button in group.Items)
                    {
                        var b = new Button { Text = button.Label, AutoSize = true, Tag = button };
                        b.Click += (s, e) => Run(() => ((RibbonButton)((Button)s).Tag).PerformClick());
                        box.Controls.Add(b);
                    }
                    _ribbon.Controls.Add(box);
                }
            }
        }

        /// <summary>Shows the active project's current table: its columns, one row per task.</summary>
        private void RefreshTable()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(RefreshTable));
                return;
            }
            var project = _app.ActiveProject;
            _syncing = true;
            try
            {
                _grid.Rows.Clear();
                _grid.Columns.Clear();
                if (project == null) return;
                var fields = project.TaskTables[project.CurrentTable].TableFields.Cast<TableField>().ToList();
                foreach (var f in fields)
                {
                    _grid.Columns.Add(f.FieldName, string.IsNullOrEmpty(f.Title) ? f.FieldName : f.Title);
                }
                foreach (Task task in project.Tasks)
                {
                    int row = _grid.Rows.Add();
                    _grid.Rows[row].Tag = task;
                    for (int c = 0; c < fields.Count; c++)
                    {
                        var cell = _grid.Rows[row].Cells[c];
                        cell.Value = CellText(task, fields[c].FieldName);
                        if (project.CellFormats.TryGetValue(Tuple.Create(task.UniqueID, fields[c].FieldName.ToLowerInvariant()), out var format))
                        {
                            if (format.Color.HasValue) cell.Style.ForeColor = ColorTranslator.FromOle(format.Color.Value);
                            if (format.CellColor.HasValue) cell.Style.BackColor = ColorTranslator.FromOle(format.CellColor.Value);
                            if (format.Bold) cell.Style.Font = new Font(_grid.Font, FontStyle.Bold);
                        }
                    }
                    if ((bool)task.Summary) _grid.Rows[row].DefaultCellStyle.Font = new Font(_grid.Font, FontStyle.Bold);
                }
                var selected = _app.ActiveSelection?.Tasks.Cast<Task>().FirstOrDefault();
                foreach (DataGridViewRow row in _grid.Rows)
                {
                    row.Selected = ReferenceEquals(row.Tag, selected);
                }
                _status.Text = string.Format("{0}   view: {1}   table: {2}   status date: {3}   {4}",
                    project.FullName, project.CurrentView, project.CurrentTable, project.Status.HasValue ? project.Status.Value.ToString("yyyy-MM-dd") : "NA", project.Saved ? "saved" : "unsaved");
            }
            finally
            {
                _syncing = false;
            }
        }

        private string CellText(Task task, string fieldName)
        {
            try
            {
                string text = task.GetField(_app.FieldNameToFieldConstant(fieldName, PjFieldType.pjTask));
                return fieldName == "Name" ? new string(' ', 3 * Math.Max(0, task.OutlineLevel - 1)) + text : text;
            }
            catch (ArgumentException)
            {
                return string.Empty;
            }
        }

        private void SelectInHost()
        {
            if (_syncing || _grid.SelectedRows.Count == 0 || !(_grid.SelectedRows[0].Tag is Task task)) return;
            Run(() => _app.SelectRow(task.ID, false));
        }

        private void ShowSelection(Selection selection)
        {
            if (_syncing || selection == null || selection.Tasks.Count == 0) return;
            var task = selection.Tasks[1];
            _syncing = true;
            try
            {
                foreach (DataGridViewRow row in _grid.Rows)
                {
                    row.Selected = ReferenceEquals(row.Tag, task);
                }
            }
            finally
            {
                _syncing = false;
            }
        }

        /// <summary>Runs a host command or an add-in call; a failure is shown, as the host shows an add-in's error.</summary>
        private void Run(Action action)
        {
            try
            {
                action();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(this, ex.Message, "MS Project stand-in", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            RefreshTable();
        }
    }
}
