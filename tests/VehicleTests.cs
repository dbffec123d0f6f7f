/*
 * Builds vehicles through TURNDLG's buttons from two rectangles of lines, with the typed answers
 * feeding the prompts in order: the truck's first, then the trailer's. The tests check that the
 * outlines become block references carrying the answers as attributes. They also check that each
 * unit is saved as a file under Vehicles/Others in the current directory. A name already in the
 * block table is refused and leaves the drawing unchanged, and a cancelled prompt leaves the
 * trailer button disabled.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace NordaZo.Tests
{
	public class VehicleTests
	{
		// A truck 8 long and a trailer 11 long, 2.5 wide, drawn with lines.
		const string Drawing =
			"10 Line start=0,0 end=8,0\n11 Line start=8,0 end=8,2.5\n12 Line start=8,2.5 end=0,2.5\n13 Line start=0,2.5 end=0,0\n" +
			"20 Line start=-12,0 end=-1,0\n21 Line start=-1,0 end=-1,2.5\n22 Line start=-1,2.5 end=-12,2.5\n23 Line start=-12,2.5 end=-12,0\n";

		// Selection, base point, distance to the fixed axle, wheelbase, lock, width, name, description.
		const string Truck = "10 11 12 13\n0,1.25\n1\n5\n35\n2.5\nkamion\nTeretno vozilo\n";
		// Selection, base point, distance to the fixed axle, lock, width.
		const string Trailer = "20 21 22 23\n-1,1.25\n9\n30\n2.5\n";

		/// <summary>
		/// Tag=value pairs are joined in the order of the attribute collection.
		/// </summary>
		static string Attributes(Document doc, BlockReference br)
		{
			using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
			{
				return string.Join(" ", br.AttributeCollection.Cast<ObjectId>()
					.Select(id => (AttributeReference)tr.GetObject(id, OpenMode.ForRead)).Select(a => a.Tag + "=" + a.TextString));
			}
		}

		[Fact]
		public void TurnDlgMakesTruckAndTrailerBlocksAndSavesThem()
		{
			string dir = Path.Combine(Path.GetTempPath(), "nordazo-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			// A fresh directory is needed because the files fall back to a folder relative to the
			// current directory, as asserted below.
			Environment.CurrentDirectory = dir;
			Document doc = Acad.Open(Drawing);
			Acad.OnDialog<TurnPathDlg>(dlg =>
			{
				Acad.Button(dlg, "Napravi vozilo").PerformClick();
				Acad.Button(dlg, "Dodaj prikolicu").PerformClick();
				Acad.Button(dlg, "Sačuvaj vozilo").PerformClick();
				dlg.Close();
			});
			// The licence is switched on first so that TURNDLG isn't refused.
			string output = Acad.Run(Truck + Trailer, "(__PDLicenseON)", "TURNDLG");

			Assert.Empty(Acad.All<Line>(doc));
			BlockReference[] units = Acad.All<BlockReference>(doc);
			Assert.Equal(new[] { "kamion", "kamion2" }, units.Select(u => u.Name));
			Assert.Equal("WHEELBASE=5.000 FIXAXLE=1.000 STEERINGLOCK=35.000 WIDTH=2.500", Attributes(doc, units[0]));
			Assert.Equal("WHEELBASE=9.000 FIXAXLE=9.000 STEERINGLOCK=30.000 WIDTH=2.500", Attributes(doc, units[1]));

			// The registry has no InstallFolder here: the alert, then the relative folder.
			Assert.Contains("[Object reference not set", output);
			string saved = Path.Combine(dir, "Vehicles", "Others");
			Assert.Equal(new[] { "kamion1.dwg", "kamion2.dwg" }, Directory.GetFiles(saved).Select(Path.GetFileName).OrderBy(f => f));
			string truckFile = File.ReadAllText(Path.Combine(saved, "kamion1.dwg"));
			Assert.Equal(4, truckFile.Split('\n').Count(l => l.Contains(" Line ")));
			Assert.Contains("tag=STEERINGLOCK", truckFile);
			// The trailer's base point is marked in the truck's block by a circle.
			Assert.Contains(" Circle ", truckFile);
		}

		[Fact]
		public void ANameAlreadyInTheBlockTableIsRefused()
		{
			Document doc = Acad.Open(Drawing + "30 BlockTableRecord name=kamion\n");
			ObjectId id = ObjectId.Null;
			string output = Acad.Run(Truck, () => id = TurnPath.CreateVehicle(ObjectId.Null, 1));

			Assert.Equal(ObjectId.Null, id);
			Assert.Contains("Blok sa tim imenom već postoji!!!", output);
			// All 8 lines are still in the drawing and no reference was made.
			Assert.Equal(8, Acad.All<Line>(doc).Length);
			Assert.Empty(Acad.All<BlockReference>(doc));
		}

		[Fact]
		public void ACancelledPromptLeavesTheDialogAsItWas()
		{
			Acad.Open(Drawing);
			bool trailerEnabled = true;
			Acad.OnDialog<TurnPathDlg>(dlg =>
			{
				Acad.Button(dlg, "Napravi vozilo").PerformClick();
				trailerEnabled = Acad.Button(dlg, "Dodaj prikolicu").Enabled;
				dlg.Close();
			});
			// Esc at the base point prompt.
			Acad.Run("10 11 12 13\n", "(__PDLicenseON)", "TURNDLG");
			// No truck was made, so the trailer button stays disabled.
			Assert.False(trailerEnabled);
		}
	}
}
