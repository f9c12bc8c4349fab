/*
 * The two scopes, work packages or outline levels, that the S-curve studio tabs switch between.
 */
namespace EVTAREL.Discuss.Controls.Overlays;

public enum SCurveStudioScopeTab
{
    WorkPackages,
    OutlineLevels
}
