// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.ApplicationServices): one active document;
// alerts are printed; Invoke calls the [LispFunction]s that the host loaded.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices {
    public class DocumentLock : IDisposable {
        public void Dispose() { }
    }

    public class Document {
        internal Document(Database database) {
            Database = database;
            Editor = new Editor(this);
        }
        public Database Database { get; }
        public Editor Editor { get; }
        /// <summary>
        /// LockDocument locks nothing in this stub, whereas AutoCAD locks the document until the
        /// lock is disposed.
        /// </summary>
        public DocumentLock LockDocument() { return new DocumentLock(); }

        /// <summary>The host runs the command once the current one ends.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand) {
            AcadHost.Host.Pending.Enqueue(command);
        }
    }

    public class DocumentCollection {
        public Document MdiActiveDocument { get; set; }
    }

    public static class Application {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
        public static void ShowAlertDialog(string message) { Core.Application.ShowAlertDialog(message); }
        public static DialogResult ShowModalDialog(Form formToShow) { return formToShow.ShowDialog(); }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core {
    public static class Application {
        /// <summary>
        /// Only USERR5 is known here, fixed at 0.0 with no way to set it, and any other name
        /// throws; AutoCAD keeps a changeable value for each of its system variables.
        /// </summary>
        static readonly Dictionary<string, object> SystemVariables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) {
            { "USERR5", 0.0 },
        };

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        public static void ShowAlertDialog(string message) { Console.Out.WriteLine("\n[" + message + "]"); }

        public static object GetSystemVariable(string name) {
            object value;
            if (!SystemVariables.TryGetValue(name, out value)) throw new ArgumentException("eInvalidInput: " + name);
            return value;
        }

        /// <summary>Calls the Lisp function named by the first value; nil (false) where none is defined.</summary>
        public static ResultBuffer Invoke(ResultBuffer args) {
            TypedValue[] values = args.AsArray();
            object result = AcadHost.Host.CallLisp((string)values[0].Value, new ResultBuffer(values.Skip(1).ToArray()));
            return new ResultBuffer(new TypedValue((int)DxfCode.Text, result ?? false));
        }
    }
}
