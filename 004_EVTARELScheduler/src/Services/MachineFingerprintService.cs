/*
 * Builds a stable, hex-encoded SHA-256 identifier for the current computer, and supplies display
 * strings for the machine name, the operating system and a shortened form of the identifier.
 * GetMachineId gathers four values from the private helpers. Each helper catches its own WMI or
 * registry errors and falls back to a fixed resource string or a computed value, so a hash is
 * still produced when hardware queries fail. The result is computed once per process and held in a
 * static field guarded by a lock. GetMaskedMachineId reuses it, and OfflineLicenseVerifier mixes
 * it into the entropy that protects its key cache.
 */
using System;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using ChatGlue.Resources;
using ChatRes = EVTAREL.Scheduler.Resources.Strings;

namespace EVTAREL.Scheduler.Services
{
    /// <summary>
    /// Hệ thống vân tay phần cứng (HWID).
    /// Kết hợp CPU ID + Motherboard Serial + Machine GUID + Tên máy → SHA256.
    /// </summary>
    public static class MachineFingerprintService
    {
        /// <summary>
        /// Holds the identifier for the life of the process and is never recomputed once set, so a
        /// hardware or registry change only shows up after a restart.
        /// </summary>
        private static string _cachedMachineId = null;
        private static readonly object _lock = new object();

        /// <summary>
        /// Tạo Machine ID duy nhất cho máy này.
        /// Kết hợp Processor ID + Motherboard Serial + Machine GUID + Tên máy tính → SHA256.
        /// </summary>
        public static string GetMachineId()
        {
            // Fast path: after the first call the lock is skipped entirely.
            if (_cachedMachineId != null)
                return _cachedMachineId;

            lock (_lock)
            {
                // Checked again inside the lock because another thread may have finished the
                // computation while this one waited.
                if (_cachedMachineId != null)
                    return _cachedMachineId;

                try
                {
                    string cpuId        = GetProcessorId();
                    string machineGuid  = GetMachineGuid();
                    string baseBoardSer = GetBaseBoardSerial();
                    string machineName  = Environment.MachineName;

                    // The four parts are joined in a fixed order with ChatRes.Fmt_S1_S21 between
                    // them. Changing the order, the separator or any source changes every
                    // identifier produced. It also makes the key cache written by
                    // OfflineLicenseVerifier unreadable, since that cache's entropy includes this
                    // value.
                    string fingerprint = $"{cpuId}{ChatRes.Fmt_S1_S21}{machineGuid}{ChatRes.Fmt_S1_S21}{baseBoardSer}{ChatRes.Fmt_S1_S21}{machineName}";

                    using (SHA256 sha256 = SHA256.Create())
                    {
                        byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(fingerprint));
                        // SHA-256 yields 32 bytes, so at two characters per byte the builder is
                        // sized for the 64-character result.
                        StringBuilder sb = new StringBuilder(hashBytes.Length * 2);
                        foreach (byte b in hashBytes)
                            sb.Append(b.ToString(UIConstants.HexFormatLower));
                        _cachedMachineId = sb.ToString();
                    }
                }
                catch (Exception)
                {
                    // Reached only when something outside the helpers throws, because the helpers
                    // catch their own errors. It hashes just the registry value and the machine
                    // name, so on the same machine it yields a different identifier from the
                    // normal path.
                    string fallback = $"{GetMachineGuid()}{ChatRes.Fmt_S1_S21}{Environment.MachineName}";
                    using (SHA256 sha256 = SHA256.Create())
                    {
                        byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(fallback));
                        StringBuilder sb = new StringBuilder();
                        foreach (byte b in hashBytes)
                            sb.Append(b.ToString(UIConstants.HexFormatLower));
                        _cachedMachineId = sb.ToString();
                    }
                    // Lỗi khi tính Advanced HWID → dùng fallback (WMI có thể chưa sẵn sàng)
                }

