/*
 * Runs the host end to end. Host.Main loads the plug-in and a temporary one-line drawing, runs the
 * typed lines from the console, and exits with 0. The drawing is then written back to its file,
 * which the last assertion reads.
 */
using System;
using System.IO;
using AcadHost;
using Xunit;

namespace NordaZo.Tests
{
	public class HostTests
	{
		[Fact]
		public void HostLoadsThePluginRunsTypedLinesAndSavesTheDrawing()
		{
			string path = Path.Combine(Path.GetTempPath(), "nordazo-" + Guid.NewGuid().ToString("N") + ".txt");
			File.WriteAllText(path, "10 Line start=0,0 end=8,0\n");
			int code = 0;
			// The typed lines are an unknown command, a LISP call to an undefined function, and
			// the licence switch. The output is checked for the unknown command message and for
			// nil and -1 among the printed answers.
			string output = Acad.Run("NEPOSTOJI\n(nepostoji)\n(__PDLicenseON)\n",
				() => code = Host.Main(new[] { typeof(TurnPath).Assembly.Location, path }));

			Assert.Equal(0, code);
			// The WPF palette can't load under Mono; the host reports it and goes on.
			Assert.Contains("NordaZo.AppExtension.Initialize: FileNotFoundException", output);
			Assert.Contains("Unknown command \"NEPOSTOJI\".", output);
			Assert.Contains("\nnil\n", output);
			Assert.Contains("\n-1\n", output);
			// The saved drawing gives the line an owner and 3D coordinates.
			Assert.Contains("10 Line owner=2 start=0,0,0 end=8,0,0", File.ReadAllText(path));
		}
	}
}
