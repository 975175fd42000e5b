/*
 * A fixed-size dialog with one text box and OK and Cancel buttons, which Enter and Esc trigger
 * through AcceptButton and CancelButton. The buttons' DialogResult closes the form when it is
 * shown with ShowDialog. Value reads and sets the box's text, so it can be preset before showing
 * and read afterwards.
 */
using System.Windows.Forms;

namespace Utils.Dialog
{
    /// <summary>Asks for a line of text.</summary>
    public class AskText : Form
    {
        TextBox teValue = new TextBox { Left = 12, Top = 12, Width = 260 };

        public string Value
        {
            get { return teValue.Text; }
            set { teValue.Text = value; }
        }

        public AskText()
        {
            var btnOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 116, Top = 44 };
            var btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 197, Top = 44 };
            Controls.AddRange(new Control[] { teValue, btnOK, btnCancel });
            AcceptButton = btnOK;
            CancelButton = btnCancel;
            ClientSize = new System.Drawing.Size(284, 80);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
        }
    }
}
