/*
 * A fixed-size modal dialog asks for a licence serial number, and the caller reads the public _SN
 * field after ShowDialog returns. _SN holds the typed text only when OK was clicked or Enter was
 * pressed.
 */
using System.Drawing;
using System.Windows.Forms;

namespace NordaZo
{
	/// <summary>
	/// Unos serijskog broja licence
	/// </summary>
	public class LicenseSN : Form
	{
		public string _SN = "";

		public LicenseSN()
		{
			Text = "Licenca";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ClientSize = new Size(300, 90);

			Label label = new Label { Text = "Serijski broj:", Location = new Point(10, 12), AutoSize = true };
			TextBox txtSN = new TextBox { Location = new Point(100, 10), Width = 190 };
			Button ok = new Button { Text = "U redu", Location = new Point(130, 50), DialogResult = DialogResult.OK };
			Button cancel = new Button { Text = "Otkaži", Location = new Point(215, 50), DialogResult = DialogResult.Cancel };
			// Cancel, Esc or closing the window never run this handler, so _SN keeps its empty
			// value.
			ok.Click += (s, e) => _SN = txtSN.Text;

			Controls.AddRange(new Control[] { label, txtSN, ok, cancel });
			AcceptButton = ok;
			CancelButton = cancel;
		}
	}
}
