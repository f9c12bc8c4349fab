// Stand-in for the MS Project host (not MS Project): task tables (named lists of columns), the
// selection and the active cell. Views are names bound to a table; applying one is recorded on
// the project (CurrentView, CurrentTable), nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Microsoft.Office.Interop.MSProject
{
    public class Table
    {
        internal readonly List<TableField> Fields = new List<TableField>();

        internal Table(string name, IEnumerable<string> fieldNames = null)
        {
            Name = name;
            foreach (var f in fieldNames ?? Enumerable.Empty<string>())
            {
                Fields.Add(new TableField(f, string.Empty, 10, PjAlignment.pjLeft));
            }
        }

        internal string Name;

        public TableFields TableFields => new TableFields(Fields);
    }

    public class Tables : IEnumerable
    {
        private readonly List<Table> _list;

        internal Tables(List<Table> list)
        {
            _list = list;
        }

        /// <summary>A table by name or 1-based position; a name not held throws, as the host does.</summary>
        public Table this[object Index] => Index is string s
            ? _list.FirstOrDefault(t => string.Equals(t.Name, s, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException("No table named " + s + ".")
            : _list[Convert.ToInt32(Index, CultureInfo.InvariantCulture) - 1];

        public IEnumerator GetEnumerator() => _list.ToList().GetEnumerator();
    }

    /// <summary>One column of a table: its field, title (empty shows the field's name), width and alignment.</summary>
    public class TableField
    {
        internal TableField(string field, string title, int width, PjAlignment alignment)
        {
            FieldName = field;
            Title = title;
            Width = width;
            AlignData = alignment;
        }

        public string FieldName { get; }
        public string Title { get; internal set; }
        internal int Width;
        internal PjAlignment AlignData;
    }

    public class TableFields : IEnumerable
    {
        private readonly List<TableField> _list;

        internal TableFields(List<TableField> list)
        {
            _list = list;
        }

        public int Count => _list.Count;

        public TableField this[object Index] => _list[Convert.ToInt32(Index, CultureInfo.InvariantCulture) - 1];

        public IEnumerator GetEnumerator() => _list.ToList().GetEnumerator();
    }

    /// <summary>The selected rows of the active project.</summary>
    public class Selection
    {
        private readonly Project _project;
        private readonly List<Task> _tasks;

        internal Selection(Project project, List<Task> tasks)
        {
            _project = project;
            _tasks = tasks;
        }

        public Tasks Tasks => new Tasks(_project, _tasks.ToList());
    }

    /// <summary>The active cell; the add-in reads its task.</summary>
    public class Cell
    {
        internal Cell(Task task)
        {
            Task = task;
        }

        public Task Task { get; }
    }

    /// <summary>The window of a project (the host's selection and window events carry it).</summary>
    public class Window
    {
        internal Window(Project project)
        {
            ActiveProject = project;
        }

        public Project ActiveProject { get; }
    }
}
