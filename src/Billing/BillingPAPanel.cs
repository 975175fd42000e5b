/*
 * Shows PA providers in a grid, narrowed by the text of a PA search box and a Medicaid search box.
 * Clicking refresh or calling Refresh resets the facade, queries with both texts and rebinds the
 * grid.
 */
using CMN;
using TELBELIA.DomainModel.Billing;
using TELBELIA.Persistence.Billing;
using System;
using System.Linq;
using System.Windows.Forms;

namespace Billing
{
  public class BillingPAPanel
  {
    private Button btnRefresh_;
    private DataGridView grid_;

    private TextBox tePaSearch;
    private TextBox teMedicaidSearch;

    public BillingPAPanel(Button btnRefresh, DataGridView grid, TextBox paSearch, TextBox medicaidSearch)
    {
      btnRefresh_ = btnRefresh;

      grid_ = grid;
      grid_.AutoGenerateColumns = false;

      teMedicaidSearch = medicaidSearch;
      tePaSearch = paSearch;

      btnRefresh_.Click += new EventHandler(btnRefresh__Click);
    }
    private void btnRefresh__Click(object sender, EventArgs e)
    {
      Refresh();
    }

    public void Refresh()
    {
      PAProviderFacade.Reset();
      var paProviders = PAProviderFacade.GetList(Adapt.Open, tePaSearch.Text, teMedicaidSearch.Text);
      // Sorted newest Id first and bound as a list; columns come from the designer because
      // auto-generation is off.
      grid_.DataSource= paProviders.OrderByDescending(s => s.Id).ToList();
    }
  }
}
