/*
 * Builds and shows a modal pour-ready permit dialog for the open checklist, in code rather than
 * markup. Whether the checklist counts as concrete decides the form labels and which request
 * fields the shared text boxes fill. BuildRequest reads the boxes at click time, so both issuing
 * and the metadata save send whatever is on screen then. Issuing recomputes the checklist's items,
 * stats and status and redraws the detail view, while saving metadata replaces the open checklist
 * with the server's copy. ParseNullableDouble turns the optional volume text into a number or
 * null.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Controls.Overlays
{
    /// <summary>
    /// Dossier tab chrome: per-checklist admin operations that happen after the inspector
    /// has walked the job (pour-permit issuance, dossier metadata edit), kept separate from
    /// the per-checkpoint pass/fail/note pathway used during the actual inspection.
    /// </summary>
    public partial class InspectionChecklistOverlayControl
    {
        #region Dossier detail view
        private void BtnIssuePour_Click(object sender, RoutedEventArgs e)
        {
            // Needs an open checklist. It is captured in chk so the dialog's actions keep working
            // on it even if _activeChecklist changes.
            if (_activeChecklist == null)
                return;
            var (ck, un) = ResolveSessionCredentials();
            var chk = _activeChecklist;
            // Counts as concrete when the division is "concrete" ignoring case or TemplateId is 3.
            // This one flag picks the labels, the request fields and which API argument receives
            // the request.
            var isConc = string.Equals(_activeChecklist.Division, "concrete", StringComparison.OrdinalIgnoreCase)
                         || _activeChecklist.TemplateId == 3;

            var win = new Window
            {
                Title = "Issue Pour-Ready Permit",
                Width = 560,
                MaxWidth = 600,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = (System.Windows.Media.Brush)FindResource("ChecklistShellPanelBg"),
            };

            var tbMlmupc = new TextBox { Height = 30, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(10, 0, 10, 0) };
            var tbTio = new TextBox { Height = 30, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(10, 0, 10, 0) };
            var tbWir = new TextBox { Height = 30, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(10, 0, 10, 0) };

            var tbSpec1 = new TextBox { Height = 30, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(10, 0, 10, 0) };
            var tbSpec2 = new TextBox { Height = 30, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(10, 0, 10, 0) };
            var tbSpec3 = new TextBox { Height = 30, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(10, 0, 10, 0) };

            var tbMethod = new TextBox { Height = 30, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(10, 0, 10, 0) };
            var tbClr1 = new TextBox { Height = 30, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(10, 0, 10, 0) };
            var tbClr2 = new TextBox { Height = 30, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(10, 0, 10, 0) };
            var tbCtrl = new TextBox { Height = 30, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(10, 0, 10, 0) };

            // These TextBox objects only hold label text for AddField and are never added to the
            // form.
            TextBox specLabel1 = null!;
            TextBox specLabel2 = null!;
            TextBox specLabel3 = null!;
            TextBox clrLabel1 = null!;
            TextBox clrLabel2 = null!;

            var panel = new StackPanel { Margin = new Thickness(24) };

            // Adds a styled label and then its box to the form panel, so field order follows call
            // order.
            void AddField(string lbl, TextBox tb)
            {
                panel.Children.Add(new TextBlock
                {
                    Text = lbl,
                    Style = (Style)FindResource("ChecklistMetaFieldLabel"),
                    Margin = new Thickness(0, 0, 0, 4),
                });
                panel.Children.Add(tb);
            }

            TextBox? inspLocBox = null;

            panel.Children.Add(new TextBlock
            {
                Text = isConc ? "Concrete Structure Zone" : "Inspection Location / Level",
                Style = (Style)FindResource("ChecklistMetaFieldLabel"),
                Margin = new Thickness(0, 0, 0, 4),
            });
            // Prefilled from the checklist's location, or empty when it has none.
            inspLocBox = new TextBox
            {
                Height = 30,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(10, 0, 10, 0),
                Text = _activeChecklist.InspectionLocation ?? "",
            };
            panel.Children.Add(inspLocBox);

            // The same three spec boxes and second clearance box get different labels; concrete
            // asks for grade, slump and volume.
            if (isConc)
            {
                clrLabel2 = new TextBox { Text = "MEP Initial (Optional)" };
                specLabel1 = new TextBox { Text = "Grade (e.g. 35 MPa)" };
                specLabel2 = new TextBox { Text = "Slump (mm)" };
                specLabel3 = new TextBox { Text = "Volume (m³)" };
                clrLabel1 = new TextBox { Text = "Survey Verification By *" };
            }
            else
            {
                clrLabel2 = new TextBox { Text = "Correction Proof File (Optional)" };
                specLabel1 = new TextBox { Text = "Kitchen/Laundry/Linen Spec ref" };
                specLabel2 = new TextBox { Text = "Instrument Calib. File" };
                specLabel3 = new TextBox { Text = "Occupancy Class / Off Site code" };
                clrLabel1 = new TextBox { Text = "Survey Verification By *" };
            }

            AddField(specLabel1.Text, tbSpec1);
            AddField(specLabel2.Text, tbSpec2);
            AddField(specLabel3.Text, tbSpec3);

            AddField("Installation Or Application Method *", tbMethod);
            AddField(clrLabel1.Text, tbClr1);
            AddField(clrLabel2.Text, tbClr2);
            AddField("Contingency Plans *", tbCtrl);

            // The approval, licence and run references come last in the form.
            AddField("MLMUPC Approval File/Ref *", tbMlmupc);
            AddField("Tacticstand Insp Licence Ref *", tbTio);
            AddField("WIR Or RFI Run Ref *", tbWir);

            var grdGlobal = new Grid { Margin = new Thickness(24), VerticalAlignment = VerticalAlignment.Stretch };
            grdGlobal.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grdGlobal.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // The form sits in a scroll viewer that fills the space above the footer and scrolls
            // vertically when needed.
            var svScr = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = panel };

            grdGlobal.Children.Add(svScr);

            // Footer grid. After all the width changes below, columns 0 to 2 are star-sized, with
            // columns 0 and 2 at least 120 wide and column 1 at most 385; column 3 is auto-sized
            // between 120 and 140.
            var grdBottom = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch, Height = 50 };

            grdBottom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grdBottom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grdBottom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grdBottom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grdBottom.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
            grdBottom.ColumnDefinitions[2].Width = new GridLength(1, GridUnitType.Star);

            grdBottom.ColumnDefinitions[0].MinWidth = 120;
            grdBottom.ColumnDefinitions[2].MinWidth = 120;
            grdBottom.ColumnDefinitions[3].MinWidth = 120;
            grdBottom.ColumnDefinitions[3].MaxWidth = 140;

            grdBottom.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
            grdBottom.ColumnDefinitions[2].Width = new GridLength(1, GridUnitType.Star);
            grdBottom.ColumnDefinitions[3].MaxWidth = 140;

            // Shows the local generation time as year-month-day followed by 12-hour time with
            // AM/PM.
            var l1 = new TextBlock
            {
                Foreground = (System.Windows.Media.Brush)FindResource("ChecklistMetaFg"),
                Padding = new Thickness(0, 14, 0, 0),
                Text = "Generated on: " + DateTime.Now.ToString("yyyy-MM-dd h:mm:ss tt"),
            };
            grdBottom.Children.Add(l1);
            grdBottom.ColumnDefinitions[1].MaxWidth = 385;
            l1.Padding = new Thickness(20, 14, 0, 0);
            Grid.SetColumn(l1, 1);
            var ly1 = new TextBlock
            {
                Foreground = (System.Windows.Media.Brush)FindResource("ChecklistMetaFg"),
                Padding = new Thickness(0, 14, 0, 0),
                Text = "Sign-off: (to be determined)",
            };
            grdBottom.Children.Add(ly1);
            ly1.Padding = new Thickness(20, 14, 0, 0);

            Grid.SetColumn(ly1, 2);

            // Footer order: Issue permit in column 0, generation time in 1, sign-off text in 2,
            // Cancel in 3.
            var bCancl = new Button { Content = "Cancel", MinWidth = 100, Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(0, 0, 8, 0) };
            bCancl.Click += (_, _) => win.Close();

            grdGlobal.Children.Add(grdBottom);
            Grid.SetRow(grdBottom, 1);
            grdBottom.Children.Add(bCancl);
            Grid.SetColumn(bCancl, 3);

            var btnIssue = new Button { Content = "Issue permit", MinWidth = 100, Padding = new Thickness(8, 4, 8, 4), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(8, 0, 0, 0) };
            grdBottom.Children.Add(btnIssue);
            Grid.SetColumn(btnIssue, 0);

            // Runs at click time, not when the dialog opens. Shared fields are trimmed strings.
            // The spec boxes and second clearance box fill either the concrete fields or the other
            // discipline's fields, leaving the other set null, and validity is fixed at 24 hours.
            IssuePourPermitRequest BuildRequest() => new IssuePourPermitRequest
            {
                ValidityHours = 24,
                MlmupcPermitRef = (tbMlmupc.Text ?? "").Trim(),
                TioLicenseRef = (tbTio.Text ?? "").Trim(),
                WirRfiRef = (tbWir.Text ?? "").Trim(),
                ConcreteGrade = isConc ? (tbSpec1.Text ?? "").Trim() : null,
                DesignSlumpMm = isConc ? (tbSpec2.Text ?? "").Trim() : null,
                PlannedVolumeM3 = isConc ? ParseNullableDouble(tbSpec3.Text) : null,
                DisciplineSpec = !isConc ? (tbSpec1.Text ?? "").Trim() : null,
                InstrumentCalibRef = !isConc ? (tbSpec2.Text ?? "").Trim() : null,
                BuildingUseType = !isConc ? (tbSpec3.Text ?? "").Trim() : null,
                PourMethod = (tbMethod.Text ?? "").Trim(),
                SurveyClearanceBy = (tbClr1.Text ?? "").Trim(),
                MepClearanceBy = isConc ? (tbClr2.Text ?? "").Trim() : null,
                SecondaryClearanceBy = !isConc ? (tbClr2.Text ?? "").Trim() : null,
                WeatherContingency = (tbCtrl.Text ?? "").Trim(),
            };

            async Task IssuePermitAsync()
            {
                var pourReq = BuildRequest();

                // The request goes in the second argument for concrete and in the third otherwise,
                // with null in the unused slot.
                var res = await _api.IssuePourReadyPermitAsync(

                    chk.Id,

                    isConc ? pourReq : null,

                    !isConc ? pourReq : null,

                    ck,
                    un);

                // Success needs a response with ValidUntil set. Items are then deserialized from
                // chk, and stats and status are recomputed from them before the detail view is
                // redrawn.
                if (res != null && res.ValidUntil != null)
                {
                    chk.Items = ChecklistItemDtoBackendSerializer.DeserializeItemsList(chk);
                    chk.Stats = InspectionChecklistLogic.ComputeStats(chk.Items);
                    chk.Status = InspectionChecklistLogic.ComputeStatus(chk.Stats, chk.Status);

                    _activeChecklist = chk;

                    win.Close();
                    RenderDetailView();
                    ProjectChecklistPillMarkOnRoom();
                    return;
                }

                // Any other outcome keeps the dialog open and shows an error toast.
                ToastRequested?.Invoke("Could not issue permit. Ensure approval fields are filled.", true);
            }

            async Task SaveMetaAsync()
            {
                // Reuses the same request. On failure the returned error text is toasted; on
                // success the server's detail replaces the open checklist. The dialog stays open
                // either way.
                var (ok, detail, err) = await _api.UpdateDossierMetaAsync(chk.Id, BuildRequest(), default);
                if (!ok || detail == null)
                {
                    ToastRequested?.Invoke(err, true);
                    return;
                }

                _activeChecklist = detail;
                chk = detail;
                ToastRequested?.Invoke("Saved MLMUPC dossier specifications", false);
                RenderDetailView();
            }

            // Issuing goes through RunOverlayAsync with a label; the save button below calls
            // SaveMetaAsync directly.
            btnIssue.Click += (_, _) => RunOverlayAsync(IssuePermitAsync, "IssuePourPermit");

            var btnSaveMeta = new Button
            {
                Content = "Save dossier metadata",
                Style = (Style)FindResource("ChecklistTaskDetailHeaderGhostBtn"),
                Margin = new Thickness(0, 12, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
            };

            btnSaveMeta.Click += async (_, _) =>
            {
                await SaveMetaAsync();
            };

            // In snapshot preview the metadata save button is hidden, and the last child already
            // in the form is collapsed if it is a StackPanel.
            if (_isSnapshotPreview)
            {
                btnSaveMeta.Visibility = Visibility.Collapsed;
                var spBottom = panel.Children[^1] as FrameworkElement;
                if (spBottom is StackPanel sp)
                    sp.Visibility = Visibility.Collapsed;
            }

            // Added last so it sits below all the fields.
            panel.Children.Add(btnSaveMeta);

            win.Content = grdGlobal;
            // ShowDialog blocks this handler until the window closes.
            win.ShowDialog();
        }

        #endregion

        /// <summary>
        /// Numeric parse helper for the optional MLMUPC permit fields. Returns null when the input
        /// is blank (so the server can default or omit) or when it isn't a valid double.
        /// </summary>
        internal static double? ParseNullableDouble(string? s)
        {
            // Blank input fails the parse and returns null. Float style with invariant culture
            // allows a sign, a decimal point and an exponent but no thousands separator: "12.5"
            // gives 12.5, "1e3" gives 1000, and "12,5" gives null.
            var t = (s ?? "").Trim();
            if (!double.TryParse(t, System.Globalization.NumberStyles.Float,
                                 System.Globalization.CultureInfo.InvariantCulture, out var d))
                return null;
            return d;
        }
    }
}