                return _cachedMachineId;
            }
        }

        /// <summary>
        /// Lấy tên máy hiện tại (Environment.MachineName).
        /// </summary>
        public static string GetMachineName()
        {
            try { return Environment.MachineName; }
            catch { return ChatRes.Label_Unknown; }
        }

        /// <summary>
        /// Lấy thông tin hệ điều hành chi tiết (kèm bit-version).
        /// </summary>
        public static string GetOsInfo()
        {
            try
            {
                string bit = Environment.Is64BitOperatingSystem ? ChatRes.OsBit64 : ChatRes.OsBit32;
                // Joins the version string, a bullet, the 32- or 64-bit label and the word OS; any
                // exception yields ChatRes.Label_Unknown_2 instead.
                return $"{Environment.OSVersion.VersionString} \u2022 {bit} OS";
            }
            catch { return ChatRes.Label_Unknown_2; }
        }

        /// <summary>
        /// Trả về Machine ID rút gọn dạng "ABCDEFGH…WXYZ" (8 ký tự đầu + 4 ký tự cuối).
        /// Dùng để hiển thị trên UI khi không muốn lộ toàn bộ ID.
        /// </summary>
        public static string GetMaskedMachineId()
        {
            string id = GetMachineId();
            // Null, empty, or fewer than 12 characters is returned unmasked. Example: a
            // 64-character hash becomes its first 8 characters, an ellipsis and its last 4, 13
            // characters in all.
            if (string.IsNullOrEmpty(id) || id.Length < 12) return id;
            return id.Substring(0, 8) + "…" + id.Substring(id.Length - 4);
        }

        // ── Hardware Identifiers ───────────────────────────────────────────

        private static string GetProcessorId()
        {
            try
            {
                // Takes the first result whose ChatRes.Ui_51 value is non-blank and matches
                // neither ChatRes.HashIdUnknown nor ChatRes.QuoteIdUnknown, ignoring case; a
                // rejected value moves on to the next result.
                using (var searcher = new ManagementObjectSearcher(ChatRes.Sql_SelectProcessorId))
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        object val = obj[ChatRes.Ui_51];
                        if (val != null && !string.IsNullOrWhiteSpace(val.ToString()))
                        {
                            string id = val.ToString().Trim();
                            if (!string.Equals(id, ChatRes.HashIdUnknown, StringComparison.OrdinalIgnoreCase) &&
                                !string.Equals(id, ChatRes.QuoteIdUnknown, StringComparison.OrdinalIgnoreCase))
                                return id;
                        }
                    }
            }
            catch
            {
                // WMI can fail (e.g. not available)
            }

            try
            {
                // Second query, used when the first yields nothing usable or throws; the first
                // non-blank ChatRes.Ui_52 value is returned.
                using (var searcher2 = new ManagementObjectSearcher(ChatRes.Sql_SelectManufacturerAndName))
                    foreach (ManagementObject obj in searcher2.Get())
                    {
                        object val = obj[ChatRes.Ui_52];
                        if (val != null && !string.IsNullOrWhiteSpace(val.ToString()))
                            return val.ToString().Trim();
                    }
            }
            catch
            {
                // WMI can fail (e.g. not available)
            }

            // A constant keeps the fingerprint deterministic when both queries fail.
            return ChatRes.PlaceholderCpuUnknown;
        }

        private static string GetMachineGuid()
        {
            try
            {
                string MachineGuidSubPath = ChatRes.Reg_MachineGuidKey;
                string MachineGuidValueName = ChatRes.Reg_MachineGuidValue;
                // Opening the 64-bit view explicitly lets a 32-bit process read the same value as
                // a 64-bit one, instead of the redirected view.
                using (var localMachine64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = localMachine64.OpenSubKey(MachineGuidSubPath))
                {
                    if (key != null)
                    {
                        object val = key.GetValue(MachineGuidValueName);
                        if (val != null)
                            return val.ToString().Trim();
                    }
                }
            }
            catch
            {
                // Registry can fail; try default view below
            }

            // Second attempt through the default view, used when the explicit view throws or has
            // no value.
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(ChatRes.Reg_MachineGuidKey))
                {
                    if (key != null)
                    {
                        object val = key.GetValue(ChatRes.Reg_MachineGuidValue);
                        if (val != null)
                            return val.ToString().Trim();
                    }
                }
            }
            catch
            {
                // Registry can fail
            }

            return ChatRes.Label_NoMachineGuid;
        }

        private static string GetBaseBoardSerial()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(ChatRes.Sql_SelectBaseBoard))
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        object val = obj[ChatRes.Ui_53];
                        // Unlike the processor lookup, any non-null value is accepted here,
                        // including a blank one.
                        if (val != null) return val.ToString().Trim();
                    }
            }
            catch
            {
                // WMI can fail (e.g. not available)
            }
            // When WMI fails, the processor count stands in, so this part follows the logical
            // processor count the runtime reports.
            return Environment.ProcessorCount.ToString();
        }
    }
}
