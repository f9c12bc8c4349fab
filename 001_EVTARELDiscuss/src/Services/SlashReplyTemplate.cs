/*
 * Holds one quick-reply template's command, title, body and category (by default "Site"), plus a
 * flag that marks built-in templates.
 */
namespace EVTAREL.Discuss.Services;

public sealed class SlashReplyTemplate
{
    public bool IsBuiltIn { get; set; }
    public string Command { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public string Category { get; set; } = "Site";
}
