using System.Windows;

namespace EVTAREL.Discuss.Controls.Overlays;

/// <summary>
/// Groups responsive chat info settings so the code-behind can calculate both
/// tile sizing and tab spacing from a single pass.
/// </summary>
public readonly record struct ChatInfoResponsiveLayout(
    int MediaColumns,
    double MediaTileSize,
    bool UseTwoByTwoActions,
    double ActionTileHeight,
    Thickness TabPadding,
    double TabFontSize,
    Thickness TabMargin);
