/*
 * Keeps an attachment Image's opacity in step with the thumbnail state of the message bound as its
 * DataContext. Enabling the behaviour hooks DataContextChanged, Loaded and Unloaded, and all three
 * route through SyncForCurrentDataContext: it subscribes to the current message's PropertyChanged
 * and sets opacity to 1 or 0 at once, without a fade. Only a thumbnail change on the message that
 * is still bound reaches ApplyLiveThumbnailTransition, which may play a 140 ms fade, once per
 * binding. Per-image state lives in a private attached property, so one set of static handlers
 * serves every image.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Controls
{
    /// <summary>附件 Image 在缩略图就绪后淡入；宿主复用容器换绑 DataContext 时同步状态，同一消息只播放一次，避免滚动闪白。</summary>
    public static class PhotoRevealBehavior
    {
        /// <summary>
        /// Per-image bookkeeping, stored through StateProperty. It holds the subscribed message and
        /// the exact delegate so the handler can be removed later. It also records whether the
        /// current binding is already revealed, and whether the element events are hooked, so
        /// enabling twice never adds them twice.
        /// </summary>
        private sealed class RevealState
        {
            public DiscussMessageItem? SubscribedItem;
            public System.ComponentModel.PropertyChangedEventHandler? PropertyChangedHandler;
            public bool RevealedCurrentItem;
            public bool HooksAttached;
        }

        /// <summary>
        /// Frozen so one easing instance can be shared by every reveal animation without change
        /// tracking.
        /// </summary>
        private static CubicEase CreateFrozenEase()
        {
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            ease.Freeze();
            return ease;
        }

        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.RegisterAttached(
                "IsEnabled",
                typeof(bool),
                typeof(PhotoRevealBehavior),
                new PropertyMetadata(false, OnIsEnabledChanged));

        public static bool GetIsEnabled(DependencyObject obj) => (bool)obj.GetValue(IsEnabledProperty);

        public static void SetIsEnabled(DependencyObject obj, bool value)
            => obj.SetValue(IsEnabledProperty, value);

        /// <summary>
        /// Private attached slot for RevealState. It is created lazily by GetOrCreateState; the
        /// event handlers only read it and do nothing if it is absent.
        /// </summary>
        private static readonly DependencyProperty StateProperty =
            DependencyProperty.RegisterAttached(
                "State",
                typeof(RevealState),
                typeof(PhotoRevealBehavior),
                new PropertyMetadata(null));

        private static readonly CubicEase RevealEaseOut = CreateFrozenEase();

        private static RevealState GetOrCreateState(Image img)
        {
            if (img.GetValue(StateProperty) is RevealState state)
                return state;

            state = new RevealState();
            img.SetValue(StateProperty, state);
            return state;
        }

        /// <summary>
        /// Targets that are not Image are ignored. Enabling syncs at once, so an image whose
        /// DataContext is already set gets the right opacity without waiting for an event.
        /// Disabling unhooks everything and stops any fade but leaves the last local Opacity in
        /// place.
        /// </summary>
        private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Image img)
                return;

            var enabled = (bool)e.NewValue;
            var state = GetOrCreateState(img);
            if (enabled)
            {
                if (!state.HooksAttached)
                {
                    state.HooksAttached = true;
                    img.DataContextChanged += OnImageDataContextChanged;
                    img.Loaded += OnImageLoaded;
                    img.Unloaded += OnImageUnloaded;
                }

                SyncForCurrentDataContext(img, state, subscribeEvents: true);
            }
            else
            {
                if (state.HooksAttached)
                {
                    state.HooksAttached = false;
                    img.DataContextChanged -= OnImageDataContextChanged;
                    img.Loaded -= OnImageLoaded;
                    img.Unloaded -= OnImageUnloaded;
                }

                Unsubscribe(state);
                // Passing null to BeginAnimation removes the animation so the base Opacity value
                // shows again.
                img.BeginAnimation(UIElement.OpacityProperty, null);
            }
        }

        private static void OnImageDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is Image img && img.GetValue(StateProperty) is RevealState state)
                SyncForCurrentDataContext(img, state, subscribeEvents: true);
        }

        /// <summary>
        /// Unloaded cleared SubscribedItem, so on reload the sync sees a different item, resets the
        /// revealed flag and subscribes again.
        /// </summary>
        private static void OnImageLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is Image img && img.GetValue(StateProperty) is RevealState state)
                SyncForCurrentDataContext(img, state, subscribeEvents: true);
        }

        /// <summary>
        /// Dropping the subscription matters because the handler closure captures the Image; a
        /// message that outlives the row would otherwise keep the row's image reachable.
        /// </summary>
        private static void OnImageUnloaded(object sender, RoutedEventArgs e)
        {
            if (sender is Image img && img.GetValue(StateProperty) is RevealState state)
            {
                Unsubscribe(state);
                img.BeginAnimation(UIElement.OpacityProperty, null);
            }
        }

        /// <summary>
        /// Can be called repeatedly; with nothing subscribed it only clears the two fields.
        /// </summary>
        private static void Unsubscribe(RevealState state)
        {
            if (state.SubscribedItem != null && state.PropertyChangedHandler != null)
                state.SubscribedItem.PropertyChanged -= state.PropertyChangedHandler;

            state.SubscribedItem = null;
            state.PropertyChangedHandler = null;
        }

        /// <summary>
        /// Example: a reused row moves from message A to B. SubscribedItem A differs from B, so A's
        /// handler is removed, any fade is stopped and the revealed flag is reset; then B is
        /// subscribed. If B already has a thumbnail, it is shown at full opacity with no fade.
        /// Re-syncing the same message skips the unsubscribe and the subscribe and just reapplies
        /// opacity.
        /// </summary>
        private static void SyncForCurrentDataContext(Image img, RevealState state, bool subscribeEvents)
        {
            var nextMsg = img.DataContext as DiscussMessageItem;
            if (!ReferenceEquals(state.SubscribedItem, nextMsg))
            {
                Unsubscribe(state);
                img.BeginAnimation(UIElement.OpacityProperty, null);
                state.RevealedCurrentItem = false;
            }

            // A null DataContext, or one that is not a message, hides the image; any earlier
            // subscription was already dropped above.
            if (nextMsg == null)
            {
                img.Opacity = 0;
                state.RevealedCurrentItem = false;
                return;
            }

            // Every caller here passes true. The lambda captures nextMsg so a later notification
            // can be checked against the binding that was current when it was subscribed.
            if (subscribeEvents && state.SubscribedItem == null)
            {
                var handler = new System.ComponentModel.PropertyChangedEventHandler((_, args) =>
                    OnBoundMessagePropertyChanged(img, state, nextMsg, args));
                state.SubscribedItem = nextMsg;
                state.PropertyChangedHandler = handler;
                nextMsg.PropertyChanged += handler;
            }

            if (nextMsg.HasThumbnail)
            {
                img.BeginAnimation(UIElement.OpacityProperty, null);
                img.Opacity = 1.0;
                // Marking an already-present thumbnail as revealed stops later ThumbnailSource
                // notifications from replaying the fade while scrolling.
                state.RevealedCurrentItem = true;
                return;
            }

            img.BeginAnimation(UIElement.OpacityProperty, null);
            img.Opacity = 0;
            state.RevealedCurrentItem = false;
        }

        /// <summary>
        /// A null or empty PropertyName means all properties changed, so it is handled like a
        /// thumbnail change; other names are ignored. Notifications raised off the UI thread are
        /// queued to the image's dispatcher.
        /// </summary>
        private static void OnBoundMessagePropertyChanged(Image img, RevealState state, DiscussMessageItem msg,
            System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.PropertyName)
                && !string.Equals(e.PropertyName, nameof(DiscussMessageItem.ThumbnailSource), StringComparison.Ordinal)
                && !string.Equals(e.PropertyName, nameof(DiscussMessageItem.HasThumbnail), StringComparison.Ordinal))
            {
                return;
            }

            if (!img.Dispatcher.CheckAccess())
            {
                _ = img.Dispatcher.BeginInvoke(() => ApplyLiveThumbnailTransition(img, state, msg));
                return;
            }

            ApplyLiveThumbnailTransition(img, state, msg);
        }

        private static void ApplyLiveThumbnailTransition(Image img, RevealState state, DiscussMessageItem msg)
        {
            // 宿主已复用或已换绑：属性变更通知可能晚于 DataContextChanged，仅当仍挂载本消息时处理。
            if (!ReferenceEquals(state.SubscribedItem, msg) || !ReferenceEquals(img.DataContext, msg))
                return;

            // A thumbnail that disappears hides the image and clears the flag, so a later
            // thumbnail can fade in again.
            if (!msg.HasThumbnail)
            {
                img.BeginAnimation(UIElement.OpacityProperty, null);
                img.Opacity = 0;
                state.RevealedCurrentItem = false;
                return;
            }

            // Repeated notifications for one binding never restart a fade that already ran.
            if (state.RevealedCurrentItem)
                return;

            state.RevealedCurrentItem = true;
            // The local Opacity is set to 1 first because FillBehavior.Stop releases the property
            // after 140 ms. The image then rests at that base value rather than snapping back to
            // 0.
            if (DiscussMotionHelper.ShouldAnimate() && !BubbleHoverRowPanel.GetIsScrollHoverSuppressed(img))
            {
                img.Opacity = 1.0;
                var anim = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(140))
                {
                    EasingFunction = RevealEaseOut,
                    FillBehavior = FillBehavior.Stop
                };
                img.BeginAnimation(UIElement.OpacityProperty, anim);
                return;
            }

            // When motion is off or scroll-hover suppression is set on the image, the image is
            // shown instantly.
            img.BeginAnimation(UIElement.OpacityProperty, null);
            img.Opacity = 1.0;
        }
    }
}
