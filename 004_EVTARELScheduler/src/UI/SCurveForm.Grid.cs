/*
 * Members of SCurveForm that its other files call: the shared fonts and outline palette, the
 * toolbar layout hook, copying and selecting period-table cells, finding and showing the status
 * date column, picking a period from the chart, and the boundaries shared by all scopes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using EVTAREL.Scheduler.Calculations;

namespace EVTAREL.Scheduler.UI
{
    public partial class SCurveForm
    {
        private static readonly Font FontUi75Bold = new Font("Segoe UI", 7.5F, FontStyle.Bold);
        private static readonly Font FontUi8Bold = new Font("Segoe UI", 8F, FontStyle.Bold);
        private static readonly Font FontUi8Regular = new Font("Segoe UI", 8F, FontStyle.Regular);
        private static readonly Font FontUi9Bold = new Font("Segoe UI", 9F, FontStyle.Bold);

        /// <summary>Series colours of the outline scopes, used in turn.</summary>
        private static readonly Color[] OutlinePalette =
        {
            Color.FromArgb(37, 99, 235), Color.FromArgb(22, 163, 74), Color.FromArgb(217, 119, 6), Color.FromArgb(220, 38, 38),
            Color.FromArgb(124, 58, 237), Color.FromArgb(8, 145, 178), Color.FromArgb(219, 39, 119), Color.FromArgb(101, 163, 13),
            Color.FromArgb(234, 88, 12), Color.FromArgb(71, 85, 105)
        };

        /// <summary>The toolbar layout built by CreateControlsPanel (wide or compact by width).</summary>
        private Action<int, float> _layoutToolbar;

        private void ApplyToolbarLayout()
        {
            // Does nothing until CreateControlsPanel has assigned _layoutToolbar, and passes it
            // the current client width and this form's DPI scale factor.
            _layoutToolbar?.Invoke(ClientSize.Width, WinFormsDpiHelper.GetScaleFactor(this));
        }

        /// <summary>The period column of the status date: the last point on or before it (-1 when none).</summary>
        private int FindStatusDateColumnIndex()
        {
            if (result?.Points == null || result.Points.Count == 0) return -1;
            // The loop does not stop early, so the last qualifying point in list order wins. For
            // example, points dated 1, 8 and 15 March with a status date of 10 March give index 1.
            // Null points are skipped, and times of day are ignored on both sides.
            int index = -1;
            for (int i = 0; i < result.Points.Count; i++)
            {
                if (result.Points[i] != null && result.Points[i].Date.Date <= result.StatusDate.Date) index = i;
            }
            return index;
        }

        private void SelectStatusDateColumn() => SelectStatusDateColumn(progressGrid);

        private void SelectStatusDateColumn(DataGridView grid)
        {
            // An empty or disposed grid is left alone, so this can be called while the table is
            // being rebuilt or torn down.
            if (grid == null || grid.IsDisposed || grid.Rows.Count == 0) return;
            int column = FindStatusDateColumnIndex();
            // The index comes from result.Points rather than from the grid, so it is checked
            // against the grid's own column count before any cell is touched.
            if (column < 0 || column >= grid.Columns.Count) return;
            grid.ClearSelection();
            foreach (DataGridViewRow row in grid.Rows) row.Cells[column].Selected = true;
            // If the grid refuses to move its current cell, the exception is swallowed and the
            // column selection made above still stands.
            try { grid.CurrentCell = grid.Rows[0].Cells[column]; } catch (InvalidOperationException) { }
            EnsureColumnVisible(column, grid);
        }

        private static void EnsureColumnVisible(int columnIndex, DataGridView grid)
        {
            if (grid == null || columnIndex < 0 || columnIndex >= grid.Columns.Count) return;
            try
            {
                // Scrolls only when the column is off screen. The two catch clauses let a refused
                // scroll leave the grid as it was.
                if (!grid.Columns[columnIndex].Displayed) grid.FirstDisplayedScrollingColumnIndex = columnIndex;
            }
            catch (InvalidOperationException) { }
            catch (ArgumentOutOfRangeException) { }
        }

        private void SelectAllGridCells()
        {
            progressGrid?.SelectAll();
        }

        /// <summary>The selected cells as tab-separated rows (the smallest rectangle holding them).</summary>
        private void CopySelectedCellsToClipboard(bool includeRowHeaders)
        {
            var grid = progressGrid;
            if (grid == null || grid.SelectedCells.Count == 0) return;
            var cells = grid.SelectedCells.Cast<DataGridViewCell>().ToList();
            // The copied block is the bounding rectangle of the selection. For example, selected
            // cells at (row 2, col 1) and (row 4, col 3) give rows 2–4 and columns 1–3. Unselected
            // cells inside the rectangle become empty fields, so the columns stay aligned when
            // pasted.
            int minRow = cells.Min(c => c.RowIndex), maxRow = cells.Max(c => c.RowIndex);
            int minCol = cells.Min(c => c.ColumnIndex), maxCol = cells.Max(c => c.ColumnIndex);
            var text = new StringBuilder();
            // The leading tab leaves an empty corner cell above the row-header column, but only
            // when row headers are copied.
            text.Append(includeRowHeaders ? "\t" : string.Empty);
            text.AppendLine(string.Join("\t", Enumerable.Range(minCol, maxCol - minCol + 1).Select(c => grid.Columns[c].HeaderText)));
            for (int r = minRow; r <= maxRow; r++)
            {
                var row = grid.Rows[r];
                if (includeRowHeaders) text.Append(Convert.ToString(row.HeaderCell.Value)).Append('\t');
                text.AppendLine(string.Join("\t", Enumerable.Range(minCol, maxCol - minCol + 1)
                    .Select(c => row.Cells[c].Selected ? Convert.ToString(row.Cells[c].FormattedValue) : string.Empty)));
            }
            SetClipboardText(text.ToString());
        }

        private void CopyEntireTableToClipboard()
        {
            var grid = progressGrid;
            if (grid == null || grid.Rows.Count == 0) return;
            var text = new StringBuilder();
            // Always includes row headers. It walks every row in the collection, so rows hidden by
            // a collapsed table are copied too.
            text.Append('\t').AppendLine(string.Join("\t", grid.Columns.Cast<DataGridViewColumn>().Select(c => c.HeaderText)));
            foreach (DataGridViewRow row in grid.Rows)
            {
                text.Append(Convert.ToString(row.HeaderCell.Value)).Append('\t');
                text.AppendLine(string.Join("\t", row.Cells.Cast<DataGridViewCell>().Select(c => Convert.ToString(c.FormattedValue))));
            }
            SetClipboardText(text.ToString());
        }

        private void SetClipboardText(string text)
        {
            try
            {
                // Clipboard errors are reported in an error toast shown for 3000 ms instead of
                // being thrown to the caller. Success shows a toast for 1800 ms.
                Clipboard.SetText(text);
                EvtarelCornerToast.ShowSuccess("Copied", "The table cells are on the clipboard.", this, 1800);
            }
            catch (Exception ex)
            {
                EvtarelCornerToast.ShowError("Copy failed", ex.Message, this, 3000);
            }
        }

        /// <summary>A click on a column header selects the whole period column.</summary>
        private void ProgressGrid_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            var grid = sender as DataGridView;
            // Acts only on column-header clicks: a row index of -1 is the header row, and a column
            // index of -1 is the row-header column.
            if (grid == null || e.ColumnIndex < 0 || e.RowIndex >= 0) return;
            grid.ClearSelection();
            foreach (DataGridViewRow row in grid.Rows) row.Cells[e.ColumnIndex].Selected = true;
        }

        /// <summary>A right-click keeps a multi-cell selection, or selects the clicked cell alone.</summary>
        private void ProgressGrid_CellMouseDown(object sender, DataGridViewCellMouseEventArgs e)
        {
            var grid = sender as DataGridView;
            if (grid == null || e.Button != MouseButtons.Right || e.RowIndex < 0 || e.ColumnIndex < 0) return;
            var cell = grid.Rows[e.RowIndex].Cells[e.ColumnIndex];
            // Keeps an existing selection that includes the clicked cell, so a right-click copy
            // acts on the whole selection rather than one cell.
            if (!cell.Selected)
            {
                grid.ClearSelection();
                cell.Selected = true;
            }
        }

        private void ProgressGrid_RowHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            var grid = sender as DataGridView;
            if (grid == null || e.RowIndex < 0) return;
            // With Ctrl held, the clicked row is added to the current selection; otherwise it
            // replaces the selection.
            if ((ModifierKeys & Keys.Control) == 0) grid.ClearSelection();
            foreach (DataGridViewCell cell in grid.Rows[e.RowIndex].Cells) cell.Selected = true;
        }

        private void ProgressGrid_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.C)
            {
                // Ctrl+Shift+C also copies row headers. Marking the key as handled keeps the grid
                // from running its own copy.
                CopySelectedCellsToClipboard(e.Shift);
                e.Handled = true;
            }
            else if (e.Control && e.KeyCode == Keys.A)
            {
                SelectAllGridCells();
                e.Handled = true;
            }
        }

        /// <summary>A click on the chart selects the period column nearest to it in the table.</summary>
        private void Chart_MouseDown(object sender, MouseEventArgs e)
        {
            var control = sender as Control;
            if (control == null || e.Button != MouseButtons.Left || result?.Points == null || result.Points.Count == 0 || progressGrid == null) return;
            // The column count can differ from the point count, so the smaller of the two bounds
            // the index.
            int count = Math.Min(result.Points.Count, progressGrid.Columns.Count);
            if (count == 0) return;
            // The click's x position is clamped to the 0–1 fraction of the control's width, and
            // Math.Max(1, …) avoids dividing by zero. The fraction is then scaled to a column and
            // rounded to even. For example, x = 300 on a 600 px wide chart with 12 columns gives
            // 0.5 × 11 = 5.5, which rounds to column 6.
            int index = (int)Math.Round(Math.Max(0, Math.Min(1, (double)e.X / Math.Max(1, control.Width))) * (count - 1));
            progressGrid.ClearSelection();
            foreach (DataGridViewRow row in progressGrid.Rows) row.Cells[index].Selected = true;
            EnsureColumnVisible(index, progressGrid);
        }

        /// <summary>
        /// The whole project's period boundaries for the toolbar's settings, so every scope is
        /// calculated on the same dates; null (each scope its own) unless asked or in all-scopes mode.
        /// </summary>
        private List<DateTime> GetSharedPeriodBoundaries(bool forceShared)
        {
            // Returns null unless sharing is forced or all-scopes mode is on, and also whenever
            // the snapshot or result is missing.
            if (!(forceShared || isAllScopesMode) || snapshot == null || result == null) return null;
            var boundaries = new SCurveCalculator().GetPeriodBoundaries(snapshot, result.StatusDate, GetSelectedFrequency(), GetSelectedWeeklyAnchor(), GetSelectedMonthlyAnchor());
            // An empty boundary list is turned into null, which means the same as not sharing:
            // each scope calculates its own periods.
            return boundaries.Count > 0 ? boundaries : null;
        }
    }
}
