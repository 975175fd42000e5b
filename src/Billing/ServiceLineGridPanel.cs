/*
 * Drives a WinForms billing grid of service lines. The constructor wires the caller's grid,
 * remittance (RA) grid, error list and labels, and binds the filter panel's controls to same-named
 * fields by reflection. FastFilter passes the lines given to SetLines through CreateFilter and
 * raises DisplayGroup when the visible set would change. ShowLines rebuilds the rows, stores each
 * line in its row Tag and records the displayed set used for that comparison. Row selection loads
 * RA data, and double-clicks either seed filters or save rate and lock-in edits. Checked rows feed
 * label updates, 837P claim, void and adjust files, an upload robot and per-provider adjustment
 * CSV tasks.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Billing.MMIS.NodeRobot;
using CMN; 
using Common;
using Utils;
using Utils.Dialog;
using TELBELIA.DomainModel.Billing;
using DBMapper;
using Claims835;
using TELBELIA.Persistence.Billing;
using TELBELIA.Persistence.Common;
using TELBELIA.Persistence.Infrastructure;
using TELBELIA.Robots.Eligibility;

namespace Billing
{
    public class ServiceLineGridPanel
    {
        /// <summary>
        /// Reentrancy guard. While it is set, FastFilter returns at once. This stops control
        /// changes made by FastFilter itself, by PrepareClaimFilters or by SetGroupFilter from
        /// starting nested filtering passes.
        /// </summary>
        bool blockFastFilter_ = false;
        /// <summary>
        /// Raised with the line set that should be shown. FastFilter raises it only when that set
        /// differs from displayedLines_.
        /// </summary>
        public event DisplayGroupEvent DisplayGroup;

        /// <summary>
        /// Each column field is looked up by name in the constructor. Its Index decides which
        /// branch the double-click and painting handlers take.
        /// </summary>
        DataGridViewCheckBoxColumn cCheck; DataGridViewTextBoxColumn cEligibility, cName, cProvider, cMedicaid, cDate, cDB, cProgramType, cPA, cICD, cInfo, cPlan
        ,cRate, cToBill, cPaid, cOwn, cClaims, cStatus, cLabel, cError, cCPT;
        /// <summary>
        /// gvRA_ lists the RA lines for the current row, and lstRAError_ lists error codes with
        /// their descriptions.
        /// </summary>
        DataGridView grid_, gvRA_; DataGridView lstRAError_; Label lblInfo_, lblClaimable_; CheckBox chkDelay_;
        /// <summary>
        /// Exactly three buttons are expected. The constructor gives indexes 0, 1 and 2 their texts
        /// and RALoadingType tags.
        /// </summary>
        RadioButton[] rbRALoadingType_;

        /// <summary>
        /// These filter controls are not passed in. AssignControls fills each one from the filters
        /// panel by matching the control's Name to the field name. If a designer control is
        /// renamed, its field stays null and the event wiring in the constructor throws.
        /// </summary>
        Button btnSetLabel, btnProviderFilter, btnNameFilter, btnDepartmentFilter, btnLabelFilter, btnMedicaidFilter,
            btnErrorFilter, btnCopyMedicaids, btnGroupFilter, btnStatusFilter;
        TextBox teGroupFilter, teNameFilter, teLabelFilter, teErrorFilter, teMedicaidFilter;
        ComboBox cobProviderFilter, cobDBFilter, cobStatusFilter;
        CheckBox chkPA, chkNoPA, chkApprovedICD10, chkNotApprovedICD10, chkNoICD, chkWithoutPaid, chkFastFilter;

        public bool LoadRAOnSelect { get; set; }
        /// <summary>
        /// Reads the Tag of the first checked radio button. First throws when none is checked, so
        /// one of the three must stay selected.
        /// </summary>
        public RALoadingType GetRALoadingType { get { return (RALoadingType)rbRALoadingType_.First(x => x.Checked).Tag; } }
        public bool SendTasksAsLocal { get; set; }

        /// <summary>
        /// Walks the control tree recursively. Each control whose Name matches a field declared on
        /// this class is stored into that field. GetDeclaredField also finds private instance
        /// fields, which is how the private filter fields get set. Matching is by exact name, and
        /// SetValue throws if a same-named field has an incompatible type.
        /// </summary>
        void AssignControls(Control parent)
        {
            TypeInfo type = typeof(ServiceLineGridPanel).GetTypeInfo();
            foreach (var button in parent.Controls)
            {
                FieldInfo field = type.GetDeclaredField((button as Control).Name);
                if (field != null)
                    field.SetValue(this, button);
                // Recursing into child controls lets filter controls sit inside nested containers
                // such as group boxes.
                if ((button as Control).HasChildren)
                    AssignControls(button as Control);
            }
        }

        /// <summary>
        /// The group filter's set of line ids lives in teGroupFilter.Tag. Clearing both the Tag and
        /// the text removes it from the next CreateFilter result.
        /// </summary>
        public void ResetGroupFilter()
        {
            teGroupFilter.Tag = null; teGroupFilter.Clear();
        } 

        /// <summary>
        /// Returns an empty list until SetLines supplies one. The fallback list is new on every
        /// read and is not stored.
        /// </summary>
        public List<TELBELIA.DomainModel.Billing.ServiceLine> Lines { get { return lines_ ?? new List<TELBELIA.DomainModel.Billing.ServiceLine>(); } } List<TELBELIA.DomainModel.Billing.ServiceLine> lines_;
        /// <summary>
        /// Holds the set last passed to ShowLines. FastFilter compares each new result against it
        /// so an unchanged filter result does not redraw the grid. The comparison uses
        /// ServiceLine's own Equals and GetHashCode.
        /// </summary>
        HashSet<TELBELIA.DomainModel.Billing.ServiceLine> displayedLines_ = new HashSet<TELBELIA.DomainModel.Billing.ServiceLine>();

        /// <summary>
        /// Order matters here. Columns and passed-in controls are stored first. AssignControls must
        /// run before any filter control is touched, and the combo boxes are filled last. Filling
        /// them fires SelectedIndexChanged and so FastFilter. DisplayGroup has no subscribers yet
        /// at that point, so those calls show nothing.
        /// </summary>
        public ServiceLineGridPanel(DataGridView grid, DataGridView gvRA, DataGridView lstRAError, Label lblInfo,
            RadioButton[] raLoading, Panel filtersPanel, Label lblClaimable, CheckBox chkDelay)
        {
            grid_ = grid;

            // Each column must exist under this name, as a column of the given type, in the grid.
            // Otherwise its field is null and the Index reads in the handlers throw.
            cCheck = grid.Columns["cCheck"] as DataGridViewCheckBoxColumn;
            cEligibility = grid.Columns["cEligibility"] as DataGridViewTextBoxColumn;
            cName = grid.Columns["cName"] as DataGridViewTextBoxColumn;
            cProvider = grid.Columns["cProvider"] as DataGridViewTextBoxColumn;
            cMedicaid = grid.Columns["cMedicaid"] as DataGridViewTextBoxColumn;
            cDate = grid.Columns["cDate"] as DataGridViewTextBoxColumn;
            cDB = grid.Columns["cDB"] as DataGridViewTextBoxColumn;
            cProgramType = grid.Columns["cProgramType"] as DataGridViewTextBoxColumn;
            cPA = grid.Columns["cPA"] as DataGridViewTextBoxColumn;
            cICD = grid.Columns["cICD"] as DataGridViewTextBoxColumn;
            cInfo = grid.Columns["cInfo"] as DataGridViewTextBoxColumn;
            cPlan = grid.Columns["cPlan"] as DataGridViewTextBoxColumn;
            cRate = grid.Columns["cRate"] as DataGridViewTextBoxColumn;
            cToBill = grid.Columns["cToBill"] as DataGridViewTextBoxColumn;
            cPaid = grid.Columns["cPaid"] as DataGridViewTextBoxColumn;
            cOwn = grid.Columns["cOwn"] as DataGridViewTextBoxColumn;
            cClaims = grid.Columns["cClaims"] as DataGridViewTextBoxColumn;
            cStatus = grid.Columns["cStatus"] as DataGridViewTextBoxColumn;
            cLabel = grid.Columns["cLabel"] as DataGridViewTextBoxColumn;
            cError = grid.Columns["cError"] as DataGridViewTextBoxColumn;
            cCPT = grid.Columns["cCPT"] as DataGridViewTextBoxColumn;

            grid_.SelectionChanged += grid__SelectionChanged;
            grid_.CellPainting += grid__CellPainting;
            grid_.CellMouseDoubleClick += grid__CellMouseDoubleClick;
            
            // AutoGenerateColumns is off so the RA grid keeps its designer columns when an RALine
            // array is bound to it.
            gvRA_ = gvRA; gvRA_.AutoGenerateColumns = false;
            lstRAError_ = lstRAError;
            lblInfo_ = lblInfo;
            lblClaimable_ = lblClaimable;
            chkDelay_ = chkDelay;
            rbRALoadingType_ = raLoading;
            // These Tag values are what GetRALoadingType returns. grid__SelectionChanged fetches
            // RA lines on demand only for EachLine.
            rbRALoadingType_[0].Text = "Don't load"; rbRALoadingType_[0].Tag = RALoadingType.None;
            rbRALoadingType_[1].Text = "Load on each line"; rbRALoadingType_[1].Tag = RALoadingType.EachLine;
            rbRALoadingType_[2].Text = "Load all"; rbRALoadingType_[2].Tag = RALoadingType.All;
            gvRA_.SelectionChanged += GvRA__SelectionChanged;

            AssignControls(filtersPanel);

            // A clear button resets its filter to the empty state and refilters. SelectedIndex -1
            // makes SelectedProvider return null, because SelectedItem is then null. Any repeated
            // FastFilter run finds the same set and does not redraw.
            btnProviderFilter.Click += (object s, EventArgs e) => { cobProviderFilter.SelectedIndex = -1; FastFilter();
            };
            // Index 0 is the first entry added below, whose value is "NONE".
            btnDepartmentFilter.Click += (object s, EventArgs e) => { cobDBFilter.SelectedIndex = 0; FastFilter();};

            // These text boxes only need clearing, because their TextChanged handlers run
            // FastFilter.
            btnNameFilter.Click += (object s, EventArgs e) => teNameFilter.Clear();
            btnLabelFilter.Click += (object s, EventArgs e) => teLabelFilter.Clear();
            btnErrorFilter.Click += (object s, EventArgs e) => teErrorFilter.Clear();
            btnMedicaidFilter.Click += (object s, EventArgs e) => teMedicaidFilter.Clear();
            // Fills the Medicaid filter with the distinct Medicaid numbers of the checked rows,
            // joined by commas. CreateFilter splits them apart again, and the TextChanged handler
            // then narrows the grid to those members.
            btnCopyMedicaids.Click += (object s, EventArgs e) => teMedicaidFilter.Text =
                string.Join(",", CheckedLines.Values.Select(l => l.Medicaid).Distinct());
            btnSetLabel.Click += (object s, EventArgs e) => SetLabel();
            // teGroupFilter has no TextChanged handler in this class, so FastFilter is called
            // explicitly after the reset.
            btnGroupFilter.Click += (object s, EventArgs e) => { ResetGroupFilter(); FastFilter(); };
            btnStatusFilter.Click += (object s, EventArgs e) => { cobStatusFilter.SelectedIndex = -1; FastFilter(); };

            teNameFilter.TextChanged += (object s, EventArgs e) =>  FastFilter();
            teMedicaidFilter.TextChanged += (object s, EventArgs e) =>  FastFilter();
            teLabelFilter.TextChanged += (object s, EventArgs e) => FastFilter();
            teErrorFilter.TextChanged += (object s, EventArgs e) => FastFilter();
            cobDBFilter.SelectedIndexChanged += (object s, EventArgs e) => FastFilter();
            cobProviderFilter.SelectedIndexChanged += (object s, EventArgs e) => FastFilter(); 
            cobStatusFilter.SelectedIndexChanged += (object s, EventArgs e) => FastFilter();             
            chkApprovedICD10.CheckedChanged += (object s, EventArgs e) => FastFilter();
            chkNoICD.CheckedChanged += (object s, EventArgs e) => FastFilter();
            chkNoPA.CheckedChanged += (object s, EventArgs e) => FastFilter();
            chkNotApprovedICD10.CheckedChanged += (object s, EventArgs e) => FastFilter();
            chkPA.CheckedChanged += (object s, EventArgs e) => FastFilter();
            chkWithoutPaid.CheckedChanged += (object s, EventArgs e) => FastFilter();

            // Item values are what the DB filter uses. "NONE" comes first, then one entry per
            // database name, then one "-"-prefixed "ALL EXCEPT" entry per name. For two names A
            // and B the list is blank, A, B, ALL EXCEPT A, ALL EXCEPT B.
            cobDBFilter.Items.Add(new KeyItem(0, "", "NONE")); 
            foreach (var n in ServiceProvider.DBNames) cobDBFilter.Items.Add(new KeyItem(0, ServiceProvider.DBName(n), n));
            foreach (var n in ServiceProvider.DBNames) cobDBFilter.Items.Add(new KeyItem(0, "ALL EXCEPT " + ServiceProvider.DBName(n), "-" + n));
            cobDBFilter.SelectedIndex = 0;

            // The empty-string entry at index 0 means no provider. SelectedProvider maps it to
            // null.
            cobProviderFilter.Items.Add("");
            cobProviderFilter.Items.AddRange(ServiceProvider.All.Select(p => p.Value.Id).Distinct().ToArray());
            cobProviderFilter.SelectedIndex = 0;

            // Each status becomes a KeyItem whose Id is the enum value. CreateFilter casts that Id
            // back to the status type.
            foreach (TELBELIA.DomainModel.Billing.ServiceLineStatus.Types v in Enum.GetValues(typeof(TELBELIA.DomainModel.Billing.ServiceLineStatus.Types)))
                cobStatusFilter.Items.Add(new KeyItem((int)v, TELBELIA.DomainModel.Billing.ServiceLineStatus.GetTitle(v)));
            cobStatusFilter.DisplayMember = "Name";

            // This handler is attached last, after all combo and check box setup is done.
            chkFastFilter.CheckedChanged += chkFastFilter_CheckedChanged;
        }

        /// <summary>
        /// Lists error codes for the RA line in the row of the first selected cell. Codes for which
        /// RAErrorFacade returns no description are left out.
        /// </summary>
        void GvRA__SelectionChanged(object sender, EventArgs e)
        {
            // The list is cleared first, so an empty selection or a non-RALine row leaves it
            // empty.
            lstRAError_.Rows.Clear();
            var gridRow = gvRA_.SelectedCells.Count == 0 ? null : gvRA_.Rows[gvRA_.SelectedCells[0].RowIndex];
            var line = gridRow == null ? null : gridRow.DataBoundItem as RALine;
            if (line != null)
            {
                foreach (var err in line.Errors)
                {
                    string desc = RAErrorFacade.Instance.GetDescription(Adapt.Open, err);
                    if (!string.IsNullOrEmpty(desc))
                        lstRAError_.Rows.Add(err, desc);
                }
            }
        }

        /// <summary>
        /// Unchecking raises CheckedChanged, so FastFilter runs and its unchecked branch shows
        /// every line again.
        /// </summary>
        public void DisableFastFilter() { chkFastFilter.Checked = false; }
        void chkFastFilter_CheckedChanged(object sender, EventArgs e)
        {
            FastFilter();
        }
        /// <summary>
        /// With fast filter on, Lines go through ServiceLineFacade.Filter using the current
        /// controls. With it off, the group filter is cleared and all lines are shown. DisplayGroup
        /// fires only when the result differs as a set from displayedLines_, so a change in order
        /// alone never redraws.
        /// </summary>
        void FastFilter()
        {
            if (blockFastFilter_)
                return;
            // The guard is set before Application.DoEvents, so control events pumped during that
            // call return at once instead of re-entering.
            blockFastFilter_ = true;
            Application.DoEvents();
            if (chkFastFilter.Checked)
            {
                var filter = CreateFilter();
                var list = ServiceLineFacade.Instance.Filter(Lines, filter, Adapt.Open);
                if (DisplayGroup != null && !displayedLines_.SetEquals(list))
                    DisplayGroup(list);
            }
            else
            {
                // ResetGroupFilter clears the group ids, so turning fast filter off also drops a
                // group selection made earlier through SetGroupFilter.
                ResetGroupFilter();
                if (DisplayGroup != null && !displayedLines_.SetEquals(Lines))
                    DisplayGroup(Lines);
            }
            // The guard is cleared before the final DoEvents, so events pumped there can filter
            // again.
            blockFastFilter_ = false;
            Application.DoEvents();
        }
        /// <summary>
        /// Applies the claim preset to the filter controls. Lines with PA and both ICD10 categories
        /// are kept. Lines without PA, without ICD or already paid are skipped. Delay is turned
        /// off, and the "-SELRABEX" database entry and NeedToBill status are selected. The guard
        /// suppresses the FastFilter run each change would trigger, and none follows, so the grid
        /// is not refiltered until the next filter change.
        /// </summary>
        public void PrepareClaimFilters()
        {
            blockFastFilter_ = true;
            try
            {
                chkApprovedICD10.Checked = true;
                chkNotApprovedICD10.Checked = true;
                chkNoICD.Checked = false;
                chkNoPA.Checked = false;
                chkPA.Checked = true;
                chkWithoutPaid.Checked = false;
                chkDelay_.Checked = false;
                // The value starts with "-", so it names an "ALL EXCEPT" entry. The match ignores
                // case, and if no item matches, the current choice stays.
                SelectComboBoxItem(cobDBFilter, item => string.Equals(item.Value as string, "-SELRABEX", StringComparison.OrdinalIgnoreCase));
                SelectComboBoxItem(cobStatusFilter, item => item.Id == (int)TELBELIA.DomainModel.Billing.ServiceLineStatus.Types.NeedToBill);
            }
            finally
            {
                blockFastFilter_ = false;
            }
        }
        /// <summary>
        /// Selects the first KeyItem the predicate accepts. Entries that are not KeyItems are
        /// skipped, and nothing changes when none match.
        /// </summary>
        void SelectComboBoxItem(ComboBox comboBox, Func<KeyItem, bool> predicate)
        {
            foreach (var item in comboBox.Items)
            {
                var keyItem = item as KeyItem;
                if (keyItem != null && predicate(keyItem))
                {
                    comboBox.SelectedItem = item;
                    return;
                }
            }
        }

        /// <summary>
        /// Medicaid and error lists accept commas, semicolons or spaces as separators and drop
        /// empty pieces, so "A, B;;C" gives A, B and C. Each unchecked box becomes a Skip flag. No
        /// status selection gives LineStatus 0. cobDBFilter must have a KeyItem selected, which the
        /// constructor ensures. ServiceLineIds is null unless SetGroupFilter stored a set.
        /// </summary>
        public ServiceLineFilter CreateFilter()
        {
            ServiceLineFilter filter = new ServiceLineFilter()
            {
                Medicaids = teMedicaidFilter.Text.Trim().Split(new string[] { ",", ";", " " }, StringSplitOptions.RemoveEmptyEntries).ToList(),
                Providers = !string.IsNullOrEmpty(SelectedProvider) ? new List<string>() { SelectedProvider } : null,
                Label = teLabelFilter.Text.Trim(),
                Errors = teErrorFilter.Text.Trim().Split(new string[] { ",", ";", " " }, StringSplitOptions.RemoveEmptyEntries).ToList(),
                SkipWithPA = !chkPA.Checked,
                SkipWithoutPA = !chkNoPA.Checked,
                SkipApprovedICD = !chkApprovedICD10.Checked,
                SkipNotApprovedICD = !chkNotApprovedICD10.Checked,
                SkipWithoutICD = !chkNoICD.Checked,
                SkipPaid = !chkWithoutPaid.Checked,
                LineStatus = cobStatusFilter.SelectedItem == null ? 0 : (TELBELIA.DomainModel.Billing.ServiceLineStatus.Types)(cobStatusFilter.SelectedItem as KeyItem).Id,
                Name = teNameFilter.Text.Trim(),
                DB = (string)(cobDBFilter.SelectedItem as KeyItem).Value,
                ServiceLineIds = teGroupFilter.Tag as HashSet<int>
            };
            // A leading "-" marks an "ALL EXCEPT" entry. For "-X" the filter gets DB "X" with
            // ExceptDB set.
            if (filter.DB.StartsWith("-"))
            {
                filter.ExceptDB = true;
                filter.DB = filter.DB.Substring(1);
            } 
            return filter;
        }

        /// <summary>
        /// An empty string and null mean the same no-provider state. The getter turns "" into null,
        /// and the setter turns null into the "" item.
        /// </summary>
        public string SelectedProvider
        {
            get { var p = cobProviderFilter.SelectedItem as string; return p == "" ? null : p; }
            set { cobProviderFilter.SelectedItem = value == null ? "" : value; }
        }

        /// <summary>
        /// Each column gets its own action. Row index -1 is the header row, which has no line to
        /// act on.
        /// </summary>
        void grid__CellMouseDoubleClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.RowIndex < 0)
                return;

            // ShowPAInformation returns at once when the Tag is not a ServiceLine.
            if (e.ColumnIndex == cPA.Index)
                ShowPAInformation(grid_.Rows[e.RowIndex].Tag as ServiceLine);
            
            // Opens the web page of the first ICD10 code. This happens only when the row Tag is a
            // ServiceEvent dated on or after ServiceEvent.ICD10Date. A null result from
            // ICD10Facade.Get opens nothing.
            if (e.ColumnIndex == cICD.Index)
            {
                var serviceEvent = grid_.Rows[e.RowIndex].Tag as ServiceEvent;
                if (serviceEvent != null)
                {
                    if (serviceEvent.ServiceDate >= ServiceEvent.ICD10Date
                        && serviceEvent.ICD10 != null
                        && serviceEvent.ICD10.Any())
                    {
                        var icd = serviceEvent.ICD10.First();
                        var icd10 = TELBELIA.Persistence.Common.ICD10Facade.Get(icd);
                        if (icd10 != null)
                            Identifier.OpenWebPage(icd10.Url);
                    }
                }
            }   
        
            // RateEdit returns Abort to drop a manual rate: Rate and Mod are set to null and
            // saved. OK saves the line's current Rate and Mod. Either way only those two columns
            // are updated, inside one transaction. After the commit the calculated rate and status
            // are recomputed so the money cells redraw from fresh values.
            if (e.ColumnIndex == cRate.Index)
            {
                var line = grid_.Rows[e.RowIndex].Tag as ServiceLine;
                if (line != null)
                {
                    RateEdit frm = new RateEdit(line);
                    var result = frm.ShowDialog();
                    if (result == System.Windows.Forms.DialogResult.Abort)
                    {
                        line.Rate = null; line.Mod = null;
                        var conn = Adapt.Open;
                        var tran = conn.BeginTransaction();
                        try
                        {
                            SQLCommandFactory.Current.Update<TELBELIA.DomainModel.Billing.ServiceLine>(line,
                                x => x.Rate, x => x.Mod).CreateCommand(conn, tran).ExecuteNonQuery();
                            tran.Commit();
                            // Recalculation comes after the commit, so a failed update never
                            // reaches it and the row keeps its old display.
                            line.CalculatedRate = ServiceLineFacade.Instance.CalculateRate(line);
                            line.Status = ServiceLineFacade.Instance.CalculateLineStatus(line);
                            FillMoney(e.RowIndex, line);
                        }
                        catch (Exception ex)
                        {
                            tran.Rollback();
                            MessageBox.Show(ex.Message);
                        }
                    }
                    else if (result == System.Windows.Forms.DialogResult.OK)
                    {
                        var conn = Adapt.Open;
                        var tran = conn.BeginTransaction();
                        try
                        {
                            SQLCommandFactory.Current.Update<TELBELIA.DomainModel.Billing.ServiceLine>(line,
                                x => x.Rate, x => x.Mod).CreateCommand(conn, tran).ExecuteNonQuery();
                            tran.Commit();
                            line.CalculatedRate = ServiceLineFacade.Instance.CalculateRate(line);
                            line.Status = ServiceLineFacade.Instance.CalculateLineStatus(line);
                            FillMoney(e.RowIndex, line);
                        }
                        catch (Exception ex)
                        {
                            tran.Rollback();
                            MessageBox.Show(ex.Message);
                        }
                    }
                }
            }

            // Double-clicking a Medicaid, name, label, provider or database cell copies its value
            // into the matching filter. That filter's change handler then refilters the grid.
            if (e.ColumnIndex == cMedicaid.Index)
            {
                teMedicaidFilter.Text = grid_[e.ColumnIndex, e.RowIndex].Value as string;
            }

            if (e.ColumnIndex == cError.Index)
            {
                // Appends the cell's error text to the error filter. Commas, dashes and spaces are
                // trimmed from both parts and from the result, because FillLine wraps the status
                // in dashes. For filter "A," and cell "-B-" the text becomes "A,B". With an empty
                // filter the leading comma is trimmed away, leaving "B".
                teErrorFilter.Text = (teErrorFilter.Text.Trim(new char[] { ',', '-', ' ' }) + "," + (grid_[e.ColumnIndex, e.RowIndex].Value as string).Trim(new char[] { ',', '-', ' ' })).Trim(new char[] { ',', '-', ' ' });
            }

            if (e.ColumnIndex == cName.Index)
            {
                teNameFilter.Text = grid_[e.ColumnIndex, e.RowIndex].Value as string;
            }

            // Selects the plain (not "ALL EXCEPT") entry whose value equals the line's DB. Lines
            // whose DB is "NONE" leave the filter alone.
            if (e.ColumnIndex == cDB.Index)
            {
                var line = GetLine(e.RowIndex);
                if (line != null && line.DB != "NONE")
                {
                    foreach (KeyItem item in cobDBFilter.Items)
                        if ((string)item.Value == line.DB)
                        {
                            cobDBFilter.SelectedItem = item;
                            break;
                        }
                }
            }

            if (e.ColumnIndex == cProvider.Index)
                SelectedProvider = grid_[e.ColumnIndex, e.RowIndex].Value as string;

            if (e.ColumnIndex == cLabel.Index)
            {
                teLabelFilter.Text = grid_[e.ColumnIndex, e.RowIndex].Value as string;
            }

            // Edits the member's lock-in reference. A MemberLockInProvider record is saved
            // starting at the line's service date. After the commit the line gets the reference
            // and the provider found by it, and FillLine redraws the row.
            if (e.ColumnIndex == cProgramType.Index)
            {
                var line = grid_.Rows[e.RowIndex].Tag as ServiceLine;
                if (line != null)
                {
                    {
                        var form = new AskText();
                        form.Value = line.LockInREF ?? "";
                        // Only text starting with "REF" is saved, and the check is case-sensitive.
                        // A cancelled dialog or any other text changes nothing.
                        if (form.ShowDialog() == DialogResult.OK && form.Value.StartsWith("REF"))
                        {
                            var conn = Adapt.Open;
                            var tran = conn.BeginTransaction();
                            try
                            {
                                var l = new MemberLockInProvider()
                                {
                                    MemberId = line.Medicaid,
                                    StartDate = line.ServiceDate,
                                    REF = form.Value
                                };
                                MemberLockInProviderFacade.Save(l, conn, tran);
                                tran.Commit();
                                line.LockInREF = form.Value;
                                // This lookup runs on the same connection after the commit,
                                // outside the transaction.
                                line.LockInItem = BillingProviderFacade.GetByREF(form.Value, conn);
                                FillLine(e.RowIndex);
                            }
                            catch (Exception ex)
                            {
                                tran.Rollback();
                                MessageBox.Show(ex.Message);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Opens a modal window with one tab per prior authorization for the line's Medicaid
        /// number, newest start date first. Each tab shows an HTML header and tables of procedures,
        /// providers, details and diagnoses. When no PA is found, no window opens.
        /// </summary>
        public void ShowPAInformation(ServiceLine ev)
        {
            if (ev == null)
                return;
            List<PAProvider> pas = PAProviderFacade.Find(ev.Medicaid);            
            if (pas.Any())
            {
                System.Windows.Forms.Form form = new Form();
                form.Size = new Size(1500, 800);
                TabControl tc = new TabControl();
                form.Controls.Add(tc);
                tc.Dock = DockStyle.Fill;
                foreach (PAProvider pa in pas.OrderByDescending(x => x.StartDate))
                {
                    // The tab key is the PA number, so the indexer on the next lines fetches the
                    // page just added.
                    tc.TabPages.Add(pa.PANumber, string.Format("{0}, {1}", pa.PANumber, DTime.IntervalText(pa.StartDate, pa.EndDate)));

                    WebBrowser web = new WebBrowser();
                    TabPage tb = tc.TabPages[pa.PANumber];
                    tb.Controls.Add(web);
                    web.Dock = DockStyle.Fill;
                    
                    // The browser is first pointed at a blank page and written empty if a document
                    // already exists. DocumentText then replaces that with the PA summary.
                    web.Navigate("about:blank");
                    if (web.Document != null)
                        web.Document.Write(string.Empty); 

                    web.DocumentText = string.Format("<h2>{0}, {1}<br/>{2} - {3} | {4}, {5}</h2>", 
                        pa.PANumber, DTime.IntervalText(pa.StartDate, pa.EndDate),
                        pa.Ref, pa.ProviderName, pa.LastName, pa.FirstName) +
                        "<h2>Procedure Codes:</h2>" + PAProviderFacade.CreateHtmlTable(pa.ProceduresInfo) +
                        "<h2>Providers:</h2>" + PAProviderFacade.CreateHtmlTable(pa.ProvidersInfo) +
                        "<h2>Full Details:</h2>" + PAProviderFacade.CreateHtmlTable(pa.CPTInfo) + 
                        "<h2>ICD:</h2>" + PAProviderFacade.CreateHtmlTable(pa.DiagnosisInfo);
                }
                form.ShowDialog();
            } 
        }

        /// <summary>
        /// Plan and info cells are drawn by hand as equal-width slots, one per DrawUnit. Plan slots
        /// show each daily plan entry's units as "&lt;n&gt;U". Info slots come from
        /// ServiceLineFacade.GetServiceDrawUnits. Other cells, and these cells when there are no
        /// units, keep default painting because e.Handled stays false.
        /// </summary>
        void grid__CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            List<DrawUnit> drawUnits = null;
            if (e.RowIndex >= 0 && e.ColumnIndex >= 0)
            {
                if (e.ColumnIndex == cPlan.Index)
                {
                    var line = grid_.Rows[e.RowIndex].Tag as ServiceLine;
                    if (line != null) 
                        drawUnits = line.DailyPlan.Select(p => new DrawUnit() { Text = p.Units + "U" }).ToList();
                }
                else if (e.ColumnIndex == cInfo.Index)
                {
                    var line = grid_.Rows[e.RowIndex].Tag as ServiceLine;
                    if (line != null) 
                        drawUnits = ServiceLineFacade.Instance.GetServiceDrawUnits(line);
                }
            }
            if (drawUnits != null && drawUnits.Any())
            {
                var paintParts = DataGridViewPaintParts.Background
                    | DataGridViewPaintParts.ErrorIcon | DataGridViewPaintParts.Focus
                    | DataGridViewPaintParts.SelectionBackground;
                e.Paint(e.CellBounds, paintParts);
                var r = e.CellBounds;
                var g = e.Graphics;
                // Integer division sets the slot width. A 100-pixel cell with 3 units gives
                // 33-pixel slots, and the leftover pixel keeps the background painted above.
                var w = r.Width / drawUnits.Count;
                RectangleF[] rects = new RectangleF[drawUnits.Count];

                for (int i = 0; i < drawUnits.Count; i++)
                {
                    rects[i] = new RectangleF(r.X + w * i, r.Y, w, r.Height);
                    string msg = drawUnits[i].Text;
                    // A selected cell overrides every slot's colors with the system highlight
                    // colors, so it still looks selected.
                    var isSelected = grid_.Rows[e.RowIndex].Cells[e.ColumnIndex].Selected;
                    SolidBrush backBrush = new SolidBrush(isSelected ? SystemColors.Highlight : drawUnits[i].BackColor);
                    SolidBrush foreBrush = new SolidBrush(isSelected ? SystemColors.HighlightText : drawUnits[i].ForeColor);
                    g.FillRectangle(backBrush, rects[i]);
                    Font font = drawUnits[i].Font;
                    if (font == null)
                        font = grid_.Font;
                    // Text is centred in its slot, measured with the unit's font or the grid's
                    // font when the unit has none.
                    SizeF textSize = g.MeasureString(msg, font);
                    float locY = rects[i].Y + (rects[i].Height - textSize.Height) / 2;
                    float locX = rects[i].X + (rects[i].Width - textSize.Width) / 2;
                    g.DrawString(msg, font, foreBrush,
                        new RectangleF(locX, locY, textSize.Width, textSize.Height));
                    backBrush.Dispose();
                    foreBrush.Dispose();
                    // A thin gray divider is drawn on the left edge of every slot except the
                    // first.
                    if (i > 0)
                    {
                        using (Pen line = new Pen(Brushes.Gray, 0.01f))
                            g.DrawLine(line, rects[i].X, rects[i].Y, rects[i].X, rects[i].Bottom);
                    }
                } 
                // The border is drawn last so it sits over the slots. Handled stops the grid from
                // painting the cell again.
                e.Paint(e.CellBounds, DataGridViewPaintParts.Border);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Clears the RA grid, error list and info label, then fills them for the current row's
        /// line. The info label lists the schedule and plan items and appends the ICD text.
        /// </summary>
        void grid__SelectionChanged(object sender, EventArgs e)
        {
            gvRA_.DataSource = null;
            lstRAError_.Rows.Clear();
            lblInfo_.Text = "";
            TELBELIA.DomainModel.Billing.ServiceLine line = grid_.CurrentRow == null ? null : grid_.CurrentRow.Tag as TELBELIA.DomainModel.Billing.ServiceLine;
            if (line != null)
            {
                // With EachLine loading, RA lines are fetched once and cached in line.RALines. The
                // null check means a cached empty list is not reloaded.
                if (GetRALoadingType == RALoadingType.EachLine && line.RALines == null)
                {
                    // The wait cursor is set and DoEvents lets it appear before the blocking query
                    // runs.
                    var cur = Cursor.Current;
                    Cursor.Current = Cursors.WaitCursor;
                    Application.DoEvents();

                    line.RALines = RALineFacade.Instance.GetList(Adapt.Open, line.ServiceDate, line.Medicaid, line.Provider);

                    Application.DoEvents();
                    Cursor.Current = cur;
                }

                // The bound RA lines are the cached ones joined with RecentRALines, highest ICN
                // first.
                var list = (line.RALines ?? new List<RALine>()).Union(line.RecentRALines);
                var listUnion = list.OrderByDescending(r => r.ICN).ToArray();
                gvRA_.DataSource = listUnion;
                Application.DoEvents();

                // EOB error descriptions are listed only when the line has no RA lines to show.
                if (!listUnion.Any() && line.LastEOB != null && line.LastEOB.Any())
                {
                    foreach (var err in line.LastEOB)
                    {
                        string desc = RAErrorFacade.Instance.GetDescription(Adapt.Open, err);
                        if (!string.IsNullOrEmpty(desc))
                            lstRAError_.Rows.Add(err, desc);
                    }
                }
                List<string> reason = new List<string>();
                reason.Add("Schedule on " + line.ServiceDate.ToLongDateString());

                if (line.ServicePlan != null)
                {
                    foreach (var pl in line.ServicePlan.Items.Keys)
                    {
                        if (line.ServicePlan.Items[pl].Count == 0) continue;
                        foreach (var p in line.ServicePlan.Items[pl])
                            reason.Add(string.Format("{0}: {1}-{2}U", pl.ToString(), p.Code.ToString(), p.Units.ToString()));
                    }
                    // Identical entries are grouped. Three copies of "X: C-2U" become "3 x X:
                    // C-2U", and single entries are indented by three spaces instead. Without a
                    // service plan the label is not set here, so only the ICD text may appear.
                    lblInfo_.Text = string.Join("\n", reason.GroupBy(x => x).Select(x => (x.Count() == 1 ? "   " : x.Count().ToString() + " x ") + x.First()));
                }
                if (line.ICDText != null)
                    lblInfo_.Text += "\n---------\n" + line.ICDText.Replace(",", "").Replace("\n", ", ");

                Application.DoEvents();
            }
        }
        /// <summary>
        /// Only stores the list. The grid changes only when ShowLines is called.
        /// </summary>
        public void SetLines(List<TELBELIA.DomainModel.Billing.ServiceLine> lines)
        {
            lines_ = lines; 
        }

        /// <summary>
        /// Restricts the filter to the given lines' ids, stored in teGroupFilter.Tag with
        /// "SELECTED" as a visible marker, and turns fast filtering on. The guard stops
        /// CheckedChanged from filtering midway. It is restored to its earlier value rather than
        /// cleared. So when called during a running filter pass, the final FastFilter returns at
        /// once.
        /// </summary>
        public void SetGroupFilter(List<TELBELIA.DomainModel.Billing.ServiceLine> lines)
        {
            var old = blockFastFilter_;
            if (!old)
                blockFastFilter_ = true;

            teGroupFilter.Tag = new HashSet<int>(lines.Select(l => l.Id));
            teGroupFilter.Text = "SELECTED";
            chkFastFilter.Checked = true;

            if (!old)
                blockFastFilter_ = false;
            
            FastFilter();
        }

        /// <summary>
        /// Rebuilds all rows for the given lines. The progress bar is shown while rows are added
        /// and hidden afterwards.
        /// </summary>
        public void ShowLines(List<TELBELIA.DomainModel.Billing.ServiceLine> lines, ProgressBar progress)
        {
            // Recorded before the rows are built. FastFilter compares later results against this
            // set.
            displayedLines_ = new HashSet<TELBELIA.DomainModel.Billing.ServiceLine>(lines);
            grid_.Rows.Clear();
            // Autosizing is off while rows are added, so sizing is not recomputed for every row.
            // It is turned back on afterwards.
            grid_.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            grid_.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing;
            // Rows are sorted by Medicaid, then service date, then service type.
            var lns = lines.OrderBy(e => e.Medicaid).ThenBy(e => e.ServiceDate).ThenBy(e => e.ServiceType).ToList();
            progress.Maximum = lns.Count();
            progress.Minimum = 0;
            progress.Value = 0;
            progress.Visible = true;
            foreach (TELBELIA.DomainModel.Billing.ServiceLine e in lns)
            {
                int n = grid_.Rows.Add();
                // The Tag must be set before FillLine, which reads the line back through GetLine.
                grid_.Rows[n].Tag = e;
                FillLine(n);
                // The progress bar updates only at rows 0, 1000, 2000 and so on.
                if (n % 1000 == 0 )
                    progress.Value = n;
            }

            progress.Visible = false;
            grid_.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells;
            // Header totals and the claimable amount use the input list, which holds the same
            // lines as the sorted rows.
            cToBill.HeaderText = string.Format("To Bill: ${0}", lines.Sum(e => e.ToBill)); 
            cPaid.HeaderText = string.Format("Paid: ${0}", lines.Sum(e => e.Paid)); 
            cOwn.HeaderText = string.Format("Own: ${0}", lines.Sum(e => e.Own));

            // The claimable figure counts only lines IsBillable accepts under the delay setting,
            // at ToBill minus Paid each.
            lblClaimable_.Text = string.Format("Claimable: ${0}", GetBillableAmount(chkDelay_.Checked, lines));
        } 

        TELBELIA.DomainModel.Billing.ServiceLine GetLine(int rowIndex)
        {
            return grid_.Rows[rowIndex].Tag as TELBELIA.DomainModel.Billing.ServiceLine;
        }

        /// <summary>
        /// Maps row index to line for each row whose check cell converts to true. A null or
        /// empty-string cell counts as unchecked, and rows without a ServiceLine Tag are skipped.
        /// The dictionary is rebuilt on every read.
        /// </summary>
        public Dictionary<int, TELBELIA.DomainModel.Billing.ServiceLine> CheckedLines
        {
            get
            {
                var d = new Dictionary<int, TELBELIA.DomainModel.Billing.ServiceLine>();               
                foreach (DataGridViewRow row in grid_.Rows)
                {
                    object cell = row.Cells[cCheck.Name].Value;
                    var isChecked = cell != null && (cell as string) != "" && Convert.ToBoolean(cell);
                    if (isChecked)
                    {
                        TELBELIA.DomainModel.Billing.ServiceLine line = row.Tag as TELBELIA.DomainModel.Billing.ServiceLine;
                        if (line != null)
                            d.Add(row.Index, line);
                    }
                }
                return d;
            }
        }

        /// <summary>
        /// Includes every row, with a null value where the Tag is not a ServiceLine.
        /// </summary>
        public Dictionary<int, TELBELIA.DomainModel.Billing.ServiceLine> AllLines
        {
            get
            {
                var d = new Dictionary<int, TELBELIA.DomainModel.Billing.ServiceLine>();
                foreach (DataGridViewRow row in grid_.Rows)
                    d.Add(row.Index, row.Tag as TELBELIA.DomainModel.Billing.ServiceLine);
                return d;
            }
        }

        /// <summary>
        /// Asks for a label and writes it to every checked line. Blank input clears the label to
        /// null, and other input is trimmed and upper-cased, so " abc " becomes "ABC".
        /// </summary>
        public void SetLabel()
        {
            AskText askNoteForm = new AskText();
            if (askNoteForm.ShowDialog() == DialogResult.OK)
            {
                string newval = askNoteForm.Value.Trim() == "" ? null : askNoteForm.Value.Trim().ToUpper();
                var lines = CheckedLines;
                // Old labels are kept per line so they can be restored if the update fails.
                var oldValues = lines.ToDictionary(x => x.Value, x => x.Value.Label);
                // Labels are set in memory before the database update, because the update reads
                // them from the lines.
                lines.Values.ToList().ForEach(x => x.Label = newval);
                var conn = Adapt.Open;
                var tran = conn.BeginTransaction();
                try
                {
                    SQLCommandFactory.Current.Update(lines.Values.ToList(),
                        x => x.Label).CreateCommand(conn, tran).ExecuteNonQuery();
                    tran.Commit();
                    // Cells are refreshed only after a successful commit. On failure the old
                    // labels go back on the lines and the grid is left as it was.
                    foreach (var line in lines) 
                        FillLabel(line.Key, line.Value);
                }
                catch (Exception ex)
                {
                    tran.Rollback();
                    lines.Values.ToList().ForEach(x => x.Label = oldValues[x]);
                    MessageBox.Show(ex.Message);
                }
            }
        }

        void FillLabel(int rowIndex, TELBELIA.DomainModel.Billing.ServiceLine line)
        {
            // A null label shows as an empty cell.
            grid_[cLabel.Index, rowIndex].Value = line.Label == null ? "" : line.Label;
        }

        /// <summary>
        /// Writes rate, amounts and status for one row. The rate cell always shows the calculated
        /// per-unit amount. It is yellow when a manual Rate is set on the line and white otherwise.
        /// </summary>
        void FillMoney(int rowIndex, TELBELIA.DomainModel.Billing.ServiceLine line)
        {
            grid_[cRate.Index, rowIndex].Value = line.CalculatedRate.AmountPerUnit.ToString();
            grid_[cRate.Index, rowIndex].Style.BackColor = line.Rate == null ? Color.White : Color.Yellow;
            grid_[cOwn.Index, rowIndex].Value = line.Own;
            grid_[cPaid.Index, rowIndex].Value = line.Paid;
            grid_[cToBill.Index, rowIndex].Value = line.ToBill;
            grid_[cStatus.Index, rowIndex].Value = TELBELIA.DomainModel.Billing.ServiceLineStatus.GetTitle(line.Status.Type);
        }

        /// <summary>
        /// Fills every cell of row n from its line. As a side effect it stores the computed PA
        /// message in line.PAError. Rows whose Tag is not a ServiceLine are left untouched.
        /// </summary>
        public void FillLine(int n)
        {
            var line = GetLine(n);
            if (line != null)
            {
                // Blank means eligibility is not known (null). YES is shown on green and NO on
                // gray.
                grid_[cEligibility.Index, n].Value = line.Eligibility == null ? "" : line.Eligibility.IsEligibile ? "YES" : "NO";
                grid_[cEligibility.Index, n].Style.BackColor = line.Eligibility == null ? Color.White : line.Eligibility.IsEligibile ? Color.LightGreen : Color.LightGray;
                grid_[cName.Index, n].Value = line.FullName;
                grid_[cMedicaid.Index, n].Value = line.Medicaid;
                grid_[cDB.Index, n].Value = line.DB;
                grid_[cProvider.Index, n].Value = line.Provider;
                // The date is formatted by DTime with "/" separators and followed by the first
                // three letters of the weekday name, such as "Mon".
                grid_[cDate.Index, n].Value = DTime.ToyyyyMMdd(new DTime(line.ServiceDate), "/") + " - " + line.ServiceDate.DayOfWeek.ToString().Substring(0, 3);
                grid_[cDate.Index, n].Style.BackColor = line.IsActive ? Color.White : Color.LightGray;
                string programType = line.ProgramType.ToString();                
                // Lock-in reference and NPI are added only for FFS lines dated before
                // ServiceItemFacade.ICD10Date. A rendering provider id is appended for any line.
                // Spaces, commas and colons are trimmed from both ends.
                if (line.ProgramType == (MedicaidProviderType.FFS) && line.ServiceDate < ServiceItemFacade.ICD10Date)
                {
                    if (!string.IsNullOrEmpty(line.LockInREF))
                        programType += string.Format(":{0}", line.LockInREF);
                    if (line.LockInItem != null)
                        programType += string.Format(",NPI{0}", line.LockInItem.NPI);
                }
                if (!string.IsNullOrEmpty(line.RenderingProviderId))
                    programType += ":" + line.RenderingProviderId;

                grid_[cProgramType.Index, n].Value = programType.Trim(new char[] {' ', ',', ':'});
                grid_[cCPT.Index, n].Value = line.CPT;
                string paID = line.PAItem != null ? line.PAItem.PA : "";
                string paError = "";
                var color = Color.White;

                // PA checks run in a fixed order, and only the first failing one is reported, each
                // with its own color. The provider, details code and details date checks apply
                // only to FFS lines.
                if (line.HasPA)
                {
                    if (!line.HasPAOnDate)
                    {
                        paError = "OUT OF DATE";
                        color = Color.Yellow;
                    }
                    else if (!line.HasPALineCPT)
                    {
                        paError = "NO PROC CODE";
                        color = Color.Pink;
                    }
                    else if (!line.HasPALineModifier)
                    {
                        paError = "NO MODIFIER";
                        color = Color.LightPink;
                    }
                    else if (!line.HasPADetailsProvider && line.ProgramType == MedicaidProviderType.FFS)
                    {
                        paError = "NO PROVIDER";
                        color = Color.Orange;
                    }
                    else if (!line.HasPADetailsCPT && line.ProgramType == MedicaidProviderType.FFS)
                    {
                        paError = "NO DETAILS PROC CODE";
                        color = Color.Pink;
                    }
                    else if (!line.HasPADetailsOnDate && line.ProgramType == MedicaidProviderType.FFS)
                    {
                        paError = "NO DETAILS ON DATE";
                        color = Color.Yellow;
                    }
                    else if (line.HasPAMultiplyLines)
                    {
                        paError = "MULTIPLY LINES";
                        color = Color.LightBlue;
                    }
                    else if (line.HasPAMultiplyDetails)
                    {
                        paError = "DETAILS vs LINES";
                        color = Color.LightBlue;
                    }
                }

                // An internal PA error takes precedence over the computed message. Otherwise the
                // message and PA number are joined with " - ", and trimming removes the dash when
                // either side is empty. No error with PA "P1" gives "P1". An out-of-date PA "P1"
                // gives "OUT OF DATE - P1".
                line.PAError = paError; 

                if (!string.IsNullOrEmpty(line.PAInternalError))
                {
                    line.PAError = line.PAInternalError;
                } 
                else
                {                   
                    line.PAError = (paError + (string.IsNullOrEmpty(paError) ? "" : " - ") + paID).Trim(new char[] { '-', ' ' });
                }
                grid_[cPA.Index, n].Value = line.PAError;
                grid_[cPA.Index, n].Style.BackColor = color;
                grid_[cICD.Index, n].Value = line.FirstICD;
                // The ICD cell turns green only for ICD10-era lines whose first code is approved
                // for this member. The approval check takes the open connection for every row
                // filled.
                if (line.ServiceDate >= ServiceItemFacade.ICD10Date && line.FirstICD != null && !string.IsNullOrEmpty(line.ICD))
                    grid_[cICD.Index, n].Style.BackColor = ICD10ApproveStatusFacade.Instance.IsApproved(Adapt.Open, line.FirstICD, line.Medicaid) 
                        ? Color.LightGreen : Color.White;
                // Info and plan cells hold no text, because grid__CellPainting draws them from the
                // line.
                grid_[cInfo.Index, n].Value = "";
                grid_[cPlan.Index, n].Value = "";
                FillMoney(n, line);
                grid_[cClaims.Index, n].Value = line.ClaimsInfo;
                FillLabel(n, line); 
                // The error text is the status wrapped in dashes followed by the last EOB text,
                // for example "-S-X". The error double-click handler trims those outer dashes.
                grid_[cError.Index, n].Value = (string.IsNullOrEmpty(line.TellusStatus) ? "" : "-" + line.TellusStatus + "-") + line.LastEOBText;
            }
        }
        
        /// <summary>
        /// Groups the checked lines by provider into one Info task each. Checked lines for two
        /// providers give two tasks.
        /// </summary>
        public List<Task> CreateCheckedLinesViewTask()
        {
            List<Task> tasks = new List<Task>();
            var l = CheckedLines;
            foreach (var provider in l.Values.GroupBy(x => x.Provider))
            {
                tasks.Add(new Task() { Provider = provider.Key, Type = TaskType.Info, Lines = provider.ToList() });
            }
            return tasks;
        }

        public void SendVoid()
        {
            // delayBilling is passed as false; SendClaim reads it only for primary claims.
            SendClaim(ClaimType.Void, false);
        }

        /// <summary>
        /// Builds one claim task per line, carrying the claim XML from CreateClaim, the given
        /// priority as Sort and the line id. Each line needs Eligibility and CalculatedRate set,
        /// because their members are read directly.
        /// </summary>
        List<Claiming.CTask> PrepareClaimTasks(List<TELBELIA.DomainModel.Billing.ServiceLine> lines, int priority)
        {
            var tasks = new List<Claiming.CTask>();
            foreach (var l in lines)
            {
                var ref_ = l.LockInREF;
                var npi = l.LockInItem == null ? null : l.LockInItem.NPI;
                var providerName = l.LockInItem == null ? null : l.LockInItem.Name;
                var icd10 = l.ServiceDate >= ServiceItemFacade.ICD10Date;
                var c = new CreateClaim(l.PAItem == null ? null : l.PAItem.PA, l.Eligibility.Member,
                    l.Eligibility.LastName.Trim(), l.Eligibility.FirstName.Trim(), l.ToBill, ref_, l.Provider, l.Provider, ref_,
                    new DTime(l.Eligibility.DOB), new DTime(l.ServiceDate), new DTime(l.ServiceDate), l.CalculatedRate.Modifier, l.CPT, l.Eligibility.Sex, l.ICDForBilling(), (uint)l.Units);
                tasks.Add(new Claiming.CTask()
                {
                    Provider = l.Provider,
                    Sort = priority,
                    CreateTime = DTime.Now,
                    Medicaid = l.Medicaid,
                    ServiceDate = new DTime(l.ServiceDate),
                    Text = c.XML,
                    Type = Claiming.CTask.Types.Claim,
                    ServiceLineId = l.Id
                });
            }
            return tasks;
        }

        /// <summary>
        /// Sums ToBill minus Paid over the lines IsBillable accepts, passing it the inverse of
        /// delayBilling. A line with ToBill 100 and Paid 40 adds 60.
        /// </summary>
        public float GetBillableAmount(bool delayBilling, List<ServiceLine> lines)
        {
            var lns = lines.Where(l => ServiceLineFacade.Instance.IsBillable(l, !delayBilling)).ToList();
            return lns.Sum(x => x.ToBill - x.Paid);
        }

        /// <summary>
        /// Primary claims take the checked lines IsBillable accepts, or all checked lines with
        /// forceNewClaim. Void and adjust take adjustable lines that have a last paid ICN. Each
        /// kind writes one 837P file under a new claim package id and labels its lines. Labels are
        /// saved in one transaction, and the upload prompt runs only after that save succeeds.
        /// </summary>
        public void SendClaim(ClaimType type, bool delayBilling, bool forceNewClaim = false)
        {
            Dictionary<int, TELBELIA.DomainModel.Billing.ServiceLine> lines = new Dictionary<int, ServiceLine>();
            List<string> paths = new List<string>();
            if (type == ClaimType.Primary)
            {
                var l = forceNewClaim ? CheckedLines.ToDictionary(x => x.Key, x => x.Value) :
                    CheckedLines
                    .Where(x => ServiceLineFacade.Instance.IsBillable(x.Value, !delayBilling))
                    .ToDictionary(x => x.Key, x => x.Value);
                // Splitting runs before the empty check, but its result is used only when at least
                // one line remains.
                var splitted = ServiceLineFacade.SplitLines(l.Values.ToList());
                if (l.Any())
                {                    
                    // The package id goes into both the file and each line's label, so package 57
                    // gives "CLAIM57".
                    var id = Claiming.ClaimPackage.Create(Claiming.ClaimPackage.Types.New);
                    paths.Add(Engine.Prepare837p(splitted.ToArray(), id, type, false, false));
                    foreach (var line in l)
                    {
                        lines[line.Key] = line.Value;
                        // Labels change only in memory here. The database write happens after both
                        // branches.
                        line.Value.Label = string.Format("CLAIM{0}", id);
                    }
                }
            }
            else if (type == ClaimType.Void || type == ClaimType.Adjust)
            {
                var l = CheckedLines.Where(x => ServiceLineFacade.Instance.IsAdjustable(x.Value))
                    .ToDictionary(x => x.Key, x => x.Value);
                if (l.Any())
                {
                    var ids = l.Select(s => s.Value.Id).ToList();
                    if (ids.Any())
                    {
                        // Paid RA lines come from the database for these ids plus each checked
                        // line's RecentRALines. Unpaid ones are removed before grouping.
                        var ralines = RALineFacade.Instance.GetByLines(Adapt.Open, ids);
                        var ralines2 = CheckedLines.Values.SelectMany(x => x.RecentRALines);
                        var raLinesUnion = ralines.Union(ralines2).ToList();
                        raLinesUnion.RemoveAll(x => !x.IsPaid);
                        // RA lines are grouped by provider, Medicaid and date through
                        // ServiceLineKey, and each group keeps its highest ICN. With ICNs 10 and
                        // 12 under one key, 12 becomes that line's LastPaidICN.
                        var raDictionary = raLinesUnion.GroupBy(r => new ServiceLineKey() { Provider = r.Provider, Medicaid = r.Medicaid, Date = r.ServiceDate })
                            .ToDictionary(x => x.Key, x => x.OrderBy(s => s.ICN).Last());
                        foreach (var line in l)
                            if (raDictionary.ContainsKey(line.Value.Key))
                                line.Value.LastPaidICN = raDictionary[line.Value.Key].ICN;
                    }
                    // Lines with no paid ICN are dropped. If none remain, the method returns
                    // without creating a package or prompting.
                    var remove = l.Where(x => x.Value.LastPaidICN == null).Select(x => x.Key).ToList();
                    foreach (var id in remove) l.Remove(id); 
                    if (!l.Any()) return;

                    var id1 = Claiming.ClaimPackage.Create(type == ClaimType.Adjust ? Claiming.ClaimPackage.Types.Adjust : Claiming.ClaimPackage.Types.Void);
                    paths.Add(Engine.Prepare837p(l.Values.ToArray(), id1, type, false, false));
                    foreach (var line in l)
                    {
                        lines[line.Key] = line.Value;
                        // Labels read "ADJUST" or "VOID" followed by the package id.
                        line.Value.Label = string.Format("{0}{1}", type == ClaimType.Adjust ? "ADJUST" : "VOID", id1);
                    }
                }
            }

            // On a failed save the error is shown and the method returns before any upload prompt.
            if (lines.Any())
            {
                var conn = Adapt.Open;
                var tran = conn.BeginTransaction();
                try
                {
                    SQLCommandFactory.Current.Update(lines.Values.ToList(), x => x.Label).CreateCommand(conn, tran).ExecuteNonQuery();
                    tran.Commit();
                    foreach (var line in lines)
                        FillLabel(line.Key, line.Value);
                }
                catch (Exception ex)
                {
                    tran.Rollback();
                    MessageBox.Show(ex.Message);
                    return;
                }
            }

            foreach (var path in paths)
            {
                PromptClaimUpload(path);
            }
        }

        /// <summary>
        /// Offers to upload the generated file by robot. Declining opens the containing folder
        /// instead.
        /// </summary>
        private void PromptClaimUpload(string filePath)
        {
            filePath = ResolveGeneratedClaimFile(filePath);
            string folder = Path.GetDirectoryName(filePath);
            var result = MessageBox.Show("Saved to " + filePath + "\r\n\r\nWould you like to upload file by robot?", "Send Claims", MessageBoxButtons.YesNo);
            if (result != DialogResult.Yes)
            {
                OpenFolder(folder);
                return;
            }
            StartClaimUploadRobot(filePath);
        }

        /// <summary>
        /// Accepts a file path or a folder path. An existing file is returned as is. Otherwise a
        /// folder (the path itself or its parent) holding exactly one file yields that file. Any
        /// other case returns the input unchanged.
        /// </summary>
        private string ResolveGeneratedClaimFile(string filePath)
        {
            if (File.Exists(filePath))
                return filePath;

            string folder = Directory.Exists(filePath) ? filePath : Path.GetDirectoryName(filePath);
            if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
            {
                var files = Directory.GetFiles(folder);
                if (files.Length == 1)
                    return files[0];
            }

            return filePath;
        }

        /// <summary>
        /// Finds the MMIS credential whose Login equals the fixed login string and starts the
        /// EligibilityRobot with it and the claim file. When the credential is missing, a message
        /// is shown and nothing starts.
        /// </summary>
        private void StartClaimUploadRobot(string filePath)
        {
            var credential = Billing.Engine.GetMMISPasswords(TELBELIA.ConnectConfig.ConnectToCloud).FirstOrDefault(x => x.Login == "YOUR_MMIS_LOGIN");
            if (credential == null)
            {
                MessageBox.Show("MMIS credentials not found for YOUR_MMIS_LOGIN.");
                return;
            }

            // The robot writes its result to upload-result.txt beside the claim file, and the
            // finish message reads it from there.
            var resultPath = Path.Combine(Path.GetDirectoryName(filePath), "upload-result.txt");
            var robot = new EligibilityRobot();
            int uploadFinishedMessageShown = 0;
            robot.Start(new EligibilityRobotRequest
            {
                Login = credential.Login,
                Password = credential.Password,
                SecretCode = credential.SecretCode,
                FilePath = filePath,
                ResultPath = resultPath,
                Headless = false,
                ProgressChanged = context =>
                {
                    // Only a Done notification matters. Interlocked.Exchange lets just the first
                    // one show a message, even if callbacks come from several threads.
                    if (context != null && context.Progress != null && context.Progress.Done)
                    {
                        if (Interlocked.Exchange(ref uploadFinishedMessageShown, 1) == 1)
                            return;

                        // BeginInvoke runs the message box on the grid's UI thread. It shows the
                        // result file's text if the file exists, else the progress message, else a
                        // default text.
                        grid_.BeginInvoke((Action)(() =>
                        {
                            var result = File.Exists(resultPath) ? File.ReadAllText(resultPath) : context.Progress.Message;
                            MessageBox.Show(string.IsNullOrWhiteSpace(result) ? "Claim upload robot finished." : result);
                        }));
                    }
                }
            });
            // Shown right after Start returns. The finish message comes later from the progress
            // callback.
            MessageBox.Show("Claim upload robot started.");
        }

        private void OpenFolder(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder))
                return;

            // On Unix the folder is opened with xdg-open. Elsewhere the folder path itself is
            // started with no arguments.
            Process.Start(Environment.OSVersion.Platform == PlatformID.Unix ? "xdg-open" : folder, Environment.OSVersion.Platform == PlatformID.Unix ? folder : "");
        }

        /// <summary>
        /// Signature of DisplayGroup. It receives the lines FastFilter selected, or all lines when
        /// fast filtering is off.
        /// </summary>
        public delegate void DisplayGroupEvent(List<TELBELIA.DomainModel.Billing.ServiceLine> lines);

        /// <summary>
        /// Writes adjustment tasks as CSV files for a node robot, one file per provider. Adjustable
        /// checked lines are matched to their paid RA lines, grouped by provider and then by
        /// provider, Medicaid and date. Each row holds the group's highest ICN and the service
        /// line's ToBill amount. Providers without MMIS credentials get a message and are skipped.
        /// </summary>
        public void AdjustPerNodeRobot()
        {
            var passwords = Billing.Engine.GetMMISPasswords(TELBELIA.ConnectConfig.ConnectToCloud);

            var lines = CheckedLines
                  .Where(l => ServiceLineFacade.Instance.IsAdjustable(l.Value))
                  .ToDictionary(x => x.Key, x => x.Value);
            if (lines.Any())
            {
                var ids = lines.Select(s => s.Value.Id).ToList();
                if (ids.Any())
                {
                    var ralines = RALineFacade.Instance.GetByLines(Adapt.Open, ids);
                    var ralines2 = lines.Values.SelectMany(l => l.RecentRALines);
                    var raLinesUnion = ralines.Union(ralines2).ToList();
                    // Only paid RA lines can be adjusted, so unpaid ones are removed before
                    // grouping.
                    raLinesUnion.RemoveAll(x => !x.IsPaid);
                    var raProviders = raLinesUnion.GroupBy(l => l.Provider);
                    foreach (var provider in raProviders)
                    {
                        // Credentials are matched on a ProviderId equal to the RA line's provider.
                        var cred = passwords.FirstOrDefault(f => f.ProviderId == provider.Key);
                        if (cred == null)
                        {
                            MessageBox.Show("MMIS credentials not found for provider " + provider.Key + ".");
                            continue;
                        }
                        string[] excelHeader = new string[] { "Username", "Password", "ICN", "Amount" };
                        List<List<string>> rawData = new List<List<string>>();
                        var raDictionary = provider.GroupBy(p => new ServiceLineKey() { Provider = provider.Key, Medicaid = p.Medicaid, Date = p.ServiceDate })
                            .ToDictionary(x => x.Key, x => x.ToList());
                        foreach (var line in raDictionary)
                        {
                            // The service line is found by the same date, provider and Medicaid as
                            // the RA group key, and its ToBill becomes the row's amount.
                            var serviceLine = lines.Values.FirstOrDefault(f => f.ServiceDate == line.Key.Date && f.Provider == line.Key.Provider && f.Medicaid == line.Key.Medicaid);
                            var lastICN = line.Value.OrderBy(x => x.ICN).Last().ICN;
                            List<string> data = new List<string>();
                            // Only the first row carries credentials. With three groups, a row
                            // with login, password, ICN and amount is followed by two rows with
                            // empty login and password.
                            data.Add(rawData.Any() ? "" : cred.Login);
                            data.Add(rawData.Any() ? "" : cred.Password);
                            data.Add(lastICN.ToString());
                            data.Add(serviceLine.ToBill.ToString());
                            rawData.Add(data);
                        }
                        // A new GUID folder for each provider keeps task files from overwriting
                        // each other.
                        string tasksFolder = "adjust-" + Guid.NewGuid().ToString();
                        var taskCsv = Common.CsvExport.Generate(rawData, ",", excelHeader);
                        Common.CsvExport.Save("task", taskCsv, false, @"c:\kdcdata\nodetask\" + tasksFolder);
                    }
                }
            }
        }
    }
}
