/*
 * Drives the billing main form end to end against the database, plus some model checks that run in
 * memory. Before each test the constructor truncates the billing tables and restarts their ids. It
 * then inserts the rows in Rows, resets PAProviderFacade, shows a new MainForm and loads its
 * lines; Dispose closes the form. Helpers read private form fields by reflection, find controls by
 * name, find grid rows by the ServiceLine in each row's Tag and tick line checkboxes. Answer runs
 * an action and closes the modal dialogs it opens, in order. Tests assert on grid cells, labels,
 * written claim files and database rows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Billing;
using CMN;
using DBMapper;
using TELBELIA.DomainModel.Billing;
using TELBELIA.Persistence.Billing;
using Xunit;

public class BillingTests : IDisposable
{
    const string Rows = @"
TRUNCATE service_provider, member, service_line, procedure_rate, plan_item, ra_line, ra_error, pa, pa_line, pa_detail, icd10,
  icd10_approve_status, member_lock_in_provider, billing_provider, mmis_credential, claim_package RESTART IDENTITY;
INSERT INTO service_provider VALUES ('P100'),('P200');
INSERT INTO member VALUES ('M1','Smith','John','1950-01-02','M',true),('M2','Lee','Ann','1960-03-04','F',true),('M3','Doe','Jim','1970-05-06','M',false);
INSERT INTO procedure_rate VALUES ('T1019','U1',5.5);
INSERT INTO icd10 VALUES ('F20.9','Schizophrenia'),('I10','Hypertension');
INSERT INTO icd10_approve_status VALUES ('F20.9','M1',true);
INSERT INTO service_line (db,provider,medicaid,service_date,service_type,cpt,units,icd,label) VALUES
 ('HDM','P100','M1',current_date-20,'PCA','T1019',8,'F20.9,I10',null),
 ('HDM','P100','M2',current_date-15,'PCA','T1019',4,'I10','OLD'),
 ('TELBELIA','P200','M3',current_date-10,'PCA','T1019',6,null,null),
 ('TELBELIA','P200','M1',current_date-12,'PCA','T1019',2,'F20.9',null);
INSERT INTO ra_line (service_line_id,provider,medicaid,service_date,icn,ra_date,billed,paid,errors) VALUES
 (2,'P100','M2',current_date-15,2026000111,current_date-3,22,22,null),
 (4,'P200','M1',current_date-12,2026000222,current_date-3,11,0,'A1,B2');
INSERT INTO ra_error VALUES ('A1','Claim denied: no PA'),('B2','Missing modifier');
INSERT INTO pa (pa_number,medicaid,start_date,end_date,ref,provider_name,icd) VALUES ('PA001','M1',current_date-60,current_date+30,'REF1','Home Care','F20.9');
INSERT INTO pa_line VALUES (1,'T1019','U1',100);
INSERT INTO pa_detail VALUES (1,'P100','T1019',current_date-60,current_date+30,100);
INSERT INTO plan_item VALUES ('M1',current_date-20,'Daily','T1019',5),('M1',current_date-20,'Daily','T1019',3);
INSERT INTO billing_provider VALUES ('REF77','1234567890','Dr Lock');";

    MainForm form_;
    DataGridView grid_;

    public BillingTests()
    {
        Adapt.Command(Adapt.Open, null, Rows).ExecuteNonQuery();
        PAProviderFacade.Reset();
        form_ = new MainForm();
        form_.Show();
        grid_ = Field<DataGridView>(form_, "gridLines");
        form_.LoadLines();
    }

    public void Dispose() { form_.Close(); }

    static T Field<T>(object o, string name)
    {
        // Only private instance fields are searched; for an unknown name GetField returns null and
        // the call fails.
        return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }

    T Control<T>(string name) where T : Control
    {
        // Single requires exactly one control with that name anywhere under the form.
        return (T)form_.Controls.Find(name, true).Single();
    }

    object Cell(int row, string column) { return grid_[column, row].Value; }
    /// <summary>
    /// Single throws if the line is filtered out of the grid.
    /// </summary>
    int Row(int lineId) { return grid_.Rows.Cast<DataGridViewRow>().Single(r => ((ServiceLine)r.Tag).Id == lineId).Index; }

    void Check(params int[] lineIds)
    {
        // This only ticks boxes, so lines ticked earlier in a test stay ticked.
        foreach (var id in lineIds) grid_["cCheck", Row(id)].Value = true;
    }

    /// <summary>Runs act, answering each modal dialog it opens in turn.</summary>
    static void Answer(Action act, params Action<Form>[] answers)
    {
        int next = 0;
        var timer = new Timer { Interval = 100 };
        // The Forms timer ticks on the UI thread, so every 100 ms it also fires inside the message
        // loop of a ShowDialog that act is blocked in; each tick answers the newest modal form.
        timer.Tick += (s, e) =>
        {
            var f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal);
            if (f != null && next < answers.Length) answers[next++](f);
        };
        timer.Start();
        try
        {
            act();
            // Dialogs still pending after act returns get up to 100 × 50 ms = 5 s of pumped
            // messages before the count check below fails the test.
            for (int i = 0; i < 100 && next < answers.Length; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(50); }
        }
        finally { timer.Stop(); }
        Assert.Equal(answers.Length, next);
    }

    static Action<Form> Reply(DialogResult result, Action<Form> before = null)
    {
        // Setting DialogResult on a modal form closes it; before runs first, for example to fill
        // the dialog's Value.
        return f => { if (before != null) before(f); f.DialogResult = result; };
    }

    [Fact]
    public void LoadShowsLinesWithTheirChecksMoneyAndStatus()
    {
        Assert.Equal(4, form_.LinesPanel.AllLines.Count);
        // Row indexes are looked up by line id, not by grid position.
        int john = Row(1), denied = Row(4), paid = Row(2), noElig = Row(3);
        Assert.Equal("YES", Cell(john, "cEligibility"));
        Assert.Equal("NO", Cell(noElig, "cEligibility"));
        Assert.Equal("PA001", Cell(john, "cPA"));
        Assert.Equal("NO PROVIDER - PA001", Cell(denied, "cPA"));
        Assert.Equal(Color.Orange, grid_["cPA", denied].Style.BackColor);
        // Only F20.9 for M1 is marked approved in icd10_approve_status.
        Assert.Equal(Color.LightGreen, grid_["cICD", john].Style.BackColor);
        Assert.Equal(Color.White, grid_["cICD", paid].Style.BackColor);
        Assert.Equal("5.5", Cell(john, "cRate"));
        // 8 units × 5.5 = 44.
        Assert.Equal(44f, Cell(john, "cToBill"));
        Assert.Equal(22f, Cell(paid, "cPaid"));
        Assert.Equal("Need to bill", Cell(john, "cStatus"));
        Assert.Equal("Denied", Cell(denied, "cStatus"));
        Assert.Equal("Paid", Cell(paid, "cStatus"));
        Assert.Equal("Not eligible", Cell(noElig, "cStatus"));
        Assert.Equal("A1,B2", Cell(denied, "cError"));
        Assert.Equal("To Bill: $110", grid_.Columns["cToBill"].HeaderText);
        Assert.Equal("Claimable: $44", Field<Label>(form_, "lblClaimable").Text);
        Assert.Equal(2, ServiceLineFacade.Instance.GetServiceDrawUnits(form_.LinesPanel.Lines.Single(l => l.Id == 4)).Count);
    }

    [Fact]
    public void FastFilterAndDoubleClicksNarrowTheLines()
    {
        Control<TextBox>("teNameFilter").Text = "smith";
        // The name filter matches member M1, whose lines are 1 and 4.
        Assert.Equal(2, grid_.Rows.Count);
        Control<Button>("btnNameFilter").PerformClick();
        Assert.Equal(4, grid_.Rows.Count);
        var db = Control<ComboBox>("cobDBFilter");
        db.SelectedItem = db.Items.Cast<Utils.KeyItem>().First(i => (string)i.Value == "-HDM");
        Assert.Equal(new[] { 3, 4 }, grid_.Rows.Cast<DataGridViewRow>().Select(r => ((ServiceLine)r.Tag).Id).OrderBy(x => x));
        Control<Button>("btnDepartmentFilter").PerformClick();
        // Each checkbox is turned back on before the next one is tried, so each count reflects one
        // filter change.
        Control<CheckBox>("chkPA").Checked = false;
        Assert.Equal(2, grid_.Rows.Count);
        Control<CheckBox>("chkPA").Checked = true;
        Control<CheckBox>("chkWithoutPaid").Checked = false;
        Assert.Equal(3, grid_.Rows.Count);
        Control<CheckBox>("chkWithoutPaid").Checked = true;
        Control<CheckBox>("chkNotApprovedICD10").Checked = false;
        Control<CheckBox>("chkNoICD").Checked = false;
        Assert.Equal(new[] { 1, 4 }, grid_.Rows.Cast<DataGridViewRow>().Select(r => ((ServiceLine)r.Tag).Id).OrderBy(x => x));
        Control<CheckBox>("chkNotApprovedICD10").Checked = true;
        Control<CheckBox>("chkNoICD").Checked = true;

        // The private double-click handler is invoked directly with a synthetic two-click event on
        // the chosen cell.
        var click = typeof(ServiceLineGridPanel).GetMethod("grid__CellMouseDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance);
        click.Invoke(form_.LinesPanel, new object[] { grid_, new DataGridViewCellMouseEventArgs(grid_.Columns["cError"].Index, Row(4), 0, 0, new MouseEventArgs(MouseButtons.Left, 2, 0, 0, 0)) });
        Assert.Equal("A1,B2", Control<TextBox>("teErrorFilter").Text);
        Assert.Equal(1, grid_.Rows.Count);
        Control<Button>("btnErrorFilter").PerformClick();
        click.Invoke(form_.LinesPanel, new object[] { grid_, new DataGridViewCellMouseEventArgs(grid_.Columns["cMedicaid"].Index, Row(2), 0, 0, new MouseEventArgs(MouseButtons.Left, 2, 0, 0, 0)) });
        Assert.Equal(1, grid_.Rows.Count);
        Control<Button>("btnMedicaidFilter").PerformClick();

        form_.LinesPanel.SetGroupFilter(form_.LinesPanel.Lines.Where(l => l.Id == 3).ToList());
        Assert.Equal(1, grid_.Rows.Count);
        form_.LinesPanel.ResetGroupFilter();
        form_.LinesPanel.DisableFastFilter();
        Assert.Equal(4, grid_.Rows.Count);
    }

    [Fact]
    public void SelectingALineShowsItsRALinesErrorsAndPlan()
    {
        // rbRALoading is a private array of radio buttons; the second one is picked before any
        // line is selected.
        Field<RadioButton[]>(form_, "rbRALoading")[1].Checked = true;
        grid_.CurrentCell = grid_["cName", Row(4)];
        var gvRA = Field<DataGridView>(form_, "gvRA");
        Assert.Equal(1, gvRA.Rows.Count);
        gvRA.CurrentCell = gvRA[1, 0];
        var errors = Field<DataGridView>(form_, "lstRAError");
        Assert.Equal(new[] { "Claim denied: no PA", "Missing modifier" }, errors.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[1].Value));
        grid_.CurrentCell = grid_["cName", Row(1)];
        Assert.Contains("Daily: T1019-5U", Field<Label>(form_, "lblInfo").Text);
        Assert.Contains("F20.9 Schizophrenia", Field<Label>(form_, "lblInfo").Text);
    }

    [Fact]
    public void LabelRateAndLockInAreSaved()
    {
        Check(1, 3);
        // The typed label is stored upper-cased on both ticked lines.
        Answer(() => form_.LinesPanel.SetLabel(), Reply(DialogResult.OK, f => ((Utils.Dialog.AskText)f).Value = "next"));
        Assert.Equal("NEXT", Cell(Row(3), "cLabel"));
        Assert.Equal(2, Adapt.Query(Adapt.Open, "SELECT id FROM service_line WHERE label = 'NEXT'", r => 1).Count);
        // A blank label clears both lines' labels to NULL.
        Answer(() => form_.LinesPanel.SetLabel(), Reply(DialogResult.OK, f => ((Utils.Dialog.AskText)f).Value = " "));
        Assert.Equal(0, Adapt.Query(Adapt.Open, "SELECT id FROM service_line WHERE label IS NOT NULL AND id IN (1, 3)", r => 1).Count);

        Control<Button>("btnCopyMedicaids").PerformClick();
        Assert.Equal("M1,M3", Control<TextBox>("teMedicaidFilter").Text);

        var line = form_.LinesPanel.Lines.Single(l => l.Id == 1);
        line.Rate = 7; line.Mod = "U2";
        // Update is given the Rate and Mod properties, and the query checks that both were stored.
        SQLCommandFactory.Current.Update(line, x => x.Rate, x => x.Mod).CreateCommand(Adapt.Open, null).ExecuteNonQuery();
        Assert.Equal(new[] { "7 U2" }, Adapt.Query(Adapt.Open, "SELECT rate || ' ' || mod AS v FROM service_line WHERE id = 1", r => r.Get<string>("v")));
        // A line's own rate wins over the procedure rate: 7 × 8 units = 56; once it is null, the
        // 5.5 from procedure_rate applies.
        Assert.Equal(56f, ServiceLineFacade.Instance.CalculateRate(line).AmountPerUnit * line.Units);
        line.Rate = null;
        Assert.Equal(5.5f, ServiceLineFacade.Instance.CalculateRate(line).AmountPerUnit);
    }

    void DoubleClick(string column, int lineId)
    {
        typeof(ServiceLineGridPanel).GetMethod("grid__CellMouseDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form_.LinesPanel,
            new object[] { grid_, new DataGridViewCellMouseEventArgs(grid_.Columns[column].Index, Row(lineId), 0, 0, new MouseEventArgs(MouseButtons.Left, 2, 0, 0, 0)) });
    }

    [Fact]
    public void PAAndICDDoubleClicksShowThePAsAndTheCodesPage()
    {
        // The PA dialog has one tab per PA, titled with its number and date range, and is
        // dismissed with Cancel.
        Answer(() => DoubleClick("cPA", 1), Reply(DialogResult.Cancel, f =>
            Assert.Equal(new[] { "PA001, " + DTime.IntervalText(DateTime.Today.AddDays(-60), DateTime.Today.AddDays(30)) },
                f.Controls.OfType<TabControl>().Single().TabPages.Cast<TabPage>().Select(t => t.Text))));

        string browser = Path.GetFullPath("browser.sh"), opened = Path.GetFullPath("opened.txt");
        // BROWSER points at a shell script that writes the URL it receives to opened.txt, so the
        // test can read what would have been opened; the script needs /bin/sh and chmod.
        File.WriteAllText(browser, "#!/bin/sh\necho \"$1\" > " + opened + "\n");
        System.Diagnostics.Process.Start("chmod", "+x " + browser).WaitForExit();
        Environment.SetEnvironmentVariable("BROWSER", browser);
        File.Delete(opened);
        DoubleClick("cICD", 1);
        // The loop polls for up to 50 × 100 ms = 5 s for the script to run.
        for (int i = 0; i < 50 && !File.Exists(opened); i++) System.Threading.Thread.Sleep(100);
        Assert.Equal("https://www.icd10data.com/search?s=F20.9\n", File.ReadAllText(opened));
    }

    [Fact]
    public void ProgramTypeDoubleClickSavesOnlyAREF()
    {
        var click = typeof(ServiceLineGridPanel).GetMethod("grid__CellMouseDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance);
        Action dbl = () => click.Invoke(form_.LinesPanel, new object[] { grid_, new DataGridViewCellMouseEventArgs(grid_.Columns["cProgramType"].Index, Row(1), 0, 0, new MouseEventArgs(MouseButtons.Left, 2, 0, 0, 0)) });
        Answer(dbl, Reply(DialogResult.OK, f => ((Utils.Dialog.AskText)f).Value = "X77"));
        Assert.Empty(Adapt.Query(Adapt.Open, "SELECT ref FROM member_lock_in_provider", r => 1));
        Answer(dbl, Reply(DialogResult.OK, f => ((Utils.Dialog.AskText)f).Value = "REF77"));
        var line = form_.LinesPanel.Lines.Single(l => l.Id == 1);
        Assert.Equal("1234567890", line.LockInItem.NPI);
        Assert.Equal(1, Adapt.Query(Adapt.Open, "SELECT ref FROM member_lock_in_provider WHERE member_id = 'M1'", r => 1).Count);
    }

    [Fact]
    public void SendClaimWritesAn837PLabelsTheLinesAndRunsTheRobot()
    {
        Check(1, 3);
        // Two dialogs are answered, Yes and then OK.
        Answer(() => form_.LinesPanel.SendClaim(ClaimType.Primary, false), Reply(DialogResult.Yes),
            Reply(DialogResult.OK));
        // No mmis_credential row exists here and no upload result is written; the void test below
        // inserts one and does get a result.
        Assert.False(File.Exists("claims/primary1/upload-result.txt"));
        // After RESTART IDENTITY, package id 1 shows up in both the label CLAIM1 and the folder
        // primary1.
        Assert.Equal("CLAIM1", Cell(Row(1), "cLabel"));
        Assert.Equal("", Cell(Row(3), "cLabel"));
        var text = File.ReadAllText(Directory.GetFiles("claims/primary1").Single());
        var segments = text.Split(new[] { "~\n" }, StringSplitOptions.RemoveEmptyEntries);
        Assert.StartsWith("ISA*", segments[0]);
        Assert.Equal("IEA*1*000000001", segments.Last());
        int st = Array.FindIndex(segments, s => s.StartsWith("ST*")), se = Array.FindIndex(segments, s => s.StartsWith("SE*"));
        // SE carries the count of segments from ST to SE inclusive; ST at index 2 and SE at 40
        // gives 39.
        Assert.Equal("SE*" + (se - st + 1) + "*0001", segments[se]);
        Assert.Equal(2, segments.Count(s => s.StartsWith("CLM*1*")));
        Assert.Contains("SV1*HC:T1019:U1*27.50*UN*5***1", segments);
        Assert.Contains("REF*G1*PA001", segments);
        // ICD codes lose their dot; the first takes the qualifier ABK and the rest take ABF.
        Assert.Contains("HI*ABK:F209*ABF:I10", segments);
    }

    [Fact]
    public void VoidAndAdjustReferToThePaidICN()
    {
        Adapt.Command(Adapt.Open, null, "INSERT INTO mmis_credential VALUES ('YOUR_MMIS_LOGIN','secret','123','P100',false)").ExecuteNonQuery();
        Check(2, 1);
        Answer(() => form_.LinesPanel.SendVoid(), Reply(DialogResult.Yes), Reply(DialogResult.OK), Reply(DialogResult.OK));
        string result = "claims/void1/upload-result.txt";
        Assert.Equal("Stand-in robot: took 837P_1.txt with 1 claim(s); nothing was uploaded.", File.ReadAllText(result));
        Assert.Equal("VOID1", Cell(Row(2), "cLabel"));
        Assert.Equal("", Cell(Row(1), "cLabel"));
        var voidText = File.ReadAllText(Directory.GetFiles("claims/void1", "837P*").Single());
        Assert.Contains("CLM*2*22.00***11:B:8*Y*A*Y*Y~", voidText);
        Assert.Contains("REF*F8*2026000111~", voidText);
        Answer(() => form_.LinesPanel.SendClaim(ClaimType.Adjust, false), Reply(DialogResult.No));
        // The next package id, 2, names the adjust label and folder, and the adjust claim uses
        // frequency code 7.
        Assert.Equal("ADJUST2", Cell(Row(2), "cLabel"));
        Assert.Contains("11:B:7", File.ReadAllText(Directory.GetFiles("claims/adjust2").Single()));

        form_.LinesPanel.AdjustPerNodeRobot();
        var csv = Directory.GetFiles("c:/kdcdata/nodetask", "task.csv", SearchOption.AllDirectories).OrderBy(File.GetLastWriteTime).Last();
        Assert.Equal("Username,Password,ICN,Amount\r\nYOUR_MMIS_LOGIN,secret,2026000111,22\r\n", File.ReadAllText(csv));
        Assert.Single(form_.LinesPanel.CreateCheckedLinesViewTask());

        // a checked line that can't be adjusted, though an RA line paid it, gives no task
        Adapt.Command(Adapt.Open, null, "INSERT INTO mmis_credential VALUES ('LOGIN2','secret2','456','P200',false)").ExecuteNonQuery();
        form_.LinesPanel.Lines.Single(l => l.Id == 3).RecentRALines.Add(new Claims835.RALine { Id = 99, Provider = "P200", Medicaid = "M3", ServiceDate = DateTime.Today.AddDays(-10), ICN = 2026000333, Paid = 9 });
        Check(3);
        int tasks = Directory.GetFiles("c:/kdcdata/nodetask", "task.csv", SearchOption.AllDirectories).Length;
        form_.LinesPanel.AdjustPerNodeRobot();
        // The call still writes exactly one new task.csv.
        Assert.Equal(tasks + 1, Directory.GetFiles("c:/kdcdata/nodetask", "task.csv", SearchOption.AllDirectories).Length);
    }

    [Fact]
    public void PrepareClaimFiltersSelectsTheClaimingPreset()
    {
        // The claiming preset leaves out the SELRABEX database, shows only Need to bill lines and
        // unticks chkNoICD.
        form_.LinesPanel.PrepareClaimFilters();
        Assert.Equal("-SELRABEX", ((Utils.KeyItem)Control<ComboBox>("cobDBFilter").SelectedItem).Value);
        Assert.Equal((int)ServiceLineStatus.Types.NeedToBill, ((Utils.KeyItem)Control<ComboBox>("cobStatusFilter").SelectedItem).Id);
        Assert.False(Control<CheckBox>("chkNoICD").Checked);
        var filter = form_.LinesPanel.CreateFilter();
        Assert.True(filter.ExceptDB);
        Assert.Equal(new[] { 1 }, ServiceLineFacade.Instance.Filter(form_.LinesPanel.Lines, filter, Adapt.Open).Select(l => l.Id));
        Assert.Equal(44f, form_.LinesPanel.GetBillableAmount(false, form_.LinesPanel.Lines));
        Assert.Equal(0f, form_.LinesPanel.GetBillableAmount(true, form_.LinesPanel.Lines.Where(l => l.Id == 1).Select(l => { l.ServiceDate = DateTime.Today; return l; }).ToList()));
    }

    [Fact]
    public void OtherTabsShowStatisticsPAPaymentsAndUnits()
    {
        form_.BillStat.Refresh();
        var stat = Field<DataGridView>(form_, "gridBillStat");
        Assert.Equal("Estimated Amount:", stat[1, 0].Value);
        Assert.NotNull(stat["HDM", 0].Value);
        // Row 0 holds captions, and the float cells after column 2 in the other rows add up to the
        // inserted lines' 110.
        Assert.Equal(110f, stat.Rows.Cast<DataGridViewRow>().Skip(1).Sum(r => r.Cells.Cast<DataGridViewCell>().Skip(2).Sum(c => c.Value is float ? (float)c.Value : 0f)));
        var groups = new[] { 100f, 110f, 90f, 150f }.Select(x => new ServiceLineGroup { TotalToBill = x }).ToList();
        Assert.Equal(100f, ServiceLineFacade.CalculateAverage(groups, 30));
        // With 1, the four totals average 450 / 4 = 112.5; with 30, the result is 100.
        Assert.Equal(112.5f, ServiceLineFacade.CalculateAverage(groups, 1));

        Field<TextBox>(form_, "tePASearch").Text = "PA0";
        form_.PAPanel.Refresh();
        Assert.Equal(1, Field<DataGridView>(form_, "gridPA").Rows.Count);
        Field<TextBox>(form_, "teMedicaidSearch").Text = "M2";
        form_.PAPanel.Refresh();
        // PA001 belongs to M1, so adding M2 to the search leaves no rows.
        Assert.Equal(0, Field<DataGridView>(form_, "gridPA").Rows.Count);
        Assert.Contains("<th>Procedure</th>", PAProviderFacade.CreateHtmlTable(PAProviderFacade.Find("M1").Single().ProceduresInfo));

        form_.PaymentsPanel.Refresh();
        var payments = Field<DataGridView>(form_, "gridPayments");
        Assert.Equal(new[] { "Last week", DateTime.Today.AddDays(-3).ToString("MM/dd/yyyy") }, payments.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value));
        Assert.Contains("22", (string)payments[1, 1].Value);

        form_.UnitsPanel.Refresh();
        var units = (List<UnitsStatisticRecord>)Field<DataGridView>(form_, "gridUnits").DataSource;
        // 8 + 4 + 6 + 2 = 20 units, spread over the HDM and TELBELIA databases.
        Assert.Equal(20, units.Sum(u => u.Units));
        Assert.Equal(2, units.Select(u => u.Department).Distinct().Count());
    }

    [Fact]
    public void PAChecksStatusAndKeysFollowTheLinesData()
    {
        // These lines are built in memory, and nothing in this test reads the database.
        var d = DateTime.Today;
        var pa = new PAItem { PA = "P1", StartDate = d.AddDays(-10), EndDate = d.AddDays(10) };
        pa.Lines.Add(new PAItemLine { CPT = "T1019", Modifier = "U1" });
        // This detail ended five days ago, so today's service date matches the PA and its line but
        // no detail.
        pa.Details.Add(new PAItemLine { Provider = "P100", CPT = "T1019", StartDate = d.AddDays(-10), EndDate = d.AddDays(-5) });
        var l = new ServiceLine { ServiceDate = d, CPT = "T1019", Provider = "P100", Units = 2, CalculatedRate = new PayRate { AmountPerUnit = 5, Modifier = "U1" } };
        l.PAs.Add(pa);
        Assert.True(l.HasPAOnDate && l.HasPALineCPT && l.HasPALineModifier && l.HasPADetailsProvider && l.HasPADetailsCPT);
        Assert.False(l.HasPADetailsOnDate || l.HasPAMultiplyLines || l.HasPAMultiplyDetails);
        l.CalculatedRate.Modifier = "U2";
        Assert.False(l.HasPALineModifier);
        pa.Details.Add(new PAItemLine { Provider = "P100", CPT = "T1019", StartDate = d, EndDate = d });
        // A second detail covering today gives a dated match and more than one detail.
        Assert.True(l.HasPADetailsOnDate && l.HasPAMultiplyDetails);
        pa.Lines.Add(new PAItemLine { CPT = "T1019" });
        Assert.True(l.HasPAMultiplyLines);
        Assert.Null(l.PAInternalError);
        l.PAs.Add(new PAItem { PA = "P2", StartDate = d, EndDate = d });
        // Two PAs covering the same date produce this error text.
        Assert.Equal("SEVERAL PA ON DATE", l.PAInternalError);
        l.ServiceDate = d.AddDays(20);
        // Twenty days on is past P1's end, yet PAItem still returns P1.
        Assert.False(l.HasPAOnDate);
        Assert.Equal("P1", l.PAItem.PA);

        var facade = ServiceLineFacade.Instance;
        Func<ServiceLineStatus.Types> status = () => facade.CalculateLineStatus(l).Type;
        Assert.Equal(ServiceLineStatus.Types.NotEligible, status());
        l.Eligibility = new Eligibility { IsEligibile = true };
        Assert.Equal(ServiceLineStatus.Types.NeedToBill, status());
        l.Label = "CLAIM7";
        Assert.Equal(ServiceLineStatus.Types.Billed, status());
        l.RecentRALines.Add(new Claims835.RALine { Id = 1, ICN = 1, Errors = { "A1" } });
        Assert.Equal(ServiceLineStatus.Types.Denied, status());
        l.RecentRALines.Add(new Claims835.RALine { Id = 2, ICN = 2, Paid = 4 });
        // 2 units × 5 = 10 owed and 4 paid, so 6 is still owed.
        Assert.Equal(ServiceLineStatus.Types.Underpaid, status());
        Assert.Equal(6f, l.Own);
        Assert.Empty(l.LastEOB);
        l.RecentRALines.Add(new Claims835.RALine { Id = 3, ICN = 3, Paid = 6 });
        // A further 6 brings the paid total up to the 10 owed.
        Assert.Equal(ServiceLineStatus.Types.Paid, status());
        l.Status = facade.CalculateLineStatus(l);
        Assert.True(facade.IsAdjustable(l));
        l.CalculatedRate.AmountPerUnit = 0;
        // With a zero unit rate the status becomes NoRate, even though the line is paid.
        Assert.Equal(ServiceLineStatus.Types.NoRate, status());

        // Keys compare by value, so the same provider, Medicaid and date make equal keys.
        Assert.Equal(new ServiceLineKey { Provider = "P", Medicaid = "M", Date = d }, new ServiceLineKey { Provider = "P", Medicaid = "M", Date = d });
        Assert.NotEqual(new ServiceLineKey { Provider = "P", Medicaid = "M", Date = d }, new ServiceLineKey { Provider = "P", Medicaid = "N", Date = d });

        var planned = new ServiceLine { Units = 8, ServicePlan = new ServicePlan() };
        planned.ServicePlan.Items["Daily"] = new List<PlanItem> { new PlanItem { Units = 5 }, new PlanItem { Units = 3 } };
        // An 8-unit line with two Daily plan items splits into lines of 5 and 3 units.
        Assert.Equal(new[] { 5, 3 }, ServiceLineFacade.SplitLines(new List<ServiceLine> { planned }).Select(x => x.Units));
    }
}
