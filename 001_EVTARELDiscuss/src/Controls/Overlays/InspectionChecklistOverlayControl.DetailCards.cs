/*
 * Drives the checklist detail view: it builds the filter chips and decides which rows match, turns
 * row and section button clicks into grading requests, and commits measured readings and remarks
 * as the user edits them. Every change is applied to the in-memory checklist, its row and section
 * view models and the summary list first, and then sent to the server through `_api`. A failed or
 * throwing request puts the old values back. The async work is handed to RunOverlayAsync along
 * with the handler's name. `_activeChecklist`, `_checkpointVmsById`, `_sectionHeaderVms`,
 * `_passingSections`, `_detailFilter` and `_loadGeneration` are the state that lets these paths
 * tell whether a reply still applies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Controls.Overlays
{
    public partial class InspectionChecklistOverlayControl
    {
        /// <summary>
        /// Rebuilds the chip row from the active checklist on every call. For results pass, pass,
        /// fail, na and null it shows All 5, Pass 2, Pending 1 and Fail 1, because "na" has no chip
        /// of its own and only counts under All. HP counts hold points whatever their grade.
        /// </summary>
        private void RenderDetailFilterPills()
        {
            if (PnlDetailFilterPills == null || _activeChecklist == null)
            {
                return;
            }

            // Clearing first is what keeps repeated renders from stacking a second set of chips.
            PnlDetailFilterPills.Children.Clear();
            // A null Items list counts as empty, so every chip reads 0 instead of throwing.
            var items = _activeChecklist.Items ?? new List<InspectionChecklistItemDto>();
            int passed = items.Count(x => string.Equals(x.Result, "pass", StringComparison.OrdinalIgnoreCase));
            int pending = items.Count(x => string.Equals(x.Result, "pending", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(x.Result));
            int failed = items.Count(x => string.Equals(x.Result, "fail", StringComparison.OrdinalIgnoreCase));
            int holdPoints = items.Count(x => x.IsHoldPoint);

            // Each key must match a case in MatchesDetailFilter. The fail chip's key is "failed"
            // while the grade it counts is "fail". The All chip has no brush, so it gets no dot.
            var chips = new (string Key, string Label, string DotBrush, string ToolTip)[]
            {
                ("all", $"All {items.Count}", null, $"Show all checkpoints ({items.Count})"),
                ("pass", $"Pass {passed}", "Evtarel.Accent.Green", $"Show passed checkpoints ({passed})"),
                ("pending", $"Pending {pending}", "Evtarel.Text.Muted", $"Show pending checkpoints ({pending})"),
                ("failed", $"Fail {failed}", "Evtarel.Accent.Red", $"Show failed checkpoints ({failed})"),
                ("hp", $"HP {holdPoints}", "Evtarel.Soft.AmberFg", $"Show Hold Points ({holdPoints})")
            };

            foreach (var (filterKey, label, dotBrush, toolTip) in chips)
            {
                // The comparison is ordinal, so `_detailFilter` must hold the exact lower-case key
                // for a chip to show as active.
                bool isActive = string.Equals(_detailFilter, filterKey, StringComparison.Ordinal);

                var content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center
                };

                if (!string.IsNullOrEmpty(dotBrush))
                {
                    var dot = new Ellipse
                    {
                        Width = 6,
                        Height = 6,
                        Margin = new Thickness(0, 0, 5, 0),
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    // A resource reference, not a fixed brush, so the dot picks up the named
                    // resource the way a DynamicResource would.
                    dot.SetResourceReference(Shape.FillProperty, dotBrush);
                    content.Children.Add(dot);
                }

                content.Children.Add(new TextBlock
                {
                    Text = label,
                    FontSize = 10.8,
                    FontWeight = isActive ? FontWeights.Bold : FontWeights.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center
                });

                // The active or inactive style is chosen only here, at build time, so a chip
                // changes its look only when the row is rebuilt. FindResource throws if neither
                // style key resolves.
                var pill = new Button
                {
                    Height = 24,
                    Padding = new Thickness(8, 0, 8, 0),
                    Margin = new Thickness(0, 0, 4, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = toolTip,
                    Content = content,
                    Style = (Style)FindResource(isActive ? "ChecklistFilterChipActiveStyle" : "ChecklistFilterChipStyle"),
                    Tag = filterKey
                };

                // The handler reads the key back from Tag, stores it as the new filter and
                // re-renders the detail view.
                pill.Click += (s, args) =>
                {
                    if (s is Button btn && btn.Tag is string key)
                    {
                        _detailFilter = key;
                        RenderDetailView();
                    }
                };

                PnlDetailFilterPills.Children.Add(pill);
            }
        }

        /// <summary>
        /// A null Result counts as "pending". Trimming and lower-casing make " PASS " match the
        /// pass filter, and a blank result matches pending. "all" and any unknown key show every
        /// item.
        /// </summary>
        private bool MatchesDetailFilter(InspectionChecklistItemDto item)
        {
            var grade = (item.Result ?? "pending").Trim().ToLowerInvariant();
            return _detailFilter switch
            {
                "pass" => grade == "pass",
                "pending" => grade == "pending" || string.IsNullOrWhiteSpace(grade),
                "failed" => grade == "fail",
                "hp" => item.IsHoldPoint,
                _ => true
            };
        }

        /// <summary>
        /// The checklist id is captured at click time, so PassSectionAsync can tell whether the
        /// user has switched checklists before it acts. A sender whose Tag is not a section header
        /// view model does nothing.
        /// </summary>
        private void BtnPassSectionHeader_Click(object sender, RoutedEventArgs e)
        {
            if (_activeChecklist is null || sender is not FrameworkElement fe || fe.Tag is not ChecklistSectionHeaderVm secVm)
            {
                return;
            }

            int cid = _activeChecklist.Id;
            RunOverlayAsync(
                () => PassSectionAsync(cid, secVm.SectionName),
                nameof(BtnPassSectionHeader_Click));
        }

        /// <summary>
        /// Pass, Fail and N/A share the same path and differ only in the literal grade they send:
        /// "pass", "fail" or "na".
        /// </summary>
        private void BtnCheckpointPass_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is ChecklistCheckpointRowVm vm)
            {
                RunOverlayAsync(
                    () => GradeItemOptimisticallyAsync(vm.ChecklistId, vm.Item.Id, "pass"),
                    nameof(BtnCheckpointPass_Click));
            }
        }

        private void BtnCheckpointFail_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is ChecklistCheckpointRowVm vm)
            {
                RunOverlayAsync(
                    () => GradeItemOptimisticallyAsync(vm.ChecklistId, vm.Item.Id, "fail"),
                    nameof(BtnCheckpointFail_Click));
            }
        }

        private void BtnCheckpointNa_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is ChecklistCheckpointRowVm vm)
            {
                RunOverlayAsync(
                    () => GradeItemOptimisticallyAsync(vm.ChecklistId, vm.Item.Id, "na"),
                    nameof(BtnCheckpointNa_Click));
            }
        }

        /// <summary>
        /// Hold-point items upload under the "hold_point" category and all other items under
        /// "general".
        /// </summary>
        private void BtnCheckpointPhoto_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is ChecklistCheckpointRowVm vm)
            {
                RunOverlayAsync(
                    () => PickAndUploadPhotoAsync(vm.ChecklistId, vm.Item.Id, vm.Item.IsHoldPoint ? "hold_point" : "general"),
                    nameof(BtnCheckpointPhoto_Click));
            }
        }

        /// <summary>
        /// Every NCR button switches to the "ncrs" tab, no matter which row it sits on.
        /// </summary>
        private void BtnCheckpointNcr_Click(object sender, RoutedEventArgs e)
        {
            _detailTab = "ncrs";
            RenderDetailView();
        }

        /// <summary>
        /// Toggles a row's remark panel and records which item ids the user opened in
        /// `_expandedRemarkItemIds`.
        /// </summary>
        private void BtnCheckpointNote_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not ChecklistCheckpointRowVm vm)
            {
                return;
            }

            // On collapse the id always leaves the set, even when the panel stays open because it
            // still holds text.
            if (vm.IsNoteExpanded)
            {
                _expandedRemarkItemIds.Remove(vm.Item.Id);
                // Keep the panel open while either box still holds text.
                if (string.IsNullOrWhiteSpace(vm.RemarkInput) && string.IsNullOrWhiteSpace(vm.MeasuredInput))
                {
                    vm.IsNoteExpanded = false;
                }
            }
            else
            {
                _expandedRemarkItemIds.Add(vm.Item.Id);
                vm.IsNoteExpanded = true;
            }
        }

        /// <summary>
        /// Leaving the reading box commits it. A second commit of the same value, from either this
        /// handler or the Enter handler, stops at the saving flag or at the unchanged-value check.
        /// </summary>
        private void CheckpointMeasuredBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is ChecklistCheckpointRowVm vm)
            {
                RunOverlayAsync(
                    () => CommitCheckpointMeasuredAsync(vm),
                    nameof(CheckpointMeasuredBox_LostFocus));
            }
        }

        /// <summary>
        /// Enter commits the reading just as leaving the box does, and also drops keyboard focus.
        /// </summary>
        private void CheckpointMeasuredBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            // Marking the key handled stops Enter from travelling on to parent elements.
            e.Handled = true;
            Keyboard.ClearFocus();

            if (sender is FrameworkElement fe && fe.Tag is ChecklistCheckpointRowVm vm)
            {
                RunOverlayAsync(
                    () => CommitCheckpointMeasuredAsync(vm),
                    nameof(CheckpointMeasuredBox_KeyDown));
            }
        }

        /// <summary>
        /// Leaving the remark box commits the remark through the same guarded path as the reading.
        /// </summary>
        private void CheckpointRemarkBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is ChecklistCheckpointRowVm vm)
            {
                RunOverlayAsync(
                    () => CommitCheckpointRemarkAsync(vm),
                    nameof(CheckpointRemarkBox_LostFocus));
            }
        }

        /// <summary>
        /// Enter commits the remark and drops focus, in the same way as the reading box.
        /// </summary>
        private void CheckpointRemarkBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            e.Handled = true;
            Keyboard.ClearFocus();

            if (sender is FrameworkElement fe && fe.Tag is ChecklistCheckpointRowVm vm)
            {
                RunOverlayAsync(
                    () => CommitCheckpointRemarkAsync(vm),
                    nameof(CheckpointRemarkBox_KeyDown));
            }
        }

        /// <summary>
        /// Saves a row's measured reading optimistically. It returns early for rows that can't be
        /// edited, for a signed-off checklist, while a save is already running, or when the trimmed
        /// input equals the last saved value. For example, typing "12.5 " after "12.5" was saved
        /// sends nothing.
        /// </summary>
        private async Task CommitCheckpointMeasuredAsync(ChecklistCheckpointRowVm vm)
        {
            if (!vm.IsEditable || IsActiveChecklistSignedOff || vm.IsSavingMeasured)
            {
                return;
            }

            var next = (vm.MeasuredInput ?? string.Empty).Trim();
            if (string.Equals(next, vm.SavedMeasured, StringComparison.Ordinal))
            {
                return;
            }

            // The sequence number lets a failure roll back only when no newer save has started
            // since this one began.
            var seq = ++vm.MeasuredSaveSeq;
            var prev = vm.SavedMeasured;
            vm.IsSavingMeasured = true;
            // The saved value, the item and the badge are updated before the request, so the badge
            // shows the new reading at once.
            vm.SavedMeasured = next;
            vm.Item.MeasuredValue = next;
            vm.NotifyMeasuredBadgeChanged();

            try
            {
                // Only MeasuredValue is set on the patch request.
                var res = await _api.PatchChecklistItemAsync(vm.ChecklistId, vm.Item.Id, new PatchInspectionItemRequest { MeasuredValue = next });
                if (!res.Ok)
                {
                    if (vm.MeasuredSaveSeq == seq)
                    {
                        vm.SavedMeasured = prev;
                        vm.Item.MeasuredValue = prev;
                        vm.NotifyMeasuredBadgeChanged();
                    }

                    ToastRequested?.Invoke(res.Error, true);
                    return;
                }

                // Sub-tabs are redrawn only while this row's checklist is still the active one.
                // The dossier summary is replaced only when the server returns one.
                if (_activeChecklist?.Id == vm.ChecklistId)
                {
                    if (res.DossierSummary != null)
                    {
                        _activeChecklist.DossierSummary = res.DossierSummary;
                    }
                    RenderDetailSubTabs(_activeChecklist);
                }

                ToastRequested?.Invoke("Saved measurement reading", false);
            }
            catch (Exception ex)
            {
                if (vm.MeasuredSaveSeq == seq)
                {
                    vm.SavedMeasured = prev;
                    vm.Item.MeasuredValue = prev;
                    vm.NotifyMeasuredBadgeChanged();
                }
                EVTAREL.Discuss.Services.DiscussDiagnosticLogger.TraceSwallowed("checklists", nameof(CommitCheckpointMeasuredAsync), ex);
                ToastRequested?.Invoke(ex.Message, true);
            }
            finally
            {
                // Runs on every path, including the early return after a failed response, so the
                // row never stays stuck in the saving state.
                vm.IsSavingMeasured = false;
            }
        }

        /// <summary>
        /// Saves a remark with the same guards and rollback as the measured reading, but with no
        /// badge to refresh.
        /// </summary>
        private async Task CommitCheckpointRemarkAsync(ChecklistCheckpointRowVm vm)
        {
            if (!vm.IsEditable || IsActiveChecklistSignedOff || vm.IsSavingRemark)
            {
                return;
            }

            var next = (vm.RemarkInput ?? string.Empty).Trim();
            if (string.Equals(next, vm.SavedRemark, StringComparison.Ordinal))
            {
                return;
            }

            var seq = ++vm.RemarkSaveSeq;
            var prev = vm.SavedRemark;
            vm.IsSavingRemark = true;
            // An earlier save's marker is hidden, so it never stands for this save if it fails.
            vm.NoteSavedVisible = false;
            vm.SavedRemark = next;
            vm.Item.Remarks = next;

            try
            {
                // Only Remarks is set on the patch request.
                var res = await _api.PatchChecklistItemAsync(vm.ChecklistId, vm.Item.Id, new PatchInspectionItemRequest { Remarks = next });
                if (!res.Ok)
                {
                    if (vm.RemarkSaveSeq == seq)
                    {
                        vm.SavedRemark = prev;
                        vm.Item.Remarks = prev;
                    }

                    ToastRequested?.Invoke(res.Error, true);
                    return;
                }

                // The "saved" marker stays up for 1.4 seconds. IsSavingRemark is cleared before this
                // delay, so another remark commit during it is saved.
                vm.IsSavingRemark = false;
                vm.NoteSavedVisible = true;
                await Task.Delay(1400);
                // The marker is hidden only while the dispatcher is running and no newer save has
                // started.
                if (!Dispatcher.HasShutdownStarted && vm.RemarkSaveSeq == seq)
                {
                    vm.NoteSavedVisible = false;
                }
            }
            catch (Exception ex)
            {
                if (vm.RemarkSaveSeq == seq)
                {
                    vm.SavedRemark = prev;
                    vm.Item.Remarks = prev;
                }
                EVTAREL.Discuss.Services.DiscussDiagnosticLogger.TraceSwallowed("checklists", nameof(CommitCheckpointRemarkAsync), ex);
                ToastRequested?.Invoke(ex.Message, true);
            }
            finally
            {
                // A newer save that started during the delay keeps its own flag.
                if (vm.RemarkSaveSeq == seq) vm.IsSavingRemark = false;
            }
        }

        /// <summary>
        /// Grades one item optimistically. The read-only toast appears only when the requested
        /// checklist is the active one and is signed off. A stale id or a missing item returns
        /// without a message.
        /// </summary>
        private async Task GradeItemOptimisticallyAsync(int checklistId, int itemId, string targetGrade)
        {
            var chk = _activeChecklist;
            if (chk == null || chk.Id != checklistId || IsStatusSignedOff(chk.Status))
            {
                if (chk?.Id == checklistId && IsStatusSignedOff(chk.Status))
                {
                    ToastRequested?.Invoke("Checklist is signed off and read-only.", true);
                }
                return;
            }

            var target = chk.Items.FirstOrDefault(i => i.Id == itemId);
            if (target == null)
            {
                return;
            }

            // A null result is remembered as "pending", so a rollback writes "pending" and not
            // null.
            var prevGrade = target.Result ?? "pending";
            target.Result = targetGrade;
            // The row, section, stats and summary badge show the new grade before the server
            // replies.
            ApplyInPlaceCardAndStats(chk, itemId, targetGrade);

            try
            {
                var res = await _api.PatchChecklistItemAsync(checklistId, itemId, new PatchInspectionItemRequest { Result = targetGrade });
                if (!res.Ok)
                {
                    // A failed response restores the old grade on the captured checklist, even if
                    // the user has since switched to another one.
                    target.Result = prevGrade;
                    ApplyInPlaceCardAndStats(chk, itemId, prevGrade);
                    ToastRequested?.Invoke(res.Error, true);
                    return;
                }

                // After a success that arrives when another checklist is active, the server's
                // stats, status and NCR data are ignored.
                if (_activeChecklist?.Id != checklistId)
                {
                    return;
                }

                // Values the server returns replace the ones computed locally; fields it leaves
                // out keep the local values.
                if (res.Stats != null)
                {
                    chk.Stats = res.Stats;
                }
                if (!string.IsNullOrWhiteSpace(res.Status))
                {
                    chk.Status = res.Status;
                }
                if (res.DossierSummary != null)
                {
                    chk.DossierSummary = res.DossierSummary;
                }

                var shouldFullRender = false;

                // An NCR returned with the grade is merged by Id: it replaces a matching entry or
                // goes first in the list. Either way it forces a full re-render so the new NCR is
                // shown.
                if (res.AutoNcr != null)
                {
                    chk.Ncrs ??= new List<InspectionNcrDto>();
                    var nidx = chk.Ncrs.FindIndex(n => n.Id == res.AutoNcr.Id);
                    if (nidx >= 0)
                    {
                        chk.Ncrs[nidx] = res.AutoNcr;
                    }
                    else
                    {
                        chk.Ncrs.Insert(0, res.AutoNcr);
                    }

                    shouldFullRender = true;
                    // The NCR status becomes the toast verb. "open" gives "Auto-NCR {code}
                    // raised", "verified_closed" gives "closed", "void" gives "voided", and
                    // anything else gives "updated".
                    var lifecycleAction = (res.AutoNcr.Status ?? string.Empty).ToLowerInvariant() switch
                    {
                        "open" => "raised",
                        "verified_closed" => "closed",
                        "void" => "voided",
                        _ => "updated"
                    };
                    ToastRequested?.Invoke($"Auto-NCR {res.AutoNcr.NcrCode} {lifecycleAction}", false);
                }

                SyncSummaryBadgeInList(chk);
                UpdateDetailHeaderStats();
                RenderSwitcherBar();
                RenderDetailSubTabs(chk);

                // An in-place update is enough under the "all" and "hp" filters. Under pass,
                // pending or failed the graded row may no longer match, so the list is rebuilt.
                // For example, passing a row while "pending" is selected must remove that row.
                if (shouldFullRender || _detailFilter == "pending" || _detailFilter == "failed" || _detailFilter == "pass")
                {
                    RenderDetailView();
                }
            }
            catch (Exception ex)
            {
                target.Result = prevGrade;
                ApplyInPlaceCardAndStats(chk, itemId, prevGrade);
                EVTAREL.Discuss.Services.DiscussDiagnosticLogger.TraceSwallowed("checklists", nameof(GradeItemOptimisticallyAsync), ex);
                ToastRequested?.Invoke(ex.Message, true);
            }
        }

        /// <summary>
        /// Pushes a grade into the row and its section header when the row is rendered. It then
        /// recomputes stats from all items and derives the status from those stats and the current
        /// status.
        /// </summary>
        private void ApplyInPlaceCardAndStats(InspectionChecklistDetailDto chk, int itemId, string grade)
        {
            if (_checkpointVmsById.TryGetValue(itemId, out var rowVm))
            {
                rowVm.ApplyResult(grade);
                rowVm.SectionHeader.Recalculate();
            }

            chk.Stats = InspectionChecklistLogic.ComputeStats(chk.Items);
            chk.Status = InspectionChecklistLogic.ComputeStatus(chk.Stats, chk.Status);
            SyncSummaryBadgeInList(chk);
            UpdateDetailHeaderStats();
            RenderSwitcherBar();
        }

        /// <summary>
        /// Copies status, stats and any dossier summary onto the matching summary entry and raises
        /// ChecklistsUpdated with the whole list. If no summary has this id, no event is raised.
        /// </summary>
        private void SyncSummaryBadgeInList(InspectionChecklistDetailDto chk)
        {
            var summary = _taskChecklists.FirstOrDefault(c => c.Id == chk.Id);
            if (summary != null)
            {
                summary.Status = chk.Status;
                summary.Stats = chk.Stats;
                if (chk.DossierSummary != null)
                {
                    summary.DossierSummary = chk.DossierSummary;
                }
                ChecklistsUpdated?.Invoke(_taskChecklists);
            }
        }

        /// <summary>
        /// Passes every pending or blank item in one section, first locally and then with a single
        /// batch request. It shows the same read-only toast as single grading when the active
        /// checklist is signed off.
        /// </summary>
        private async Task PassSectionAsync(int checklistId, string sectionName)
        {
            var chk = _activeChecklist;
            if (chk == null || chk.Id != checklistId || IsStatusSignedOff(chk.Status))
            {
                if (chk?.Id == checklistId && IsStatusSignedOff(chk.Status))
                {
                    ToastRequested?.Invoke("Checklist is signed off and read-only.", true);
                }
                return;
            }

            // Re-entry guard per section.
            var sectionKey = $"{checklistId}:{sectionName}";
            // HashSet.Add returns false when the key is already present, so a second click while a
            // pass for this section is in flight does nothing.
            if (!_passingSections.Add(sectionKey))
            {
                return;
            }

            // The load generation is captured so a reply that arrives after a reload or a
            // checklist switch is neither applied nor rolled back.
            var gen = _loadGeneration;
            // The match on section name ignores case. Only these items are remembered for
            // rollback, so items already graded pass, fail or na are never touched.
            var changedItems = chk.Items
                .Where(x => string.Equals(x.SectionName, sectionName, StringComparison.OrdinalIgnoreCase) &&
                            (string.Equals(x.Result, "pending", StringComparison.OrdinalIgnoreCase) ||
                             string.IsNullOrWhiteSpace(x.Result)))
                .ToList();

            // Without this early removal, a section with no pending items would stay locked in
            // `_passingSections`.
            if (changedItems.Count == 0)
            {
                _passingSections.Remove(sectionKey);
                return;
            }

            foreach (var item in changedItems)
            {
                item.Result = "pass";
                if (_checkpointVmsById.TryGetValue(item.Id, out var row))
                {
                    row.ApplyResult("pass");
                }
            }

            foreach (var secVm in _sectionHeaderVms)
            {
                if (string.Equals(secVm.SectionName, sectionName, StringComparison.OrdinalIgnoreCase))
                {
                    secVm.SetPassing(true);
                    secVm.Recalculate();
                }
            }

            chk.Stats = InspectionChecklistLogic.ComputeStats(chk.Items);
            chk.Status = InspectionChecklistLogic.ComputeStatus(chk.Stats, chk.Status);
            SyncSummaryBadgeInList(chk);
            UpdateDetailHeaderStats();
            // Under the "all" filter the rows update in place. Any other filter needs a rebuild,
            // because passed rows may leave or join the view.
            if (!string.Equals(_detailFilter, "all", StringComparison.OrdinalIgnoreCase))
            {
                RenderDetailView();
            }
            RenderSwitcherBar();

            try
            {
                // OnlyPending asks the server to limit the batch to pending items, matching the
                // local selection made above.
                var (ok, updated, updatedChk, err) = await _api.BatchGradeChecklistItemsAsync(
                    checklistId,
                    new BatchGradeInspectionItemsRequest
                    {
                        Section = sectionName,
                        Result = "pass",
                        OnlyPending = true
                    });

                // A stale reply is dropped without a rollback, and the finally block still
                // releases the section.
                if (gen != _loadGeneration || _activeChecklist?.Id != checklistId)
                {
                    return;
                }

                if (!ok)
                {
                    RollbackPassSection(chk, changedItems, sectionName);
                    ToastRequested?.Invoke(err, true);
                    return;
                }

                // A returned checklist replaces `_activeChecklist` outright, so `chk` and
                // `changedItems` point at the old objects from here on.
                if (updatedChk != null)
                {
                    _activeChecklist = updatedChk;
                    SyncSummaryBadgeInList(_activeChecklist);
                    RenderDetailView();
                    RenderSwitcherBar();
                }

                // The count in the toast is the number the server reports, which can differ from
                // the number of items changed locally.
                ToastRequested?.Invoke($"Marked {updated} pending check(s) in {sectionName} as Pass", false);
            }
            catch (Exception ex)
            {
                if (gen == _loadGeneration && _activeChecklist?.Id == checklistId)
                {
                    RollbackPassSection(chk, changedItems, sectionName);
                }
                EVTAREL.Discuss.Services.DiscussDiagnosticLogger.TraceSwallowed("checklists", nameof(PassSectionAsync), ex);
                ToastRequested?.Invoke(ex.Message, true);
            }
            finally
            {
                // Always releases the section key and clears the passing spinner, whether the call
                // succeeded, failed or went stale.
                _passingSections.Remove(sectionKey);
                foreach (var secVm in _sectionHeaderVms)
                {
                    if (string.Equals(secVm.SectionName, sectionName, StringComparison.OrdinalIgnoreCase))
                    {
                        secVm.SetPassing(false);
                    }
                }
            }
        }

        /// <summary>
        /// Reverts an optimistic section pass. Every changed item goes back to "pending", including
        /// items whose result was blank before. The section's stats, status, badge and header are
        /// then recomputed the same way the pass computed them.
        /// </summary>
        private void RollbackPassSection(InspectionChecklistDetailDto chk, List<InspectionChecklistItemDto> changedItems, string sectionName)
        {
            foreach (var item in changedItems)
            {
                item.Result = "pending";
                if (_checkpointVmsById.TryGetValue(item.Id, out var row))
                {
                    row.ApplyResult("pending");
                }
            }

            foreach (var secVm in _sectionHeaderVms)
            {
                if (string.Equals(secVm.SectionName, sectionName, StringComparison.OrdinalIgnoreCase))
                {
                    secVm.SetPassing(false);
                    secVm.Recalculate();
                }
            }

            chk.Stats = InspectionChecklistLogic.ComputeStats(chk.Items);
            chk.Status = InspectionChecklistLogic.ComputeStatus(chk.Stats, chk.Status);
            SyncSummaryBadgeInList(chk);
            UpdateDetailHeaderStats();
            if (!string.Equals(_detailFilter, "all", StringComparison.OrdinalIgnoreCase))
            {
                RenderDetailView();
            }
            RenderSwitcherBar();
        }

        /// <summary>
        /// Escape is always marked handled. With the template creator showing and a checklist
        /// active, it leaves creator mode with a detail refresh and updates the header stats.
        /// Otherwise it asks the host to close the overlay.
        /// </summary>
        private void InspectionChecklistOverlayControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
            {
                return;
            }

            e.Handled = true;
            if (PnlCreatorMode.Visibility == Visibility.Visible && _activeChecklist != null)
            {
                SetViewMode(false, false, true);
                UpdateDetailHeaderStats();
                return;
            }

            CloseRequested?.Invoke();
        }

        /// <summary>
        /// Widths under 520 give 1 column, widths from 880 up give 3, and anything between gives 2;
        /// for example, 700 gives 2. Templates are redrawn only when the column count changes and
        /// the creator is showing.
        /// </summary>
        private void LstCreatorTemplates_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var width = e.NewSize.Width;
            var columns = width < 520 ? 1 : width >= 880 ? 3 : 2;
            if (_creatorColumns != columns)
            {
                _creatorColumns = columns;
                if (PnlCreatorMode?.Visibility == Visibility.Visible)
                {
                    RenderCreatorTemplates();
                }
            }
        }

        /// <summary>
        /// Restarting the timer on each keystroke means the search runs only once typing pauses for
        /// the timer's interval.
        /// </summary>
        private void TxtTemplateSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            _templateSearchDebounceTimer.Stop();
            _templateSearchDebounceTimer.Start();
        }

        private void BtnCloseChecklistOverlay_Click(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke();
        }

        /// <summary>
        /// Passes the active checklist's id, or null when none is open, along with true to
        /// RefreshAllAsync.
        /// </summary>
        private void BtnRefreshChecklists_Click(object sender, RoutedEventArgs e)
        {
            RunOverlayAsync(
                () => RefreshAllAsync(_activeChecklist?.Id, true),
                nameof(BtnRefreshChecklists_Click));
        }

        /// <summary>
        /// Defaults are prepared before the creator view is shown.
        /// </summary>
        private void BtnShowTemplateCreator_Click(object sender, RoutedEventArgs e)
        {
            PrepareCreatorDefaults();
            SetViewMode(false, true, false);
        }
    }
}
