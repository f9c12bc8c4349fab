/*
 * Builds a borderless dialog that lists every display with a scaled snapshot and every visible,
 * titled, non-minimized top-level window of other processes with its executable's icon, then
 * reports the pick. On load the window forces itself to the front, and RefreshItemsAsync scans
 * screens and windows on thread-pool tasks and binds them to two list boxes that the radio-button
 * tabs switch between. A cancellation source shared with the Closed handler stops results from
 * being bound after closing or after a newer scan starts. ConfirmSelection sets either
 * SelectedScreenBounds or SelectedHwnd, plus SelectedTitle, and ends with a true result; other
 * exits give false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EVTAREL.Screencast.Capture;
using EVTAREL.Screencast.Logging;

namespace EVTAREL.Screencast.UI
{
    /// <summary>
    /// Premium, Discord-style Screen/Window picker dialog to select display/app target.
    /// </summary>
    public partial class ScreenPickerWindow : Window
    {
        /// <summary>
        /// Peer name shown in the footer; null or whitespace counts as no peer, and the generic
        /// footer text is used.
        /// </summary>
        private readonly string? _targetUsername;
        /// <summary>
        /// Replaced by RefreshItemsAsync on each scan and cancelled and disposed by the Closed
        /// handler; continuations check its token before touching the lists.
        /// </summary>
        private CancellationTokenSource? _loadCts;

        /// <summary>
        /// Together these SetWindowPos flags change only z-order and show the window, keeping its
        /// position and size, so ForceBringToFront passes zeros for coordinates.
        /// </summary>
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_SHOWWINDOW = 0x0040;
        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);

        /// <summary>
        /// Returns an HRESULT where zero means success, which SourceInitialized uses to decide
        /// whether to retry with another attribute id.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool BringWindowToTop(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        /// <summary>
        /// Set only when a display is confirmed, and SelectedHwnd is then zero; callers can tell a
        /// screen choice from a window choice by which one is set.
        /// </summary>
        public Rectangle? SelectedScreenBounds { get; private set; }
        /// <summary>
        /// Nonzero only after a window is confirmed; zero otherwise, including after a screen
        /// choice.
        /// </summary>
        public IntPtr SelectedHwnd { get; private set; } = IntPtr.Zero;
        public string SelectedTitle { get; private set; } = string.Empty;
        public int SelectedFps { get; set; } = 30;

        public ScreenPickerWindow(string? targetUsername = null)
        {
            // Must run first because the footer text block assigned below is created here.
            InitializeComponent();
            _targetUsername = targetUsername;

            if (!string.IsNullOrWhiteSpace(_targetUsername))
            {
                txtTargetPeer.Text = $"Streaming to: {_targetUsername} • Direct WebRTC";
            }
            else
            {
                txtTargetPeer.Text = "Direct WebRTC Stream • 30 FPS";
            }

            // SourceInitialized fires once the native handle exists and before Loaded, so the DWM
            // styling applies before the lists are filled.
            Loaded += ScreenPickerWindow_Loaded;
            SourceInitialized += ScreenPickerWindow_SourceInitialized;
            Closed += ScreenPickerWindow_Closed;
        }

        private void ScreenPickerWindow_SourceInitialized(object? sender, EventArgs e)
        {
            try
            {
                IntPtr hwnd = new WindowInteropHelper(this).Handle;
                // Without a native handle the DWM calls have nothing to target, so styling is
                // skipped.
                if (hwnd == IntPtr.Zero) return;

                // 1. Immersive dark mode title bar attribute (turned off)
                int isImmersiveDarkMode = 0;
                // A nonzero result means the first attribute id was rejected; the same value is
                // then retried under id 19.
                if (DwmSetWindowAttribute(hwnd, 20, ref isImmersiveDarkMode, 4) != 0)
                {
                    DwmSetWindowAttribute(hwnd, 19, ref isImmersiveDarkMode, 4);
                }

                // 2. High-quality rounded corners
                int cornerPreference = 2;
                DwmSetWindowAttribute(hwnd, 33, ref cornerPreference, 4);
            }
            catch { }
        }

        private void ScreenPickerWindow_Closed(object? sender, EventArgs e)
        {
            try
            {
                // Cancelling makes a scan still running in RefreshItemsAsync stop at its token
                // checks instead of binding lists on a closed window; nulling the field makes a
                // later call a no-op.
                _loadCts?.Cancel();
                _loadCts?.Dispose();
                _loadCts = null;
            }
            catch { }
        }

        public void ForceBringToFront()
        {
            try
            {
                // A minimized window cannot come to the front, so the state is restored first.
                WindowState = WindowState.Normal;
                Topmost = true;
                Activate();
                Focus();

                // EnsureHandle creates the native handle if it does not exist yet, so the Win32
                // calls below have a target even before the window is shown.
                IntPtr hwnd = new WindowInteropHelper(this).EnsureHandle();
                if (hwnd != IntPtr.Zero)
                {
                    // Repeats the WPF topmost and activation requests at the native level; the
                    // flags keep position and size, so the zeros are ignored.
                    SetWindowPos(hwnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_SHOWWINDOW);
                    BringWindowToTop(hwnd);
                    SetForegroundWindow(hwnd);
                }
            }
            catch { }
        }

        /// <summary>
        /// As an async void handler, any exception, including a cancelled window scan, is swallowed
        /// here because nothing else could observe it.
        /// </summary>
        private async void ScreenPickerWindow_Loaded(object? sender, RoutedEventArgs e)
        {
            try
            {
                ForceBringToFront();
                await RefreshItemsAsync();
                // Repeated after the scan so the dialog is on top again once the lists are filled.
                ForceBringToFront();
            }
            catch (Exception)
            {
            }
        }

        private async Task RefreshItemsAsync()
        {
            // Cancels any earlier scan still running before a new token is issued; each call only
            // honours the token it captured in ct.
            _loadCts?.Cancel();
            _loadCts?.Dispose();
            _loadCts = new CancellationTokenSource();
            CancellationToken ct = _loadCts.Token;

            // Status text stays visible until the screen list is bound.
            txtEmptyState.Visibility = Visibility.Visible;
            txtEmptyState.Text = "Scanning active screens...";

            IntPtr currentHwnd = IntPtr.Zero;
            // Read on the UI thread and passed to EnumerateWindows so the picker never lists
            // itself; on failure it stays zero, which only disables that filter.
            try { currentHwnd = new WindowInteropHelper(this).EnsureHandle(); } catch (Exception) { }

            // Capture and scaling run on the thread pool to keep the dialog responsive; the images
            // come back frozen, so the UI thread can bind them.
            var screens = await Task.Run(() => EnumerateScreens());
            if (ct.IsCancellationRequested) return;

            lstScreens.ItemsSource = screens;
            txtEmptyState.Visibility = Visibility.Collapsed;
            // Selecting the first display raises SelectionChanged, which enables Go Live while the
            // Screens tab is active.
            if (screens.Count > 0) lstScreens.SelectedIndex = 0;

            // If ct is already cancelled when Task.Run is called, the returned task is cancelled
            // and the await throws into the Loaded handler's catch; the inner check covers
            // cancellation between scheduling and running.
            var windows = await Task.Run(() => ct.IsCancellationRequested ? new List<WindowChoice>() : EnumerateWindows(currentHwnd), ct);
            if (!ct.IsCancellationRequested)
                lstWindows.ItemsSource = windows;
        }

        private static List<ScreenChoice> EnumerateScreens()
        {
            var list = new List<ScreenChoice>();
            // 1-based display number in AllScreens order, used only in the names.
            int i = 1;
            foreach (var s in System.Windows.Forms.Screen.AllScreens)
            {
                var choice = new ScreenChoice
                {
                    Name = s.Primary ? $"Display {i} (Primary)" : $"Display {i}",
                    Resolution = $"{s.Bounds.Width} × {s.Bounds.Height}",
                    Bounds = s.Bounds,
                    IsPrimary = s.Primary
                };

                try
                {
                    // The whole display is copied at native size and then scaled down; any failure
                    // here leaves Thumbnail null but the display is still listed.
                    using var captureBitmap = new Bitmap(s.Bounds.Width, s.Bounds.Height);
                    using (var g = Graphics.FromImage(captureBitmap))
                    {
                        g.CopyFromScreen(s.Bounds.X, s.Bounds.Y, 0, 0, s.Bounds.Size, CopyPixelOperation.SourceCopy);
                    }

                    int thumbWidth = 240;
                    // Keeps the display's aspect ratio at 240 px wide: 1920 × 1080 gives 1080 /
                    // 1920 × 240 = 135, matching the 135-px thumbnail box; Math.Max keeps at least
                    // 1 pixel for very wide bounds.
                    int thumbHeight = (int)Math.Max(1, (double)s.Bounds.Height / s.Bounds.Width * thumbWidth);
                    using var thumbnailBitmap = new Bitmap(thumbWidth, thumbHeight);
                    using (var g = Graphics.FromImage(thumbnailBitmap))
                    {
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.DrawImage(captureBitmap, 0, 0, thumbWidth, thumbHeight);
                    }

                    choice.Thumbnail = ToBitmapSource(thumbnailBitmap);
                }
                catch (Exception)
                {
                }

                list.Add(choice);
                i++;
            }
            return list;
        }

        private static List<WindowChoice> EnumerateWindows(IntPtr currentHwnd)
        {
            var list = new List<WindowChoice>();
            // The callback returns true on every path so enumeration continues past skipped
            // windows.
            Win32Interop.EnumWindows((hWnd, lParam) =>
            {
                // Filters run in order: own window, hidden, minimized, untitled, smaller than 120
                // px in either dimension, shell and IME helper titles, then windows of a process
                // whose name contains EVTAREL.SCREENCAST.
                if (hWnd == currentHwnd) return true;
                if (!Win32Interop.IsWindowVisible(hWnd)) return true;
                if (Win32Interop.IsIconic(hWnd)) return true;

                int len = Win32Interop.GetWindowTextLength(hWnd);
                if (len <= 0) return true;

                // Capacity leaves room for the terminating null and is passed as the maximum
                // count, so the title is not cut short by one character.
                var sb = new StringBuilder(len + 1);
                Win32Interop.GetWindowText(hWnd, sb, sb.Capacity);
                string title = sb.ToString().Trim();
                if (string.IsNullOrWhiteSpace(title)) return true;

                var rect = Win32Interop.GetAccurateWindowBounds(hWnd);
                // Example: a 300 × 100 window is dropped because its height is under 120.
                if (rect.Width < 120 || rect.Height < 120) return true;

                // Filter system/shell windows
                if (title == "Program Manager" || title == "Settings" || 
                    title == "Windows Shell Experience Host" || 
                    title.StartsWith("MSCTFIME", StringComparison.OrdinalIgnoreCase) ||
                    title.StartsWith("Default IME", StringComparison.OrdinalIgnoreCase)) return true;

                // Placeholder kept when the process lookup fails, so the window is still listed
                // with no icon.
                string procName = "App";
                ImageSource? icon = null;
                try
                {
                    Win32Interop.GetWindowThreadProcessId(hWnd, out var pid);
                    if (pid > 0)
                    {
                        using var p = Process.GetProcessById((int)pid);
                        procName = p.ProcessName.ToUpperInvariant();
                        // Returning here skips windows of this application's own process, matched
                        // on the upper-cased name.
                        if (procName.Contains("EVTAREL.SCREENCAST")) return true;

                        // Reading another process's main module can throw, for example on denied
                        // access; this inner catch keeps the window listed without an icon.
                        try
                        {
                            var path = p.MainModule?.FileName;
                            if (!string.IsNullOrWhiteSpace(path) && System.IO.File.Exists(path))
                            {
                                using var ico = System.Drawing.Icon.ExtractAssociatedIcon(path);
                                if (ico != null)
                                {
                                    using var bmp = ico.ToBitmap();
                                    icon = ToBitmapSource(bmp);
                                }
                            }
                        }
                        catch { }
                    }
                }
                catch { }

                list.Add(new WindowChoice
                {
                    Title = title,
                    ProcessName = procName,
                    Hwnd = hWnd,
                    Icon = icon
                });
                return true;
            }, IntPtr.Zero);
            return list;
        }

        private static BitmapSource? ToBitmapSource(Bitmap bitmap)
        {
            try
            {
                // Redrawing into 32-bit premultiplied ARGB gives LockBits one known layout
                // whatever the source format, so the stride and size below hold for screen
                // captures and icons alike.
                using var safeBitmap = new Bitmap(bitmap.Width, bitmap.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                using (var g = Graphics.FromImage(safeBitmap))
                {
                    g.DrawImage(bitmap, 0, 0, bitmap.Width, bitmap.Height);
                }

                var rect = new System.Drawing.Rectangle(0, 0, safeBitmap.Width, safeBitmap.Height);
                var bmpData = safeBitmap.LockBits(rect, ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                try
                {
                    // Buffer length is stride × height: a 240 × 135 thumbnail has a 960-byte
                    // stride and 129,600 bytes. Freezing lets the UI thread use an image built on
                    // a thread-pool thread.
                    var src = BitmapSource.Create(safeBitmap.Width, safeBitmap.Height, 96, 96, PixelFormats.Pbgra32, null, bmpData.Scan0, bmpData.Stride * safeBitmap.Height, bmpData.Stride);
                    src.Freeze();
                    return src;
                }
                finally
                {
                    // Bits are unlocked whether or not creation succeeded.
                    safeBitmap.UnlockBits(bmpData);
                }
            }
            catch (Exception)
            {
                // A null leaves the thumbnail or icon slot blank instead of failing the whole
                // enumeration.
                return null;
            }
        }

        #region Event Handlers

        /// <summary>
        /// With WindowStyle None this header is the only drag handle; DragMove throws unless the
        /// left button is down, hence the check.
        /// </summary>
        private void Header_MouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void CloseButton_Click(object? sender, RoutedEventArgs e)
        {
            // Both close paths report false and leave the selection properties unset, so the
            // caller treats them as a cancel.
            DialogResult = false;
            Close();
        }

        private void Cancel_Click(object? sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Tab_Checked(object? sender, RoutedEventArgs e)
        {
            // Before Loaded the markup's own visibility stands (screens shown, windows collapsed),
            // so changes apply only once the window has loaded.
            if (!IsLoaded) return;

            if (rbScreens.IsChecked == true)
            {
                lstScreens.Visibility = Visibility.Visible;
                lstWindows.Visibility = Visibility.Collapsed;
                // Go Live follows the selection of whichever list is now visible, since the two
                // lists keep separate selections.
                btnShare.IsEnabled = lstScreens.SelectedItem != null;
            }
            else
            {
                lstScreens.Visibility = Visibility.Collapsed;
                lstWindows.Visibility = Visibility.Visible;
                btnShare.IsEnabled = lstWindows.SelectedItem != null;
            }
        }

        /// <summary>
        /// Shared by both lists; it reads the active tab rather than the sender, so the button
        /// always reflects the visible list.
        /// </summary>
        private void ItemList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (rbScreens.IsChecked == true)
            {
                btnShare.IsEnabled = lstScreens.SelectedItem != null;
            }
            else
            {
                btnShare.IsEnabled = lstWindows.SelectedItem != null;
            }
        }

        private void Item_MouseDoubleClick(object? sender, MouseButtonEventArgs e)
        {
            // A double-click on empty list space with nothing selected still confirms, through
            // ConfirmSelection's first-item fallback.
            ConfirmSelection();
        }

        private void Share_Click(object? sender, RoutedEventArgs e)
        {
            ConfirmSelection();
        }

        private void ConfirmSelection()
        {
            try
            {
                if (rbScreens.IsChecked == true)
                {
                    // Falls back to the first display when nothing is selected; with an empty list
                    // nothing is set and the dialog stays open.
                    var selected = lstScreens.SelectedItem as ScreenChoice ?? 
                                   (lstScreens.Items.Count > 0 ? lstScreens.Items[0] as ScreenChoice : null);

                    if (selected != null)
                    {
                        // Cleared so only one target kind is ever set.
                        SelectedHwnd = IntPtr.Zero;
                        SelectedScreenBounds = selected.Bounds;
                        SelectedTitle = selected.Name;
                        
                        ScreencastLogger.Info($"[ScreenPicker] Confirmed screen selection: {selected.Name} ({selected.Resolution})");
                        
                        // Setting DialogResult ends a ShowDialog call with true; on a window not
                        // opened by ShowDialog it throws, and the catch below logs it.
                        DialogResult = true;
                        Close();
                    }
                }
                else if (rbWindows.IsChecked == true)
                {
                    var selected = lstWindows.SelectedItem as WindowChoice ?? 
                                   (lstWindows.Items.Count > 0 ? lstWindows.Items[0] as WindowChoice : null);

                    if (selected != null)
                    {
                        SelectedHwnd = selected.Hwnd;
                        SelectedScreenBounds = null;
                        SelectedTitle = selected.Title;
                        
                        ScreencastLogger.Info($"[ScreenPicker] Confirmed window selection: {selected.Title} (HWND=0x{selected.Hwnd.ToInt64():X})");
                        
                        DialogResult = true;
                        Close();
                    }
                }
            }
            catch (Exception ex)
            {
                // After a failure the dialog stays open and no result is returned.
                ScreencastLogger.Error("[ScreenPicker] Error in ConfirmSelection", ex);
            }
        }

        #endregion

        /// <summary>
        /// Bound by the screens template; Bounds comes straight from Screen.Bounds and is what the
        /// caller receives as SelectedScreenBounds.
        /// </summary>
        public class ScreenChoice
        {
            public string Name { get; set; } = string.Empty;
            public string Resolution { get; set; } = string.Empty;
            public Rectangle Bounds { get; set; }
            public ImageSource? Thumbnail { get; set; }
            public bool IsPrimary { get; set; }
            public override string ToString() => Name;
        }

        /// <summary>
        /// Bound by the applications template; Hwnd is the enumerated top-level handle and
        /// ProcessName is the upper-cased process name or "App".
        /// </summary>
        public class WindowChoice
        {
            public string Title { get; set; } = string.Empty;
            public string ProcessName { get; set; } = string.Empty;
            public IntPtr Hwnd { get; set; }
            public ImageSource? Icon { get; set; }
            public override string ToString() => Title;
        }
    }
}
