/*
 * The EVTAREL colour palette (blue, green and slate greys) that every WinForms surface of the
 * add-in paints with. The namespace is imported globally, because the UI files use the tokens both
 * qualified and unqualified.
 */
global using EVTAREL.Scheduler.UI.Theming;
using System.Drawing;

namespace EVTAREL.Scheduler.UI.Theming
{
    public static class EvtarelDesignTokens
    {
        public static readonly Color BluePrimary = Color.FromArgb(37, 99, 235);
        public static readonly Color BlueHover = Color.FromArgb(29, 78, 216);
        public static readonly Color BluePillBg = Color.FromArgb(239, 246, 255);
        public static readonly Color BluePillHover = Color.FromArgb(219, 234, 254);
        public static readonly Color BlueBorder = Color.FromArgb(191, 219, 254);
        public static readonly Color BlueNeon = Color.FromArgb(59, 130, 246);

        public static readonly Color GreenPrimary = Color.FromArgb(22, 163, 74);
        public static readonly Color GreenAccent = Color.FromArgb(34, 197, 94);
        public static readonly Color GreenBorder = Color.FromArgb(187, 247, 208);
        public static readonly Color GreenPillBg = Color.FromArgb(240, 253, 244);
        public static readonly Color GreenPillHover = Color.FromArgb(220, 252, 231);

        public static readonly Color GreyPrimary = Color.FromArgb(15, 23, 42);
        public static readonly Color GreySubtext = Color.FromArgb(71, 85, 105);
        public static readonly Color GreyMuted = Color.FromArgb(148, 163, 184);
        public static readonly Color GreyBorder = Color.FromArgb(226, 232, 240);
        public static readonly Color GreyBorderStrong = Color.FromArgb(203, 213, 225);
        public static readonly Color GreyDivider = Color.FromArgb(241, 245, 249);
        public static readonly Color GreySurface = Color.FromArgb(248, 250, 252);
        public static readonly Color GreyElevated = Color.FromArgb(255, 255, 255);
        public static readonly Color GreyCanvas = Color.FromArgb(241, 245, 249);
    }
}
