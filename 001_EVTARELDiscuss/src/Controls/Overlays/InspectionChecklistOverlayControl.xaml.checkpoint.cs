using System.Windows;
using System.Windows.Controls;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Controls.Overlays
{
    /// <summary>Checkpoints, cards, results, photos, NCRs.</summary>
    public partial class InspectionChecklistOverlayControl
    {
        #region Pre-defined checklist and checkpoint data

        /// <summary>Same trade tokens as option handling and filter pills (no wildcards).</summary>
        private const string TradeSubfolderToken = "{trade}";

        #endregion
    }
}
