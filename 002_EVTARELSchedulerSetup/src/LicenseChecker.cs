/*
 * The licence gate of the setup. Installing needs no sign-in (the add-in asks for one later), but
 * this build may only be installed until its hard deadline (LicenseConstants.HardDeadline, seven
 * days after the build date), the same expiry the add-in enforces. Developer machines, listed by
 * their hashed machine id, are always allowed and get the Developer Edition wording.
 */
using System;
using EVTAREL.Scheduler.Models;
using EVTAREL.Scheduler.Services;

namespace EVTAREL.Scheduler.Setup
{
    public static class LicenseChecker
    {
        public sealed class InstallCheckResult
        {
            public bool Allowed { get; set; }
            public bool IsDeveloper { get; set; }
            public string Title { get; set; }
            public string Message { get; set; }
        }

        /// <summary>True when this machine's id is one of LicenseConstants.DeveloperMachineIds.</summary>
        public static bool IsDeveloper()
        {
            try
            {
                string machineId = MachineFingerprintService.GetMachineId();
                foreach (string id in LicenseConstants.DeveloperMachineIds)
                {
                    if (string.Equals(id, machineId, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>Developer machines first, then the build's hard deadline; otherwise allowed.</summary>
        public static InstallCheckResult CheckCanInstall()
        {
            if (IsDeveloper())
                return new InstallCheckResult { Allowed = true, IsDeveloper = true };

            if (DateTime.UtcNow > LicenseConstants.HardDeadline)
                return new InstallCheckResult
                {
                    Allowed = false,
                    Title = LicenseConstants.HardDeadlinePassedStatus,
                    Message = LicenseConstants.HardDeadlinePassedMessage
                };

            return new InstallCheckResult { Allowed = true };
        }
    }
}
