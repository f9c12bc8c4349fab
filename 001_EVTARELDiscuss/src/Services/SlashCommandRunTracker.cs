/*
 * Tracks at most one slash-command run per thread, keyed by the trimmed thread id without regard
 * to case, and turns each run into status text for display. TryBegin starts a run and stamps it
 * with a rising generation number. CompleteSuccess and CompleteFailure then apply only if that
 * number still matches, so a late completion from a replaced run is ignored. Dismiss removes a
 * finished run. The static Format* methods read a state and the current time and never change the
 * tracker.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace EVTAREL.Discuss.Services;

public sealed class SlashCommandRunTracker
{
    /// <summary>
    /// Keys ignore case, so "Thread-A" and "thread-a" share one run slot.
    /// </summary>
    private readonly Dictionary<string, SlashCommandRunState> _byThread =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Shared across all threads and only ever incremented, so each started run gets a number no
    /// earlier run in this tracker has had; the first run gets 1.
    /// </summary>
    private int _nextGeneration;

    public bool IsThreadProcessing(string? threadId)
    {
        if (string.IsNullOrWhiteSpace(threadId))
            return false;

        // The id is trimmed before lookup, matching how TryBegin stores keys.
        return _byThread.TryGetValue(threadId.Trim(), out var state)
            && state.Phase == SlashCommandRunPhase.Processing;
    }

    /// <summary>True if any thread has a processing slash command.</summary>
    public bool HasAnyProcessing
    {
        get
        {
            // A linear scan over all threads; it stops at the first processing run.
            foreach (var state in _byThread.Values)
            {
                if (state.Phase == SlashCommandRunPhase.Processing)
                    return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Fails on a blank thread or command, or while the thread still has a processing run. A
    /// finished run on the same thread is overwritten.
    /// </summary>
    public bool TryBegin(
        string? threadId,
        string? command,
        DateTime utcNow,
        out SlashCommandRunState? state)
    {
        state = null;
        var key = (threadId ?? string.Empty).Trim();
        // Commands are stored in lowercase without the slash, so "/ExcelSCurve " is stored as
        // "excelscurve"; the title and subtitle switches compare against that form.
        var cmd = (command ?? string.Empty).Trim().TrimStart('/').ToLowerInvariant();
        if (key.Length == 0 || cmd.Length == 0)
            return false;

        if (_byThread.TryGetValue(key, out var existing)
            && existing.Phase == SlashCommandRunPhase.Processing)
            return false;

        // The caller must keep this generation and pass it back on completion or dismissal.
        var generation = ++_nextGeneration;
        state = new SlashCommandRunState
        {
            ThreadId = key,
            Command = cmd,
            Phase = SlashCommandRunPhase.Processing,
            StartedUtc = utcNow,
            Generation = generation
        };
        _byThread[key] = state;
        return true;
    }

    public SlashCommandRunState? CompleteSuccess(
        string? threadId, int generation, string? fileName, DateTime utcNow)
    {
        var key = (threadId ?? string.Empty).Trim();
        // A stale generation returns null. For example, if run 3 was replaced by run 4, a late
        // success reported for run 3 changes nothing.
        if (!_byThread.TryGetValue(key, out var state) || state.Generation != generation)
            return null;

        state.Phase = SlashCommandRunPhase.Succeeded;
        state.CompletedUtc = utcNow;
        state.ResultFileName = (fileName ?? string.Empty).Trim();
        // Clears any earlier error so the success subtitle does not show it.
        state.ErrorMessage = string.Empty;
        return state;
    }

    public SlashCommandRunState? CompleteFailure(
        string? threadId, int generation, string? errorMessage, DateTime utcNow)
    {
        // The same generation check as CompleteSuccess applies; the result file name is left as it
        // was.
        var key = (threadId ?? string.Empty).Trim();
        if (!_byThread.TryGetValue(key, out var state) || state.Generation != generation)
            return null;

        state.Phase = SlashCommandRunPhase.Failed;
        state.CompletedUtc = utcNow;
        state.ErrorMessage = (errorMessage ?? string.Empty).Trim();
        return state;
    }

    /// <summary>
    /// Clears terminal run state for a thread. When <paramref name="expectedGeneration"/> is set,
    /// only removes that specific run (avoids clearing a newer run after rapid repeated exports).
    /// </summary>
    public bool Dismiss(string? threadId, int? expectedGeneration = null)
    {
        var key = (threadId ?? string.Empty).Trim();
        if (key.Length == 0 || !_byThread.TryGetValue(key, out var state))
            return false;

        if (expectedGeneration.HasValue && state.Generation != expectedGeneration.Value)
            return false;

        // A generation-scoped dismiss never removes a run that is still processing. Without a
        // generation, any state is removed, including a processing one.
        if (expectedGeneration.HasValue && state.Phase == SlashCommandRunPhase.Processing)
            return false;

        return _byThread.Remove(key);
    }

    public bool TryGet(string? threadId, out SlashCommandRunState? state)
    {
        state = null;
        // A blank id is refused before lookup, so it can never match a stored key.
        var key = (threadId ?? string.Empty).Trim();
        if (key.Length == 0)
            return false;

        return _byThread.TryGetValue(key, out state);
    }

    public void Clear() => _byThread.Clear();

    public static string FormatTitle(SlashCommandRunState? state)
    {
        if (state == null)
            return string.Empty;

        // The command names matched here are the lowercase, slash-free forms stored by TryBegin.
        return state.Phase switch
        {
            SlashCommandRunPhase.Processing => state.Command switch
            {
                "excelscurve" => "Preparing S-Curve Excel workbook",
                "pdfprogress" => "Preparing Progress PDF report",
                _ => "Running /" + state.Command
            },
            SlashCommandRunPhase.Succeeded => "Posted to General Project Discussion",
            SlashCommandRunPhase.Failed => "/" + state.Command + " could not be completed",
            _ => string.Empty
        };
    }

    /// <summary>Subtitle while a slash-command export is actively running.</summary>
    public static string FormatSubtitle(SlashCommandRunState? state, DateTime utcNow)
    {
        if (state == null)
            return string.Empty;

        return state.Phase switch
        {
            SlashCommandRunPhase.Processing =>
                FormatProcessingSubtitle(state, utcNow),
            SlashCommandRunPhase.Succeeded =>
                string.IsNullOrWhiteSpace(state.ResultFileName)
                    ? "Export file posted to chat"
                    : state.ResultFileName + " · Ready in chat",
            SlashCommandRunPhase.Failed =>
                string.IsNullOrWhiteSpace(state.ErrorMessage)
                    ? "Export command failed. Please try again."
                    : state.ErrorMessage,
            _ => string.Empty
        };
    }

    /// <summary>Elapsed time m:ss.</summary>
    public static string FormatElapsedDuration(SlashCommandRunState? state, DateTime utcNow)
    {
        if (state == null)
            return "0:00";

        // A finished run measures to its completion time, so the shown duration stops once the run
        // ends. A start time in the future gives "0:00".
        var finished = state.CompletedUtc ?? utcNow;
        var elapsed = finished > state.StartedUtc ? finished - state.StartedUtc : TimeSpan.Zero;
        // Minutes are not wrapped into hours, so 75 s shows "1:15" and 3725 s shows "62:05".
        var minutes = (int)elapsed.TotalMinutes;
        return string.Create(CultureInfo.InvariantCulture,
            $"{minutes}:{elapsed.Seconds:D2}");
    }

    /// <summary>Compact status badge.</summary>
    public static string FormatStatusBadge(SlashCommandRunState? state, DateTime utcNow)
    {
        if (state == null)
            return string.Empty;

        return state.Phase switch
        {
            SlashCommandRunPhase.Processing => "Processing · " + FormatElapsedDuration(state, utcNow),
            SlashCommandRunPhase.Succeeded => "Done · " + FormatElapsedDuration(state, utcNow),
            SlashCommandRunPhase.Failed => "Failed",
            _ => string.Empty
        };
    }

    private static string FormatProcessingSubtitle(SlashCommandRunState state, DateTime utcNow)
    {
        // The stage is chosen from elapsed time alone, not from real progress. For example, at 5 s
        // an Excel run shows the formatting text, and from 9.5 s on every command shows the
        // uploading text.
        var sec = Math.Max(0, (utcNow - state.StartedUtc).TotalSeconds);
        if (sec < 3.5)
            return state.Command switch
            {
                "excelscurve" => "Command sent · Calculating schedule & S-curves...",
                "pdfprogress" => "Command sent · Computing Increment & Overdue progress...",
                _ => "Command sent · Processing request..."
            };

        if (sec < 9.5)
            return state.Command switch
            {
                "excelscurve" => "Formatting sheets, native charts & layout...",
                "pdfprogress" => "Rendering A4 portrait report & section pages...",
                _ => "Building export output..."
            };

        return "Uploading & posting to General Project Discussion...";
    }
}
