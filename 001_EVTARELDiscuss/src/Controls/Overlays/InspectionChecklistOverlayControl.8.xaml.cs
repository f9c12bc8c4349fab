/*
 * Nested scope classes carry per-form and per-row state for the checklist detail view. Each holds
 * the owning control (through oog or owner) and the checklist, sends one API request, and on
 * failure raises an error toast. On success most of them replace the control's active checklist
 * with the returned detail and re-render it. Button clicks go through RunChecklistActionAsync with
 * a delegate cached on first use. Measurement readings save on lost focus or Enter, with a busy
 * flag and rollback. NCR PDFs are written under a fixed temp subfolder and then opened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Controls.Overlays;

public partial class InspectionChecklistOverlayControl : UserControl
{
    private sealed partial class TruckLogFormScope
    {
        /// <summary>
        /// Builds the request from the form's text boxes and passes each numeric field through dna.
        /// Only WaterAddedL falls back to 0 when dna yields null; the other numeric fields stay
        /// nullable. SlumpMm gets an empty string whenever bSmp is null, without reading tSmp.
        /// </summary>
        internal async Task AddTruckLogAsync()
        {
            (bool Ok, InspectionChecklistDetailDto Detail, string Error) ldr = await oog._api.AddConcreteLogAsync(chk.Id, new CreateConcreteLogRequest
            {
                TicketNo = tTkt.Text.Trim(),
                TruckPlate = (tPlt.Text ?? "").Trim(),
                ConcreteGrade = (tGrd.Text ?? "").Trim(),
                VolumeM3 = InspectionChecklistOverlayControl.dna(tVol.Text),
                BatchTime = (tBat.Text ?? "").Trim(),
                PourEndTime = (tEnd.Text ?? "").Trim(),
                SlumpMm = InspectionChecklistOverlayControl.dna(bSmp == null ? "" : tSmp.Text),
                ConcreteTempC = InspectionChecklistOverlayControl.dna(tTmp.Text),
                WaterAddedL = (InspectionChecklistOverlayControl.dna(tWat.Text) ?? 0),
                CubeSetId = (tCub.Text ?? "").Trim()
            });
            // A failed call, or a success with no detail, leaves the active checklist unchanged
            // and shows the server's error.
            if (!ldr.Ok || ldr.Detail == null)
            {
                oog.ToastRequested?.Invoke(ldr.Error, true);
                return;
            }
            // The response carries the whole checklist detail, so it replaces the active checklist
            // before rendering. That way the rebuilt view includes the new log.
            oog._activeChecklist = ldr.Detail;
            oog.ToastRequested?.Invoke("Truck batch logged", false);
            oog.RenderDetailView();
        }
    }

    /// <summary>
    /// Per-row state for one concrete log's delete button. It reaches the owning control and the
    /// checklist id through the form scope.
    /// </summary>
    private sealed class ConcreteLogRowScope
    {
        public Button delBtn;

        public int logId;

        public TruckLogFormScope form;

        public Func<Task> deleteAction;

        internal async void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The first click creates the delete delegate and stores it in deleteAction, and
                // later clicks reuse the same instance.
                await form.oog.RunChecklistActionAsync(delBtn, deleteAction ?? (deleteAction = DeleteConcreteLogAsync), "BtnDeleteConcreteLog");
            }
            catch (Exception ex)
            {
                // The handler is async void, so exceptions are traced here instead of reaching the
                // dispatcher.
                DiscussDiagnosticLogger.TraceSwallowed("checklists", "BtnDeleteConcreteLog", ex);
            }
        }

        /// <summary>
        /// On success the view is re-rendered from the returned detail without a toast.
        /// </summary>
        internal async Task DeleteConcreteLogAsync()
        {
            (bool Ok, InspectionChecklistDetailDto Detail, string Error) ldr = await form.oog._api.DeleteConcreteLogAsync(form.chk.Id, logId);
            if (!ldr.Ok || ldr.Detail == null)
            {
                form.oog.ToastRequested?.Invoke(ldr.Error, true);
                return;
            }
            form.oog._activeChecklist = ldr.Detail;
            form.oog.RenderDetailView();
        }
    }

    private sealed class DetailScope
    {
        public InspectionChecklistOverlayControl owner;

        public InspectionChecklistDetailDto chk;

        internal void ConcreteTab_Click(object sender, RoutedEventArgs e)
        {
            // The flag is set before rendering so that RenderDetailView can select the concrete
            // tab.
            owner._forceConcreteTab = true;
            owner.RenderDetailView();
        }
    }

    /// <summary>
    /// Per-item state for one measured-value text box. orig holds the last value accepted locally,
    /// and isSavingReading blocks overlapping saves.
    /// </summary>
    private sealed class MeasurementReadingScope
    {
        public InspectionChecklistItemDto it;

        public bool isSavingReading;

        public TextBox tbM;

        public string orig;

        public DetailScope detail;

        public Func<Task> lostFocusAction;

        public Func<Task> keyDownAction;

        internal async Task SaveReadingAsync()
        {
            // The lost-focus and Enter paths can each start a save, so a second call returns while
            // one is still awaiting the server.
            if (isSavingReading)
            {
                return;
            }
            string v = (tbM.Text ?? "").Trim();
            // Text is trimmed before the ordinal comparison, so unchanged input sends no request.
            // For example, with orig "12.5", typing " 12.5 " trims to "12.5" and returns here.
            if (string.Equals(v, orig, StringComparison.Ordinal))
            {
                return;
            }
            // The value is applied optimistically, and origSnapshot keeps the previous value so
            // both the catch block and the failure branch can restore it.
            string origSnapshot = orig;
            isSavingReading = true;
            orig = v;
            it.MeasuredValue = v;
            try
            {
                // In the result tuple, Item1 is success, Item6 is the dossier summary and Item7 is
                // the error text.
                ValueTuple<bool, InspectionChecklistItemDto, InspectionChecklistStatsDto, string, InspectionNcrDto, InspectionDossierSummaryDto, string> ld = await detail.owner._api.PatchChecklistItemAsync(detail.chk.Id, it.Id, new PatchInspectionItemRequest
                {
                    MeasuredValue = v
                });
                if (!ld.Item1)
                {
                    orig = origSnapshot;
                    it.MeasuredValue = origSnapshot;
                    detail.owner.ToastRequested?.Invoke(ld.Item7, true);
                    return;
                }
                // Refreshing happens only if the active checklist still has this checklist's id.
                // The user may have opened another checklist while the request was pending, and a
                // null active checklist also fails this test.
                int? num = detail.owner._activeChecklist?.Id;
                int num2 = detail.chk.Id;
                if (num.GetValueOrDefault() == num2 && num.HasValue)
                {
                    if (ld.Item6 != null)
                    {
                        detail.owner._activeChecklist.DossierSummary = ld.Item6;
                    }
                    // Only the sub-tabs are re-rendered; the item text boxes are not rebuilt.
                    detail.owner.RenderDetailSubTabs(detail.owner._activeChecklist);
                }
                detail.owner.ToastRequested?.Invoke("Saved measurement reading", false);
            }
            catch (Exception ex)
            {
                orig = origSnapshot;
                it.MeasuredValue = origSnapshot;
                DiscussDiagnosticLogger.TraceSwallowed("checklists", "SaveReading", ex);
                detail.owner.ToastRequested?.Invoke(ex.Message, true);
            }
            finally
            {
                // This runs on every path, including the early failure return, so later edits can
                // save again.
                isSavingReading = false;
            }
        }

        internal void MeasuredBox_LostFocus(object sender, RoutedEventArgs e)
        {
            detail.owner.RunOverlayAsync(SaveOnLostFocusAsync, "SaveReadingLostFocus");
        }

        internal Task SaveOnLostFocusAsync()
        {
            // A signed-off checklist skips the save and returns a completed task.
            return detail.owner.IsActiveChecklistSignedOff ? Task.CompletedTask : SaveReadingAsync();
        }

        internal void MeasuredBox_KeyDown(object sender, KeyEventArgs ke)
        {
            if (ke.Key == Key.Return)
            {
                // Marking Return as handled stops its further processing. Clearing keyboard focus
                // then moves focus out of the box before the save starts.
                ke.Handled = true;
                Keyboard.ClearFocus();
                sender = detail.owner.RunOverlayAsync(SaveOnEnterAsync, "SaveReadingKeyDown");
            }
        }

        internal Task SaveOnEnterAsync()
        {
            return detail.owner.IsActiveChecklistSignedOff ? Task.CompletedTask : SaveReadingAsync();
        }
    }

    private sealed class NcrFormScope
    {
        public InspectionChecklistOverlayControl owner;

        public InspectionChecklistDetailDto chk;

        public TextBox tTitle;

        public Button btnRaise;

        public TextBox tRoot;

        public TextBox tCorr;

        public Func<Task> raiseAction;

        internal async void RaiseNcr_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A blank title is rejected before RunChecklistActionAsync, so no request is sent.
                if (string.IsNullOrWhiteSpace(tTitle.Text))
                {
                    owner.ToastRequested?.Invoke("Enter an NCR title.", true);
                    return;
                }
                await owner.RunChecklistActionAsync(btnRaise, raiseAction ?? (raiseAction = CreateNcrAsync), "BtnRaiseNcr");
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("checklists", "BtnRaiseNcr", ex);
            }
        }

        /// <summary>
        /// Severity is always sent as "major". Root cause and corrective action may be empty
        /// strings.
        /// </summary>
        internal async Task CreateNcrAsync()
        {
            (bool Ok, InspectionChecklistDetailDto Detail, string Error) ldr = await owner._api.CreateNcrAsync(chk.Id, new CreateNcrRequest
            {
                Severity = "major",
                Title = tTitle.Text.Trim(),
                RootCause = (tRoot.Text ?? "").Trim(),
                CorrectiveAction = (tCorr.Text ?? "").Trim()
            });
            if (!ldr.Ok || ldr.Detail == null)
            {
                owner.ToastRequested?.Invoke(ldr.Error, true);
                return;
            }
            owner._activeChecklist = ldr.Detail;
            owner.ToastRequested?.Invoke("NCR raised", false);
            owner.RenderDetailView();
        }
    }

    private sealed partial class NcrRowScope
    {
        public Button btnPdf;

        public string ncrCode;

        public int ncrId;

        public NcrFormScope form;

        public Func<Task> downloadPdfAction;

        public Func<Task> rowAction;

        internal async void DownloadPdf_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await form.owner.RunChecklistActionAsync(btnPdf, downloadPdfAction ?? (downloadPdfAction = DownloadNcrPdfAsync), "BtnDownloadNcrPdf");
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("checklists", "BtnDownloadNcrPdf", ex);
            }
        }

        internal async Task DownloadNcrPdfAsync()
        {
            // The folder path is made absolute so that it can be compared as a prefix of the
            // output path.
            string tempDir = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "EVTAREL_Checklists"));
            string name = InspectionChecklistOverlayControl.BuildSafeNcrFilename(ncrCode, ncrId);
            string outFile = Path.GetFullPath(Path.Combine(tempDir, name));
            // Appending the separator means a sibling path such as "EVTAREL_ChecklistsX\a.pdf"
            // fails the check. Only files inside the folder pass, and case is ignored.
            if (!outFile.StartsWith(tempDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Invalid NCR filename.");
            }
            (bool Ok, string Path, string Error) ldr = await form.owner._api.DownloadStandaloneNcrPdfAsync(form.chk.Id, ncrId, outFile);
            if (!ldr.Ok)
            {
                form.owner.ToastRequested?.Invoke(ldr.Error, true);
            }
            else
            {
                // The file opened is outFile, not the path returned in the result.
                InspectionChecklistOverlayControl.OpenLocalExportedDocument(outFile);
            }
        }
    }
}
