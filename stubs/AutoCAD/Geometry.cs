// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Geometry): plain 2D/3D math for the XY plane.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Geometry {
    public struct Point2d {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
    }

    public struct Vector3d {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);

        /// <summary>Angle of the vector's projection from the plane's X axis, 0 to 2π.</summary>
        public double AngleOnPlane(Plane plane) {
            // The plane is ignored: the angle is always taken from the world X axis in XY, whereas
            // AutoCAD measures it in the plane's own axes.
            double a = Math.Atan2(Y, X);
            return a < 0 ? a + 2 * Math.PI : a;
        }
    }

    public struct Point3d : IEquatable<Point3d> {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point3d(Plane plane, Point2d point) : this(point.X, point.Y, plane.Elevation) { }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public double DistanceTo(Point3d p) {
            return Math.Sqrt((p.X - X) * (p.X - X) + (p.Y - Y) * (p.Y - Y) + (p.Z - Z) * (p.Z - Z));
        }
        public Vector3d GetVectorTo(Point3d p) { return new Vector3d(p.X - X, p.Y - Y, p.Z - Z); }
        public Point3d Add(Vector3d v) { return new Point3d(X + v.X, Y + v.Y, Z + v.Z); }
        /// <summary>
        /// Here too the plane is ignored and Z is dropped, rather than projecting into the plane's
        /// coordinates.
        /// </summary>
        public Point2d Convert2d(Plane plane) { return new Point2d(X, Y); }

        public bool Equals(Point3d p) { return X == p.X && Y == p.Y && Z == p.Z; }
        public override bool Equals(object o) { return o is Point3d && Equals((Point3d)o); }
        public override int GetHashCode() { return X.GetHashCode() ^ (Y.GetHashCode() * 31) ^ (Z.GetHashCode() * 17); }
        public static bool operator ==(Point3d a, Point3d b) { return a.Equals(b); }
        public static bool operator !=(Point3d a, Point3d b) { return !a.Equals(b); }
        public override string ToString() { return string.Format("({0},{1},{2})", X, Y, Z); }
    }

    /// <summary>A plane a·x + b·y + c·z + d = 0; the callers use horizontal planes only.</summary>
    public class Plane {
        public Plane(double a, double b, double c, double d) { Elevation = c == 0 ? 0 : -d / c; }
        internal double Elevation { get; }
    }

    /// <summary>A turn by Angle about the Z axis through the origin, then a move.</summary>
    public struct Matrix3d {
        internal Matrix3d(double angle, Vector3d move) { Angle = angle; Move = move; }
        internal double Angle { get; }
        internal Vector3d Move { get; }

        internal Point3d Apply(Point3d p) {
            double c = Math.Cos(Angle), s = Math.Sin(Angle);
            return new Point3d(c * p.X - s * p.Y + Move.X, s * p.X + c * p.Y + Move.Y, p.Z + Move.Z);
        }
    }

    public class IntegerCollection : List<int> { }
}
