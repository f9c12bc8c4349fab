/*
 * DPI and window-chrome helpers shared by the Scheduler's WinForms UI and its setup. Forms lay out
 * their controls in 96-DPI pixels; ConfigureDpiContainer lets WinForms scale that layout to the
 * monitor's DPI. ApplyModernWindowChrome asks the Windows 11 desktop window manager for a caption
 * colour and rounded corners; where DWM is missing (older Windows, Mono) it does nothing.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace EVTAREL.Scheduler.UI
{
    public static partial class WinFormsDpiHelper
    {
        private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        private const int DWMWA_CAPTION_COLOR = 35;
        private const int DWMWCP_ROUND = 2;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        /// <summary>
        /// Declares the container's layout as designed at 96 DPI and scales it by DPI, so the
        /// pixel positions set afterwards grow with the monitor's scale factor.
        /// </summary>
        public static void ConfigureDpiContainer(ContainerControl container)
        {
            if (container == null) return;
            container.AutoScaleDimensions = new SizeF(96F, 96F);
            container.AutoScaleMode = AutoScaleMode.Dpi;
        }

        /// <summary>
        /// Sets the caption colour and rounded corners through DWM. Called once the handle exists;
        /// older Windows ignores the attributes and a missing dwmapi (Mono) is swallowed.
        /// </summary>
        public static void ApplyModernWindowChrome(Form form, Color captionColor)
        {
            if (form == null || !form.IsHandleCreated) return;
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
            try
            {
                int colorRef = captionColor.R | (captionColor.G << 8) | (captionColor.B << 16);
                DwmSetWindowAttribute(form.Handle, DWMWA_CAPTION_COLOR, ref colorRef, sizeof(int));
                int corner = DWMWCP_ROUND;
                DwmSetWindowAttribute(form.Handle, DWMWA_WINDOW_CORNER_PREFERENCE, ref corner, sizeof(int));
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }
    }
}
