using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ELRILORUtility;
using Xunit;

namespace NordaZo.Tests
{
	public class GeometryTests
	{
		static Point3d P(double x, double y) { return new Point3d(x, y, 0); }

		static void Same(Point3d expected, Point3d actual)
		{
			// Points match when they are less than 1e-9 apart.
			Assert.True(expected.DistanceTo(actual) < 1e-9, "expected " + expected + ", got " + actual);
		}

		[Fact]
		public void PolarAndAngleRoundTripInEveryQuadrant()
		{
			Point3d from = P(1, 2);
			// There is one angle per quadrant: 2.0 lies between π/2 and π, 4.0 between π and 3π/2,
			// and 5.5 between 3π/2 and 2π. So angle must give back values in the full turn, not
			// just up to π.
			foreach (double a in new[] { 0.3, 2.0, 4.0, 5.5 })
			{
				// polar gives a 2D point; lifted onto TurnPath.horplane, it has to match what
				// polarP3d gives directly.
				Point3d to = new Point3d(TurnPath.horplane, ELRILORGeometry.polar(from, a, 5));
				Same(to, ELRILORGeometry.polarP3d(from, a, 5));
				Assert.Equal(a, ELRILORGeometry.angle(from, to), 9);
				Assert.Equal(5, ELRILORGeometry.distance(from, to), 9);
				Assert.Equal(5, ELRILORGeometry.distance(from, to, false), 9);
			}
			Same(P(2, 3), ELRILORGeometry.mid(P(1, 2), P(3, 4)));
		}

		[Fact]
		public void Inters2dCrossingParallelAndOffSegment()
		{
			// The diagonals of the square from 0,0 to 2,2 cross at its centre.
			Same(P(1, 1), ELRILORGeometry.inters2d(P(0, 0), P(2, 2), P(0, 2), P(2, 0), true).Value);
			// The lines y=0 and y=1 are parallel, so there is no point even with the segment
			// bounds off.
			Assert.Null(ELRILORGeometry.inters2d(P(0, 0), P(2, 0), P(0, 1), P(2, 1), false));
			// The lines cross at 2,2, beyond the end of the first segment.
			Assert.Null(ELRILORGeometry.inters2d(P(0, 0), P(1, 1), P(0, 4), P(4, 0), true));
			// With the bounds off the segments count as whole lines, so y=x and x+y=4 meet at 2,2.
			Same(P(2, 2), ELRILORGeometry.inters2d(P(0, 0), P(1, 1), P(0, 4), P(4, 0), false).Value);
		}

		[Fact]
		public void LevoDesnoRightLeftAndOnTheLine()
		{
			// A point below a line running towards +x gives 1, a point above gives -1, and a point
			// on the line, even past its end, gives 0.
			Assert.Equal(1, ELRILORGeometry.LevoDesno(P(0, 0), P(1, 0), P(0.5, -1)));
			Assert.Equal(-1, ELRILORGeometry.LevoDesno(P(0, 0), P(1, 0), P(0.5, 1)));
			Assert.Equal(0, ELRILORGeometry.LevoDesno(P(0, 0), P(1, 0), P(3, 0)));
		}

		[Fact]
		public void DeltaAngleWrapsAcrossPi()
		{
			// Each value comes back in (-π, π]: 3π/2 less 2π is -π/2, and -π maps to π, not to
			// itself. Two whole turns are removed from 0.5 + 4π.
			Assert.Equal(-Math.PI / 2, ELRILORGeometry.DeltaAngle(3 * Math.PI / 2), 9);
			Assert.Equal(Math.PI / 2, ELRILORGeometry.DeltaAngle(-3 * Math.PI / 2), 9);
			Assert.Equal(Math.PI, ELRILORGeometry.DeltaAngle(-Math.PI), 9);
			Assert.Equal(Math.PI, ELRILORGeometry.DeltaAngle(Math.PI), 9);
			Assert.Equal(0.5, ELRILORGeometry.DeltaAngle(0.5 + 4 * Math.PI), 9);
		}

		[Fact]
		public void ArcIsTheShortWayForACentreOnEitherSide()
		{
			// A quarter circle of radius 5 either way round; the long way would be three quarters.
			foreach (var ends in new[] { new[] { P(5, 0), P(0, 5) }, new[] { P(0, 5), P(5, 0) } })
			{
				Arc arc = TurnPath.Arc(P(0, 0), 5, ends[0], ends[1]);
				Assert.Equal(5 * Math.PI / 2, arc.Length, 9);
				// The arc may run either way round, so only the set of its two ends is compared.
				Assert.True(new[] { arc.StartPoint, arc.EndPoint }.All(p => ends.Any(e => e.DistanceTo(p) < 1e-9)));
			}
		}

