/*
 * Handles the checklist detail actions: saving or uploading dossier and ITP files, posting a
 * dossier summary to chat, signing off and closing. It also handles the WMS Excel import and
 * checklist generation in the creator. The import fills _creatorWmsSources, _selectedSchedules and
 * _rawPrimaryRows, which the creator renders; generation posts the selected template id and opens
 * the new checklist in the detail view. Server calls go through _api with credentials from
 * ResolveSessionCredentials, and each is refused with a toast when the CRX relay is unreachable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Controls.Overlays
{
    /// <summary>WMS upload, relay, and generated checklist detail — static WMS UI was already separate; this adds Excel + dossier creation.</summary>
    public partial class InspectionChecklistOverlayControl
    {
        #region Detail relay and UI copy

        /// <summary>
        /// Uploads run through RunOverlayAsync with a label, while local saves run directly. The
        /// two extra local-save menus share SaveChecklistDossierFile with the dossier menus.
        /// </summary>
        private void MenuUploadDossierPdf_Click(object sender, RoutedEventArgs e) =>
            RunOverlayAsync(() => UploadDossierPdfAsync(), "UploadDossierPdf");

        private void MenuUploadDossierWord_Click(object sender, RoutedEventArgs e) =>
            RunOverlayAsync(() => UploadDossierWordAsync(), "UploadDossierWord");

        private void MenuUploadItpPdf_Click(object sender, RoutedEventArgs e) =>
            RunOverlayAsync(() => UploadItpPdfAsync(), "UploadItpPdf");

        private void MenuSaveLocalDossierPdf_Click(object sender, RoutedEventArgs e) =>
            SaveChecklistDossierFile("pdf");

        private void MenuSaveLocalDossierWord_Click(object sender, RoutedEventArgs e) =>
            SaveChecklistDossierFile("docx");

        private void MenuSaveLocalItpPdf_Click(object sender, RoutedEventArgs e) =>
            SaveChecklistItpPdfFile();

        private void MenuSaveLocalPdf_Click(object sender, RoutedEventArgs e) => SaveChecklistDossierFile("pdf");

        private void MenuSaveLocalWord_Click(object sender, RoutedEventArgs e) => SaveChecklistDossierFile("docx");

        private async void BtnPostSummaryToChat_Click(object sender, RoutedEventArgs e)
        {
            if (_activeChecklist == null)
                return;

            var (ck, un) = ResolveSessionCredentials();

            if (!CrxRelayService.IsCrxReachable())
            {
                ToastRequested?.Invoke("CRX unavailable — server relay offline.", true);
                return;
            }

            // The body is "[Inspection dossier] " plus the summary line, then one marker line for
            // pdf and one for docx.
            var line = ProjectDossierWorkflow.BuildDossierSummaryLine(_activeChecklist);
            // Prefix with a recognisable header + inline attachment markers for the .pdf / .docx dossier files.
            var body = "[Inspection dossier] " + line + "\n" +
                       DossierAttachmentChatMarkers.MarkerForExtension("pdf") + "\n" +
                       DossierAttachmentChatMarkers.MarkerForExtension("docx");
            // A false result gives an error toast; exceptions from this call are not caught here.
            var ok = await _api.PostChatMessageAsync(body, ck, un);
            if (ok)
                ToastRequested?.Invoke("Posted to task chat", false);
            else
                ToastRequested?.Invoke("Could not post chat message", true);
        }

        private void BtnSaveAsTemplate_Click(object sender, RoutedEventArgs e)
        {
            ToastRequested?.Invoke("Custom template save is planned for a future build.", false);
        }

        #endregion

        #region Dossier detail view

        private async void BtnCloseDetailDetail_Click(object sender, RoutedEventArgs e)
        {
            // Presence is left before the reference is dropped, because the id is needed for it.
            if (_activeChecklist != null)
                await ChecklistPresenceSignalR.LeaveChecklistAsync(_activeChecklist.Id);
            _activeChecklist = null;
            _switchSummaryMode = false;
            _isDetailMode = false;
            _detailTab = "checkpoints";
            // Closing also clears the bootstrap and the ITP scope, so the next creator open
            // reloads templates.
            _serverBootstrap = null;
            ItpScopeSession.ClearScope();
            UpdateItpScopeBanner();
            // The roster reload is dispatched but not awaited, so the handler returns before the
            // list is back.
            _ = Dispatcher.InvokeAsync(async () => await LoadChecklistsAsync(false));
        }

        private async void BtnStartNewInspection_Click(object sender, RoutedEventArgs e)
        {
            await EnterAddModeAsync();
        }

        private async void BtnSignOffChecklist_Click(object sender, RoutedEventArgs e)
        {
            if (_activeChecklist == null)
                return;

            var (ck, un) = ResolveSessionCredentials();

            if (!CrxRelayService.IsCrxReachable())
            {
                ToastRequested?.Invoke("CRX offline — sign-off not sent.", true);
                return;
            }

            try
            {
                // The returned detail replaces the open checklist and the view goes back to the
                // switcher; a null result counts as a failed request.
                var result = await _api.SignOffChecklistAsync(_activeChecklist.Id, ck, un);

                if (result != null)
                {
                    _activeChecklist = result;
                    _switchSummaryMode = true;
                    RenderSwitcherBar();
                    ToastRequested?.Invoke("Checklist signed off", false);
                }
                else
                {
                    ToastRequested?.Invoke("Sign-off request failed", true);
                }
            }
            catch
            {
                ToastRequested?.Invoke("Could not sign off checklist", true);
            }
        }

        private void BtnChecklistMoreMenu_Click(object sender, RoutedEventArgs e)
        {
            if (CtxChecklistMoreMenu == null)
                return;

            CtxChecklistMoreMenu.PlacementTarget = BtnChecklistMoreMenu;
            CtxChecklistMoreMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            CtxChecklistMoreMenu.IsOpen = true;
        }

        #endregion

        #region WMS import, normalize, preview

        private void BtnUploadWmsFile_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "WMS Schedule Excel",
                Filter = "Excel|*.xlsx;*.xls|All files|*.*"
            };
            // A cancelled dialog changes nothing.
            if (dlg.ShowDialog() != true) return;
            try
            {
                var parsed = XlsxWmsScheduleImport.ParseWmsWorkbookFile(dlg.FileName);
                // Parsing happens before this clear, so a file that throws leaves the previous
                // import intact, while a successful parse replaces it.
                _creatorWmsSources.Clear();
                _selectedSchedules.Clear();
                // _rawPrimaryRows keeps every parsed row, while the loop below adds only rows with
                // a non-blank Code to the sources and selections.
                _rawPrimaryRows = parsed.Rows?.ToList() ?? new List<WmsScheduleRowDto>();
                PresetCreatorWmsSourceCount(parsed.Rows?.Count ?? 0);

                foreach (var row in parsed.Rows ?? new List<WmsScheduleRowDto>())
                {
                    if (string.IsNullOrWhiteSpace(row.Code))
                        continue;
                    _creatorWmsSources.Add(CreateWmsScheduleSourceUi(row));
                    _selectedSchedules.Add(row);
                }

                // Must run after the loop, since it reads the sources list and may trim rows by
                // Sheet.
                DisplayWmsSchedulerUi(Path.GetFileName(dlg.FileName));
                RenderCreatorTemplates();
                PositionChecklistScopeControlOnBanner();
                ToastRequested?.Invoke($"Imported WMS elements: {parsed.DisciplineDerived}, Unformatted...", false);
            }
            catch (Exception ex)
            {
                // Parse errors show their message as a toast.
                ToastRequested?.Invoke(ex.Message, true);
            }
        }

        #endregion

        #region WMS import, normalize, preview

        private void BtnGenerateChecklist_Click(object sender, RoutedEventArgs e)
        {
            RunOverlayAsync(async () =>
            {
                try
                {
                    // When _true_mep is 1, nothing is generated and no message is shown.
                    if (_true_mep == 1)
                        return;
                    var (ck, un) = ResolveSessionCredentials();

                    if (!CrxRelayService.IsCrxReachable())
                    {
                        ToastRequested?.Invoke("CRX offline — could not post add request.", true);
                        return;
                    }

                    // Sends the current room, token and _selectedTemplateId, which is -1 when no
                    // template card is chosen.
                    var chk = await _api.GenerateChecklistAsync(_project, _division, _token, ck, un,
                        _selectedTemplateId);

                    if (chk != null)
                    {
                        _activeChecklist = chk;
                        // The new checklist goes to the front of the roster and opens in the
                        // detail view on the checkpoints tab.
                        _checklists.Insert(0, chk);
                        _switchSummaryMode = false;
                        _isCreatingMode = false;
                        _isDetailMode = true;
                        _currentMode = InspectionViewMode.Detail;
                        _detailTab = "checkpoints";
                        UpdateResultsPaneTabVisibility();
                        RenderSwitcherBar();
                        RenderDetailView();
                        ToastRequested?.Invoke("Checklist created", false);
                        return;
                    }
                    ToastRequested?.Invoke("Could not create checklist", true);
                }
                catch
                {
                    ToastRequested?.Invoke("Could not create checklist", true);
                }
            }, "GenerateChecklist");
        }

        #endregion
    }
}
