/*
 * Placeholder bubbles shown over the message list while a thread loads
 * (MainWindow.SetThreadShimmerVisible puts it into HostThreadShimmer). It has no state or events.
 */
using System.Windows.Controls;

namespace EVTAREL.Discuss.Controls.Overlays;

public partial class ThreadShimmerControl : UserControl
{
    public ThreadShimmerControl()
    {
        InitializeComponent();
    }
}
