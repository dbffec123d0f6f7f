// Stand-in for AutoCAD's DWG files: a drawing is a plain text file, one object a line,
//   HANDLE Type key=value key="value with spaces" ...
// with handles in hex. Model space has handle 2 and is the owner where none is given.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices {
    internal class Fields {
        internal readonly Dictionary<string, string> Values = new Dictionary<string, string>();

        internal static string Format(double d) { return d.ToString("R", CultureInfo.InvariantCulture); }
        internal static double[] Numbers(string text, string key) {
            try {
                return text.Split(',').Select(t => double.Parse(t, CultureInfo.InvariantCulture)).ToArray();
            }
            catch (FormatException) {
                throw new FormatException("Bad value of " + key + ": " + text);
            }
        }

        internal void Set(string key, object value) {
            if (value is Point3d) { Point3d p = (Point3d)value; value = Format(p.X) + "," + Format(p.Y) + "," + Format(p.Z); }
            else if (value is double) value = Format((double)value);
            Values[key] = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }
        internal bool Has(string key) { return Values.ContainsKey(key); }
        internal string Get(string key) { string v; return Values.TryGetValue(key, out v) ? v : ""; }
        internal double[] Numbers(string key) { return Numbers(Get(key), key); }
        internal double Double(string key) { return Numbers(key)[0]; }
        internal Point3d Point(string key) {
            if (!Has(key)) return new Point3d();
            double[] c = Numbers(key);
            return new Point3d(c[0], c[1], c.Length > 2 ? c[2] : 0);
        }
        internal IEnumerable<DBObject> Handles(string key, Database db) {
            return Get(key).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(h => db.ByHandle(h)).Where(o => o != null);
        }
        internal IEnumerable<KeyValuePair<string, object>> Dynamic() {
            // Dynamic defaults come back only as doubles here, whereas AutoCAD dynamic block
            // properties can also hold text.
            return Values.Where(p => p.Key.StartsWith("dyn.")).Select(p => new KeyValuePair<string, object>(p.Key.Substring(4), Double(p.Key)));
        }
    }

    internal static class DrawingFile {
        static readonly Regex Pair = new Regex("([\\w.]+)=(\"[^\"]*\"|\\S*)");

        internal static void Write(Database db, string path) {
            StringBuilder sb = new StringBuilder("; NordaZo stand-in drawing\n");
            // The base point is written only as a comment line, which Read skips, so a reread
            // drawing has InsBase at the origin; a DWG keeps its insertion base.
            if (db.InsBase != new Point3d()) {
                Fields b = new Fields();
                b.Set("insbase", db.InsBase);
                sb.Append("; insbase=" + b.Get("insbase") + "\n");
            }
            foreach (DBObject obj in db.Objects.Values) {
                if (obj.Handle < 0x10 || obj.IsErased || (obj.Owner != null && obj.Owner.IsErased)) continue;
                Fields f = new Fields();
                obj.Save(f);
                sb.Append(obj.Handle.ToString("X")).Append(' ').Append(obj.GetType().Name);
                foreach (var p in f.Values)
                    sb.Append(' ').Append(p.Key).Append('=').Append(p.Value.Length == 0 || p.Value.Contains(' ') ? "\"" + p.Value + "\"" : p.Value);
                sb.Append('\n');
            }
            if (Path.DirectorySeparatorChar != '\\') path = path.Replace('\\', Path.DirectorySeparatorChar);
            string dir = Path.GetDirectoryName(path);
            if (dir != "") Directory.CreateDirectory(dir);
            File.WriteAllText(path, sb.ToString());
        }

        internal static Database Read(string path) {
            Database db = new Database(true, false);
            var loaded = new List<KeyValuePair<DBObject, Fields>>();
            int lineNo = 0;
            foreach (string raw in File.ReadAllLines(path)) {
                lineNo++;
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith(";")) continue;
                string[] head = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                Type type = head.Length < 2 ? null : typeof(Database).Assembly.GetType("Autodesk.AutoCAD.DatabaseServices." + head[1]);
                if (type == null || !typeof(DBObject).IsAssignableFrom(type) || Convert.ToInt64(head[0], 16) < 0x10)
                    throw new FormatException(path + ":" + lineNo + ": expected HANDLE (10 or more, hex) Type key=value ...");
                Fields f = new Fields();
                foreach (Match m in Pair.Matches(head.Length > 2 ? head[2] : ""))
                    f.Values[m.Groups[1].Value] = m.Groups[2].Value.Trim('"');
                DBObject obj = (DBObject)Activator.CreateInstance(type, true);
                db.Add(obj, Convert.ToInt64(head[0], 16));
                loaded.Add(new KeyValuePair<DBObject, Fields>(obj, f));
            }
            foreach (var p in loaded.OrderBy(p => p.Key is BlockTableRecord ? 0 : 1).ThenBy(p => p.Key.Handle))
                p.Key.Load(p.Value, db);
            return db;
        }
    }
}
