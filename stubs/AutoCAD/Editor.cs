// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.EditorInput): messages go to standard output
// and every prompt is answered by one typed line on standard input: a point as x,y or x,y,z, an
// entity or a selection by handles, a keyword by its name, an empty line for Enter, end of input
// for Esc.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput {
    public enum PromptStatus { OK, None, Cancel, Keyword, Error }

    [Flags]
    public enum PointHistoryBits { LastPoint = 1, ObjectSnapped = 2 }

    public class KeywordCollection : List<string> { }

    public class PromptOptions {
        public PromptOptions(string message) { Message = message; }
        public string Message { get; set; }
        public bool AppendKeywordsToMessage { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
        public bool AllowNone { get; set; }
    }

    public class PromptEntityOptions : PromptOptions {
        internal readonly List<Type> Allowed = new List<Type>();
        internal string RejectMessage = "";
        public PromptEntityOptions(string message) : base(message) { }
        public void SetRejectMessage(string message) { RejectMessage = message; }
        /// <summary>
        /// exactMatch is ignored: GetEntity accepts only the exact classes listed, whereas AutoCAD
        /// with exactMatch false also accepts classes derived from them.
        /// </summary>
        public void AddAllowedClass(Type type, bool exactMatch) { Allowed.Add(type); }
    }

    public class PromptPointOptions : PromptOptions {
        public PromptPointOptions(string message) : base(message) { }
        public bool UseDashedLine { get; set; }
        public bool UseBasePoint { get; set; }
        public Point3d BasePoint { get; set; }
    }

    public class PromptDistanceOptions : PromptPointOptions {
        public PromptDistanceOptions(string message) : base(message) { }
    }

    public class PromptDoubleOptions : PromptOptions {
        public PromptDoubleOptions(string message) : base(message) { }
        public double DefaultValue { get; set; }
        public bool UseDefaultValue { get; set; }
    }

    public class PromptStringOptions : PromptOptions {
        public PromptStringOptions(string message) : base(message) { }
        public bool AllowSpaces { get; set; }
    }

    public class PromptSelectionOptions : PromptOptions {
        public PromptSelectionOptions() : base("\nSelect objects") { }
    }

    public class PromptResult {
        public PromptStatus Status { get; internal set; }
        public string StringResult { get; internal set; } = "";
    }
    public class PromptEntityResult : PromptResult { public ObjectId ObjectId { get; internal set; } }
    public class PromptPointResult : PromptResult { public Point3d Value { get; internal set; } }
    public class PromptDoubleResult : PromptResult { public double Value { get; internal set; } }

    public class SelectionSet {
        readonly ObjectId[] _ids;
        internal SelectionSet(ObjectId[] ids) { _ids = ids; }
        public ObjectId[] GetObjectIds() { return (ObjectId[])_ids.Clone(); }
    }
    public class PromptSelectionResult {
        public PromptStatus Status { get; internal set; }
        public SelectionSet Value { get; internal set; }
    }

    public class InputPointContext {
        public PointHistoryBits History { get; internal set; }
        public bool PointComputed { get; internal set; }
        public Point3d ComputedPoint { get; internal set; }
    }

    public class PointMonitorEventArgs : EventArgs {
        internal readonly List<string> ToolTips = new List<string>();
        public InputPointContext Context { get; internal set; }
        public void AppendToolTipText(string text) { ToolTips.Add(text); }
    }
    public delegate void PointMonitorEventHandler(object sender, PointMonitorEventArgs e);

    /// <summary>Ends the interaction started for a modal dialog; the dialog stays where it is.</summary>
    public class EditorUserInteraction : IDisposable {
        public void End() { }
        public void Dispose() { End(); }
    }

    public class Editor {
        internal Editor(Document document) { Document = document; }
        public Document Document { get; }
        public event PointMonitorEventHandler PointMonitor;

        public void WriteMessage(string message, params object[] parameter) {
            Console.Out.Write(parameter.Length == 0 ? message : string.Format(message, parameter));
        }

        public EditorUserInteraction StartUserInteraction(System.Windows.Forms.Control modalForm) {
            return new EditorUserInteraction();
        }

        /// <summary>Shows the prompt and reads one line; null stands for Esc.</summary>
        static string Ask(PromptOptions options, string shown = null) {
            string message = shown ?? options.Message;
            if (options.AppendKeywordsToMessage && options.Keywords.Count > 0)
                message += " [" + string.Join("/", options.Keywords) + "]";
            // A colon is added when the message lacks one, whereas AutoCAD shows the message as
            // given.
            Console.Out.Write(message.TrimEnd().EndsWith(":") ? message : message + ": ");
            string line = Console.In.ReadLine();
            if (line != null && Console.IsInputRedirected) Console.Out.WriteLine(line);
            return line == null ? null : line.Trim();
        }

        /// <summary>Esc, Enter where allowed, or a keyword: sets the result's status.</summary>
        static bool Answered(PromptOptions options, string line, PromptResult result) {
            if (line == null) { result.Status = PromptStatus.Cancel; return true; }
            if (line.Length == 0 && options.AllowNone) { result.Status = PromptStatus.None; return true; }
            return Keyword(options, line, result);
        }

        static bool Keyword<T>(PromptOptions options, string line, T result) where T : PromptResult {
            // Only a keyword's full name matches, in any letter case; AutoCAD also accepts a
            // keyword's shortcut letters.
            string keyword = options.Keywords.FirstOrDefault(k => string.Equals(k, line, StringComparison.OrdinalIgnoreCase));
            if (keyword == null) return false;
            result.Status = PromptStatus.Keyword;
            result.StringResult = keyword;
            return true;
        }

        static bool TryPoint(string line, out Point3d point) {
            point = new Point3d();
            double[] c;
            try {
                c = line.Split(',').Select(t => double.Parse(t, CultureInfo.InvariantCulture)).ToArray();
            }
            catch (FormatException) {
                return false;
            }
            if (c.Length < 2 || c.Length > 3) return false;
            point = new Point3d(c[0], c[1], c.Length == 3 ? c[2] : 0);
            return true;
        }

        static bool TryNumber(string line, out double value) {
            return double.TryParse(line, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        DBObject ByHandle(string handle) {
            DBObject obj = Document.Database.ByHandle(handle);
            return obj == null || obj.IsErased ? null : obj;
        }

        public PromptEntityResult GetEntity(PromptEntityOptions options) {
            PromptEntityResult result = new PromptEntityResult();
            while (true) {
                string line = Ask(options);
                if (Answered(options, line, result)) return result;
                DBObject obj = ByHandle(line);
                if (!(obj is Entity)) { WriteMessage("\nNo object with handle \"" + line + "\"."); continue; }
                if (options.Allowed.Count > 0 && !options.Allowed.Contains(obj.GetType())) { WriteMessage(options.RejectMessage); continue; }
                result.ObjectId = obj.ObjectId;
                return result;
            }
        }

        public PromptPointResult GetPoint(PromptPointOptions options) {
            PromptPointResult result = new PromptPointResult();
            while (true) {
                string line = Ask(options);
                if (Answered(options, line, result)) return result;
                Point3d point;
                if (!TryPoint(line, out point)) { WriteMessage("\nPoint or option keyword required."); continue; }
                if (PointMonitor != null) {
                    // The monitor runs once for each typed point, with no history bits set;
                    // AutoCAD raises PointMonitor as the cursor moves, before any point is picked.
                    PointMonitorEventArgs e = new PointMonitorEventArgs { Context = new InputPointContext { PointComputed = true, ComputedPoint = point } };
                    PointMonitor(this, e);
                    foreach (string tip in e.ToolTips) WriteMessage("\n" + tip);
                }
                result.Value = point;
                return result;
            }
        }

        public PromptDoubleResult GetDouble(PromptDoubleOptions options) {
            string shown = options.UseDefaultValue ? options.Message + " <" + options.DefaultValue.ToString(CultureInfo.InvariantCulture) + ">" : null;
            return GetNumber(options, shown, options.UseDefaultValue, options.DefaultValue, null);
        }

        /// <summary>A distance is a number, or a point measured from the base point.</summary>
        public PromptDoubleResult GetDistance(PromptDistanceOptions options) {
            // Without a base point, only a typed number is accepted here; AutoCAD then lets the
            // user pick two points.
            return GetNumber(options, null, false, 0, options.UseBasePoint ? options.BasePoint : (Point3d?)null);
        }

        PromptDoubleResult GetNumber(PromptOptions options, string shown, bool useDefault, double defaultValue, Point3d? basePoint) {
            PromptDoubleResult result = new PromptDoubleResult();
            while (true) {
                string line = Ask(options, shown);
                if (line == "" && useDefault) { result.Value = defaultValue; return result; }
                if (Answered(options, line, result)) return result;
                double value;
                Point3d point;
                if (TryNumber(line, out value)) { result.Value = value; return result; }
                if (basePoint.HasValue && TryPoint(line, out point)) { result.Value = basePoint.Value.DistanceTo(point); return result; }
                WriteMessage("\nRequires numeric value.");
            }
        }

        public PromptResult GetString(PromptStringOptions options) {
            PromptResult result = new PromptResult();
            string line = Ask(options);
            if (line == null) { result.Status = PromptStatus.Cancel; return result; }
            result.StringResult = options.AllowSpaces ? line : line.Split(' ')[0];
            return result;
        }

        public PromptSelectionResult GetSelection(PromptSelectionOptions options) {
            PromptSelectionResult result = new PromptSelectionResult();
            string line = Ask(options);
            if (line == null) { result.Status = PromptStatus.Cancel; return result; }
            List<ObjectId> ids = new List<ObjectId>();
            foreach (string handle in line.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries)) {
                DBObject obj = ByHandle(handle);
                if (obj is Entity && !ids.Contains(obj.ObjectId)) ids.Add(obj.ObjectId);
                else WriteMessage("\nNo object with handle \"" + handle + "\".");
            }
            result.Status = ids.Count == 0 ? PromptStatus.Error : PromptStatus.OK;
            result.Value = new SelectionSet(ids.ToArray());
            return result;
        }
    }
}