		[Fact]
		public void SelfIntersectCutsTheLoopAndKeepsEveryOtherLine()
		{
			// Right, up, left, then down across the first line at 2,0 and on.
			List<Line> track = new List<Line> {
				new Line(P(0, 0), P(4, 0)), new Line(P(4, 0), P(4, 2)), new Line(P(4, 2), P(2, 2)),
				new Line(P(2, 2), P(2, -2)), new Line(P(2, -2), P(2, -4)) };
			// The fourth line crosses the first at 2,0. The first is cut there, the loop between
			// them is dropped, and the crossing line starts at 2,0 and is followed by the last
			// line.
			List<Line> cut = TurnPath.CheckLinelistForSelfIntersect(track);
			Assert.Equal(3, cut.Count);
			Same(P(2, 0), cut[0].EndPoint);
			Same(P(2, 0), cut[1].StartPoint);
			Same(P(2, -4), cut[2].EndPoint);

			// A track that doesn't cross itself keeps all its lines, the one before the last too.
			List<Line> straight = Enumerable.Range(0, 4).Select(i => new Line(P(i, 0), P(i + 1, 0))).ToList();
			// All four unit lines come back in order, ending at x 1 to 4.
			Assert.Equal(new double[] { 1, 2, 3, 4 }, TurnPath.CheckLinelistForSelfIntersect(straight).Select(l => l.EndPoint.X));
		}

		[Fact]
		public void PolylinePathMovesTheVehicleToTheLastSample()
		{
			// The truck of examples/truck.txt facing -x, its front axle at 1.5,0, on a straight segment 11.5 long.
			Document doc = Acad.Open(
				"10 BlockTableRecord name=kamion\n20 BlockReference block=kamion position=0,0\n" +
				"21 AttributeReference owner=20 tag=WHEELBASE text=4.5\n22 AttributeReference owner=20 tag=FIXAXLE text=6\n" +
				"23 AttributeReference owner=20 tag=STEERINGLOCK text=35\n24 AttributeReference owner=20 tag=WIDTH text=2.5\n" +
				"30 Polyline vertices=1.5,0;-10,0\n");
			BlockReference truck = Acad.All<BlockReference>(doc).Single();
			TurnPath tp = new TurnPath();
			// These flags reach private members, static or instance.
			BindingFlags any = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
			// As POLYPATH readies the chain before its first segment.
			TurnPath._blokovi.Clear();
			TurnPath._blokovi.Add(truck);
			// The history starts as a single step holding only the truck.
			typeof(TurnPath).GetField("_history", any).SetValue(null, new List<List<Entity>> { new List<Entity> { truck } });
			typeof(TurnPath).GetMethod("ReadBlockdata", any).Invoke(tp, new object[] { truck, 0 });
			typeof(TurnPath).GetMethod("InitData", any).Invoke(null, null);
			TurnPath._angle = TurnPath.GetWheelsAngle(truck);
			// GetTurningPath has more than one overload, so the one whose first parameter is an
			// int is picked.
			MethodInfo alongPath = typeof(TurnPath).GetMethods(any).Single(m => m.Name == "GetTurningPath" && m.GetParameters()[0].ParameterType == typeof(int));
			alongPath.Invoke(tp, new object[] { 1, Acad.All<Polyline>(doc).Single(), true });

			// Samples 1 apart from 1.5 to -9.5; the front axle ends on the last, the rear axle 4.5 behind it.
			Assert.True(TurnPath._bPoint.DistanceTo(P(-9.5, 0)) < 1e-3, "front axle at " + TurnPath._bPoint);
			// The rear axle is the wheelbase of 4.5 behind the front axle on a vehicle facing -x:
			// -9.5 + 4.5 = -5.
			Assert.True(TurnPath._ori.DistanceTo(P(-5, 0)) < 1e-3, "rear axle at " + TurnPath._ori);
		}

		[Fact]
		public void WheelsAngleIsAngle1LessPiForADynamicBlockOnly()
		{
			// The reference's Angle1 is π + 0.3, so it reads 0.3. The plain block kutija has no
			// dynamic property and reads 0.
			Document doc = Acad.Open(
				"10 BlockTableRecord name=kamion dyn.Angle1=3.141592653589793\n" +
				"11 Line owner=10 start=0,0 end=8,0\n" +
				"12 BlockTableRecord name=kutija\n" +
				"20 BlockReference block=kamion position=0,0 dyn.Angle1=3.441592653589793\n" +
				"21 BlockReference block=kutija position=10,0\n");
			BlockReference[] refs = Acad.All<BlockReference>(doc);
			Assert.Equal(0.3, TurnPath.GetWheelsAngle(refs.Single(r => r.Name == "kamion")), 9);
			Assert.Equal(0, TurnPath.GetWheelsAngle(refs.Single(r => r.Name == "kutija")));
		}
	}
}
