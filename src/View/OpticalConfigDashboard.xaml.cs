/*
 * Backs the optical dashboard page. It reads the plugin settings through OpticalConfigService,
 * queries optical estimations and optometrists with Dapper on fresh connections from DBHelper, and
 * writes edits back. RefreshAll runs on Loaded and on Refresh, and loads settings first because
 * the service-charge item picker selects against the loaded _config. The lab-job list is
 * re-queried on every filter change, while the summary counts come from the unfiltered query. The
 * optometrist form shares _editingBrokerId with the grid selection: zero means the next save
 * inserts a new Brokerage row, and a positive Id means save updates that row and Delete
 * soft-deletes it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Dapper;
using Newtonsoft.Json;
using OpticalPlugin.Data;

namespace OpticalPlugin.View
{
    public partial class OpticalConfigDashboard : System.Windows.Controls.Page
    {
        // Kept non-null until the configuration has been loaded.
        private OpticalPlugin.Data.OpticalPluginConfig _config = new OpticalPlugin.Data.OpticalPluginConfig();

        /// <summary>
        /// Fixed choices for the brokerage type combo. The Id is what gets written to
        /// Brokerage.Type_Id, and TypeDisplay maps stored values back to these same labels.
        /// </summary>
        private static readonly List<BrokerageTypeItem> BrokerageTypes = new List<BrokerageTypeItem>
        {
            new BrokerageTypeItem { Id = 1, Label = "Percentage on Bill" },
            new BrokerageTypeItem { Id = 2, Label = "Fixed Amount" },
            new BrokerageTypeItem { Id = 3, Label = "Per Quantity" },
        };

        /// <summary>
        /// Id of the Brokerage row loaded into the form, or 0 when the form describes a new
        /// optometrist. It decides insert versus update on save and whether Delete is enabled.
        /// </summary>
        private long _editingBrokerId;

        public OpticalConfigDashboard()
        {
            InitializeComponent();
            // The items source is set before the selected value so that value 1 can be matched to
            // an item. Later code reads SelectedValue as an int, the type of BrokerageTypeItem.Id.
            CmbOptomType.ItemsSource = BrokerageTypes;
            CmbOptomType.SelectedValue = 1;
            // Data is loaded on Loaded rather than in the constructor, and from then on the
            // IsLoaded guards in the filter handlers pass. WPF raises Loaded again each time the
            // page is shown, which reloads everything.
            Loaded += (s, e) => RefreshAll();
        }

        private void RefreshAll()
        {
            // Settings go first because LoadConfig also fills the service-charge item picker,
            // whose selection reads _config.
            LoadConfig();
            LoadJobs();
            LoadOptometrists();
        }

        private void LoadConfig()
        {
            try
            {
                // If Load throws, _config keeps its previous instance and the item picker is not
                // refilled, since LoadServiceChargeItems is skipped along with the rest of the
                // block.
                _config = OpticalConfigService.Load(Helper.DBHelper.Instance.DBCompanyNamePath);
                TxtLeadDays.Text = _config.DefaultDeliveryLeadDays.ToString();
                TxtRecallMonths.Text = _config.DefaultRecallMonths.ToString();
                TxtWarrantyDays.Text = _config.DefaultWarrantyDays.ToString();
                TxtRecheckDays.Text = _config.PowerRecheckDays.ToString();
                // Format 0.## drops trailing zeros, so 25.50 shows as 25.5 and 40 shows as 40.
                TxtDefaultServiceCharge.Text = _config.DefaultServiceCharge.ToString("0.##");
                // A null list shows as an empty box. The joined text is what SplitCsv parses back
                // on save.
                TxtExternalLabs.Text = string.Join(", ", _config.ExternalLabs ?? new List<string>());
                TxtLensCoatings.Text = string.Join(", ", _config.LensCoatings ?? new List<string>());
                LoadServiceChargeItems();
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "Could not load optical configuration: " + ex.Message;
            }
        }

        private void LoadServiceChargeItems()
        {
            // The placeholder with Id 0 is always present, so the picker has a valid choice even
            // when the item query fails or returns nothing.
            var items = new List<ServiceItemOption>
            {
                new ServiceItemOption { Id = 0, name = "-- None / Auto-Match --" }
            };
            try
            {
                var cs = Helper.DBHelper.Instance.ConnectionString;
                if (!string.IsNullOrWhiteSpace(cs))
                {
                    using (var cn = Helper.DBHelper.Instance.GetNewConnection())
                    {
                        if (cn.State != ConnectionState.Open) cn.Open();
                        // Rows with a null is_deleted count as live, the same soft-delete rule the
                        // Brokerage queries use.
                        var rows = cn.Query<ServiceItemOption>(
                            "SELECT Id, name FROM Items WHERE is_deleted = 0 OR is_deleted IS NULL ORDER BY name;"
                        ).ToList();
                        items.AddRange(rows);
                    }
                }
            }
            catch { /* non-fatal */ }

            CmbServiceChargeItem.ItemsSource = items;

            // Selection falls through three steps: a stored Id that exists in the list, then a
            // case-insensitive match on the stored name, then the placeholder. For example, Id 0
            // with the name "Fitting" selects an item named "FITTING" if one exists.
            if (_config.ServiceChargeItemId > 0 && items.Any(o => o.Id == _config.ServiceChargeItemId))
            {
                CmbServiceChargeItem.SelectedValue = _config.ServiceChargeItemId;
            }
            else if (!string.IsNullOrWhiteSpace(_config.ServiceChargeItemName))
            {
                var match = items.FirstOrDefault(o =>
                    string.Equals(o.name, _config.ServiceChargeItemName, StringComparison.OrdinalIgnoreCase));
                // The literal 0L keeps the selected value the same long type as the Id property.
                CmbServiceChargeItem.SelectedValue = match?.Id ?? 0L;
            }
            else
            {
                CmbServiceChargeItem.SelectedValue = 0L;
            }
        }

        // ------------------------------------------------------------------ //
        //  Lab jobs                                                            //
        // ------------------------------------------------------------------ //

        private class OpticalJobRow
        {
            /// <summary>
            /// Dapper maps query columns to these properties by name; Id is filled from rowid
            /// through the AS alias in LoadJobs.
            /// </summary>
            public long Id { get; set; }
            public string bill_no { get; set; }
            public DateTime? bill_dt { get; set; }
            public string splFld2 { get; set; }
            public string fld1 { get; set; }
            public string fld2 { get; set; }
            public string fld6 { get; set; }
            public string fld10 { get; set; }
            public decimal net_amount { get; set; }
            public long Loc_Id { get; set; }
            public string sales_bill_no { get; set; }
            public DateTime? sales_bill_dt { get; set; }

            /// <summary>
            /// A job counts as billed only when sales_bill_no holds something other than blank or
            /// the text "0". Every KPI, every filter and the Bill button rely on this test.
            /// </summary>
            public bool IsBilled =>
                !string.IsNullOrWhiteSpace(sales_bill_no) &&
                sales_bill_no != "0";

            public string SalesBillDisplay => IsBilled ? sales_bill_no : "—";

            public string OdDistanceDisplay => FormatEyeDisplay(isOd: true);

            public string OsDistanceDisplay => FormatEyeDisplay(isOd: false);

            public string PatientOptomDisplay => FormatPatientOptomDisplay();

            /// <summary>
            /// The Bill button is collapsed for billed jobs and for the status Cancelled in any
            /// letter case, so only open jobs can be handed to billing.
            /// </summary>
            public System.Windows.Visibility BillButtonVisibility =>
                (IsBilled || string.Equals(splFld2, OpticalFieldMap.StatusCancelled, StringComparison.OrdinalIgnoreCase))
                    ? System.Windows.Visibility.Collapsed
                    : System.Windows.Visibility.Visible;

            // OD = Right Eye, OS = Left Eye. Prefer fld10 (full JSON): SPH / CYL × AXIS / VA.
            private string FormatEyeDisplay(bool isOd)
            {
                // When fld10 JSON has an entry for the requested eye, that result is returned even
                // if every value is blank, and the cell then shows a dash. The pipe-separated
                // fld1/fld2 text is used only when fld10 is blank, fails to parse, or lacks that
                // eye.
                if (!string.IsNullOrWhiteSpace(fld10))
                {
                    try
                    {
                        dynamic p = JsonConvert.DeserializeObject<dynamic>(fld10);
                        // With Newtonsoft dynamic objects a missing property reads as null, so an
                        // absent eye block falls through to the header strings below.
                        dynamic eye = isOd ? p.OdDistance : p.OsDistance;

                        if (eye != null)
                        {
                            string sph = FormatPower((string)eye.Sph);
                            string cyl = FormatPower((string)eye.Cyl);
                            // A trailing degree sign is removed before one is added back, so both
                            // "90" and "90°" give "90°". A dash means no value.
                            string axisRaw = ((string)eye.Axis ?? string.Empty).Trim().TrimEnd('°');
                            string axis = !string.IsNullOrEmpty(axisRaw) && axisRaw != "-" ? axisRaw + "°" : null;
                            string va = ((string)eye.Va ?? string.Empty).Trim();
                            va = !string.IsNullOrEmpty(va) && va != "-" ? va : null;

                            var parts = new List<string>();
                            if (sph != null) parts.Add($"SPH {sph}");
                            // Cylinder and axis are shown together, and an axis without a cylinder
                            // is still shown alone as AX. Example: Sph "-1.25", Cyl "-0.5", Axis
                            // "180" and Va "6/9" give "SPH -1.25 / CYL -0.50 × 180° / VA 6/9".
                            if (cyl != null)
                                parts.Add(axis != null ? $"CYL {cyl} × {axis}" : $"CYL {cyl}");
                            else if (axis != null)
                                parts.Add($"AX {axis}");
                            if (va != null) parts.Add($"VA {va}");

                            return parts.Count > 0 ? string.Join(" / ", parts) : "—";
                        }
                    }
                    catch { /* invalid JSON — fall through to header strings */ }
                }

                string raw = isOd ? fld1 : fld2;
                if (string.IsNullOrWhiteSpace(raw))
                    return "—";

                // Fallback: split on pipes, trim, and drop empty or dash parts without
                // reformatting the numbers, so "-1.00| -|0.75 |" becomes "-1.00 / 0.75".
                var tokens = raw.Split('|')
                    .Select(t => t.Trim())
                    .Where(t => !string.IsNullOrEmpty(t) && t != "-")
                    .ToList();

                return tokens.Count > 0 ? string.Join(" / ", tokens) : "—";
            }

            /// <summary>
            /// Returns null for blank or a dash, "Plano" for plano in any case, a signed
            /// two-decimal value when the text parses, and the trimmed input otherwise.
            /// </summary>
            private static string FormatPower(string raw)
            {
                string v = (raw ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(v) || v == "-") return null;
                if (string.Equals(v, "plano", StringComparison.OrdinalIgnoreCase)) return "Plano";

                // Leading '=' and '+' are stripped before parsing with the invariant culture. So
                // "+1.5" and "=1.5" both give "+1.50", "-0.25" stays "-0.25", and zero gives
                // "0.00" with no sign.
                string cleaned = v.TrimStart('=', '+');
                if (decimal.TryParse(cleaned,
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out decimal n))
                {
                    return n > 0 ? $"+{n:0.00}" : $"{n:0.00}";
                }

                // Text that does not parse, such as "1,5", is returned as typed rather than
                // hidden.
                return v;
            }

            // Patient + prescribing doctor (e.g. "Patient (Optometrist)").
            private string FormatPatientOptomDisplay()
            {
                if (!string.IsNullOrWhiteSpace(fld10))
                {
                    try
                    {
                        dynamic p = JsonConvert.DeserializeObject<dynamic>(fld10);
                        string patient = ((string)p.PatientName ?? string.Empty).Trim();
                        // OptometristName takes precedence over DoctorName; a blank
                        // OptometristName falls back to DoctorName.
                        string optom = ((string)p.OptometristName ?? string.Empty).Trim();
                        if (optom.Length == 0) optom = ((string)p.DoctorName ?? string.Empty).Trim();
                        if (!string.IsNullOrEmpty(patient) && !string.IsNullOrEmpty(optom))
                            return $"{patient} ({optom})";
                        if (!string.IsNullOrEmpty(patient)) return patient;
                        if (!string.IsNullOrEmpty(optom)) return optom;
                    }
                    catch { }
                }

                // Without usable JSON names, the raw fld6 text is shown with trailing pipes and
                // spaces removed, so "Walk-in | " becomes "Walk-in".
                return string.IsNullOrWhiteSpace(fld6) ? "—" : fld6.Trim().TrimEnd('|', ' ').Trim();
            }
        }

        private void LoadJobs()
        {
            try
            {
                var cs = Helper.DBHelper.Instance.ConnectionString;
                if (string.IsNullOrWhiteSpace(cs))
                {
                    GridJobs.ItemsSource = null;
                    return;
                }

                using (var cn = Helper.DBHelper.Instance.GetNewConnection())
                {
                    if (cn.State != ConnectionState.Open) cn.Open();

                    // Only rows marked OPTICAL in splFld1 are read, newest first, capped at 500.
                    // The KPIs and all filters work on this capped set, so older jobs never
                    // appear.
                    var rows = cn.Query<OpticalJobRow>(
                        @"SELECT rowid AS Id, bill_no, bill_dt, splFld2, fld1, fld2, fld6, fld10, net_amount, Loc_Id, sales_bill_no, sales_bill_dt
                          FROM Estimation_header
                          WHERE splFld1 = @Marker
                          ORDER BY bill_dt DESC, rowid DESC
                          LIMIT 500;",
                        new { Marker = OpticalFieldMap.OpticalMarker }).ToList();

                    var today = DateTime.Today;
                    // Active means not billed and not Cancelled. The KPI counts are taken from the
                    // full query result, so the Show, Search and Today only controls do not change
                    // them.
                    var active = rows.Where(j => !j.IsBilled &&
                        !string.Equals(j.splFld2, OpticalFieldMap.StatusCancelled, StringComparison.OrdinalIgnoreCase)).ToList();
                    // A billed job counts for today when either its sales bill date or its
                    // estimation date is today.
                    var todayBilled = rows.Where(j => j.IsBilled &&
                        ((j.sales_bill_dt?.Date == today) || (j.bill_dt?.Date == today))).ToList();

                    TxtKpiActiveJobs.Text = active.Count.ToString();
                    TxtKpiReady.Text = active.Count(j => string.Equals(j.splFld2, OpticalFieldMap.StatusReadyForPickup, StringComparison.OrdinalIgnoreCase)).ToString();
                    TxtKpiTodayBills.Text = todayBilled.Count.ToString();
                    TxtKpiTodayAmount.Text = todayBilled.Sum(j => j.net_amount).ToString("N2");

                    // The null-conditional reads let this run with default filters (Active, no
                    // search, all dates) if a control or its selection is missing.
                    var tag = (CmbJobFilter?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Active";
                    var search = (TxtJobSearch?.Text ?? string.Empty).Trim();
                    var todayOnly = ChkTodayOnly?.IsChecked == true;

                    IEnumerable<OpticalJobRow> filtered = rows;
                    // Any tag other than Active or Billed, in practice All, keeps every row,
                    // including cancelled ones.
                    if (tag == "Active") filtered = active;
                    else if (tag == "Billed") filtered = rows.Where(j => j.IsBilled);

                    // Today only uses the sales bill date when one is present and the estimation
                    // date otherwise. This is narrower than the today's-bills KPI, which accepts
                    // either date: a job estimated today whose sales bill date is yesterday counts
                    // in the KPI but is filtered out here.
                    if (todayOnly)
                        filtered = filtered.Where(j =>
                            (j.sales_bill_dt?.Date ?? j.bill_dt?.Date) == today);

                    // Search is a case-insensitive substring match on the estimation number, the
                    // sales bill number or the raw fld6 text. Null fields simply do not match.
                    if (!string.IsNullOrEmpty(search))
                        filtered = filtered.Where(j =>
                            (j.bill_no?.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0) ||
                            (j.sales_bill_no?.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0) ||
                            (j.fld6?.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0));

                    var filteredList = filtered.ToList();
                    // The list is materialised before binding so the grid and the status count see
                    // the same rows.
                    GridJobs.ItemsSource = filteredList;
                    TxtStatus.Text = $"Showing {filteredList.Count} optical order(s) ({tag}).";
                }
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "Unable to load optical jobs: " + ex.Message;
            }
        }

        private void JobFilter_Changed(object sender, RoutedEventArgs e)
        {
            // The IsLoaded guard skips the SelectionChanged raised while InitializeComponent
            // applies SelectedIndex=0, before the page is loaded.
            if (IsLoaded) LoadJobs();
        }

        private void TxtJobSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Every keystroke re-runs the full database query.
            if (IsLoaded) LoadJobs();
        }

        private void BtnApplyJobFilter_Click(object sender, RoutedEventArgs e)
        {
            LoadJobs();
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            RefreshAll();
        }

        private void BtnConnectQr_Click(object sender, RoutedEventArgs e)
        {
            // When no tray manager instance exists, the button does nothing.
            TrayIconManager.Instance?.ShowPairingWindow();
        }

        private void BtnUserManual_Click(object sender, RoutedEventArgs e)
        {
            TrayIconManager.OpenUserManual();
        }

        private void BtnSaveConfig_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Each field is applied only when it parses and is in range; otherwise the
                // previous value in _config is kept and no message is shown. Recall must be at
                // least 1, while the day counts may be 0.
                if (int.TryParse(TxtLeadDays.Text, out int lead) && lead >= 0)
                    _config.DefaultDeliveryLeadDays = lead;

                if (int.TryParse(TxtRecallMonths.Text, out int recall) && recall > 0)
                    _config.DefaultRecallMonths = recall;

                if (int.TryParse(TxtWarrantyDays.Text, out int warranty) && warranty >= 0)
                    _config.DefaultWarrantyDays = warranty;

                if (int.TryParse(TxtRecheckDays.Text, out int recheck) && recheck >= 0)
                    _config.PowerRecheckDays = recheck;

                // This parse uses the current culture, unlike FormatPower's invariant parsing.
                if (decimal.TryParse((TxtDefaultServiceCharge.Text ?? "0").Trim(), out decimal sc) && sc >= 0)
                    _config.DefaultServiceCharge = sc;

                // Choosing the placeholder stores Id 0 but keeps the previous item name, so the
                // next LoadServiceChargeItems can reselect that item by name.
                if (CmbServiceChargeItem.SelectedItem is ServiceItemOption sel)
                {
                    _config.ServiceChargeItemId = sel.Id;
                    if (sel.Id > 0)
                        _config.ServiceChargeItemName = sel.name;
                }

                // The lists are always replaced, so emptying a box clears the saved list.
                _config.ExternalLabs = SplitCsv(TxtExternalLabs.Text);
                _config.LensCoatings = SplitCsv(TxtLensCoatings.Text);

                OpticalConfigService.Save(Helper.DBHelper.Instance.DBCompanyNamePath, _config);
                TxtStatus.Text = "Optical configuration saved successfully.";
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to save optical configuration: " + ex.Message, "Optical Shop", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnBillJob_Click(object sender, RoutedEventArgs e)
        {
            // Tag is bound to the row itself, an OpticalJobRow, whose members are read here
            // through dynamic access.
            if (!(sender is Button btn) || btn.Tag == null) return;

            dynamic row = btn.Tag;
            string billNo = row.bill_no?.ToString();
            long locId = 0;
            // A missing or unconvertible location falls back to 0 rather than stopping the
            // hand-off.
            try { locId = Convert.ToInt64(row.Loc_Id ?? 0); } catch { }

            DateTime? billDt = null;
            try { billDt = Convert.ToDateTime(row.bill_dt); } catch { }

            string optometristName = string.Empty;
            try
            {
                string fld10 = row.fld10?.ToString();
                if (!string.IsNullOrWhiteSpace(fld10))
                {
                    dynamic p = JsonConvert.DeserializeObject<dynamic>(fld10);
                    // Uses the same OptometristName-then-DoctorName order as the patient column,
                    // a blank name falling back; bad JSON leaves the name empty.
                    optometristName = p?.OptometristName?.ToString() ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(optometristName)) optometristName = p?.DoctorName?.ToString() ?? string.Empty;
                }
            }
            catch { }

            // Without an estimation number nothing is sent. LoadJobs is passed as the final,
            // callback argument.
            if (!string.IsNullOrWhiteSpace(billNo))
            {
                OpticalService.TriggerOpenSalesForEstimation(
                    billNo,
                    locId,
                    optometristName,
                    billDt,
                    LoadJobs);
            }
        }

        /// <summary>
        /// Splits on commas, trims, drops empty parts and removes case-insensitive duplicates while
        /// keeping the first spelling, so " Blue, blue,,AR " gives ["Blue", "AR"].
        /// </summary>
        private static List<string> SplitCsv(string input)
        {
            return (input ?? string.Empty)
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .Where(x => !string.IsNullOrEmpty(x))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        // ------------------------------------------------------------------ //
        //  Optometrists (stored in Brokerage table)                            //
        // ------------------------------------------------------------------ //

        private void MainTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from the combo boxes and data grids inside the tabs, so
            // only events raised by MainTabs itself are handled.
            if (!ReferenceEquals(e.Source, MainTabs)) return;

            // Auto-focus the name textbox when the optometrist tab is selected.
            if (MainTabs.SelectedItem == TabOptometrist)
            {
                // Focus is deferred through the dispatcher so it runs after the newly selected
                // tab's content is in place.
                Dispatcher.BeginInvoke(new Action(() => TxtOptomName?.Focus()));
            }
        }

        private class BrokerageTypeItem
        {
            public int Id { get; set; }
            public string Label { get; set; }
        }

        // Branch id of the host's working branch, read through reflection from
        // Business.Data.Common.GlobalProperty.Instance.BranchId on every call.
        // Any failure falls back to branch 1.
        private static long ResolveBranchId()
        {
            try
            {
                var gpType = Type.GetType("Business.Data.Common.GlobalProperty, Business.Data");
                var instance = gpType?.GetProperty("Instance")?.GetValue(null);
                var branchValue = instance?.GetType().GetProperty("BranchId")?.GetValue(instance);
                if (branchValue != null)
                {
                    long branchId = Convert.ToInt64(branchValue);
                    // A zero or negative branch id is treated like a failure and also gives branch
                    // 1.
                    if (branchId > 0) return branchId;
                }
            }
            catch { /* fall through to legacy default */ }

            return 1L;
        }

        private void LoadOptometrists()
        {
            try
            {
                var cs = Helper.DBHelper.Instance.ConnectionString;
                if (string.IsNullOrWhiteSpace(cs))
                {
                    GridOptometrists.ItemsSource = null;
                    return;
                }

                using (var cn = Helper.DBHelper.Instance.GetNewConnection())
                {
                    if (cn.State != ConnectionState.Open) cn.Open();

                    // Only this branch's live optometrists are listed, the default first and then
                    // by name.
                    long branchId = ResolveBranchId();
                    var rows = cn.Query<OptometristBrokerRow>(
                        @"SELECT Id, Branch_Id, name, phone, email, Type_Id, value, is_default
                          FROM Brokerage
                          WHERE Branch_Id = @BranchId AND (is_deleted = 0 OR is_deleted IS NULL)
                          ORDER BY is_default DESC, name;",
                        new { BranchId = branchId }).ToList();

                    GridOptometrists.ItemsSource = rows;
                }
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "Unable to load optometrists: " + ex.Message;
            }
        }

        /// <summary>
        /// Dapper row for a Brokerage record. Type_Id and value are nullable so null columns map
        /// without error.
        /// </summary>
        private class OptometristBrokerRow
        {
            public long Id { get; set; }
            public long Branch_Id { get; set; }
            public string name { get; set; }
            public string phone { get; set; }
            public string email { get; set; }
            public int? Type_Id { get; set; }
            public decimal? value { get; set; }
            public bool is_default { get; set; }

            /// <summary>
            /// Any Type_Id other than 2 or 3, including null, displays as Percentage on Bill, the
            /// same type the form falls back to.
            /// </summary>
            public string TypeDisplay =>
                Type_Id.GetValueOrDefault() == 2 ? "Fixed Amount" :
                Type_Id.GetValueOrDefault() == 3 ? "Per Quantity" :
                "Percentage on Bill";
        }

        private void GridOptometrists_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // This also returns when the selection is cleared, which ClearOptometristForm does, so
            // clearing the grid does not refill the form.
            if (!(GridOptometrists.SelectedItem is OptometristBrokerRow row)) return;

            _editingBrokerId = row.Id;
            TxtOptomName.Text = row.name ?? string.Empty;
            TxtOptomPhone.Text = row.phone ?? string.Empty;
            TxtOptomEmail.Text = row.email ?? string.Empty;
            // A null Type_Id selects type 1.
            CmbOptomType.SelectedValue = row.Type_Id ?? 1;   // Type_Id 1 = Percentage on Bill
            // A null value shows as 0.
            TxtOptomValue.Text = row.value.GetValueOrDefault().ToString("0.##");
            ChkOptomDefault.IsChecked = row.is_default;

            // Only an existing optometrist can be deleted.
            BtnDeleteOptometrist.IsEnabled = _editingBrokerId > 0;
        }

        private void BtnNewOptometrist_Click(object sender, RoutedEventArgs e)
        {
            ClearOptometristForm();
        }

        private void ClearOptometristForm()
        {
            // Resetting the Id to 0 turns the next save into an insert.
            _editingBrokerId = 0;
            GridOptometrists.SelectedItem = null;
            TxtOptomName.Text = string.Empty;
            TxtOptomPhone.Text = string.Empty;
            TxtOptomEmail.Text = string.Empty;
            CmbOptomType.SelectedValue = 1;   // Type_Id 1 = Percentage on Bill
            TxtOptomValue.Text = "0";
            ChkOptomDefault.IsChecked = false;
            BtnDeleteOptometrist.IsEnabled = false;
            TxtOptomName.Focus();
        }

        private void BtnSaveOptometrist_Click(object sender, RoutedEventArgs e)
        {
            string name = (TxtOptomName.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("Please enter the optometrist name.", "Optometrist",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtOptomName.Focus();
                return;
            }

            // Uses the current culture. A negative or unparseable value stops the save before the
            // confirmation prompt.
            if (!decimal.TryParse((TxtOptomValue.Text ?? "0").Trim(), out decimal brokValue) || brokValue < 0)
            {
                MessageBox.Show("Please enter a valid non-negative brokerage value.", "Optometrist",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtOptomValue.Focus();
                return;
            }

            // Rows are identified by Brokerage.Id, not by name: a non-zero
            // _editingBrokerId (set from the list selection) means "update this exact Id".
            bool isUpdate = _editingBrokerId > 0;

            string action = isUpdate
                ? $"Do you want to update optometrist '{name}'?"
                : $"Do you want to add optometrist '{name}'?";

            if (MessageBox.Show(action, "Confirm Save",
                    MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                // Falls back to type 1 if the combo has no int selection.
                int typeId = CmbOptomType.SelectedValue is int t ? t : 1;   // 1 = Percentage on Bill
                string phone = (TxtOptomPhone.Text ?? string.Empty).Trim();
                string email = (TxtOptomEmail.Text ?? string.Empty).Trim();
                bool isDefault = ChkOptomDefault.IsChecked == true;
                var now = DateTime.Now;

                using (var cn = Helper.DBHelper.Instance.GetNewConnection())
                {
                    if (cn.State != ConnectionState.Open) cn.Open();

                    // The previous default is cleared before the saved row is stamped,
                    // so the saved row keeps its own default flag.
                    if (isDefault)
                    {
                        // Only the live rows of the active branch lose the flag, the same rows
                        // that the list shows and that an insert joins.
                        cn.Execute(
                            "UPDATE Brokerage SET is_default = 0 WHERE Branch_Id = @BranchId AND (is_deleted = 0 OR is_deleted IS NULL);",
                            new { BranchId = ResolveBranchId() });
                    }

                    if (isUpdate)
                    {
                        // The update sets only the fields shown in the form; Branch_Id and
                        // is_deleted keep their stored values.
                        cn.Execute(
                            @"UPDATE Brokerage
                              SET name = @Name, phone = @Phone, email = @Email,
                                  Type_Id = @TypeId, value = @Value, is_default = @IsDefault,
                                  modifiedOn = @ModifiedOn
                              WHERE Id = @Id;",
                            new
                            {
                                Id = _editingBrokerId,
                                Name = name,
                                Phone = phone,
                                Email = email,
                                TypeId = typeId,
                                Value = brokValue,
                                IsDefault = isDefault ? 1 : 0,
                                ModifiedOn = now
                            });

                        TxtStatus.Text = $"Optometrist '{name}' updated successfully.";
                    }
                    else
                    {
                        // New optometrists belong to the currently active host branch
                        // (see ResolveBranchId), matching the branch filter of the list.
                        long branchId = ResolveBranchId();
                        // is_deleted starts at 0 so the new row passes the list filter.
                        cn.Execute(
                            @"INSERT INTO Brokerage (Branch_Id, name, phone, email, Type_Id, value, is_default, is_deleted, modifiedOn)
                              VALUES (@BranchId, @Name, @Phone, @Email, @TypeId, @Value, @IsDefault, 0, @ModifiedOn);",
                            new
                            {
                                BranchId = branchId,
                                Name = name,
                                Phone = phone,
                                Email = email,
                                TypeId = typeId,
                                Value = brokValue,
                                IsDefault = isDefault ? 1 : 0,
                                ModifiedOn = now
                            });

                        TxtStatus.Text = $"Optometrist '{name}' added successfully.";
                    }
                }

                // The form is cleared and the list reloaded only after a successful write. On
                // failure the form keeps the entered values for another attempt.
                ClearOptometristForm();
                LoadOptometrists();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to save optometrist: " + ex.Message, "Optometrist",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnDeleteOptometrist_Click(object sender, RoutedEventArgs e)
        {
            // Guards against running without a loaded row, even though the button is disabled in
            // that state.
            if (_editingBrokerId <= 0) return;

            string name = (TxtOptomName.Text ?? string.Empty).Trim();
            // The default button is No here, unlike the Yes default on save.
            if (MessageBox.Show($"Are you sure you want to delete optometrist '{name}'?",
                    "Confirm Delete",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                using (var cn = Helper.DBHelper.Instance.GetNewConnection())
                {
                    if (cn.State != ConnectionState.Open) cn.Open();

                    // Soft delete: the row stays in Brokerage with is_deleted = 1, which the list
                    // query excludes.
                    cn.Execute(
                        @"UPDATE Brokerage SET is_deleted = 1, modifiedOn = @ModifiedOn WHERE Id = @Id;",
                        new { Id = _editingBrokerId, ModifiedOn = DateTime.Now });
                }

                TxtStatus.Text = $"Optometrist '{name}' deleted.";
                ClearOptometristForm();
                LoadOptometrists();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to delete optometrist: " + ex.Message, "Optometrist",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Row shape for the service-charge picker: the markup uses Id as SelectedValuePath and
        /// name as DisplayMemberPath.
        /// </summary>
        private class ServiceItemOption
        {
            public long Id { get; set; }
            public string name { get; set; }
        }
    }
}
