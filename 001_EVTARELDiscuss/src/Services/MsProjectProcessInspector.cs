/*
 * Reports whether Microsoft Project's winproj process runs in the calling process's Windows
 * session. For the full snapshot, it also turns the first non-blank main window title into a short
 * hint. Both public methods read the current session id and enumerate processes by name. They keep
 * entries from that session that have not exited and dispose every Process object. Failures are
 * logged and swallowed, yielding false or an empty snapshot. ParseWindowTitle is pure string work:
 * it strips one known app suffix, maps bare app names to generic text and marks
 * Project-plus-digits names as unsaved.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace EVTAREL.Discuss.Services
{
    /// <summary>
    /// Live Microsoft Project (winproj) state inspected from the running processes in the
    /// CURRENT Windows session, plus a short, plain-English hint about WHAT the user is
    /// currently doing in Project so a sensible “blocked by: …” banner can be rendered.
    /// </summary>
    /// <param name="IsRunning">True when at least one live <c>winproj</c> process lives in the current session.</param>
    /// <param name="InstanceCount">
    /// Number of <c>winproj</c> processes matched after filtering out exited and
    /// foreign-session entries.
    /// </param>
    /// <param name="ActiveDocumentHint">
    /// Cleaned-up title of the first <c>winproj</c> main window that reports one, e.g.
    /// "Project1.mpp" from "Project1.mpp - Microsoft Project".
    /// Empty string when no instance is running.
    /// </param>
    /// <param name="LooksUntitled">
    /// True only when the hint exactly matches Microsoft's placeholder name for a brand-new,
    /// never-saved schedule (e.g. case-insensitive "Project1" / "Project2" …).
    /// </param>
    public sealed record MsProjectRunningSnapshot(
        bool IsRunning,
        int InstanceCount,
        string ActiveDocumentHint,
        bool LooksUntitled);

    /// <summary>
    /// Calls remain inexpensive enough (current session id lookup
    /// + <see cref="Process.GetProcessesByName(string)"/> + dispose) to run synchronously
    /// on demand — no polling, no background threads.
    /// </summary>
    public static class MsProjectProcessInspector
    {
        // Suffixes Microsoft Project appends to its window title; we strip
        // them only at the very end so a document literally named "Foo" still renders cleanly.
        private static readonly string[] TitleSuffixes = new[]
        {
            " - Microsoft Project Professional",
            " - Microsoft Project Standard",
            " - Microsoft Project",
            " - Project Professional",
            " - Project Standard",
            " - Project",
            " — Microsoft Project Professional",
            " — Microsoft Project Standard",
            " — Microsoft Project",
            " — Project Professional",
            " — Project Standard",
            " — Project",
            " – Microsoft Project Professional",
            " – Microsoft Project Standard",
            " – Microsoft Project",
            " – Project Professional",
            " – Project Standard",
            " – Project",
        };

        /// <summary>
        /// Anchored and case-insensitive: "Project1" and "project12" match, while "Project 1",
        /// "Project1.mpp" and "MyProject1" do not.
        /// </summary>
        private static readonly Regex UntitledProjectRegex = new(
            "^Project\\d+$",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Cheap boolean probe. Same gating step as <see cref="InspectRunningMsProject"/>,
        /// exposed separately so callers that only need the bool don't pay for building the
        /// hint string. False on any error.
        /// </summary>
        public static bool IsMsProjectRunningInCurrentSession()
        {
            // Without the caller's session id no process can be matched, so failure to read it
            // reports not running.
            int currentSession;
            try
            {
                using var current = Process.GetCurrentProcess();
                currentSession = current.SessionId;
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("update", "msproj_session_id", ex);
                return false;
            }

            try
            {
                // The name is given without ".exe", as GetProcessesByName expects.
                var matches = Process.GetProcessesByName("winproj");
                bool found = false;
                if (matches != null)
                {
                    foreach (var proc in matches)
                    {
                        try
                        {
                            // After a match the loop still visits every process so each one is
                            // disposed; SessionId or HasExited can throw for a process that exits
                            // or denies access, and that entry is logged and skipped.
                            if (!found && proc.SessionId == currentSession && !proc.HasExited)
                            {
                                found = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            DiscussDiagnosticLogger.TraceSwallowed("update", "msproj_is_running_probe", ex);
                        }
                        finally
                        {
                            // Disposal has its own try so one failure does not stop the remaining
                            // processes from being disposed.
                            try { proc.Dispose(); }
                            catch (Exception ex)
                            {
                                DiscussDiagnosticLogger.TraceSwallowed("update", "msproj_is_running_dispose", ex);
                            }
                        }
                    }
                }
                return found;
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("update", "msproj_is_running_enum", ex);
                return false;
            }
        }

        /// <summary>
        /// Full snapshot: the bool above plus a sanitized main window title so the user sees
        /// what they’re actually in (“MyProject.mpp”, “Project1 (unsaved schedule)”, etc.).
        /// Returns <c>IsRunning=false</c> with empty hint when the session id cannot be read
        /// or when no live instance is found.
        /// </summary>
        public static MsProjectRunningSnapshot InspectRunningMsProject()
        {
            // Same session gate as IsMsProjectRunningInCurrentSession, but failure yields an empty
            // not-running snapshot.
            int currentSession;
            try
            {
                using var current = Process.GetCurrentProcess();
                currentSession = current.SessionId;
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("update", "msproj_inspect_session_id", ex);
                return new MsProjectRunningSnapshot(false, 0, string.Empty, false);
            }

            int count = 0;
            string rawTitle = string.Empty;
            try
            {
                var matches = Process.GetProcessesByName("winproj");
                if (matches != null)
                {
                    foreach (var proc in matches)
                    {
                        try
                        {
                            if (proc.SessionId != currentSession || proc.HasExited)
                            {
                                continue;
                            }

                            // Every live process in the session is counted, but the hint comes
                            // from the first one in the returned array with a non-blank title.
                            count++;
                            if (string.IsNullOrWhiteSpace(rawTitle))
                            {
                                // MainWindowTitle is empty for an instance with no visible main
                                // window, so such instances are counted but cannot supply the
                                // title.
                                var title = (proc.MainWindowTitle ?? string.Empty).Trim();
                                if (!string.IsNullOrWhiteSpace(title))
                                {
                                    rawTitle = title;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            DiscussDiagnosticLogger.TraceSwallowed("update", "msproj_inspect_probe", ex);
                        }
                        finally
                        {
                            try { proc.Dispose(); }
                            catch (Exception ex)
                            {
                                DiscussDiagnosticLogger.TraceSwallowed("update", "msproj_inspect_dispose", ex);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Per-process errors are caught inside the loop, so this mainly catches a failed
                // enumeration, which leaves count at 0.
                DiscussDiagnosticLogger.TraceSwallowed("update", "msproj_inspect_enum", ex);
            }

            // Not running whenever no live instance was counted, even if the enumeration itself
            // failed.
            if (count <= 0)
            {
                return new MsProjectRunningSnapshot(false, 0, string.Empty, false);
            }

            // A running instance with no usable title still gets a hint, because ParseWindowTitle
            // maps empty input to generic text.
            var (hint, looksUntitled) = ParseWindowTitle(rawTitle);
            return new MsProjectRunningSnapshot(true, count, hint, looksUntitled);
        }

        /// <summary>
        /// Strips known Microsoft Project title decorations and detects untitled placeholders.
        /// Never throws — empty input → generic "currently open" hint, false.
        /// </summary>
        internal static (string Hint, bool LooksUntitled) ParseWindowTitle(string? rawTitle)
        {
            // Null becomes empty, so the method never throws on missing input.
            var trimmed = (rawTitle ?? string.Empty).Trim();

            // Strip "- Microsoft Project" family suffixes first so the chip shows the
            // user's file name, not Microsoft's app branding.
            foreach (var suffix in TitleSuffixes)
            {
                // Hyphen, en dash and em dash variants are checked ignoring case, and only the
                // first match is removed; example: "Plan.mpp - Microsoft Project" becomes
                // "Plan.mpp", while "A - Project - Project" keeps "A - Project".
                if (trimmed.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    trimmed = trimmed.Substring(0, trimmed.Length - suffix.Length).Trim();
                    break;
                }
            }

            // Titles that are empty or nothing but app branding after stripping produce generic
            // text instead of a file name.
            if (string.IsNullOrWhiteSpace(trimmed)
                || string.Equals(trimmed, "Project", StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "Microsoft Project", StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "Project Professional", StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "Project Standard", StringComparison.OrdinalIgnoreCase))
            {
                return ("Microsoft Project is currently open", false);
            }

            // Example: "Project3 - Microsoft Project" strips to "Project3", which matches and
            // returns "Project3 (unsaved schedule)" with true.
            if (UntitledProjectRegex.IsMatch(trimmed))
            {
                return (trimmed + " (unsaved schedule)", true);
            }

            // Any other title is returned as stripped, such as "Plan.mpp", with false.
            return (trimmed, false);
        }
    }
}
