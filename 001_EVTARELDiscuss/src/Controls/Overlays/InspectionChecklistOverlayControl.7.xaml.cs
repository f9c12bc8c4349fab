/*
 * Handles the checklist overlay's pour-permit, dossier and concrete-log buttons through small
 * holder classes that keep the control, the active checklist and the controls each handler needs.
 * Each click handler first checks any local input, then passes its button, a Func<Task> and an
 * action name to RunChecklistActionAsync. Any exception is traced rather than rethrown. Each
 * action body calls the API. On failure it only raises an error toast. On success it replaces
 * _activeChecklist with the returned detail, raises a success toast and calls RenderDetailView.
 * Action delegates are created on first use and cached in fields.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using EVTAREL.Discuss.Services.Api;

namespace EVTAREL.Discuss.Controls.Overlays;

public partial class InspectionChecklistOverlayControl
{
    private sealed partial class bnb
    {
        /// <summary>
        /// Async void handler with no caller to observe faults, so every exception is traced under
        /// the checklists category instead of escaping.
        /// </summary>
        internal async void onv(object _, RoutedEventArgs __)
        {
            try
            {
                // The delegate is built on the first click and stored in onq, so later clicks pass
                // the same instance.
                await onm.RunChecklistActionAsync(btnSaveMeta, onq ?? (onq = onw), "BtnSaveDossierMeta");
            }
            catch (Exception exception)
            {
                DiscussDiagnosticLogger.TraceSwallowed("checklists", "BtnSaveDossierMeta", exception);
            }
        }

        /// <summary>
        /// Issues a permit for the held checklist, with onr() supplying the request body.
        /// </summary>
        internal async Task ons()
        {
            (bool ok, InspectionChecklistDetailDto chk, string message) tuple = await onm._api.IssuePourPermitAsync(chk.Id, onr());
            // A success flag that comes without a checklist still counts as failure, so
            // _activeChecklist is never replaced with null.
            if (!tuple.ok || tuple.chk == null)
            {
                onm.ToastRequested?.Invoke(tuple.message, isError: true);
                return;
            }
            onm._activeChecklist = tuple.chk;
            // When the returned detail has no PourPermit, the null-conditional yields null and the
            // toast ends with a blank number instead of throwing.
            onm.ToastRequested?.Invoke("Issued 24h permit " + tuple.chk.PourPermit?.PermitNumber, isError: false);
            onm.RenderDetailView();
        }

        /// <summary>
        /// Completes the permit by sending the status value "used", even though the toast calls it
        /// completed.
        /// </summary>
        internal async Task ont()
        {
            (bool ok, InspectionChecklistDetailDto chk, string message) tuple = await onm._api.UpdatePourPermitStatusAsync(chk.Id, new UpdatePourPermitStatusRequest
            {
                Status = "used"
            });
            if (!tuple.ok || tuple.chk == null)
            {
                onm.ToastRequested?.Invoke(tuple.message, isError: true);
                return;
            }
            onm._activeChecklist = tuple.chk;
            onm.ToastRequested?.Invoke("Permit marked completed", isError: false);
            onm.RenderDetailView();
        }

        /// <summary>
        /// Revokes with a fixed remark, so no inspector-entered text is sent.
        /// </summary>
        internal async Task onu()
        {
            (bool ok, InspectionChecklistDetailDto chk, string message) tuple = await onm._api.UpdatePourPermitStatusAsync(chk.Id, new UpdatePourPermitStatusRequest
            {
                Status = "revoked",
                Remarks = "Revoked on site"
            });
            if (!tuple.ok || tuple.chk == null)
            {
                onm.ToastRequested?.Invoke(tuple.message, isError: true);
                return;
            }
            onm._activeChecklist = tuple.chk;
            onm.ToastRequested?.Invoke("Permit revoked", isError: false);
            onm.RenderDetailView();
        }
    }

    private sealed class bnc
    {
        public InspectionChecklistOverlayControl.bnb onx;

        public Button btnIssue;

        internal async void ony(object _, RoutedEventArgs __)
        {
            try
            {
                await onx.onm.RunChecklistActionAsync(btnIssue, onx.onn ?? (onx.onn = onx.ons), "BtnIssuePourPermit");
            }
            catch (Exception exception)
            {
                DiscussDiagnosticLogger.TraceSwallowed("checklists", "BtnIssuePourPermit", exception);
            }
        }
    }

    private sealed class bnd
    {
        public InspectionChecklistOverlayControl.bnb onz;

        public Button btnComp;

        public Button btnRev;

        internal async void ooa(object _, RoutedEventArgs __)
        {
            try
            {
                // Revoke is disabled while complete runs, so the two opposite status changes
                // cannot be started together. The finally block re-enables it even when the action
                // throws.
                btnRev.IsEnabled = false;
                await onz.onm.RunChecklistActionAsync(btnComp, onz.ono ?? (onz.ono = onz.ont), "BtnCompletePermit");
            }
            catch (Exception exception)
            {
                DiscussDiagnosticLogger.TraceSwallowed("checklists", "BtnCompletePermit", exception);
            }
            finally
            {
                btnRev.IsEnabled = true;
            }
        }

        internal async void oob(object _, RoutedEventArgs __)
        {
            try
            {
                // Mirrors the complete handler: complete stays disabled until the revoke action
                // finishes or fails.
                btnComp.IsEnabled = false;
                await onz.onm.RunChecklistActionAsync(btnRev, onz.onp ?? (onz.onp = onz.onu), "BtnRevokePermit");
            }
            catch (Exception exception)
            {
                DiscussDiagnosticLogger.TraceSwallowed("checklists", "BtnRevokePermit", exception);
            }
            finally
            {
                btnComp.IsEnabled = true;
            }
        }
    }

    private sealed class bne
    {
        public InspectionChecklistOverlayControl.bnb ooc;

        public TextBox tbReval;

        public Button btnReval;

        internal async void ood(object _, RoutedEventArgs __)
        {
            try
            {
                // A new bnf is created on each click to hold that click's reason, so the action
                // sends the text read at click time. For the same reason the delegate is not
                // cached.
                InspectionChecklistOverlayControl.bnf bnf = new InspectionChecklistOverlayControl.bnf();
                bnf.ooe = this;
                // Null text becomes empty before trimming. For example, "  ab " trims to 2
                // characters and is rejected with a toast, without calling the API.
                bnf.rsn = (tbReval.Text ?? "").Trim();
                if (bnf.rsn.Length < 3)
                {
                    ooc.onm.ToastRequested?.Invoke("Enter a re-validation reason (>= 3 chars).", isError: true);
                }
                else
                {
                    await ooc.onm.RunChecklistActionAsync(btnReval, bnf.oof, "BtnRevalidatePermit");
                }
            }
            catch (Exception exception)
            {
                DiscussDiagnosticLogger.TraceSwallowed("checklists", "BtnRevalidatePermit", exception);
            }
        }
    }

    private sealed class bnf
    {
        public string rsn;

        public InspectionChecklistOverlayControl.bne ooe;

        /// <summary>
        /// Extends validity by a fixed 24 hours and sends the reason captured when the button was
        /// clicked.
        /// </summary>
        internal async Task oof()
        {
            (bool ok, InspectionChecklistDetailDto chk, string message) tuple = await ooe.ooc.onm._api.RevalidatePourPermitAsync(ooe.ooc.chk.Id, new RevalidatePourPermitRequest
            {
                Reason = rsn,
                ValidityHours = 24
            });
            if (!tuple.ok || tuple.chk == null)
            {
                ooe.ooc.onm.ToastRequested?.Invoke(tuple.message, isError: true);
                return;
            }
            ooe.ooc.onm._activeChecklist = tuple.chk;
            ooe.ooc.onm.ToastRequested?.Invoke("Permit re-validated for +24h", isError: false);
            ooe.ooc.onm.RenderDetailView();
        }
    }

    private sealed partial class bng
    {
        public InspectionChecklistOverlayControl oog;

        public InspectionChecklistDetailDto chk;

        public TextBox tTkt;

        public Button btnAdd;

        public TextBox tPlt;

        public TextBox tGrd;

        public TextBox tVol;

        public TextBox tBat;

        public TextBox tEnd;

        public Border bSmp;

        public TextBox tSmp;

        public TextBox tTmp;

        public TextBox tWat;

        public TextBox tCub;

        /// <summary>
        /// Cached action for the add button. It is null until the first click that passes the
        /// ticket check.
        /// </summary>
        public Func<Task>? ooh;

        internal async void ooi(object _, RoutedEventArgs __)
        {
            try
            {
                // Only the ticket number is checked before the action runs. An empty or
                // whitespace-only value counts as missing.
                if (string.IsNullOrWhiteSpace(tTkt.Text))
                {
                    oog.ToastRequested?.Invoke("Ticket No. is required.", isError: true);
                }
                else
                {
                    await oog.RunChecklistActionAsync(btnAdd, ooh ?? (ooh = ooj), "BtnAddConcreteLog");
                }
            }
            catch (Exception exception)
            {
                DiscussDiagnosticLogger.TraceSwallowed("checklists", "BtnAddConcreteLog", exception);
            }
        }
    }
}
