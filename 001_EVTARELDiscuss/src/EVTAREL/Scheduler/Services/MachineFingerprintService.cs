/*
 * Builds a machine identifier by joining the system UUID, the Windows MachineGuid, a CPU
 * identifier and the machine name, then hashing them with SHA-256. The result is kept as 64
 * lowercase hex characters and cached for the life of the process. GetMaskedMachineId shortens
 * that cached value for display, while GetMachineName and GetOsInfo return plain text with fixed
 * fallbacks. The MachineGuid lookup never throws and returns a fixed placeholder when the key
 * can't be read, so an identifier is always produced.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace EVTAREL.Scheduler.Services
{
    public static partial class MachineFingerprintService
    {
        /// <summary>
        /// This field is set once under _lock and then read without locking, and null means the
        /// identifier hasn't been computed yet.
        /// </summary>
        private static string? _cachedMachineId = null;
        private static readonly object _lock = new object();
        
        /// <summary>
        /// Gets the hashed machine ID. Combines system UUID, Windows MachineGuid, CPU identifier and machine name.
        /// </summary>
        public static string GetMachineId()
        {
            if (_cachedMachineId != null) return _cachedMachineId;

            lock (_lock)
            {
                // The second check inside the lock makes sure that concurrent first callers
                // compute the hash only once.
                if (_cachedMachineId != null) return _cachedMachineId;

                try
                {
                    // Gather hardware and OS related identifiers
                    string uuid = GetSystemUuid();
                    string machineGuid = GetWindowsMachineGuid();
                    string cpuInfo = GetCpuIdentifier();
                    string machineName = Environment.MachineName;

                    // Combine all unique identifiers
                    string raw = $"{uuid}|{machineGuid}|{cpuInfo}|{machineName}";

                    // Cryptographic hash to protect privacy & stabilize fingerprint
                    using var sha256 = SHA256.Create();
                    byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(raw));

                    // Convert to lowercase hex string (64 characters)
                    var sb = new StringBuilder(hash.Length * 2);
                    foreach (byte b in hash)
                    {
                        sb.Append(b.ToString("x2"));
                    }
                    _cachedMachineId = sb.ToString();
                }
                catch (Exception)
                {
                    // Absolute fallback in case of extreme restricted systems
                    string fallbackRaw = GetWindowsMachineGuid() + "|" + Environment.MachineName;
                    // If any step in the try throws, the identifier is rebuilt from MachineGuid
                    // and machine name alone, which gives a different hash than the full
                    // combination on the same machine.
                    using var sha256 = SHA256.Create();
                    byte[] fallbackHash = sha256.ComputeHash(Encoding.UTF8.GetBytes(fallbackRaw));
                    var sb = new StringBuilder();
                    foreach (byte b in fallbackHash) sb.Append(b.ToString("x2"));
                    _cachedMachineId = sb.ToString();
                }

                return _cachedMachineId;
            }
        }

        public static string GetMachineName()
        {
            try { return Environment.MachineName; }
            catch { return "Unknown PC"; }
        }

        public static string GetOsInfo()
        {
            try
            {
                string arch = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";
                return $"{Environment.OSVersion.VersionString} ({arch})";
            }
            catch
            {
                return "Windows";
            }
        }

        public static string GetMaskedMachineId()
        {
            string fullId = GetMachineId();
            // An identifier shorter than 12 characters is returned whole. A 64-character
            // identifier keeps its first 8 and last 4 characters around "...", giving 15
            // characters.
            if (string.IsNullOrEmpty(fullId) || fullId.Length < 12) return fullId;

            return fullId.Substring(0, 8) + "..." + fullId.Substring(fullId.Length - 4);
        }

        /// <summary>SMBIOS system UUID (WMI Win32_ComputerSystemProduct), or a fixed placeholder.</summary>
        private static string GetSystemUuid()
        {
            return ReadFirstWmiValue("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID") ?? "UUID_NOT_AVAILABLE";
        }

        /// <summary>Processor id (WMI Win32_Processor), or a fixed placeholder.</summary>
        private static string GetCpuIdentifier()
        {
            return ReadFirstWmiValue("SELECT ProcessorId FROM Win32_Processor", "ProcessorId") ?? "CPU_NOT_AVAILABLE";
        }

        private static string? ReadFirstWmiValue(string query, string property)
        {
            try
            {
                using (var searcher = new System.Management.ManagementObjectSearcher(query))
                using (var results = searcher.Get())
                {
                    foreach (var obj in results)
                    {
                        var value = obj[property]?.ToString()?.Trim();
                        if (!string.IsNullOrEmpty(value)) return value;
                    }
                }
            }
            catch { }
            return null;
        }

        private static string GetWindowsMachineGuid()
        {
            try
            {
                // Tries the 64-bit registry view first. Any exception or missing value falls
                // through to the default view below.
                using (var key = Microsoft.Win32.RegistryKey.OpenBaseKey(
                           Microsoft.Win32.RegistryHive.LocalMachine,
                           Microsoft.Win32.RegistryView.Registry64))
                using (var cryptoKey = key.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography"))
                {
                    if (cryptoKey != null)
                    {
                        var value = cryptoKey.GetValue("MachineGuid");
                        if (value != null) return value.ToString()!.Trim();
                    }
                }
            }
            catch { }

            try
            {
                using (var cryptoKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography"))
                {
                    if (cryptoKey != null)
                    {
                        var value = cryptoKey.GetValue("MachineGuid");
                        if (value != null) return value.ToString()!.Trim();
                    }
                }
            }
            catch { }

            // Returned when both lookups fail, so every machine without a readable MachineGuid
            // puts the same text into the hash.
            return "MACHINE_GUID_NOT_AVAILABLE";
        }
    }
}
