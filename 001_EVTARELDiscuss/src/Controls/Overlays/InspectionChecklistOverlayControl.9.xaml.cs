/*
 * Wires a close button so that clicking it sets one non-conformance report on the checklist to the
 * "verified_closed" status through the API, then swaps in the checklist the API returns and
 * redraws the detail view. When the call fails or returns no checklist, the error is raised as a
 * toast and the view is left unchanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using EVTAREL.Discuss.Data;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Controls.Overlays;

public partial class InspectionChecklistOverlayControl
{
    private void AttachCloseNcrHandler(System.Windows.Controls.Button btnClose, InspectionChecklistDetailDto chk, string ncrId)
    {
        // The handler is async void, so any exception that escapes is caught here and passed to
        // TraceSwallowed rather than rethrown.
        btnClose.Click += async (_, _) =>
        {
            try
            {
                await RunChecklistActionAsync(btnClose, async () =>
                {
                    var (success, updated, err) = await _api.UpdateNcrAsync(chk.Id, ncrId,
                        new UpdateNcrRequest { Status = "verified_closed" });
                    if (!success || updated == null) { ToastRequested?.Invoke(err, true); return; }
                    _activeChecklist = updated;
                    RenderDetailView();
                }, "BtnCloseNcr");
            }
            catch (Exception ex) { Services.DiscussDiagnosticLogger.TraceSwallowed("checklists", "BtnCloseNcr", ex); }
        };
    }
}
