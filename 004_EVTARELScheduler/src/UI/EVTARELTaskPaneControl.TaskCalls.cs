/*
 * Lets the user start a voice or video call about one scheduled task, either one to one or as a
 * project group call. InitiateOutgoingCall works out the task, preferring the open discussion and
 * falling back to the active cell. It then fetches team members and live group calls on a worker
 * thread and hands them to ShowCallContactMenu on the UI side. Each menu entry leads either to
 * ExecuteCall, which opens the caller window and sends a call request, or to ExecuteGroupCall,
 * which starts or joins a group room. The invitees for a new group call come from the
 * PromptGroupCallInvitees dialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using EVTAREL.Scheduler.Services;
using EVTAREL.Scheduler.Utilities;

namespace EVTAREL.Scheduler.UI
{
    public partial class EVTARELTaskPaneControl : UserControl
    {
        // ===================================================================
        // VOICE/VIDEO CALL ORCHESTRATION METHODS
        // ===================================================================

        private void InitiateOutgoingCall(bool isVideo)
        {
            // The discussion fields are copied into locals so that the menu and the background
            // fetch keep the task that was current when the button was pressed.
            string projectFile = _activeDiscussionProjectFile;
            string taskId = _activeDiscussionTaskId;
            string taskName = _activeDiscussionTaskName;
            string taskWbs = _activeDiscussionTaskWbs;
            // Stays null unless the task comes from the active cell. The open discussion supplies
            // no assignee, so the assignee ranking and the assignee fallback entry only take
            // effect in the active-cell case.
            string taskAssignee = null;

            if (string.IsNullOrWhiteSpace(taskId))
            {
                // The interop chain can throw, for example when no project is open. The empty
                // catch leaves taskId blank, so the toast below handles that case.
                try
                {
                    Microsoft.Office.Interop.MSProject.Task activeTask = Globals.ThisAddIn?.Application?.ActiveCell?.Task;
                    if (activeTask != null)
                    {
                        taskId = activeTask.ID.ToString();
                        taskName = activeTask.Name;
                        taskWbs = activeTask.WBS;
                        taskAssignee = activeTask.ResourceNames;

                        // A project file name held by the discussion wins. Otherwise the task's
                        // parent project name is used, and "schedule.mpp" is used when that name
                        // is null.
                        if (string.IsNullOrWhiteSpace(projectFile))
                        {
                            projectFile = activeTask.Parent?.Name ?? "schedule.mpp";
                        }
                    }
                }
                catch { }
            }

            if (string.IsNullOrWhiteSpace(taskId))
            {
                EvtarelCornerToast.ShowInfo(
                    "EVTAREL Scheduler",
                    "Please select an active task in MS Project before initiating a call.",
                    WindowWrapper.GetProjectWindow() ?? (IWin32Window)this,
                    3200);
                return;
            }

            // The menu later opens just under the button that matches the call type.
            Control anchorControl = isVideo ? btnVideoCall : btnVoiceCall;
            // Members and live group calls are kept per cloud folder, not per schedule file.
            string projectFolder = ResolveEffectiveCloudProjectFolder();

            // Fetch team members and active group calls in parallel, then pop-up selection menu
            System.Threading.Tasks.Task.Run(async () =>
            {
                System.Collections.Generic.List<TeamMemberDto> members = null;
                CloudSyncApiClient.ActiveGroupCallDto activeGroupCall = null;
                try
                {
                    // Passing false and two nulls asks for the project's members. The same cloud
                    // folder is used for both requests.
                    var membersTask = CloudSyncApiClient.GetTeamMembersAsync(
                        projectFolder,
                        null,
                        null,
                        false);
                    var groupTask = CloudSyncApiClient.GetActiveGroupCallsAsync(projectFolder, null, null);
                    await System.Threading.Tasks.Task.WhenAll(membersTask, groupTask);
                    members = membersTask.Result;
                    var nGroups = groupTask.Result;
                    // Only the first live group call is offered for joining, even if several are
                    // returned.
                    if (nGroups != null && nGroups.Count > 0) activeGroupCall = nGroups[0];
                }
                catch (Exception)
                {
                }

                // The menu is a control, so it is built inside SafeInvoke rather than on the pool
                // thread.
                SafeInvoke(() =>
                {
                    ShowCallContactMenu(members ?? new System.Collections.Generic.List<TeamMemberDto>(), taskAssignee, taskId, taskName, taskWbs, projectFile, isVideo, anchorControl, activeGroupCall);
                });
            });
        }

        private void ShowCallContactMenu(System.Collections.Generic.List<TeamMemberDto> members, string taskAssignee, string taskId, string taskName, string taskWbs, string projectFile, bool isVideo, Control anchorControl, CloudSyncApiClient.ActiveGroupCallDto activeGroupCall = null)
        {
            ContextMenuStrip callMenu = new ContextMenuStrip
            {
                Renderer = new ToolStripProfessionalRenderer(new EvtarelMenuColorTable()),
                BackColor = Color.White,
                ForeColor = Color.FromArgb(15, 23, 42),
                ShowImageMargin = false,
                Font = new Font("Segoe UI", 9F)
            };

            string callTypeLabel = isVideo ? "📹 Video Call" : "📞 Voice Call";
            // For example, WBS "1.2.3" and name "Design" give "[1.2.3] Design". With no WBS only
            // the name is shown.
            string headerText = string.IsNullOrWhiteSpace(taskWbs) ? taskName : $"[{taskWbs}] {taskName}";

            var headerItem = new ToolStripMenuItem("── " + callTypeLabel + " • " + headerText + " ──")
            {
                Enabled = false,
                ForeColor = Color.FromArgb(100, 116, 139),
                Font = new Font("Segoe UI", 8F, FontStyle.Bold)
            };
            callMenu.Items.Add(headerItem);

            // Project Group Call options
            bool isProjectScope = !string.IsNullOrWhiteSpace(projectFile) &&
                                  !string.Equals(projectFile.Trim(), "NON_PROJECT", StringComparison.OrdinalIgnoreCase);
            // Drops the current user, matched either by the IsSelf flag or by username against the
            // display name. In project scope it also drops anyone who is neither a project member
            // nor an admin.
            var eligibleMembers = members.FindAll(m =>
                !m.IsSelf &&
                !string.Equals(m.Username, _currentUserNameDisplay, StringComparison.OrdinalIgnoreCase) &&
                (!isProjectScope || m.IsProjectMember || m.IsAdmin));

            // Orders members with task assignees first, then online before offline, then by
            // display name ignoring case. For example, an offline assignee still sorts above an
            // online non-assignee.
            eligibleMembers.Sort((a, b) =>
            {
                // Assignee matching is a case-insensitive substring test against the raw
                // ResourceNames text. If the assignee text is "Ben Ortiz,Kim", a member whose
                // DisplayName is "Kim" counts as an assignee.
                bool aAssignee = !string.IsNullOrWhiteSpace(taskAssignee) && (taskAssignee.IndexOf(a.DisplayName ?? a.Username, StringComparison.OrdinalIgnoreCase) >= 0 || taskAssignee.IndexOf(a.Username, StringComparison.OrdinalIgnoreCase) >= 0);
                bool bAssignee = !string.IsNullOrWhiteSpace(taskAssignee) && (taskAssignee.IndexOf(b.DisplayName ?? b.Username, StringComparison.OrdinalIgnoreCase) >= 0 || taskAssignee.IndexOf(b.Username, StringComparison.OrdinalIgnoreCase) >= 0);
                // true compares above false, so reversing the operands puts the assignee first.
                if (aAssignee != bAssignee) return bAssignee.CompareTo(aAssignee);
                if (a.Online != b.Online) return b.Online.CompareTo(a.Online);
                return string.Compare(a.DisplayName ?? a.Username, b.DisplayName ?? b.Username, StringComparison.OrdinalIgnoreCase);
            });

            // Whether this item joins or starts a call is fixed by what the fetch returned when
            // the menu was built, not when it is clicked.
            var groupCallItem = new ToolStripMenuItem(activeGroupCall != null ? string.Format("🟢 Join Live Project Group Call ({0} active)", activeGroupCall.ParticipantCount) : "👥 Start Project Group Call (Select Members)...")
            {
                ForeColor = activeGroupCall != null ? Color.FromArgb(5, 150, 105) : Color.FromArgb(2, 132, 199),
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                ToolTipText = "Choose project members to ring before starting voice conference + live screen sharing"
            };
            groupCallItem.Click += (s, e) =>
            {
                // Joining reuses the existing CallId as the room and sends no invitees.
                if (activeGroupCall != null)
                {
                    // Join existing group call
                    ExecuteGroupCall(activeGroupCall.CallId, taskId, taskName, taskWbs, projectFile, isVideo, isJoin: true, invitees: null);
                }
                else
                {
                    // Reaches the dialog with the already filtered, sorted eligible list. A cancel
                    // or an empty selection starts nothing.
                    var selectedMembers = PromptGroupCallInvitees(eligibleMembers, projectFile, isVideo);
                    if (selectedMembers != null && selectedMembers.Count > 0)
                    {
                        ExecuteGroupCall(null, taskId, taskName, taskWbs, projectFile, isVideo, isJoin: false, invitees: selectedMembers);
                    }
                }
            };
            callMenu.Items.Add(groupCallItem);

            callMenu.Items.Add(new ToolStripSeparator());

            // Members are listed one per entry. When none are eligible, the raw assignee text
            // becomes a single fallback entry instead.
            if (eligibleMembers.Count > 0)
            {
                foreach (var member in eligibleMembers)
                {
                    string onlineDot = member.Online ? "🟢 " : "⚪ ";
                    string assigneeSuffix = (!string.IsNullOrWhiteSpace(taskAssignee) &&
                                            (taskAssignee.IndexOf(member.DisplayName ?? member.Username, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                             taskAssignee.IndexOf(member.Username, StringComparison.OrdinalIgnoreCase) >= 0))
                                            ? " [★ Task Assignee]" : "";

                    var memberItem = new ToolStripMenuItem(onlineDot + member.DisplayName + assigneeSuffix)
                    {
                        ForeColor = member.Online ? Color.FromArgb(15, 23, 42) : Color.FromArgb(100, 116, 139),
                        ToolTipText = $"Call @{member.Username} - {(member.Online ? "Online" : "Offline")}"
                    };

                    memberItem.Click += (s, e) =>
                    {
                        // The foreach variable is captured per iteration, so each entry calls its
                        // own member.
                        ExecuteCall(member.Username, member.DisplayName, member.Role, taskId, taskName, taskWbs, projectFile, isVideo);
                    };
                    callMenu.Items.Add(memberItem);
                }
            }
            else if (!string.IsNullOrWhiteSpace(taskAssignee))
            {
                // The whole trimmed ResourceNames string is used as the username, even when it
                // lists several resources.
                string singleAssignee = taskAssignee.Trim();
                var assigneeItem = new ToolStripMenuItem("👤 Call Task Assignee: @" + singleAssignee)
                {
                    ForeColor = Color.FromArgb(2, 132, 199)
                };
                assigneeItem.Click += (s, e) =>
                {
                    ExecuteCall(singleAssignee, singleAssignee, "", taskId, taskName, taskWbs, projectFile, isVideo);
                };
                callMenu.Items.Add(assigneeItem);
            }

            callMenu.Items.Add(new ToolStripSeparator());

            var customItem = new ToolStripMenuItem("🔍 Enter custom username to call...")
            {
                ForeColor = Color.FromArgb(2, 132, 199)
            };
            customItem.Click += (s, e) =>
            {
                // The dialog is seeded with the assignee text. Whatever the user types is used as
                // both the username and the display name.
                using (var dlg = new PromptUsernameDialog(taskAssignee))
                {
                    var owner = WindowWrapper.GetProjectWindow();
                    if (WinFormsDpiHelper.ShowDialogOwned(dlg, owner) == DialogResult.OK && !string.IsNullOrWhiteSpace(dlg.InputText))
                    {
                        ExecuteCall(dlg.InputText, dlg.InputText, "", taskId, taskName, taskWbs, projectFile, isVideo);
                    }
                }
            };
            callMenu.Items.Add(customItem);

            // Opens the menu 2 pixels below the anchor button's bottom-left corner, or at the
            // mouse pointer when there is no anchor.
            Point menuLoc = anchorControl != null ? anchorControl.PointToScreen(new Point(0, anchorControl.Height + 2)) : Cursor.Position;
            var menuFonts = new[] { callMenu.Font, headerItem.Font, groupCallItem.Font };
            callMenu.Closed += (s, e) => BeginInvoke((Action)(() =>
            {
                callMenu.Dispose();
                foreach (var f in menuFonts) f.Dispose();
            }));
            callMenu.Show(menuLoc);
        }

        /// <summary>
        /// Opens the local caller window and then asks the sync service to ring one user. A blank
        /// callee username does nothing at all.
        /// </summary>
        private void ExecuteCall(string calleeUsername, string calleeDisplayName, string calleeRole, string taskId, string taskName, string taskWbs, string projectFile, bool isVideo)
        {
            if (string.IsNullOrWhiteSpace(calleeUsername)) return;

            // "call_" plus 32 hex digits is 37 characters. Cutting to 16 keeps "call_" and the
            // first 11 hex digits, so each call gets a new room id.
            string roomId = ("call_" + Guid.NewGuid().ToString("N")).Substring(0, 16);
            string calleeDisplay = !string.IsNullOrWhiteSpace(calleeDisplayName) ? calleeDisplayName : calleeUsername;
            string roleStr = calleeRole ?? "";
            // The caller is shown by display name, falling back to the Windows account name when
            // none is known.
            string callerDisplay = !string.IsNullOrWhiteSpace(_currentUserNameDisplay) ? _currentUserNameDisplay : Environment.UserName;

            // Open active calling floating modal UI locally first
            EVTARELCallFloatingForm.ShowCall(
                roomId: roomId,
                userDisplay: calleeDisplay,
                role: roleStr,
                username: callerDisplay,
                taskName: taskName,
                taskWbs: taskWbs,
                taskId: taskId,
                projectFile: projectFile,
                isVideo: isVideo,
                isCaller: true,
                targetUsername: calleeUsername,
                false);

            var addIn = Globals.ThisAddIn;
            if (addIn == null) return;

            var syncSvc = addIn.WebSocketSync;
            if (syncSvc == null) return;

            // Fire single call-request to target user.
            TaskExtensions.SafeFireAndForget(
                syncSvc.SendCallRequestAsync(roomId, calleeUsername, taskId, taskName, taskWbs, projectFile, isVideo),
                "SendCallRequest");
        }

        /// <summary>
        /// Builds a short, filesystem-style tag for group room ids from a project name. It
        /// lowercases the name, replaces every non-letter or non-digit with '_', trims underscores
        /// at both ends and keeps at most 14 characters.
        /// </summary>
        private static string SanitizeGroupKey(string projectFile)
        {
            if (string.IsNullOrWhiteSpace(projectFile)) return "proj";
            // For example, "Q3 Plan-v2.mpp" gives the stem "q3 plan-v2", which becomes
            // "q3_plan_v2".
            string stem = System.IO.Path.GetFileNameWithoutExtension(projectFile).ToLowerInvariant();
            var sb = new System.Text.StringBuilder();
            foreach (char c in stem) sb.Append(char.IsLetterOrDigit(c) ? c : '_');
            string s = sb.ToString().Trim('_');
            if (s.Length > 14) s = s.Substring(0, 14);
            // Blank input, or a name made only of symbols that trims to nothing, gives "proj".
            return string.IsNullOrWhiteSpace(s) ? "proj" : s;
        }

        /// <summary>
        /// Shows a modal checklist of candidates and returns the trimmed usernames that were
        /// ticked. It returns null when there are no candidates or when the dialog is not closed
        /// with OK.
        /// </summary>
        private List<string> PromptGroupCallInvitees(List<TeamMemberDto> candidates, string projectFile, bool isVideo)
        {
            if (candidates == null || candidates.Count == 0)
            {
                EvtarelCornerToast.ShowInfo(
                    "EVTAREL Group Call",
                    "No project members available to invite.",
                    WindowWrapper.GetProjectWindow() ?? (IWin32Window)this,
                    3200);
                return null;
            }

            // The normalized key is shown only in the header label. The candidates have already
            // been filtered by the caller.
            string projKey = CloudSyncApiClient.NormalizeDiscussionProjectKey(projectFile);
            using (var dlg = new Form
            {
                Text = "Select Members for " + (isVideo ? "Video" : "Voice") + " Group Call",
                Size = new System.Drawing.Size(410, 460),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                BackColor = System.Drawing.Color.FromArgb(248, 250, 252),
                ForeColor = System.Drawing.Color.FromArgb(15, 23, 42),
                Font = new System.Drawing.Font("Segoe UI", 9.5f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)))
            })
            {
                // Layout is suspended while the controls are created and added, then resumed just
                // before the dialog is shown.
                dlg.SuspendLayout();
                WinFormsDpiHelper.ConfigureDpiContainer(dlg);

                var lbl = new Label
                {
                    Text = "Project: " + projKey + "  ·  Pick members to ring (max 12)",
                    Location = new System.Drawing.Point(16, 14),
                    Size = new System.Drawing.Size(364, 22),
                    ForeColor = System.Drawing.Color.FromArgb(71, 85, 105),
                    Font = new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Regular)
                };

                var flatBtnOnline = new PillButton
                {
                    Text = "Online Only",
                    Location = new System.Drawing.Point(16, 42),
                    Size = new System.Drawing.Size(96, 28),
                    NormalBackColor = System.Drawing.Color.FromArgb(236, 253, 245),
                    HoverBackColor = System.Drawing.Color.FromArgb(209, 250, 229),
                    NormalForeColor = System.Drawing.Color.FromArgb(5, 150, 105),
                    BorderColor = System.Drawing.Color.FromArgb(167, 243, 208),
                    BorderWidth = 1.0F,
                    Font = new System.Drawing.Font("Segoe UI", 8.5f, System.Drawing.FontStyle.Bold)
                };
                var flatBtnAll = new PillButton
                {
                    Text = "Select Up to 12",
                    Location = new System.Drawing.Point(118, 42),
                    Size = new System.Drawing.Size(108, 28),
                    NormalBackColor = System.Drawing.Color.FromArgb(224, 242, 254),
                    HoverBackColor = System.Drawing.Color.FromArgb(186, 230, 253),
                    NormalForeColor = System.Drawing.Color.FromArgb(2, 132, 199),
                    BorderColor = System.Drawing.Color.FromArgb(147, 197, 253),
                    BorderWidth = 1.0F,
                    Font = new System.Drawing.Font("Segoe UI", 8.5f, System.Drawing.FontStyle.Bold)
                };
                var flatBtnClear = new PillButton
                {
                    Text = "Clear",
                    Location = new System.Drawing.Point(232, 42),
                    Size = new System.Drawing.Size(68, 28),
                    NormalBackColor = System.Drawing.Color.White,
                    HoverBackColor = System.Drawing.Color.FromArgb(241, 245, 249),
                    NormalForeColor = System.Drawing.Color.FromArgb(100, 116, 139),
                    BorderColor = System.Drawing.Color.FromArgb(203, 213, 225),
                    BorderWidth = 1.0F,
                    Font = new System.Drawing.Font("Segoe UI", 8.5f, System.Drawing.FontStyle.Regular)
                };

                var chkList = new CheckedListBox
                {
                    Location = new System.Drawing.Point(16, 78),
                    Size = new System.Drawing.Size(364, 280),
                    CheckOnClick = true,
                    BorderStyle = BorderStyle.FixedSingle,
                    BackColor = System.Drawing.Color.White,
                    ForeColor = System.Drawing.Color.FromArgb(15, 23, 42),
                    Font = new System.Drawing.Font("Segoe UI", 9.5f)
                };

                // shown holds the members in the same order as the checklist rows, skipping the
                // same blank-username entries. A row index can therefore be used directly as an
                // index into shown.
                var shown = new List<TeamMemberDto>();
                foreach (var m in candidates)
                {
                    if (string.IsNullOrWhiteSpace(m?.Username)) continue;
                    shown.Add(m);
                    string onlineMark = m.Online ? "● Online" : "○ Offline";
                    string display = !string.IsNullOrWhiteSpace(m.DisplayName) ? m.DisplayName : m.Username;
                    chkList.Items.Add(display + "  (@" + m.Username + ")  ·  " + onlineMark, false);
                }

                var flatBtnCancel = new PillButton
                {
                    Text = "Cancel",
                    Location = new System.Drawing.Point(16, 372),
                    Size = new System.Drawing.Size(92, 34),
                    NormalBackColor = System.Drawing.Color.White,
                    HoverBackColor = System.Drawing.Color.FromArgb(241, 245, 249),
                    NormalForeColor = System.Drawing.Color.FromArgb(51, 65, 85),
                    BorderColor = System.Drawing.Color.FromArgb(203, 213, 225),
                    BorderWidth = 1.0F,
                    DialogResult = DialogResult.Cancel
                };
                // Starts disabled with a count of zero, so OK cannot be pressed until at least one
                // row is ticked.
                var btnStart = new PillButton
                {
                    Text = "Select Members (0)",
                    Location = new System.Drawing.Point(206, 372),
                    Size = new System.Drawing.Size(174, 34),
                    NormalBackColor = isVideo ? System.Drawing.Color.FromArgb(2, 132, 199) : System.Drawing.Color.FromArgb(16, 185, 129),
                    HoverBackColor = isVideo ? System.Drawing.Color.FromArgb(3, 105, 161) : System.Drawing.Color.FromArgb(5, 150, 105),
                    NormalForeColor = System.Drawing.Color.White,
                    Font = new System.Drawing.Font("Segoe UI", 9.5f, System.Drawing.FontStyle.Bold),
                    Enabled = false,
                    DialogResult = DialogResult.OK
                };

                // ItemCheck fires before CheckedIndices changes, so the pending change is added by
                // hand. For example, with 2 rows ticked and a third being checked, the count is 3.
                // The clamp keeps the count from going below zero.
                chkList.ItemCheck += (s, e) =>
                {
                    int cnt = chkList.CheckedIndices.Count + (e.NewValue == CheckState.Checked ? 1 : -1);
                    if (cnt < 0) cnt = 0;
                    // The label update is queued and runs after the check event returns.
                    BeginInvoke((Action)(() =>
                    {
                        btnStart.Text = "Select Members (" + cnt + ")";
                        btnStart.Enabled = cnt > 0;
                    }));
                };
                // Adds online members in list order until 12 rows are ticked in total. Rows that
                // were already ticked count toward the 12.
                flatBtnOnline.Click += (s, e) =>
                {
                    for (int i = 0; i < chkList.Items.Count && i < shown.Count; i++)
                    {
                        if (shown[i].Online && chkList.CheckedIndices.Count < 12) chkList.SetItemChecked(i, true);
                    }
                };
                // Ticks the first 12 rows in list order, which after the caller's sort favours
                // assignees and online members.
                flatBtnAll.Click += (s, e) => { for (int i = 0; i < chkList.Items.Count && i < 12; i++) chkList.SetItemChecked(i, true); };
                flatBtnClear.Click += (s, e) => { for (int i = 0; i < chkList.Items.Count; i++) chkList.SetItemChecked(i, false); };

                dlg.Controls.AddRange(new Control[] { lbl, flatBtnOnline, flatBtnAll, flatBtnClear, chkList, flatBtnCancel, btnStart });
                dlg.AcceptButton = btnStart;
                dlg.CancelButton = flatBtnCancel;

                // When the Project window is found, the dialog is centred on it manually. The
                // position is clamped at 0 so it never starts off the top or left edge of the
                // screen.
                dlg.Load += (s, e) =>
                {
                    var owner = WindowWrapper.GetProjectWindow();
                    if (owner != null)
                    {
                        var r = WindowWrapper.GetWindowRect(owner.Handle);
                        // For example, an owner rectangle at 100,50 sized 1200x800 with a 410x460
                        // dialog gives x = 100 + 395 = 495 and y = 50 + 170 = 220.
                        int x = r.Left + (r.Width - dlg.Width) / 2;
                        int y = r.Top + (r.Height - dlg.Height) / 2;
                        dlg.StartPosition = FormStartPosition.Manual;
                        dlg.Location = new System.Drawing.Point(Math.Max(0, x), Math.Max(0, y));
                        EvtarelChromeColors.AssociateForActiveChrome(dlg);
                    }
                };
                dlg.ResumeLayout(false);
                dlg.PerformLayout();

                var ownerWin = WindowWrapper.GetProjectWindow();
                if (WinFormsDpiHelper.ShowDialogOwned(dlg, ownerWin) != DialogResult.OK) return null;
                var result = new List<string>();
                // The range check stops any index without a matching entry in shown from throwing.
                foreach (int idx in chkList.CheckedIndices)
                {
                    if (idx >= 0 && idx < shown.Count) result.Add(shown[idx].Username.Trim());
                }
                return result;
            }
        }

        /// <summary>
        /// Sends a group-call join or start over the sync service and then opens the local call
        /// window for that room. Joining keeps the existing call id as the room.
        /// </summary>
        private void ExecuteGroupCall(string existingCallId, string taskId, string taskName, string taskWbs, string projectFile, bool isVideo, bool isJoin, List<string> invitees = null)
        {
            string projKey = CloudSyncApiClient.NormalizeDiscussionProjectKey(projectFile);
            // A new room is named "group_", then the sanitized project key, "_" and 6 hex digits.
            // It is at most 27 characters long.
            string roomId = !string.IsNullOrWhiteSpace(existingCallId)
                ? existingCallId
                : "group_" + SanitizeGroupKey(projKey) + "_" + Guid.NewGuid().ToString("N").Substring(0, 6);
            string callerDisplay = !string.IsNullOrWhiteSpace(_currentUserNameDisplay) ? _currentUserNameDisplay : Environment.UserName;
            // The window title is the task name, falling back to the project key when there is no
            // task name.
            string groupTitle = !string.IsNullOrWhiteSpace(taskName) ? taskName : projKey;

            // Here the request is sent before the window opens, the reverse of ExecuteCall. Each
            // branch skips sending when the add-in or the sync service is missing.
            if (isJoin)
            {
                var addInJ = Globals.ThisAddIn;
                if (addInJ != null)
                {
                    var syncJ = addInJ.WebSocketSync;
                    if (syncJ != null)
                    {
                        TaskExtensions.SafeFireAndForget(
                            syncJ.SendGroupCallJoinAsync(roomId, projectFile, taskId, taskName, taskWbs, isVideo), "SendGroupCallJoin");
                    }
                }
            }
            else
            {
                var addInS = Globals.ThisAddIn;
                if (addInS != null)
                {
                    var syncS = addInS.WebSocketSync;
                    if (syncS != null)
                    {
                        // The invitee list from the dialog is sent only with a start, not with a
                        // join.
                        TaskExtensions.SafeFireAndForget(
                            syncS.SendGroupCallStartAsync(roomId, projectFile, taskId, taskName, taskWbs, isVideo, invitees), "SendGroupCallStart");
                    }
                }
            }

            // The starter is marked as caller and a joiner is not. The target username is the
            // user's own display name, since a group room has no single callee.
            EVTARELCallFloatingForm.ShowCall(
                roomId: roomId,
                userDisplay: groupTitle,
                role: "Project Group",
                username: callerDisplay,
                taskName: taskName,
                taskWbs: taskWbs,
                taskId: taskId,
                projectFile: projectFile,
                isVideo: isVideo,
                isCaller: !isJoin,
                targetUsername: callerDisplay,
                true);
        }
    }
}
