/*
 * Build identity and licensing parameters shared by the Scheduler add-in and its setup. The values
 * agree with the Discuss copy (001 Models/LicenseConstants.cs): version 2.16.0, build
 * 2026.12.13.1356, built 2026-12-13 13:56 UTC with a hard deadline seven days later, and no
 * developer machines. Everything is a const or static readonly, so reading it needs no setup.
 */
using System;

namespace EVTAREL.Scheduler.Models
{
    public static class LicenseConstants
    {
        /// <summary>Hashed machine ids (MachineFingerprintService.GetMachineId) of developer machines.</summary>
        public static readonly string[] DeveloperMachineIds = new string[0];

        public static readonly DateTime BuildDate = new DateTime(2026, 12, 13, 13, 56, 0, DateTimeKind.Utc);
        public const int HardDeadlineDays = 7;
        /// <summary>BuildDate plus HardDeadlineDays, in UTC like BuildDate.</summary>
        public static readonly DateTime HardDeadline = BuildDate.AddDays(HardDeadlineDays);

        public const string HardDeadlinePassedStatus = "Build Expired";
        public const string HardDeadlinePassedMessage =
            "This build of EVTAREL Scheduler has passed its expiry date. Please download the latest version.";

        public const string CurrentVersion = "2.16.0";
        public const string CurrentBuildId = "2026.12.13.1356";

        public static readonly string[] ReleaseHighlights = new[]
        {
            "Today Tasks: Quick batch plan, 1-tap blocker chips & live team sync",
            "Weekly Progress & S-Curve: clickable scopes, Copy/Save PNG & /today",
            "Calls: unified live timer, VP8 frame drop guard & video recovery",
        };
    }
}
