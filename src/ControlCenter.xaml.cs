using System.Windows;
using System.Windows.Controls;

using acAppNS = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace NordaZo
{
	/// <summary>
	/// Komande dodatka na paleti; dugme šalje svoju komandu aktivnom crtežu
	/// </summary>
	public partial class ControlCenter : UserControl
	{
		public ControlCenter()
		{
			InitializeComponent();
		}

		private void Command_Click(object sender, RoutedEventArgs e)
		{
			acAppNS.DocumentManager.MdiActiveDocument.SendStringToExecute(((Button)sender).Tag + " ", true, false, false);
		}
	}
}
