/*
 * The add-in's ribbon tab. Its buttons start the jobs that only a ribbon can start (health audit,
 * S-curve, look-ahead, leaf-task workbook, variance colouring, reset to the standard Gantt, cloud
 * history, settings, the task pane) and forward the pane's publish and pull buttons.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.Office.Tools.Ribbon;

namespace EVTAREL.Scheduler
{
    public partial class EVTARELSchedulerRibbon : RibbonBase
    {
        public EVTARELSchedulerRibbon(RibbonFactory factory) : base(factory)
        {
            InitializeComponent();
        }

        /// <summary>Replaces characters a file name cannot hold with '_' and trims dots and spaces.</summary>
        public static string SanitizeFileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "Project";
            var invalid = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(name.Length);
            foreach (char c in name.Trim())
            {
                sb.Append(Array.IndexOf(invalid, c) >= 0 || c == ':' || c == '*' || c == '?' ? '_' : c);
            }
            string cleaned = sb.ToString().Trim(' ', '.');
            return cleaned.Length == 0 ? "Project" : cleaned;
        }
    }
}
