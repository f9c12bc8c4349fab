/*
 * Root of a sidebar dialog row (SidebarListTemplates' dialog template). MainWindow sets two
 * inherited attached values on LstDialogs and every row below reads them: IsCompactRail (the
 * sidebar is collapsed to its avatar rail, so the row's text column hides) and
 * MemoryThumbnailHydrator (asked once per dialog a row is bound to, so a recycled row shows the
 * last-message thumbnail from the memory cache at once instead of waiting for a download).
 */
using System;
using System.Windows;
using System.Windows.Controls;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Controls;

public class DialogRowHost : Border
{
    public static readonly DependencyProperty IsCompactRailProperty =
        DependencyProperty.RegisterAttached(
            "IsCompactRail",
            typeof(bool),
            typeof(DialogRowHost),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    public static readonly DependencyProperty MemoryThumbnailHydratorProperty =
        DependencyProperty.RegisterAttached(
            "MemoryThumbnailHydrator",
            typeof(Func<DiscussDialogItem?, bool>),
            typeof(DialogRowHost),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

    public static bool GetIsCompactRail(DependencyObject d) => (bool)d.GetValue(IsCompactRailProperty);
    public static void SetIsCompactRail(DependencyObject d, bool value) => d.SetValue(IsCompactRailProperty, value);

    public static Func<DiscussDialogItem?, bool>? GetMemoryThumbnailHydrator(DependencyObject d) =>
        (Func<DiscussDialogItem?, bool>?)d.GetValue(MemoryThumbnailHydratorProperty);
    public static void SetMemoryThumbnailHydrator(DependencyObject d, Func<DiscussDialogItem?, bool>? value) =>
        d.SetValue(MemoryThumbnailHydratorProperty, value);

    public DialogRowHost()
    {
        DataContextChanged += (_, e) => HydrateThumbnail(e.NewValue as DiscussDialogItem);
        // The inherited hydrator may arrive after the DataContext when the row is first realized.
        Loaded += (_, _) => HydrateThumbnail(DataContext as DiscussDialogItem);
    }

    private void HydrateThumbnail(DiscussDialogItem? dialog)
    {
        // The hydrator itself skips rows that are not visual media or are already hydrated.
        if (dialog != null)
            GetMemoryThumbnailHydrator(this)?.Invoke(dialog);
    }
}
