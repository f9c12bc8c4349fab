using System.Xml.Linq;
using Xunit;

namespace EVTAREL.Discuss.Tests.Discuss.Controls;

/// <summary>
/// The send button's "Schedule message" presets carry the tags MainWindow's
/// ComputeScheduledSendUnixMs reads (minutes, or "tomorrow_8"); an item without one is sent 30
/// minutes later. That method sits in the WPF window, so the menu's tags are checked here.
/// </summary>
public class SendMenuTests
{
    [Fact]
    public void Schedule_presets_carry_the_tags_their_send_time_is_computed_from()
    {
        XNamespace p = "http://schemas.microsoft.com/winfx/2006/xaml/presentation", x = "http://schemas.microsoft.com/winfx/2006/xaml";
        using var xaml = typeof(SendMenuTests).Assembly.GetManifestResourceStream("MainWindowContextMenus.xaml")!;
        var menu = XDocument.Load(xaml).Root!.Elements(p + "ContextMenu").Single(m => (string?)m.Attribute(x + "Key") == "SendButtonContextMenu");
        var presets = menu.Descendants(p + "MenuItem").Where(i => (string?)i.Attribute("Click") == "SendBtnCtxSchedule_Click")
            .ToDictionary(i => (string)i.Attribute("Header")!, i => (string?)i.Attribute("Tag"));
        Assert.Equal(new Dictionary<string, string?>
        {
            ["In 1 hour"] = "60", ["In 3 hours"] = "180", ["Tomorrow morning"] = "tomorrow_8", ["Pick date and time..."] = null
        }, presets);
    }
}
