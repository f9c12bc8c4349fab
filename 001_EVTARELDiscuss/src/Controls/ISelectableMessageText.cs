/*
 * What message text controls must offer for selection, copying, link hit-testing and wrapped-line
 * measurement.
 */
using System.Windows;

namespace EVTAREL.Discuss.Controls;

public interface ISelectableMessageText
{
    string TextContent { get; set; }

    bool HasSelection { get; }

    string SelectedTextWithEmojis { get; }

    string SelectedMarkdownWithEmojis { get; }

    /// <summary>
    /// Takes a point within the control and returns the URL of the link under it.
    /// </summary>
    string HitTestLinkUrlAt(Point point);

    void SelectAll();

    void ClearSelection();

    void InvalidatePostResizeMeasureIfNeeded();

    ColorEmojiSelectableText.WrappedLineMetrics MeasureWrappedLineMetrics(double availableWidth);
}
