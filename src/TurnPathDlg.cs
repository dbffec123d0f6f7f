/*
 * A small dialog builds a vehicle step by step: each button calls TurnPath, and the form keeps the
 * id of the first vehicle, the id of the last part made and how many parts there are. Adding
 * trailers and saving stay disabled until a first vehicle exists, and making a new vehicle starts
 * the chain over.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace NordaZo
{
	/// <summary>
	/// Pravljenje bloka vozila sa prikolicama i čuvanje u bazu vozila
	/// </summary>
	public class TurnPathDlg : Form
	{
		ObjectId _first = ObjectId.Null;
		ObjectId _last = ObjectId.Null;
		int _count = 0;
		Button btnPrikolica;
		Button btnSacuvaj;

		public TurnPathDlg()
		{
			Text = "Novo vozilo";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ClientSize = new Size(220, 150);

			AddButton("Napravi vozilo", 10, Vozilo_Click);
			btnPrikolica = AddButton("Dodaj prikolicu", 45, Prikolica_Click);
			btnSacuvaj = AddButton("Sačuvaj vozilo", 80, Sacuvaj_Click);
			CancelButton = AddButton("Zatvori", 115, (s, e) => Close());
			btnPrikolica.Enabled = false;
			btnSacuvaj.Enabled = false;
		}

		Button AddButton(string text, int top, EventHandler click)
		{
			Button b = new Button { Text = text, Location = new Point(10, top), Size = new Size(200, 28) };
			b.Click += click;
			Controls.Add(b);
			return b;
		}

		/// <summary>
		/// Dijalog se sklanja dok CreateVehicle traži unos
		/// </summary>
		ObjectId Create(ObjectId prevId, int n)
		{
			// The using block ends the interaction and brings the dialog back, even when
			// CreateVehicle throws.
			using (Application.DocumentManager.MdiActiveDocument.Editor.StartUserInteraction(this))
			{
				return TurnPath.CreateVehicle(prevId, n);
			}
		}

		void Vozilo_Click(object sender, EventArgs e)
		{
			ObjectId id = Create(ObjectId.Null, 1);
			// A null id leaves the earlier chain, its count and the buttons as they were.
			if (id == ObjectId.Null) return;
			_first = id;
			_last = id;
			_count = 1;
			btnPrikolica.Enabled = true;
			btnSacuvaj.Enabled = true;
		}

		void Prikolica_Click(object sender, EventArgs e)
		{
			// Prikolice dobijaju ime prvog vozila sa rednim brojem: ime2, ime3 ...
			ObjectId id = Create(_first, _count + 1);
			if (id == ObjectId.Null) return;
			_last = id;
			_count++;
		}

		void Sacuvaj_Click(object sender, EventArgs e)
		{
			// Receives the last id and the part count, for example 3 after a vehicle and two
			// trailers.
			TurnPath.SaveVehicleToBase(_last, _count);
		}
	}
}
