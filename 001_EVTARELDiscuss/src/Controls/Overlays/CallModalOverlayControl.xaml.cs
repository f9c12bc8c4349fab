/*
 * Code-behind for the call dialog overlay. It runs a looping two-ring pulse animation around the
 * avatar while a call is marked active, and passes every button and backdrop click to the hosting
 * MainWindow through Host. SetPulseActive records the wanted state in _pulseActive. The storyboard
 * is built only once the control is loaded and visible, and visibility changes or unloading start
 * or stop it again. StopPulseStoryboard returns both rings to opacity 0 and scale 0.88, the same
 * values the XAML starts them at. While Host is null, every click handler does nothing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Controls.Overlays;

public partial class CallModalOverlayControl : UserControl
{
    /// <summary>
    /// The running pulse, or null when stopped; a start always stops the old one first, so two
    /// never run at once.
    /// </summary>
    private Storyboard _pulseStoryboard;
    /// <summary>
    /// Wanted pulse state, kept apart from the storyboard so the pulse can resume when the control
    /// is hidden and shown again or finishes loading later.
    /// </summary>
    private bool _pulseActive;

    internal MainWindow Host { get; set; }

    /// <summary>
    /// One instance shared by all pulse animations; freezing it makes it read-only so it can be
    /// reused across storyboards.
    /// </summary>
    private static readonly QuadraticEase StaticPulseEaseOut = CreateFrozenPulseEase();

    private static QuadraticEase CreateFrozenPulseEase()
    {
        var e = new QuadraticEase { EasingMode = EasingMode.EaseOut };
        if (e.CanFreeze)
            e.Freeze();
        return e;
    }

    public CallModalOverlayControl()
    {
        InitializeComponent();
        // Showing the overlay restarts the pulse only if it is wanted; hiding it stops the
        // storyboard but leaves _pulseActive unchanged.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible && _pulseActive)
                StartPulseStoryboard();
            else
                StopPulseStoryboard();
        };
        // Unloading clears _pulseActive, so after a reload the pulse stays off until
        // SetPulseActive(true) is called again.
        Unloaded += (_, _) => SetPulseActive(false);
    }

    internal void SetPulseActive(bool active)
    {
        // A repeated call with the same value returns early and changes nothing.
        if (_pulseActive == active)
            return;
        _pulseActive = active;
        if (!active)
        {
            StopPulseStoryboard();
            return;
        }

        // Before load, the start waits for the Loaded event; removing the handler before adding it
        // keeps exactly one subscription.
        if (!IsLoaded)
        {
            Loaded -= OnLoadedStartPulse;
            Loaded += OnLoadedStartPulse;
        }
        else
            StartPulseStoryboard();
    }

    private void OnLoadedStartPulse(object sender, RoutedEventArgs e)
    {
        // Runs once: it unsubscribes itself and checks _pulseActive again, since the pulse may
        // have been turned off before loading finished.
        Loaded -= OnLoadedStartPulse;
        if (_pulseActive)
            StartPulseStoryboard();
    }

    private void StartPulseStoryboard()
    {
        try
        {
            StopPulseStoryboard();
            // Nothing runs when DiscussMotionHelper says not to animate or the control is hidden;
            // the stop above has already reset the rings.
            if (!DiscussMotionHelper.ShouldAnimate() || !IsVisible)
                return;

            const int pulseFps = 24;
            var sb = new Storyboard
            {
                RepeatBehavior = RepeatBehavior.Forever,
            };
            // Caps the forever-repeating storyboard at 24 frames per second.
            Timeline.SetDesiredFrameRate(sb, pulseFps);
            // Each ring grows from scale 0.88 to 1.08 while fading from 0.55 to 0 over this 1.8 s.
            TimeSpan halfCycle = TimeSpan.FromSeconds(1.8);

            var easePulse = StaticPulseEaseOut;

            var outerScaleX = new DoubleAnimation(0.88, 1.08, halfCycle)
            {
                EasingFunction = easePulse,
            };
            var outerScaleY = new DoubleAnimation(0.88, 1.08, halfCycle)
            {
                EasingFunction = easePulse,
            };
            var outerOpacity = new DoubleAnimation(0.55, 0, halfCycle)
            {
                EasingFunction = easePulse,
            };
            Storyboard.SetTarget(outerScaleX, PulseOuterScale);
            Storyboard.SetTargetProperty(outerScaleX, new PropertyPath(ScaleTransform.ScaleXProperty));
            Storyboard.SetTarget(outerScaleY, PulseOuterScale);
            Storyboard.SetTargetProperty(outerScaleY, new PropertyPath(ScaleTransform.ScaleYProperty));
            Storyboard.SetTarget(outerOpacity, EllipseCallPulseOuter);
            Storyboard.SetTargetProperty(outerOpacity, new PropertyPath(OpacityProperty));

            // The inner ring starts 0.45 s later, so each repeat lasts 0.45 + 1.8 = 2.25 s and the
            // outer ring holds at opacity 0 for its last 0.45 s.
            TimeSpan innerDelay = TimeSpan.FromSeconds(0.45);
            var innerScaleX = new DoubleAnimation(0.88, 1.08, halfCycle)
            {
                BeginTime = innerDelay,
                EasingFunction = easePulse,
            };
            var innerScaleY = new DoubleAnimation(0.88, 1.08, halfCycle)
            {
                BeginTime = innerDelay,
                EasingFunction = easePulse,
            };
            var innerOpacity = new DoubleAnimation(0.55, 0, halfCycle)
            {
                BeginTime = innerDelay,
                EasingFunction = easePulse,
            };
            Storyboard.SetTarget(innerScaleX, PulseInnerScale);
            Storyboard.SetTargetProperty(innerScaleX, new PropertyPath(ScaleTransform.ScaleXProperty));
            Storyboard.SetTarget(innerScaleY, PulseInnerScale);
            Storyboard.SetTargetProperty(innerScaleY, new PropertyPath(ScaleTransform.ScaleYProperty));
            Storyboard.SetTarget(innerOpacity, EllipseCallPulseInner);
            Storyboard.SetTargetProperty(innerOpacity, new PropertyPath(OpacityProperty));

            sb.Children.Add(outerScaleX);
            sb.Children.Add(outerScaleY);
            sb.Children.Add(outerOpacity);
            sb.Children.Add(innerScaleX);
            sb.Children.Add(innerScaleY);
            sb.Children.Add(innerOpacity);
            _pulseStoryboard = sb;
            // Begun as controllable, with this control as the owner, so that Stop(this) in
            // StopPulseStoryboard can end it.
            sb.Begin(this, true);
        }
        catch
        {
            /* ignore */
        }
    }

    private void StopPulseStoryboard()
    {
        try
        {
            if (_pulseStoryboard != null)
            {
                _pulseStoryboard.Stop(this);
                _pulseStoryboard = null;
            }

            // Clearing the opacity animations before setting the base values puts both rings back
            // at their starting look.
            EllipseCallPulseOuter.BeginAnimation(OpacityProperty, null);
            EllipseCallPulseInner.BeginAnimation(OpacityProperty, null);
            EllipseCallPulseOuter.Opacity = 0;
            EllipseCallPulseInner.Opacity = 0;
            PulseOuterScale.ScaleX = PulseOuterScale.ScaleY = 0.88;
            PulseInnerScale.ScaleX = PulseInnerScale.ScaleY = 0.88;
        }
        catch
        {
            /* ignore */
        }
    }

    private void CallModalBackdrop_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks on the card never reach this handler because CallModalCard_MouseDown marks them
        // handled before they bubble to the backdrop.
        Host?.CallModalBackdrop_MouseDown(sender, e);
    }

    private void CallModalCard_MouseDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
    }

    private void BtnCallModalMinimize_Click(object sender, RoutedEventArgs e)
    {
        Host?.MinimizeCallModal();
    }

    private void BtnCallModalMute_Click(object sender, RoutedEventArgs e)
    {
        Host?.BtnToggleMute_Click(sender, e);
    }

    private void BtnCallModalAudio_Click(object sender, RoutedEventArgs e)
    {
        Host?.BtnCallAudioDevices_Click(sender, e);
    }

    private void BtnCallModalCamera_Click(object sender, RoutedEventArgs e)
    {
        Host?.BtnCallCamera_Click(sender, e);
    }

    private void BtnCallModalViewer_Click(object sender, RoutedEventArgs e)
    {
        Host?.BtnOpenCallViewer_Click(sender, e);
    }

    private void BtnCallModalLiveChip_Click(object sender, RoutedEventArgs e)
    {
        // The live chip opens the same viewer as the viewer button.
        Host?.BtnOpenCallViewer_Click(sender, e);
    }

    private void BtnCallModalShare_Click(object sender, RoutedEventArgs e)
    {
        Host?.BtnStudioShare_Click(sender, e);
    }

    private void BtnCallModalEnd_Click(object sender, RoutedEventArgs e)
    {
        Host?.BtnEndCall_Click(sender, e);
    }

    private void BtnCallModalDecline_Click(object sender, RoutedEventArgs e)
    {
        Host?.BtnDeclineCall_Click(sender, e);
    }

    private void BtnCallModalAccept_Click(object sender, RoutedEventArgs e)
    {
        Host?.BtnAcceptCall_Click(sender, e);
    }
}
