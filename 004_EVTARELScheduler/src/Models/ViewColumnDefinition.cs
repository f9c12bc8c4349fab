/*
 * Plain data holder for one diagram column: its source field, header text, pixel width, and the MS
 * Project alignment used for cell text.
 */
using Microsoft.Office.Interop.MSProject;

namespace EVTAREL.Scheduler.Models
{
    /// <summary>
    /// Defines a column for unified diagram views.
    /// Columns are width-based: first N task columns get fixed pixel widths,
    /// remaining space goes to the last (Position) column for stacked text layout.
    /// </summary>
    public class ViewColumnDefinition
    {
        /// <summary>
        /// XER/MPP field name (e.g., "TASK_NAME", "PRED_COMMENT", "PredComment").
        /// Empty string means no data source — column will be blank.
        /// </summary>
        public string FieldName { get; set; }

        /// <summary>
        /// Display title shown in column header.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Column width in pixels. First N task columns get this fixed width.
        /// The last column (Position) absorbs all remaining space.
        /// </summary>
        public int Width { get; set; }

        /// <summary>
        /// Text alignment within the cell.
        /// </summary>
        public PjAlignment Alignment { get; set; }

        /// <summary>
        /// Alignment falls back to pjLeft when omitted. All four values are stored exactly as
        /// given, with no checks for null names or for the range of the width.
        /// </summary>
        public ViewColumnDefinition(string fieldName, string title, int width, PjAlignment alignment = PjAlignment.pjLeft)
        {
            FieldName = fieldName;
            Title = title;
            Width = width;
            Alignment = alignment;
        }
    }
}
