/*
 * Shows Windows tray balloon notifications through one shared NotifyIcon. Initialize must run
 * first: it finds a logo file, writes identity values under the current user's registry, loads a
 * tray icon and wires the balloon-click and double-click handlers. Until then ShowNotification
 * finds no icon and shows nothing. ShowNotification drops an exact repeat within three seconds,
 * cleans and truncates the text, and stores the optional callback that OnBalloonTipClicked later
 * runs. One lock guards all mutable state, and Dispose frees the icon so that Initialize can run
 * again.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace EVTAREL.Scheduler.Services
{
    public sealed class WindowsNotificationService : IDisposable
    {
        private const string APP_USER_MODEL_ID = "EVTAREL.Scheduler";
        private const string DISPLAY_NAME = "EVTAREL Scheduler";
        private const string DiscussSingleInstanceMutexName = @"Local\EVTAREL_Discuss_SingleInstance_Mutex";

        /// <summary>
        /// Created eagerly, and the private constructor stops other code from making a second
        /// instance with its own tray icon.
        /// </summary>
        private static readonly WindowsNotificationService _instance = new WindowsNotificationService();
        public static WindowsNotificationService Instance => _instance;
        /// <summary>
        /// ShowNotification and OnBalloonTipClicked copy what they need under this lock and make
        /// their outside calls after releasing it.
        /// </summary>
        private readonly object _lock = new object();

        private NotifyIcon _notifyIcon;
        /// <summary>
        /// Kept apart from the NotifyIcon so that Dispose can free the icon this class loaded; it
        /// stays null when the system icon is used instead.
        /// </summary>
        private Icon _trayIconHandle;
        /// <summary>
        /// Only one callback is held, and each notification replaces it, so clicking an older
        /// balloon runs the newest callback.
        /// </summary>
        private Action _lastClickAction;
        private bool _isInitialized = false;
        private string _cachedLogoPath;

        /// <summary>
        /// The text and time of the last balloon shown, used to drop exact repeats.
        /// </summary>
        private DateTime _lastNotificationTime = DateTime.MinValue;
        private string _lastNotificationKey = string.Empty;

        private WindowsNotificationService() { }

        /// <summary>
        /// Returns true only if the named mutex already exists; the handle is closed at once so
        /// this check never holds the mutex, and any exception counts as not running.
        /// </summary>
        public static bool IsEvtarelDiscussRunning()
        {
            try
            {
                if (Mutex.TryOpenExisting(zl.aox.Ls(), out Mutex m))
                {
                    m.Dispose();
                    return true;
                }
            }
            catch
            {
                /* ignore */
            }

            return false;
        }

        /// <summary>
        /// A second call returns at once. If any step throws, _isInitialized stays false and a
        /// later call starts over.
        /// </summary>
        public void Initialize()
        {
            lock (_lock)
            {
                if (_isInitialized) return;

                try
                {
                    // The logo path is resolved first because the registration writes it only for
                    // a file that exists.
                    _cachedLogoPath = GetLogoPath();
                    RegisterAppUserModelId(_cachedLogoPath);

                    _notifyIcon = new NotifyIcon();
                    _trayIconHandle = LoadTrayIcon();
                    // When neither the embedded resource nor a disk file gives an icon, the stock
                    // information icon is used.
                    _notifyIcon.Icon = _trayIconHandle ?? SystemIcons.Information;
                    _notifyIcon.Text = zl.aox.LT();
                    // ShowNotification checks Visible, so balloons appear only while this is true.
                    _notifyIcon.Visible = true;
                    _notifyIcon.BalloonTipClicked += OnBalloonTipClicked;
                    // Double-click tray → show the task pane and refresh.
                    _notifyIcon.DoubleClick += delegate { try { Globals.ThisAddIn?.ShowTaskPaneAndRefresh(null); } catch { } };

                    // Set last, so a failure in any earlier step leaves the service uninitialized.
                    _isInitialized = true;
                }
                catch (Exception)
                {
                    /* ignore */
                }
            }
        }

        /// <summary>
        /// After this, clicking a balloon that is already on screen does nothing.
        /// </summary>
        public void ClearPendingClickAction()
        {
            lock (_lock)
            {
                _lastClickAction = null;
            }
        }

        public void ShowNotification(string title, string message, ToolTipIcon icon = ToolTipIcon.Info, int timeoutMs = 8000, Action onClick = null)
        {
            // Either a title or a message is enough; a notification with both blank is dropped.
            if (string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(message)) return;

            NotifyIcon nfy;
            string safeTitle, safeMessage;

            lock (_lock)
            {
                // Example: the same title and message at 10.0 s and again at 12.5 s is dropped,
                // and the stored time is not updated. At 13.0 s the gap is exactly 3.0 s, so the
                // balloon shows and the window restarts.
                var dedupeKey = title + zl.aox.n() + message;
                var now = DateTime.UtcNow;
                if (dedupeKey == _lastNotificationKey && (now - _lastNotificationTime).TotalSeconds < 3.0)
                    return;
                _lastNotificationKey = dedupeKey;
                _lastNotificationTime = now;

                // This is replaced even when onClick is null, so a notification without a callback
                // clears the previous one.
                _lastClickAction = onClick;
                nfy = _notifyIcon;
                safeTitle = SanitizeForBalloon(title, 63);
                // A title that cleans down to nothing gets a default title, so the balloon still
                // has a heading.
                if (string.IsNullOrWhiteSpace(safeTitle)) safeTitle = zl.aox.H();
                safeMessage = SanitizeForBalloon(message, 255);
            }

            try
            {
                // The icon reference was copied under the lock. A null or hidden icon, as before
                // Initialize or after Dispose, means nothing is shown, and ShowBalloonTip runs
                // outside the lock.
                if (nfy != null && nfy.Visible)
                {
                    nfy.ShowBalloonTip(timeoutMs, safeTitle, safeMessage, icon);
                }
            }
            catch (Exception)
            {
                /* ignore */
            }
        }

        /// <summary>
        /// Collapses line breaks and tabs to single spaces, drops control characters and truncates to maxLen.
        /// </summary>
        internal static string SanitizeForBalloon(string s, int maxLen)
        {
            if (string.IsNullOrEmpty(s) || maxLen <= 0) return string.Empty;

            var sb = new StringBuilder(Math.Min(s.Length, maxLen));
            for (var i = 0; i < s.Length; i++)
            {
                var c = s[i];
                // Each run of line breaks and tabs becomes one space, and no space is added at the
                // start; "a\r\n\tb" becomes "a b".
                if (c == '\r' || c == '\n' || c == '\t')
                {
                    if (sb.Length > 0 && sb[sb.Length - 1] != ' ')
                        sb.Append(' ');
                    continue;
                }

                // Other C0 control characters and DEL are dropped without a space. Characters
                // above 127, including surrogates, pass through.
                if (c < 32 || c == 127) continue;

                sb.Append(c);
            }

            // Trim removes the space that a final line break leaves. Length is measured after
            // cleaning, so dropped characters do not count against maxLen.
            var t = sb.ToString().Trim();
            // Longer text keeps maxLen - 3 characters plus the suffix below; with maxLen 255 and a
            // 300-character result, 252 are kept. With maxLen 3 or less, the text is cut at maxLen
            // and gets no suffix.
            if (t.Length <= maxLen) return t;

            // Do not split a surrogate pair when cutting.
            var cut = maxLen > 3 ? maxLen - 3 : maxLen;
            // A high surrogate as the last kept character would lose its pair, so it is dropped
            // too; a cut of 252 with a high surrogate at index 251 keeps 251 characters.
            if (cut > 0 && char.IsHighSurrogate(t[cut - 1]))
                cut--;
            if (maxLen <= 3)
                return t.Substring(0, Math.Max(0, cut));
            return t.Substring(0, Math.Max(0, cut)) + zl.aox.jd();
        }

        /// <summary>
        /// Creates the key under HKEY_CURRENT_USER if it is absent. The icon value is written only
        /// for an existing file, and any registry failure is ignored so that Initialize continues.
        /// </summary>
        private static void RegisterAppUserModelId(string iconResourcePath)
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(zl.aox.Lt()))
                {
                    if (key != null)
                    {
                        key.SetValue(zl.aox.LU(), zl.aox.H(), RegistryValueKind.String);
                        key.SetValue(zl.aox.Lu(), 1, RegistryValueKind.DWord);
                        if (!string.IsNullOrWhiteSpace(iconResourcePath) && File.Exists(iconResourcePath))
                        {
                            key.SetValue(zl.aox.LV(), iconResourcePath, RegistryValueKind.String);
                        }
                    }
                }
            }
            catch (Exception)
            {
                /* ignore */
            }
        }

        /// <summary>
        /// Tries the embedded resource first, then a file on disk, and scales the result to the
        /// system small-icon size. The intermediate icon is disposed, the caller owns the resized
        /// copy, and null is returned if both sources fail.
        /// </summary>
        private static Icon LoadTrayIcon()
        {
            Size size = SystemInformation.SmallIconSize;
            try
            {
                using (var stream = typeof(WindowsNotificationService).Assembly.GetManifestResourceStream(zl.aox.Lv()))
                {
                    if (stream != null)
                    {
                        using (var loaded = new Icon(stream))
                            return new Icon(loaded, size);
                    }
                }
            }
            catch { }

            try
            {
                var disk = FindTabUpgradeFreeIconOnDisk();
                if (!string.IsNullOrWhiteSpace(disk) && File.Exists(disk))
                {
                    using (var loaded = new Icon(disk))
                        return new Icon(loaded, size);
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Checks in order the assembly directory, a subfolder of it, a folder under local app data
        /// and one under roaming app data. The first existing file wins, and any exception gives
        /// null.
        /// </summary>
        private static string GetLogoPath()
        {
            try
            {
                var assemblyLocation = Path.GetDirectoryName(typeof(WindowsNotificationService).Assembly.Location);
                if (!string.IsNullOrWhiteSpace(assemblyLocation))
                {
                    var candidateDirect = Path.Combine(assemblyLocation, zl.aox.LW());
                    if (File.Exists(candidateDirect)) return candidateDirect;

                    var candidateAssets = Path.Combine(assemblyLocation, zl.aox.Lw(), zl.aox.LW());
                    if (File.Exists(candidateAssets)) return candidateAssets;
                }

                var localAppDataProduct = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var localCandidate = Path.Combine(localAppDataProduct, zl.aox.LX(), zl.aox.iK());
                if (Directory.Exists(localCandidate))
                {
                    var logoPath = Path.Combine(localCandidate, zl.aox.LW());
                    if (File.Exists(logoPath)) return logoPath;
                }

                var appDataProduct = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                var roamingCandidate = Path.Combine(appDataProduct, zl.aox.iK());
                if (Directory.Exists(roamingCandidate))
                {
                    var logoPath = Path.Combine(roamingCandidate, zl.aox.LW());
                    if (File.Exists(logoPath)) return logoPath;
                }
            }
            catch
            {
                /* ignore */
            }

            return null;
        }

        /// <summary>
        /// Runs the same search as GetLogoPath for a different file name, but skips the roaming
        /// folder.
        /// </summary>
        private static string FindTabUpgradeFreeIconOnDisk()
        {
            try
            {
                var assemblyLocation = Path.GetDirectoryName(typeof(WindowsNotificationService).Assembly.Location);
                if (!string.IsNullOrWhiteSpace(assemblyLocation))
                {
                    var direct = Path.Combine(assemblyLocation, zl.aox.Lx());
                    if (File.Exists(direct)) return direct;
                    var assets = Path.Combine(assemblyLocation, zl.aox.Lw(), zl.aox.Lx());
                    if (File.Exists(assets)) return assets;
                }

                var localAppDataProduct = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var localCandidate = Path.Combine(localAppDataProduct, zl.aox.LX(), zl.aox.iK());
                if (Directory.Exists(localCandidate))
                {
                    var icon = Path.Combine(localCandidate, zl.aox.Lx());
                    if (File.Exists(icon)) return icon;
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Fields are nulled and _isInitialized is reset, so a later Initialize builds a new icon.
        /// Hiding the icon before disposing it takes it out of the tray.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                _lastClickAction = null;
                if (_notifyIcon != null)
                {
                    try
                    {
                        _notifyIcon.Visible = false;
                        _notifyIcon.Dispose();
                    }
                    catch { }
                    _notifyIcon = null;
                }
                if (_trayIconHandle != null)
                {
                    try
                    {
                        _trayIconHandle.Dispose();
                    }
                    catch { }
                    _trayIconHandle = null;
                }
                _isInitialized = false;
            }
        }

        /// <summary>
        /// The callback is read under the lock but run after the lock is released, and any
        /// exception it throws is swallowed.
        /// </summary>
        private void OnBalloonTipClicked(object sender, EventArgs e)
        {
            Action act;
            lock (_lock)
            {
                act = _lastClickAction;
            }
            try
            {
                act?.Invoke();
            }
            catch (Exception)
            {
                /* ignore */
            }
        }
    }
}
