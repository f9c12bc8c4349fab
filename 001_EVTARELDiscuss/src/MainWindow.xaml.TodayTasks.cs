/*
 * Toggles the today-tasks drawer from the UI, doing nothing without an auth token or while the
 * login or app-lock overlay is open. A plain open passes no filter and no phase.
 */
using System.Windows;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss;

public partial class MainWindow
{
  internal void BtnToggleTodayTasks_Click(object sender, RoutedEventArgs e)
  {
    e.Handled = true;
    ToggleTodayTasksDrawerFromUi();
  }

  internal void ToggleTodayTasksDrawerFromUi()
  {
    if (!_session.Auth.HasAnyToken || IsLoginOverlayOpen || IsAppLockOverlayOpen) return;
    if (IsTodayTasksDrawerOpen)
      CloseTodayTasksDrawer();
    else
      OpenTodayTasksDrawer();
  }

  internal void OpenTodayTasksDrawer()
  {
    TodayTaskFilterKind? filter = null;
    DailyPlanReportPhase? phase = null;
    OpenTodayTasksDrawer(filter, phase);
  }
}
