/*
 * A small modal dialog that edits a line's own Rate and Mod in place. The fields start from the
 * line's own values and fall back to the calculated rate. OK parses both, writes them back and
 * closes with OK. Reset closes with Abort and Cancel with Cancel, both leaving the line unchanged,
 * so the caller acts on the result.
 */
using System;
using System.Globalization;
using System.Windows.Forms;
using TELBELIA.DomainModel.Billing;

namespace Billing
{
    /// <summary>Edits a line's own rate and modifier: OK keeps them on the line, Reset answers Abort.</summary>
    public class RateEdit : Form
    {
        ServiceLine line_;
        TextBox teRate = new TextBox { Left = 90, Top = 12, Width = 100 };
        TextBox teModifier = new TextBox { Left = 90, Top = 40, Width = 100 };

        public RateEdit(ServiceLine line)
        {
            line_ = line;
            Text = "Rate";
            // Shows the own rate, else the calculated rate per unit, else 0, in invariant format,
            // for example 12.5 with a dot.
            teRate.Text = (line.Rate ?? (line.CalculatedRate == null ? 0f : line.CalculatedRate.AmountPerUnit)).ToString(CultureInfo.InvariantCulture);
            teModifier.Text = line.Mod ?? (line.CalculatedRate == null ? "" : line.CalculatedRate.Modifier);
            var btnOK = new Button { Text = "OK", Left = 12, Top = 72 };
            // Reset closes with Abort without touching the line; the caller decides what Abort
            // means.
            var btnReset = new Button { Text = "Reset", DialogResult = DialogResult.Abort, Left = 93, Top = 72 };
            var btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 174, Top = 72 };
            btnOK.Click += btnOK_Click;
            Controls.AddRange(new Control[] { new Label { Text = "Rate:", Left = 12, Top = 15 }, teRate,
                new Label { Text = "Modifier:", Left = 12, Top = 43 }, teModifier, btnOK, btnReset, btnCancel });
            AcceptButton = btnOK;
            CancelButton = btnCancel;
            ClientSize = new System.Drawing.Size(262, 108);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
        }

        void btnOK_Click(object sender, EventArgs e)
        {
            float rate;
            // Parsed in invariant culture to match how the rate is shown. Bad text keeps the
            // dialog open.
            if (!float.TryParse(teRate.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out rate))
            {
                MessageBox.Show("Enter the rate as a number.");
                return;
            }
            line_.Rate = rate;
            // A blank modifier is stored as null, so reopening the dialog shows the calculated
            // modifier again.
            line_.Mod = teModifier.Text.Trim() == "" ? null : teModifier.Text.Trim();
            // Setting DialogResult closes the modal dialog with OK.
            DialogResult = DialogResult.OK;
        }
    }
}
