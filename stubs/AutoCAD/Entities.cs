// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices): the entities the plug-in
// draws and reads, with real geometry in the XY plane.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices {
    public enum HatchPatternType { PreDefined = 1 }
    public enum HatchLoopTypes { Default = 0 }
    public enum AttachmentPoint { MiddleCenter = 5 }

    public class Entity : DBObject {
        Color _color = Color.FromColorIndex(256);
        public int ColorIndex { get { return _color.ColorIndex; } set { _color = Color.FromColorIndex((short)value); } }
        public Color Color { get { return _color; } set { _color = value; } }

        public Entity GetTransformedCopy(Matrix3d transform) {
            Entity copy = (Entity)Clone();
            copy.TransformBy(transform);
            return copy;
        }
        /// <summary>
        /// The base does nothing, so a Hatch copied by GetTransformedCopy stays where it was;
        /// AutoCAD transforms every entity, and its TransformBy is public.
        /// </summary>
        internal virtual void TransformBy(Matrix3d m) { }

        internal override void Save(Fields f) {
            f.Set("owner", Owner.Handle.ToString("X"));
            if (_color.IsRgb) f.Set("rgb", string.Format("{0},{1},{2}", _color.ColorValue.R, _color.ColorValue.G, _color.ColorValue.B));
            else if (ColorIndex != 256) f.Set("color", ColorIndex);
        }
        internal override void Load(Fields f, Database db) {
            if (f.Has("color")) ColorIndex = (int)f.Double("color");
            if (f.Has("rgb")) {
                double[] c = f.Numbers("rgb");
                Color = Color.FromRgb((byte)c[0], (byte)c[1], (byte)c[2]);
            }
            DBObject owner = f.Has("owner") ? db.ByHandle(f.Get("owner")) : db.CurrentSpaceId.GetObject(OpenMode.ForRead);
            if (owner is BlockTableRecord) ((BlockTableRecord)owner).AppendEntity(this);
        }
    }

    public class Line : Entity {
        public Line() { }
        public Line(Point3d start, Point3d end) { StartPoint = start; EndPoint = end; }
        public Point3d StartPoint { get; set; }
        public Point3d EndPoint { get; set; }

        internal override void TransformBy(Matrix3d m) { StartPoint = m.Apply(StartPoint); EndPoint = m.Apply(EndPoint); }
        internal override void Save(Fields f) { base.Save(f); f.Set("start", StartPoint); f.Set("end", EndPoint); }
        internal override void Load(Fields f, Database db) { StartPoint = f.Point("start"); EndPoint = f.Point("end"); base.Load(f, db); }
    }

    public class Circle : Entity {
        internal Circle() { }
        /// <summary>
        /// The normal is ignored and the circle lies parallel to XY, unlike AutoCAD, which places
        /// the circle in the plane the normal sets.
        /// </summary>
        public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Radius = radius; }
        internal Point3d Center;
        internal double Radius;

        internal override void TransformBy(Matrix3d m) { Center = m.Apply(Center); }
        internal override void Save(Fields f) { base.Save(f); f.Set("center", Center); f.Set("radius", Radius); }
        internal override void Load(Fields f, Database db) { Center = f.Point("center"); Radius = f.Double("radius"); base.Load(f, db); }
    }

    /// <summary>Runs counter-clockwise from the start angle to the end angle.</summary>
    public class Arc : Entity {
        internal Arc() { }
        public Arc(Point3d center, double radius, double startAngle, double endAngle) {
            Center = center; Radius = radius; StartAngle = startAngle; EndAngle = endAngle;
        }
        internal Point3d Center;
        internal double Radius, StartAngle, EndAngle;

        static double Wrap(double a) {
            a %= 2 * Math.PI;
            return a < 0 ? a + 2 * Math.PI : a;
        }
        Point3d At(double angle) {
            return new Point3d(Center.X + Radius * Math.Cos(angle), Center.Y + Radius * Math.Sin(angle), Center.Z);
        }
        double Sweep => Wrap(EndAngle - StartAngle);

        public Point3d StartPoint => At(StartAngle);
        public Point3d EndPoint => At(EndAngle);
        public double Length => Radius * Sweep;

        /// <summary>
        /// AutoCAD throws eInvalidInput for a point that isn't on the curve; this stub never
        /// checks, and takes the point's angle from the centre, clamped to the sweep, whatever its
        /// distance.
        /// </summary>
        public double GetDistAtPoint(Point3d point) {
            double a = Wrap(Math.Atan2(point.Y - Center.Y, point.X - Center.X) - StartAngle);
            if (a > Sweep && 2 * Math.PI - a < 1e-9) a = 0;
            return Radius * Math.Min(a, Sweep);
        }
        public Point3d GetPointAtDist(double dist) {
            // AutoCAD throws its own Runtime.Exception with ErrorStatus eInvalidInput here, so
            // code catching that type would not catch this ArgumentOutOfRangeException.
            if (dist < -1e-9 || dist > Length + 1e-9) throw new ArgumentOutOfRangeException("dist", "eInvalidInput");
            return At(StartAngle + dist / Radius);
        }

        internal override void TransformBy(Matrix3d m) { Center = m.Apply(Center); StartAngle += m.Angle; EndAngle += m.Angle; }
        internal override void Save(Fields f) {
            base.Save(f); f.Set("center", Center); f.Set("radius", Radius); f.Set("startangle", StartAngle); f.Set("endangle", EndAngle);
        }
        internal override void Load(Fields f, Database db) {
            Center = f.Point("center"); Radius = f.Double("radius"); StartAngle = f.Double("startangle"); EndAngle = f.Double("endangle");
            base.Load(f, db);
        }
    }

    /// <summary>A lightweight polyline of straight segments at elevation 0.</summary>
    public class Polyline : Entity {
        List<Point2d> _vertices = new List<Point2d>();
        public Polyline() { }
        public Polyline(int vertices) { }

        /// <summary>
        /// Bulge and widths are dropped, so every segment stays straight, whereas in AutoCAD a
        /// nonzero bulge turns the segment into an arc.
        /// </summary>
        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth) { _vertices.Insert(index, pt); }
        public Point3d GetPoint3dAt(int index) { return new Point3d(_vertices[index].X, _vertices[index].Y, 0); }
        public int NumberOfVertices => _vertices.Count;
        public bool Closed { get; set; }

        IEnumerable<Line> Segments() {
            int n = Closed ? _vertices.Count : _vertices.Count - 1;
            for (int i = 0; i < n; i++) yield return new Line(GetPoint3dAt(i), GetPoint3dAt((i + 1) % _vertices.Count));
        }

        /// <summary>Distance along the polyline to the point of it nearest to point.</summary>
        public double GetDistAtPoint(Point3d point) {
            // Unlike AutoCAD, which throws eInvalidInput when the point is off the polyline, any
            // point gives the distance to its nearest point; with fewer than two vertices the
            // result is 0.
            double walked = 0, best = double.MaxValue, result = 0;
            foreach (Line s in Segments()) {
                double len = s.StartPoint.DistanceTo(s.EndPoint);
                double t = len == 0 ? 0 : ((point.X - s.StartPoint.X) * (s.EndPoint.X - s.StartPoint.X) + (point.Y - s.StartPoint.Y) * (s.EndPoint.Y - s.StartPoint.Y)) / (len * len);
                t = Math.Max(0, Math.Min(1, t));
                Point3d on = new Point3d(s.StartPoint.X + t * (s.EndPoint.X - s.StartPoint.X), s.StartPoint.Y + t * (s.EndPoint.Y - s.StartPoint.Y), 0);
                if (on.DistanceTo(point) < best - 1e-12) { best = on.DistanceTo(point); result = walked + t * len; }
                walked += len;
            }
            return result;
        }

        public Point3d GetPointAtDist(double dist) {
            // As in Arc, AutoCAD would throw its Runtime.Exception here rather than this type.
            if (dist < -1e-9) throw new ArgumentOutOfRangeException("dist", "eInvalidInput");
            foreach (Line s in Segments()) {
                double len = s.StartPoint.DistanceTo(s.EndPoint);
                if (dist <= len + 1e-9) {
                    double t = len == 0 ? 0 : Math.Min(dist, len) / len;
                    return new Point3d(s.StartPoint.X + t * (s.EndPoint.X - s.StartPoint.X), s.StartPoint.Y + t * (s.EndPoint.Y - s.StartPoint.Y), 0);
                }
                dist -= len;
            }
            throw new ArgumentOutOfRangeException("dist", "eInvalidInput");
        }

        internal override DBObject Clone() {
            Polyline copy = (Polyline)base.Clone();
            copy._vertices = new List<Point2d>(_vertices);
            return copy;
        }
        internal override void TransformBy(Matrix3d m) {
            _vertices = _vertices.Select(v => { Point3d p = m.Apply(new Point3d(v.X, v.Y, 0)); return new Point2d(p.X, p.Y); }).ToList();
        }
        internal override void Save(Fields f) {
            base.Save(f);
            f.Set("vertices", string.Join(";", _vertices.Select(v => Fields.Format(v.X) + "," + Fields.Format(v.Y))));
            if (Closed) f.Set("closed", 1);
        }
        internal override void Load(Fields f, Database db) {
            foreach (string v in f.Get("vertices").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)) {
                double[] xy = Fields.Numbers(v, "vertices");
                _vertices.Add(new Point2d(xy[0], xy[1]));
            }
            Closed = f.Has("closed") && f.Double("closed") != 0;
            base.Load(f, db);
        }
    }

    /// <summary>Takes only the predefined patterns that HatchPatterns lists.</summary>
    public class Hatch : Entity {
        List<ObjectId> _loops = new List<ObjectId>();
        public Vector3d Normal { get; set; }
        public double Elevation { get; set; }
        public double PatternScale { get; set; }
        public bool Associative { get; set; }
        internal string PatternName;

        public void SetHatchPattern(HatchPatternType patternType, string patternName) {
            if (!Autodesk.AutoCAD.Windows.Data.HatchPatterns.Names.Contains(patternName, StringComparer.OrdinalIgnoreCase))
                throw new ArgumentException("eInvalidInput: " + patternName);
            PatternName = patternName;
        }
        public void AppendLoop(HatchLoopTypes loopType, ObjectIdCollection ids) { _loops.AddRange(ids); }
        /// <summary>
        /// Empty: AutoCAD builds the hatch lines from the loops here, while this stub only keeps
        /// the loop ids and the pattern name.
        /// </summary>
        public void EvaluateHatch(bool underEstimateNumLines) { }

        internal override DBObject Clone() {
            Hatch copy = (Hatch)base.Clone();
            copy._loops = new List<ObjectId>(_loops);
            return copy;
        }
        internal override void Save(Fields f) {
            base.Save(f);
            f.Set("pattern", PatternName);
            f.Set("loops", string.Join(",", _loops.Where(l => l.Object != null).Select(l => l.Object.Handle.ToString("X"))));
        }
        internal override void Load(Fields f, Database db) {
            PatternName = f.Get("pattern");
            _loops.AddRange(f.Handles("loops", db).Select(o => o.ObjectId));
            base.Load(f, db);
        }
    }

    public class DBText : Entity {
        public Point3d Position { get; set; }
        public string TextString { get; set; }
        public ObjectId TextStyleId { get; set; }
        public double Height { get; set; }
        public AttachmentPoint Justify { get; set; }

        internal override void TransformBy(Matrix3d m) { Position = m.Apply(Position); }
        internal override void Save(Fields f) { base.Save(f); f.Set("position", Position); f.Set("text", TextString); f.Set("height", Height); }
        internal override void Load(Fields f, Database db) {
            Position = f.Point("position"); TextString = f.Get("text"); Height = f.Has("height") ? f.Double("height") : 0;
            base.Load(f, db);
        }
    }

    public class AttributeDefinition : DBText {
        public string Tag { get; set; }
        public string Prompt { get; set; }
        public bool Invisible { get; set; }
        public bool Constant { get; set; }

        internal override void Save(Fields f) {
            base.Save(f); f.Set("tag", Tag); f.Set("prompt", Prompt);
            if (Invisible) f.Set("invisible", 1);
            if (Constant) f.Set("constant", 1);
        }
        internal override void Load(Fields f, Database db) {
            Tag = f.Get("tag"); Prompt = f.Get("prompt");
            Invisible = f.Has("invisible") && f.Double("invisible") != 0;
            Constant = f.Has("constant") && f.Double("constant") != 0;
            base.Load(f, db);
        }
    }

    public class AttributeReference : DBText {
        public string Tag { get; set; }
        internal bool Invisible;

        public void SetAttributeFromBlock(AttributeDefinition definition, Matrix3d blockTransform) {
            Tag = definition.Tag;
            TextString = definition.TextString;
            Position = blockTransform.Apply(definition.Position);
            Height = definition.Height;
            Justify = definition.Justify;
            TextStyleId = definition.TextStyleId;
            Invisible = definition.Invisible;
        }
        internal override void Save(Fields f) { base.Save(f); f.Set("tag", Tag); }
        internal override void Load(Fields f, Database db) {
            Tag = f.Get("tag");
            Position = f.Point("position"); TextString = f.Get("text");
            ((BlockReference)db.ByHandle(f.Get("owner"))).AttributeCollection.AppendAttribute(this);
        }
    }

    public class AttributeCollection : IEnumerable<ObjectId> {
        readonly BlockReference _owner;
        internal List<AttributeReference> Items = new List<AttributeReference>();
        internal AttributeCollection(BlockReference owner) { _owner = owner; }

        public ObjectId AppendAttribute(AttributeReference attribute) {
            attribute.Owner = _owner;
            if (_owner.Database != null && attribute.Database == null) _owner.Database.Add(attribute);
            Items.Add(attribute);
            return attribute.ObjectId;
        }
        public IEnumerator<ObjectId> GetEnumerator() {
            return Items.Where(a => !a.IsErased).Select(a => a.ObjectId).ToList().GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class DynamicBlockReferenceProperty {
        readonly Dictionary<string, object> _values;
        internal DynamicBlockReferenceProperty(Dictionary<string, object> values, string name) { _values = values; PropertyName = name; }
        public string PropertyName { get; }
        /// <summary>
        /// Any value is stored, without AutoCAD's checks for read-only properties and allowed
        /// values, which throw there.
        /// </summary>
        public object Value { get { return _values[PropertyName]; } set { _values[PropertyName] = value; } }
    }

    public class DynamicBlockReferencePropertyCollection : IEnumerable<DynamicBlockReferenceProperty> {
        readonly List<DynamicBlockReferenceProperty> _items;
        internal DynamicBlockReferencePropertyCollection(Dictionary<string, object> values) {
            _items = values.Keys.Select(k => new DynamicBlockReferenceProperty(values, k)).ToList();
        }
        public IEnumerator<DynamicBlockReferenceProperty> GetEnumerator() { return _items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class BlockReference : Entity {
        Dictionary<string, object> _dynamic;
        BlockTableRecord _definition;

        internal BlockReference() { AttributeCollection = new AttributeCollection(this); }
        public BlockReference(Point3d position, ObjectId blockTableRecord) : this() {
            Position = position;
            _definition = (BlockTableRecord)blockTableRecord.GetObject(OpenMode.ForRead);
        }

        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        public string Name => _definition.Name;
        public ObjectId DynamicBlockTableRecord => _definition.ObjectId;
        public AttributeCollection AttributeCollection { get; private set; }
        public bool IsDynamicBlock => _definition.DynamicDefaults.Count > 0;

        /// <summary>This reference's values of the definition's dynamic properties.</summary>
        Dictionary<string, object> Dynamic => _dynamic ?? (_dynamic = new Dictionary<string, object>(_definition.DynamicDefaults));
        public DynamicBlockReferencePropertyCollection DynamicBlockReferencePropertyCollection => new DynamicBlockReferencePropertyCollection(Dynamic);

        /// <summary>Moves the definition's origin to Position and turns it by Rotation about Z.</summary>
        public Matrix3d BlockTransform {
            // The transform has no scale or normal, as this stub's references carry none, whereas
            // AutoCAD's BlockTransform also applies ScaleFactors and Normal.
            get {
                Point3d o = new Matrix3d(Rotation, new Vector3d(0, 0, 0)).Apply(_definition.Origin);
                return new Matrix3d(Rotation, new Vector3d(Position.X - o.X, Position.Y - o.Y, Position.Z - o.Z));
            }
        }
        /// <summary>
        /// Empty here; in AutoCAD it flags the reference's graphics as changed so they are redrawn.
        /// </summary>
        public void RecordGraphicsModified(bool setModified) { }

        internal override DBObject Clone() {
            BlockReference copy = (BlockReference)base.Clone();
            copy.AttributeCollection = new AttributeCollection(copy);
            foreach (AttributeReference a in AttributeCollection.Items) copy.AttributeCollection.Items.Add((AttributeReference)a.Clone());
            if (_dynamic != null) copy._dynamic = new Dictionary<string, object>(_dynamic);
            return copy;
        }
        internal override void TransformBy(Matrix3d m) {
            Position = m.Apply(Position);
            Rotation += m.Angle;
            foreach (AttributeReference a in AttributeCollection.Items) a.TransformBy(m);
        }
        internal override void Save(Fields f) {
            base.Save(f);
            f.Set("block", Name);
            f.Set("position", Position);
            f.Set("rotation", Rotation);
            if (IsDynamicBlock) foreach (var p in Dynamic) f.Set("dyn." + p.Key, p.Value);
        }
        internal override void Load(Fields f, Database db) {
            BlockTable bt = (BlockTable)db.BlockTableId.GetObject(OpenMode.ForRead);
            _definition = (BlockTableRecord)bt[f.Get("block")].GetObject(OpenMode.ForRead);
            Position = f.Point("position");
            Rotation = f.Has("rotation") ? f.Double("rotation") : 0;
            foreach (var p in f.Dynamic()) Dynamic[p.Key] = p.Value;
            base.Load(f, db);
        }
    }
}
