/*
 * Shows the details of a ringing call in a small WPF popup and keeps it pinned near the
 * bottom-right corner of its monitor's work area. UpdateCall fills the text fields from an
 * IncomingCallState, then positions the window at once and again after layout. Load, resize, DPI
 * and display-setting changes all feed one queued reposition on the dispatcher. The Accept,
 * Decline and focus buttons only raise events for the owner to handle, and the pulse-dot animation
 * runs only while the window is visible and motion is allowed.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss
{
    /// <summary>
    /// Floating top-most popup shown when a new call is ringing.
    /// </summary>
    public partial class IncomingCallPopupWindow : Window
    {
        /// <summary>
        /// These are the Win32 GWL_EXSTYLE index and the WS_EX_TOOLWINDOW extended style bit.
        /// </summary>
        private const int GwlExStyle = -20;
        private const int WsExToolWindow = 0x00000080;

        private readonly Storyboard? _pulseDotStoryboard;
        private bool _osEventsSubscribed;
        /// <summary>
        /// Set while a reposition is waiting on the dispatcher, so a burst of requests turns into
        /// one PositionBottomRight call.
        /// </summary>
        private bool _repositionQueued;

        /// <summary>
        /// Both the 32-bit and 64-bit entry points are declared, and the Compat helpers below pick
        /// one by pointer size at runtime.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern int GetWindowLong32(nint hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")]
        private static extern nint GetWindowLongPtr64(nint hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        private static extern int SetWindowLong32(nint hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
        private static extern nint SetWindowLongPtr64(nint hWnd, int nIndex, nint dwNewLong);

        public event EventHandler? AcceptRequested;
        public event EventHandler? DeclineRequested;
        public event EventHandler? FocusMainRequested;

        public string CurrentCallId { get; private set; } = string.Empty;

        public IncomingCallPopupWindow()
        {
            // Theme resources are loaded before InitializeComponent so the XAML can resolve them
            // while it is parsed.
            ThemeManager.EnsureResourcesLoaded();
            InitializeComponent();
            // TryFindResource yields null when the resource is absent, so every later use of the
            // storyboard goes through ?.
            _pulseDotStoryboard = TryFindResource("PulseDotStoryboard") as Storyboard;
            ThemeManager.RegisterWindow(this, false);

            Loaded += (_, _) => SchedulePositionBottomRight();
            SizeChanged += (_, _) => SchedulePositionBottomRight();
            IsVisibleChanged += (_, _) =>
            {
                if (IsVisible && DiscussMotionHelper.ShouldAnimate())
                {
                    try { _pulseDotStoryboard?.Begin(this, isControllable: true); } catch { }
                }
                else
                {
                    // Stopping can leave the dot part-way through a fade, so its opacity is reset
                    // to fully opaque.
                    try { _pulseDotStoryboard?.Stop(this); } catch { }
                    if (PulseDotBorder != null)
                        PulseDotBorder.Opacity = 1;
                }
            };

            // SystemEvents is static and keeps a reference to this handler, so the flag records
            // the subscription and OnClosed removes it only if it was made.
            try
            {
                SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
                _osEventsSubscribed = true;
            }
            catch { }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            try
            {
                var hWnd = new WindowInteropHelper(this).Handle;
                // The handle is zero until the window's source exists, so the style change is
                // skipped if it is missing.
                if (hWnd != nint.Zero)
                {
                    var exStyle = GetWindowLongPtrCompat(hWnd, GwlExStyle);
                    // OR-ing the bit keeps the window's existing extended styles.
                    SetWindowLongPtrCompat(hWnd, GwlExStyle, exStyle | WsExToolWindow);
                    DiscussNotificationService.TryExcludeWindowFromCapture(hWnd);
                }
            }
            catch { }
        }

        protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
        {
            base.OnDpiChanged(oldDpi, newDpi);
            SchedulePositionBottomRight();
        }

        protected override void OnClosed(EventArgs e)
        {
            if (_osEventsSubscribed)
            {
                _osEventsSubscribed = false;
                try { SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged; }
                catch { }
            }
            try { _pulseDotStoryboard?.Stop(this); } catch { }
            if (PulseDotBorder != null)
                PulseDotBorder.Opacity = 1;
            base.OnClosed(e);
        }

        private void OnDisplaySettingsChanged(object? sender, EventArgs e)
        {
            if (Dispatcher.HasShutdownStarted)
                return;
            // This event may be raised off the UI thread, so the reposition is marshalled onto the
            // window's dispatcher.
            _ = Dispatcher.BeginInvoke(new Action(SchedulePositionBottomRight), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        public void UpdateCall(IncomingCallState state)
        {
            CurrentCallId = state.CallId;
            var callerName = string.IsNullOrWhiteSpace(state.CallerUsername) ? "EVTAREL Member" : state.CallerUsername.Trim();

            TxtCallerName.Text = callerName;
            TxtAvatarInitials.Text = BuildInitials(callerName);

            var badge = state.IsGroupCall
                ? (state.IsVideo ? "Incoming Group Video Call" : "Incoming Group Call")
                : (state.IsVideo ? "Incoming Video Call" : "Incoming Voice Call");
            TxtCallTypeBadge.Text = badge;

            var contextText = string.IsNullOrWhiteSpace(state.TaskName)
                ? (state.IsGroupCall ? "General Project Discussion" : "Direct Call")
                : state.TaskName;

            // A blank or "ALL" Wbs shows only the context. For example, Wbs "1.2" on a group call
            // with no task name gives "[1.2] General Project Discussion".
            TxtCallSubtitle.Text = string.IsNullOrWhiteSpace(state.Wbs) || string.Equals(state.Wbs, "ALL", StringComparison.OrdinalIgnoreCase)
                ? contextText
                : $"[{state.Wbs}] {contextText}";

            // Only the last path segment of the project file is shown, and the line collapses when
            // there is nothing to show.
            var projectDisplay = string.IsNullOrWhiteSpace(state.ProjectFile)
                ? string.Empty
                : Path.GetFileName(state.ProjectFile);
            TxtProjectSubtitle.Text = projectDisplay;
            TxtProjectSubtitle.Visibility = string.IsNullOrWhiteSpace(projectDisplay)
                ? Visibility.Collapsed
                : Visibility.Visible;

            // The immediate call uses the current size; the queued one runs at Loaded priority,
            // after layout has measured the new text.
            PositionBottomRight();
            SchedulePositionBottomRight();
        }

        private void SchedulePositionBottomRight()
        {
            // The shutdown check keeps work off a dispatcher that is closing.
            if (_repositionQueued || Dispatcher.HasShutdownStarted)
                return;

            _repositionQueued = true;
            _ = Dispatcher.BeginInvoke(new Action(() =>
            {
                // The flag is cleared first so that any later request can queue again.
                _repositionQueued = false;
                PositionBottomRight();
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void PositionBottomRight()
        {
            try
            {
                var hWnd = new WindowInteropHelper(this).Handle;
                var workArea = DiscussNotificationService.GetMonitorWorkAreaDip(this, hWnd);
                // ActualWidth and ActualHeight are 0 before the first layout, so fixed sizes stand
                // in. With a work area whose right edge is 1920 and a width of 376, Left =
                // max(Left+12, 1920−376−16) = 1528. Max keeps at least 12 DIP from the left and
                // top edges when the window is larger than the area.
                var w = ActualWidth > 10 ? ActualWidth : 376;
                var h = ActualHeight > 10 ? ActualHeight : 238;

                Left = Math.Max(workArea.Left + 12, workArea.Right - w - 16);
                Top = Math.Max(workArea.Top + 12, workArea.Bottom - h - 16);
            }
            catch { }
        }

        private static nint GetWindowLongPtrCompat(nint hWnd, int nIndex)
        {
            return IntPtr.Size == 8 ? GetWindowLongPtr64(hWnd, nIndex) : GetWindowLong32(hWnd, nIndex);
        }

        private static void SetWindowLongPtrCompat(nint hWnd, int nIndex, nint value)
        {
            if (IntPtr.Size == 8)
                SetWindowLongPtr64(hWnd, nIndex, value);
            else
                SetWindowLong32(hWnd, nIndex, unchecked((int)value));
        }

        /// <summary>
        /// Splits on space, dot and underscore and uses the first two parts. "red.fox" gives "RF",
        /// "blue" gives "BL", "x" gives "X", and a name made only of separators gives "?".
        /// </summary>
        private static string BuildInitials(string name)
        {
            var parts = (name ?? string.Empty)
                .Split(new[] { ' ', '.', '_' }, StringSplitOptions.RemoveEmptyEntries)
                .Take(2)
                .ToArray();
            if (parts.Length == 0)
                return "?";
            if (parts.Length == 1)
                return parts[0].Length >= 2 ? parts[0].Substring(0, 2).ToUpperInvariant() : parts[0].ToUpperInvariant();
            return $"{char.ToUpperInvariant(parts[0][0])}{char.ToUpperInvariant(parts[1][0])}";
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                // DragMove throws if the left button is no longer down, so that exception is
                // swallowed.
                try { DragMove(); }
                catch { }
            }
        }

        /// <summary>
        /// These handlers only raise events; closing the window or changing the call is left to
        /// subscribers.
        /// </summary>
        private void BtnAccept_Click(object sender, RoutedEventArgs e) => AcceptRequested?.Invoke(this, EventArgs.Empty);
        private void BtnDecline_Click(object sender, RoutedEventArgs e) => DeclineRequested?.Invoke(this, EventArgs.Empty);
        private void BtnFocusMain_Click(object sender, RoutedEventArgs e) => FocusMainRequested?.Invoke(this, EventArgs.Empty);
    }
}
