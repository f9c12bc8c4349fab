/*
 * Keeps a slash-command reply library: six built-in templates merged with a per-user list of
 * custom templates stored as a JSON array on disk. Every read goes back to the file. Custom
 * entries replace built-ins that have the same normalized command. Writes read the whole list,
 * change it and save it again while holding StoreLock, so two callers in this process cannot
 * overwrite each other's change. FilterTemplates ranks the merged list for autocomplete as the
 * user types after a slash.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace EVTAREL.Discuss.Services;

/// <summary>
/// Slash-command reply library (<c>/rfi</c>, <c>/approved</c>, …) with 50-entry custom store at
/// <c>%LocalAppData%\EVTAREL.Scheduler\Discuss\slash_templates.json</c>.
/// </summary>
public static class SlashTemplateService
{
    /// <summary>
    /// Upserts insert at the front, so this cap drops the least recently saved custom templates
    /// first.
    /// </summary>
    private const int MaxStoredCustomTemplates = 50;
    private const int MaxBodyLength = 2000;
    private const int MaxCommandLength = 24;

    /// <summary>
    /// Case-insensitive property matching lets a store file with differently cased JSON keys still
    /// load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    private static readonly object StoreLock = new();

    /// <summary>Raised after a custom template was saved or removed, or the store reset.</summary>
    public static event EventHandler? CannedRepliesChanged;

    /// <summary>
    /// These shared instances are never returned directly; LoadAllTemplates copies each one into
    /// its result.
    /// </summary>
    private static readonly SlashReplyTemplate[] BuiltInDefaults =
    [
        new SlashReplyTemplate
        {
            Command = "rfi",
            Title = "Request for Information",
            Category = "QA/QC",
            IsBuiltIn = true,
            Body = "**RFI Required:** Please clarify drawing / specification details and confirm approval before proceeding.",
        },
        new SlashReplyTemplate
        {
            Command = "approved",
            Title = "Inspection Approved",
            Category = "QA/QC",
            IsBuiltIn = true,
            Body = "**Approved ✅:** Verified on site per approved drawings and specification.",
        },
        new SlashReplyTemplate
        {
            Command = "hold",
            Title = "Hold Work Pending Verification",
            Category = "Site",
            IsBuiltIn = true,
            Body = "**Hold ⏸\uFE0F:** Please hold next activity until engineering verification & sign-off are completed.",
        },
        new SlashReplyTemplate
        {
            Command = "pour-ok",
            Title = "Concrete Pour Cleared",
            Category = "Structural",
            IsBuiltIn = true,
            Body = "**Concrete Pour Cleared ✅:** Rebar, formwork, cover blocks, and MEP sleeves checked & ready to pour.",
        },
        new SlashReplyTemplate
        {
            Command = "safety-check",
            Title = "HSE Safety Action",
            Category = "HSE",
            IsBuiltIn = true,
            Body = "**Safety Check ⚠\uFE0F:** Please rectify PPE / housekeeping / edge protection before continuing work.",
        },
        new SlashReplyTemplate
        {
            Command = "delay",
            Title = "Schedule Impact Notice",
            Category = "Planning",
            IsBuiltIn = true,
            Body = "**Delay Notice 📅:** Flagging potential critical-path impact — please share recovery plan and updated forecast.",
        },
    ];

    /// <summary>Tests/runner may override the store path.</summary>
    internal static string? TestStorePathOverride { get; set; }

    /// <summary>Local file under LocalAppData.</summary>
    public static string DefaultStorePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "EVTAREL.Scheduler",
        "Discuss",
        "slash_templates.json");

    /// <summary>Strips leading <c>/</c> and normalizes to <c>[a-z0-9-_]</c>, max <see cref="MaxCommandLength"/>.</summary>
    public static string NormalizeCommand(string? raw)
    {
        // Example: "  /Pour OK!" is trimmed to "Pour OK!", lowercased, and keeps only a-z, 0-9,
        // '-' and '_', giving "pourok"; null or blank input gives an empty string, which callers
        // treat as invalid.
        if (string.IsNullOrWhiteSpace(raw))
            return string.Empty;

        var s = raw.Trim().TrimStart('/');
        var sb = new StringBuilder(Math.Min(s.Length, MaxCommandLength));
        foreach (var ch in s)
        {
            var c = char.ToLowerInvariant(ch);
            if (c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_')
            {
                sb.Append(c);
                if (sb.Length >= MaxCommandLength)
                    break;
            }
        }

        // Edge '-' and '_' are trimmed after truncation, so "--site_check--" becomes "site_check"
        // and the result can be shorter than 24 characters.
        return sb.ToString().Trim('-', '_');
    }

    /// <summary>Built-ins first, then custom overrides (custom may replace built-in command).</summary>
    public static IReadOnlyList<SlashReplyTemplate> LoadAllTemplates(string? pathOverride = null)
    {
        // Keyed case-insensitively, so a custom entry written later in this method replaces a
        // built-in with the same command.
        var map = new Dictionary<string, SlashReplyTemplate>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in BuiltInDefaults)
        {
            map[d.Command] = new SlashReplyTemplate
            {
                Command = d.Command,
                Title = d.Title,
                Body = d.Body,
                Category = d.Category,
                IsBuiltIn = true,
            };
        }

        // Stored entries are normalized again here, so a hand-edited file with odd casing or a
        // leading slash still matches; entries left with an empty command or body are skipped, and
        // with duplicates the last one in the file wins.
        foreach (var item in LoadCustomOverrides(pathOverride))
        {
            var cmd = NormalizeCommand(item.Command);
            var body = (item.Body ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(cmd) || string.IsNullOrEmpty(body))
                continue;

            if (body.Length > MaxBodyLength)
                body = body[..MaxBodyLength];

            var title = string.IsNullOrWhiteSpace(item.Title) ? cmd : item.Title.Trim();
            var category = string.IsNullOrWhiteSpace(item.Category) ? "Custom" : item.Category.Trim();

            // A custom entry that replaces a built-in command is marked not built-in, so the sort
            // below moves it into the custom group.
            map[cmd] = new SlashReplyTemplate
            {
                Command = cmd,
                Title = title,
                Body = body,
                Category = category,
                IsBuiltIn = false,
            };
        }

        // Built-ins come first, then custom templates, each group in alphabetical order by
        // command.
        return map.Values
            .OrderBy(t => t.IsBuiltIn ? 0 : 1)
            .ThenBy(t => t.Command, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static bool UpsertTemplate(
        string? rawCommand,
        string? title,
        string? body,
        string? category = "Custom",
        string? pathOverride = null)
    {
        var cmd = NormalizeCommand(rawCommand);
        var b = (body ?? string.Empty).Trim();
        // Invalid input returns false without touching the store file.
        if (string.IsNullOrEmpty(cmd) || string.IsNullOrEmpty(b))
            return false;
        if (b.Length > MaxBodyLength)
            b = b[..MaxBodyLength];

        var t = string.IsNullOrWhiteSpace(title) ? cmd : title.Trim();
        var cat = string.IsNullOrWhiteSpace(category) ? "Custom" : category.Trim();

        lock (StoreLock)
        {
            // The matching entry is removed first so that each command is stored at most once.
            var items = ReadCustomOverridesStrictLocked(pathOverride)
                .Where(c => !string.Equals(NormalizeCommand(c.Command), cmd, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Inserting at index 0 keeps the file ordered newest first. With 50 already stored, a
            // new command makes 51, and the cap below removes the last one.
            items.Insert(0, new SlashReplyTemplate
            {
                Command = cmd,
                Title = t,
                Body = b,
                Category = cat,
                IsBuiltIn = false,
            });

            if (items.Count > MaxStoredCustomTemplates)
                items.RemoveRange(MaxStoredCustomTemplates, items.Count - MaxStoredCustomTemplates);

            // Exceptions from saving are not caught here, so an I/O failure reaches the caller.
            SaveCustomOverridesLocked(items, pathOverride);
        }

        CannedRepliesChanged?.Invoke(null, EventArgs.Empty);
        return true;
    }

    public static bool DeleteTemplate(string? rawCommand, string? pathOverride = null)
    {
        var cmd = NormalizeCommand(rawCommand);
        if (string.IsNullOrEmpty(cmd))
            return false;

        lock (StoreLock)
        {
            var items = ReadCustomOverridesStrictLocked(pathOverride);
            // Only stored custom entries can be removed. Deleting a built-in command returns
            // false. Deleting a custom override brings back the built-in it replaced.
            var removed = items.RemoveAll(c =>
                string.Equals(NormalizeCommand(c.Command), cmd, StringComparison.OrdinalIgnoreCase));
            if (removed <= 0)
                return false;

            SaveCustomOverridesLocked(items, pathOverride);
        }

        CannedRepliesChanged?.Invoke(null, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// Deleting the store removes every custom template and override, leaving only the built-ins.
    /// </summary>
    public static void ResetToDefaults(string? pathOverride = null)
    {
        lock (StoreLock)
        {
            var storePath = ResolveStorePath(pathOverride);
            try
            {
                if (File.Exists(storePath))
                    File.Delete(storePath);
            }
            catch (Exception ex)
            {
                // A failed delete is logged and swallowed, so the custom templates stay in place
                // without the caller being told.
                DiscussDiagnosticLogger.TraceSwallowed("templates", "reset_to_defaults_delete_file", ex);
            }
        }

        CannedRepliesChanged?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>Autocomplete after <c>/</c>: prefix on command first, then substring on command, title and body.</summary>
    public static List<SlashReplyTemplate> FilterTemplates(string? query, int maxResults = 8, string? pathOverride = null)
    {
        // The query is only trimmed and stripped of leading slashes, not normalized. "/Pour OK"
        // will therefore not prefix-match "pour-ok".
        var q = (query ?? string.Empty).Trim().TrimStart('/');
        var all = LoadAllTemplates(pathOverride);
        // An empty query returns the merged list in its usual order. A maxResults of zero or less
        // is treated as 1.
        if (string.IsNullOrEmpty(q))
            return all.Take(Math.Max(1, maxResults)).ToList();

        // Each template gets the best rank it earns: 0 for a command prefix, 1 for a command
        // substring, 2 for a title match, 3 for a body match. For example, "ap" ranks "approved"
        // 0. Templates with no match get -1 and are dropped.
        return all
            .Select(t => new
            {
                Item = t,
                Rank = t.Command.StartsWith(q, StringComparison.OrdinalIgnoreCase)
                    ? 0
                    : t.Command.Contains(q, StringComparison.OrdinalIgnoreCase)
                        ? 1
                        : t.Title.Contains(q, StringComparison.OrdinalIgnoreCase)
                            ? 2
                            : t.Body.Contains(q, StringComparison.OrdinalIgnoreCase)
                                ? 3
                                : -1,
            })
            .Where(x => x.Rank >= 0)
            .OrderBy(x => x.Rank)
            .ThenBy(x => x.Item.Command, StringComparer.OrdinalIgnoreCase)
            .Select(x => x.Item)
            .Take(Math.Max(1, maxResults))
            .ToList();
    }

    /// <summary>
    /// An explicit argument overrides TestStorePathOverride, which overrides the default path.
    /// </summary>
    private static string ResolveStorePath(string? pathOverride)
    {
        if (!string.IsNullOrWhiteSpace(pathOverride))
            return pathOverride.Trim();
        if (!string.IsNullOrWhiteSpace(TestStorePathOverride))
            return TestStorePathOverride.Trim();
        return DefaultStorePath;
    }

    private static List<SlashReplyTemplate> LoadCustomOverrides(string? pathOverride)
    {
        lock (StoreLock)
        {
            return LoadCustomOverridesLocked(pathOverride);
        }
    }

    /// <summary>
    /// Callers must already hold StoreLock.
    /// </summary>
    private static List<SlashReplyTemplate> LoadCustomOverridesLocked(string? pathOverride)
    {
        var storePath = ResolveStorePath(pathOverride);
        if (!File.Exists(storePath))
            return [];

        try
        {
            var json = File.ReadAllText(storePath, Encoding.UTF8);
            return JsonSerializer.Deserialize<List<SlashReplyTemplate>>(json, JsonOpts) ?? [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Callers must already hold StoreLock. Read and parse errors reach the caller, so an
    /// unreadable store is never replaced by a save.
    /// </summary>
    private static List<SlashReplyTemplate> ReadCustomOverridesStrictLocked(string? pathOverride)
    {
        var storePath = ResolveStorePath(pathOverride);
        if (!File.Exists(storePath))
            return [];

        var json = File.ReadAllText(storePath, Encoding.UTF8);
        return JsonSerializer.Deserialize<List<SlashReplyTemplate>>(json, JsonOpts) ?? [];
    }

    private static void SaveCustomOverridesLocked(List<SlashReplyTemplate> items, string? pathOverride)
    {
        var storePath = ResolveStorePath(pathOverride);
        var dir = Path.GetDirectoryName(storePath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        // The list is written to a side file and then moved over the store. A reader therefore
        // sees the old file or the complete new one, never a partly written file.
        var tmp = storePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(items, JsonOpts), Encoding.UTF8);
        File.Move(tmp, storePath, overwrite: true);
    }
}
