using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AcadHost;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using NordaZo;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NordaZo.Tests
{
	/// <summary>
	/// Drives the plug-in through the AutoCAD stand-in's host, as a person at the command line would.
	/// </summary>
	static class Acad
	{
		static bool _loaded;
		static readonly System.Collections.Generic.List<EventHandler> _dialogs = new System.Collections.Generic.List<EventHandler>();

		/// <summary>
		/// Opens a drawing written in the stand-in's text format, with the plug-in loaded.
		/// </summary>
		public static Document Open(string drawing)
		{
			string path = Path.Combine(Path.GetTempPath(), "nordazo-" + Guid.NewGuid().ToString("N") + ".txt");
			File.WriteAllText(path, drawing);
			Document doc = Host.Open(path);
			if (!_loaded)
			{
				Run("", () => Host.Load(typeof(TurnPath).Assembly.Location));
				_loaded = true;
			}
			return doc;
		}

		/// <summary>
		/// Runs the commands with input as the typed answers and returns what was printed.
		/// </summary>
		public static string Run(string input, params string[] commands)
		{
			return Run(input, () => { foreach (string c in commands) Host.Execute(c); });
		}

		public static string Run(string input, Action action)
		{
			TextReader oldIn = Console.In;
			TextWriter oldOut = Console.Out;
			StringWriter output = new StringWriter();
			Console.SetIn(new StringReader(input));
			Console.SetOut(output);
			try
			{
				action();
			}
			finally
			{
				Console.SetIn(oldIn);
				Console.SetOut(oldOut);
				foreach (EventHandler idle in _dialogs) System.Windows.Forms.Application.Idle -= idle;
				_dialogs.Clear();
			}
			return output.ToString();
		}

		/// <summary>
		/// Works the next modal dialog of type T once it shows, as a person would, within the next Run.
		/// </summary>
		public static void OnDialog<T>(Action<T> work) where T : Form
		{
			EventHandler idle = null;
			idle = (s, e) =>
			{
				T form = System.Windows.Forms.Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
				if (form == null) return;
				System.Windows.Forms.Application.Idle -= idle;
				work(form);
			};
			System.Windows.Forms.Application.Idle += idle;
			_dialogs.Add(idle);
		}

		public static Button Button(Form form, string text)
		{
			return form.Controls.OfType<Button>().First(b => b.Text == text);
		}

		public static T[] All<T>(Document doc) where T : Entity
		{
			using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
			{
				BlockTableRecord space = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForRead);
				return space.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<T>().ToArray();
			}
		}
	}
}
