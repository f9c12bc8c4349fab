/*
 * Runs short WPF opacity, translate and scale animations for drawers, tab panels, reveal panels,
 * toasts, modal cards, a filter selection pill and sidebar page push/pop transitions. Each public
 * method first clears any running animation on the properties it touches, then writes the final
 * resting values as base values. Only when ShouldAnimate returns true does it start
 * FillBehavior.Stop animations from a start value toward that resting value, so the element
 * settles on the base value when each clock ends. The Ensure… helpers find or create mutable
 * TranslateTransform and ScaleTransform instances inside the element's RenderTransform. A
 * per-element generation in a ConditionalWeakTable and a global sidebar generation stamped into
 * the overlay's Tag let completion callbacks ignore work that a later call has superseded.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace EVTAREL.Discuss.Services;

/// <summary>
/// Motion language for Discuss only: compositor-thread friendly <c>TranslateTransform</c> / <c>Opacity</c> with
/// reduced-motion (<see cref="SystemParameters.ClientAreaAnimation"/>) short-circuit.
/// </summary>
/// <remarks>
/// Easing: <see cref="CubicEase"/> ease-out for primary slide/push; <see cref="QuarticEase"/> ease-out for
/// modal "material" (scale + fade) and the filter pill. Instances are frozen singletons — do not mutate <c>EasingMode</c> on the statics.
/// Each animation calls <see cref="Animatable.BeginAnimation"/> with <c>null</c> per property before starting so storyboards are replaced
/// cleanly; base values (<c>Opacity</c>, translate X/Y) are written only after the previous clock is cleared.
/// </remarks>
public static class DiscussMotionHelper
{
    // ── Discuss motion spec (document rule: 120–220 ms) ──────────────────────
    /// <summary>Drawer slide-in from the right.</summary>
    internal static readonly TimeSpan DrawerSlideInDuration = TimeSpan.FromMilliseconds(160);
    /// <summary>Scrim opacity; spine slide uses <see cref="DrawerSlideInDuration"/>.</summary>
    internal static readonly TimeSpan DrawerScrimFadeDuration = TimeSpan.FromMilliseconds(140);
    /// <summary>Filter chip sliding pill (X/Y).</summary>
    internal static readonly TimeSpan FilterIndicatorDuration = TimeSpan.FromMilliseconds(180);
    /// <summary>Thread detail tab/filter (0.42→1 opacity).</summary>
    internal static readonly TimeSpan TabCrossFadeDuration = TimeSpan.FromMilliseconds(120);
    /// <summary>
    /// Used by AnimateRevealDown for both the fade and the vertical settle.
    /// </summary>
    internal static readonly TimeSpan SearchRevealDuration = TimeSpan.FromMilliseconds(140);
    /// <summary>
    /// Used by AnimateToastFadeOut; the panel is collapsed only when this fade completes.
    /// </summary>
    internal static readonly TimeSpan ToastFadeOutDuration = TimeSpan.FromMilliseconds(120);
    /// <summary>Departments / takeover card: scale + fade (Material scale/fade range).</summary>
    internal static readonly TimeSpan ModalOpenDuration = TimeSpan.FromMilliseconds(175);

    // Monotonic per-element "generation" used to invalidate stale completion callbacks during rapid tab switches.
    private static readonly ConditionalWeakTable<FrameworkElement, FadeGenerationBox> FadeGenerations = new();

    /// <summary>
    /// Returns the element's new generation; a new element's box starts at 0, so its first bump
    /// returns 1. Because the table holds the element weakly, the counter disappears with the
    /// element and never keeps it alive.
    /// </summary>
    private static int BumpFadeGeneration(FrameworkElement element)
    {
        // GetOrCreateValue creates the box on first use, so every caller gets a live counter
        // without a separate registration step.
        var box = FadeGenerations.GetOrCreateValue(element);
        return Interlocked.Increment(ref box.Value);
    }

    // Fixed easings (do not set EasingMode per animation; these are shared, frozen singletons).
    private static CubicEase CreateFrozenCubicEase(EasingMode mode)
    {
        // Freezing makes the instance read-only and shareable, so every animation built here can
        // point at the same easing object.
        var e = new CubicEase { EasingMode = mode };
        if (e.CanFreeze) e.Freeze();
        return e;
    }

    /// <summary>
    /// Same pattern as the cubic version; the quartic curve is used for the modal open and the
    /// sliding pill.
    /// </summary>
    private static QuarticEase CreateFrozenQuarticEase(EasingMode mode)
    {
        var e = new QuarticEase { EasingMode = mode };
        if (e.CanFreeze) e.Freeze();
        return e;
    }

    /// <summary>
    /// Built once in the static initializer; every animation in this class reuses these two
    /// instances.
    /// </summary>
    private static readonly CubicEase StaticCubicEaseOut = CreateFrozenCubicEase(EasingMode.EaseOut);
    private static readonly QuarticEase StaticQuarticEaseOut = CreateFrozenQuarticEase(EasingMode.EaseOut);

    /// <summary>Tests only: overrides <see cref="ShouldAnimate"/> when set. Always clear to null to restore.</summary>
    internal static Func<bool>? IsAnimationEnabledOverride { get; set; }

    /// <summary>
    /// A set override wins even when it returns false; otherwise the system ClientAreaAnimation
    /// setting decides, and it is false when the user has turned off UI animations.
    /// </summary>
    public static bool ShouldAnimate() =>
        IsAnimationEnabledOverride?.Invoke() ?? SystemParameters.ClientAreaAnimation;

    // Returns the element's ScaleTransform and TranslateTransform, creating the transform group if absent.
    internal static (ScaleTransform Scale, TranslateTransform Translate) EnsureScaleAndTranslateTransforms(UIElement element)
    {
        // Only a mutable group is reused; a frozen group or any other transform falls through to
        // the replacement branch below.
        TransformGroup? existing = element.RenderTransform as TransformGroup;
        if (existing is not null && !existing.IsFrozen)
        {
            ScaleTransform? s = null;
            TranslateTransform? t = null;

            foreach (Transform child in existing.Children)
            {
                if (s is null && child is ScaleTransform sc && !sc.IsFrozen)
                {
                    s = sc;
                    continue;
                }

                if (t is null && child is TranslateTransform tr && !tr.IsFrozen)
                {
                    t = tr;
                }
            }

            if (s is null)
            {
                s = new ScaleTransform(1, 1);
                // Inserted at index 0 because TransformGroup applies children in order, so scaling
                // happens first and a later translation is not multiplied by the scale.
                existing.Children.Insert(0, s);
            }

            if (t is null)
            {
                t = new TranslateTransform();
                // Appended last so the translation is applied after every existing transform in
                // the group.
                existing.Children.Add(t);
            }

            return (s, t);
        }

        // Non-group case: an existing mutable TranslateTransform is kept so its current offset
        // survives; any other transform, or a frozen one, is discarded.
        ScaleTransform scale = new(1, 1);
        TranslateTransform translate = element.RenderTransform is TranslateTransform existingTranslate && !existingTranslate.IsFrozen
            ? existingTranslate
            : new TranslateTransform();
        TransformGroup created = new();
        created.Children.Add(scale);
        created.Children.Add(translate);
        element.RenderTransform = created;
        // A centred origin makes the scale grow from the middle. It is set only when the group is
        // created here; the reuse branch above leaves the origin alone.
        element.RenderTransformOrigin = new Point(0.5, 0.5);
        return (scale, translate);
    }

    // Returns a mutable TranslateTransform on the element, creating or replacing the RenderTransform if needed.
    internal static TranslateTransform EnsureTranslateTransform(UIElement element)
    {
        // A frozen TranslateTransform (unusual) falls through to group/replace so animation never mutates a locked instance.
        if (element.RenderTransform is TranslateTransform mutable && !mutable.IsFrozen)
        {
            return mutable;
        }

        // The first mutable TranslateTransform in a mutable group is returned. Other children,
        // such as a ScaleTransform, keep working alongside it.
        if (element.RenderTransform is TransformGroup group && !group.IsFrozen)
        {
            foreach (Transform child in group.Children)
            {
                if (child is TranslateTransform inGroup && !inGroup.IsFrozen)
                {
                    return inGroup;
                }
            }

            // Appended at the end so the new translation is applied after the group's existing
            // transforms.
            TranslateTransform addedInGroup = new();
            group.Children.Add(addedInGroup);

            return addedInGroup;
        }

        // Replaces whatever transform was there (frozen, rotate, scale), so that transform's
        // effect is lost on this element.
        TranslateTransform created = new();
        element.RenderTransform = created;
        return created;
    }

    /// <summary>
    /// The panel fades 0→1 and slides from offsetX to 0 over 160 ms; with the default 24 it starts
    /// 24 DIP to the right. A scrim, when given, fades in over 140 ms.
    /// </summary>
    public static void AnimateSlideInFromRight(FrameworkElement panel, double offsetX = 24, FrameworkElement? scrim = null)
    {
        if (panel is null)
        {
            return;
        }

        // The running clock must be removed first. While an animation holds a property, a local
        // value written to it does not show.
        panel.BeginAnimation(UIElement.OpacityProperty, null);
        TranslateTransform transform = EnsureTranslateTransform(panel);
        transform.BeginAnimation(TranslateTransform.XProperty, null);

        // These resting values are what the element shows once the Stop-fill animations end, and
        // also the whole result under reduced motion.
        panel.Opacity = 1d;
        transform.X = 0d;

        if (scrim is not null)
        {
            scrim.BeginAnimation(UIElement.OpacityProperty, null);
            scrim.Opacity = 1d;
        }

        // Reduced motion: the base values written above already are the final state, so nothing is
        // started.
        if (!ShouldAnimate())
        {
            return;
        }

        CubicEase ease = StaticCubicEaseOut;
        DoubleAnimation opacity = new(0d, 1d, DrawerSlideInDuration)
        {
            EasingFunction = ease
        };

        // Stop releases the property when the clock ends, so the base value 1 takes over and later
        // plain assignments work again.
        opacity.FillBehavior = FillBehavior.Stop;
        panel.BeginAnimation(UIElement.OpacityProperty, opacity);

        // Offsets of 0.5 DIP or less skip the slide and leave only the fade, e.g. offsetX 0.3
        // gives a pure fade.
        if (Math.Abs(offsetX) > 0.5)
        {
            DoubleAnimation slide = new(offsetX, 0, DrawerSlideInDuration)
            {
                EasingFunction = ease
            };

            slide.FillBehavior = FillBehavior.Stop;
            transform.BeginAnimation(TranslateTransform.XProperty, slide);
        }

        // The scrim fade is 20 ms shorter than the panel slide, so the backdrop is fully opaque
        // before the panel settles.
        if (scrim is not null)
        {
            DoubleAnimation scrimOpacity = new(0d, 1d, DrawerScrimFadeDuration)
            {
                EasingFunction = ease
            };

            scrimOpacity.FillBehavior = FillBehavior.Stop;
            scrim.BeginAnimation(UIElement.OpacityProperty, scrimOpacity);
        }
    }

    // Subtle tab panel fade: no Scale flash; only Opacity + small Y translate.
    public static void AnimateSubtleTabFadeIn(FrameworkElement tabPanel, double offsetY = 4)
    {
        // Returns without effect on null. Opacity starts at 0.42, not 0, so the tab content never
        // fully disappears during the switch.
        if (tabPanel is null)
        {
            return;
        }

        tabPanel.BeginAnimation(UIElement.OpacityProperty, null);
        TranslateTransform transform = EnsureTranslateTransform(tabPanel);
        transform.BeginAnimation(TranslateTransform.YProperty, null);

        tabPanel.Opacity = 1d;
        transform.Y = 0d;

        // Under reduced motion the panel is already at opacity 1 and Y 0 from the writes above.
        if (!ShouldAnimate())
        {
            return;
        }

        CubicEase ease = StaticCubicEaseOut;
        DoubleAnimation opacity = new(0.42, 1d, TabCrossFadeDuration)
        {
            EasingFunction = ease
        };

        opacity.FillBehavior = FillBehavior.Stop;
        tabPanel.BeginAnimation(UIElement.OpacityProperty, opacity);

        // With the default 4 the content rises 4 DIP while fading in; 0.5 DIP or less skips the
        // movement.
        if (Math.Abs(offsetY) > 0.5)
        {
            DoubleAnimation slide = new(offsetY, 0, TabCrossFadeDuration)
            {
                EasingFunction = ease
            };

            slide.FillBehavior = FillBehavior.Stop;
            transform.BeginAnimation(TranslateTransform.YProperty, slide);
        }
    }

    /// <summary>
    /// With the default -6 the panel starts 6 DIP above its place and settles down while fading 0→1
    /// over 140 ms.
    /// </summary>
    public static void AnimateRevealDown(FrameworkElement panel, double offsetY = -6)
    {
        if (panel is null)
        {
            return;
        }

        // Bumping the generation makes any pending AnimateToastFadeOut completion on this same
        // panel return early, so a reveal right after a hide is not collapsed when the old fade
        // ends.
        _ = BumpFadeGeneration(panel);

        // Clear any in-flight fade/completion from a prior toggle so rapid show/hide can't race.
        panel.BeginAnimation(UIElement.OpacityProperty, null);
        TranslateTransform transform = EnsureTranslateTransform(panel);
        transform.BeginAnimation(TranslateTransform.YProperty, null);

        panel.Opacity = 1d;
        transform.Y = 0d;

        if (!ShouldAnimate())
        {
            return;
        }

        CubicEase ease = StaticCubicEaseOut;
        DoubleAnimation fade = new(0d, 1d, SearchRevealDuration)
        {
            EasingFunction = ease
        };

        fade.FillBehavior = FillBehavior.Stop;
        panel.BeginAnimation(UIElement.OpacityProperty, fade);

        // Same 0.5 DIP threshold as the other slides: a tiny offset produces a fade only.
        if (Math.Abs(offsetY) > 0.5)
        {
            DoubleAnimation settle = new(offsetY, 0, SearchRevealDuration)
            {
                EasingFunction = ease
            };
            settle.FillBehavior = FillBehavior.Stop;
            transform.BeginAnimation(TranslateTransform.YProperty, settle);
        }
    }

    /// <summary>
    /// Fades the toast out, then hides it and invokes <paramref name="onCompleted"/> on the UI thread.
    /// Only acts on the active generation; rapid re-shows cancel the pending hide via <see cref="FadeGenerations"/>.
    /// </summary>
    public static void AnimateToastFadeOut(FrameworkElement panel, Action? onCompleted = null)
    {
        // The callback still runs for a null panel, so a caller's continuation is never skipped.
        if (panel is null)
        {
            onCompleted?.Invoke();
            return;
        }

        // The generation is captured here, and the completion handler compares against it later.
        int gen = BumpFadeGeneration(panel);
        panel.BeginAnimation(UIElement.OpacityProperty, null);

        // Reduced motion, or a panel that is already hidden or collapsed: it is hidden at once,
        // opacity is restored to 1 for the next show, and the callback runs synchronously.
        if (!ShouldAnimate() || panel.Visibility != Visibility.Visible)
        {
            panel.Visibility = Visibility.Collapsed;
            panel.Opacity = 1d;
            onCompleted?.Invoke();

            return;
        }

        // Starts from the current base opacity, e.g. 0.8 fades 0.8→0. A value at or below 0.01 is
        // treated as 1 so the fade is still visible.
        double from = panel.Opacity > 0.01 ? panel.Opacity : 1d;
        // The base is set to 0 so that when the Stop-fill clock releases, the toast does not flash
        // back to full opacity before the handler collapses it.
        panel.Opacity = 0d;

        DoubleAnimation opacity = new(from, 0d, ToastFadeOutDuration)
        {
            EasingFunction = StaticCubicEaseOut,
            FillBehavior = FillBehavior.Stop
        };

        // If any later call bumped this panel's generation (another fade-out, AnimateRevealDown,
        // ResetMotionState), Value differs from gen and the handler leaves the panel alone. A
        // missing table entry lets the hide proceed.
        opacity.Completed += (_, _) =>
        {
            if (FadeGenerations.TryGetValue(panel, out FadeGenerationBox? box) && box.Value != gen)
            {
                return;
            }

            // Opacity is restored to 1 after collapsing, so the next time the toast is made
            // visible it is opaque without a separate reset.
            panel.Visibility = Visibility.Collapsed;
            panel.Opacity = 1d;
            onCompleted?.Invoke();
        };
        panel.BeginAnimation(UIElement.OpacityProperty, opacity);
    }

    /// <summary>
    /// Opens a card over 175 ms with a quartic ease-out: opacity 0→1, scale 0.975→1 on both axes
    /// about the centre, and a lift from offsetY (default 8 DIP below). An optional scrim fades in
    /// over 140 ms.
    /// </summary>
    public static void AnimateModalOpen(FrameworkElement card, FrameworkElement? scrim = null, double offsetY = 8)
    {
        if (card is null)
        {
            return;
        }

        card.BeginAnimation(UIElement.OpacityProperty, null);
        card.Opacity = 1d;

        if (scrim is not null)
        {
            scrim.BeginAnimation(UIElement.OpacityProperty, null);
            scrim.Opacity = 1d;
        }

        // The reduced-motion path creates no scale transform; it only returns existing transforms
        // to identity.
        if (!ShouldAnimate())
        {
            // Explicit identity state for reduced motion.
            if (card.RenderTransform is TransformGroup g && !g.IsFrozen)
            {
                foreach (Transform child in g.Children)
                {
                    if (child is ScaleTransform s && !s.IsFrozen)
                    {
                        s.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                        s.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                        s.ScaleX = 1d;
                        s.ScaleY = 1d;
                    }
                    else if (child is TranslateTransform t && !t.IsFrozen)
                    {
                        t.BeginAnimation(TranslateTransform.YProperty, null);
                        t.Y = 0d;
                    }
                }
            }
            else
            {
                // Without a group, a translate is ensured, which may replace a non-translate
                // RenderTransform, and Y is zeroed.
                TranslateTransform transform = EnsureTranslateTransform(card);
                transform.BeginAnimation(TranslateTransform.YProperty, null);
                transform.Y = 0d;
            }

            return;
        }

        (ScaleTransform scale, TranslateTransform translate) = EnsureScaleAndTranslateTransforms(card);

        scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        translate.BeginAnimation(TranslateTransform.YProperty, null);

        // Set even when an existing group was reused, because EnsureScaleAndTranslateTransforms
        // sets the origin only when it builds the group itself.
        card.RenderTransformOrigin = new Point(0.5, 0.5);
        scale.ScaleX = 1d;
        scale.ScaleY = 1d;
        translate.Y = 0d;
        QuarticEase ease = StaticQuarticEaseOut;

        DoubleAnimation fade = new(0d, 1d, ModalOpenDuration)
        {
            EasingFunction = ease
        };

        fade.FillBehavior = FillBehavior.Stop;
        card.BeginAnimation(UIElement.OpacityProperty, fade);

        // For example, a 400-DIP-wide card starts drawn 390 DIP wide and grows to full size around
        // its centre.
        DoubleAnimation sx = new(0.975, 1d, ModalOpenDuration)
        {
            EasingFunction = ease
        };
        sx.FillBehavior = FillBehavior.Stop;
        DoubleAnimation sy = new(0.975, 1d, ModalOpenDuration)
        {
            EasingFunction = ease
        };
        sy.FillBehavior = FillBehavior.Stop;
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, sx);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, sy);

        // A lift of 0.5 DIP or less is skipped, so the card only fades and scales.
        if (Math.Abs(offsetY) > 0.5)
        {
            DoubleAnimation lift = new(offsetY, 0, ModalOpenDuration)
            {
                EasingFunction = ease
            };

            lift.FillBehavior = FillBehavior.Stop;
            translate.BeginAnimation(TranslateTransform.YProperty, lift);
        }

        if (scrim is not null)
        {
            // The scrim reuses the drawer scrim duration but follows the quartic curve of the
            // card.
            DoubleAnimation scrimOpacity = new(0d, 1d, DrawerScrimFadeDuration)
            {
                EasingFunction = ease
            };

            scrimOpacity.FillBehavior = FillBehavior.Stop;
            scrim.BeginAnimation(UIElement.OpacityProperty, scrimOpacity);
        }
    }

    // Ensures indicator has both ScaleTransform and the given TranslateTransform, scaling from the left edge.
    private static ScaleTransform EnsurePillScaleAndTranslateGroup(FrameworkElement indicator, TranslateTransform transform)
    {
        // Works with the caller's own TranslateTransform instance and matches it by reference. The
        // left-middle origin keeps the pill's left edge fixed while ScaleX changes its drawn
        // width.
        if (indicator.RenderTransform is TransformGroup tg && !tg.IsFrozen)
        {
            ScaleTransform? s = null;
            bool hasM = false;

            foreach (Transform child in tg.Children)
            {
                if (s is null && child is ScaleTransform sc && !sc.IsFrozen)
                {
                    s = sc;

                    continue;
                }

                // Only the instance passed in counts; other TranslateTransforms in the group stay
                // and still apply.
                if (ReferenceEquals(child, transform))
                {
                    hasM = true;
                }
            }

            if (s is null)
            {
                s = new ScaleTransform(1, 1);
                // Placed first so the scale does not multiply the translation that follows it.
                tg.Children.Insert(0, s);
            }

            if (!hasM)
            {
                tg.Children.Add(transform);
            }

            indicator.RenderTransformOrigin = new Point(0, 0.5);
            return s;
        }

        // Any non-group RenderTransform is replaced. If it was the caller's transform itself, that
        // transform now lives inside the new group.
        ScaleTransform fresh = new(1, 1);
        TransformGroup g = new();
        g.Children.Add(fresh);
        g.Children.Add(transform);
        indicator.RenderTransform = g;
        indicator.RenderTransformOrigin = new Point(0, 0.5);
        return fresh;
    }

    /// <summary>
    /// Sliding filter selection pill: moves to the target position and size, then animates X/Y from the old position and scale.X from the old width ratio to 1.
    /// </summary>
    public static void AnimateSlidingPill(FrameworkElement indicator, TranslateTransform transform, double targetX, double targetY, double targetWidth, double targetHeight, bool animate)
    {
        // A zero or negative target size leaves the pill untouched, including its position and
        // visibility.
        if (indicator is null || transform is null || targetWidth <= 0d || targetHeight <= 0d)
        {
            return;
        }

        // Read before the clocks are cleared, so these are the current animated values; an
        // interrupted glide restarts from where the pill is actually drawn.
        double oldX = transform.X;
        double oldY = transform.Y;
        // An auto (NaN) or non-positive width falls back to the target width, which makes the
        // width difference zero and skips the scale animation.
        double oldW = (double.IsNaN(indicator.Width) || indicator.Width <= 0d) ? targetWidth : indicator.Width;

        // Decided before Visibility is forced to Visible below, so a pill that was hidden appears
        // at its target without gliding in from a stale place.
        bool doAnimate = animate && ShouldAnimate() && indicator.Visibility == Visibility.Visible;
        transform.BeginAnimation(TranslateTransform.XProperty, null);
        transform.BeginAnimation(TranslateTransform.YProperty, null);
        // Any Width/Height animations are also cleared, so the plain assignments below take
        // effect.
        indicator.BeginAnimation(FrameworkElement.WidthProperty, null);
        indicator.BeginAnimation(FrameworkElement.HeightProperty, null);

        ScaleTransform scale = EnsurePillScaleAndTranslateGroup(indicator, transform);
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        scale.ScaleX = 1;

        // The final geometry is written as base values; the animations below only run from the old
        // values toward these.
        transform.X = targetX;
        transform.Y = targetY;
        indicator.Width = targetWidth;
        indicator.Height = targetHeight;
        indicator.Visibility = Visibility.Visible;

        if (!doAnimate)
        {
            return;
        }

        QuarticEase ease = StaticQuarticEaseOut;

        // Each axis animates only when it moved more than 0.5 DIP, e.g. a change in X alone leaves
        // Y still.
        if (Math.Abs(oldX - targetX) > 0.5)
        {
            DoubleAnimation ax = new(oldX, targetX, FilterIndicatorDuration)
            {
                EasingFunction = ease
            };

            ax.FillBehavior = FillBehavior.Stop;
            transform.BeginAnimation(TranslateTransform.XProperty, ax);
        }

        if (Math.Abs(oldY - targetY) > 0.5)
        {
            DoubleAnimation ay = new(oldY, targetY, FilterIndicatorDuration)
            {
                EasingFunction = ease
            };

            ay.FillBehavior = FillBehavior.Stop;
            transform.BeginAnimation(TranslateTransform.YProperty, ay);
        }

        if (Math.Abs(oldW - targetWidth) > 0.5 && oldW > 0d && targetWidth > 0d)
        {
            // The element already has its new width, so the change is drawn as ScaleX from old/new
            // to 1. For example 60→120 DIP gives 0.5→1, and 10→200 gives 0.05, which is clamped to
            // 0.2.
            double fromScale = Math.Clamp(oldW / targetWidth, 0.2, 4.0);
            DoubleAnimation ascale = new(fromScale, 1, FilterIndicatorDuration)
            {
                EasingFunction = ease
            };

            ascale.FillBehavior = FillBehavior.Stop;
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, ascale);
        }
    }

    /// <summary>
    /// Captures <paramref name="sidebarContentHost"/> from the top of <paramref name="topScopeElement"/> down to the visible footer (or the host's bottom), in sidebar layout coordinates.
    /// </summary>
    public static (RenderTargetBitmap? Bitmap, double WidthDip, double HeightDip) CaptureSidebarRegionSnapshot(
        Panel? sidebarContentHost,
        FrameworkElement? topScopeElement,
        FrameworkElement? bottomFooterElement)
    {
        // Returns (null, 0, 0) for missing inputs or reduced motion. Passing that result to
        // AnimateSidebarPushPopTransition just clears the overlay.
        if (sidebarContentHost is null || topScopeElement is null || !ShouldAnimate())
        {
            return (null, 0d, 0d);
        }

        // A host that is not loaded, not visible, or smaller than 16×32 DIP yields no snapshot.
        if (!sidebarContentHost.IsLoaded
            || !sidebarContentHost.IsVisible
            || sidebarContentHost.ActualWidth < 16d
            || sidebarContentHost.ActualHeight < 32d)
        {
            return (null, 0d, 0d);
        }

        try
        {
            // The top element's origin in host coordinates marks where the region starts; a
            // negative Y, as when it sits above the host's top, is clamped to 0.
            Point topLeft = topScopeElement.TranslatePoint(new Point(0d, 0d), sidebarContentHost);
            double sectionTop = Math.Max(0d, topLeft.Y);
            double sectionBottom = sidebarContentHost.ActualHeight;
            // The footer bounds the region only when it is visible and lies below the top. For
            // example, top 40, footer 500 and host 700 give the region 40..500, height 460.
            if (bottomFooterElement is not null && bottomFooterElement.Visibility == Visibility.Visible)
            {
                Point footerTopLeft = bottomFooterElement.TranslatePoint(new Point(0d, 0d), sidebarContentHost);
                if (footerTopLeft.Y > sectionTop)
                {
                    sectionBottom = Math.Min(sectionBottom, footerTopLeft.Y);
                }
            }

            double widthDip = sidebarContentHost.ActualWidth;
            double heightDip = sectionBottom - sectionTop;
            if (widthDip < 16d || heightDip < 32d)
            {
                return (null, 0d, 0d);
            }

            // Pixel size is the DIP size times the DPI scale, rounded up, e.g. 300 DIP at 1.5
            // gives 450 px. A non-positive scale falls back to 1, and the size is capped at
            // 2400×3200 px.
            DpiScale dpi = VisualTreeHelper.GetDpi(sidebarContentHost);
            double dpiScaleX = dpi.DpiScaleX > 0d ? dpi.DpiScaleX : 1d;
            double dpiScaleY = dpi.DpiScaleY > 0d ? dpi.DpiScaleY : 1d;
            int pixelWidth = Math.Clamp((int)Math.Ceiling(widthDip * dpiScaleX), 1, 2400);
            int pixelHeight = Math.Clamp((int)Math.Ceiling(heightDip * dpiScaleY), 1, 3200);

            // Setting the bitmap's DPI to 96 × scale makes it measure widthDip × heightDip when
            // shown, matching the captured region.
            RenderTargetBitmap rtb = new(
                pixelWidth,
                pixelHeight,
                96d * dpiScaleX,
                96d * dpiScaleY,
                PixelFormats.Pbgra32);

            DrawingVisual visual = new();
            using (DrawingContext dc = visual.RenderOpen())
            {
                // The absolute Viewbox picks the strip of the host starting at sectionTop. With
                // Stretch.None and top-left alignment it is drawn 1:1 at the origin, so the strip
                // is shifted up into the bitmap.
                VisualBrush brush = new(sidebarContentHost)
                {
                    Viewbox = new Rect(0d, sectionTop, widthDip, heightDip),
                    ViewboxUnits = BrushMappingMode.Absolute,
                    Stretch = Stretch.None,
                    AlignmentX = AlignmentX.Left,
                    AlignmentY = AlignmentY.Top
                };

                dc.DrawRectangle(brush, null, new Rect(0d, 0d, widthDip, heightDip));
            }

            rtb.Render(visual);
            // A frozen bitmap is immutable and can be set as the overlay's Source.
            rtb.Freeze();
            return (rtb, widthDip, heightDip);
        }
        catch
        {
            return (null, 0d, 0d);
        }
    }

    /// <summary>
    /// Global counter incremented by every push/pop call and stamped into the overlay's Tag; only
    /// the newest transition's fade completion may clear the overlay.
    /// </summary>
    private static long _sidebarSlideGeneration = 0L;

    /// <summary>
    /// New-only push/pop motion: captured snapshot slides out while actual page slides in from the entry side.
    /// </summary>
    public static void AnimateSidebarPushPopTransition(
        Image? snapshotOverlay,
        RenderTargetBitmap? outgoingSnapshot,
        double snapshotWidthDip,
        double snapshotHeightDip,
        bool isForward,
        params FrameworkElement[] incomingElements)
    {
        // Incremented even on the reduced-motion path, so a fade completion from an earlier
        // transition sees a different value and does nothing.
        long myGen = Interlocked.Increment(ref _sidebarSlideGeneration);

        // Clears the overlay's running fade and slide first. EnsureTranslateTransform may replace
        // the overlay's RenderTransform.
        if (snapshotOverlay is not null)
        {
            snapshotOverlay.BeginAnimation(UIElement.OpacityProperty, null);
            var overlayTransform = EnsureTranslateTransform(snapshotOverlay);
            overlayTransform.BeginAnimation(TranslateTransform.XProperty, null);
        }

        // Reduced motion: the overlay is hidden and the incoming elements are put straight to
        // opacity 1 and zero offset.
        if (!ShouldAnimate())
        {
            ClearSnapshotOverlay(snapshotOverlay);
            ResetMotionState(incomingElements);
            return;
        }

        CubicEase ease = StaticCubicEaseOut;
        TimeSpan duration = TimeSpan.FromMilliseconds(170d);

        // The outgoing motion needs an overlay, a bitmap and a positive size; otherwise the
        // overlay is cleared and only the incoming page moves.
        if (snapshotOverlay is not null && outgoingSnapshot is not null && snapshotWidthDip > 0d && snapshotHeightDip > 0d)
        {
            // The Tag stamp is what the completion handler below compares against.
            snapshotOverlay.Tag = myGen;
            snapshotOverlay.Width = snapshotWidthDip;
            snapshotOverlay.Height = snapshotHeightDip;
            // Pins the image to its container's top-left at the snapshot's exact DIP size.
            snapshotOverlay.HorizontalAlignment = HorizontalAlignment.Left;
            snapshotOverlay.VerticalAlignment = VerticalAlignment.Top;
            snapshotOverlay.Source = outgoingSnapshot;
            snapshotOverlay.Visibility = Visibility.Visible;
            snapshotOverlay.Opacity = 1d;

            var overlayTransform = EnsureTranslateTransform(snapshotOverlay);
            overlayTransform.X = 0d;

            // Forward: the old page exits 52 DIP to the left while the new one enters from 68 DIP
            // on the right. Back: mirrored, exiting 68 right and entering from 52 left.
            double outgoingTo = isForward ? -52d : 68d;
            var translateAnimation = new DoubleAnimation(0d, outgoingTo, duration)
            {
                EasingFunction = ease
            };
            translateAnimation.FillBehavior = FillBehavior.Stop;

            var snapshotFade = new DoubleAnimation(1d, 0d, duration)
            {
                EasingFunction = ease
            };
            snapshotFade.FillBehavior = FillBehavior.Stop;
            
            // If a newer transition has re-stamped Tag, it now owns the overlay, and this stale
            // completion leaves it alone.
            snapshotFade.Completed += (_, __) =>
            {
                if (snapshotOverlay.Tag is long gen && gen == myGen)
                {
                    ClearSnapshotOverlay(snapshotOverlay);
                }
            };

            overlayTransform.BeginAnimation(TranslateTransform.XProperty, translateAnimation);
            snapshotOverlay.BeginAnimation(UIElement.OpacityProperty, snapshotFade);
        }
        else
        {
            ClearSnapshotOverlay(snapshotOverlay);
        }

        // The params array is null only when a caller passes null explicitly.
        if (incomingElements is null)
        {
            return;
        }

        double incomingFrom = isForward ? 68d : -52d;
        // Every incoming element gets the same slide and fade over 170 ms; null entries are
        // skipped.
        foreach (FrameworkElement element in incomingElements)
        {
            if (element is null)
            {
                continue;
            }

            element.BeginAnimation(UIElement.OpacityProperty, null);
            var transform = EnsureTranslateTransform(element);
            transform.BeginAnimation(TranslateTransform.XProperty, null);

            element.Opacity = 1d;
            transform.X = 0d;

            var slide = new DoubleAnimation(incomingFrom, 0d, duration)
            {
                EasingFunction = ease
            };
            slide.FillBehavior = FillBehavior.Stop;

            var fade = new DoubleAnimation(0d, 1d, duration)
            {
                EasingFunction = ease
            };
            fade.FillBehavior = FillBehavior.Stop;

            transform.BeginAnimation(TranslateTransform.XProperty, slide);
            element.BeginAnimation(UIElement.OpacityProperty, fade);
        }
    }

    /// <summary>Clears sidebar snapshot overlay state.</summary>
    public static void ClearSnapshotOverlay(Image? snapshotOverlay)
    {
        // Stops the overlay's fade, collapses it, drops its bitmap and returns Width/Height to
        // auto. The X slide is stopped only when the RenderTransform is a bare TranslateTransform.
        if (snapshotOverlay is null)
        {
            return;
        }

        snapshotOverlay.BeginAnimation(UIElement.OpacityProperty, null);
        if (snapshotOverlay.RenderTransform is TranslateTransform tt && !tt.IsFrozen)
        {
            tt.BeginAnimation(TranslateTransform.XProperty, null);
        }

        snapshotOverlay.Visibility = Visibility.Collapsed;
        snapshotOverlay.Source = null!;
        snapshotOverlay.Width = double.NaN;
        snapshotOverlay.Height = double.NaN;
    }

    /// <summary>
    /// Restores Opacity and identity TranslateTransform when reduced-motion or navigation must not race in-flight animations.
    /// Call before showing/hiding affected elements.
    /// </summary>
    public static void ResetMotionState(params FrameworkElement[] elements)
    {
        // Each element is put back to opacity 1, zero translation and unit scale, with its running
        // clocks removed.
        if (elements is null)
        {
            return;
        }

        foreach (FrameworkElement element in elements)
        {
            if (element is null)
            {
                continue;
            }

            // Invalidate any stale fade-out completion callbacks for this element.
            _ = BumpFadeGeneration(element);
            element.BeginAnimation(UIElement.OpacityProperty, null);
            element.Opacity = 1d;
            // A bare TranslateTransform is zeroed on both axes, and the group handling below is
            // skipped for this element.
            if (element.RenderTransform is TranslateTransform t && !t.IsFrozen)
            {
                t.BeginAnimation(TranslateTransform.XProperty, null);
                t.BeginAnimation(TranslateTransform.YProperty, null);
                t.X = 0d;
                t.Y = 0d;

                continue;
            }

            // In a mutable group, every mutable TranslateTransform is zeroed and every mutable
            // ScaleTransform is set to 1; other child transforms are left as they are.
            if (element.RenderTransform is TransformGroup g && !g.IsFrozen)
            {
                foreach (Transform child in g.Children)
                {
                    if (child is TranslateTransform tt && !tt.IsFrozen)
                    {
                        tt.BeginAnimation(TranslateTransform.XProperty, null);
                        tt.BeginAnimation(TranslateTransform.YProperty, null);
                        tt.X = 0d;
                        tt.Y = 0d;
                    }
                    else if (child is ScaleTransform s && !s.IsFrozen)
                    {
                        s.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                        s.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                        s.ScaleX = 1d;
                        s.ScaleY = 1d;
                    }
                }
            }
        }
    }

    // ConditionalWeakTable values must be reference types; box the counter so it can be incremented in place.
    private sealed class FadeGenerationBox
    {
        /// <summary>
        /// A field, not a property, so Interlocked.Increment can take it by ref. It starts at 0 for
        /// each new element.
        /// </summary>
        public int Value;
    }
}
