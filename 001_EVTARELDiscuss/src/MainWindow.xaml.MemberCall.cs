/*
 * Starts one-to-one voice or video calls from a member row's buttons. Both resolve the member's DM
 * task id and display name, then call the session's call service with the username and the fixed
 * "NON_PROJECT" and "DM" arguments. They differ only in the final video flag.
 */
using System.Windows;
using System.Windows.Controls;
using EVTAREL.Discuss.Data;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss;

public partial class MainWindow
{
  internal void BtnMemberVoiceCall_Click(object sender, RoutedEventArgs e)
  {
    if (sender is Button b && b.Tag is DiscussTeamMember m)
    {
      // The first value of the resolved target is not used.
      var (_, dmTaskId, displayName) = DiscussSession.ResolveDirectCallTarget(m);
      _ = RunUiAsync(
        () => _session.Calls.StartOneToOneCallAsync(m.Username, "NON_PROJECT", dmTaskId, displayName, "DM", false),
        nameof(BtnMemberVoiceCall_Click));
    }
  }

  internal void BtnMemberVideoCall_Click(object sender, RoutedEventArgs e)
  {
    if (sender is Button b && b.Tag is DiscussTeamMember m)
    {
      var (_, dmTaskId, displayName) = DiscussSession.ResolveDirectCallTarget(m);
      _ = RunUiAsync(
        () => _session.Calls.StartOneToOneCallAsync(m.Username, "NON_PROJECT", dmTaskId, displayName, "DM", true),
        nameof(BtnMemberVideoCall_Click));
    }
  }
}
