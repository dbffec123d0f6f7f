/*
 * Checks the licence gate against the LicenseSpot stub, which refuses every licence. TURNDLG asks
 * for a serial in LicenseSN, prints the refusal and never opens the vehicle dialog. Cancelling the
 * serial prompt ends quietly. Only (__PDLicenseON) or (CS__LICENCE) let the checks pass, and their
 * effect outlasts the Run that made it.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace NordaZo.Tests
{
	public class LicenceTests
	{
		const string Drawing = "10 Line start=0,0 end=8,0\n";

		[Fact]
		public void LicensedCommandIsRefusedUntilTheLicenceIsSwitchedOn()
		{
			// This static field is reset first, since earlier tests in the same process may have
			// left it set.
			LicenseManager._superLicense = false;
			var doc = Acad.Open(Drawing);
			bool vehicleDialog = false;
			Acad.OnDialog<LicenseSN>(sn =>
			{
				sn.Controls.OfType<TextBox>().Single().Text = "ABCD-1234";
				sn.AcceptButton.PerformClick();
			});
			// The vehicle dialog is only recorded if it ever shows; with the licence refused it
			// must not.
			Acad.OnDialog<TurnPathDlg>(dlg => { vehicleDialog = true; dlg.Close(); });
			string output = Acad.Run("", "TURNDLG");
			Assert.Contains("[The licence server is not available", output);
			Assert.Contains("[License S/N: ]", output);
			Assert.False(vehicleDialog);

			// Cancel in the S/N dialog ends the command quietly.
			Acad.OnDialog<LicenseSN>(sn => sn.CancelButton.PerformClick());
			output = Acad.Run("", "TURNDLG");
			Assert.DoesNotContain("License S/N", output);
			Acad.OnDialog<LicenseSN>(sn => sn.CancelButton.PerformClick());
			Assert.EndsWith("nil", Acad.Run("", "(_PDtestLicense)"));

			output = Acad.Run("", "(__PDLicenseON)", "(_PDtestLicense)");
			Assert.EndsWith("T", output);
			// The drawing still holds just its one line.
			Assert.Single(Acad.All<Autodesk.AutoCAD.DatabaseServices.Line>(doc));
		}

		[Fact]
		public void LicenceInfoAndUpdateOnTheEmptyLicenceDoNotThrow()
		{
			Acad.Open(Drawing);
			string output = Acad.Run("", "PDLICENSEINFO", "PDLICENSEUPDATE");
			// The empty licence prints an empty serial rather than throwing.
			Assert.Contains("License information:\n\nS/N:\n", output);
			Assert.DoesNotContain("Exception", output);
		}

		[Fact]
		public void UsbCheckRefusesUntilCsLicence()
		{
			Acad.Open(Drawing);
			bool valid = true;
			string output = Acad.Run("", () => valid = AppExtension.CheckLicence());
			Assert.False(valid);
			Assert.EndsWith("NO LICENSE FOUND!!!", output);

			// The switch set in this Run still holds when CheckLicence is called afterwards.
			Acad.Run("", "(CS__LICENCE)");
			Assert.True(AppExtension.CheckLicence());
		}

		[Fact]
		public void GetUsbSerialListsRemovableVolumesWithoutThrowing()
		{
			Acad.Open(Drawing);
			string output = Acad.Run("", "GETUSBSERIAL");
			// A failure would be printed after the command's name, as the host does for Initialize
			// in HostTests.
			Assert.DoesNotContain("GETUSBSERIAL:", output);
		}
	}
}
