/*
 * Resolves named colour keys to hex strings, WPF colours and frozen brushes for light and night
 * modes, layering a background preset's surface overrides over the base LightHex or NightHex
 * table. GetHex is the hub: GetColor and CreateBrush both go through it. It reads the active dark
 * flag, preset and custom tint from process-wide volatile fields, unless an AsyncLocal test
 * override is set for the current async flow. Built-in presets use fixed override tables, while
 * the Custom preset blends a user tint into the base surface colours and caches the result per
 * tint and mode. The Parse and Serialize pairs map stored setting text to the mode, preset and
 * wallpaper enums, falling back to a default on anything unknown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Media;

namespace EVTAREL.Discuss.Themes
{
    /// <summary>
    /// Single source of truth for Discuss semantic colors (light/night).
    /// </summary>
    public static class ThemePalette
    {
        /// <summary>
        /// Process-wide dark flag behind IsDarkActive. It is volatile so a write from
        /// SetRuntimeDark on one thread is seen by reads on other threads without a lock. It is
        /// only the fallback when no test override is set for the current flow.
        /// </summary>
        private static volatile bool _runtimeIsDark;
        /// <summary>
        /// Per-async-flow overrides for tests. A value set here flows into awaited continuations
        /// and child tasks of the flow that set it, so parallel tests don't see each other's theme.
        /// A null value means no override, and the ?? in the getters then falls back to the runtime
        /// fields.
        /// </summary>
        private static readonly System.Threading.AsyncLocal<bool?> _testDarkOverride = new();
        private static readonly System.Threading.AsyncLocal<DiscussBackgroundPreset?> _testPresetOverride = new();
        /// <summary>
        /// Holds a hex already normalized by SetPresetForTests. An empty string here is a real
        /// override that hides the runtime tint, unlike null.
        /// </summary>
        private static readonly System.Threading.AsyncLocal<string?> _testCustomHexOverride = new();
        /// <summary>
        /// Runtime preset and its tint, both written by SetRuntimePreset. The tint is stored
        /// normalized, so it is always either empty or uppercase #RRGGBB.
        /// </summary>
        private static volatile DiscussBackgroundPreset _runtimePreset = DiscussBackgroundPreset.Default;
        /// <summary>
        /// Starts empty, which GetSurfaceOverrides treats as no tint even when the preset is
        /// Custom.
        /// </summary>
        private static volatile string _runtimeCustomHex = string.Empty;

        /// <summary>
        /// Picker metadata, one entry per preset except Custom. The second argument matches what
        /// SerializeBackgroundPreset writes for that preset. The light and night surface and canvas
        /// previews repeat the Window and ChatCanvas values of the matching tables (LightHex and
        /// NightHex for Default), and the night accent repeats the night Bubble.Out.Bg. Nothing in
        /// the code ties them together, so a changed table needs its preview edited by hand.
        /// </summary>
        public static readonly System.Collections.Generic.IReadOnlyList<DiscussBackgroundPresetInfo> BuiltInPresets = new[]
        {
            new DiscussBackgroundPresetInfo(
                DiscussBackgroundPreset.Default,
                "Default",
                "Default Slate",
                "Classic EVTAREL Crisp White & Tinted Navy",
                LightSidebarHex: "#FFFFFF",
                LightCanvasHex: "#F8FAFC",
                LightBubbleHex: "#EFF6FF",
                NightSidebarHex: "#17212B",
                NightCanvasHex: "#0E1621",
                NightBubbleHex: "#2B5278"),
            new DiscussBackgroundPresetInfo(
                DiscussBackgroundPreset.SkyBlueprint,
                "SkyBlueprint",
                "Sky Blueprint",
                "Engineering cool blue workspace tint",
                LightSidebarHex: "#F3F8FE",
                LightCanvasHex: "#E8F2FC",
                LightBubbleHex: "#D8ECFF",
                NightSidebarHex: "#121F2F",
                NightCanvasHex: "#0B1420",
                NightBubbleHex: "#255080"),
            new DiscussBackgroundPresetInfo(
                DiscussBackgroundPreset.MintEngineering,
                "MintEngineering",
                "Mint Engineering",
                "Fresh architectural emerald & sage",
                LightSidebarHex: "#F2FBF7",
                LightCanvasHex: "#E6F5EE",
                LightBubbleHex: "#D9F5E8",
                NightSidebarHex: "#12231E",
                NightCanvasHex: "#0B1613",
                NightBubbleHex: "#1F5747"),
            new DiscussBackgroundPresetInfo(
                DiscussBackgroundPreset.WarmSand,
                "WarmSand",
                "Warm Sand",
                "Soft ivory & warm paper comfort tone",
                LightSidebarHex: "#FCF9F2",
                LightCanvasHex: "#F4EFE4",
                LightBubbleHex: "#E6F1FC",
                NightSidebarHex: "#211D18",
                NightCanvasHex: "#16130F",
                NightBubbleHex: "#2B4C6B"),
            new DiscussBackgroundPresetInfo(
                DiscussBackgroundPreset.NordicFrost,
                "NordicFrost",
                "Nordic Frost",
                "Clean steel & ice-indigo studio",
                LightSidebarHex: "#F5F6FC",
                LightCanvasHex: "#EBEEF9",
                LightBubbleHex: "#E0E8FF",
                NightSidebarHex: "#161929",
                NightCanvasHex: "#0E101C",
                NightBubbleHex: "#2C4678"),
            new DiscussBackgroundPresetInfo(
                DiscussBackgroundPreset.MidnightObsidian,
                "MidnightObsidian",
                "Midnight Carbon",
                "Deep carbon & crisp slate contrast",
                LightSidebarHex: "#F1F5F9",
                LightCanvasHex: "#E2E8F0",
                LightBubbleHex: "#DBEAFE",
                NightSidebarHex: "#12141A",
                NightCanvasHex: "#0A0C10",
                NightBubbleHex: "#1F4872")
        };

        /// <summary>
        /// Suggested tints for the Custom preset. Each hex is already six-digit uppercase, so
        /// NormalizeCustomHex returns it unchanged.
        /// </summary>
        public static readonly System.Collections.Generic.IReadOnlyList<(string Name, string Hex)> CuratedCustomTintSwatches = new[]
        {
            ("Sky Blue", "#38BDF8"),
            ("Emerald", "#10B981"),
            ("Warm Amber", "#F59E0B"),
            ("Rose Quartz", "#F43F5E"),
            ("Royal Indigo", "#6366F1"),
            ("Teal Cyan", "#14B8A6")
        };

        /// <summary>
        /// Shared empty result for the Default preset, for an unlisted preset value and for a
        /// Custom preset without a usable tint. GetHex then falls straight through to the base
        /// tables.
        /// </summary>
        private static readonly System.Collections.Generic.IReadOnlyDictionary<string, string> EmptyOverrides = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Each preset table replaces only the surface, border, avatar-ring and bubble keys it
        /// lists. Any key not listed, such as text and accent colours, still comes from LightHex or
        /// NightHex through GetHex. The light tables of Sky, Mint, Frost and Obsidian have no
        /// Bubble.In.Bg entry, so incoming bubbles keep the base white there, while every night
        /// table sets it.
        /// </summary>
        private static readonly System.Collections.Generic.IReadOnlyDictionary<string, string> SkyLightOverrides = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Evtarel.Surface.Window"] = "#F3F8FE",
            ["Evtarel.Surface.Sidebar"] = "#F3F8FE",
            ["Evtarel.Surface.ChatCanvas"] = "#E8F2FC",
            ["Evtarel.Surface.Elevated"] = "#FAFDFE",
            ["Evtarel.Surface.Subtle"] = "#EDF5FD",
            ["Evtarel.Surface.Muted"] = "#E1EEFB",
            ["Evtarel.Surface.MutedPill"] = "#D3E5F8",
            ["Evtarel.Surface.Hover"] = "#E3F0FC",
            ["Evtarel.Surface.Pressed"] = "#D2E6FA",
            ["Evtarel.Border.Subtle"] = "#CBE0F5",
            ["Evtarel.Border.Divider"] = "#D2E5F7",
            ["Evtarel.Bubble.Out.Bg"] = "#DCF0FF",
            ["Evtarel.Avatar.Ring"] = "#F3F8FE"
        };

        /// <summary>
        /// Night counterpart that GetSurfaceOverrides picks when isDark is true. Unlike the light
        /// table, it also sets Bubble.In.Bg.
        /// </summary>
        private static readonly System.Collections.Generic.IReadOnlyDictionary<string, string> SkyNightOverrides = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Evtarel.Surface.Window"] = "#121F2F",
            ["Evtarel.Surface.Sidebar"] = "#121F2F",
            ["Evtarel.Surface.ChatCanvas"] = "#0B1420",
            ["Evtarel.Surface.Elevated"] = "#17283D",
            ["Evtarel.Surface.Subtle"] = "#152437",
            ["Evtarel.Surface.Muted"] = "#1B2E46",
            ["Evtarel.Surface.MutedPill"] = "#233B58",
            ["Evtarel.Surface.Hover"] = "#203652",
            ["Evtarel.Surface.Pressed"] = "#284364",
            ["Evtarel.Border.Subtle"] = "#253E5C",
            ["Evtarel.Border.Divider"] = "#0E1928",
            ["Evtarel.Bubble.In.Bg"] = "#16263A",
            ["Evtarel.Bubble.Out.Bg"] = "#255080",
            ["Evtarel.Avatar.Ring"] = "#121F2F"
        };

        /// <summary>
        /// Mint light table. As in every preset table, Window, Sidebar and Avatar.Ring share one
        /// value, so the avatar ring matches the window colour.
        /// </summary>
        private static readonly System.Collections.Generic.IReadOnlyDictionary<string, string> MintLightOverrides = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Evtarel.Surface.Window"] = "#F2FBF7",
            ["Evtarel.Surface.Sidebar"] = "#F2FBF7",
            ["Evtarel.Surface.ChatCanvas"] = "#E6F5EE",
            ["Evtarel.Surface.Elevated"] = "#FAFDFB",
            ["Evtarel.Surface.Subtle"] = "#ECF8F2",
            ["Evtarel.Surface.Muted"] = "#DFF2E9",
            ["Evtarel.Surface.MutedPill"] = "#CFEADF",
            ["Evtarel.Surface.Hover"] = "#E2F4EC",
            ["Evtarel.Surface.Pressed"] = "#D1EBE0",
            ["Evtarel.Border.Subtle"] = "#C8E6D8",
            ["Evtarel.Border.Divider"] = "#CFEAD9",
            ["Evtarel.Bubble.Out.Bg"] = "#E0F5EC",
            ["Evtarel.Avatar.Ring"] = "#F2FBF7"
        };

        /// <summary>
        /// Mint night table, chosen when isDark is true. Its Bubble.Out.Bg is the value the Mint
        /// entry in BuiltInPresets shows as its night accent preview.
        /// </summary>
        private static readonly System.Collections.Generic.IReadOnlyDictionary<string, string> MintNightOverrides = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Evtarel.Surface.Window"] = "#12231E",
            ["Evtarel.Surface.Sidebar"] = "#12231E",
            ["Evtarel.Surface.ChatCanvas"] = "#0B1613",
            ["Evtarel.Surface.Elevated"] = "#172D27",
            ["Evtarel.Surface.Subtle"] = "#152822",
            ["Evtarel.Surface.Muted"] = "#1B332C",
            ["Evtarel.Surface.MutedPill"] = "#234239",
            ["Evtarel.Surface.Hover"] = "#203C34",
            ["Evtarel.Surface.Pressed"] = "#284A40",
            ["Evtarel.Border.Subtle"] = "#25453C",
            ["Evtarel.Border.Divider"] = "#0D1B17",
            ["Evtarel.Bubble.In.Bg"] = "#162A24",
            ["Evtarel.Bubble.Out.Bg"] = "#1F5747",
            ["Evtarel.Avatar.Ring"] = "#12231E"
        };

        /// <summary>
        /// Warm Sand is the only preset whose light table also sets Bubble.In.Bg, replacing the
        /// base white incoming bubble with its Elevated value.
        /// </summary>
        private static readonly System.Collections.Generic.IReadOnlyDictionary<string, string> SandLightOverrides = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Evtarel.Surface.Window"] = "#FCF9F2",
            ["Evtarel.Surface.Sidebar"] = "#FCF9F2",
            ["Evtarel.Surface.ChatCanvas"] = "#F4EFE4",
            ["Evtarel.Surface.Elevated"] = "#FFFDF9",
            ["Evtarel.Surface.Subtle"] = "#F8F3E9",
            ["Evtarel.Surface.Muted"] = "#EFE9DC",
            ["Evtarel.Surface.MutedPill"] = "#E4DDD0",
            ["Evtarel.Surface.Hover"] = "#F1ECE0",
            ["Evtarel.Surface.Pressed"] = "#E6DFD1",
            ["Evtarel.Border.Subtle"] = "#E2DAC8",
            ["Evtarel.Border.Divider"] = "#E6DEC9",
            ["Evtarel.Bubble.In.Bg"] = "#FFFDF9",
            ["Evtarel.Bubble.Out.Bg"] = "#E6F1FC",
            ["Evtarel.Avatar.Ring"] = "#FCF9F2"
        };

        /// <summary>
        /// Sand night table. As in the base NightHex, Border.Divider is darker than Window, so
        /// dividers read as recessed lines against the panels.
        /// </summary>
        private static readonly System.Collections.Generic.IReadOnlyDictionary<string, string> SandNightOverrides = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Evtarel.Surface.Window"] = "#211D18",
            ["Evtarel.Surface.Sidebar"] = "#211D18",
            ["Evtarel.Surface.ChatCanvas"] = "#16130F",
            ["Evtarel.Surface.Elevated"] = "#2B2620",
            ["Evtarel.Surface.Subtle"] = "#25201B",
            ["Evtarel.Surface.Muted"] = "#302A23",
            ["Evtarel.Surface.MutedPill"] = "#3B342B",
            ["Evtarel.Surface.Hover"] = "#362F27",
            ["Evtarel.Surface.Pressed"] = "#423930",
            ["Evtarel.Border.Subtle"] = "#3D352C",
            ["Evtarel.Border.Divider"] = "#14110E",
            ["Evtarel.Bubble.In.Bg"] = "#26211B",
            ["Evtarel.Bubble.Out.Bg"] = "#2B4C6B",
            ["Evtarel.Avatar.Ring"] = "#211D18"
        };

        /// <summary>
        /// Frost light table. All preset override values are six-digit, so presets never change
        /// transparency, and alpha-bearing keys like Surface.Scrim keep their base value.
        /// </summary>
        private static readonly System.Collections.Generic.IReadOnlyDictionary<string, string> FrostLightOverrides = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Evtarel.Surface.Window"] = "#F5F6FC",
            ["Evtarel.Surface.Sidebar"] = "#F5F6FC",
            ["Evtarel.Surface.ChatCanvas"] = "#EBEEF9",
            ["Evtarel.Surface.Elevated"] = "#FAFBFD",
            ["Evtarel.Surface.Subtle"] = "#EFF1FA",
            ["Evtarel.Surface.Muted"] = "#E4E8F6",
            ["Evtarel.Surface.MutedPill"] = "#D8DDF0",
            ["Evtarel.Surface.Hover"] = "#E7EBF8",
            ["Evtarel.Surface.Pressed"] = "#DADFF2",
            ["Evtarel.Border.Subtle"] = "#D4DAEE",
            ["Evtarel.Border.Divider"] = "#D9DFF1",
            ["Evtarel.Bubble.Out.Bg"] = "#E2EBFF",
            ["Evtarel.Avatar.Ring"] = "#F5F6FC"
        };

        /// <summary>
        /// Frost night table, returned for NordicFrost when isDark is true. Its fourteen keys match
        /// those of the Sky, Mint, Sand and Obsidian night tables exactly, so every built-in preset
        /// overrides the same night keys.
        /// </summary>
        private static readonly System.Collections.Generic.IReadOnlyDictionary<string, string> FrostNightOverrides = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Evtarel.Surface.Window"] = "#161929",
            ["Evtarel.Surface.Sidebar"] = "#161929",
            ["Evtarel.Surface.ChatCanvas"] = "#0E101C",
            ["Evtarel.Surface.Elevated"] = "#1E2238",
            ["Evtarel.Surface.Subtle"] = "#1A1E31",
            ["Evtarel.Surface.Muted"] = "#22273F",
            ["Evtarel.Surface.MutedPill"] = "#2B314F",
            ["Evtarel.Surface.Hover"] = "#272D48",
            ["Evtarel.Surface.Pressed"] = "#303758",
            ["Evtarel.Border.Subtle"] = "#2D3352",
            ["Evtarel.Border.Divider"] = "#101220",
            ["Evtarel.Bubble.In.Bg"] = "#1B1F33",
            ["Evtarel.Bubble.Out.Bg"] = "#2C4678",
            ["Evtarel.Avatar.Ring"] = "#161929"
        };

        /// <summary>
        /// Obsidian light table, used for MidnightObsidian in light mode. Several keys share one
        /// value: Hover equals ChatCanvas, and Pressed, MutedPill and both borders are the same
        /// colour.
        /// </summary>
        private static readonly System.Collections.Generic.IReadOnlyDictionary<string, string> ObsidianLightOverrides = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Evtarel.Surface.Window"] = "#F1F5F9",
            ["Evtarel.Surface.Sidebar"] = "#F1F5F9",
            ["Evtarel.Surface.ChatCanvas"] = "#E2E8F0",
            ["Evtarel.Surface.Elevated"] = "#FFFFFF",
            ["Evtarel.Surface.Subtle"] = "#E9EFF6",
            ["Evtarel.Surface.Muted"] = "#DCE4EE",
            ["Evtarel.Surface.MutedPill"] = "#CBD5E1",
            ["Evtarel.Surface.Hover"] = "#E2E8F0",
            ["Evtarel.Surface.Pressed"] = "#CBD5E1",
            ["Evtarel.Border.Subtle"] = "#CBD5E1",
            ["Evtarel.Border.Divider"] = "#CBD5E1",
            ["Evtarel.Bubble.Out.Bg"] = "#DBEAFE",
            ["Evtarel.Avatar.Ring"] = "#F1F5F9"
        };

        /// <summary>
        /// Obsidian night table. GetHex returns these entries in place of the NightHex values when
        /// the active or passed preset is MidnightObsidian and isDark is true.
        /// </summary>
        private static readonly System.Collections.Generic.IReadOnlyDictionary<string, string> ObsidianNightOverrides = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Evtarel.Surface.Window"] = "#12141A",
            ["Evtarel.Surface.Sidebar"] = "#12141A",
            ["Evtarel.Surface.ChatCanvas"] = "#0A0C10",
            ["Evtarel.Surface.Elevated"] = "#191C24",
            ["Evtarel.Surface.Subtle"] = "#151820",
            ["Evtarel.Surface.Muted"] = "#1D212B",
            ["Evtarel.Surface.MutedPill"] = "#262B38",
            ["Evtarel.Surface.Hover"] = "#222733",
            ["Evtarel.Surface.Pressed"] = "#2B3140",
            ["Evtarel.Border.Subtle"] = "#272C3A",
            ["Evtarel.Border.Divider"] = "#0D0F14",
            ["Evtarel.Bubble.In.Bg"] = "#161921",
            ["Evtarel.Bubble.Out.Bg"] = "#1F4872",
            ["Evtarel.Avatar.Ring"] = "#12141A"
        };

        /// <summary>
        /// Tinted tables built for the Custom preset, keyed by the normalized tint and the mode. So
        /// '38bdf8' and '#38BDF8' share one light entry, while the night entry for the same tint is
        /// separate. The concurrent dictionary lets lookups from several threads run without a
        /// lock, and GetSurfaceOverrides empties it wholesale once it reaches 64 entries.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<(string Hex, bool IsDark), System.Collections.Generic.IReadOnlyDictionary<string, string>> CustomTintedOverridesCache = new();
        /// <summary>
        /// Frozen brushes keyed by the resolved hex string, not by the colour key, so every key
        /// that resolves to #FFFFFF shares one brush. The case-insensitive comparer also makes
        /// '#ffffff' and '#FFFFFF' one entry, while an eight-digit hex is a different key from its
        /// six-digit form.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, SolidColorBrush> FrozenBrushCache =
            new System.Collections.Concurrent.ConcurrentDictionary<string, SolidColorBrush>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Light theme ARGB/RGB hex strings (#RRGGBB).</summary>
        public static readonly System.Collections.Generic.IReadOnlyDictionary<string, string> LightHex =
            new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["Evtarel.Surface.Window"] = "#FFFFFF",
                ["Evtarel.Surface.Sidebar"] = "#FFFFFF",
                ["Evtarel.Surface.ChatCanvas"] = "#F8FAFC",
                ["Evtarel.Surface.Elevated"] = "#FFFFFF",
                ["Evtarel.Surface.ElevatedGlass"] = "#FAFFFFFF",
                ["Evtarel.Surface.Subtle"] = "#F8FAFC",
                ["Evtarel.Surface.Muted"] = "#F1F5F9",
                ["Evtarel.Surface.MutedPill"] = "#E2E8F0",
                ["Evtarel.Surface.Hover"] = "#F1F5F9",
                ["Evtarel.Surface.Pressed"] = "#E2E8F0",
                ["Evtarel.Surface.Selected"] = "#DBEAFE",
                ["Evtarel.Surface.SelectedSoft"] = "#EFF6FF",
                ["Evtarel.Surface.SelectedBorder"] = "#60A5FA",
                ["Evtarel.Surface.Input"] = "#FFFFFF",
                ["Evtarel.Surface.Scrim"] = "#520F172A",
                ["Evtarel.Surface.DragScrim"] = "#140F172A",
                ["Evtarel.Surface.PopupGlass"] = "#FFFFFF",
                ["Evtarel.Surface.Toast"] = "#0F172A",
                ["Evtarel.Surface.QuoteHighlight"] = "#2938BDF8",
                ["Evtarel.Surface.QuoteTint"] = "#140284C7",
                ["Evtarel.Surface.DialogUnreadSelectedBg"] = "#0284C7",
                ["Evtarel.Surface.DialogUnreadSelectedFg"] = "#FFFFFF",
                ["Evtarel.Surface.UnreadDividerBg"] = "#E0F2FE",

                ["Evtarel.Border.Subtle"] = "#E2E8F0",
                ["Evtarel.Border.Divider"] = "#E2E8F0",
                ["Evtarel.Border.Strong"] = "#CBD5E1",
                ["Evtarel.Border.SelectedFocus"] = "#38BDF8",
                ["Evtarel.Border.BlueMedium"] = "#BAE6FD",
                ["Evtarel.Border.BlueSoft"] = "#BFDBFE",
                ["Evtarel.Border.GreenSoft"] = "#A7F3D0",
                ["Evtarel.Border.RedSoft"] = "#FECACA",
                ["Evtarel.Border.UnreadDividerLine"] = "#3D0284C7",

                ["Evtarel.Text.Primary"] = "#0F172A",
                ["Evtarel.Text.Secondary"] = "#475569",
                ["Evtarel.Text.Muted"] = "#64748B",
                ["Evtarel.Text.Subtle"] = "#94A3B8",
                ["Evtarel.Text.OnAccent"] = "#FFFFFF",
                ["Evtarel.Text.OnToast"] = "#F8FAFC",
                ["Evtarel.Text.GreenStrong"] = "#065F46",
                ["Evtarel.Text.UnreadDividerFg"] = "#0369A1",

                ["Evtarel.Accent.Blue"] = "#0284C7",
                ["Evtarel.Accent.BlueHover"] = "#0369A1",
                ["Evtarel.Accent.BlueButton"] = "#0284C7",
                ["Evtarel.Accent.BlueButtonHover"] = "#0369A1",
                ["Evtarel.Accent.BlueButtonPressed"] = "#075985",
                ["Evtarel.Soft.BlueBg"] = "#EFF6FF",
                ["Evtarel.Soft.BlueHover"] = "#DBEAFE",
                ["Evtarel.Soft.BluePressed"] = "#BFDBFE",
                ["Evtarel.Soft.BlueAltBg"] = "#E0F2FE",
                ["Evtarel.Soft.BlueFg"] = "#1D4ED8",

                ["Evtarel.Accent.Green"] = "#10B981",
                ["Evtarel.Accent.GreenText"] = "#059669",
                ["Evtarel.Accent.GreenButton"] = "#10B981",
                ["Evtarel.Accent.GreenButtonHover"] = "#059669",
                ["Evtarel.Accent.GreenButtonPressed"] = "#047857",
                ["Evtarel.Soft.GreenBg"] = "#ECFDF5",
                ["Evtarel.Soft.GreenPressed"] = "#D1FAE5",
                ["Evtarel.Soft.GreenFg"] = "#047857",
                ["Evtarel.Soft.GreenBrightBorder"] = "#6EE7B7",

                ["Evtarel.Accent.Red"] = "#DC2626",
                ["Evtarel.Accent.RedLight"] = "#EF4444",
                ["Evtarel.Accent.RedButton"] = "#DC2626",
                ["Evtarel.Accent.RedButtonHover"] = "#B91C1C",
                ["Evtarel.Soft.RedBg"] = "#FEF2F2",
                ["Evtarel.Soft.RedHover"] = "#FEE2E2",
                ["Evtarel.Soft.RedBorder"] = "#FECACA",
                ["Evtarel.Soft.RedPressed"] = "#FCA5A5",
                ["Evtarel.Soft.RedFg"] = "#DC2626",

                ["Evtarel.Accent.Amber"] = "#F59E0B",
                ["Evtarel.Soft.AmberBg"] = "#FEF3C7",
                ["Evtarel.Soft.AmberFg"] = "#B45309",

                ["Evtarel.Bubble.In.Bg"] = "#FFFFFF",
                ["Evtarel.Bubble.In.Border"] = "#DCE5EF",
                ["Evtarel.Bubble.In.HoverThumb"] = "#F1F5F9",
                ["Evtarel.Bubble.Out.Bg"] = "#E8F3FF",
                ["Evtarel.Bubble.Out.Border"] = "#B9D8F7",
                ["Evtarel.Bubble.Out.Meta"] = "#4E6075",
                ["Evtarel.Bubble.Out.Time"] = "#64748B",
                ["Evtarel.Bubble.QuoteContent"] = "#475569",
                ["Evtarel.Bubble.Out.CheckRead"] = "#0284C7",
                ["Evtarel.Bubble.Out.CheckSent"] = "#64748B",
                ["Evtarel.Bubble.Call.Bg"] = "#ECFDF5",
                ["Evtarel.Bubble.Call.Border"] = "#A7F3D0",
                ["Evtarel.Bubble.Missed.Bg"] = "#FEE2E2",
                ["Evtarel.Bubble.Missed.Border"] = "#FCA5A5",
                ["Evtarel.Bubble.Deleted.Bg"] = "#F8FAFC",
                ["Evtarel.Bubble.Deleted.Border"] = "#E2E8F0",
                ["Evtarel.Bubble.JumpHighlight"] = "#FEF3C7",
                ["Evtarel.Bubble.OverlayFailed"] = "#FCA5A5",
                ["Evtarel.Bubble.OverlaySending"] = "#CBD5E1",
                ["Evtarel.Bubble.OverlaySent"] = "#E2E8F0",
                ["Evtarel.Bubble.OverlayRead"] = "#7DD3FC",
                ["Evtarel.Bubble.TranslationDivider"] = "#3364748B",
                ["Evtarel.Bubble.TranslationChipBg"] = "#120F172A",
                ["Evtarel.Bubble.TranslationChipHover"] = "#1F0F172A",
                ["Evtarel.Bubble.LinkPreviewBg"] = "#0C0284C7",
                ["Evtarel.Bubble.LinkPreviewBgHover"] = "#170284C7",
                ["Evtarel.Bubble.LinkPreviewBorder"] = "#260284C7",

                ["Evtarel.Media.ThumbDarkBg"] = "#1E293B",
                ["Evtarel.Media.BadgeBg"] = "#B80F172A",
                ["Evtarel.Media.PlayBg"] = "#AA0F172A",
                ["Evtarel.Media.PipBg"] = "#9E0F172A",
                ["Evtarel.Media.PipBorder"] = "#66FFFFFF",
                ["Evtarel.Media.OverlayTimeBg"] = "#A80F172A",
                ["Evtarel.Media.OverlayHoverBg"] = "#BF0F172A",
                ["Evtarel.Media.OverlayBtnBg"] = "#A60F172A",
                ["Evtarel.Media.OverlayWash"] = "#380F172A",
                ["Evtarel.Media.AccentHover"] = "#D90284C7",

                ["Evtarel.Avatar.Ring"] = "#FFFFFF",
                ["Evtarel.Avatar.OnlineDot"] = "#10B981",
                ["Evtarel.Avatar.OfflineDot"] = "#CBD5E1",
                ["Evtarel.Avatar.PlaceholderBg"] = "#E0F2FE",
                ["Evtarel.Avatar.PlaceholderFg"] = "#0284C7",

                ["Evtarel.Chrome.ScrollThumb"] = "#5264748B",
                ["Evtarel.Chrome.ScrollThumbHover"] = "#80475569",
                ["Evtarel.Chrome.ScrollThumbDrag"] = "#B30284C7",
                ["Evtarel.Chrome.CloseHoverBg"] = "#EF4444",
                ["Evtarel.Chrome.WaveformPlayed"] = "#059669",
                ["Evtarel.Chrome.WaveformUnplayed"] = "#CBD5E1",
                ["Evtarel.Chrome.WaveformHover"] = "#34D399",
                ["Evtarel.Logo.HatOutlineBrush"] = "#075985",
                ["Evtarel.Logo.HighlightStrokeBrush"] = "#48FFFFFF",
                ["Evtarel.Logo.BadgeBg"] = "#FFFFFF",
                ["Evtarel.Logo.BadgeBorder"] = "#CBD5E1",
                ["Evtarel.Border.Hairline"] = "#160F172A",
                ["Evtarel.Glass.TrackBg"] = "#120F172A",
                ["Evtarel.Glass.PillActiveFg"] = "#0369A1",
                ["Evtarel.Glass.SelectedRowBg"] = "#D9E6F4FF",
                ["Evtarel.Glass.SidebarFallback"] = "#F3F7FB",
            };

        /// <summary>Night theme hex strings.</summary>
        public static readonly System.Collections.Generic.IReadOnlyDictionary<string, string> NightHex =
            new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["Evtarel.Surface.Window"] = "#17212B",
                ["Evtarel.Surface.Sidebar"] = "#17212B",
                ["Evtarel.Surface.ChatCanvas"] = "#0E1621",
                ["Evtarel.Surface.Elevated"] = "#1E2C3A",
                ["Evtarel.Surface.ElevatedGlass"] = "#F51E2C3A",
                ["Evtarel.Surface.Subtle"] = "#192634",
                ["Evtarel.Surface.Muted"] = "#1C2B3B",
                ["Evtarel.Surface.MutedPill"] = "#26384B",
                ["Evtarel.Surface.Hover"] = "#243446",
                ["Evtarel.Surface.Pressed"] = "#2C4056",
                ["Evtarel.Surface.Selected"] = "#2B5278",
                ["Evtarel.Surface.SelectedSoft"] = "#1E3A56",
                ["Evtarel.Surface.SelectedBorder"] = "#3E70A0",
                ["Evtarel.Surface.Input"] = "#242F3D",
                ["Evtarel.Surface.Scrim"] = "#8C03070D",
                ["Evtarel.Surface.DragScrim"] = "#2E03070D",
                ["Evtarel.Surface.PopupGlass"] = "#1E2C3A",
                ["Evtarel.Surface.Toast"] = "#223344",
                ["Evtarel.Surface.QuoteHighlight"] = "#333BA6F0",
                ["Evtarel.Surface.QuoteTint"] = "#2652B5F7",
                ["Evtarel.Surface.DialogUnreadSelectedBg"] = "#E9EEF4",
                ["Evtarel.Surface.DialogUnreadSelectedFg"] = "#1E3A56",
                ["Evtarel.Surface.UnreadDividerBg"] = "#172636",

                ["Evtarel.Border.Subtle"] = "#293A4C",
                ["Evtarel.Border.Divider"] = "#101923",
                ["Evtarel.Border.Strong"] = "#384E65",
                ["Evtarel.Border.SelectedFocus"] = "#52B5F7",
                ["Evtarel.Border.BlueMedium"] = "#2F6390",
                ["Evtarel.Border.BlueSoft"] = "#2C5780",
                ["Evtarel.Border.GreenSoft"] = "#1E5C49",
                ["Evtarel.Border.RedSoft"] = "#7F2D33",
                ["Evtarel.Border.UnreadDividerLine"] = "#4738BDF8",

                ["Evtarel.Text.Primary"] = "#E9EEF4",
                ["Evtarel.Text.Secondary"] = "#A3B4C6",
                ["Evtarel.Text.Muted"] = "#8FA2B5",
                ["Evtarel.Text.Subtle"] = "#708498",
                ["Evtarel.Text.OnAccent"] = "#FFFFFF",
                ["Evtarel.Text.OnToast"] = "#E9EEF4",
                ["Evtarel.Text.GreenStrong"] = "#6EE7B7",
                ["Evtarel.Text.UnreadDividerFg"] = "#38BDF8",

                ["Evtarel.Accent.Blue"] = "#52B5F7",
                ["Evtarel.Accent.BlueHover"] = "#74C6FA",
                ["Evtarel.Accent.BlueButton"] = "#2576BA",
                ["Evtarel.Accent.BlueButtonHover"] = "#2E88D2",
                ["Evtarel.Accent.BlueButtonPressed"] = "#1E629C",
                ["Evtarel.Soft.BlueBg"] = "#1D3954",
                ["Evtarel.Soft.BlueHover"] = "#234768",
                ["Evtarel.Soft.BluePressed"] = "#2A567D",
                ["Evtarel.Soft.BlueAltBg"] = "#1C4161",
                ["Evtarel.Soft.BlueFg"] = "#7CC4FA",

                ["Evtarel.Accent.Green"] = "#34D399",
                ["Evtarel.Accent.GreenText"] = "#34D399",
                ["Evtarel.Accent.GreenButton"] = "#0E7C5B",
                ["Evtarel.Accent.GreenButtonHover"] = "#13926C",
                ["Evtarel.Accent.GreenButtonPressed"] = "#0A6147",
                ["Evtarel.Soft.GreenBg"] = "#153A33",
                ["Evtarel.Soft.GreenPressed"] = "#1E4E45",
                ["Evtarel.Soft.GreenFg"] = "#6EE7B7",
                ["Evtarel.Soft.GreenBrightBorder"] = "#34D399",

                ["Evtarel.Accent.Red"] = "#F87171",
                ["Evtarel.Accent.RedLight"] = "#F87171",
                ["Evtarel.Accent.RedButton"] = "#C53030",
                ["Evtarel.Accent.RedButtonHover"] = "#DC3B3B",
                ["Evtarel.Soft.RedBg"] = "#3B1E26",
                ["Evtarel.Soft.RedHover"] = "#4D242E",
                ["Evtarel.Soft.RedBorder"] = "#7F2D33",
                ["Evtarel.Soft.RedPressed"] = "#612C39",
                ["Evtarel.Soft.RedFg"] = "#FCA5A5",

                ["Evtarel.Accent.Amber"] = "#FBBF24",
                ["Evtarel.Soft.AmberBg"] = "#3D2E15",
                ["Evtarel.Soft.AmberFg"] = "#FCD34D",

                ["Evtarel.Bubble.In.Bg"] = "#182533",
                ["Evtarel.Bubble.In.Border"] = "#233345",
                ["Evtarel.Bubble.In.HoverThumb"] = "#203042",
                ["Evtarel.Bubble.Out.Bg"] = "#2B5278",
                ["Evtarel.Bubble.Out.Border"] = "#3A6A96",
                ["Evtarel.Bubble.Out.Meta"] = "#A9C7E4",
                ["Evtarel.Bubble.Out.Time"] = "#A9C7E4",
                ["Evtarel.Bubble.QuoteContent"] = "#CBD9E6",
                ["Evtarel.Bubble.Out.CheckRead"] = "#6CC3F5",
                ["Evtarel.Bubble.Out.CheckSent"] = "#A9C7E4",
                ["Evtarel.Bubble.Call.Bg"] = "#14332A",
                ["Evtarel.Bubble.Call.Border"] = "#215B48",
                ["Evtarel.Bubble.Missed.Bg"] = "#451A24",
                ["Evtarel.Bubble.Missed.Border"] = "#8F303B",
                ["Evtarel.Bubble.Deleted.Bg"] = "#15202B",
                ["Evtarel.Bubble.Deleted.Border"] = "#253445",
                ["Evtarel.Bubble.JumpHighlight"] = "#3D2E15",
                ["Evtarel.Bubble.OverlayFailed"] = "#FCA5A5",
                ["Evtarel.Bubble.OverlaySending"] = "#CBD5E1",
                ["Evtarel.Bubble.OverlaySent"] = "#E2E8F0",
                ["Evtarel.Bubble.OverlayRead"] = "#7DD3FC",
                ["Evtarel.Bubble.TranslationDivider"] = "#26FFFFFF",
                ["Evtarel.Bubble.TranslationChipBg"] = "#1AFFFFFF",
                ["Evtarel.Bubble.TranslationChipHover"] = "#2BFFFFFF",
                ["Evtarel.Bubble.LinkPreviewBg"] = "#1838BDF8",
                ["Evtarel.Bubble.LinkPreviewBgHover"] = "#2638BDF8",
                ["Evtarel.Bubble.LinkPreviewBorder"] = "#3338BDF8",

                ["Evtarel.Media.ThumbDarkBg"] = "#121C27",
                ["Evtarel.Media.BadgeBg"] = "#CC070C14",
                ["Evtarel.Media.PlayBg"] = "#BB070C14",
                ["Evtarel.Media.PipBg"] = "#B3070C14",
                ["Evtarel.Media.PipBorder"] = "#4DFFFFFF",
                ["Evtarel.Media.OverlayTimeBg"] = "#B8070C14",
                ["Evtarel.Media.OverlayHoverBg"] = "#CC070C14",
                ["Evtarel.Media.OverlayBtnBg"] = "#B8070C14",
                ["Evtarel.Media.OverlayWash"] = "#4505080F",
                ["Evtarel.Media.AccentHover"] = "#D92576BA",

                ["Evtarel.Avatar.Ring"] = "#17212B",
                ["Evtarel.Avatar.OnlineDot"] = "#34D399",
                ["Evtarel.Avatar.OfflineDot"] = "#475B70",
                ["Evtarel.Avatar.PlaceholderBg"] = "#1C4161",
                ["Evtarel.Avatar.PlaceholderFg"] = "#52B5F7",

                ["Evtarel.Chrome.ScrollThumb"] = "#5964798F",
                ["Evtarel.Chrome.ScrollThumbHover"] = "#808198B0",
                ["Evtarel.Chrome.ScrollThumbDrag"] = "#B33BA6F0",
                ["Evtarel.Chrome.CloseHoverBg"] = "#EF4444",
                ["Evtarel.Chrome.WaveformPlayed"] = "#34D399",
                ["Evtarel.Chrome.WaveformUnplayed"] = "#5E83A8",
                ["Evtarel.Chrome.WaveformHover"] = "#6EE7B7",
                ["Evtarel.Logo.HatOutlineBrush"] = "#7DD3FC",
                ["Evtarel.Logo.HighlightStrokeBrush"] = "#3DFFFFFF",
                ["Evtarel.Logo.BadgeBg"] = "#FFFFFF",
                ["Evtarel.Logo.BadgeBorder"] = "#CBD5E1",
                ["Evtarel.Border.Hairline"] = "#1AE2ECFF",
                ["Evtarel.Glass.TrackBg"] = "#30070D17",
                ["Evtarel.Glass.PillActiveFg"] = "#F0F7FF",
                ["Evtarel.Glass.SelectedRowBg"] = "#D6244568",
                ["Evtarel.Glass.SidebarFallback"] = "#131D28",
            };
        /// <summary>
        /// True when the running app resources are using EVTAREL Night theme.
        /// </summary>
        public static bool IsDarkActive
        {
            // A non-null test override for the current flow wins; otherwise the process-wide flag
            // set by SetRuntimeDark is returned. SetDarkForTests(null) therefore restores the
            // runtime value for that flow.
            get { return _testDarkOverride.Value ?? _runtimeIsDark; }
        }

        /// <summary>
        /// Preset used by the one- and two-argument GetHex overloads, and through them by GetColor
        /// and CreateBrush.
        /// </summary>
        public static DiscussBackgroundPreset ActivePreset
        {
            get { return _testPresetOverride.Value ?? _runtimePreset; }
        }

        /// <summary>
        /// Always empty or uppercase #RRGGBB, because SetRuntimePreset and SetPresetForTests both
        /// normalize before storing.
        /// </summary>
        public static string ActiveCustomHex
        {
            get { return _testCustomHexOverride.Value ?? _runtimeCustomHex; }
        }

        /// <summary>Internal: sync runtime dark flag.</summary>
        internal static void SetRuntimeDark(bool isDark)
        {
            // Only changes the flag that lookups read. Brushes already returned are frozen and
            // keep their colour, so callers must fetch new ones to follow a switch.
            _runtimeIsDark = isDark;
        }

        /// <summary>
        /// Sets the runtime preset and tint used when no test override is active. An invalid tint
        /// is stored as empty, which makes a Custom preset fall back to the base palette in
        /// GetSurfaceOverrides.
        /// </summary>
        internal static void SetRuntimePreset(DiscussBackgroundPreset preset, string customHex)
        {
            _runtimePreset = preset;
            _runtimeCustomHex = NormalizeCustomHex(customHex);
        }

        /// <summary>For unit tests only — override active theme without mutating shared runtime state.</summary>
        internal static void SetDarkForTests(bool? isDark)
        {
            // Writing to the AsyncLocal affects only this flow and the flows started from it after
            // the write. Passing null clears the override.
            _testDarkOverride.Value = isDark;
        }

        /// <summary>
        /// Sets both the preset and tint overrides for the current flow. A null customHex clears
        /// the tint override so ActiveCustomHex falls back to the runtime tint. An empty or invalid
        /// string instead becomes an empty override that hides the runtime tint.
        /// </summary>
        internal static void SetPresetForTests(DiscussBackgroundPreset? preset, string? customHex = null)
        {
            _testPresetOverride.Value = preset;
            // Normalizing here matches SetRuntimePreset, so tests see the tint in the same form
            // the runtime stores.
            _testCustomHexOverride.Value = customHex == null ? null : NormalizeCustomHex(customHex);
        }

        /// <summary>
        /// Trims and lowercases with the invariant culture first, so '  Dark ' gives Night and
        /// 'Follow_System' gives System. Null, blank and unknown text all give Light rather than
        /// throwing. Each text SerializeMode writes parses back to the same mode.
        /// </summary>
        public static DiscussThemeMode ParseMode(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return DiscussThemeMode.Light;

            switch (raw.Trim().ToLowerInvariant())
            {
                case "light":
                case "day":
                    return DiscussThemeMode.Light;
                case "night":
                case "dark":
                case "tinted":
                case "tinted_navy":
                    return DiscussThemeMode.Night;
                case "auto":
                case "system":
                case "follow_system":
                    return DiscussThemeMode.System;
                default:
                    return DiscussThemeMode.Light;
            }
        }

        /// <summary>
        /// Writes the form that ParseMode reads back after lowercasing. An enum value outside the
        /// three named cases is written as Light.
        /// </summary>
        public static string SerializeMode(DiscussThemeMode mode)
        {
            switch (mode)
            {
                case DiscussThemeMode.Light:
                    return "Light";
                case DiscussThemeMode.Night:
                    return "Night";
                case DiscussThemeMode.System:
                    return "System";
                default:
                    return "Light";
            }
        }

        /// <summary>
        /// Accepts several spellings per preset after trimming and invariant lowercasing, so
        /// 'WarmSand', 'warm_sand', 'sand' and 'paper' all give WarmSand. 'Default', blank, null
        /// and any unknown text give Default. 'blueprint' here means the SkyBlueprint preset, while
        /// ParseWallpaperStyle reads the same word as the BlueprintGrid style.
        /// </summary>
        public static DiscussBackgroundPreset ParseBackgroundPreset(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return DiscussBackgroundPreset.Default;

            switch (raw.Trim().ToLowerInvariant())
            {
                case "sky":
                case "skyblueprint":
                case "sky_blueprint":
                case "blueprint":
                    return DiscussBackgroundPreset.SkyBlueprint;
                case "mint":
                case "mintengineering":
                case "mint_engineering":
                case "emerald":
                    return DiscussBackgroundPreset.MintEngineering;
                case "warm_sand":
                case "sand":
                case "warmsand":
                case "paper":
                    return DiscussBackgroundPreset.WarmSand;
                case "nordic_frost":
                case "frost":
                case "nordicfrost":
                case "nordic":
                    return DiscussBackgroundPreset.NordicFrost;
                case "midnightobsidian":
                case "obsidian":
                case "midnight":
                case "carbon":
                case "midnight_obsidian":
                    return DiscussBackgroundPreset.MidnightObsidian;
                // The tint is not part of this text. It travels separately as the customHex
                // argument of SetRuntimePreset and GetHex.
                case "custom_tint":
                case "custom":
                case "customtint":
                    return DiscussBackgroundPreset.Custom;
                default:
                    return DiscussBackgroundPreset.Default;
            }
        }

        /// <summary>
        /// Writes the names that match the second argument of each BuiltInPresets entry, and that
        /// ParseBackgroundPreset reads back after lowercasing, for example 'MidnightObsidian' to
        /// 'midnightobsidian'. Default and any unnamed enum value are written as 'Default'.
        /// </summary>
        public static string SerializeBackgroundPreset(DiscussBackgroundPreset preset)
        {
            switch (preset)
            {
                case DiscussBackgroundPreset.SkyBlueprint:
                    return "SkyBlueprint";
                case DiscussBackgroundPreset.MintEngineering:
                    return "MintEngineering";
                case DiscussBackgroundPreset.WarmSand:
                    return "WarmSand";
                case DiscussBackgroundPreset.NordicFrost:
                    return "NordicFrost";
                case DiscussBackgroundPreset.MidnightObsidian:
                    return "MidnightObsidian";
                case DiscussBackgroundPreset.Custom:
                    return "Custom";
                default:
                    return "Default";
            }
        }

        /// <summary>
        /// Maps wallpaper text to a style after trimming and invariant lowercasing. 'light' and
        /// 'minimal' both mean Subtle, and blank or unknown text gives Standard. 'Standard' itself
        /// has no case and reaches Standard through the default branch.
        /// </summary>
        public static DiscussWallpaperStyle ParseWallpaperStyle(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return DiscussWallpaperStyle.Standard;

            switch (raw.Trim().ToLowerInvariant())
            {
                case "subtle":
                case "light":
                case "minimal":
                    return DiscussWallpaperStyle.Subtle;
                case "blueprintgrid":
                case "blueprint_grid":
                case "blueprint":
                case "grid":
                    return DiscussWallpaperStyle.BlueprintGrid;
                default:
                    return DiscussWallpaperStyle.Standard;
            }
        }

        /// <summary>
        /// Writes the text ParseWallpaperStyle reads back: 'Subtle' and 'BlueprintGrid' match their
        /// lowercase cases, and 'Standard' reaches the default branch.
        /// </summary>
        public static string SerializeWallpaperStyle(DiscussWallpaperStyle style)
        {
            switch (style)
            {
                case DiscussWallpaperStyle.Subtle:
                    return "Subtle";
                case DiscussWallpaperStyle.BlueprintGrid:
                    return "BlueprintGrid";
                default:
                    return "Standard";
            }
        }

        /// <summary>Normalize <c>#RRGGBB</c> or <c>RRGGBB</c> (and optional <c>#AARRGGBB</c>) into <c>#RRGGBB</c> uppercase.</summary>
        public static string NormalizeCustomHex(string? rawHex)
        {
            // An empty string, not null, marks 'no tint', so callers test the result with
            // IsNullOrEmpty.
            if (string.IsNullOrWhiteSpace(rawHex))
                return string.Empty;

            // Trim runs before TrimStart so surrounding spaces don't hide the '#'. Every leading
            // '#' is removed, so '##38bdf8' is accepted too.
            var hex = rawHex.Trim().TrimStart('#');
            // The length check comes first because TryParse would also accept shorter hex such as
            // 'FFF', which isn't a full colour. Example: '38bdf8' parses, so the result is
            // '#38BDF8'.
            if (hex.Length == 6 && uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _))
            {
                return "#" + hex.ToUpperInvariant();
            }
            // Eight digits are read as AARRGGBB: '#FF38BDF8' gives '#38BDF8', dropping the first
            // two digits whatever their value.
            if (hex.Length == 8 && uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _))
            {
                // Strip leading alpha channel (AARRGGBB -> shift by 2 to get RRGGBB)
                return "#" + hex.Substring(2).ToUpperInvariant();
            }
            // Any other length, or non-hex characters as in 'GG0000', gives empty, which
            // GetSurfaceOverrides treats as no tint.
            return string.Empty;
        }

        /// <summary>
        /// Resolves against the active mode, preset and tint, each taken from the flow's test
        /// override when one is set.
        /// </summary>
        public static string GetHex(string key)
        {
            return GetHex(key, IsDarkActive, ActivePreset, ActiveCustomHex);
        }

        /// <summary>
        /// Lets a caller ask for a given mode while still using the active preset and tint.
        /// CreateBrush and GetColor(key, isDark) go through here.
        /// </summary>
        public static string GetHex(string key, bool isDark)
        {
            return GetHex(key, isDark, ActivePreset, ActiveCustomHex);
        }

        /// <summary>
        /// Resolution order is preset override, then NightHex when isDark, then LightHex, then
        /// white. Example with SkyBlueprint and isDark true: the Surface.Window key is found in
        /// SkyNightOverrides as '#121F2F'. The Text.Primary key isn't overridden and comes from
        /// NightHex as '#E9EEF4'.
        /// </summary>
        public static string GetHex(string key, bool isDark, DiscussBackgroundPreset preset, string? customHex)
        {
            // Default has no overrides, so the table lookup is skipped entirely.
            if (preset != DiscussBackgroundPreset.Default)
            {
                // For Custom, the first call per tint and mode builds and caches a tinted table.
                var overrides = GetSurfaceOverrides(preset, customHex, isDark);
                // A blank override value is ignored and the base tables are consulted instead.
                if (overrides.TryGetValue(key, out var overriddenHex) && !string.IsNullOrWhiteSpace(overriddenHex))
                    return overriddenHex;
            }

            // A key present only in LightHex still resolves in night mode, because a failed night
            // lookup falls through to the light table.
            if (isDark && NightHex.TryGetValue(key, out var night))
                return night;
            if (LightHex.TryGetValue(key, out var light))
                return light;
            // An unknown or misspelt key gives opaque white rather than an error, so a typo shows
            // up as a white area, not an exception.
            return "#FFFFFF";
        }

        /// <summary>
        /// Returns the override table for a preset and mode. Callers must treat it as read-only,
        /// because the same instance is shared by every caller and, for Custom, is held in the
        /// cache.
        /// </summary>
        public static IReadOnlyDictionary<string, string> GetSurfaceOverrides(DiscussBackgroundPreset preset, string? customHex, bool isDark)
        {
            if (preset == DiscussBackgroundPreset.Custom)
            {
                // The tint is normalized here as well, so a raw value passed straight to GetHex is
                // accepted in any form NormalizeCustomHex takes.
                var normalized = NormalizeCustomHex(customHex);
                // Custom without a usable tint behaves like Default.
                if (string.IsNullOrEmpty(normalized))
                    return EmptyOverrides;
                var cacheKey = (normalized, isDark);
                // A cache hit returns the table built earlier for this tint and mode without
                // blending again.
                if (CustomTintedOverridesCache.TryGetValue(cacheKey, out var cachedOverrides))
                    return cachedOverrides;
                // If two threads miss at once, both may build the table. The later indexer write
                // replaces the earlier one, and both tables hold the same values.
                var computed = BuildTintedSurfaceOverrides(ParseHexColor(normalized), isDark);
                // Bounds memory by emptying the whole cache at 64 entries instead of evicting one.
                // The next lookup of a dropped tint rebuilds it.
                if (CustomTintedOverridesCache.Count >= 64)
                    CustomTintedOverridesCache.Clear();
                CustomTintedOverridesCache[cacheKey] = computed;
                return computed;
            }

            // Any preset not listed here, including Default, gets the shared empty table.
            return preset switch
            {
                DiscussBackgroundPreset.SkyBlueprint => isDark ? SkyNightOverrides : SkyLightOverrides,
                DiscussBackgroundPreset.MintEngineering => isDark ? MintNightOverrides : MintLightOverrides,
                DiscussBackgroundPreset.WarmSand => isDark ? SandNightOverrides : SandLightOverrides,
                DiscussBackgroundPreset.NordicFrost => isDark ? FrostNightOverrides : FrostLightOverrides,
                DiscussBackgroundPreset.MidnightObsidian => isDark ? ObsidianNightOverrides : ObsidianLightOverrides,
                _ => EmptyOverrides
            };
        }

        /// <summary>
        /// Builds the Custom preset's table by mixing the tint into each base surface colour with a
        /// small weight, so surfaces lean toward the tint but stay close to the base palette. The
        /// base hexes are the LightHex or NightHex values of the same keys. Only surface, border
        /// and avatar-ring keys are produced, so under Custom the bubble colours come from the base
        /// tables.
        /// </summary>
        private static IReadOnlyDictionary<string, string> BuildTintedSurfaceOverrides(Color tint, bool isDark)
        {
            if (!isDark)
            {
                // Light weights run from 0.04 for Elevated to 0.20 for Border.Subtle. Example with
                // tint #38BDF8 and Window at 0.08: red 255 × 0.92 + 56 × 0.08 = 239.08, green 255
                // × 0.92 + 189 × 0.08 = 249.72, blue 255 × 0.92 + 248 × 0.08 = 254.44. These round
                // to #EFFAFE.
                return new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["Evtarel.Surface.Window"] = BlendToHex("#FFFFFF", tint, 0.08),
                    ["Evtarel.Surface.Sidebar"] = BlendToHex("#FFFFFF", tint, 0.08),
                    ["Evtarel.Surface.ChatCanvas"] = BlendToHex("#F8FAFC", tint, 0.16),
                    ["Evtarel.Surface.Elevated"] = BlendToHex("#FFFFFF", tint, 0.04),
                    ["Evtarel.Surface.Subtle"] = BlendToHex("#F8FAFC", tint, 0.11),
                    ["Evtarel.Surface.Muted"] = BlendToHex("#F1F5F9", tint, 0.14),
                    ["Evtarel.Surface.MutedPill"] = BlendToHex("#E2E8F0", tint, 0.15),
                    ["Evtarel.Surface.Hover"] = BlendToHex("#F1F5F9", tint, 0.16),
                    ["Evtarel.Surface.Pressed"] = BlendToHex("#E2E8F0", tint, 0.18),
                    ["Evtarel.Border.Subtle"] = BlendToHex("#E2E8F0", tint, 0.20),
                    ["Evtarel.Border.Divider"] = BlendToHex("#E2E8F0", tint, 0.18),
                    ["Evtarel.Avatar.Ring"] = BlendToHex("#FFFFFF", tint, 0.08)
                };
            }

            // Night weights run from 0.10 to 0.18. Example with tint #38BDF8 on Window #17212B at
            // 0.12: red 23 × 0.88 + 56 × 0.12 = 26.96, green 33 × 0.88 + 189 × 0.12 = 51.72, blue
            // 43 × 0.88 + 248 × 0.12 = 67.6. These round to #1B3444.
            return new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["Evtarel.Surface.Window"] = BlendToHex("#17212B", tint, 0.12),
                ["Evtarel.Surface.Sidebar"] = BlendToHex("#17212B", tint, 0.12),
                ["Evtarel.Surface.ChatCanvas"] = BlendToHex("#0E1621", tint, 0.14),
                ["Evtarel.Surface.Elevated"] = BlendToHex("#1E2C3A", tint, 0.10),
                ["Evtarel.Surface.Subtle"] = BlendToHex("#192634", tint, 0.12),
                ["Evtarel.Surface.Muted"] = BlendToHex("#1C2B3B", tint, 0.12),
                ["Evtarel.Surface.MutedPill"] = BlendToHex("#26384B", tint, 0.14),
                ["Evtarel.Surface.Hover"] = BlendToHex("#243446", tint, 0.14),
                ["Evtarel.Surface.Pressed"] = BlendToHex("#2C4056", tint, 0.16),
                ["Evtarel.Border.Subtle"] = BlendToHex("#293A4C", tint, 0.18),
                ["Evtarel.Border.Divider"] = BlendToHex("#101923", tint, 0.14),
                ["Evtarel.Avatar.Ring"] = BlendToHex("#17212B", tint, 0.12)
            };
        }

        /// <summary>
        /// Linear blend per channel: base × (1 − weight) + tint × weight. A weight of 0 returns the
        /// base unchanged and 1 returns the tint. Both alphas are ignored, so the result is always
        /// six-digit opaque hex.
        /// </summary>
        private static string BlendToHex(string baseHex, Color tint, double weight)
        {
            var baseColor = ParseHexColor(baseHex);
            // Clamping keeps each mixed channel between the two inputs, so the value stays within
            // 0–255 and the byte cast can't wrap.
            var clampedWeight = Math.Clamp(weight, 0, 1);
            // Math.Round uses round-half-to-even by default, so an exact .5 goes to the even
            // neighbour; for example, 238.5 gives 238.
            var r = (byte)Math.Round((baseColor.R * (1 - clampedWeight)) + (tint.R * clampedWeight));
            var g = (byte)Math.Round((baseColor.G * (1 - clampedWeight)) + (tint.G * clampedWeight));
            var b = (byte)Math.Round((baseColor.B * (1 - clampedWeight)) + (tint.B * clampedWeight));
            // X2 pads each channel to two uppercase digits, so a channel of 5 is written '05' and
            // the string is always seven characters.
            return $"#{r:X2}{g:X2}{b:X2}";
        }

        /// <summary>
        /// Colour for the active mode, preset and tint. An unknown key gives white because GetHex
        /// does.
        /// </summary>
        public static Color GetColor(string key)
        {
            return ParseHexColor(GetHex(key));
        }

        /// <summary>
        /// The mode is chosen by the caller, but the preset and tint still come from the active
        /// settings.
        /// </summary>
        public static Color GetColor(string key, bool isDark)
        {
            return ParseHexColor(GetHex(key, isDark));
        }

        public static SolidColorBrush CreateBrush(string key)
        {
            return CreateBrush(key, IsDarkActive);
        }

        /// <summary>
        /// Returns a shared frozen brush for the colour this key resolves to. Frozen brushes can be
        /// used from any thread, and trying to change one throws, so callers needing a mutable
        /// brush must clone it.
        /// </summary>
        public static SolidColorBrush CreateBrush(string key, bool isDark)
        {
            var hex = GetHex(key, isDark);
            // The cache is keyed by hex, so a hit needs no parse at all.
            if (FrozenBrushCache.TryGetValue(hex, out var cached))
                return cached;
            var brush = new SolidColorBrush(ParseHexColor(hex));
            // A new SolidColorBrush with no bindings or animations can be frozen; the check only
            // guards the Freeze call.
            if (brush.CanFreeze)
                brush.Freeze();
            // Once 512 brushes are stored, the whole cache is emptied. Brushes already handed out
            // stay valid because callers hold their own references.
            if (FrozenBrushCache.Count >= 512)
                FrozenBrushCache.Clear();
            // TryAdd keeps whichever brush was stored first for this hex. If another thread won,
            // this call still returns its own brush, which has the same colour.
            FrozenBrushCache.TryAdd(hex, brush);
            return brush;
        }

        /// <summary>
        /// Accepts six-digit RRGGBB or eight-digit AARRGGBB, with or without a leading '#'.
        /// Anything else, including null or blank input, gives transparent instead of throwing.
        /// </summary>
        public static Color ParseHexColor(string? hex)
        {
            if (string.IsNullOrWhiteSpace(hex))
                return Colors.Transparent;

            // The null-forgiving operator holds because null and blank input returned above.
            var normalized = hex!.Trim().TrimStart('#');
            // Six digits give an opaque colour: '#0284C7' parses to 0x0284C7, whose shifts and
            // masks yield red 0x02, green 0x84 and blue 0xC7.
            if (normalized.Length == 6
                && uint.TryParse(normalized, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
            {
                return Color.FromRgb(
                    (byte)((rgb >> 16) & 0xFF),
                    (byte)((rgb >> 8) & 0xFF),
                    (byte)(rgb & 0xFF));
            }

            // Eight digits keep alpha, unlike NormalizeCustomHex: '#520F172A' gives alpha 0x52
            // over red 0x0F, green 0x17 and blue 0x2A. This is how the translucent entries in
            // LightHex and NightHex get their transparency.
            if (normalized.Length == 8
                && uint.TryParse(normalized, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var argb))
            {
                return Color.FromArgb(
                    (byte)((argb >> 24) & 0xFF),
                    (byte)((argb >> 16) & 0xFF),
                    (byte)((argb >> 8) & 0xFF),
                    (byte)(argb & 0xFF));
            }

            // Wrong length or non-hex text gives fully transparent, so a bad colour makes an
            // element invisible rather than failing.
            return Colors.Transparent;
        }
    }
}
