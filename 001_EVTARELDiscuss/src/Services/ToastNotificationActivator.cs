/*
 * Connects Windows toast activation to an in-process callback. EnsureComActivatorRegistryEntries
 * writes per-user registry values that point the activator class id at this executable and tie the
 * app user model id to it. RegisterComActivator stores the callback and registers a class factory
 * with COM. When a toast is clicked or answered, COM asks the factory for a DiscussToastActivator,
 * whose Activate turns the native input array into a dictionary and passes it, with the invoked
 * arguments, to the stored callback. All shared state lives in static fields guarded by _sync, and
 * UnregisterComActivator revokes the registration and drops the callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace EVTAREL.Discuss.Services;

/// <summary>
/// Registers the local-server COM endpoint for toast activation (AUMID path).
/// This non-packaged host uses HKCU registrations plus a class factory.
/// </summary>
public static class ToastNotificationActivator
{
    /// <summary>
    /// This value is the Guid of DiscussToastActivator and also appears in both registry values, so
    /// all three must change together.
    /// </summary>
    public const string ActivatorClsid = "7C6B9E14-4F1D-4D3E-8E92-6B7D4A1F9C20";
    /// <summary>
    /// Appended to the LocalServer32 command, so an instance launched through COM receives it on
    /// its command line.
    /// </summary>
    public const string ToastActivatedArg = "-ToastActivated";

    private static readonly object _sync = new();
    /// <summary>
    /// Read by Activate and replaced by RegisterComActivator and UnregisterComActivator, always
    /// under _sync.
    /// </summary>
    private static Action<string, IReadOnlyDictionary<string, string>>? _activationCallback;
    private static ToastActivatorClassFactory? _registeredFactory;
    /// <summary>
    /// Cookie returned by CoRegisterClassObject; zero means there is nothing to revoke.
    /// </summary>
    private static uint _registrationCookie;
    private static bool _isRegistered;

    private const string ClsidRegistrySubKey = @"Software\Classes\CLSID\{" + ActivatorClsid + @"}\LocalServer32";
    private const string AumidRegistrySubKey = @"Software\Classes\AppUserModelId\EVTAREL.Discuss";
    private const uint CLSCTX_LOCAL_SERVER = 0x4;
    private const uint REGCLS_MULTIPLEUSE = 1;

    [DllImport("ole32.dll")]
    private static extern int CoRegisterClassObject(
        ref Guid rclsid,
        [MarshalAs(UnmanagedType.IUnknown)] object pUnk,
        uint dwClsContext,
        uint flags,
        out uint lpdwRegister);

    [DllImport("ole32.dll")]
    private static extern int CoRevokeClassObject(uint dwRegister);

    [StructLayout(LayoutKind.Sequential)]
    internal struct NOTIFICATION_USER_INPUT_DATA
    {
        /// <summary>
        /// Both pointers refer to null-terminated UTF-16 strings that ParseUserInput reads; either
        /// may be zero.
        /// </summary>
        public IntPtr Key;
        public IntPtr Value;
    }

    [ComImport]
    [Guid("53E31837-6600-4A81-9395-75CFFE746F94")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface INotificationActivationCallback
    {
        [PreserveSig]
        int Activate(
            [MarshalAs(UnmanagedType.LPWStr)] string appUserModelId,
            [MarshalAs(UnmanagedType.LPWStr)] string invokedArgs,
            IntPtr data,
            uint count);
    }

    [ComImport]
    [Guid("00000001-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IClassFactory
    {
        [PreserveSig]
        int CreateInstance(
            IntPtr pUnkOuter,
            ref Guid riid,
            out IntPtr ppvObject);

        [PreserveSig]
        int LockServer([MarshalAs(UnmanagedType.Bool)] bool fLock);
    }

    [ComVisible(true)]
    [Guid(ActivatorClsid)]
    public sealed class DiscussToastActivator : INotificationActivationCallback
    {
        /// <summary>
        /// The callback is copied under the lock and invoked outside it, so a slow handler does not
        /// block registration calls. The result is always zero, whether no callback is set or the
        /// callback throws.
        /// </summary>
        public int Activate(string? appUserModelId, string? invokedArgs, IntPtr data, uint count)
        {
            var inputs = ParseUserInput(data, count);
            Action<string, IReadOnlyDictionary<string, string>>? callback;
            lock (_sync)
                callback = _activationCallback;

            if (callback is not null)
            {
                try
                {
                    callback(invokedArgs ?? string.Empty, inputs);
                }
                catch
                {
                    // never let COM activation unwind into the Toast runtime
                }
            }

            return 0;
        }
    }

    [ComVisible(true)]
    private sealed class ToastActivatorClassFactory : IClassFactory
    {
        /// <summary>
        /// Each call builds a fresh activator. GetIUnknownForObject adds one reference and
        /// QueryInterface adds the one handed to the caller, so releasing the first leaves the
        /// caller holding exactly one.
        /// </summary>
        public int CreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject)
        {
            ppvObject = IntPtr.Zero;
            if (pUnkOuter != IntPtr.Zero)
                return unchecked((int)0x80040110); // CLASS_E_NOAGGREGATION

            // Only IUnknown and the activation callback interface are served; any other requested
            // interface gets E_NOINTERFACE with ppvObject left zero.
            if (riid != IUnknownGuid && riid != NotificationCallbackGuid)
                return unchecked((int)0x80004002); // E_NOINTERFACE

            var callback = new DiscussToastActivator();
            var unknown = Marshal.GetIUnknownForObject(callback);
            try
            {
                return Marshal.QueryInterface(unknown, in riid, out ppvObject);
            }
            finally
            {
                Marshal.Release(unknown);
            }
        }

        /// <summary>
        /// Lock requests are accepted but not counted.
        /// </summary>
        public int LockServer(bool fLock) => 0;
    }

    /// <summary>
    /// Returns an empty dictionary for a null pointer, a zero count or more than 64 entries.
    /// Entries are read at data plus i times the struct size; with 16-byte entries, i = 2 sits at
    /// offset 32. Keys are trimmed and compared ignoring case, so " Reply " followed by "reply"
    /// yields one entry keyed "Reply" that holds the second value. Blank keys are skipped, and null
    /// values become empty strings.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> ParseUserInput(IntPtr data, uint count)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (data == IntPtr.Zero || count == 0 || count > 64)
            return result;

        var size = Marshal.SizeOf<NOTIFICATION_USER_INPUT_DATA>();
        for (uint i = 0; i < count; i++)
        {
            var raw = Marshal.PtrToStructure<NOTIFICATION_USER_INPUT_DATA>(IntPtr.Add(data, (int)(i * size)));
            var key = raw.Key == IntPtr.Zero ? null : Marshal.PtrToStringUni(raw.Key);
            var value = raw.Value == IntPtr.Zero ? null : Marshal.PtrToStringUni(raw.Value);
            if (!string.IsNullOrWhiteSpace(key))
                result[key.Trim()] = value ?? string.Empty;
        }

        return result;
    }

    /// <summary>
    /// Returns true when the domain or process name matches a test runner, or when the executable
    /// is not EVTAREL.Discuss.exe. A missing process path gives no verdict, and an exception is
    /// logged and yields false.
    /// </summary>
    internal static bool IsRunningUnderTestHost()
    {
        try
        {
            var appDomainName = AppDomain.CurrentDomain.FriendlyName ?? string.Empty;
            if (appDomainName.Contains("testhost", StringComparison.OrdinalIgnoreCase)
                || appDomainName.Contains("EVTAREL.Discuss.Tests", StringComparison.OrdinalIgnoreCase))
                return true;

            var processName = Process.GetCurrentProcess().ProcessName ?? string.Empty;
            if (processName.Contains("testhost", StringComparison.OrdinalIgnoreCase)
                || processName.Contains("vstest", StringComparison.OrdinalIgnoreCase))
                return true;

            var processPath = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(processPath)
                && !Path.GetFileName(processPath).Equals("EVTAREL.Discuss.exe", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed("notify", "is_running_under_test_host", ex);
        }

        return false;
    }

    /// <summary>
    /// Writes the HKCU LocalServer32 command for the activator CLSID and the
    /// CustomActivator value for the app user model id, when they differ.
    /// </summary>
    public static void EnsureComActivatorRegistryEntries(string? exePath = null)
    {
        // Under a test host the registry is never touched.
        if (IsRunningUnderTestHost())
            return;

        // Only an existing .exe file is registered; a blank, non-.exe or missing path returns
        // silently.
        var path = (exePath ?? Environment.ProcessPath ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(path) || !path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            return;
        if (!File.Exists(path))
            return;

        // Example: C:\App\EVTAREL.Discuss.exe becomes "C:\App\EVTAREL.Discuss.exe"
        // -ToastActivated, with the path quoted so spaces survive.
        var command = $"\"{path}\" {ToastActivatedArg}";
        var clsidBraced = "{" + ActivatorClsid + "}";

        try
        {
            // Each value is read through a read-only key first and written only when it differs,
            // ignoring case, so repeated startups leave matching entries untouched.
            using (var clsidKey = Registry.CurrentUser.OpenSubKey(ClsidRegistrySubKey, writable: false))
            {
                var existing = clsidKey?.GetValue(null) as string;
                if (!string.Equals(existing, command, StringComparison.OrdinalIgnoreCase))
                {
                    using var write = Registry.CurrentUser.CreateSubKey(ClsidRegistrySubKey, writable: true);
                    write?.SetValue(null, command, RegistryValueKind.String);
                }
            }

            using (var sidKey = Registry.CurrentUser.OpenSubKey(AumidRegistrySubKey, writable: false))
            {
                var existing = sidKey?.GetValue("CustomActivator") as string;
                if (!string.Equals(existing, clsidBraced, StringComparison.OrdinalIgnoreCase))
                {
                    using var write = Registry.CurrentUser.CreateSubKey(AumidRegistrySubKey, writable: true);
                    write?.SetValue("CustomActivator", clsidBraced, RegistryValueKind.String);
                }
            }
        }
        catch
        {
            // shell registration is best-effort
        }
    }

    /// <summary>
    /// The callback is always stored, so a later call replaces the handler without registering
    /// again. The result is true only once a registration has succeeded; under a test host the
    /// callback is kept but false is returned.
    /// </summary>
    public static bool RegisterComActivator(Action<string, IReadOnlyDictionary<string, string>> onActivated)
    {
        if (onActivated is null)
            throw new ArgumentNullException(nameof(onActivated));

        lock (_sync)
        {
            _activationCallback = onActivated;
            if (_isRegistered || IsRunningUnderTestHost())
                return _isRegistered;

            try
            {
                var clsid = new Guid(ActivatorClsid);
                var factory = new ToastActivatorClassFactory();
                var hr = CoRegisterClassObject(ref clsid, factory, CLSCTX_LOCAL_SERVER, REGCLS_MULTIPLEUSE, out var cookie);
                // Success needs both a zero HRESULT and a nonzero cookie, because
                // UnregisterComActivator treats a zero cookie as unregistered.
                if (hr == 0 && cookie != 0)
                {
                    // The factory is held in a static field for as long as the registration stays
                    // active.
                    _registeredFactory = factory;
                    _registrationCookie = cookie;
                    _isRegistered = true;
                    return true;
                }
            }
            catch
            {
                // classic toasts still work without COM activation entry
            }

            return false;
        }
    }

    /// <summary>
    /// The callback is cleared first, so any activation that reads it afterwards only returns zero.
    /// All three registration fields are reset on every path, even when revocation throws, so
    /// RegisterComActivator can register again.
    /// </summary>
    public static void UnregisterComActivator()
    {
        lock (_sync)
        {
            _activationCallback = null;
            if (!_isRegistered || _registrationCookie == 0)
            {
                _registeredFactory = null;
                _isRegistered = false;
                _registrationCookie = 0;
                return;
            }

            try
            {
                CoRevokeClassObject(_registrationCookie);
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("notify", "unregister_com_activator", ex);
            }
            finally
            {
                _registeredFactory = null;
                _registrationCookie = 0;
                _isRegistered = false;
            }
        }
    }

    private static readonly Guid IUnknownGuid = new("00000000-0000-0000-C000-000000000046");
    private static readonly Guid NotificationCallbackGuid = new("53E31837-6600-4A81-9395-75CFFE746F94");
}
