/*
 * Builds the permit and concrete-delivery sections of a checklist's dossier tab as code-created
 * cards, each appended in order to PnlDossierTabHost. BuildPermitTabUi shows the permit status,
 * then the action buttons allowed for that status, an optional re-validation row and an editable
 * grid of ten spec fields. Every permit button sends all ten field values through
 * SubmitPermitActionAsync, so issue, complete, revoke, renew and save each carry the current
 * specs. BuildConcreteLogTabUi shows the log totals, one card per truck load with a delete button,
 * and an entry form handed to SubmitConcreteLogAsync. Both builders register their field grids in
 * _responsiveDossierGrids.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Controls.Overlays;

public partial class InspectionChecklistOverlayControl : UserControl
{
    private void BuildPermitTabUi(InspectionChecklistDetailDto chk, bool isConc)
    {
        // A missing permit or meta becomes an empty DTO, so the rest of the method can read
        // properties without null checks and the fields start from default values.
        var permit = chk.PourPermit ?? new InspectionPourPermitDto();
        var meta = permit.Meta ?? new InspectionPourPermitMetaDto();
        // A null status is treated as "none", and it is lowercased so every comparison below
        // matches regardless of the casing the DTO carries.
        var status = (permit.EffectiveStatus ?? "none").ToLowerInvariant();
        var profileTitle = permit.PermitProfile?.PermitTitle;
        // Falls back to a fixed title chosen by isConc when the profile or its title is absent.
        if (profileTitle == null)
        {
            profileTitle = (isConc ? "24-Hour Concrete Pour Permit" : "Work Release Clearance Permit");
        }

        var permitTitle = profileTitle;
        var card = MakeSectionCard();
        // Only active (green), expired or revoked (red) and used (blue) restyle the card. Any
        // other status keeps the look MakeSectionCard gives it.
        if (status == "active")
        {
            card.SetResourceReference(Border.BackgroundProperty, "Evtarel.Soft.GreenBg");
            card.SetResourceReference(Border.BorderBrushProperty, "Evtarel.Border.GreenSoft");
        }
        else if (status == "expired" || status == "revoked")
        {
            card.SetResourceReference(Border.BackgroundProperty, "Evtarel.Soft.RedBg");
            card.SetResourceReference(Border.BorderBrushProperty, "Evtarel.Soft.RedBorder");
        }
        else if (status == "used")
        {
            card.SetResourceReference(Border.BackgroundProperty, "Evtarel.Soft.BlueBg");
            card.SetResourceReference(Border.BorderBrushProperty, "Evtarel.Border.BlueSoft");
        }

        // Two columns: the status text takes the remaining width and the action buttons size to
        // their content on the right.
        var gridRow = new Grid();
        gridRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        gridRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var statusHost = new StackPanel();
        // For "none" the headline reads "<title> — Not Issued". Otherwise it shows the number and
        // the upper-cased status, e.g. status "active" with number P-7 gives "<title> · P-7
        // (ACTIVE)".
        var permitHeadline = new TextBlock
        {
            Text = status == "none" ? $"{permitTitle} — Not Issued" : $"{permitTitle} · {permit.PermitNumber} ({status.ToUpperInvariant()})",
            FontSize = 12.5,
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap
        };
        permitHeadline.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Text.Primary");
        statusHost.Children.Add(permitHeadline);

        // When there is no issue time, only RemainingLabel is shown. Otherwise issue time, expiry
        // and RemainingLabel are joined on one line.
        var permitWindowLine = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(permit.IssuedAtUtc7) ? permit.RemainingLabel : $"Issued: {permit.IssuedAtUtc7} · Expires: {permit.ExpiresAtUtc7} · {permit.RemainingLabel}",
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0)
        };
        permitWindowLine.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Text.Secondary");
        statusHost.Children.Add(permitWindowLine);
        Grid.SetColumn(statusHost, 0);
        gridRow.Children.Add(statusHost);

        var permitActions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        // All ten inputs are created before any button, because every click handler below closes
        // over these boxes and reads their Text when clicked, not when built.
        var (mlmupcPanel, mlmupcBox) = MakeDossierInput("MLMUPC Permit Ref (SD 224)", meta.MlmupcPermitRef);
        var (tioPanel, tioBox) = MakeDossierInput("Tech. Insp. License (SD 225)", meta.TioLicenseRef);
        var (wirPanel, wirBox) = MakeDossierInput("WIR / RFI Notice Ref", meta.WirRfiRef);
        // The same three spec boxes map to different meta fields depending on isConc, so a
        // concrete permit and a work permit fill different properties from one layout.
        var (spec1Panel, tbSpec1) = MakeDossierInput(isConc ? "Concrete Grade (e.g. C35)" : "Discipline & Technical Spec", isConc ? meta.ConcreteGrade : meta.DisciplineSpec);
        var (spec2Panel, tbSpec2) = MakeDossierInput(isConc ? "Design Slump (e.g. 125+-25mm)" : "Instrument Calib. Cert Ref", isConc ? meta.DesignSlumpMm : meta.InstrumentCalibRef);
        // The planned volume is formatted with the invariant culture, so 12.5 shows as "12.5" on
        // any locale, and a null volume shows an empty box.
        var (spec3Panel, tbSpec3) = MakeDossierInput(isConc ? "Planned Volume (m3)" : "Building Use (Living/Work/Mall/School/Play)", isConc ? (meta.PlannedVolumeM3?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "") : meta.BuildingUseType);
        // Both modes read the method box from PourMethod, and the first clearance box below reads
        // SurveyClearanceBy in both modes.
        var (methodPanel, tbMethod) = MakeDossierInput(isConc ? "Pour Method / RMC Plant" : "Execution / Test Method", meta.PourMethod);
        var (clr1Panel, tbClr1) = MakeDossierInput(isConc ? "Survey Clearance By" : "Primary QA/QC Clearance By", meta.SurveyClearanceBy);
        // For a work permit, SecondaryClearanceBy is preferred and MepClearanceBy fills in only
        // when it is blank. Concrete permits always use MepClearanceBy.
        var (clr2Panel, tbClr2) = MakeDossierInput(isConc ? "MEP Clearance By" : "Interface / MEP Clearance By", isConc ? meta.MepClearanceBy : (string.IsNullOrWhiteSpace(meta.SecondaryClearanceBy) ? meta.MepClearanceBy : meta.SecondaryClearanceBy));
        var (ctrlPanel, tbCtrl) = MakeDossierInput("Site Protection / Weather Contingency", meta.WeatherContingency);
        // Issuing is offered only when no permit exists or the last one was revoked. Expired and
        // used permits get no header buttons.
        if (status == "none" || status == "revoked")
        {
            var btnIssue = new Button
            {
                Height = 28,
                Padding = new Thickness(12, 0, 12, 0),
                Style = (Style)FindResource("GreenPillButtonStyle"),
                Content = new TextBlock { Text = "🛡 Issue " + (permit.PermitProfile?.ShortTabLabel ?? "Permit"), FontSize = 11, FontWeight = FontWeights.Bold }
            };
            // Sends action "issue" with a null reason, followed by the trimmed text of all ten
            // spec fields in a fixed order that every call in this file repeats.
            btnIssue.Click += async (_, __) => await SubmitPermitActionAsync(chk.Id, "issue", null, isConc, mlmupcBox.Text.Trim(), tioBox.Text.Trim(), wirBox.Text.Trim(), tbSpec1.Text.Trim(), tbSpec2.Text.Trim(), tbSpec3.Text.Trim(), tbMethod.Text.Trim(), tbClr1.Text.Trim(), tbClr2.Text.Trim(), tbCtrl.Text.Trim());
            permitActions.Children.Add(btnIssue);
        }
        // Complete and Revoke appear only while the permit is active. They send "completed" and
        // "revoked", and Complete is added first so it sits left of Revoke.
        if (status == "active")
        {
            var btnComp = new Button
            {
                Height = 28,
                Padding = new Thickness(11, 0, 11, 0),
                Margin = new Thickness(0, 0, 6, 0),
                Style = (Style)FindResource("BluePillButtonStyle"),
                Content = new TextBlock { Text = "✓ " + (permit.PermitProfile?.CompletedLabel ?? "Complete"), FontSize = 11, FontWeight = FontWeights.Bold }
            };
            btnComp.Click += async (_, __) => await SubmitPermitActionAsync(chk.Id, "completed", null, isConc, mlmupcBox.Text.Trim(), tioBox.Text.Trim(), wirBox.Text.Trim(), tbSpec1.Text.Trim(), tbSpec2.Text.Trim(), tbSpec3.Text.Trim(), tbMethod.Text.Trim(), tbClr1.Text.Trim(), tbClr2.Text.Trim(), tbCtrl.Text.Trim());

            var btnRev = new Button
            {
                Height = 28,
                Padding = new Thickness(10, 0, 10, 0),
                Style = (Style)FindResource("RedPillButtonStyle"),
                Content = new TextBlock { Text = "✕ Revoke", FontSize = 11, FontWeight = FontWeights.Bold }
            };
            btnRev.Click += async (_, __) => await SubmitPermitActionAsync(chk.Id, "revoked", null, isConc, mlmupcBox.Text.Trim(), tioBox.Text.Trim(), wirBox.Text.Trim(), tbSpec1.Text.Trim(), tbSpec2.Text.Trim(), tbSpec3.Text.Trim(), tbMethod.Text.Trim(), tbClr1.Text.Trim(), tbClr2.Text.Trim(), tbCtrl.Text.Trim());
            permitActions.Children.Add(btnComp);
            permitActions.Children.Add(btnRev);
        }
        Grid.SetColumn(permitActions, 1);
        gridRow.Children.Add(permitActions);
        card.Child = gridRow;
        PnlDossierTabHost.Children.Add(card);

        // Re-validation is offered for every issued state, including expired, used and revoked,
        // but not before the first issue.
        if (status != "none")
        {
            var revalCard = MakeSectionCard();
            var revalGrid = new Grid();
            revalGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            revalGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // MakeDossierInput is called here with only a label and no starting value, so the
            // reason box starts out empty.
            var (revalBox, tbReval) = MakeDossierInput("Re-validation reason (e.g. Rain delay; Hold Points re-checked)...");
            Grid.SetColumn(revalBox, 0);
            revalGrid.Children.Add(revalBox);
            var btnReval = new Button
            {
                Height = 30,
                Padding = new Thickness(12, 0, 12, 0),
                Margin = new Thickness(8, 0, 0, 0),
                Style = (Style)FindResource("PillButtonStyle"),
                Content = new TextBlock { Text = "\u21bb Re-Validate +24h", FontSize = 11, FontWeight = FontWeights.SemiBold }
            };
            // "renew" is the only action that passes a reason, the trimmed re-validation text. It
            // may be an empty string, and the spec fields are sent with it.
            btnReval.Click += async (_, __) => await SubmitPermitActionAsync(chk.Id, "renew", tbReval.Text.Trim(), isConc, mlmupcBox.Text.Trim(), tioBox.Text.Trim(), wirBox.Text.Trim(), tbSpec1.Text.Trim(), tbSpec2.Text.Trim(), tbSpec3.Text.Trim(), tbMethod.Text.Trim(), tbClr1.Text.Trim(), tbClr2.Text.Trim(), tbCtrl.Text.Trim());
            Grid.SetColumn(btnReval, 1);
            revalGrid.Children.Add(btnReval);
            revalCard.Child = revalGrid;
            PnlDossierTabHost.Children.Add(revalCard);
        }

        var metaCard = MakeSectionCard();
        var metaStack = new StackPanel();
        var metaHeader = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        metaHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        metaHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The title includes chk.Trade, so it reads differently per checklist trade.
        var metaTitle = new TextBlock { Text = $"MLMUPC Statutory & {chk.Trade} Dossier Specs", FontSize = 12, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        metaTitle.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Text.Primary");
        metaHeader.Children.Add(metaTitle);
        var btnSaveMeta = new Button
        {
            Height = 26,
            Padding = new Thickness(11, 0, 11, 0),
            Style = (Style)FindResource("BluePillButtonStyle"),
            Content = new TextBlock { Text = "💾 Save Specs", FontSize = 11, FontWeight = FontWeights.Bold }
        };
        // "save" sends the same ten fields as the status actions with a null reason, so specs can
        // be stored without changing the permit state.
        btnSaveMeta.Click += async (_, __) => await SubmitPermitActionAsync(chk.Id, "save", null, isConc, mlmupcBox.Text.Trim(), tioBox.Text.Trim(), wirBox.Text.Trim(), tbSpec1.Text.Trim(), tbSpec2.Text.Trim(), tbSpec3.Text.Trim(), tbMethod.Text.Trim(), tbClr1.Text.Trim(), tbClr2.Text.Trim(), tbCtrl.Text.Trim());
        Grid.SetColumn(btnSaveMeta, 1);
        metaHeader.Children.Add(btnSaveMeta);
        metaStack.Children.Add(metaHeader);

        // The grid starts with the column count from ResolveDossierGridColumns. It is also added
        // to _responsiveDossierGrids, the collection shared with the concrete form grid below.
        var metaGrid = new UniformGrid { Columns = ResolveDossierGridColumns() };
        _responsiveDossierGrids.Add(metaGrid);
        // The fixed order of this array sets the reading order of the fields in the grid, filled
        // row by row.
        foreach (var inputPanel in new[] { mlmupcPanel, tioPanel, wirPanel, spec1Panel, spec2Panel, spec3Panel, methodPanel, clr1Panel, clr2Panel, ctrlPanel })
        {
            // Right and bottom margins on each wrapper space the cells apart without adding
            // padding inside the input panels.
            var wrapper = new Border { Margin = new Thickness(0, 0, 6, 6) };
            wrapper.Child = inputPanel;
            metaGrid.Children.Add(wrapper);
        }
        metaStack.Children.Add(metaGrid);
        metaCard.Child = metaStack;
        PnlDossierTabHost.Children.Add(metaCard);
    }

    private void BuildConcreteLogTabUi(InspectionChecklistDetailDto chk)
    {
        // Null logs or summary become empty objects, so the tab still shows a totals card and the
        // entry form with no load rows.
        var logs = chk.ConcreteLogs ?? new List<InspectionConcreteLogDto>();
        var sum = chk.ConcreteLogSummary ?? new InspectionConcreteLogSummaryDto();
        var headerCard = MakeSectionCard();
        // Volume is shown to one decimal (16.04 becomes "16.0"). A missing maximum temperature
        // shows "-" instead of a number.
        var aggText = new TextBlock
        {
            Text = $"Loads: {sum.TotalLoads}  ·  Volume: {sum.TotalVolumeM3:F1} m³  ·  Max Temp: {(sum.MaxTempC.HasValue ? $"{sum.MaxTempC:F1} °C" : "-")}  ·  Cube Sets: {sum.CubeSetCount}  ·  Flags: {sum.FlaggedLoads}",
            FontSize = 11.5,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        aggText.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Text.Primary");
        headerCard.Child = aggText;
        PnlDossierTabHost.Children.Add(headerCard);

        foreach (var r in logs)
        {
            var rowCard = MakeSectionCard();
            // Non-compliant loads get the same red styling as an expired or revoked permit card,
            // so flagged trucks stand out in the list.
            if (!r.IsCompliant)
            {
                rowCard.SetResourceReference(Border.BackgroundProperty, "Evtarel.Soft.RedBg");
                rowCard.SetResourceReference(Border.BorderBrushProperty, "Evtarel.Soft.RedBorder");
            }
            var rowGrid = new Grid();
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            
            var txtStack = new StackPanel();
            // Load number, ticket, plate, grade, volume and the upper-cased verdict form the
            // headline. A null volume prints "-", as do the nullable slump and temperature below.
            var mainLbl = new TextBlock
            {
                Text = $"#{r.LoadNo} · Ticket {r.TicketNo} ({r.TruckPlate}) · {r.ConcreteGrade} · {(r.VolumeM3?.ToString("F1") ?? "-")} m³ · Verdict: {r.Verdict.ToUpperInvariant()}",
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                TextWrapping = TextWrapping.Wrap
            };
            mainLbl.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Text.Primary");
            txtStack.Children.Add(mainLbl);
            
            // With no flags the row shows the compliant text. Otherwise the flags are joined with
            // "; " behind a warning mark, e.g. two flags give "⚠ A; B".
            var compSummary = r.ComplianceFlags.Count > 0 ? "⚠ " + string.Join("; ", r.ComplianceFlags) : "✓ ACI 305R / ASTM C94 Compliant";
            var subLbl = new TextBlock
            {
                Text = $"Batch {r.BatchTime} · Pour {r.PourStartTime}-{r.PourEndTime} · Slump {(r.SlumpMm?.ToString("F0") ?? "-")} mm · Temp {(r.ConcreteTempC?.ToString("F1") ?? "-")}°C · Water +{r.WaterAddedL:F0}L · Cube {r.CubeSetId} · {compSummary}",
                FontSize = 10.8,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0)
            };
            subLbl.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Text.Secondary");
            txtStack.Children.Add(subLbl);
            Grid.SetColumn(txtStack, 0);
            rowGrid.Children.Add(txtStack);
            var delBtn = new Button
            {
                Height = 24,
                Padding = new Thickness(8, 0, 8, 0),
                Style = (Style)FindResource("RedPillButtonStyle"),
                Content = new TextBlock { Text = "✕", FontSize = 10.5, FontWeight = FontWeights.Bold }
            };
            // The row id is copied into a local that the delete handler captures, so each button
            // deletes its own load together with the checklist id.
            int capId = r.Id;
            delBtn.Click += async (_, __) => await DeleteConcreteLogAsync(chk.Id, capId);
            Grid.SetColumn(delBtn, 1);
            rowGrid.Children.Add(delBtn);
            rowCard.Child = rowGrid;
            PnlDossierTabHost.Children.Add(rowCard);
        }

        var addCard = MakeSectionCard();
        var addStack = new StackPanel();
        var addTitle = new TextBlock { Text = "+ Log Ready-Mix Truck Batch (ACI 305R / ASTM C94)", FontSize = 12, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap };
        addTitle.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Text.Primary");
        addStack.Children.Add(addTitle);

        // The label marks the ticket as required, but nothing here checks the values. Every field
        // goes to SubmitConcreteLogAsync as a trimmed string, and parsing is left to that method.
        var (tktP, tTkt) = MakeDossierInput("Ticket No.* (e.g. CM-88412)");
        var (pltP, tPlt) = MakeDossierInput("Truck Plate (e.g. 3A-4521)");
        var (grdP, tGrd) = MakeDossierInput("Grade (e.g. C35)");
        var (volP, tVol) = MakeDossierInput("Vol m3 (e.g. 8.0)");
        var (batP, tBat) = MakeDossierInput("Batch HH:MM (08:10)");
        var (endP, tEnd) = MakeDossierInput("Pour End HH:MM (09:05)");
        var (smpP, tSmp) = MakeDossierInput("Slump mm (130)");
        var (tmpP, tTmp) = MakeDossierInput("Conc Temp °C (<=35)");
        var (watP, tWat) = MakeDossierInput("Site Water L (0)");
        var (cubP, tCub) = MakeDossierInput("Cube Set ID (CS-GF-01)");

        // This grid joins _responsiveDossierGrids like the spec grid, so both field grids share
        // the same column setting.
        var grid5 = new UniformGrid { Columns = ResolveDossierGridColumns() };
        _responsiveDossierGrids.Add(grid5);
        // The array order matches the argument order of the add call below, except that the boxes
        // are named separately there.
        foreach (var item in new[] { tktP, pltP, grdP, volP, batP, endP, smpP, tmpP, watP, cubP })
        {
            var wrap = new Border { Margin = new Thickness(0, 0, 6, 6) };
            wrap.Child = item;
            grid5.Children.Add(wrap);
        }
        addStack.Children.Add(grid5);

        var btnAdd = new Button
        {
            Height = 28,
            Padding = new Thickness(14, 0, 14, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            Style = (Style)FindResource("BluePillButtonStyle"),
            Content = new TextBlock { Text = "+ Add Truck Load", FontSize = 11, FontWeight = FontWeights.Bold }
        };
        // Texts are read when clicked and passed in the order ticket, plate, grade, volume, batch,
        // pour end, slump, temperature, water, cube set.
        btnAdd.Click += async (_, __) => await SubmitConcreteLogAsync(chk.Id, tTkt.Text.Trim(), tPlt.Text.Trim(), tGrd.Text.Trim(), tVol.Text.Trim(), tBat.Text.Trim(), tEnd.Text.Trim(), tSmp.Text.Trim(), tTmp.Text.Trim(), tWat.Text.Trim(), tCub.Text.Trim());
        addStack.Children.Add(btnAdd);
        addCard.Child = addStack;
        PnlDossierTabHost.Children.Add(addCard);
    }

    /// <summary>
    /// Raised by the field-tests card's switch button; the constructor subscribes the control's own
    /// tab switch to it.
    /// </summary>
    public event Action<string>? TabRequested;

    /// <summary>
    /// One path for the five permit buttons. "issue" and "save" send the ten spec fields (the three
    /// spec boxes and the second clearance fill the concrete or the work-permit fields, validity 24
    /// hours); "completed" sets the status "used", "revoked" revokes with a fixed remark, and "renew"
    /// re-validates for 24 hours with the typed reason (at least 3 characters). On success the
    /// returned checklist replaces the active one and the view is redrawn.
    /// </summary>
    private Task SubmitPermitActionAsync(int checklistId, string action, string? reason, bool isConc, string mlmupc, string tio, string wir, string spec1, string spec2, string spec3, string method, string clr1, string clr2, string ctrl)
    {
        var meta = new IssuePourPermitRequest
        {
            ValidityHours = 24,
            MlmupcPermitRef = mlmupc,
            TioLicenseRef = tio,
            WirRfiRef = wir,
            ConcreteGrade = isConc ? spec1 : null,
            DesignSlumpMm = isConc ? spec2 : null,
            PlannedVolumeM3 = isConc ? ParseNullableDouble(spec3) : null,
            DisciplineSpec = !isConc ? spec1 : null,
            InstrumentCalibRef = !isConc ? spec2 : null,
            BuildingUseType = !isConc ? spec3 : null,
            PourMethod = method,
            SurveyClearanceBy = clr1,
            MepClearanceBy = isConc ? clr2 : null,
            SecondaryClearanceBy = !isConc ? clr2 : null,
            WeatherContingency = ctrl,
        };
        return RunOverlayAsync(async () =>
        {
            (bool Ok, InspectionChecklistDetailDto? Detail, string Error) res;
            string done;
            switch (action)
            {
                case "issue":
                    res = await _api.IssuePourPermitAsync(checklistId, meta);
                    done = "Issued 24h permit " + res.Detail?.PourPermit?.PermitNumber;
                    break;
                case "completed":
                    res = await _api.UpdatePourPermitStatusAsync(checklistId, new UpdatePourPermitStatusRequest { Status = "used" });
                    done = "Permit marked completed";
                    break;
                case "revoked":
                    res = await _api.UpdatePourPermitStatusAsync(checklistId, new UpdatePourPermitStatusRequest { Status = "revoked", Remarks = "Revoked on site" });
                    done = "Permit revoked";
                    break;
                case "renew":
                    if ((reason ?? string.Empty).Length < 3)
                    {
                        ToastRequested?.Invoke("Enter a re-validation reason (>= 3 chars).", true);
                        return;
                    }
                    res = await _api.RevalidatePourPermitAsync(checklistId, new RevalidatePourPermitRequest { Reason = reason, ValidityHours = 24 });
                    done = "Permit re-validated for +24h";
                    break;
                default:
                    res = await _api.UpdateDossierMetaAsync(checklistId, meta);
                    done = "Saved MLMUPC dossier specifications";
                    break;
            }
            if (!res.Ok || res.Detail == null)
            {
                ToastRequested?.Invoke(res.Error, true);
                return;
            }
            _activeChecklist = res.Detail;
            ToastRequested?.Invoke(done, false);
            RenderDetailView();
        }, "PermitAction:" + action);
    }

    /// <summary>
    /// Logs one ready-mix truck load. Only the ticket number is required; blank or unreadable
    /// numbers go as null, and site water defaults to 0.
    /// </summary>
    private Task SubmitConcreteLogAsync(int checklistId, string ticketNo, string truckPlate, string grade, string volume, string batchTime, string pourEndTime, string slump, string tempC, string waterL, string cubeSetId)
    {
        if (string.IsNullOrWhiteSpace(ticketNo))
        {
            ToastRequested?.Invoke("Ticket No. is required.", true);
            return Task.CompletedTask;
        }
        return RunOverlayAsync(async () =>
        {
            var (ok, detail, error) = await _api.AddConcreteLogAsync(checklistId, new CreateConcreteLogRequest
            {
                TicketNo = ticketNo,
                TruckPlate = truckPlate,
                ConcreteGrade = grade,
                VolumeM3 = ParseNullableDouble(volume),
                BatchTime = batchTime,
                PourEndTime = pourEndTime,
                SlumpMm = ParseNullableDouble(slump),
                ConcreteTempC = ParseNullableDouble(tempC),
                WaterAddedL = ParseNullableDouble(waterL) ?? 0,
                CubeSetId = cubeSetId
            });
            if (!ok || detail == null)
            {
                ToastRequested?.Invoke(error, true);
                return;
            }
            _activeChecklist = detail;
            ToastRequested?.Invoke("Truck batch logged", false);
            RenderDetailView();
        }, "BtnAddConcreteLog");
    }

    /// <summary>Deletes one truck load; on success the view is redrawn from the returned checklist, without a toast.</summary>
    private Task DeleteConcreteLogAsync(int checklistId, int logId) =>
        RunOverlayAsync(async () =>
        {
            var (ok, detail, error) = await _api.DeleteConcreteLogAsync(checklistId, logId);
            if (!ok || detail == null)
            {
                ToastRequested?.Invoke(error, true);
                return;
            }
            _activeChecklist = detail;
            RenderDetailView();
        }, "BtnDeleteConcreteLog");

    /// <summary>Blank or non-numeric text (invariant culture) gives null.</summary>
    internal static double? ParseNullableDouble(string? s) =>
        double.TryParse((s ?? string.Empty).Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : null;
}
