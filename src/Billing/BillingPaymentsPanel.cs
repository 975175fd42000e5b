/*
 * Lists weekly remittance payments between two picker dates with the newest first. An extra first
 * row labeled "Last week" holds the recent payments amount. The constructor sets a default range
 * and wires the button to Refresh, which clears and rebuilds the rows each time.
 */
using CMN;
using TELBELIA.DomainModel.Billing;
using TELBELIA.Persistence.Billing;
using System;
using System.Linq;
using System.Windows.Forms;

namespace Billing
{
  public class BillingPaymentsPanel
  {
    private const string cDate = "cPaymentDate";
    private const string cPaid = "cPaymentAmount";

    private DateTimePicker dtpFrom_;
    private DateTimePicker dtpTo_;
    private Button btnRefresh_;
    private DataGridView grid_;

    public BillingPaymentsPanel(DateTimePicker dtpFrom, DateTimePicker dtpTo, Button btnRefresh, DataGridView grid)
    {
      dtpFrom_ = dtpFrom;
      dtpTo_ = dtpTo;
      btnRefresh_ = btnRefresh;
      grid_ = grid;

      // Defaults to two months back through the Monday after this week.
      dtpFrom.Value = DateTime.Today.AddMonths(-2);
      // Example: on a Wednesday (3) this adds 5 days, reaching next Monday; on a Sunday (0) it
      // adds 8, so the end is always a Monday 1 to 8 days ahead.
      dtpTo.Value = DateTime.Today.AddDays(8 - (int)DateTime.Today.DayOfWeek);

      btnRefresh_.Click += new EventHandler(btnRefresh__Click);
    }
    private void btnRefresh__Click(object sender, EventArgs e)
    {
      Refresh();
    }

    public void Refresh()
    {
      grid_.Rows.Clear();
      var recs = WeeklyPaymentFacade.GetRemittancePayments(Adapt.Open, dtpFrom_.Value.Date, dtpTo_.Value.Date).OrderByDescending(p => p.RADate).ToList();

      float recentPaidAmount = WeeklyPaymentFacade.GetRecentPaymentsAmount(Adapt.Open);
      AddRow(recentPaidAmount, null);
      recs.ForEach(r => AddRow(r.Paid, r.RADate));
    }

    private void AddRow(float paid, DateTime? week)
    {
      // Rows are added positionally, so the grid's first column must take the date text and the
      // second the amount, rounded to cents and formatted as currency in the current culture.
      grid_.Rows.Add(week.HasValue ? week.Value.ToString("MM/dd/yyyy") : "Last week", Math.Round(paid, 2).ToString("c"));
    }
  }
}
