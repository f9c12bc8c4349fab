/*
 * Lists WinMM wave input and output devices, each with its index, a driver-reported endpoint ID
 * and a cleaned name, optionally preceded by a wave-mapper entry for the system default.
 * ResolveDeviceIndex maps a saved ID and name onto such a list, trying an exact ID match, then an
 * exact name match, then prefix or substring name matches, and otherwise returns the wave mapper.
 * Saved choices come from a JSON settings file read with case-insensitive keys. Device choices
 * cross process boundaries as two percent-escaped fields joined by a pipe. Every string entering
 * or leaving goes through SanitizeDeviceField, so compared values share the same trimming and
 * length cap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace EVTAREL.Screencast.Audio;

/// <summary>
/// Enumerates legacy WinMM audio endpoints for mic/system capture.
/// </summary>
public sealed record WinMmAudioDeviceInfo(uint DeviceIndex, string DeviceId, string Name, bool IsSystemDefault);

public static class WinMmAudioDevices
{
    /// <summary>
    /// WinMM's WAVE_MAPPER value; passed as a device index it lets Windows pick the default device,
    /// and ResolveDeviceIndex returns it on every fallback path.
    /// </summary>
    public const uint WaveMapperDeviceId = 0xFFFFFFFFU;

    /// <summary>
    /// Character cap applied by SanitizeDeviceField, so any longer ID or name keeps only its first
    /// 256 characters.
    /// </summary>
    private const int MaxDeviceStringLen = 256;
    private const uint DRV_RESERVED = 0x0800;
    /// <summary>
    /// Driver message codes sent by TryQueryEndpointId in a fixed order: the SIZE query first
    /// returns the byte length of the endpoint ID, then the other fills a buffer of that length.
    /// </summary>
    private const uint DRV_QUERYFUNCTIONINSTANCEID = DRV_RESERVED + 17;
    private const uint DRV_QUERYFUNCTIONINSTANCEIDSIZE = DRV_RESERVED + 18;

    [DllImport("winmm.dll", SetLastError = false)]
    private static extern uint waveInGetNumDevs();

    [DllImport("winmm.dll", CharSet = CharSet.Unicode, SetLastError = false)]
    private static extern int waveInGetDevCapsW(nuint uDeviceID, out WAVEINCAPSW pwic, uint cbwic);

    [DllImport("winmm.dll", SetLastError = false)]
    private static extern uint waveInMessage(nuint hwi, uint uMsg, nint dw1, nint dw2);

    [DllImport("winmm.dll", SetLastError = false)]
    private static extern uint waveOutGetNumDevs();

    [DllImport("winmm.dll", CharSet = CharSet.Unicode, SetLastError = false)]
    private static extern int waveOutGetDevCapsW(nuint uDeviceID, out WAVEOUTCAPSW pwoc, uint cbwoc);

    [DllImport("winmm.dll", SetLastError = false)]
    private static extern uint waveOutMessage(nuint hwo, uint uMsg, nint dw1, nint dw2);

    /// <summary>
    /// Indexes whose caps query fails are skipped, so a device's position in the list need not
    /// equal its DeviceIndex, and the mapper entry, when included, is always first.
    /// </summary>
    public static IReadOnlyList<WinMmAudioDeviceInfo> EnumerateInputDevices(bool includeSystemDefault = true)
    {
        var result = new List<WinMmAudioDeviceInfo>();
        if (includeSystemDefault)
        {
            result.Add(new WinMmAudioDeviceInfo(
                WaveMapperDeviceId,
                string.Empty,
                "System Default (Windows)",
                IsSystemDefault: true));
        }

        try
        {
            uint count = waveInGetNumDevs();
            // Tells WinMM how many bytes it may write into caps, so it must match the WAVEINCAPSW
            // layout below.
            uint capsSize = (uint)Marshal.SizeOf<WAVEINCAPSW>();
            for (uint i = 0; i < count; i++)
            {
                if (waveInGetDevCapsW(i, out WAVEINCAPSW caps, capsSize) != 0)
                {
                    continue;
                }

                string name = SanitizeDeviceField(caps.szPname);
                if (string.IsNullOrWhiteSpace(name))
                {
                    // Blank names get a one-based label, e.g. index 0 becomes "Microphone 1".
                    name = $"Microphone {i + 1}";
                }

                // Empty when the driver reports no ID; such a device can then only be matched by
                // name in ResolveDeviceIndex.
                string endpointId = TryQueryEndpointId(isInput: true, deviceIndex: i);
                result.Add(new WinMmAudioDeviceInfo(i, endpointId, name, IsSystemDefault: false));
            }
        }
        catch
        {
            // Keep the devices found so far on driver errors.
        }

        return result;
    }

    /// <summary>
    /// Mirrors EnumerateInputDevices for waveOut devices, with "Speaker N" labels for blank names.
    /// </summary>
    public static IReadOnlyList<WinMmAudioDeviceInfo> EnumerateOutputDevices(bool includeSystemDefault = true)
    {
        var result = new List<WinMmAudioDeviceInfo>();
        if (includeSystemDefault)
        {
            result.Add(new WinMmAudioDeviceInfo(
                WaveMapperDeviceId,
                string.Empty,
                "System Default (Windows)",
                IsSystemDefault: true));
        }

        try
        {
            uint count = waveOutGetNumDevs();
            uint capsSize = (uint)Marshal.SizeOf<WAVEOUTCAPSW>();
            for (uint i = 0; i < count; i++)
            {
                if (waveOutGetDevCapsW(i, out WAVEOUTCAPSW caps, capsSize) != 0)
                {
                    continue;
                }

                string name = SanitizeDeviceField(caps.szPname);
                if (string.IsNullOrWhiteSpace(name))
                {
                    name = $"Speaker {i + 1}";
                }

                string endpointId = TryQueryEndpointId(isInput: false, deviceIndex: i);
                result.Add(new WinMmAudioDeviceInfo(i, endpointId, name, IsSystemDefault: false));
            }
        }
        catch
        {
            // Keep the devices found so far on driver errors.
        }

        return result;
    }

    /// <summary>
    /// Enumerates afresh on every call, so the index reflects the devices present right now.
    /// </summary>
    public static uint ResolveInputDeviceIndex(string? preferredId, string? preferredName)
        => ResolveDeviceIndex(EnumerateInputDevices(), preferredId, preferredName);

    public static uint ResolveOutputDeviceIndex(string? preferredId, string? preferredName)
        => ResolveDeviceIndex(EnumerateOutputDevices(), preferredId, preferredName);

    /// <summary>
    /// Searches in a fixed order, returning the first hit in list order: exact ID, then exact name,
    /// then loose name, then the wave mapper. For example, saved name "USB Headset Microphone
    /// Array" against a device listed as "USB Headset Microphone" fails the exact pass but matches
    /// in the loose pass, because the saved name starts with the device name.
    /// </summary>
    internal static uint ResolveDeviceIndex(
        IReadOnlyList<WinMmAudioDeviceInfo> devices,
        string? preferredId,
        string? preferredName)
    {
        string id = SanitizeDeviceField(preferredId);
        string name = SanitizeDeviceField(preferredName);

        // Nothing saved, or only the name "default", selects the system default.
        if (string.IsNullOrWhiteSpace(id) &&
            (string.IsNullOrWhiteSpace(name) ||
             string.Equals(name, "default", StringComparison.OrdinalIgnoreCase)))
        {
            return WaveMapperDeviceId;
        }

        // An ID of "default" with a non-blank name does not return here and goes on to the ID and
        // name searches.
        if (string.Equals(id, "default", StringComparison.OrdinalIgnoreCase) &&
            string.IsNullOrWhiteSpace(name))
        {
            return WaveMapperDeviceId;
        }

        if (devices is null || devices.Count == 0)
        {
            return WaveMapperDeviceId;
        }

        if (!string.IsNullOrWhiteSpace(id))
        {
            foreach (WinMmAudioDeviceInfo d in devices)
            {
                // The mapper entry has an empty DeviceId and is never returned by any search.
                if (d.IsSystemDefault)
                {
                    continue;
                }

                // Devices without an endpoint ID never match by ID.
                if (!string.IsNullOrWhiteSpace(d.DeviceId) &&
                    string.Equals(d.DeviceId, id, StringComparison.OrdinalIgnoreCase))
                {
                    return d.DeviceIndex;
                }
            }
        }

        // Name matching still runs when an ID was given but not found, so a device whose ID has
        // changed can still be found by name.
        if (!string.IsNullOrWhiteSpace(name))
        {
            foreach (WinMmAudioDeviceInfo d in devices)
            {
                if (d.IsSystemDefault)
                {
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(d.Name) &&
                    string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return d.DeviceIndex;
                }
            }

            // Endpoint names are often truncated (32-wchar WAVEINCAPS/WAVEOUTCAPS buffers), so accept prefix/substring matches.
            foreach (WinMmAudioDeviceInfo d in devices)
            {
                if (d.IsSystemDefault)
                {
                    continue;
                }

                if (string.IsNullOrWhiteSpace(d.Name))
                {
                    continue;
                }

                // A short saved name such as "USB" matches the first device whose name contains
                // it.
                if ((d.Name.StartsWith(name, StringComparison.OrdinalIgnoreCase) ||
                     name.StartsWith(d.Name, StringComparison.OrdinalIgnoreCase) ||
                     d.Name.Contains(name, StringComparison.OrdinalIgnoreCase)))
                {
                    return d.DeviceIndex;
                }
            }
        }

        // A device that is no longer present falls back to the system default rather than failing.
        return WaveMapperDeviceId;
    }

    /// <summary>
    /// Loads saved Discuss audio preferences written by the main scheduler UI (discuss_settings.json).
    /// </summary>
    public static (string InputId, string InputName, string OutputId, string OutputName) LoadSavedDiscussAudioPreferences(
        string? settingsPathOverride = null)
    {
        // Any I/O or parse failure yields four empty strings, which ResolveDeviceIndex treats as
        // the system default.
        try
        {
            string path = !string.IsNullOrWhiteSpace(settingsPathOverride)
                ? settingsPathOverride!
                : Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "EVTAREL.Scheduler",
                    "discuss_settings.json");

            if (!File.Exists(path))
            {
                return (string.Empty, string.Empty, string.Empty, string.Empty);
            }

            string json = File.ReadAllText(path, Encoding.UTF8);
            if (string.IsNullOrWhiteSpace(json))
            {
                return (string.Empty, string.Empty, string.Empty, string.Empty);
            }

            using JsonDocument doc = JsonDocument.Parse(json);
            // A root that is an array or scalar yields empty values.
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return (string.Empty, string.Empty, string.Empty, string.Empty);
            }

            // Missing keys or non-string values come back empty.
            return (
                ReadJsonStringIgnoreCase(doc.RootElement, "AudioInputDeviceId"),
                ReadJsonStringIgnoreCase(doc.RootElement, "AudioInputDeviceName"),
                ReadJsonStringIgnoreCase(doc.RootElement, "AudioOutputDeviceId"),
                ReadJsonStringIgnoreCase(doc.RootElement, "AudioOutputDeviceName"));
        }
        catch
        {
            return (string.Empty, string.Empty, string.Empty, string.Empty);
        }
    }

    /// <summary>
    /// Escaping turns a '|' inside either field into "%7C", so the joining pipe is the only raw
    /// one; e.g. id "a|b" with name "Mic 1" encodes to "a%7Cb|Mic%201".
    /// </summary>
    public static string EncodeIpcDevicePayload(string? deviceId, string? deviceName)
    {
        string id = SanitizeDeviceField(deviceId);
        string name = SanitizeDeviceField(deviceName);
        return Uri.EscapeDataString(id) + "|" + Uri.EscapeDataString(name);
    }

    /// <summary>
    /// Splits at the first pipe; a payload with no pipe is read as an ID with an empty name.
    /// </summary>
    public static (string DeviceId, string DeviceName) DecodeIpcDevicePayload(string payload)
    {
        if (string.IsNullOrWhiteSpace(payload))
        {
            return (string.Empty, string.Empty);
        }

        int sep = payload.IndexOf('|');
        if (sep < 0)
        {
            return (SanitizeDeviceField(SafeUnescape(payload)), string.Empty);
        }

        string left = payload[..sep];
        string right = payload[(sep + 1)..];
        return (SanitizeDeviceField(SafeUnescape(left)), SanitizeDeviceField(SafeUnescape(right)));
    }

    /// <summary>
    /// If unescaping throws, the raw text is kept rather than losing the field.
    /// </summary>
    private static string SafeUnescape(string raw)
    {
        try
        {
            return Uri.UnescapeDataString(raw);
        }
        catch
        {
            return raw;
        }
    }

    /// <summary>
    /// Returns the first property with this name, ignoring case, whose value is a string; a
    /// same-named property with a non-string value is skipped and the search goes on.
    /// </summary>
    private static string ReadJsonStringIgnoreCase(JsonElement obj, string propName)
    {
        foreach (JsonProperty prop in obj.EnumerateObject())
        {
            if (string.Equals(prop.Name, propName, StringComparison.OrdinalIgnoreCase))
            {
                if (prop.Value.ValueKind == JsonValueKind.String)
                {
                    return SanitizeDeviceField(prop.Value.GetString());
                }
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Strips CR, LF and NUL anywhere in the text, then trims, e.g. "  Mic\r\n" becomes "Mic"; null
    /// or whitespace input gives an empty string.
    /// </summary>
    private static string SanitizeDeviceField(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        string normalized = value.Replace("\r", "", StringComparison.Ordinal)
            .Replace("\n", "", StringComparison.Ordinal)
            .Replace("\0", "", StringComparison.Ordinal)
            .Trim();
        if (normalized.Length <= MaxDeviceStringLen)
        {
            return normalized;
        }

        return normalized[..MaxDeviceStringLen];
    }

    /// <summary>
    /// Queries the ID's size first, then allocates that many bytes plus four and reads a UTF-16
    /// string from the buffer. Any failed step returns an empty string, and the finally block frees
    /// the buffer on every path.
    /// </summary>
    private static unsafe string TryQueryEndpointId(bool isInput, uint deviceIndex)
    {
        IntPtr idBuf = IntPtr.Zero;

        try
        {
            uint idSizeBytes = 0;
            // Passes the address of a local so the driver can write the size, which is why this
            // method is unsafe.
            uint sizeRet = isInput
                ? waveInMessage(deviceIndex, DRV_QUERYFUNCTIONINSTANCEIDSIZE, (nint)(&idSizeBytes), IntPtr.Zero)
                : waveOutMessage(deviceIndex, DRV_QUERYFUNCTIONINSTANCEIDSIZE, (nint)(&idSizeBytes), IntPtr.Zero);

            // A zero size or one over 4096 bytes is treated as having no ID.
            if (sizeRet != 0 || idSizeBytes == 0 || idSizeBytes > 4096)
            {
                return string.Empty;
            }

            idBuf = Marshal.AllocHGlobal((int)idSizeBytes + 4);
            uint idRet = isInput
                ? waveInMessage(deviceIndex, DRV_QUERYFUNCTIONINSTANCEID, idBuf, (nint)idSizeBytes)
                : waveOutMessage(deviceIndex, DRV_QUERYFUNCTIONINSTANCEID, idBuf, (nint)idSizeBytes);

            if (idRet != 0)
            {
                return string.Empty;
            }

            string id = Marshal.PtrToStringUni(idBuf) ?? string.Empty;
            return SanitizeDeviceField(id);
        }
        catch
        {
            return string.Empty;
        }
        finally
        {
            if (idBuf != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(idBuf);
            }
        }
    }

    /// <summary>
    /// The marshaller copies fields by position, so their order and sizes must stay as they are;
    /// szPname holds 32 UTF-16 characters including its terminator, so longer names arrive cut.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WAVEINCAPSW
    {
        public ushort wMid;
        public ushort wPid;
        public uint vDriverVersion;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szPname;

        public uint dwFormats;
        public ushort wChannels;
        public ushort wReserved1;
    }

    /// <summary>
    /// Same as WAVEINCAPSW plus dwSupport, so its size differs and must not be swapped in for the
    /// input query.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WAVEOUTCAPSW
    {
        public ushort wMid;
        public ushort wPid;
        public uint vDriverVersion;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szPname;

        public uint dwFormats;
        public ushort wChannels;
        public ushort wReserved1;
        public uint dwSupport;
    }
}
