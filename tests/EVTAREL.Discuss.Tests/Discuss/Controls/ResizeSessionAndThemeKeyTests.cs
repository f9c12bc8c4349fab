using System.Reflection;
using EVTAREL.Discuss.Controls;
using EVTAREL.Discuss.Themes;
using Xunit;

namespace EVTAREL.Discuss.Tests.Discuss.Controls;

public class InteractiveResizeSessionTests
{
    [Fact]
    public void Nested_drags_raise_ResizeEnded_once_when_the_outermost_ends_and_stray_ends_do_nothing()
    {
        InteractiveResizeSession.ResetForTests();
        int ended = 0;
        EventHandler h = (_, _) => ended++;
        InteractiveResizeSession.ResizeEnded += h;
        try
        {
            InteractiveResizeSession.End();
            Assert.Equal(0, ended);
            InteractiveResizeSession.Begin();
            InteractiveResizeSession.Begin();
            InteractiveResizeSession.End();
            Assert.True(InteractiveResizeSession.IsActive);
            Assert.Equal(0, ended);
            InteractiveResizeSession.End();
            Assert.False(InteractiveResizeSession.IsActive);
            Assert.Equal(1, ended);
            InteractiveResizeSession.End();
            Assert.Equal(1, ended);
            InteractiveResizeSession.Begin();
            Assert.True(InteractiveResizeSession.IsActive);
        }
        finally
        {
            InteractiveResizeSession.ResizeEnded -= h;
            InteractiveResizeSession.ResetForTests();
        }
    }
}

public class ThemeKeysTests
{
    [Fact]
    public void Every_theme_key_is_a_distinct_Evtarel_resource_name()
    {
        // The partial files must not map two constants to the same resource, nor drop the prefix
        // the palette and the XAML look keys up by.
        var values = typeof(ThemeKeys).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(f => f.IsLiteral && f.FieldType == typeof(string))
            .Select(f => (string)f.GetRawConstantValue()!)
            .ToList();
        Assert.True(values.Count > 100);
        Assert.Equal(values.Count, values.Distinct(StringComparer.Ordinal).Count());
        Assert.All(values, v => Assert.Matches(@"^Evtarel\.[A-Z][A-Za-z]*(\.[A-Z][A-Za-z]*)+$", v));
    }
}
