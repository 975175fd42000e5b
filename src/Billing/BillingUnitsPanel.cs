/*
 * Binds unit statistic records for the picked date range to a grid, ordered by department and then
 * newest month first. The constructor defaults the range and wires the button to Refresh.
 */
using CMN;
using TELBELIA.DomainModel.Billing;
using TELBELIA.Persistence.Billing;
using System;
using System.Linq;
using System.Windows.Forms;

namespace Billing
{
  public class BillingUnitsPanel
  {
    private const string cYear = "cUnitsYear";
    private const string cMonth = "cUnitsMonth";

    private DateTimePicker dtpFrom_;
    private DateTimePicker dtpTo_;
    private Button btnRefresh_;
    private DataGridView grid_;

    public BillingUnitsPanel(DateTimePicker dtpFrom, DateTimePicker dtpTo, Button btnRefresh, DataGridView grid)
    {
      dtpFrom_ = dtpFrom;
      dtpTo_ = dtpTo;
      btnRefresh_ = btnRefresh;
      grid_ = grid;

      grid_.AutoGenerateColumns = false;

      // Example: on March 15 this starts at January 1; the end below is June 1 minus a day, May
      // 31, so the range spans two whole months before the current one through two after it.
      dtpFrom.Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-2);
      dtpTo.Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(3).AddDays(-1);

      btnRefresh_.Click += new EventHandler(btnRefresh__Click);
    }
    private void btnRefresh__Click(object sender, EventArgs e)
    {
      Refresh();
    }

    public void Refresh()
    {
      var recs = UnitsStatisticRecordFacade.GetRecords(Adapt.Open, dtpFrom_.Value.Date, dtpTo_.Value.Date).OrderBy(p => p.Department).ThenByDescending(p => p.MonthId).ToList();
      grid_.DataSource = recs;
    }
  }
}
