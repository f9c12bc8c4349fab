/*
 * Wraps a raw window handle in IWin32Window so Windows Forms dialogs can take the host process's
 * main window as their owner. GetProjectWindow reads that handle from the current process.
 */
using System;
using System.Windows.Forms;

namespace EVTAREL.Scheduler.Utilities
{
    /// <summary>
    /// Wrapper-klass för att exponera ett fönsters HWND via IWin32Window-interfacet.
    /// Detta är nödvändigt för att visa Windows Forms MessageBox och andra dialoger
    /// korrekt ovanför värdprogrammets fönster när de visas från en VSTO-add-in.
    /// </summary>
    public class WindowWrapper : System.Windows.Forms.IWin32Window
    {
        public IntPtr Handle { get; }

        public WindowWrapper(IntPtr handle)
        {
            Handle = handle;
        }

        /// <summary>
        /// Hämtar huvudfönstrets HWND för den aktuella processen för användning med IWin32Window
        /// i MessageBox-anrop. Detta gör att MessageBoxen hamnar ovanför app-fönstret.
        /// </summary>
        public static IWin32Window GetProjectWindow()
        {
            try
            {
                // MainWindowHandle is zero when the process has no main window. That case and any
                // exception both end in null, so callers must handle a missing owner.
                IntPtr projectHwnd = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                if (projectHwnd != IntPtr.Zero)
                {
                    return new WindowWrapper(projectHwnd);
                }
            }
            catch { }
            return null;
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct NativeRect
        {
            public int Left, Top, Right, Bottom;
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out NativeRect rect);

        /// <summary>
        /// The window's bounds in screen coordinates: a WinForms window's own bounds, else the
        /// native window rectangle, else the primary screen's working area.
        /// </summary>
        public static System.Drawing.Rectangle GetWindowRect(IntPtr handle)
        {
            var control = Control.FromHandle(handle);
            if (control != null)
            {
                return control is Form ? control.Bounds : control.RectangleToScreen(control.ClientRectangle);
            }
            try
            {
                NativeRect rect;
                if (Environment.OSVersion.Platform == PlatformID.Win32NT && GetWindowRect(handle, out rect))
                {
                    return System.Drawing.Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
                }
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
            return Screen.PrimaryScreen.WorkingArea;
        }
    }
}
