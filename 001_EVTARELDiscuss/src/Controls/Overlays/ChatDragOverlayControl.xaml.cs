/*
 * Code-behind for the file drop overlay; it only loads its layout.
 */
using System.Windows.Controls;

namespace EVTAREL.Discuss.Controls.Overlays
{
    public partial class ChatDragOverlayControl : UserControl
    {
        public ChatDragOverlayControl()
        {
            InitializeComponent();
        }
    }
}
