/*
 * The small floating call window of the task pane. ShowCall opens it and starts the EVTAREL
 * Screencast helper with the call's arguments (the bearer token goes over standard input, never
 * on the command line); the window shows who is called and, on hang-up, asks the helper over its
 * call pipe to end the call (it tells the other side), ending it only if it does not go.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using EVTAREL.Scheduler.Services;

namespace EVTAREL.Scheduler.UI
{
    /// <summary>
    /// A top-most tool window that owns at most one helper process per call; closing it for any
    /// reason runs the hang-up logic in OnFormClosed.
    /// </summary>
    public class EVTARELCallFloatingForm : Form
    {
        private readonly Label _status;
        /// <summary>
        /// Stays null when the helper is not installed or fails to start; OnFormClosed checks for
        /// that.
        /// </summary>
        private Process _helper;
        /// <summary>
        /// The room id, kept so the stop request can build the helper's pipe name.
        /// </summary>
        private string _callId;

        private EVTARELCallFloatingForm(string title, string subtitle)
        {
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            Text = "EVTAREL Call";
            TopMost = true;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = EvtarelDesignTokens.GreyElevated;
            ClientSize = new Size(300, 128);
            Controls.Add(new Label { Text = title, Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold), Location = new Point(14, 10), Size = new Size(272, 22), AutoEllipsis = true });
            Controls.Add(new Label { Text = subtitle, ForeColor = EvtarelDesignTokens.GreySubtext, Location = new Point(14, 34), Size = new Size(272, 18), AutoEllipsis = true });
            _status = new Label { ForeColor = EvtarelDesignTokens.GreySubtext, Location = new Point(14, 56), Size = new Size(272, 18), AutoEllipsis = true };
            Controls.Add(_status);
            var hangUp = new PillButton
            {
                Text = "Hang up",
                Location = new Point(186, 86),
                Size = new Size(100, 30),
                NormalBackColor = Color.FromArgb(220, 38, 38),
                HoverBackColor = Color.FromArgb(185, 28, 28),
                PressedBackColor = Color.FromArgb(153, 27, 27)
            };
            // Hang-up only closes the form, so closing with the title-bar X ends the call the same
            // way.
            hangUp.Click += (s, e) => Close();
            Controls.Add(hangUp);
            var area = Screen.PrimaryScreen.WorkingArea;
            // Places the window 24 pixels in from the top-right corner of the primary screen's
            // working area.
            Location = new Point(area.Right - Width - 24, area.Top + 24);
        }

        /// <summary>Opens the call window and starts the Screencast helper for the call.</summary>
        public static EVTARELCallFloatingForm ShowCall(
            string roomId,
            string userDisplay,
            string role,
            string username,
            string taskName,
            string taskWbs,
            string taskId,
            string projectFile,
            bool isVideo,
            bool isCaller,
            string targetUsername,
            bool isGroup)
        {
            // With no task name the role is shown; otherwise WBS and name are joined and trimmed,
            // e.g. "1.2.3 Pour slab", or just "Pour slab" when WBS is null.
            string subtitle = string.IsNullOrWhiteSpace(taskName) ? (role ?? string.Empty) : ((taskWbs ?? string.Empty) + " " + taskName).Trim();
            // The title prefers the display name, then the target user, then "Call".
            var form = new EVTARELCallFloatingForm((isVideo ? "📹 " : "📞 ") + (userDisplay ?? targetUsername ?? "Call"), subtitle);
            // Shown before the helper starts so the status messages set by StartHelper are
            // visible.
            form.Show();
            form.StartHelper(roomId, username, taskName, taskWbs, taskId, projectFile, isVideo, isCaller, targetUsername, isGroup);
            return form;
        }

        private void StartHelper(string roomId, string username, string taskName, string taskWbs, string taskId, string projectFile,
            bool isVideo, bool isCaller, string targetUsername, bool isGroup)
        {
            _callId = roomId;
            string exe = EVTARELTaskPaneControl.FindSuiteExecutable("EVTAREL.Screencast.exe");
            if (exe == null)
            {
                _status.Text = "EVTAREL Screencast is not installed.";
                return;
            }
            var auth = CloudSyncApiClient.GetEffectiveAuth();
            // Screencast signs into the call as the account (the pane's callers hand in the name they show).
            string account = LicenseService.GetDesktopUsername();
            var args = new List<string>
            {
                "--call-id=" + Quote(roomId),
                "--username=" + Quote(string.IsNullOrWhiteSpace(account) ? username : account),
                "--target-user=" + Quote(targetUsername),
                "--task-id=" + Quote(taskId),
                "--task-name=" + Quote(taskName),
                "--wbs=" + Quote(taskWbs),
                "--project=" + Quote(Path.GetFileName(projectFile ?? string.Empty)),
                "--initiator=" + (isCaller ? "true" : "false"),
                "--server=" + Quote(auth.Item1),
                "--host-pid=" + Process.GetCurrentProcess().Id,
                "--token-stdin",
                isVideo ? "--webcam" : "--audio-only"
            };
            if (isGroup) args.Add("--group-call");
            try
            {
                // UseShellExecute must be false for standard input to be redirected; the working
                // directory is the helper's own folder.
                _helper = Process.Start(new ProcessStartInfo(exe, string.Join(" ", args))
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    WorkingDirectory = Path.GetDirectoryName(exe)
                });
                if (_helper != null)
                {
                    // The token is written as one line and standard input is then closed, so the
                    // helper reads it and then reaches end of input; a null token sends an empty
                    // line.
                    _helper.StandardInput.WriteLine(auth.Item2 ?? string.Empty);
                    _helper.StandardInput.Close();
                    _status.Text = isCaller ? "Calling…" : "Connecting…";
                }
            }
            catch (Exception ex)
            {
                _status.Text = "Could not start the call: " + ex.Message;
            }
        }

        private static string Quote(string value)
        {
            // Double quotes become single quotes, and a value with a space is wrapped in quotes:
            // Pour "A" slab becomes "Pour 'A' slab".
            string v = (value ?? string.Empty).Replace("\"", "'");
            return v.IndexOf(' ') >= 0 ? "\"" + v + "\"" : v;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The stop runs on the thread pool so closing does not block the UI; the pipe connect
            // and the exit wait can take up to 6.5 seconds.
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // If the helper is still running, STOP_CALL is sent; when no pipe accepts it,
                    // or the helper has not exited within 5 seconds, the process is killed.
                    // Exceptions, such as the process exiting between checks, are ignored.
                    if (_helper != null && !_helper.HasExited && !(SendStopCall(_callId) && _helper.WaitForExit(5000))) _helper.Kill();
                }
                catch { }
            });
            base.OnFormClosed(e);
        }

        /// <summary>STOP_CALL on the helper's call pipe, named as Screencast names it; false when none listens.</summary>
        private static bool SendStopCall(string callId)
        {
            try
            {
                // Characters other than letters, digits, underscore and dash become underscores,
                // so "room 7/a" gives "room_7_a"; the name part is then cut to 96 characters.
                string id = Regex.Replace((callId ?? string.Empty).Trim(), "[^A-Za-z0-9_-]", "_");
                using (var pipe = new NamedPipeClientStream(".", "EVTAREL_Screencast_IPC_" + id.Substring(0, Math.Min(96, id.Length)), PipeDirection.Out))
                {
                    // Waits up to 1.5 seconds for a listener; a timeout throws and the method
                    // returns false.
                    pipe.Connect(1500);
                    // The command is newline-terminated UTF-8.
                    var bytes = Encoding.UTF8.GetBytes("STOP_CALL\n");
                    pipe.Write(bytes, 0, bytes.Length);
                    pipe.Flush();
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>An outline level in the S-curve toolbar's level box.</summary>
    public class OutlineLevelComboItem
    {
        public OutlineLevelComboItem(EVTAREL.Scheduler.Calculations.OutlineLevelSummary summary)
        {
            // A null summary gives level 0 and a scope count of 0.
            Level = summary?.Level ?? 0;
            ScopeCount = summary?.ScopeCount ?? 0;
        }

        public int Level { get; }
        public int ScopeCount { get; }

        /// <summary>
        /// Shown in the box as, for example, "Level 2 (14)".
        /// </summary>
        public override string ToString() => "Level " + Level + " (" + ScopeCount + ")";
    }
}
