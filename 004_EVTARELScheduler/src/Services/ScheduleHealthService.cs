/*
 * Runs a schedule health check on a project snapshot with ScheduleHealthChecker. The settings come
 * from the caller, otherwise from the current HealthAudit settings, otherwise from defaults.
 */
using EVTAREL.Scheduler.Calculations;
using EVTAREL.Scheduler.Models;

namespace EVTAREL.Scheduler.Services
{
    public class ScheduleHealthService
    {
        private readonly ScheduleHealthChecker checker;

        public ScheduleHealthService()
        {
            checker = new ScheduleHealthChecker();
        }

        public ScheduleHealthReport RunHealthCheck(ProjectSnapshot snapshot, HealthAuditSettings? settings = null)
        {
            if (settings == null)
            {
                // A missing settings object or HealthAudit section falls back to a new
                // HealthAuditSettings.
                settings = SettingsService.Instance.Current?.HealthAudit ?? new HealthAuditSettings();
            }

            return checker.Analyze(snapshot, settings);
        }
    }
}
