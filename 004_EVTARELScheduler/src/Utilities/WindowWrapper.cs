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
    }
}
