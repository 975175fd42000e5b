/*
 * Builds the billing window with five tabs and hands their controls to panel objects that do the
 * work. The form lays out the controls, wires the buttons to ServiceLineGridPanel actions and
 * loads the lines for the chosen date range. BillStatPanel gets the lines and filter of the lines
 * panel through delegates. LoadLines finds the fast filter box by name, so that name must match
 * the one given in InitializeComponent.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using CMN;
using TELBELIA.DomainModel.Billing;
using TELBELIA.Persistence.Billing;

namespace Billing
{
    /// <summary>The main window: a tab each for service lines, bill statistics, PA, payments and units.</summary>
    public class MainForm : Form
    {
        public ServiceLineGridPanel LinesPanel;
        public BillStatPanel BillStat;
        public BillingPAPanel PAPanel;
        public BillingPaymentsPanel PaymentsPanel;
        public BillingUnitsPanel UnitsPanel;

        TabControl tabs = new TabControl { Dock = DockStyle.Fill };
        DateTimePicker dtpLinesFrom = new DateTimePicker(), dtpLinesTo = new DateTimePicker();
        Button btnLoad = new Button { Text = "Load" }, btnSendClaim = new Button { Text = "Send claims", AutoSize = true },
            btnVoid = new Button { Text = "Void" }, btnAdjust = new Button { Text = "Adjust" },
            btnAdjustPerNodeRobot = new Button { Text = "Adjust per node robot", AutoSize = true },
            btnPrepareClaimFilters = new Button { Text = "Claim filters", AutoSize = true };
        /// <summary>
        /// Three RA loading choices, handed to LinesPanel together; the first one starts checked.
        /// </summary>
        RadioButton[] rbRALoading = { new RadioButton { Checked = true, AutoSize = true }, new RadioButton { AutoSize = true }, new RadioButton { AutoSize = true } };
        CheckBox chkDelay = new CheckBox { Text = "Delay", AutoSize = true };
        Label lblClaimable = new Label { AutoSize = true }, lblInfo = new Label { Dock = DockStyle.Fill };
        ProgressBar progressBar = new ProgressBar { Visible = false };
        FlowLayoutPanel filtersPanel = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        /// <summary>
        /// gridLines is the one editable grid, because of its checkbox column; the other grids are
        /// read-only.
        /// </summary>
        DataGridView gridLines = Grid(false), gvRA = Grid(true), lstRAError = Grid(true);

        DataGridView gridBillStat = Grid(true);
        Button btnBillStatRefresh = new Button { Text = "Refresh" };
        NumericUpDown updPercentage = new NumericUpDown { Value = 30 };

        DataGridView gridPA = Grid(true);
        Button btnPARefresh = new Button { Text = "Refresh" };
        TextBox tePASearch = new TextBox(), teMedicaidSearch = new TextBox();

        DataGridView gridPayments = Grid(true);
        DateTimePicker dtpPaymentsFrom = new DateTimePicker(), dtpPaymentsTo = new DateTimePicker();
        Button btnPaymentsRefresh = new Button { Text = "Refresh" };

        DataGridView gridUnits = Grid(true);
        DateTimePicker dtpUnitsFrom = new DateTimePicker(), dtpUnitsTo = new DateTimePicker();
        Button btnUnitsRefresh = new Button { Text = "Refresh" };

        public MainForm()
        {
            // Runs first, so the grids have their columns and filtersPanel has its named controls
            // before the panels receive them.
            InitializeComponent();

            LinesPanel = new ServiceLineGridPanel(gridLines, gvRA, lstRAError, lblInfo, rbRALoading, filtersPanel, lblClaimable, chkDelay);
            // Shows a group's lines using the shared progress bar.
            LinesPanel.DisplayGroup += lines => LinesPanel.ShowLines(lines, progressBar);
            BillStat = new BillStatPanel(btnBillStatRefresh, gridBillStat, updPercentage);
            // These are delegates, so bill statistics read the lines and filter as they are at
            // that moment, not as they were when the form was built.
            BillStat.GetServiceLines = () => LinesPanel.Lines;
            BillStat.GetLineFilter = LinesPanel.CreateFilter;
            PAPanel = new BillingPAPanel(btnPARefresh, gridPA, tePASearch, teMedicaidSearch);
            PaymentsPanel = new BillingPaymentsPanel(dtpPaymentsFrom, dtpPaymentsTo, btnPaymentsRefresh, gridPayments);
            UnitsPanel = new BillingUnitsPanel(dtpUnitsFrom, dtpUnitsTo, btnUnitsRefresh, gridUnits);

            btnLoad.Click += (s, e) => LoadLines();
            // Primary claims and adjustments pass the Delay box state; Void does not.
            btnSendClaim.Click += (s, e) => LinesPanel.SendClaim(ClaimType.Primary, chkDelay.Checked);
            btnVoid.Click += (s, e) => LinesPanel.SendVoid();
            btnAdjust.Click += (s, e) => LinesPanel.SendClaim(ClaimType.Adjust, chkDelay.Checked);
            btnAdjustPerNodeRobot.Click += (s, e) => LinesPanel.AdjustPerNodeRobot();
            btnPrepareClaimFilters.Click += (s, e) => LinesPanel.PrepareClaimFilters();
        }

        /// <summary>Loads the lines of the date range (with all their RA lines on "Load all") and shows them.</summary>
        public void LoadLines()
        {
            var conn = Adapt.Open;
            // Only the date parts of the pickers are used.
            var lines = ServiceLineFacade.Instance.GetList(conn, dtpLinesFrom.Value.Date, dtpLinesTo.Value.Date);
            // On All, each line's RA lines are queried one line at a time before the lines are
            // shown.
            if (LinesPanel.GetRALoadingType == RALoadingType.All)
                lines.ForEach(l => l.RALines = RALineFacade.Instance.GetList(conn, l.ServiceDate, l.Medicaid, l.Provider));
            LinesPanel.SetLines(lines);
            // Found by name among the controls InitializeComponent added; First throws if the box
            // is missing or renamed.
            var chkFastFilter = filtersPanel.Controls.Find("chkFastFilter", true).OfType<CheckBox>().First();
            // With fast filter on, the filter built from the panel's controls is applied before
            // showing; with it off, all loaded lines are shown.
            LinesPanel.ShowLines(chkFastFilter.Checked ? ServiceLineFacade.Instance.Filter(lines, LinesPanel.CreateFilter(), conn) : lines, progressBar);
        }

        static DataGridView Grid(bool readOnly)
        {
            // AutoGenerateColumns is off, so a bound list shows only the columns added through
            // Columns.
            return new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, ReadOnly = readOnly, AutoGenerateColumns = false,
                SelectionMode = DataGridViewSelectionMode.CellSelect };
        }

        static void Columns(DataGridView grid, params string[] columns)
        {
            foreach (var c in columns)
            {
                // "name:header" or "name:header:Member" (bound to the record's member)
                var p = c.Split(':');
                // The spec cRAPaid:Paid:Paid makes column cRAPaid with header Paid, bound to
                // member Paid. A two-part spec stays unbound, and a spec without a colon throws.
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = p[0], HeaderText = p[1], DataPropertyName = p.Length > 2 ? p[2] : null, ReadOnly = true });
            }
        }

        static FlowLayoutPanel Bar(params Control[] controls)
        {
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            bar.Controls.AddRange(controls);
            return bar;
        }

        static Control Named(Control c, string name, string text)
        {
            c.Name = name;
            c.Text = text;
            // ButtonBase covers buttons, checkboxes and radio buttons, which size themselves to
            // their text.
            if (c is ButtonBase) c.AutoSize = true;
            return c;
        }

        static TabPage Page(string text, params Control[] controls)
        {
            var page = new TabPage(text);
            page.Controls.AddRange(controls);
            return page;
        }

        /// <summary>
        /// Lays out all five tabs. Docked controls are placed from the last added to the first, so
        /// on each page the toolbar lands at the top, the filter panel goes under it, and the Fill
        /// grid or split takes the rest. The From date for lines starts one month back.
        /// </summary>
        void InitializeComponent()
        {
            gridLines.Columns.Add(new DataGridViewCheckBoxColumn { Name = "cCheck", HeaderText = "" });
            Columns(gridLines, "cEligibility:Eligible", "cName:Name", "cMedicaid:Medicaid", "cDate:Date", "cDB:DB", "cProvider:Provider",
                "cProgramType:Program", "cCPT:CPT", "cPA:PA", "cICD:ICD", "cInfo:Info", "cPlan:Plan", "cRate:Rate", "cToBill:To Bill",
                "cPaid:Paid", "cOwn:Own", "cClaims:Claims", "cStatus:Status", "cLabel:Label", "cError:Error");
            Columns(gvRA, "cRAICN:ICN:ICN", "cRADate:RA Date:RADate", "cRAServiceDate:Service Date:ServiceDate",
                "cRABilled:Billed:Billed", "cRAPaid:Paid:Paid", "cRAErrors:Errors:ErrorCodes");
            Columns(lstRAError, "cErrorCode:Code", "cErrorDescription:Description");

            filtersPanel.Controls.AddRange(new Control[] {
                Named(new CheckBox { Checked = true }, "chkFastFilter", "Fast filter"),
                new Label { Text = "Name", AutoSize = true }, Named(new TextBox(), "teNameFilter", ""), Named(new Button(), "btnNameFilter", "x"),
                new Label { Text = "Medicaid", AutoSize = true }, Named(new TextBox(), "teMedicaidFilter", ""), Named(new Button(), "btnMedicaidFilter", "x"),
                Named(new Button(), "btnCopyMedicaids", "Copy checked"),
                new Label { Text = "Label", AutoSize = true }, Named(new TextBox(), "teLabelFilter", ""), Named(new Button(), "btnLabelFilter", "x"),
                Named(new Button(), "btnSetLabel", "Set label"),
                new Label { Text = "Error", AutoSize = true }, Named(new TextBox(), "teErrorFilter", ""), Named(new Button(), "btnErrorFilter", "x"),
                new Label { Text = "DB", AutoSize = true }, Named(new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 180 }, "cobDBFilter", ""), Named(new Button(), "btnDepartmentFilter", "x"),
                new Label { Text = "Provider", AutoSize = true }, Named(new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, "cobProviderFilter", ""), Named(new Button(), "btnProviderFilter", "x"),
                new Label { Text = "Status", AutoSize = true }, Named(new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, "cobStatusFilter", ""), Named(new Button(), "btnStatusFilter", "x"),
                new Label { Text = "Group", AutoSize = true }, Named(new TextBox { ReadOnly = true }, "teGroupFilter", ""), Named(new Button(), "btnGroupFilter", "x"),
                Named(new CheckBox { Checked = true }, "chkPA", "PA"), Named(new CheckBox { Checked = true }, "chkNoPA", "No PA"),
                Named(new CheckBox { Checked = true }, "chkApprovedICD10", "Approved ICD"), Named(new CheckBox { Checked = true }, "chkNotApprovedICD10", "Not approved ICD"),
                Named(new CheckBox { Checked = true }, "chkNoICD", "No ICD"), Named(new CheckBox { Checked = true }, "chkWithoutPaid", "Paid too") });

            var raSplit = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
            raSplit.Panel1.Controls.Add(gvRA);
            raSplit.Panel2.Controls.AddRange(new Control[] { lstRAError, new Panel { Dock = DockStyle.Bottom, Height = 120, Controls = { lblInfo } } });
            var split = new SplitContainer { Dock = DockStyle.Fill, SplitterDistance = 900 };
            split.Panel1.Controls.Add(gridLines);
            split.Panel2.Controls.Add(raSplit);

            dtpLinesFrom.Value = DateTime.Today.AddMonths(-1);
            tabs.TabPages.Add(Page("Service lines", split, filtersPanel, Bar(new Label { Text = "From", AutoSize = true }, dtpLinesFrom,
                new Label { Text = "To", AutoSize = true }, dtpLinesTo, btnLoad, rbRALoading[0], rbRALoading[1], rbRALoading[2],
                btnSendClaim, chkDelay, btnVoid, btnAdjust, btnAdjustPerNodeRobot, btnPrepareClaimFilters, lblClaimable, progressBar)));

            Columns(gridBillStat, "cBillStatStart:Start", "cBillStatEnd:End");
            tabs.TabPages.Add(Page("Bill statistics", gridBillStat, Bar(btnBillStatRefresh, new Label { Text = "Percentage", AutoSize = true }, updPercentage)));

            Columns(gridPA, "cPAId:Id:Id", "cPANumber:PA:PANumber", "cPAMedicaid:Medicaid:Medicaid", "cPAStart:Start:StartDate", "cPAEnd:End:EndDate",
                "cPARef:REF:Ref", "cPAProvider:Provider:ProviderName", "cPALastName:Last name:LastName", "cPAFirstName:First name:FirstName");
            tabs.TabPages.Add(Page("PA", gridPA, Bar(new Label { Text = "PA", AutoSize = true }, tePASearch,
                new Label { Text = "Medicaid", AutoSize = true }, teMedicaidSearch, btnPARefresh)));

            Columns(gridPayments, "cPaymentDate:RA Date", "cPaymentAmount:Paid");
            tabs.TabPages.Add(Page("Payments", gridPayments, Bar(dtpPaymentsFrom, dtpPaymentsTo, btnPaymentsRefresh)));

            Columns(gridUnits, "cUnitsDepartment:Department:Department", "cUnitsYear:Year:Year", "cUnitsMonth:Month:Month",
                "cUnitsLines:Lines:Lines", "cUnitsUnits:Units:Units");
            tabs.TabPages.Add(Page("Units", gridUnits, Bar(dtpUnitsFrom, dtpUnitsTo, btnUnitsRefresh)));

            Controls.Add(tabs);
            Text = "Billing";
            ClientSize = new System.Drawing.Size(1400, 850);
            WindowState = FormWindowState.Maximized;
        }
    }
}
