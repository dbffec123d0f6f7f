using System;
using Autodesk.AutoCAD.Geometry;

namespace ELRILORUtility
{
	/// <summary>
	/// Pomoćne geometrijske funkcije u horizontalnoj ravni, uglovi u radijanima
	/// </summary>
	public static class ELRILORGeometry
	{
		/// <summary>
		/// Tačka pomerena za dist u pravcu angle
		/// </summary>
		public static Point2d polar(Point3d p, double angle, double dist)
		{
			return new Point2d(p.X + dist * Math.Cos(angle), p.Y + dist * Math.Sin(angle));
		}

		public static Point3d polarP3d(Point3d p, double angle, double dist)
		{
			Point2d p2 = polar(p, angle, dist);
			return new Point3d(p2.X, p2.Y, p.Z);
		}

		/// <summary>
		/// Pravac od tačke from ka tački to, od 0 do 2π
		/// </summary>
		public static double angle(Point3d from, Point3d to)
		{
			double a = Math.Atan2(to.Y - from.Y, to.X - from.X);
			return a < 0 ? a + 2 * Math.PI : a;
		}

		/// <summary>
		/// Rastojanje; sa threeD false samo u ravni XY
		/// </summary>
		public static double distance(Point3d a, Point3d b, bool threeD = true)
		{
			double dz = threeD ? b.Z - a.Z : 0;
			return Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y) + dz * dz);
		}

		public static Point3d mid(Point3d a, Point3d b)
		{
			return new Point3d((a.X + b.X) / 2, (a.Y + b.Y) / 2, (a.Z + b.Z) / 2);
		}

		/// <summary>
		/// Presek prave p1-p2 i prave p3-p4; null za paralelne, a sa onSegments i za presek van duži
		/// </summary>
		public static Point3d? inters2d(Point3d p1, Point3d p2, Point3d p3, Point3d p4, bool onSegments)
		{
			double d1x = p2.X - p1.X, d1y = p2.Y - p1.Y;
			double d2x = p4.X - p3.X, d2y = p4.Y - p3.Y;
			double den = d1x * d2y - d1y * d2x;
			if (Math.Abs(den) < 1e-12) return null;

			double t = ((p3.X - p1.X) * d2y - (p3.Y - p1.Y) * d2x) / den;
			double u = ((p3.X - p1.X) * d1y - (p3.Y - p1.Y) * d1x) / den;
			const double tol = 1e-10;
			if (onSegments && (t < -tol || t > 1 + tol || u < -tol || u > 1 + tol)) return null;

			return new Point3d(p1.X + t * d1x, p1.Y + t * d1y, p1.Z);
		}

		/// <summary>
		/// Strana tačke c prema pravcu a→b: 1 desno, -1 levo, 0 na pravcu
		/// </summary>
		public static short LevoDesno(Point3d a, Point3d b, Point3d c)
		{
			double cross = (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
			if (Math.Abs(cross) < 1e-10) return 0;
			return (short)(cross < 0 ? 1 : -1);
		}

		/// <summary>
		/// Ugao sveden na (−π, π]
		/// </summary>
		public static double DeltaAngle(double a)
		{
			a = Math.IEEERemainder(a, 2 * Math.PI);
			return a <= -Math.PI ? a + 2 * Math.PI : a;
		}
	}
}
