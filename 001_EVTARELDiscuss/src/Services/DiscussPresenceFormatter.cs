/*
 * Presence wording shared by the member list, the dialog rows and the chat header: whether a
 * presence is still live (online until its expiry), the "last seen" line from a millisecond stamp or
 * an ISO string, ISO parsing, and the header line for the people typing or recording in a thread.
 * The header colours are added in DiscussPresenceFormatter.Display.cs.
 */
using System.Globalization;

namespace EVTAREL.Discuss.Services;

public static partial class DiscussPresenceFormatter
{
    /// <summary>Online while the flag is set and the presence has not expired (no expiry counts as live).</summary>
    public static bool IsPresenceCurrentlyOnline(bool isOnline, long presenceExpiresAtMs, long? nowMs = null)
        => isOnline && (presenceExpiresAtMs <= 0 || presenceExpiresAtMs > (nowMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));

    /// <summary>Unix milliseconds of an ISO-8601 time (no zone means UTC); 0 when blank or unreadable.</summary>
    public static long ParseIsoToUnixMs(string? iso)
    {
        if (string.IsNullOrWhiteSpace(iso)) return 0;
        return DateTimeOffset.TryParse(iso.Trim(), CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dto)
            ? Math.Max(0, dto.ToUnixTimeMilliseconds())
            : 0;
    }

    /// <summary>
    /// "last seen just now" (under a minute or a clock ahead), "… N minutes ago" (under an hour),
    /// "… today/yesterday at HH:mm", "… MMM d at HH:mm" this year, "… MMM d, yyyy" before; the ISO
    /// string is used when the millisecond stamp is missing, and "last seen recently" when both are.
    /// </summary>
    public static string FormatLastSeenTimestampMs(long lastSeenAtMs, string? lastSeenIso, long? nowMs = null)
    {
        long seenMs = lastSeenAtMs > 0 ? lastSeenAtMs : ParseIsoToUnixMs(lastSeenIso);
        if (seenMs <= 0) return "last seen recently";
        long now = nowMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        long agoMs = now - seenMs;
        if (agoMs < 60_000) return "last seen just now";
        if (agoMs < 3_600_000)
        {
            long minutes = agoMs / 60_000;
            return minutes == 1 ? "last seen 1 minute ago" : string.Format(CultureInfo.InvariantCulture, "last seen {0} minutes ago", minutes);
        }
        var seen = DateTimeOffset.FromUnixTimeMilliseconds(seenMs).ToLocalTime();
        var today = DateTimeOffset.FromUnixTimeMilliseconds(now).ToLocalTime().Date;
        string time = seen.ToString("HH:mm", CultureInfo.InvariantCulture);
        if (seen.Date == today) return "last seen today at " + time;
        if (seen.Date == today.AddDays(-1)) return "last seen yesterday at " + time;
        return seen.Year == today.Year
            ? "last seen " + seen.ToString("MMM d", CultureInfo.InvariantCulture) + " at " + time
            : "last seen " + seen.ToString("MMM d, yyyy", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The header text for the live activities of a thread ("idle" and blank ones ignored): in a
    /// direct chat only the action ("typing…"); in a group the first name, "A and B", or "A and N
    /// others" before it. The first person's action names the line. Null when nobody is active.
    /// </summary>
    public static (string Text, bool IsTyping)? BuildActivityText(IReadOnlyList<(string DisplayName, string Activity)> activities, bool isDirectMessage)
    {
        var active = activities
            .Where(a => !string.IsNullOrWhiteSpace(a.Activity) && !string.Equals(a.Activity.Trim(), "idle", StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (active.Count == 0) return null;
        string activity = active[0].Activity.Trim().ToLowerInvariant();
        string action = activity switch
        {
            "typing" => "typing…",
            "recording" or "recording_voice" => "recording voice…",
            "recording_video" => "recording video…",
            _ => activity.Replace('_', ' ') + "…"
        };
        bool isTyping = activity == "typing";
        if (isDirectMessage) return (action, isTyping);
        var names = active.Select(a => string.IsNullOrWhiteSpace(a.DisplayName) ? "Someone" : a.DisplayName.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        string who = names.Count switch
        {
            1 => names[0] + " is",
            2 => names[0] + " and " + names[1] + " are",
            _ => string.Format(CultureInfo.InvariantCulture, "{0} and {1} others are", names[0], names.Count - 1)
        };
        return (who + " " + action, isTyping);
    }
}
