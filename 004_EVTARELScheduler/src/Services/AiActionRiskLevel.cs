/*
 * Assistant action risk levels, numbered from Low at zero to NoOp at four.
 */
namespace EVTAREL.Scheduler.Services
{
    public enum AiActionRiskLevel
    {
        Low = 0,
        Medium,
        High,
        Blocked,
        NoOp
    }
}
