/*
 * Shows each provider's weekly to-bill totals in a grid. A top row holds an estimated amount per
 * provider, and each weekly cell is colored by how far it differs from that estimate. The
 * constructor wires the refresh button and adds one currency column per provider key. Refresh
 * reads lines through the GetServiceLines delegate and can narrow them with the GetLineFilter
 * result. It then buckets the lines by provider and week, computes each provider's average using
 * the percentage control, and writes rows with the newest week first. Both delegates are invoked
 * on every Refresh, so they must be set first.
 */
using CMN;
using TELBELIA.DomainModel.Billing;
using TELBELIA.Persistence.Billing;
using Servers.Panels;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Billing
{
  public class BillStatPanel
  {
    /// <summary>
    /// Names of columns the grid must already contain; Refresh writes each week's Sunday into
    /// cStart and the following Saturday into cEnd, and the estimate row's label into cEnd.
    /// </summary>
    private const string cStart = "cBillStatStart";
    private const string cEnd = "cBillStatEnd";

    private Button btnRefresh_;
    private DataGridView grid_;
    private NumericUpDown updPercentage_;

    public ServiceLineGroupPanel.GetLines GetServiceLines { get; set; }
    public ServiceLineGroupPanel.GetFilter GetLineFilter { get; set; }

    public BillStatPanel(Button btnRefresh, DataGridView grid, NumericUpDown updPercentage)
    {
      btnRefresh_ = btnRefresh;
      updPercentage_ = updPercentage;

      grid_ = grid;
      grid_.AutoGenerateColumns = false;

      btnRefresh_.Click += new EventHandler(btnRefresh__Click);

      // Each key becomes the column Name, and Refresh addresses cells by a group's Provider (the
      // line's DB value), so every DB value must match one of these keys.
      foreach (string provider in new List<string> { "PSS", "HDM", "HDM_AH", "TELBELIA", "TELBELIA_AH", "TELBELIA_CHI", "TELBELIA_GLOBAL" })
      {
        DataGridViewTextBoxColumn column = new DataGridViewTextBoxColumn { HeaderText = ServiceProvider.DBName(provider), Tag = provider, Name = provider };
        column.DefaultCellStyle.Format = "c";
        column.AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
        grid_.Columns.Add(column);
      }
    }
    private void btnRefresh__Click(object sender, EventArgs e)
    {
      Refresh();
    }

    /// <summary>
    /// Indexed by tens of percent that a week differs from its provider's estimate: index 0 is
    /// under 10 percent, and larger deviations clamp to the last entry.
    /// </summary>
    Color[] negativeColors_ = new Color[] { Color.Black, Color.Orange, Color.DarkRed, Color.Red };
    Color[] positiveColors_ = new Color[] { Color.Black, Color.DarkBlue, Color.DarkGreen, Color.Green };

    public void Refresh()
    {
      grid_.Rows.Clear();

      // Lines with no DB are dropped because DB selects the grid column.
      List<ServiceLine> lines = GetServiceLines().Where(x => !string.IsNullOrEmpty(x.DB)).ToList();
      ServiceLineFilter filter = GetLineFilter();
      if (filter != null)
      {
        // This changes the filter object the delegate returned.
        filter.ServiceLineIds = null;
        lines = ServiceLineFacade.Instance.Filter(lines, filter, Adapt.Open);
      }
      if (lines == null || !lines.Any()) return;

      DateTime minDate = lines.Min(x => x.ServiceDate);
      // Steps back to the Sunday on or before the earliest date, e.g. a Wednesday (DayOfWeek 3)
      // goes back 3 days; the week index is then whole days since it divided by 7.
      DateTime firstSunday = minDate.AddDays(-(int)minDate.DayOfWeek);

      List<ServiceLineGroup> groups = lines.GroupBy(x => new { x.DB, Week = (int)((x.ServiceDate - firstSunday).TotalDays / 7) })
                      .Select(x => new ServiceLineGroup
                      {
                        Provider = x.Key.DB,
                        StartDate = x.Min(s => s.ServiceDate),
                        EndDate = x.Max(s => s.ServiceDate),
                        Lines = x.ToList(),
                        TotalCount = x.Count(),
                        TotalPaid = x.Sum(s => s.Paid),
                        TotalToBill = x.Sum(s => s.ToBill),
                        TotalOwn = x.Sum(s => s.Own)
                      })
      .ToList();

      int percentage = (int)updPercentage_.Value;
      Dictionary<string, List<ServiceLineGroup>> providerGroups = groups.GroupBy(x => x.Provider).ToDictionary(x => x.Key, x => x.ToList());
      List<string> providers = new List<string>();
      // The first row is the estimate row, filled once per provider in the loop below.
      int rowIndex = grid_.Rows.Add();
      grid_[cEnd, rowIndex].Value = "Estimated Amount:";
      foreach (ServiceLineGroup line in groups)
      {
        List<ServiceLineGroup> providerGroup = providerGroups.ContainsKey(line.Provider) ? providerGroups[line.Provider] : null;
        if (providerGroup != null)
        {
          // The average is computed over all of this provider's weekly groups, so every group of a
          // provider gets the same value; only the first one is written to the estimate row.
          line.AverageToBill = ServiceLineFacade.CalculateAverage(providerGroup, percentage);
          if(!providers.Contains(line.Provider))
          {
            grid_[line.Provider, rowIndex].Value = line.AverageToBill;
            grid_[line.Provider, rowIndex].Style.Font = new Font(grid_.Font.FontFamily, 12f, FontStyle.Bold);
            providers.Add(line.Provider);
          }
          // Positive means the week billed more than the estimate; this sign picks the color array
          // below.
          line.DifferenceToBill = line.TotalToBill - line.AverageToBill;
        }
      }

      // Regroups by the Sunday of each group's start date, which matches the week bucket used
      // above, so each grid row is one calendar week.
      foreach (var by in groups.GroupBy(x => x.StartDate.AddDays(-(int)x.StartDate.DayOfWeek)).OrderByDescending(x => x.Key))
      {
        rowIndex = grid_.Rows.Add();
        grid_[cStart, rowIndex].Value = by.Key.ToString("MM/dd/yyyy");
        grid_[cEnd, rowIndex].Value = by.Key.AddDays(6).ToString("MM/dd/yyyy");

        foreach (var line in by)
        {
          grid_[line.Provider, rowIndex].Value = line.TotalToBill;
          if (line.DifferenceToBill < 0)
          {
            // Example: TotalToBill 1000 and DifferenceToBill -250 give 25 percent, 25/10 = 2,
            // DarkRed; 45 percent gives 4, clamped to 3, Red; a zero total gives Black.
            int colorIndex = (int)Math.Round(Math.Abs(line.TotalToBill == 0 ? 0 : (line.DifferenceToBill / line.TotalToBill) * 100)) / 10;
            colorIndex = colorIndex < negativeColors_.Length ? colorIndex : negativeColors_.Length - 1;
            grid_[line.Provider, rowIndex].Style.ForeColor = negativeColors_[colorIndex];
          }
          else
          {
            // The same scale for weeks at or above the estimate; a zero difference gives index 0,
            // Black.
            int colorIndex = (int)Math.Round(Math.Abs(line.TotalToBill == 0 ? 0 : (line.DifferenceToBill / line.TotalToBill) * 100)) / 10;
            colorIndex = colorIndex < positiveColors_.Length ? colorIndex : positiveColors_.Length - 1;
            grid_[line.Provider, rowIndex].Style.ForeColor = positiveColors_[colorIndex];
          }
        }
      }
    }
  }
}
