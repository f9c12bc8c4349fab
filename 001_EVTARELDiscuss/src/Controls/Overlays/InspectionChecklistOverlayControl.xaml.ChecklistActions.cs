/*
 * Runs the inspection checklist overlay's actions: creating checklists, adding custom checkpoints,
 * signing off, saving as a template, and exporting or publishing reports. It also builds the
 * dossier sub-tabs and their content. Create and edit actions call _api and then RefreshAllAsync
 * with the affected checklist id, so the view reloads with that checklist selected. Each async
 * handler blocks re-entry in one of three ways: by disabling its button, through
 * RunChecklistActionAsync, or with the _isSavingTemplate and _isPublishingChecklist flags.
 * RenderDetailSubTabs writes _detailTab, and RenderActiveDossierTab reads it to choose which
 * content builder runs.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Controls.Overlays
{
    public partial class InspectionChecklistOverlayControl : UserControl
    {
        /// <summary>
        /// With an active checklist, Cancel returns to that checklist's detail view and refreshes
        /// its header stats. With none there is no view to go back to, so the host is asked to
        /// close the overlay.
        /// </summary>
        private void BtnCancelCreator_Click(object sender, RoutedEventArgs e)
        {
            if (_activeChecklist != null)
            {
                SetViewMode(false, false, true);
                UpdateDetailHeaderStats();
            }
            else
            {
                CloseRequested?.Invoke();
            }
        }

        /// <summary>
        /// Creates a checklist in one of three ways. In WMS mode it uses either an uploaded file or
        /// a selected approved source. In any other mode it uses the selected trade templates.
        /// Every successful path refreshes and selects the new checklist.
        /// </summary>
        private async void BtnGenerateChecklist_Click(object sender, RoutedEventArgs e)
        {
            // An async void handler can be clicked again while it awaits. The button stays
            // disabled until the finally block, which runs on every return path, including the
            // early validation returns.
            if (!BtnGenerateChecklist.IsEnabled) return;
            BtnGenerateChecklist.IsEnabled = false;
            try
            {
                // Text values are null-coalesced and trimmed, so blank fields are sent as empty
                // strings. TxtCreateWmsRef is also null-conditional, so a missing control still
                // yields an empty reference.
                var zone = (TxtCreateLocationZone.Text ?? string.Empty).Trim();
                var drawingRef = (TxtCreateDrawingRef.Text ?? string.Empty).Trim();
                var wmsRef = (TxtCreateWmsRef?.Text ?? string.Empty).Trim();

                // In WMS mode an uploaded file path takes priority over a selected approved
                // source. If neither is present, an error toast is shown and nothing is created.
                // The template path below is never reached in this mode.
                if (_creatorMode == "wms")
                {
                    if (!string.IsNullOrWhiteSpace(_uploadedWmsFilePath))
                    {
                        ToastRequested?.Invoke("Generating Checklist & ITP from uploaded WMS...", false);
                        var (ok, detail, error) = await _api.CreateChecklistFromWmsUploadAsync(
                            _uploadedWmsFilePath, _projectId, _projectFile, _projectName, 
                            _taskId, _taskWbs, _taskName, _threadId, zone, drawingRef, wmsRef);
                        
                        // A missing detail is treated as a failure even when ok is true, because
                        // the refresh below needs detail.Id.
                        if (!ok || detail == null)
                        {
                            ToastRequested?.Invoke(error, true);
                            return;
                        }
                        ToastRequested?.Invoke($"Generated {detail.RefCode} from uploaded WMS", false);
                        await RefreshAllAsync(detail.Id);
                        return;
                    }
                    else if (_selectedWmsSource != null)
                    {
                        ToastRequested?.Invoke($"Generating Checklist from {_selectedWmsSource.DisplayTitle}...", false);
                        var (ok, detail, error) = await _api.CreateChecklistFromWmsAsync(new CreateChecklistFromWmsRequest
                        {
                            SourceType = _selectedWmsSource.SourceType,
                            SourceId = _selectedWmsSource.Id,
                            ProjectId = _projectId,
                            ProjectFile = _projectFile,
                            ProjectName = _projectName,
                            TaskId = _taskId,
                            TaskWbs = _taskWbs,
                            TaskName = _taskName,
                            ThreadId = _threadId,
                            LocationZone = zone,
                            DrawingRef = drawingRef,
                            WmsRef = wmsRef
                        });

                        // The check matches the upload branch: the call counts as successful only
                        // with both ok and a detail to select.
                        if (!ok || detail == null)
                        {
                            ToastRequested?.Invoke(error, true);
                            return;
                        }
                        ToastRequested?.Invoke($"Created {detail.RefCode} from WMS", false);
                        await RefreshAllAsync(detail.Id);
                        return;
                    }
                    else
                    {
                        ToastRequested?.Invoke("Choose an approved WMS source or upload a .pdf / .docx file.", true);
                        return;
                    }
                }

                // Template mode needs at least one template id, so nothing is sent with an empty
                // selection.
                if (_selectedTemplateIds.Count == 0)
                {
                    ToastRequested?.Invoke("Select at least one QA/QC trade template.", true);
                    return;
                }

                // ToList copies the selected ids, so later changes to _selectedTemplateIds cannot
                // alter the request while it is awaited.
                var req = new CreateInspectionChecklistRequest
                {
                    ProjectId = _projectId,
                    ProjectFile = _projectFile,
                    ProjectName = _projectName,
                    TaskId = _taskId,
                    TaskWbs = _taskWbs,
                    TaskName = _taskName,
                    ThreadId = _threadId,
                    TemplateIds = _selectedTemplateIds.ToList(),
                    LocationZone = zone,
                    DrawingRef = drawingRef,
                    WmsRef = wmsRef
                };

                var (success, created, err) = await _api.CreateChecklistAsync(req);
                if (!success || created == null)
                {
                    ToastRequested?.Invoke(err, true);
                    return;
                }

                ToastRequested?.Invoke($"Created {created.RefCode}", false);
                await RefreshAllAsync(preferChecklistId: created.Id);
            }
            catch (Exception ex)
            {
                // Any exception is logged and shown as an error toast instead of escaping the
                // async void handler.
                DiscussDiagnosticLogger.TraceSwallowed("checklists", nameof(BtnGenerateChecklist_Click), ex);
                ToastRequested?.Invoke(ex.Message, true);
            }
            finally
            {
                BtnGenerateChecklist.IsEnabled = true;
            }
        }

        /// <summary>
        /// Adds a checkpoint to the active checklist. Signed-off checklists are refused up front,
        /// and an empty title never reaches the server.
        /// </summary>
        private async void BtnAddCustomCheckpoint_Click(object sender, RoutedEventArgs e)
        {
            if (_activeChecklist == null) return;
            if (IsActiveChecklistSignedOff)
            {
                ToastRequested?.Invoke("Checklist is signed off and read-only.", true);
                return;
            }

            var title = (TxtNewCheckpointTitle.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(title))
            {
                ToastRequested?.Invoke("Enter a checkpoint title first.", true);
                return;
            }

            // The id and hold-point state are read before the action runs, so the request uses the
            // values present at the time of the click.
            var checklistId = _activeChecklist.Id;
            var isHp = ChkNewCheckpointHp.IsChecked == true;
            try
            {
                await RunChecklistActionAsync(BtnAddCustomCheckpoint, async () =>
                {
                    // Custom checks always go into the "Project Custom Checks" section.
                    // VerificationPoint follows the hold-point box: "H" when it is ticked, "W"
                    // otherwise.
                    var (ok, _, err) = await _api.AddChecklistItemAsync(checklistId, new AddInspectionItemRequest
                    {
                        Section = "Project Custom Checks",
                        Title = title,
                        Tolerance = (TxtNewCheckpointTolerance.Text ?? string.Empty).Trim(),
                        IsHoldPoint = isHp,
                        VerificationPoint = isHp ? "H" : "W"
                    });
                    if (!ok)
                    {
                        ToastRequested?.Invoke(err, true);
                        return;
                    }
                    // The inputs are cleared only after a successful add, so a rejected request
                    // keeps what the user typed.
                    TxtNewCheckpointTitle.Text = string.Empty;
                    TxtNewCheckpointTolerance.Text = string.Empty;
                    ChkNewCheckpointHp.IsChecked = false;
                    ToastRequested?.Invoke("Checkpoint added", false);
                    await RefreshAllAsync(checklistId);
                }, nameof(BtnAddCustomCheckpoint_Click));
            }
            catch (Exception ex)
            {
                // Exceptions raised through RunChecklistActionAsync are only logged here; this
                // handler shows no toast of its own.
                DiscussDiagnosticLogger.TraceSwallowed("checklists", nameof(BtnAddCustomCheckpoint_Click), ex);
            }
        }

        /// <summary>
        /// Signs off the active checklist by sending an update with SignOff set to true. The ref
        /// code is captured for the success toast, and the refresh reselects the same checklist.
        /// </summary>
        private async void BtnSignOffChecklist_Click(object sender, RoutedEventArgs e)
        {
            if (_activeChecklist == null) return;
            var checklistId = _activeChecklist.Id;
            var refCode = _activeChecklist.RefCode;

            try
            {
                await RunChecklistActionAsync(BtnSignOffChecklist, async () =>
                {
                    var (ok, _, err) = await _api.UpdateChecklistAsync(checklistId, new UpdateInspectionChecklistRequest { SignOff = true });
                    if (!ok)
                    {
                        ToastRequested?.Invoke(err, true);
                        return;
                    }
                    ToastRequested?.Invoke($"{refCode} signed off", false);
                    await RefreshAllAsync(checklistId);
                }, nameof(BtnSignOffChecklist_Click));
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("checklists", nameof(BtnSignOffChecklist_Click), ex);
            }
        }

        /// <summary>
        /// Saves the active checklist as a company-scope template. _isSavingTemplate blocks a
        /// second save while one is in flight; the button itself stays enabled.
        /// </summary>
        private async void BtnSaveAsTemplate_Click(object sender, RoutedEventArgs e)
        {
            if (_activeChecklist == null || _isSavingTemplate) return;
            _isSavingTemplate = true;
            try
            {
                // The template name is built from the checklist title, for example "Formwork Pour"
                // becomes "Formwork Pour (Saved)".
                var autoName = $"{_activeChecklist.Title} (Saved)";
                var request = new SaveChecklistAsTemplateRequest
                {
                    Name = autoName,
                    Trade = _activeChecklist.Trade,
                    ScopeType = "company"
                };

                var (ok, _, err) = await _api.SaveChecklistAsTemplateAsync(_activeChecklist.Id, request);
                if (!ok)
                {
                    ToastRequested?.Invoke(err, true);
                    return;
                }

                ToastRequested?.Invoke("Saved to reusable Master Template Library", false);
                // The template list is reloaded for the current task name and WBS, so the new
                // template can appear in the creator. If the reload fails, _templates keeps its
                // previous contents.
                var (success, templates, _) = await _api.GetInspectionTemplatesAsync(_taskName, _taskWbs);
                if (success) _templates = templates;
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("checklists", nameof(BtnSaveAsTemplate_Click), ex);
                ToastRequested?.Invoke(ex.Message, true);
            }
            finally
            {
                _isSavingTemplate = false;
            }
        }

        /// <summary>
        /// Each export entry passes a raw format key to the publish routine, which normalizes it
        /// before use.
        /// </summary>
        private void BtnExportPdf_Click(object sender, RoutedEventArgs e) => RunOverlayAsync(() => PublishChecklistToChatAsync("pdf"), nameof(BtnExportPdf_Click));
        private void BtnExportWord_Click(object sender, RoutedEventArgs e) => RunOverlayAsync(() => PublishChecklistToChatAsync("docx"), nameof(BtnExportWord_Click));

        private void MenuUploadDossierPdf_Click(object sender, RoutedEventArgs e) => RunOverlayAsync(() => PublishChecklistToChatAsync("dossier_pdf"), nameof(MenuUploadDossierPdf_Click));
        private void MenuUploadDossierWord_Click(object sender, RoutedEventArgs e) => RunOverlayAsync(() => PublishChecklistToChatAsync("dossier_docx"), nameof(MenuUploadDossierWord_Click));
        private void MenuUploadItpPdf_Click(object sender, RoutedEventArgs e) => RunOverlayAsync(() => PublishChecklistToChatAsync("itp_pdf"), nameof(MenuUploadItpPdf_Click));

        /// <summary>
        /// Opens the extra export menu directly below its button. It does nothing when no checklist
        /// is active or the menu is not available.
        /// </summary>
        private void BtnChecklistMoreMenu_Click(object sender, RoutedEventArgs e)
        {
            if (_activeChecklist == null || CtxChecklistMoreMenu == null) return;
            CtxChecklistMoreMenu.PlacementTarget = BtnChecklistMoreMenu;
            CtxChecklistMoreMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            CtxChecklistMoreMenu.IsOpen = true;
        }

        /// <summary>
        /// These entries save to a local file chosen by the user instead of publishing to chat.
        /// </summary>
        private void MenuSaveLocalDossierPdf_Click(object sender, RoutedEventArgs e) => RunOverlayAsync(() => SaveAndOpenLocalExportAsync("dossier_pdf"), nameof(MenuSaveLocalDossierPdf_Click));
        private void MenuSaveLocalDossierWord_Click(object sender, RoutedEventArgs e) => RunOverlayAsync(() => SaveAndOpenLocalExportAsync("dossier_docx"), nameof(MenuSaveLocalDossierWord_Click));
        private void MenuSaveLocalItpPdf_Click(object sender, RoutedEventArgs e) => RunOverlayAsync(() => SaveAndOpenLocalExportAsync("itp_pdf"), nameof(MenuSaveLocalItpPdf_Click));
        private void MenuSaveLocalPdf_Click(object sender, RoutedEventArgs e) => RunOverlayAsync(() => SaveAndOpenLocalExportAsync("pdf"), nameof(MenuSaveLocalPdf_Click));
        private void MenuSaveLocalWord_Click(object sender, RoutedEventArgs e) => RunOverlayAsync(() => SaveAndOpenLocalExportAsync("docx"), nameof(MenuSaveLocalWord_Click));

        /// <summary>
        /// Uploads the active checklist in the given format to the task's chat. The
        /// _isPublishingChecklist flag and the disabled export buttons block overlapping uploads,
        /// and the finally block restores both.
        /// </summary>
        private async Task PublishChecklistToChatAsync(string format)
        {
            if (_activeChecklist == null || _isPublishingChecklist) return;
            _isPublishingChecklist = true;
            // The more menu is closed first, so it does not stay open over the toasts.
            if (CtxChecklistMoreMenu != null) CtxChecklistMoreMenu.IsOpen = false;

            var fmt = InspectionChecklistLogic.NormalizeExportFormat(format);
            // The label is used only in the progress toast. Any normalized format not listed falls
            // back to "PDF".
            var label = fmt switch
            {
                "dossier_pdf" => "Full Audit Dossier (PDF)",
                "dossier_docx" => "Full Audit Dossier (Word)",
                "itp_pdf" => "Landscape ITP (PDF)",
                "itp_docx" => "Landscape ITP (Word)",
                "docx" => "Word (.docx)",
                _ => "PDF"
            };

            BtnExportPdf.IsEnabled = false;
            BtnExportWord.IsEnabled = false;
            if (BtnChecklistMoreMenu != null) BtnChecklistMoreMenu.IsEnabled = false;

            try
            {
                ToastRequested?.Invoke($"Uploading {label} to task Discuss chat...", false);
                
                // The chat message body is a markdown summary of the checklist, built before
                // either publish route runs.
                var defaultBody = InspectionChecklistLogic.BuildChatSummaryMarkdown(_activeChecklist);

                // When the host subscribes to PublishDocumentToChatRequested, it takes over the
                // whole upload. The direct API call and the success toast are then skipped, but
                // the finally block still re-enables the buttons.
                if (PublishDocumentToChatRequested != null)
                {
                    await PublishDocumentToChatRequested(_activeChecklist.Id, fmt, defaultBody);
                    return;
                }

                // Without a host handler, the upload goes straight through the API to the current
                // thread.
                var (ok, _, published, err) = await _api.PublishChecklistToChatAsync(_activeChecklist.Id, fmt, _threadId, defaultBody);
                if (!ok)
                {
                    ToastRequested?.Invoke(err, true);
                    return;
                }

                // The server's file name is preferred. If it is blank, the same name a local save
                // would produce is shown instead.
                var publishedName = string.IsNullOrWhiteSpace(published?.FileName)
                    ? BuildSafeExportFilename(_activeChecklist, fmt)
                    : published!.FileName;

                ToastRequested?.Invoke($"Uploaded {publishedName} to task chat", false);
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("checklists", nameof(PublishChecklistToChatAsync), ex);
                ToastRequested?.Invoke(ex.Message, true);
            }
            finally
            {
                BtnExportPdf.IsEnabled = true;
                BtnExportWord.IsEnabled = true;
                if (BtnChecklistMoreMenu != null) BtnChecklistMoreMenu.IsEnabled = true;
                _isPublishingChecklist = false;
            }
        }

        /// <summary>
        /// Builds a file name from the ref code, a suffix and an extension. The extension is docx
        /// when the normalized format ends with "docx", and pdf otherwise. Dossier formats add
        /// "_DOSSIER" and ITP formats add "_ITP". For example, RefCode "QA/07" with "dossier_pdf"
        /// gives "QA_07_DOSSIER.pdf", assuming normalization keeps that key.
        /// </summary>
        internal static string BuildSafeExportFilename(InspectionChecklistDetailDto chk, string format)
        {
            var fmt = InspectionChecklistLogic.NormalizeExportFormat(format);
            var ext = fmt.EndsWith("docx", StringComparison.OrdinalIgnoreCase) ? "docx" : "pdf";
            var suffix = fmt.StartsWith("dossier", StringComparison.OrdinalIgnoreCase) ? "_DOSSIER" : fmt.StartsWith("itp", StringComparison.OrdinalIgnoreCase) ? "_ITP" : string.Empty;

            var baseName = string.IsNullOrWhiteSpace(chk.RefCode) ? $"Checklist_{chk.Id}" : chk.RefCode;
            // Every character Windows forbids in file names, such as '/' or ':', is replaced with
            // '_'.
            foreach (var ch in Path.GetInvalidFileNameChars())
                baseName = baseName.Replace(ch, '_');
            baseName = baseName.Trim();
            // If the name is blank after trimming, the id-based name is used instead, for example
            // "Checklist_42".
            if (string.IsNullOrWhiteSpace(baseName))
                baseName = $"Checklist_{chk.Id}";
            return baseName + suffix + "." + ext;
        }

        /// <summary>
        /// Asks the user for a save location, downloads the server-rendered export to that path,
        /// and opens it. The dialog's title, extension and filter follow whether the normalized
        /// format is Word or PDF.
        /// </summary>
        private async Task SaveAndOpenLocalExportAsync(string format)
        {
            if (_activeChecklist == null) return;
            var fmt = InspectionChecklistLogic.NormalizeExportFormat(format);
            var docx = fmt.EndsWith("docx", StringComparison.OrdinalIgnoreCase);
            
            var defaultFileName = BuildSafeExportFilename(_activeChecklist, fmt);
            // The dialog starts in the user's Downloads folder. If that folder does not exist, it
            // starts in Documents.
            var defaultDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            if (!Directory.Exists(defaultDir))
            {
                defaultDir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            }

            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = docx ? "Save Inspection Document (Word)" : "Save Inspection Document (PDF)",
                FileName = defaultFileName,
                DefaultExt = docx ? ".docx" : ".pdf",
                Filter = docx
                    ? "Word Document (*.docx)|*.docx"
                    : "PDF Document (*.pdf)|*.pdf",
                InitialDirectory = Directory.Exists(defaultDir) ? defaultDir : string.Empty,
                AddExtension = true
            };

            var dlgResult = dialog.ShowDialog();
            // A cancelled dialog, or one with no file name, ends the export without a toast.
            if (dlgResult != true || string.IsNullOrWhiteSpace(dialog.FileName)) return;
            var outPath = dialog.FileName;

            // The server writes the export directly to the chosen path. On failure the error is
            // shown and the file is not opened.
            var (ok, _, err) = await _api.DownloadChecklistExportAsync(_activeChecklist.Id, fmt, outPath);
            if (!ok)
            {
                ToastRequested?.Invoke(err, true);
                return;
            }
            ToastRequested?.Invoke($"Saved {Path.GetFileName(outPath)}", false);
            OpenLocalExportedDocument(outPath);
        }

        /// <summary>
        /// Rebuilds the row of sub-tab chips from the checklist's counts. The chip whose key
        /// matches _detailTab gets the active style.
        /// </summary>
        private void RenderDetailSubTabs(InspectionChecklistDetailDto chk)
        {
            if (PnlDetailSubTabs == null) return;
            PnlDetailSubTabs.Children.Clear();

            // Concrete mode applies when the pour permit is marked as concrete, when any concrete
            // logs exist, or when _forceConcreteTab is set. RenderActiveDossierTab repeats this
            // test, so the two must stay in step.
            var isConcreteMode = (chk.PourPermit != null && chk.PourPermit.IsConcrete) || (chk.ConcreteLogs != null && chk.ConcreteLogs.Count > 0) || _forceConcreteTab;

            // A permit profile's short label wins. Without one, the label depends on the mode.
            var permitLabel = chk.PourPermit?.PermitProfile?.ShortTabLabel ?? (isConcreteMode ? "Pour Permit" : "Work Permit");
            var c1 = chk.Items?.Count(i => !string.IsNullOrWhiteSpace(i.MeasuredValue)) ?? 0;
            // The third tab always has the key "concrete". Outside concrete mode it is labelled as
            // field tests, counting items with a measured value against all items, for example
            // "Field Tests (3/10)".
            var t3 = isConcreteMode ? $"Concrete Log ({chk.ConcreteLogs?.Count ?? 0})" : $"Field Tests ({c1}/{chk.Items?.Count ?? 0})";
            var openNcrCount = chk.Ncrs?.Count(n => string.Equals(n.Status, "open", StringComparison.OrdinalIgnoreCase)) ?? 0;
            // Open NCRs are matched by status, ignoring case, and shown only when there are any,
            // for example "NCRs (5 · 2 Open)".
            var t4 = openNcrCount > 0 ? $"NCRs ({chk.Ncrs?.Count ?? 0} · {openNcrCount} Open)" : $"NCRs ({chk.Ncrs?.Count ?? 0})";
            var t5 = $"Photos ({chk.Photos?.Count ?? 0})";

            var tabs = new[]
            {
                ("checkpoints", $"Checkpoints ({chk.Items?.Count ?? 0})"),
                ("permit", permitLabel),
                ("concrete", t3),
                ("ncrs", t4),
                ("photos", t5)
            };

            foreach (var kv in tabs)
            {
                var tabKey = kv.Item1;
                var tabLabel = kv.Item2;
                var isActive = string.Equals(_detailTab, tabKey, StringComparison.Ordinal);
                var btn = new Button
                {
                    Content = tabLabel,
                    Height = 25,
                    Margin = new Thickness(0, 0, 5, 0),
                    Style = (Style)FindResource(isActive ? "ChecklistFilterChipActiveStyle" : "ChecklistFilterChipStyle"),
                    Tag = tabKey
                };
                // The tab key is read back from the button's Tag. After storing it in _detailTab,
                // the whole detail view is re-rendered so the chip styles and the content follow
                // the new tab.
                btn.Click += (s, _) =>
                {
                    if (s is Button clickedBtn && clickedBtn.Tag is string key)
                    {
                        _detailTab = key;
                        RenderDetailView();
                    }
                };
                PnlDetailSubTabs.Children.Add(btn);
            }
        }

        /// <summary>
        /// Replaces the dossier host's content with the builder for the current tab.
        /// _responsiveDossierGrids is cleared together with the children, so grids from the old tab
        /// are not kept.
        /// </summary>
        private void RenderActiveDossierTab(InspectionChecklistDetailDto chk)
        {
            if (PnlDossierTabHost == null) return;
            PnlDossierTabHost.Children.Clear();
            _responsiveDossierGrids.Clear();

            var isConcreteMode = (chk.PourPermit != null && chk.PourPermit.IsConcrete) || (chk.ConcreteLogs != null && chk.ConcreteLogs.Count > 0) || _forceConcreteTab;
            // "checkpoints" and any unknown key have no case here, so the host stays empty for
            // them.
            switch (_detailTab)
            {
                case "permit":
                    BuildPermitTabUi(chk, isConcreteMode);
                    break;
                case "concrete":
                    // The "concrete" key serves two views: the concrete log in concrete mode, and
                    // field tests otherwise.
                    if (isConcreteMode)
                        BuildConcreteLogTabUi(chk);
                    else
                        BuildFieldTestsTabUi(chk);
                    break;
                case "ncrs":
                    BuildNcrsTabUi(chk);
                    break;
                case "photos":
                    BuildPhotosTabUi(chk);
                    break;
            }
        }

        /// <summary>
        /// Builds a themed text input with a placeholder. It returns the bordered shell for layout
        /// and the inner TextBox so callers can read its value.
        /// </summary>
        private (Border shell, TextBox box) MakeDossierInput(string placeholder, string initial = null, double height = 30)
        {
            var shell = new Border
            {
                Style = (Style)FindResource("ChecklistInputShellStyle"),
                Height = height
            };

            var grid = new Grid();
            // The placeholder starts hidden when initial text is given. It ignores hit testing, so
            // clicks pass through to the TextBox.
            var ph = new TextBlock
            {
                Text = placeholder,
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false,
                Visibility = string.IsNullOrEmpty(initial) ? Visibility.Visible : Visibility.Collapsed
            };
            // Brushes are set as resource references, so they follow theme changes at runtime.
            ph.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Text.Muted");

            var tb = new TextBox
            {
                Text = initial ?? string.Empty,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                FontSize = 11.5,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            tb.SetResourceReference(TextBox.ForegroundProperty, "Evtarel.Text.Primary");
            tb.SetResourceReference(TextBox.CaretBrushProperty, "Evtarel.Accent.Blue");

            // The placeholder is shown only while the box is empty.
            tb.TextChanged += (_, _) =>
            {
                ph.Visibility = string.IsNullOrEmpty(tb.Text) ? Visibility.Visible : Visibility.Collapsed;
            };

            // Both elements share one Grid cell. Adding the placeholder first places it beneath
            // the transparent TextBox.
            grid.Children.Add(ph);
            grid.Children.Add(tb);
            shell.Child = grid;
            return (shell, tb);
        }

        /// <summary>
        /// Returns an empty rounded section card with themed background and border brushes. Callers
        /// set its Child.
        /// </summary>
        private Border MakeSectionCard()
        {
            var card = new Border
            {
                CornerRadius = new CornerRadius(14),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(13, 11, 13, 11),
                Margin = new Thickness(0, 0, 0, 9)
            };
            card.SetResourceReference(Border.BackgroundProperty, "Evtarel.Surface.Elevated");
            card.SetResourceReference(Border.BorderBrushProperty, "Evtarel.Border.Subtle");
            return card;
        }
    }
}
