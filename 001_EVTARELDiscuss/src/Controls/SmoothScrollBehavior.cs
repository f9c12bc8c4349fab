/*
 * Turns smooth scrolling on and off for a ScrollViewer through an attached IsEnabled property.
 * Setting it to true subscribes once to the viewer's Loaded and Unloaded events and creates a
 * SmoothScrollController while the viewer is loaded. Unloading the viewer, or setting the property
 * back to false, disposes that controller. Two private attached properties keep per-viewer state:
 * the controller this behavior created, and a flag recording that its handlers are subscribed.
 * Setting the property on anything that is not a ScrollViewer has no effect.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace EVTAREL.Discuss.Controls
{
    public static class SmoothScrollBehavior
    {
        /// <summary>
        /// Defaults to false; all work happens in the change callback, so only a change of value
        /// triggers anything.
        /// </summary>
        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.RegisterAttached(
                "IsEnabled",
                typeof(bool),
                typeof(SmoothScrollBehavior),
                new PropertyMetadata(false, OnIsEnabledChanged));

        /// <summary>
        /// Holds only controllers created by EnsureAttached, which lets DetachIfManaged dispose
        /// exactly what this behavior made.
        /// </summary>
        private static readonly DependencyProperty AttachedControllerProperty =
            DependencyProperty.RegisterAttached(
                "AttachedController",
                typeof(SmoothScrollController),
                typeof(SmoothScrollBehavior),
                new PropertyMetadata(null));

        /// <summary>
        /// Makes sure the Loaded and Unloaded handlers are added only once per viewer, however
        /// often IsEnabled flips back to true.
        /// </summary>
        private static readonly DependencyProperty HooksAttachedProperty =
            DependencyProperty.RegisterAttached(
                "HooksAttached",
                typeof(bool),
                typeof(SmoothScrollBehavior),
                new PropertyMetadata(false));

        public static bool GetIsEnabled(DependencyObject obj) => (bool)obj.GetValue(IsEnabledProperty);

        public static void SetIsEnabled(DependencyObject obj, bool value) => obj.SetValue(IsEnabledProperty, value);

        /// <summary>
        /// Returns null when this behavior has no controller stored on the viewer.
        /// </summary>
        internal static SmoothScrollController? GetControllerForTests(ScrollViewer sv)
            => sv.GetValue(AttachedControllerProperty) as SmoothScrollController;

        internal static void DetachIfManaged(ScrollViewer sv)
        {
            if (sv.GetValue(AttachedControllerProperty) is not SmoothScrollController sc)
            {
                return; // leave other subsystem's orphan controllers alone
            }

            // The value is cleared before disposing, so a later Loaded event finds the slot empty
            // and builds a fresh controller.
            sv.ClearValue(AttachedControllerProperty);
            sc.Dispose();
        }

        private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ScrollViewer sv)
            {
                return;
            }

            if ((bool)e.NewValue)
            {
                if (!(bool)sv.GetValue(HooksAttachedProperty))
                {
                    sv.SetValue(HooksAttachedProperty, true);
                    sv.Loaded += OnScrollViewerLoaded;
                    sv.Unloaded += OnScrollViewerUnloaded;
                }

                // A viewer that is already loaded won't raise Loaded again until it re-enters the
                // tree, so it is attached right away.
                if (sv.IsLoaded)
                {
                    EnsureAttached(sv);
                }
            }
            else
            {
                if ((bool)sv.GetValue(HooksAttachedProperty))
                {
                    sv.Loaded -= OnScrollViewerLoaded;
                    sv.Unloaded -= OnScrollViewerUnloaded;
                    sv.ClearValue(HooksAttachedProperty);
                }

                // Runs even when the hooks were never added; it does nothing if no controller is
                // stored.
                DetachIfManaged(sv);
            }
        }

        private static void OnScrollViewerLoaded(object sender, RoutedEventArgs e)
        {
            // Attaches only while the property is still true for this viewer.
            if (sender is ScrollViewer sv && GetIsEnabled(sv))
            {
                EnsureAttached(sv);
            }
        }

        private static void OnScrollViewerUnloaded(object sender, RoutedEventArgs e)
        {
            if (sender is ScrollViewer sv)
            {
                DetachIfManaged(sv);
            }
        }

        private static void EnsureAttached(ScrollViewer sv)
        {
            // Returns early when this behavior already stored a controller or GetHasController
            // reports one on the viewer, so a viewer never ends up with two.
            if (sv.GetValue(AttachedControllerProperty) is not null ||
                SmoothScrollController.GetHasController(sv))
            {
                return;
            }

            // Skips viewers named PART_ContentHost and viewers templated by a TextBoxBase, which
            // leaves the text boxes' own scroll hosts untouched.
            if (string.Equals(sv.Name, "PART_ContentHost", StringComparison.Ordinal) ||
                sv.TemplatedParent is System.Windows.Controls.Primitives.TextBoxBase)
            {
                return;
            }

            // Viewers with vertical scrolling disabled get no controller.
            if (sv.VerticalScrollBarVisibility == ScrollBarVisibility.Disabled)
            {
                return;
            }

            // Also skips a viewer whose templated parent already reports a controller.
            if (sv.TemplatedParent is DependencyObject owner && SmoothScrollController.GetHasController(owner))
            {
                return;
            }

            // The visibility lambda reads IsVisible each time it is called, not once here.
            var sc = new SmoothScrollController(sv, () => sv, () => sv.IsVisible, null, 28, 18, true, false);
            // The controller is stored before Attach runs, so even if Attach throws,
            // DetachIfManaged can still find it and dispose it.
            sv.SetValue(AttachedControllerProperty, sc);
            sc.Attach();
        }
    }
}
