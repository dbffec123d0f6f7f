/*
 * Simulates how a vehicle, or a towed chain of vehicles, sweeps the ground while turning, and
 * draws the resulting track lines, an optional hatch and a group. Each vehicle is an AutoCAD block
 * reference that carries wheelbase, fixed-axle, steering-lock and width attributes. The TURNPATH,
 * POLYPATH and SPEEDPATH commands share one loop: pick the blocks, load each block's data with
 * ReadBlockdata, find the turning circle with GetRotateElements, then step the lead vehicle toward
 * a target while CalculateNewPosition moves every following block behind the one ahead and
 * collects track segments. These methods read and overwrite the same static fields in turn, so
 * ReadBlockdata must run for a block before any geometry call for it. Each finished step stores
 * its tracks and new blocks in _history, which undo pops and MarkTurnPathArea finally joins into
 * one outline, while point-monitor handlers preview the same motion as transient graphics.
 */
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices;
using System.Windows.Forms.Integration;
using Microsoft.Win32;
using System.Windows.Forms;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;

namespace NordaZo
{
	/// <summary>
	/// Non-static command methods make the platform create one TurnPath per document, but the
	/// vehicle data, the block chain, the history and the preview points are static fields, so all
	/// documents and all three path commands share them.
	/// </summary>
	public class TurnPath
	{
		private ObjectId _blockDef = ObjectId.Null;
		/// <summary>
		/// Steering angle gama in radians from the latest CalculateNewPosition call or
		/// speed-preview call; it stays 0 when the turning radius does not exceed the wheelbase.
		/// </summary>
		public double GAMA = 0.0;

		public TurnPath()
		{
		}

		/// <summary>
		/// Plane 0x + 0y + 1z + 0 = 0, that is z = 0. It converts 3D points to 2D vertices and
		/// turns 2D polar results back into 3D points, so every computed point lies at Z = 0.
		/// </summary>
		public static Plane horplane = new Plane(0, 0, 1, 0);		// horizontalna ravan
		static double _vehicleSpeed = 0;
		/// <summary>
		/// Undo and outline log. Entry 0 is the chain as first picked, and each completed step
		/// appends two entries, its track polylines and then its new block references, so the count
		/// runs 1, 3, 5 and so on. ReadBlockdata takes attributes from entry 0,
		/// UndoVehiclePathPoint pops the last pair, and MarkTurnPathArea walks every entry.
		/// </summary>
		static List<List<Entity>> _history = new List<List<Entity>>();
		/// <summary>
		/// Current chain, with the lead vehicle at index 0 and each towed block after the one it
		/// follows. The command loops refill it after every sample point, so between samples it can
		/// hold block references that are not in the database.
		/// </summary>
		public static List<BlockReference> _blokovi = new List<BlockReference>();
		/// <summary>
		/// Polylines that DrawPaths added during the current step; they are copied into _history
		/// when the step ends and then cleared.
		/// </summary>
		static List<Entity> _tragovi = new List<Entity>();
		/// <summary>
		/// Preview scratch list with one pair per block: the rear reference point and the point one
		/// wheelbase ahead of it. The point-monitor handlers read pair i of the previous sample to
		/// place block i, then drop the older batch.
		/// </summary>
		public static List<Point3d> tempPts = new List<Point3d>();

		//////////////////////////////////////////////////////////
		///   Block Data

		public static string _blockname;
		/// <summary>
		/// These block-data fields describe only the block last passed to ReadBlockdata. Loops that
		/// move a chain reload them for each block before the geometry calls, so a value read
		/// between two calls can belong to another block.
		/// </summary>
		public static double _wheelbase;
		/// <summary>
		/// Smallest allowed turning radius, wheelbase / sin(lock) + half the width. With wheelbase
		/// 3, lock 35° and width 2.5 it is 3 / 0.5736 + 1.25 ≈ 6.48.
		/// </summary>
		public static double _minRad;
        public static double _width;
        public static double _fixaxle;
		/// <summary>
		/// Steering lock in radians, converted from the degree value of the STEERINGLOCK attribute.
		/// </summary>
		public static double _maxGama;
		/// <summary>
		/// Rear reference point of the current block; GetTurningPath moves it forward step by step
		/// while it simulates the lead vehicle.
		/// </summary>
		public static Point3d _bPoint;
		/// <summary>
		/// Front point, one wheelbase ahead of _bPoint along the block rotation; the pair gives the
		/// heading used by every geometry method.
		/// </summary>
		public static Point3d _ori;
		public static double _fulllock;
		/// <summary>
		/// Longest advance of the lead vehicle per pass in the point-target GetTurningPath, in
		/// drawing units.
		/// </summary>
		public static double _korak;
		public static double _turntempo;
		/// <summary>
		/// Current steering angle in radians. It is read from the lead block or left by
		/// GetTurningPath when setangle is true, and each leg starts turning from it.
		/// </summary>
		public static double _angle = 0;
		/// <summary>
		/// Speed in metres per second (km/h ÷ 3.6), so this default equals 10 km/h.
		/// </summary>
		public static double _speed = 2.7777777777777777;
		/// <summary>
		/// Set to false by the Rikverc keyword. It only changes the color, and so the left or right
		/// list, that each track segment gets, plus the preview tooltip.
		/// </summary>
		static bool _forward = true;

		public static Point3d pt;
		/// <summary>
		/// Front point written by GetTurningPath through its CalculateNewPosition calls and by the
		/// first PreviewTurnPaths overload; each path run resets it to the origin first.
		/// </summary>
		public static Point3d ori;
        /// <summary>
        /// Wheel and corner points of the old pose, written by CalculateNewPosition and the preview
        /// methods; they are the start points of segments that end at the new pose.
        /// </summary>
        public static Point3d _insidePt;
        public static Point3d _outsidePt;
        public static Point3d _outWheel;
        public static Point3d _inWheel;

        /// <summary>
        /// Starts as a hidden, unnamed palette set; the palette command below replaces it whenever
        /// it finds it hidden.
        /// </summary>
        public static PaletteSet _ps = new PaletteSet("");
        /// <summary>
        /// Transients on screen for the current preview, or null when none are shown.
        /// ClearTransientGraphics erases them and sets this to null, so each handler allocates a
        /// new collection before it draws.
        /// </summary>
        public static DBObjectCollection _transientgraphics = null;
        public static BlockReference _br;

		/// <summary>
		/// Inicijalizacija posebnih parametara
		/// </summary>
        private static void InitData()
        {
			_fulllock = 6.0;
			_korak = 0.5;
        	// Largest change of wheel angle per step of _korak, in radians. It allows 2 · _maxGama
        	// over _fulllock at _speed. Example: lock 0.6109 rad (35°) at 2.7778 gives 2 · 0.5 ·
        	// 0.6109 / 6 / 2.7778 ≈ 0.0367 rad (≈ 2.1°) per step. _maxGama and _speed are read as
        	// they stand at the call, so the call must follow ReadBlockdata and the speed prompt.
        	_turntempo = 2.0 * _korak * _maxGama / _fulllock / _speed;
		}
        
		/// <summary>
        /// Ucitava atribute bloka
        /// </summary>
        /// <param name="blok">BlockReference</param>
        /// <param name="part">int: index bloka u nizu blokova</param>
        void ReadBlockdata(BlockReference blok, int part)
        {
            // Fills the static block-data fields for blok. Position, name and rotation come from
            // blok itself, while the four measures come from the attributes of the block at index
            // part in _history[0], the chain as first picked. It then derives _minRad, _bPoint and
            // _ori, which GetRotateElements and the track geometry read next.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;

            _bPoint = blok.Position;
            _blockname = blok.Name;
            _blockDef = blok.DynamicBlockTableRecord;

            // _history[0] must already exist and hold at least part + 1 entries; the commands
            // store the picked chain before any call to make this true.
            AttributeCollection ac = ((BlockReference)_history[0][part]).AttributeCollection;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in ac)
                {
                    AttributeReference ar = tr.GetObject(id, OpenMode.ForRead) as AttributeReference;
                    // Tags other than these four are ignored. A missing tag leaves the previous
                    // block's value in place, and Double.Parse throws on text that the current
                    // culture cannot read.
                    switch (ar.Tag)
                    {
                        case "WHEELBASE":
                            _wheelbase = Double.Parse(ar.TextString);
                            break;
						case "FIXAXLE":
							_fixaxle = Double.Parse(ar.TextString);
							break;
						case "STEERINGLOCK":
                            _maxGama = Double.Parse(ar.TextString) * Math.PI / 180;
                            break;
                        case "WIDTH":
                            _width = Double.Parse(ar.TextString);
                            break;
                    }
                }
                tr.Commit();
            }

            // Radius of the steered circle at full lock, plus half the width; GetRotateElements
            // clamps every turning radius to at least this value.
            _minRad = _wheelbase / Math.Sin(_maxGama);
            _minRad += 0.5 * _width;
			// Shifts the reference point from the insertion point by (fixed axle − wheelbase)
			// along the rotation, then places _ori one wheelbase further. With fixed axle 1.2 and
			// wheelbase 4 the offsets are −2.8 and +4, which puts _ori 1.2 ahead of the insertion
			// point.
			_bPoint = ELRILORUtility.ELRILORGeometry.polarP3d(_bPoint, blok.Rotation, _fixaxle - _wheelbase);
            _ori = ELRILORUtility.ELRILORGeometry.polarP3d(_bPoint, blok.Rotation, _wheelbase);
        }

        /// <summary>
        /// Returns wheel angle of vehicle in radians
        /// </summary>
        /// <param name="bRef">Vehicle block reference</param>
        /// <returns></returns>
        public static double GetWheelsAngle(BlockReference bRef)
		{
			// Reads the dynamic property Angle1 and subtracts π, which undoes the π + angle that
			// CalculateNewPosition stores, so a stored 3.3416 reads back as 0.2. The result is 0
			// when the block is not dynamic or has no Angle1, and bRef must be in the database
			// because it is reopened by its ObjectId.
			Document doc = Application.DocumentManager.MdiActiveDocument;
			Database db = doc.Database;
			double curAngle = 0.0;

			using (Transaction tr = db.TransactionManager.StartTransaction())
			{
				BlockReference br = tr.GetObject(bRef.ObjectId, OpenMode.ForRead) as BlockReference;
				if (br.IsDynamicBlock)
				{
					DynamicBlockReferencePropertyCollection pc = br.DynamicBlockReferencePropertyCollection;
					foreach (DynamicBlockReferenceProperty prop in pc)
					{
                        if (prop.PropertyName == "Angle1")
                            curAngle = double.Parse(prop.Value.ToString()) - Math.PI;
                    }
				}
                tr.Commit();
            }
			return curAngle;
		}

		#region CommandMethods
		[CommandMethod("ProVoz")]
		public static void ProVozInitCmd()
		{
			// Builds a new palette set with a command tab and a settings tab whenever the current
			// one is hidden, including the unnamed one from the field initializer; a set that is
			// already visible is only shown again.
			if (!_ps.Visible)
			{
				const string guid = "Trackline Works   ***   ProVoz 1.0";
				_ps = new PaletteSet(guid);
				_ps.Size = new System.Drawing.Size(400, 700);
                _ps.SetSize(new System.Drawing.Size(400, 700));
                _ps.TitleBarLocation = PaletteSetTitleBarLocation.Left;
				_ps.DockEnabled = DockSides.Left | DockSides.Right;
				ControlCenter cc = new ControlCenter();
				_ps.AddVisual("Komande", cc);
				SettingsProVoz settingProVoz = new SettingsProVoz();
				_ps.AddVisual("Podešavanja", settingProVoz);
				ElementHost host = new ElementHost();
				host.Dock = DockStyle.None;
			}
			_ps.Visible = true;
		}

		#region Consolecommands
		[CommandMethod("TURNPATH")]
		public void TurningCurves()
        {
			// Point-by-point command: after the chain is picked, each picked point moves the lead
			// vehicle along the single circle through its rear point and that point, and every
			// towed block is dragged behind it. Rikverc flips the direction flag and Poništi
			// undoes the last step. Any other result, such as Enter, ends the loop and builds the
			// outline.
			if (!LicenseManager.Instance.TestValid()) return;

			InitData();
			Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;
            // The lock is disposed by hand on every exit path, so any new early return must
            // dispose it as well.
            DocumentLock docLock = doc.LockDocument();

            _tragovi.Clear();
            _history.Clear();
            _blokovi.Clear();

            _forward = true;

			///#####################################################################################
			///	Unos i učitavanje vozila
			///
			PromptEntityOptions promptVehicle = new PromptEntityOptions("\nOdaberite blok vozila");
            promptVehicle.SetRejectMessage("\nOdabrani entitet mora biti tipa INSERT [blok]!");
            promptVehicle.AddAllowedClass(typeof(BlockReference), true);
            promptVehicle.AllowNone = true;
            PromptEntityResult enRes = ed.GetEntity(promptVehicle);
            // The first pick is the lead vehicle; the prompt then asks for towed units until Enter
            // returns PromptStatus.None. Cancel at any pick leaves without drawing anything.
            promptVehicle.Message = "\nOdaberite priključno vozilo";

			while (enRes.Status != PromptStatus.None)
            {
                if (enRes.Status == PromptStatus.Cancel)
                {
                    docLock.Dispose();
                    return;
                }
                using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    BlockTableRecord btr = tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
                    BlockReference blok = tr.GetObject(enRes.ObjectId, OpenMode.ForRead) as BlockReference;
                    // Blocks are appended in pick order, which fixes the towing order used by
                    // every later loop.
                    _blokovi.Add(blok);
                    tr.Commit();
                }
                enRes = ed.GetEntity(promptVehicle);
            }

            if (_blokovi.Count == 0)
            {
                docLock.Dispose();
                return;
            }
            // This becomes entry 0 of _history, from which ReadBlockdata reads attributes for the
            // rest of the command.
            _history.Add(_blokovi.Cast<Entity>().ToList());

			///#####################################################################################
			///	Unos tačaka
			///	
            tempPts.Clear();

			PromptPointOptions pPtOpts = new PromptPointOptions("\nOdaberi tačku putanje");
            pPtOpts.UseDashedLine = false;
            pPtOpts.UseBasePoint = false;
            pPtOpts.AllowNone = true;
            pPtOpts.Message = "\nOdaberi tačku putanje";
            pPtOpts.AppendKeywordsToMessage = true;
            pPtOpts.Keywords.Add("Rikverc");
            pPtOpts.Keywords.Add("Poništi");

            // The preview handler reads _blokovi and _history[0], so it is attached only after
            // both are filled, and it is removed after the loop.
            ed.PointMonitor += new PointMonitorEventHandler(ed_PointMonitor);
            PromptPointResult pPtRes = ed.GetPoint(pPtOpts);

            while (pPtRes.Status == PromptStatus.Keyword || pPtRes.Status == PromptStatus.OK)
            {
                if (pPtRes.Status == PromptStatus.Keyword)
                {
                    if (pPtRes.StringResult == "Poništi")
                    {
                        ed.WriteMessage("\nPoništavam poslednji korak...");
						// Undo needs a stored step; while Count is 1, _history holds only the
						// picked chain.
						if(_history.Count>1) UndoVehiclePathPoint();
                    }
                    else
                    {
						ed.WriteMessage("\nMenjam smer vozila...");
						// Flipping the flag swaps track colors and the tooltip text; the geometry
						// is computed the same way in both directions.
						_forward = !_forward;
					}
                }
                else
                {
                    Point3d tP = pPtRes.Value;
					// Receives each new front point from CalculateNewPosition; this command never
					// reads it back.
					Point3d newbPoint = new Point3d();

					///#####################################################################################
					///	Učitavanje atributa svih blokova za dalje kalkulacije, počinjući od prvog
					///
					ReadBlockdata(_blokovi[0], 0);

                    double radius;
                    double gama;
                    double radius2;
                    // tP is snapped onto the circle.
                    Point3d? centar = GetRotateElements(ref tP, out radius, out gama, out radius2);
                    // Arc around the computed center from the lead vehicle's rear point _bPoint,
                    // just set by ReadBlockdata, to the snapped target.
                    Arc luk = Arc(centar.Value, radius, _bPoint, tP);

					///#####################################################################################
					///	Generisanje tačaka po kojima se kreući vozila crta putanja
					///
					double tol = 0.25;		// dužina jednog koraka u iteraciji
                    // Samples the arc every tol from its start and then appends the end point. A
                    // length of 0.6 gives distances 0, 0.25, 0.5 and 0.6.
                    double te = luk.GetDistAtPoint(luk.EndPoint);
                    List<Point3d> ptlist = new List<Point3d>();
                    double si = 0;
                    while (si < te)
                    {
                        ptlist.Add(luk.GetPointAtDist(si));
                        si += tol;
                    }
                    if (si - tol < te)
                        ptlist.Add(luk.GetPointAtDist(te));

                    // Arc can swap its ends, so the samples may run from the target back to the
                    // vehicle; reversing them makes the list start at the vehicle and end at tP.
                    if (tP.DistanceTo(ptlist.Last()) > 0.001) ptlist.Reverse();

					///#####################################################################################
					///	Učitavanje liste atributa bloka po redosledu
					///
					List<Line> unuleva = new List<Line>();
					// Per-step collectors for the inner and outer edges (split into left and right
					// by color), the rear axis, and the two wheel traces. CalculateNewPosition
					// appends one segment per sample, and DrawPaths joins each list into one
					// polyline.
					List<Line> spoleva = new List<Line>();
					List<Line> unudesna = new List<Line>();
					List<Line> spodesna = new List<Line>();
					List<Line> osa = new List<Line>();
					List<Line> leviTocak = new List<Line>();
					List<Line> desniTocak = new List<Line>();
					foreach (Point3d item in ptlist)
                    {
                        Point3d pom = item;
						bool lastPass = false;
                        // Only the final sample inserts real blocks; earlier samples keep the
                        // moved blocks in memory.
                        if(item==ptlist.Last()) lastPass=true;

						List<BlockReference> movedBlocks = new List<BlockReference>();

						///#####################################################################################
						///	Iteracija u kojoj se proračunava kretanje svakog bloka za dati pomeraj
						///
						for (int i = 0; i<_blokovi.Count; i++)
                        {
                            BlockReference curBlock = _blokovi[i];
							
							// Each block's own measures and pose are reloaded before it moves,
							// because the previous block's call left the static fields describing
							// that block.
							ReadBlockdata(curBlock, i);

							bool firstPass = false;
							bool lastBlock = false;
							// Only the lead block (firstPass) adds the axis, the outer edge and
							// the wheel traces, and only the last block (lastBlock) adds the inner
							// edge; a single vehicle is both.
							if (i == 0) firstPass = true;
							if (i == _blokovi.Count-1) lastBlock = true;
							
							// Passing 180 tells CalculateNewPosition to set the dynamic wheel
							// angle from its own gama rather than from a given steering angle. pom
							// comes back snapped onto the turning circle.
							BlockReference movedBlock = CalculateNewPosition(db, curBlock, ref pom, ref newbPoint,  180, firstPass, lastBlock, lastPass, ref unuleva, ref spoleva, ref unudesna, ref spodesna, ref osa, ref leviTocak, ref desniTocak);
							
							if (i < _blokovi.Count - 1)
							{
								// Target for the next block: taken from the moved block's position
								// along its new rotation, at the spacing the two blocks had before
								// this sample, so the towed unit is pulled toward the unit ahead.
								pom = ELRILORUtility.ELRILORGeometry.polarP3d(movedBlock.Position, movedBlock.Rotation, ELRILORUtility.ELRILORGeometry.distance(curBlock.Position, _blokovi[i+1].Position));
							}

							movedBlocks.Add(movedBlock);
                        }

                        // The next sample starts from the moved blocks; after the final sample
                        // these are the inserted references that undo would erase.
                        _blokovi.Clear();
                        _blokovi.AddRange(movedBlocks);
                        movedBlocks.Clear();
                    }


                    // Colors 1 and 3 mark the two edge sides and 2 the wheel traces, and
                    // MarkTurnPathArea later sorts the stored polylines by exactly these indices.
                    // The axis at 9 is drawn only when the setting is on.
                    if (SettingsProVoz._Osa) DrawPaths(db, osa, 9);
                    DrawPaths(db, unuleva, 1);
                    DrawPaths(db, spoleva, 1);
                    DrawPaths(db, unudesna, 3);
                    DrawPaths(db, spodesna, 3);
                    DrawPaths(db, leviTocak, 2);
                    DrawPaths(db, desniTocak, 2);

					// Tracks are stored before blocks, which keeps the pair order that
					// UndoVehiclePathPoint relies on when it removes the last two entries.
					_history.Add(_tragovi.ToList());
					_history.Add(_blokovi.Cast<Entity>().ToList());
					_tragovi.Clear();
				}
				pPtRes = ed.GetPoint(pPtOpts);
			}

			ed.PointMonitor -= new PointMonitorEventHandler(ed_PointMonitor);
			ClearTransientGraphics();

			// Joins all stored edge polylines into one outline per side and groups the results. It
			// runs before _history is cleared because it reads every entry.
			MarkTurnPathArea(SettingsProVoz._hatch);

			_history.Clear();
			docLock.Dispose();
		}

		[CommandMethod("POLYPATH")]
		public void TurningCurvesAlongPath()
        {
			// Follows a picked polyline one segment at a time. GetTurningPath gives sample points
			// along segment j, with a steering angle that changes by at most _turntempo per
			// sample, and the chain is moved through them as in TURNPATH. There is no point prompt
			// and no undo; the outline is built after the last segment.
			if (!LicenseManager.Instance.TestValid()) return;

			Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;
            DocumentLock docLock = doc.LockDocument();

            _tragovi.Clear();
            _history.Clear();
            _blokovi.Clear();

            _forward = true;

			///#####################################################################################
			///	Unos i učitavanje vozila
			///
			PromptEntityOptions promptVehicle = new PromptEntityOptions("\nOdaberite blok vozila");
            promptVehicle.SetRejectMessage("\nOdabrani entitet mora biti tipa INSERT [blok]!");
            promptVehicle.AddAllowedClass(typeof(BlockReference), true);
            promptVehicle.AllowNone = true;
            PromptEntityResult enRes = ed.GetEntity(promptVehicle);
            promptVehicle.Message = "\nOdaberite priključno vozilo";

			while (enRes.Status != PromptStatus.None)
            {
                if (enRes.Status == PromptStatus.Cancel)
                {
                    docLock.Dispose();
                    return;
                }
                using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    BlockTableRecord btr = tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
                    BlockReference blok = tr.GetObject(enRes.ObjectId, OpenMode.ForRead) as BlockReference;
                    _blokovi.Add(blok);
                    tr.Commit();
                }
                enRes = ed.GetEntity(promptVehicle);
            }

            if (_blokovi.Count == 0)
            {
                docLock.Dispose();
                return;
            }
            _history.Add(_blokovi.Cast<Entity>().ToList());

			///#####################################################################################
			///	Unos polilinije po kojoj se crta putanja
			///
			tempPts.Clear();

			promptVehicle.Message = "\nOdaberi poliliniju!";
			promptVehicle.SetRejectMessage("\nOdabrani entitet mora biti polilinija - POLYLINE!");
			promptVehicle.AddAllowedClass(typeof(Polyline), true);
			promptVehicle.AllowNone = true;
			enRes = ed.GetEntity(promptVehicle);
			// Anything but a completed pick ends the command without drawing.
			if (enRes.Status != PromptStatus.OK)
			{
				docLock.Dispose();
				return;
			}

			Polyline trajektorija;
			using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
			{
				BlockTableRecord btr = tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
				trajektorija = tr.GetObject(enRes.ObjectId, OpenMode.ForRead) as Polyline;
				tr.Commit();
			}

			///#####################################################################################
			///	Učitavanje atributa svih blokova za dalje kalkulacije, počinjući od prvog
			///
			ReadBlockdata(_blokovi[0], 0);

			// The starting steering angle comes from the lead block's dynamic Angle1, so a block
			// left mid-turn by an earlier run continues from that angle.
			_angle = GetWheelsAngle(_blokovi[0]);
			ed.WriteMessage("\nInicijalni ugao zakretanja volana α={0:F2}°", _angle * 180/Math.PI);

			#region VozBrz
			PromptDoubleOptions pD = new PromptDoubleOptions("\nBrzina vozila (km/h)?");
			// The prompt shows _speed in km/h. A non-OK result resets the speed to 2.7778 (10
			// km/h), and a typed value is divided by 3.6, so 36 km/h becomes 10.
			pD.DefaultValue = _speed*3.6;
			pD.UseDefaultValue = true;
			PromptDoubleResult pDRes = doc.Editor.GetDouble(pD);
			if (pDRes.Status != PromptStatus.OK) _speed = 2.7777777777777777;
			else _speed = pDRes.Value / 3.6;
			#endregion VozBrz

			// Must follow ReadBlockdata and the speed prompt, because _turntempo uses the lock
			// just read and the speed just typed.
			InitData();

			/// učitavanje blokova i ugla ponovo za dalji tok				
			ReadBlockdata(_blokovi[0], 0);
			// Lead block data are reloaded here and again at the top of each segment, because
			// GetTurningPath and the chain loop leave the static fields describing the simulated
			// pose or the last block.
			_angle = GetWheelsAngle(_blokovi[0]);

			// Segment j runs from vertex j − 1 to vertex j, so a polyline with one vertex gives no
			// segment.
			for (int j = 1; j < trajektorija.NumberOfVertices; j++)
			{
				/// učitavanje blokova i ugla ponovo za dalji tok				
				ReadBlockdata(_blokovi[0], 0);
				
				_angle = GetWheelsAngle(_blokovi[0]);

				// setangle true also leaves the segment's final steering angle in _angle, which
				// the draw-order test below reads.
				Dictionary<Point3d, double> turnPath = GetTurningPath(j, trajektorija, true);

				List<BlockReference> movedBlocks = new List<BlockReference>();
				List<Line> unuleva = new List<Line>();
				List<Line> spoleva = new List<Line>();
				List<Line> unudesna = new List<Line>();
				List<Line> spodesna = new List<Line>();
				List<Line> osa = new List<Line>();
				List<Line> leviTocak = new List<Line>();
				List<Line> desniTocak = new List<Line>();

				// Resets the shared static ori, which GetTurningPath also writes.
				ori = new Point3d();
				foreach (KeyValuePair<Point3d, double> element in turnPath)
				{
					Point3d pom = element.Key;
					double angle = element.Value;
					bool lastPass = false;
					// The last sample is found by a distance of under 0.0001 to the last key
					// rather than by equality.
					if (turnPath.Last().Key.DistanceTo(pom) < 0.0001) lastPass = true;

					///#####################################################################################
					///	Iteracija u kojoj se proračunava kretanje svakog bloka za dati pomeraj
					///
					for (int i = 0; i < _blokovi.Count; i++)
					{
						BlockReference curBlock = _blokovi[i];

						ReadBlockdata(curBlock, i);

						bool firstPass = false;
						bool lastBlock = false;
						if (i == 0) firstPass = true;
						if (i == _blokovi.Count - 1) lastBlock = true;

						// The static ori is passed as the ref front point, so each call overwrites
						// it.
						BlockReference movedBlock = CalculateNewPosition(db, curBlock, ref pom, ref ori, angle, firstPass, lastBlock, lastPass, ref unuleva, ref spoleva, ref unudesna, ref spodesna, ref osa, ref leviTocak, ref desniTocak);

						if (i < _blokovi.Count - 1)
						{
							pom = ELRILORUtility.ELRILORGeometry.polarP3d(movedBlock.Position, movedBlock.Rotation, ELRILORUtility.ELRILORGeometry.distance(curBlock.Position, _blokovi[i + 1].Position));
						}

						movedBlocks.Add(movedBlock);
					}

					_blokovi.Clear();
					_blokovi.AddRange(movedBlocks);
					movedBlocks.Clear();
				}

                if (SettingsProVoz._Osa) DrawPaths(db, osa, 9);
                // Draw order sets the order of polylines in _tragovi and so in _history, and
                // MarkTurnPathArea strings segments together by color in that order. The order of
                // the left and right lists depends on the sign of the final steering angle.
                if (_angle < 0)
                {
                    DrawPaths(db, unuleva, 1);
                    DrawPaths(db, spoleva, 1);
                    DrawPaths(db, spodesna, 3);
                    DrawPaths(db, unudesna, 3);
                }
                else
                {
                    DrawPaths(db, spoleva, 1);
                    DrawPaths(db, unuleva, 1);
                    DrawPaths(db, unudesna, 3);
                    DrawPaths(db, spodesna, 3);
                }

                DrawPaths(db, leviTocak, 2);
				DrawPaths(db, desniTocak, 2);

				// Same pair order as in TURNPATH: tracks first, then blocks.
				_history.Add(_tragovi.ToList());
				_history.Add(_blokovi.Cast<Entity>().ToList());
				_tragovi.Clear();
			}

			ClearTransientGraphics();

			MarkTurnPathArea(SettingsProVoz._hatch);

			_history.Clear();
			docLock.Dispose();
		}

		[CommandMethod("SPEEDPATH")]
		public void TurningCurvesBySpeed()
        {
			// Works like TURNPATH, but GetTurningPath reaches each picked point by steering
			// gradually, at the rate set by the typed speed, and the preview shows the same
			// stepped path. Only the undo keyword is offered, so the direction stays forward.
			if (!LicenseManager.Instance.TestValid()) return;

			Document doc = Application.DocumentManager.MdiActiveDocument;
			Database db = doc.Database;
			Editor ed = doc.Editor;
			DocumentLock docLock = doc.LockDocument();

			_tragovi.Clear();
			_history.Clear();
			_blokovi.Clear();

			_forward = true;

			///#####################################################################################
			///	Unos i učitavanje vozila
			///
			PromptEntityOptions promptVehicle = new PromptEntityOptions("\nOdaberite blok vozila");
			promptVehicle.SetRejectMessage("\nOdabrani entitet mora biti tipa INSERT [blok]!!");
			promptVehicle.AddAllowedClass(typeof(BlockReference), true);
			promptVehicle.AllowNone = true;
			PromptEntityResult enRes = ed.GetEntity(promptVehicle);
			promptVehicle.Message = "\nOdaberite priključno vozilo";

			while (enRes.Status != PromptStatus.None)
			{
				if (enRes.Status == PromptStatus.Cancel)
				{
					docLock.Dispose();
					return;
				}
				using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
				{
					BlockTableRecord btr = tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
					BlockReference blok = tr.GetObject(enRes.ObjectId, OpenMode.ForRead) as BlockReference;
					_blokovi.Add(blok);
					tr.Commit();
				}
				enRes = ed.GetEntity(promptVehicle);
			}

			if (_blokovi.Count == 0)
			{
				docLock.Dispose();
				return;
			}
            _history.Add(_blokovi.Cast<Entity>().ToList());

            // Loads the lead block's lock so that InitData below uses this vehicle's _maxGama.
            ReadBlockdata(_blokovi[0], 0);

            _angle = GetWheelsAngle(_blokovi[0]);
            ed.WriteMessage("\nInicijalni ugao zakretanja volana α={0:F2}°", _angle * 180 / Math.PI);

			#region VozBrz
			PromptDoubleOptions pD = new PromptDoubleOptions("\nBrzina vozila (km/h)?");
			pD.DefaultValue = _speed * 3.6;
			pD.UseDefaultValue = true;
			PromptDoubleResult pDRes = doc.Editor.GetDouble(pD);
			if (pDRes.Status != PromptStatus.OK) _speed = 2.7777777777777777;
			else _speed = pDRes.Value / 3.6;
			#endregion VozBrz

			// Runs after the speed prompt, so _turntempo uses the typed speed.
			InitData();

			tempPts.Clear();

			PromptPointOptions pPtOpts = new PromptPointOptions("\nOdaberi tačku putanje");
			pPtOpts.UseDashedLine = false;
			pPtOpts.UseBasePoint = false;
			pPtOpts.AllowNone = true;
			pPtOpts.Message = "\nOdaberi tačku putanje";
			pPtOpts.AppendKeywordsToMessage = true;
			pPtOpts.Keywords.Add("Poništi");

			ed.PointMonitor += new PointMonitorEventHandler(ed_PointMonitorSpeed);
			PromptPointResult pPtRes = ed.GetPoint(pPtOpts);

			while (pPtRes.Status == PromptStatus.Keyword || pPtRes.Status == PromptStatus.OK)
			{
				if (pPtRes.Status == PromptStatus.Keyword)
				{
					if (pPtRes.StringResult == "Poništi")
					{
						ed.WriteMessage("\nPoništavam poslednji korak...");
						if (_history.Count > 1)
						{
							UndoVehiclePathPoint();
							// Undo restores _blokovi but not the static pose fields, so the lead
							// block's data are reloaded before the next preview.
							ReadBlockdata(_blokovi[0], 0);
						}
					}
				}
				else
				{
					Point3d targetPoint = pPtRes.Value;
					
					// Pose and steering angle are reloaded from the lead block, because the
					// preview handler has been stepping the same static fields.
					ReadBlockdata(_blokovi[0], 0);
					_angle = GetWheelsAngle(_blokovi[0]);

					double lastDistance;
					// GetTurningPath may move targetPoint onto the turning circle through ref, and
					// lastDistance returns the final distance to it.
					Dictionary<Point3d, double> ptlist = GetTurningPath(ref targetPoint, out lastDistance, true);

                    #region PTLIST

                    List<BlockReference> movedBlocks = new List<BlockReference>();
					List<Line> unuleva = new List<Line>();
					List<Line> spoleva = new List<Line>();
					List<Line> unudesna = new List<Line>();
					List<Line> spodesna = new List<Line>();
					List<Line> osa = new List<Line>();
					List<Line> leviTocak = new List<Line>();
					List<Line> desniTocak = new List<Line>();

					Point3d newbPoint = new Point3d();
					foreach (KeyValuePair <Point3d,double> element in ptlist)
					{
						Point3d pom = element.Key;
						double angle = element.Value;
						bool lastPass = false;
						if (ptlist.Last().Key.DistanceTo(pom) < 0.0001) lastPass = true;

						///#####################################################################################
						///	Iteracija u kojoj se proračunava kretanje svakog bloka za dati pomeraj
						///
						for (int i = 0; i < _blokovi.Count; i++)
						{
							BlockReference curBlock = _blokovi[i];

							ReadBlockdata(curBlock, i);

							bool firstPass = false;
							bool lastBlock = false;
							if (i == 0) firstPass = true;
							if (i == _blokovi.Count - 1) lastBlock = true;

							// Each sample's steering angle is passed on, so the inserted lead
							// block's dynamic angle shows the angle at that point.
							BlockReference movedBlock = CalculateNewPosition(db, curBlock, ref pom, ref newbPoint, angle, firstPass, lastBlock, lastPass, ref unuleva, ref spoleva, ref unudesna, ref spodesna, ref osa, ref leviTocak, ref desniTocak);

							if (i < _blokovi.Count - 1)
							{
								pom = ELRILORUtility.ELRILORGeometry.polarP3d(movedBlock.Position, movedBlock.Rotation, ELRILORUtility.ELRILORGeometry.distance(curBlock.Position, _blokovi[i + 1].Position));
							}

							movedBlocks.Add(movedBlock);
						}

						_blokovi.Clear();
						_blokovi.AddRange(movedBlocks);
						movedBlocks.Clear();
					}

					if (SettingsProVoz._Osa) DrawPaths(db, osa, 9);
                    // Same draw-order rule as in POLYPATH, keyed on the angle GetTurningPath left
                    // in _angle.
                    if (_angle < 0)
                    {
						DrawPaths(db, unuleva, 1);
						DrawPaths(db, spoleva, 1);
						DrawPaths(db, spodesna, 3);
						DrawPaths(db, unudesna, 3);
					}
					else
					{
						DrawPaths(db, spoleva, 1);
						DrawPaths(db, unuleva, 1);
						DrawPaths(db, unudesna, 3);
						DrawPaths(db, spodesna, 3);
					}
					DrawPaths(db, leviTocak, 2);
					DrawPaths(db, desniTocak, 2);
                    #endregion PTLIST

                    _history.Add(_tragovi.ToList());
					_history.Add(_blokovi.Cast<Entity>().ToList());
					_tragovi.Clear();
				}
				pPtRes = ed.GetPoint(pPtOpts);
			}

			ed.PointMonitor -= new PointMonitorEventHandler(ed_PointMonitorSpeed);
			ClearTransientGraphics();

			MarkTurnPathArea(SettingsProVoz._hatch);

			_history.Clear();
			docLock.Dispose();
		}
		#endregion Consolecommands

		private static Polyline DrawPaths(Database db, List<Line> osa, int colIndex)
		{
			if (osa.Count == 0) return null;    // nema naznačene putanje na ovom točku

			// The lines are expected to run end to end. The polyline gets the first start point,
			// then every line's end point, so n lines give n + 1 vertices, with Z dropped through
			// horplane.
			Polyline p = new Polyline();
			using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
			{
				BlockTableRecord btr = tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
				p.AddVertexAt(0, osa[0].StartPoint.Convert2d(horplane), 0, 0, 0);
				int i = 1;
				foreach (Line l in osa)
				{
					p.AddVertexAt(i, l.EndPoint.Convert2d(horplane), 0, 0, 0);
					i++;
				}

				// MarkTurnPathArea later sorts stored polylines by this color index.
				p.ColorIndex = colIndex;
				btr.AppendEntity(p);
				tr.AddNewlyCreatedDBObject(p, true);
				// Kept in _tragovi so the command can store it in _history for undo and for the
				// final outline.
				_tragovi.Add(p);

				tr.Commit();
			}
			return p;

		}
		
		public static List<Line> CheckLinelistForSelfIntersect(List<Line> linelist)
        {
			// Walks the chain and cuts out loops. Each current line is tested against the lines
			// after its direct neighbour; at the first crossing both lines are trimmed to the
			// crossing point, and every line in between is dropped. With L0…L5 and L0 crossing L3,
			// L1 to L3 leave the list and the result is L0 (cut), L3 (from the cut), L4, L5. The
			// input must hold at least one line; it is emptied, and its Line objects are edited in
			// place.
			List<Line> retlist = new List<Line>();
			Line curline = linelist.First();
			linelist.RemoveAt(0);
			while (linelist.Count > 1)
			{
				int i = 0;
				foreach (Line nextLine in linelist.Skip(1))
				{
					Point3d? inPt = ELRILORUtility.ELRILORGeometry.inters2d(curline.StartPoint, curline.EndPoint, nextLine.StartPoint, nextLine.EndPoint, true);
					if (inPt != null)
					{
						curline.EndPoint = inPt.Value;
						retlist.Add(curline);
						curline = nextLine;
						curline.StartPoint = inPt.Value;
						// i counts positions after the skipped neighbour, so i + 2 lines leave the
						// list: the neighbour up to and including the crossing line.
						linelist.RemoveRange(0, i+2);
						break;
					}
					i++;
				}
				if (linelist.Count == 0) break;
				retlist.Add(curline);
				curline = linelist.First();
				linelist.RemoveAt(0);
			}
			retlist.Add(curline);
			if(linelist.Count>0)
				retlist.Add(linelist.First());
			
			return retlist;
        }

		public static void MarkTurnPathArea(bool hatch)
		{
            // Builds the final result from every _history entry. Per-step edge polylines of colors
            // 1 and 3 are cut into segments, cleared of self-crossings, redrawn as one polyline
            // per side and then erased. Wheel traces (color 2) and block references stay and are
            // grouped with the two outlines. With hatch set, a closed border made of the color-1
            // outline forward and the color-3 outline backward is hatched.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;
            ObjectIdCollection usedLs = new ObjectIdCollection();
            List<Line> usedll = new List<Line>();

            ObjectIdCollection usedR = new ObjectIdCollection();
            List<Line> usedlr = new List<Line>();

            ObjectIdCollection negativeArea = new ObjectIdCollection();
            ObjectIdCollection otherstuff = new ObjectIdCollection();

            foreach (var step in _history)
            {
                foreach (var entity in step)
                {
                    // Only exact Polyline objects are sorted by color. A polyline of any other
                    // color, such as the axis at 9, is neither erased nor grouped, and the
                    // non-polylines are the block references, including the chain as first picked.
                    if (entity.GetType() == typeof(Polyline))
                    {
                        /// putanje vozila       
                        if (entity.ColorIndex == 1)
                        {
                            usedLs.Add(entity.ObjectId);
							/// idemo po tački putanje i delimo je na DUŽI
                            for (int i = 0; i < ((Polyline)entity).NumberOfVertices - 1; i++)
                            {
                                usedll.Add(new Line(((Polyline)entity).GetPoint3dAt(i), ((Polyline)entity).GetPoint3dAt(i + 1)));
                            }
                        }
                        else if (entity.ColorIndex == 3)
                        {
                            usedR.Add(entity.ObjectId);
							/// idemo po tački putanje i delimo je na DUŽI
                            for (int i = 0; i < ((Polyline)entity).NumberOfVertices - 1; i++)
                            {
                                usedlr.Add(new Line(((Polyline)entity).GetPoint3dAt(i), ((Polyline)entity).GetPoint3dAt(i + 1)));
                            }
                        }
                        else if (entity.ColorIndex == 2)
                        {
                            negativeArea.Add(entity.ObjectId);
                        }
                    }
                    else
                    {
                        /// ostlo
                        if (entity.ObjectId != ObjectId.Null) otherstuff.Add(entity.ObjectId);
                    }
                }
            }

			/// brišemo presekaste segmente putanja
            // No point driven to leaves no track to join.
            if (usedll.Count == 0) return;
            // Segments keep the order in which the polylines were stored, which is why the
            // commands draw the side lists in a set order.
            usedll = CheckLinelistForSelfIntersect(usedll);

            usedlr = CheckLinelistForSelfIntersect(usedlr);

			/// crtamo
            Polyline outer = DrawPaths(db, usedll, 1);
            Polyline inner = DrawPaths(db, usedlr, 3);

            // The per-step edge polylines are erased once the joined outlines exist. A failure on
            // one is reported, and the rest are still erased.
            using (Transaction tr = ed.Document.Database.TransactionManager.StartTransaction())
            {
                BlockTableRecord btr = tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
                foreach (ObjectId obj in usedLs)
                {
                    try
                    {
                        Entity entToErase = tr.GetObject(obj, OpenMode.ForWrite) as Entity;
                        entToErase.Erase();
                    }
                    catch (Exception ex)
                    {
                        ed.WriteMessage("\nEntity not erased: {0}\n", ex.Message);
                    }
                }
                foreach (ObjectId obj in usedR)
                {
                    try
                    {
                        Entity entToErase = tr.GetObject(obj, OpenMode.ForWrite) as Entity;
                        entToErase.Erase();
                    }
                    catch (Exception ex)
                    {
                        ed.WriteMessage("\nEntity not erased: {0}\n", ex.Message);
                    }
                }
                tr.Commit();
            }

			if (hatch)
			{
                using (Transaction tr = ed.Document.Database.TransactionManager.StartTransaction())
                {
                    BlockTableRecord btr = tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;

                    // Outer vertices go in forward order and inner vertices in reverse, so the two
                    // sides join into one ring instead of crossing at the ends.
                    Polyline border = new Polyline(outer.NumberOfVertices + inner.NumberOfVertices);
                    int n = 0;
                    for (; n < outer.NumberOfVertices; n++)
                    {
                        border.AddVertexAt(n, outer.GetPoint3dAt(n).Convert2d(horplane), 0, 0, 0);
                    }
                    for (int i = inner.NumberOfVertices - 1; i >= 0; i--)
                    {
                        border.AddVertexAt(n, inner.GetPoint3dAt(i).Convert2d(horplane), 0, 0, 0);
                        n++;
                    }
                    border.ColorIndex = 7;
                    border.Closed = true;
                    btr.AppendEntity(border);
                    tr.AddNewlyCreatedDBObject(border, true);

                    Hatch hatchObj = new Hatch();
                    hatchObj.Normal = Vector3d.ZAxis;
                    hatchObj.Elevation = 0.0;
                    hatchObj.PatternScale = 1;
                    try
                    {
                        // The hatch falls back to NET3 when the configured pattern name is
                        // rejected, and to color 200 when the configured color cannot be set.
                        hatchObj.SetHatchPattern(HatchPatternType.PreDefined, SettingsProVoz._hType);
                    }
                    catch (Exception)
                    {
                        hatchObj.SetHatchPattern(HatchPatternType.PreDefined, "NET3");
                    }
                    try
                    {
                        hatchObj.Color = SettingsProVoz._color;
                    }
                    catch (Exception)
                    {
                        hatchObj.ColorIndex = 200;
                    }
                    btr.AppendEntity(hatchObj);
                    tr.AddNewlyCreatedDBObject(hatchObj, true);
                    // The hatch must be in the database before it can be made associative and
                    // given the border as its loop.
                    hatchObj.Associative = true;
                    hatchObj.AppendLoop(HatchLoopTypes.Default, new ObjectIdCollection(new ObjectId[] { border.ObjectId }));
                    hatchObj.EvaluateHatch(true);
                    tr.Commit();

                }
            }

            using (Transaction tr = ed.Document.Database.TransactionManager.StartTransaction())
            {
                // The "*" key asks for an anonymous group name, so each run adds a new group; the
                // constructor's text is the group's description.
                DBDictionary groupsDict = (DBDictionary)tr.GetObject(db.GroupDictionaryId, OpenMode.ForWrite);
                Group group = new Group("Tragovi vozila", true);
                groupsDict.SetAt("*", group);
                group.Append(outer.ObjectId);
                group.Append(inner.ObjectId);
                group.Append(otherstuff);
                group.Append(negativeArea);
                tr.AddNewlyCreatedDBObject(group, true);
                tr.Commit();
            }
        }

        /// <summary>
        /// Picks last vehicle positions by deleting newest created blocks & annotation entities
        /// </summary>
        private void UndoVehiclePathPoint()
		{
            // Erases the last stored block references and track polylines, then rolls _blokovi
            // back to the blocks stored one step earlier. It needs at least three _history
            // entries; the callers' Count > 1 test gives this, since each step adds two entries.
            Document doc = Application.DocumentManager.MdiActiveDocument;

            var historyCount = _history.Count;

            // delete previously built blocks
            using (Transaction tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                BlockTableRecord btr = tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
                foreach (var entStep in _history.ElementAt(historyCount - 1))
                {
                    Entity entToErase = tr.GetObject(entStep.ObjectId, OpenMode.ForWrite) as Entity;
                    entToErase.Erase();
                }

                foreach (var entStep in _history.ElementAt(historyCount - 2))
                {
                    Entity entToErase = tr.GetObject(entStep.ObjectId, OpenMode.ForWrite) as Entity;
                    entToErase.Erase();
                }

                tr.Commit();
            }

            // The last entry is removed first so that historyCount − 2 still points at the track
            // list.
            _history.RemoveAt(historyCount - 1);   // uklanjamo poslednji element - samu ovu listu jer više nije aktuelna
            _history.RemoveAt(historyCount - 2);


            _blokovi.Clear();
            // After both removals, historyCount − 3 is the newest remaining entry, and that entry
            // is a block list.
            _blokovi.AddRange(_history.ElementAt(historyCount - 3).Cast<BlockReference>());
        }

        #region TurningCalculations

        /// <summary>
        /// Moves one block one sample toward pt and returns the block at its new pose.
        /// ReadBlockdata must already have loaded this block; the method snaps pt onto the turning
        /// circle and writes the new front point into ori. outer adds the axis, the outer edge and
        /// the wheel traces, and inner adds the inner edge, each as a segment from the old to the
        /// new pose. drawblock inserts the block with attributes and sets its dynamic angle. With
        /// all flags false it only computes the pose.
        /// </summary>
        BlockReference CalculateNewPosition(Database db, BlockReference blok, ref Point3d pt, ref Point3d ori, double angle, bool outer, bool inner, bool drawblock, ref List<Line> unuleva, ref List<Line> spoleva, ref List<Line> unudesna, ref List<Line> spodesna, ref List<Line> osa, ref List<Line> leviTocak, ref List<Line> desniTocak)
		{
			///#####################################################################################
			///	Određuje se ugao zakreta volana, gama, ako se vozilo kreće po luku sa datim radijusom
			///
			double radius; double gama; double radius2;
			// GAMA keeps this steering angle for readers outside the call.
			Point3d? inters = GetRotateElements(ref pt, out radius, out gama, out radius2);
			GAMA = gama;

			Point3d pom;
            Point3d pom2;
			Point3d ori2;
			double sign2;

			#region Geometric Calcs
			// The two branches differ only in the sign of gama and of the quarter turn, which
			// follow the side of the vehicle axis the turning center lies on.
			if (ELRILORUtility.ELRILORGeometry.LevoDesno(_ori, _bPoint, inters.Value) == 1)
			{
				// The new front point is the target turned about the center by gama, at the front
				// radius radius2.
				ori = new Point3d(horplane, ELRILORUtility.ELRILORGeometry.polar(inters.Value, ELRILORUtility.ELRILORGeometry.angle(inters.Value, pt) + gama, radius2));

				double pom1 = ELRILORUtility.ELRILORGeometry.angle(_ori, _bPoint);
				double pom2ang = ELRILORUtility.ELRILORGeometry.angle(ori, pt);
				// pom starts at the turning radius on the target's ray and is shifted half a width
				// sideways from the new heading, which gives the new wheel point kept in pom2. It
				// is then moved by (fixed axle − wheelbase) along the heading to the new track
				// corner.
				pom = ELRILORUtility.ELRILORGeometry.polarP3d(inters.Value, ELRILORUtility.ELRILORGeometry.angle(inters.Value, pt), radius);	// unutrašnji točak
				pom = ELRILORUtility.ELRILORGeometry.polarP3d(pom, pom2ang + Math.PI / 2, 0.5 * _width);
				pom2 = pom;
				pom = ELRILORUtility.ELRILORGeometry.polarP3d(pom, pom2ang, _fixaxle - _wheelbase);

				// The same construction on the old pose, from _bPoint and the old heading, gives
				// _outWheel and the old track corner _outsidePt.
				_outsidePt = ELRILORUtility.ELRILORGeometry.polarP3d(inters.Value, ELRILORUtility.ELRILORGeometry.angle(inters.Value, _bPoint), radius);		// spoljašnji točak
				_outsidePt = ELRILORUtility.ELRILORGeometry.polarP3d(_outsidePt, pom1 + Math.PI / 2, 0.5 * _width);
                _outWheel = _outsidePt;
				_outsidePt = ELRILORUtility.ELRILORGeometry.polarP3d(_outsidePt, pom1, _fixaxle - _wheelbase);
			}
			else
			{
				ori = new Point3d(horplane, ELRILORUtility.ELRILORGeometry.polar(inters.Value, ELRILORUtility.ELRILORGeometry.angle(inters.Value, pt) - gama, radius2));

				double pom1 = ELRILORUtility.ELRILORGeometry.angle(_ori, _bPoint);
				double pom2ang = ELRILORUtility.ELRILORGeometry.angle(ori, pt);
				pom = ELRILORUtility.ELRILORGeometry.polarP3d(inters.Value, ELRILORUtility.ELRILORGeometry.angle(inters.Value, pt), radius);	// unutrašnji točak
				pom = ELRILORUtility.ELRILORGeometry.polarP3d(pom, pom2ang - Math.PI / 2, 0.5 * _width);
				pom2 = pom;
				pom = ELRILORUtility.ELRILORGeometry.polarP3d(pom, pom2ang, _fixaxle - _wheelbase);

				_outsidePt = ELRILORUtility.ELRILORGeometry.polarP3d(inters.Value, ELRILORUtility.ELRILORGeometry.angle(inters.Value, _bPoint), radius);		// spoljašnji točak
				_outsidePt = ELRILORUtility.ELRILORGeometry.polarP3d(_outsidePt, pom1 - Math.PI / 2, 0.5 * _width);
                _outWheel = _outsidePt;
                _outsidePt = ELRILORUtility.ELRILORGeometry.polarP3d(_outsidePt, pom1, _fixaxle - _wheelbase);
			}
			// The inner corners lie on the front circle reduced by half a width, on the rays
			// toward the new and the old front points.
			Point3d inPt = ELRILORUtility.ELRILORGeometry.polarP3d(inters.Value, ELRILORUtility.ELRILORGeometry.angle(inters.Value, ori), radius2 - 0.5 * _width);
			_insidePt = ELRILORUtility.ELRILORGeometry.polarP3d(inters.Value, ELRILORUtility.ELRILORGeometry.angle(inters.Value, _ori), radius2 - 0.5 * _width);

            /// za tragove tockova
            sign2 = ELRILORUtility.ELRILORGeometry.LevoDesno(_ori, _bPoint, inters.Value) * Math.PI / 2;	// Pozitivan radian je leva promena tj zakretanje od ugla veca
            // The opposite wheel points lie one full width across, on the other side of the
            // heading, for the new pose here and the old pose below.
            ori2 = ELRILORUtility.ELRILORGeometry.polarP3d(pom2, ELRILORUtility.ELRILORGeometry.angle(ori, pt) - sign2, _width);

            _inWheel = ELRILORUtility.ELRILORGeometry.polarP3d(_outWheel, ELRILORUtility.ELRILORGeometry.angle(ori, _bPoint) - sign2, _width);
            #endregion Geometric Calcs

            /// prvi blok zapoceti kao dynamic block
            ObjectId dynamicId = ObjectId.Null;
            BlockReference cblok;
            using (Transaction tr = Application.DocumentManager.MdiActiveDocument.Database.TransactionManager.StartOpenCloseTransaction())
            {
                BlockTableRecord btr = tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead) as BlockTableRecord;
                btr.UpgradeOpen();
                // Each Line runs from the old to the new position of one point, so one list
                // chained over all samples traces that point.
                Line osaInner = new Line(_bPoint, pt);	// Just to see inside wheel position
                Line innerTrack = new Line(_insidePt, inPt);
                Line outerTrack = new Line(_outsidePt, pom);
                Line outWheel = new Line(_outWheel, pom2);
                outWheel.ColorIndex = 2;
                Line inWheel = new Line(_inWheel, ori2);
                inWheel.ColorIndex = 2;

                // Default colors are 1 and 3 forward and 18 and 88 in reverse. They swap when the
                // center's side equals the direction sign, so a turn to one side forward and to
                // the other side in reverse get the same assignment. The color then decides which
                // left or right list a segment joins.
                int sgn = _forward ? 1 : -1;

                innerTrack.ColorIndex = _forward ? 1 : 18;
                outerTrack.ColorIndex = _forward ? 3 : 88;
                if (ELRILORUtility.ELRILORGeometry.LevoDesno(_ori, _bPoint, inters.Value) == sgn)
                {
                    innerTrack.ColorIndex = _forward ? 3 : 88;
                    outerTrack.ColorIndex = _forward ? 1 : 18;
                }

                if (outer)
                    osa.Add(osaInner);

                if (inner)
                {
                    if (innerTrack.ColorIndex == 1 || innerTrack.ColorIndex == 18)
                        unuleva.Add(innerTrack);
                    else
                        unudesna.Add(innerTrack);
                }

                if (outer)
                {
                    if (outerTrack.ColorIndex == 1 || outerTrack.ColorIndex == 18)
                        spoleva.Add(outerTrack);
                    else
                        spodesna.Add(outerTrack);

					// The wheel trace on the same side as a color-1 (or 18) outer edge goes to the
					// left list.
					if (outerTrack.ColorIndex == 1 || outerTrack.ColorIndex == 18)
					{
						leviTocak.Add(outWheel);
						desniTocak.Add(inWheel);
					}
                    else
                    {
						leviTocak.Add(inWheel);
						desniTocak.Add(outWheel);
					}
				}

                BlockTableRecord btr1 = tr.GetObject(blok.DynamicBlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                // The block is placed so that ReadBlockdata on it gives back pt as _bPoint. The
                // insertion point is pt moved back by (fixed axle − wheelbase) against the
                // heading, and the rotation points from pt to the front point.
                Point3d newPt = ELRILORUtility.ELRILORGeometry.polarP3d(pt, ELRILORUtility.ELRILORGeometry.angle(ori, pt), _fixaxle - _wheelbase);
                cblok = new BlockReference(newPt, btr1.ObjectId);
                cblok.Rotation = ELRILORUtility.ELRILORGeometry.angle(pt, ori);
                
                #region MakeDynamicBlock
                // Without drawblock, cblok never enters the database and only carries position and
                // rotation back to the caller.
                if (drawblock)
                {
                    dynamicId = btr.AppendEntity(cblok);
                    tr.AddNewlyCreatedDBObject(cblok, true);

                    int i = 0;
                    // i counts every entity of the definition, attribute or not. A non-constant
                    // attribute at position 0 gets the wheelbase, 1 the fixed axle, 2 the lock in
                    // degrees and 3 the width, each with two decimals.
                    foreach (ObjectId id in btr1)
                    {
                        AttributeDefinition ad = tr.GetObject(id, OpenMode.ForRead) as AttributeDefinition;

                        if (ad != null && !ad.Constant)
                        {
                            using (AttributeReference ar = new AttributeReference())
                            {
                                ar.SetAttributeFromBlock(ad, cblok.BlockTransform);
                                switch (i)
                                {
                                    case 0:
                                        ar.TextString = string.Format("{0:F2}", _wheelbase);
                                        break;
									case 1:
										ar.TextString = string.Format("{0:F2}", _fixaxle);
										break;
									case 2:
                                        ar.TextString = string.Format("{0:F2}", _maxGama * 180 / Math.PI);
                                        break;
                                    case 3:
                                        ar.TextString = string.Format("{0:F2}", _width);
                                        break;
                                }
                                cblok.AttributeCollection.AppendAttribute(ar);
                                tr.AddNewlyCreatedDBObject(ar, true);
                            }
                        }
                        i++;
                    }
                }
                #endregion MakeDynamicBlock
                tr.Commit();
            }

            // sign2 is reused here as the side of the center relative to the new heading, and it
            // sets the sign of gama below.
            sign2 = ELRILORUtility.ELRILORGeometry.LevoDesno(pt, ori, inters.Value);

            if (drawblock)
            {
				using (Transaction tr = Application.DocumentManager.MdiActiveDocument.Database.TransactionManager.StartTransaction())
				{
					BlockReference dynBlock = tr.GetObject(dynamicId, OpenMode.ForWrite) as BlockReference;

					if (dynBlock.IsDynamicBlock)
					{
						DynamicBlockReferencePropertyCollection pc = dynBlock.DynamicBlockReferencePropertyCollection;
						foreach (DynamicBlockReferenceProperty prop in pc)
						{
                            // Both angle parameters get π plus the steering angle. The value 180
                            // means no angle was given, so gama with this side's sign is used;
                            // gama 0.3 on side −1 stores π − 0.3. GetWheelsAngle subtracts π
                            // again.
                            if (prop.PropertyName == "Angle1" || prop.PropertyName == "Angle2")
                                prop.Value = (angle == 180 ? Math.PI + sign2 * gama : Math.PI + angle);

                        }
					}
                    dynBlock.RecordGraphicsModified(true);
					tr.Commit();
				}
			}
            return cblok;
        }

        /// <summary>
        /// Finds the circle the vehicle turns on to reach pt. The first center is where the line
        /// through _ori, perpendicular to the heading, meets the perpendicular bisector of _bPoint
        /// and pt, so it is equally far from both points. The radius is clamped to _minRad. When
        /// the radius exceeds the wheelbase, the method sets gama and the front radius radius2,
        /// moves the center to radius2 from _ori, and snaps pt onto the circle. It returns the
        /// center, and ReadBlockdata must have run first.
        /// </summary>
        private static Point3d? GetRotateElements(ref Point3d pt, out double radius, out double gama, out double radius2)
        {
			// Ugao zakretanja volana u radijanima
			gama = 0;
			radius2 = 0;
			Point3d center = ELRILORUtility.ELRILORGeometry.mid(pt, _bPoint);
            Point3d? inters = ELRILORUtility.ELRILORGeometry.inters2d(_ori, new Point3d(horplane, ELRILORUtility.ELRILORGeometry.polar(_ori, ELRILORUtility.ELRILORGeometry.angle(_bPoint, _ori) + Math.PI / 2, 100)),
				center, new Point3d(horplane, ELRILORUtility.ELRILORGeometry.polar(center, ELRILORUtility.ELRILORGeometry.angle(pt, center) + Math.PI / 2, 100)), false);

            // Parallel lines, with the target straight ahead or behind, give no intersection, so a
            // center 9999999 away on the perpendicular is taken and the arc becomes nearly
            // straight.
            if (inters == null)
            {
                inters = new Point3d(horplane, ELRILORUtility.ELRILORGeometry.polar(center, ELRILORUtility.ELRILORGeometry.angle(_ori, _bPoint) + Math.PI / 2, 9999999));
            }
            // The radius is measured to the rear point and never drops below _minRad, so a target
            // inside the minimum circle is approached on that circle instead.
            radius = inters.Value.DistanceTo(_bPoint);
            radius = Math.Max(radius, _minRad);

			// Rotacija vozila oko prednje osovine, pre okretanja 'vučnog' dela, tj rotacija za ugao gama
			if (radius <= _wheelbase) return inters;     // bice divergenta funkcija r(gama)

			// gama = asin(wheelbase / radius); wheelbase 3 and radius 10 give 0.3047 rad (17.46°).
			gama = Math.Asin(_wheelbase / radius);  

			// komp equals radius·(1 − cos gama), so radius2 = radius·cos gama = √(radius² −
			// wheelbase²); for 3 and 10 this is 9.539.
			double komp = _wheelbase * (1 - Math.Cos(gama)) / Math.Sin(gama);
            radius2 = radius - komp;

            // The center is moved to lie radius2 from _ori, on the line toward the first center.
            inters = new Point3d(horplane, ELRILORUtility.ELRILORGeometry.polar(_ori, ELRILORUtility.ELRILORGeometry.angle(_ori, inters.Value), radius2));

            // pt is pulled along its ray from the new center onto the circle of radius radius, and
            // callers get the moved point through ref.
            pt = new Point3d(horplane, ELRILORUtility.ELRILORGeometry.polar(inters.Value, ELRILORUtility.ELRILORGeometry.angle(inters.Value, pt), radius));

            return inters;
        }

		/// <summary>
		/// Builds an Arc about center between p1 and p2. An Arc always runs counterclockwise from
		/// its start angle to its end angle, so the ends are swapped when LevoDesno puts the center
		/// on its positive side; callers cannot assume the arc starts at p1.
		/// </summary>
		public static Arc Arc(Point3d center, double radius, Point3d p1, Point3d p2)
		{
			if (ELRILORUtility.ELRILORGeometry.LevoDesno(p1, p2, center) > 0)//Pravi ispravan smer za curve
			{
				Point3d pom = p1;
				p1 = p2;
				p2 = pom;
			}
			// Start and end angles are measured in the XY plane, so Z values play no part.
			return new Arc(center, radius, center.GetVectorTo(p1).AngleOnPlane(horplane), center.GetVectorTo(p2).AngleOnPlane(horplane));
		}

        /// <summary>
        /// Shows the turning dialog modally after the same license check that the path commands
        /// use.
        /// </summary>
        [CommandMethod("TURNDLG")]
        public static void TurnPathDialog()
        {
			if (!LicenseManager.Instance.TestValid()) return;

			TurnPathDlg tpDlg = new TurnPathDlg();
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(tpDlg);
        }

        #endregion TurningCalculations

		#region PointMonitorEventHandler

		/// <summary>
		/// Preview for TURNPATH while the cursor moves. It rebuilds the same arc from the lead
		/// vehicle to the cursor and draws every block's tracks as transients, along with the block
		/// outlines at the last sample and a radius and steering tooltip. Nothing in the database
		/// is changed, and the command reloads the static block fields it touches before using
		/// them.
		/// </summary>
		private void ed_PointMonitor(object sender, PointMonitorEventArgs e)
        {
            if (sender == null) return;
            // Last-point and object-snap states, and frames without a computed point, are skipped,
            // so the previous preview stays on screen.
            if (e.Context.History == PointHistoryBits.LastPoint) return;
            if (e.Context.History == PointHistoryBits.ObjectSnapped) return; // Ignore object snapped points
            if (!e.Context.PointComputed) return; // If no point computed, return 

            // Old transients are removed first, and every later draw adds to the new collection so
            // the next frame can erase it.
            ClearTransientGraphics();
            _transientgraphics = new DBObjectCollection();
            Point3d tP = e.Context.ComputedPoint;
            double radius;
            double gama;
            double radius2;

			ReadBlockdata(_blokovi[0], 0);

			Point3d? centar = GetRotateElements(ref tP, out radius, out gama, out radius2);
            Arc luk = Arc(centar.Value, radius, _bPoint, tP);

			// Coarser steps on long arcs bound the work per cursor move. A 40-unit arc uses step 2
			// and gives 21 samples, while a 3-unit arc keeps 0.25 and gives 13.
			double tol = Math.Max(0.25, luk.Length / 20);		// dužina jednog koraka u iteraciji
			double te = luk.GetDistAtPoint(luk.EndPoint);
            List<Point3d> ptlist = new List<Point3d>();
            double si = 0;
            while (si < te)
            {
                ptlist.Add(luk.GetPointAtDist(si));
                si += tol;
            }
            if (si - tol < te)
                ptlist.Add(luk.GetPointAtDist(te));

            try
            {
                // An empty list is left as it is, and a failure here is shown in an alert instead
                // of ending the preview.
                if (ptlist.Count > 0 && tP.DistanceTo(ptlist.Last()) > 0.001) ptlist.Reverse();
            }
            catch (Exception f)
            {
                Application.ShowAlertDialog("ptlist problem!: " + f.Message);
            }

            tempPts.Clear();

			foreach (Point3d pom1 in ptlist)
            {
                Point3d pom = pom1;
                for (int i = 0; i < _blokovi.Count; i++)
                {
                    BlockReference bl = _blokovi[i];

					ReadBlockdata(bl, i);
					// After the first sample, each block starts from the pose PreviewTurnPaths
					// stored for it in the previous sample, pair i of tempPts, instead of from its
					// real position.
					if (pom1 != ptlist.First())
                    {
                        _bPoint = tempPts[2 * i];
                        _ori = tempPts[2 * i + 1];
                    } 

                    bool firstPass = false;
					bool lastBlock = false;
					if (i == 0) firstPass = true;
					if (i == _blokovi.Count - 1) lastBlock = true;

					BlockReference newBlock;
					// Only the last sample draws the block outlines; earlier samples add track
					// segments only.
					if (pom1 != ptlist.Last())
						newBlock = PreviewTurnPaths(pom, e, firstPass, lastBlock, false);
					else
                        newBlock = PreviewTurnPaths(pom, e, firstPass, lastBlock, true);

                    if (i < _blokovi.Count - 1)
                    {
                        pom = ELRILORUtility.ELRILORGeometry.polarP3d(newBlock.Position, newBlock.Rotation, ELRILORUtility.ELRILORGeometry.distance(_blokovi[i].Position, _blokovi[i + 1].Position));
                    }
                }
                // Keeps only the newest batch of 2 × block-count points, so indexes 2i and 2i + 1
                // refer to the sample just finished.
                if (tempPts.Count > 2 * _blokovi.Count) tempPts.RemoveRange(0, 2 * _blokovi.Count);
            }
        }
        
        /// <summary>
        /// Preview for SPEEDPATH. It follows the stepped path from GetTurningPath with setangle
        /// false, so hovering leaves _angle unchanged, and draws each sample with the angle
        /// overload of PreviewTurnPaths, using the same tempPts scheme as the TURNPATH preview.
        /// </summary>
        private void ed_PointMonitorSpeed(object sender, PointMonitorEventArgs e)
        {
            if (sender == null) return;
            if (e.Context.History == PointHistoryBits.LastPoint) return;
            if (e.Context.History == PointHistoryBits.ObjectSnapped) return; // Ignore object snapped points
            if (!e.Context.PointComputed) return; // If no point computed, return 

            ClearTransientGraphics();
            _transientgraphics = new DBObjectCollection();
            Point3d tP = e.Context.ComputedPoint;

			ReadBlockdata(_blokovi[0], 0);
			
			double targetDistance;
            // GetTurningPath adds its own start points to tempPts, and the Clear below drops them
            // before the per-sample pairs are stored.
            Dictionary<Point3d, double> ptlist = GetTurningPath(ref tP, out targetDistance, false);

			tempPts.Clear();

			foreach (KeyValuePair<Point3d, double> element in ptlist)
			{
				Point3d pom = element.Key;
				double angle = element.Value;

				for (int i = 0; i < _blokovi.Count; i++)
				{
					BlockReference bl = _blokovi[i];

					ReadBlockdata(bl, i);
					if (element.Key != ptlist.First().Key)
					{
						_bPoint = tempPts[2 * i];
						_ori = tempPts[2 * i + 1];
					}

					bool firstPass = false;
					bool lastBlock = false;
					if (i == 0) firstPass = true;
					if (i == _blokovi.Count - 1) lastBlock = true;

					BlockReference newBlock;
					if (element.Key != ptlist.Last().Key)
						newBlock = PreviewTurnPaths(pom, angle, e, firstPass, lastBlock, false);
					else
						newBlock = PreviewTurnPaths(pom, angle, e, firstPass, lastBlock, true);

					if (i < _blokovi.Count - 1)
					{
						pom = ELRILORUtility.ELRILORGeometry.polarP3d(newBlock.Position, newBlock.Rotation, ELRILORUtility.ELRILORGeometry.distance(_blokovi[i].Position, _blokovi[i + 1].Position));
					}
				}
				if (tempPts.Count > 2 * _blokovi.Count) tempPts.RemoveRange(0, 2 * _blokovi.Count);
			}
		}

		#endregion PointMonitorEventHandler

        #region TurningPath
        /// <summary>
        /// Putanja prvog vozila do zadate tačke, sa postepenim zakretanjem volana
        /// </summary>
        /// <param name="targetPoint">Ciljna tačka</param>
        /// <param name="lastDistance">Poslednje rastojanje do cilja</param>
        /// <param name="setangle">Pamti krajnji ugao volana</param>
        /// <returns>Tačke putanje sa uglom volana</returns>
        private Dictionary<Point3d, double> GetTurningPath(ref Point3d targetPoint, out double lastDistance, bool setangle)
        {
            // Simulates the lead vehicle driving toward targetPoint. Each pass turns the steering
            // angle by at most _turntempo toward the angle the turning circle asks for, clamps it
            // to the lock, and advances up to _korak along the heading plus that angle. The
            // returned map pairs each reached point with its steering angle, and the loop ends at
            // the first step after which the distance to the target grows.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;

            List<Line> unuleva = new List<Line>();
            List<Line> spoleva = new List<Line>();
            List<Line> unudesna = new List<Line>();
            List<Line> spodesna = new List<Line>();
            List<Line> osa = new List<Line>();
            List<Line> leviTocak = new List<Line>();
            List<Line> desniTocak = new List<Line>();

            ori = new Point3d();
            // The start pose is logged in tempPts; the speed preview clears it right after the
            // call.
            tempPts.Add(_bPoint);
            tempPts.Add(_ori);
            pt = _bPoint;
            // Starts from the current steering angle, so consecutive picks continue the turn
            // instead of straightening first.
            double curAngle = _angle;
            lastDistance = 1000;
            double radius, gama, radius2;

            Dictionary<Point3d, double> path = new Dictionary<Point3d, double>();
            bool done = false;
            while (!done)
            {
                lastDistance = ELRILORUtility.ELRILORGeometry.distance(pt, targetPoint, false);
                // targetPoint is passed by ref, so it can be re-snapped onto the current circle in
                // every pass, and the caller sees the last snapped point.
                GetRotateElements(ref targetPoint, out radius, out gama, out radius2);
                short side = ELRILORUtility.ELRILORGeometry.LevoDesno(_ori, _bPoint, targetPoint);
                // curAngle moves toward −side·gama. With _turntempo 0.0367, curAngle 0, side 1 and
                // gama 0.3, if DeltaAngle returns 0.3 the turn is capped at 0.0367 and curAngle
                // becomes −0.0367.
                double delta = ELRILORUtility.ELRILORGeometry.DeltaAngle(curAngle + side * gama);
                double turn = Math.Min(_turntempo, Math.Abs(delta)) * Math.Sign(delta);
                curAngle -= turn;
                // The clamp keeps curAngle within the lock, so with a 0.6109 lock a value of −0.7
                // becomes −0.6109.
                if (_maxGama < Math.Abs(curAngle)) curAngle = _maxGama * Math.Sign(curAngle);

                // The step is _korak, or the remaining distance when that is shorter: 0.5
                // normally, 0.2 when only 0.2 is left.
                pt = ELRILORUtility.ELRILORGeometry.polarP3d(pt, ELRILORUtility.ELRILORGeometry.angle(_ori, _bPoint) + curAngle, Math.Min(_korak, ELRILORUtility.ELRILORGeometry.distance(pt, targetPoint, false)));
                path.Add(pt, curAngle);

                // With all flags false, the call only snaps pt and writes the new front point into
                // the static ori. _bPoint and _ori then take that pose, which is why callers
                // reload block data afterward.
                CalculateNewPosition(db, _blokovi[0], ref pt, ref ori, curAngle, false, false, false, ref unuleva, ref spoleva, ref unudesna, ref spodesna, ref osa, ref leviTocak, ref desniTocak);
                _bPoint = pt;
                _ori = ori;

                done = ELRILORUtility.ELRILORGeometry.distance(pt, targetPoint, false) > lastDistance;
            }

            // Only command calls pass true; the preview leaves _angle as it was.
            if (setangle) _angle = curAngle;
            return path;
        }

        /// <summary>
        /// Putanja prvog vozila duž j-tog segmenta polilinije, sa postepenim zakretanjem volana
        /// </summary>
        /// <param name="j">Indeks krajnjeg temena segmenta</param>
        /// <param name="putanja">Polilinija putanje</param>
        /// <param name="setangle">Pamti krajnji ugao volana</param>
        /// <returns>Tačke putanje sa uglom volana</returns>
        private Dictionary<Point3d, double> GetTurningPath(int j, Polyline putanja, bool setangle)
        {
            // Simulates the lead vehicle along polyline segment j. Its rear point is placed at
            // samples 1 unit apart by distance along the curve, and the steering angle moves
            // toward each sample the same way as in the point-target version. The map gives each
            // sample point its steering angle.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;

            List<Line> unuleva = new List<Line>();
            List<Line> spoleva = new List<Line>();
            List<Line> unudesna = new List<Line>();
            List<Line> spodesna = new List<Line>();
            List<Line> osa = new List<Line>();
            List<Line> leviTocak = new List<Line>();
            List<Line> desniTocak = new List<Line>();

            ori = new Point3d();
            tempPts.Add(_bPoint);
            tempPts.Add(_ori);
            pt = _bPoint;
            double curAngle = _angle;
            double radius, gama, radius2;

            double startDist = putanja.GetDistAtPoint(putanja.GetPoint3dAt(j - 1));
            double endDist = putanja.GetDistAtPoint(putanja.GetPoint3dAt(j));
            double curDist = startDist;
            // A segment from distance 10 to 12.5 gives samples 10, 11 and 12. One ending at 12
            // also gives 10, 11 and 12, since the loop stops once the next sample would pass
            // endDist.
            double step = 1;

            Dictionary<Point3d, double> path = new Dictionary<Point3d, double>();
            bool done = false;
            while (!done)
            {
                Point3d target = putanja.GetPointAtDist(curDist);
                GetRotateElements(ref target, out radius, out gama, out radius2);
                short side = ELRILORUtility.ELRILORGeometry.LevoDesno(_ori, _bPoint, target);
                double delta = ELRILORUtility.ELRILORGeometry.DeltaAngle(curAngle + side * gama);
                double turn = Math.Min(_turntempo, Math.Abs(delta)) * Math.Sign(delta);
                curAngle -= turn;
                path.Add(target, curAngle);

                // The rear point is put on the polyline itself instead of being advanced by a
                // step.
                pt = target;
                CalculateNewPosition(db, _blokovi[0], ref pt, ref ori, curAngle, false, false, false, ref unuleva, ref spoleva, ref unudesna, ref spodesna, ref osa, ref leviTocak, ref desniTocak);
                _bPoint = pt;
                _ori = ori;

                if (curDist + step > endDist) done = true;
                curDist += step;
            }

            if (setangle) _angle = curAngle;
            return path;
        }
        #endregion TurningPath

        #region DrawPreview
        /// <summary>
        /// Geometrija iscrtavanja tragova vozila/automobila
        /// </summary>
        /// <param name="pt">Pikovana tacka polozaja</param>
        /// <param name="e">Lista tacaka</param>
        /// <param name="outer">Spoljasnji trag</param>
        /// <param name="inner">Unutrasnji trag</param>
        /// <param name="blok">Draw whole vehicle or not</param>
        /// <returns></returns>
        private BlockReference PreviewTurnPaths(Point3d pt, PointMonitorEventArgs e, bool outer, bool inner, bool blok)
        {
            // Computes one block's move to pt with the same math as GetRotateElements and
            // CalculateNewPosition, but only as transients. outer draws the white axis and the
            // outer edge, inner draws the inner edge and the tooltip, and blok copies every
            // non-attribute entity of the definition at the new pose. The method stores the new
            // pose in tempPts and returns a reference that is never saved, or null if any step
            // throws.
            BlockReference blkres = null;
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;

            try
            {
                /// točak
                Point3d center = ELRILORUtility.ELRILORGeometry.mid(pt, _bPoint);
                Point3d? inters = ELRILORUtility.ELRILORGeometry.inters2d(_ori,
                    new Point3d(horplane, ELRILORUtility.ELRILORGeometry.polar(_ori, ELRILORUtility.ELRILORGeometry.angle(_bPoint, _ori) + Math.PI / 2, 100)), center,
                    new Point3d(horplane, ELRILORUtility.ELRILORGeometry.polar(center, ELRILORUtility.ELRILORGeometry.angle(pt, center) + Math.PI / 2, 100)), false);
                if (inters == null)
                {
                    inters = new Point3d(horplane,
                        ELRILORUtility.ELRILORGeometry.polar(pt, ELRILORUtility.ELRILORGeometry.angle(_ori, _bPoint) + Math.PI / 2, 9999999));
                }

                double radius = inters.Value.DistanceTo(_bPoint);
                radius = Math.Max(radius, _minRad);

                double sGama = Math.Asin(_wheelbase / radius);
                double komp = _wheelbase * (1 - Math.Cos(sGama)) / Math.Sin(sGama);

                double radius2 = radius - komp;//poluprecnik prednjeg tocka

                inters = new Point3d(horplane, ELRILORUtility.ELRILORGeometry.polar(_ori, ELRILORUtility.ELRILORGeometry.angle(_ori, inters.Value), radius2));

                pt = new Point3d(horplane, ELRILORUtility.ELRILORGeometry.polar(inters.Value, ELRILORUtility.ELRILORGeometry.angle(inters.Value, pt), radius));

                Point3d pom, pom2;
                Point3d ori2;
                double sign2;
                if (ELRILORUtility.ELRILORGeometry.LevoDesno(_ori, _bPoint, inters.Value) == 1)
                {
                    // ori here is the static field, since this overload has no ori parameter, so
                    // GetTurningPath shares it.
                    ori = new Point3d(horplane, ELRILORUtility.ELRILORGeometry.polar(inters.Value, ELRILORUtility.ELRILORGeometry.angle(inters.Value, pt) + sGama, radius2));
                    double a = ELRILORUtility.ELRILORGeometry.angle(_ori, _bPoint);
                    double a1 = ELRILORUtility.ELRILORGeometry.angle(ori, pt);
                    pom = ELRILORUtility.ELRILORGeometry.polarP3d(inters.Value, ELRILORUtility.ELRILORGeometry.angle(inters.Value, pt), radius);
                    pom = ELRILORUtility.ELRILORGeometry.polarP3d(pom, a1 + Math.PI / 2, 0.5 * _width);
                    pom2 = pom;
                    pom = ELRILORUtility.ELRILORGeometry.polarP3d(pom, a1, _fixaxle - _wheelbase);

                    _outsidePt = ELRILORUtility.ELRILORGeometry.polarP3d(inters.Value, ELRILORUtility.ELRILORGeometry.angle(inters.Value, _bPoint), radius);
                    _outsidePt = ELRILORUtility.ELRILORGeometry.polarP3d(_outsidePt, a + Math.PI / 2, 0.5 * _width);
                    _outsidePt = ELRILORUtility.ELRILORGeometry.polarP3d(_outsidePt, a, _fixaxle - _wheelbase);
                }
                else
                {
                    ori = new Point3d(horplane, ELRILORUtility.ELRILORGeometry.polar(inters.Value, ELRILORUtility.ELRILORGeometry.angle(inters.Value, pt) - sGama, radius2));
                    double a = ELRILORUtility.ELRILORGeometry.angle(_ori, _bPoint);
                    double a1 = ELRILORUtility.ELRILORGeometry.angle(ori, pt);
                    pom = ELRILORUtility.ELRILORGeometry.polarP3d(inters.Value, ELRILORUtility.ELRILORGeometry.angle(inters.Value, pt), radius);
                    pom = ELRILORUtility.ELRILORGeometry.polarP3d(pom, a1 - Math.PI / 2, 0.5 * _width);
                    pom2 = pom;
                    pom = ELRILORUtility.ELRILORGeometry.polarP3d(pom, a1, _fixaxle - _wheelbase);

                    _outsidePt = ELRILORUtility.ELRILORGeometry.polarP3d(inters.Value, ELRILORUtility.ELRILORGeometry.angle(inters.Value, _bPoint), radius);
                    _outsidePt = ELRILORUtility.ELRILORGeometry.polarP3d(_outsidePt, a - Math.PI / 2, 0.5 * _width);
                    _outsidePt = ELRILORUtility.ELRILORGeometry.polarP3d(_outsidePt, a, _fixaxle - _wheelbase);
                }
                _insidePt = ELRILORUtility.ELRILORGeometry.polarP3d(inters.Value, ELRILORUtility.ELRILORGeometry.angle(inters.Value, ori), radius2 - 0.5 * _width);
                sign2 = ELRILORUtility.ELRILORGeometry.LevoDesno(_ori, _bPoint, inters.Value) * Math.PI / 2; // Pozitivan radian je leva promena tj zakretanje od ugla veca
                ori2 = ELRILORUtility.ELRILORGeometry.polarP3d(pom2, ELRILORUtility.ELRILORGeometry.angle(ori, pt) - sign2, _width);

                // The tooltip uses the radius less half a width. Radius 10 with width 2 gives R =
                // 9, and with wheelbase 3 the steering angle is asin(3 / 9) = 19.47°.
                if (inner)
                {
                    if (_forward)
                    {
                        e.AppendToolTipText(string.Format("R={0:F2} Steering angle={1:F3}",
                            radius - 0.5 * _width, Math.Asin(_wheelbase / (radius - 0.5 * _width)) * 180 / Math.PI));
                    }
                    else
                    {
                        e.AppendToolTipText(string.Format("REVERSE!\nR={0:F2} Steering angle={1:F3}",
                            radius - 0.5 * _width, Math.Asin(_wheelbase / (radius - 0.5 * _width)) * 180 / Math.PI));
                    }
                }
                var tm = TransientManager.CurrentTransientManager;

                /// Pomocna linija da se vidi gde je zadnja osovina - pozicija unutrasnjeg rotirajuceg tokca
                /// horizontalna linija
                Line osaInner = new Line(_bPoint, pt);
                
				/// ovde se odlučuje koji smer da se iscrtava rikverc ili ne
				int sgn = _forward ? 1 : -1;
				
				/// putanja spoljašnjeg točka u destinacionoj tački
                Line innerTrack = new Line(_insidePt, ori);
                // These preview edges end at the new front point and at pt.
                Line outerTrack = new Line(_outsidePt, pt);
                innerTrack.ColorIndex = _forward ? 1 : 18;
                outerTrack.ColorIndex = _forward ? 3 : 88;

				if (ELRILORUtility.ELRILORGeometry.LevoDesno(_ori, _bPoint, inters.Value) == sgn)
                {
                    innerTrack.ColorIndex = _forward ? 3 : 88;	// Naopake na rikverc seticemo boje da bude ok
					outerTrack.ColorIndex = _forward ? 1 : 18;
				}

                if (outer)
                {
                    osaInner.Color = Color.FromRgb(255, 255, 255);
                    _transientgraphics.Add(osaInner);
                    tm.AddTransient(osaInner, TransientDrawingMode.DirectShortTerm, 128,
                        new IntegerCollection());
                }
                if (inner)
                {
                    _transientgraphics.Add(innerTrack);
                    tm.AddTransient(innerTrack, TransientDrawingMode.DirectShortTerm, 128, new IntegerCollection());
                }
                if (outer)
                {
                    _transientgraphics.Add(outerTrack);
                    tm.AddTransient(outerTrack, TransientDrawingMode.DirectShortTerm, 128, new IntegerCollection());
                }

                using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    // The definition is looked up by _blockname, the name ReadBlockdata took from
                    // the block.
                    BlockTableRecord btr1 = (BlockTableRecord)tr.GetObject(bt[_blockname], OpenMode.ForRead);

                    Point3d newPt = ELRILORUtility.ELRILORGeometry.polarP3d(pt, ELRILORUtility.ELRILORGeometry.angle(ori, pt), _fixaxle - _wheelbase);
                    BlockReference tB = new BlockReference(newPt, btr1.ObjectId);
                    tB.Rotation = ELRILORUtility.ELRILORGeometry.angle(newPt, ori);

					// Only the last sample copies the geometry. GetTransformedCopy places each
					// entity at the new pose, and attribute definitions are left out.
					if (blok)
                    {
                        foreach (ObjectId id in btr1)
                        {
                            Entity en = tr.GetObject(id, OpenMode.ForRead) as Entity;

                            if (en.GetType() != typeof(AttributeDefinition))
                            {
                                Entity blkEnt = en.GetTransformedCopy(tB.BlockTransform);
                                _transientgraphics.Add(blkEnt);
                                tm.AddTransient(blkEnt, TransientDrawingMode.DirectShortTerm, 128, new IntegerCollection());
                            }
                        }
                    }

					/// pamćenje tačke iza đemova
					tempPts.Add(pt);
                    // The stored pair is pt and the point one wheelbase ahead along tB.Rotation,
                    // the layout the handler reads back as _bPoint and _ori.
                    tempPts.Add(ELRILORUtility.ELRILORGeometry.polarP3d(pt, tB.Rotation, _wheelbase));

                    blkres = tB;
                }

            }
            catch (Exception)
            {
                blkres = null;
            }

            return blkres;
        }
        /// <summary>
        /// Ostatak iscrtavanja kroz iteraciju
        /// </summary>
        /// <param name="pt">Pikovana tacka polozaja</param>
        /// <param name="angle"></param>
        /// <param name="e">Lista tacaka</param>
        /// <param name="outer">Spoljasnji trag</param>
        /// <param name="inner">Unutrasnji trag</param>
        /// <param name="blok">Draw whole vehicle or not</param>
        /// <returns></returns>
        private BlockReference PreviewTurnPaths(Point3d pt, double angle, PointMonitorEventArgs e, bool outer, bool inner, bool blok)
        {
            // Variant for the speed preview that uses GetRotateElements directly. It draws the
            // inner edge for the last block, and the outer edge plus both wheel traces for the
            // lead block, with the same tooltip, block copy and tempPts pair as the other
            // overload.
            BlockReference blkres = null;
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            
			double radius, gama, radius2;
            // GetRotateElements snaps pt onto the circle first, so every point below is built from
            // the snapped target.
            Point3d? inters = GetRotateElements(ref pt, out radius, out gama, out radius2);
            GAMA = gama;

			Point3d pom, pom2, ori2;
            double sign2;
            if (ELRILORUtility.ELRILORGeometry.LevoDesno(_ori, _bPoint, inters.Value) == 1)
            {
                ori = new Point3d(horplane, ELRILORUtility.ELRILORGeometry.polar(inters.Value, ELRILORUtility.ELRILORGeometry.angle(inters.Value, pt) + gama, radius2));
                
				double pom1 = ELRILORUtility.ELRILORGeometry.angle(_ori, _bPoint);
                double pom2ang = ELRILORUtility.ELRILORGeometry.angle(ori, pt);
                pom = ELRILORUtility.ELRILORGeometry.polarP3d(inters.Value, ELRILORUtility.ELRILORGeometry.angle(inters.Value, pt), radius);	// inside wheel
                pom = ELRILORUtility.ELRILORGeometry.polarP3d(pom, pom2ang + Math.PI / 2, 0.5 * _width);
                pom2 = pom;
                pom = ELRILORUtility.ELRILORGeometry.polarP3d(pom, pom2ang, _fixaxle - _wheelbase);

                _outsidePt = ELRILORUtility.ELRILORGeometry.polarP3d(inters.Value, ELRILORUtility.ELRILORGeometry.angle(inters.Value, _bPoint), radius);		// outside wheel
                _outsidePt = ELRILORUtility.ELRILORGeometry.polarP3d(_outsidePt, pom1 + Math.PI / 2, 0.5 * _width);
                _outWheel = _outsidePt;
                _outsidePt = ELRILORUtility.ELRILORGeometry.polarP3d(_outsidePt, pom1, _fixaxle - _wheelbase);
            }
            else
            {
                ori = new Point3d(horplane, ELRILORUtility.ELRILORGeometry.polar(inters.Value, ELRILORUtility.ELRILORGeometry.angle(inters.Value, pt) - gama, radius2));
                
				double pom1 = ELRILORUtility.ELRILORGeometry.angle(_ori, _bPoint);
                double pom2ang = ELRILORUtility.ELRILORGeometry.angle(ori, pt);
                pom = ELRILORUtility.ELRILORGeometry.polarP3d(inters.Value, ELRILORUtility.ELRILORGeometry.angle(inters.Value, pt), radius);
                pom = ELRILORUtility.ELRILORGeometry.polarP3d(pom, pom2ang - Math.PI / 2, 0.5 * _width);
                pom2 = pom;
                pom = ELRILORUtility.ELRILORGeometry.polarP3d(pom, pom2ang, _fixaxle - _wheelbase);

                _outsidePt = ELRILORUtility.ELRILORGeometry.polarP3d(inters.Value, ELRILORUtility.ELRILORGeometry.angle(inters.Value, _bPoint), radius);
                _outsidePt = ELRILORUtility.ELRILORGeometry.polarP3d(_outsidePt, pom1 - Math.PI / 2, 0.5 * _width);
                _outWheel = _outsidePt;
                _outsidePt = ELRILORUtility.ELRILORGeometry.polarP3d(_outsidePt, pom1, _fixaxle - _wheelbase);
            }
            _insidePt = ELRILORUtility.ELRILORGeometry.polarP3d(inters.Value, ELRILORUtility.ELRILORGeometry.angle(inters.Value, ori), radius2 - 0.5 * _width);

            /// za tragove tockova
            sign2 = ELRILORUtility.ELRILORGeometry.LevoDesno(_ori, _bPoint, inters.Value) * Math.PI / 2;	// Pozitivan radian je leva promena tj zakretanje od ugla veca
            ori2 = ELRILORUtility.ELRILORGeometry.polarP3d(pom2, ELRILORUtility.ELRILORGeometry.angle(ori, pt) - sign2, _width);

            _inWheel = ELRILORUtility.ELRILORGeometry.polarP3d(_outWheel, ELRILORUtility.ELRILORGeometry.angle(ori, _bPoint) - sign2, _width);

            if (inner)
            {
                if (_forward)
                {
                    e.AppendToolTipText(string.Format("R={0:F2} Steering angle={1:F3}",
                        radius - 0.5 * _width,
                        Math.Asin(_wheelbase / (radius - 0.5 * _width)) * 180 / Math.PI));
                }
                else
                {
                    e.AppendToolTipText(string.Format("REVERSE!\nR={0:F2} Steering angle={1:F3}",
                        radius - 0.5 * _width,
                        Math.Asin(_wheelbase / (radius - 0.5 * _width)) * 180 / Math.PI));
                }
            }
            var tm = TransientManager.CurrentTransientManager;

			/// ovde se odlučuje koji smer da se iscrtava rikverc ili ne
			int sgn = _forward ? 1 : -1;

            /// putanja spoljašnjeg točka u destinacionoj tački
            Line innerTrack = new Line(_insidePt, pom);
            // Here the inner edge ends at the shifted corner pom and the outer edge at the new
            // wheel point pom2.
            Line outerTrack = new Line(_outsidePt, pom2);
            innerTrack.ColorIndex = _forward ? 1 : 18;
            outerTrack.ColorIndex = _forward ? 3 : 88;
            Line inWheel = new Line(_inWheel, ori2);
            inWheel.ColorIndex = 2;
            Line outWheel = new Line(_outWheel, pom2);
            outWheel.ColorIndex = 2;

            if (ELRILORUtility.ELRILORGeometry.LevoDesno(_ori, _bPoint, inters.Value) == sgn)
			{
				innerTrack.ColorIndex = _forward ? 3 : 88;	// Naopake na rikverc seticemo boje da bude ok
				outerTrack.ColorIndex = _forward ? 1 : 18;
			}

            if (inner)
            {
                _transientgraphics.Add(innerTrack);
                tm.AddTransient(innerTrack, TransientDrawingMode.DirectShortTerm, 128, new IntegerCollection());
            }
            if (outer)
            {
                _transientgraphics.Add(outerTrack);
                tm.AddTransient(outerTrack, TransientDrawingMode.DirectShortTerm, 128, new IntegerCollection());

                _transientgraphics.Add(outWheel);
                tm.AddTransient(outWheel, TransientDrawingMode.DirectShortTerm, 128, new IntegerCollection());
                _transientgraphics.Add(inWheel);
                tm.AddTransient(inWheel, TransientDrawingMode.DirectShortTerm, 128, new IntegerCollection());

            }

            using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                BlockTableRecord btr1 = (BlockTableRecord)tr.GetObject(bt[_blockname], OpenMode.ForRead);

                Point3d newPt = ELRILORUtility.ELRILORGeometry.polarP3d(pt, ELRILORUtility.ELRILORGeometry.angle(ori, pt), _fixaxle - _wheelbase);
                BlockReference tB = new BlockReference(newPt, btr1.ObjectId);
                tB.Rotation = ELRILORUtility.ELRILORGeometry.angle(pt, ori);

                if (blok)
                {
                    foreach (ObjectId id in btr1)
                    {
                        Entity en = tr.GetObject(id, OpenMode.ForRead) as Entity;

                        if (en.GetType() != typeof(AttributeDefinition))
                        {
                            Entity blkEnt = en.GetTransformedCopy(tB.BlockTransform);
                            _transientgraphics.Add(blkEnt);
                            tm.AddTransient(blkEnt, TransientDrawingMode.DirectShortTerm, 128, new IntegerCollection());
                        }
                    }
                }

                // Stores this block's new pose pair so the handler can start it from here at the
                // next sample.
                tempPts.Add(pt);
                tempPts.Add(ELRILORUtility.ELRILORGeometry.polarP3d(pt, tB.Rotation, _wheelbase));

                blkres = tB;

            }

            return blkres;
        }

		#endregion DrawPreview

		/// <summary>
		/// Erases and disposes every stored transient and drops the collection, so callers
		/// assign a new one before drawing again.
		/// </summary>
		public static void ClearTransientGraphics()
        {
            // An empty IntegerCollection is passed as the viewport list, the same as when the
            // transients were added.
            TransientManager tm = TransientManager.CurrentTransientManager;
            IntegerCollection intCol = new IntegerCollection();
            if (_transientgraphics != null)
            {
                for (int i = 0; i < _transientgraphics.Count; i++)
                {
                    DBObject graphic = _transientgraphics[i];
                    tm.EraseTransient(graphic, intCol);
                    // Each graphic is disposed after it is erased, so no entry can be drawn again
                    // once cleared.
                    graphic.Dispose();
                }
                _transientgraphics = null;
            }
        }

        #region Pomocne komande

        /// <summary>
        /// Izbor automobila za definisanje automobila za okretanje
        /// </summary>
        /// <returns>Postavljen u novoizblok cms</returns>
        public static ObjectIdCollection SelectVehicleDrawing()
        {
            // Asks for the entities that make up a vehicle and returns their ids, or null on
            // anything but a completed selection.
            Document doc = Application.DocumentManager.MdiActiveDocument;

            doc.Editor.WriteMessage("\nOdaberi sve entitete koji cine vozilo...");
            PromptSelectionOptions pSelOpts = new PromptSelectionOptions();
            PromptSelectionResult pSelRes = doc.Editor.GetSelection(pSelOpts);

            if (pSelRes.Status != PromptStatus.OK) return null;

            SelectionSet seSet = pSelRes.Value;
            ObjectId[] ids = seSet.GetObjectIds();
            return new ObjectIdCollection(ids);
        }

		/// <summary>
		/// Kreiranje novog bloka vozila
		/// </summary>
		/// <returns>ID novog bloka u drawing-u</returns>
		public static ObjectId CreateVehicle(ObjectId prevId, int n)
		{
			// Turns selected drawing entities into a new vehicle block carrying the four
			// attributes ReadBlockdata reads, and inserts a reference at the picked base point. It
			// returns the reference's id, or ObjectId.Null when a prompt is not completed or the
			// name already exists. prevId is the vehicle this unit follows, and n is the number
			// appended to that vehicle's name.
			Document doc = Application.DocumentManager.MdiActiveDocument;

            ObjectIdCollection allobjids = SelectVehicleDrawing();
            if (allobjids == null) return ObjectId.Null;
            
            PromptPointOptions pBase = new PromptPointOptions("\nOdaberi baznu tačku");
            PromptPointResult pBaseRes = doc.Editor.GetPoint(pBase);
            
            if (pBaseRes.Status != PromptStatus.OK) return ObjectId.Null;
            
            Point3d basePt = pBaseRes.Value;

			string lastBlockName = "";
			// For a towed unit, a red circle of radius 0.15 at the base point is cloned into the
			// previous vehicle's definition and the drawing copy is erased, marking the attachment
			// point inside that block.
			if (prevId!=ObjectId.Null)
			{
				DocumentLock loc = doc.LockDocument();
				using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
				{
					BlockTableRecord btr = tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
					BlockTable bt = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
					BlockReference lastBlock = (BlockReference)tr.GetObject(prevId, OpenMode.ForRead);
					lastBlockName = lastBlock.Name;
					
					BlockTableRecord vehicleDef = (BlockTableRecord)tr.GetObject(bt[lastBlock.Name], OpenMode.ForWrite);
					Circle c = new Circle(basePt, Vector3d.ZAxis, 0.15);
					c.ColorIndex = 1;
					btr.AppendEntity(c);
					tr.AddNewlyCreatedDBObject(c, true);

					IdMapping map = new IdMapping();
					// Passing the definition's id as owner makes DeepCloneObjects put the clone
					// inside the block definition instead of the current space.
					doc.Database.DeepCloneObjects(new ObjectIdCollection(new ObjectId[] { c.ObjectId }), bt[lastBlock.Name], map, false);
					c.Erase();
					tr.Commit();
				}
				loc.Dispose();
			}

			PromptDistanceOptions pDistOpts = new PromptDistanceOptions("\nUneti vrednost rastojanja od bazne tačke do fiksne osovine: ");
			pDistOpts.BasePoint = basePt;
            pDistOpts.UseBasePoint = true;
            pDistOpts.UseDashedLine = true;
            PromptDoubleResult pD1Res = doc.Editor.GetDistance(pDistOpts);
            if (pD1Res.Status != PromptStatus.OK)
                return ObjectId.Null;
            
            // The distance from base point to fixed axle also serves as the wheelbase of a towed
            // unit, which is not asked for separately.
            double fxApoint = pD1Res.Value;
            double userwb = fxApoint;
            
            if(prevId==ObjectId.Null)
			{
            	pDistOpts = new PromptDistanceOptions("\nUneti vrednost međuosovinskog rastojanja: ");
            	pD1Res = doc.Editor.GetDistance(pDistOpts);
            	if (pD1Res.Status != PromptStatus.OK)
                	return ObjectId.Null;
				userwb = pD1Res.Value;
			}

            // The lock is typed in degrees; ReadBlockdata converts it to radians.
            PromptDoubleOptions pSteerOptions = new PromptDoubleOptions("\nMaksimalni ugao zakretanja točkova: ");
            PromptDoubleResult pSteerResult = doc.Editor.GetDouble(pSteerOptions);
            if (pSteerResult.Status != PromptStatus.OK)
                return ObjectId.Null;
            
            double userSt = pSteerResult.Value;
            
            pDistOpts = new PromptDistanceOptions("\nUneti širinu vozila: ");
            pD1Res = doc.Editor.GetDistance(pDistOpts);
            if (pD1Res.Status != PromptStatus.OK)
                return ObjectId.Null;
            
            double userWid = pD1Res.Value;

			// Prvo vozilo je unikatno pa se menja blok ime na usersa
			string name = lastBlockName + n.ToString();
            // Only the first vehicle gets a typed name; a towed unit is named after the previous
            // block plus n.
            if (prevId == ObjectId.Null)
            {
                PromptStringOptions pStrOpts = new PromptStringOptions("\nNaziv bloka vozila: ");
                PromptResult pStrRes = doc.Editor.GetString(pStrOpts);
                if (pStrRes.Status != PromptStatus.OK) return ObjectId.Null;
                name = pStrRes.StringResult;

                pStrOpts = new PromptStringOptions("\nKratki opis vozila: ");
                pStrOpts.AllowSpaces = true;
                pStrRes = doc.Editor.GetString(pStrOpts);
                if (pStrRes.Status != PromptStatus.OK) return ObjectId.Null;
                string shopis = pStrRes.StringResult;
            }

			DocumentLock docLock = doc.LockDocument();
			BlockReference newblock1;
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    BlockTableRecord btr1 = tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;

                    BlockTable bt = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
                    TextStyleTable textable = (TextStyleTable)tr.GetObject(doc.Database.TextStyleTableId, OpenMode.ForRead);
                    // An existing name ends the method before anything is created.
                    if (bt.Has(name))
                    {
                        doc.Editor.WriteMessage("\n\nBlok sa tim imenom već postoji!!!");
                        docLock.Dispose();
                        return ObjectId.Null;
                    }

                    bt.UpgradeOpen();
                    BlockTableRecord btr = new BlockTableRecord();
                    // With the origin at the base point, inserting at basePt puts the selected
                    // geometry back where it was.
                    btr.Origin = basePt;
                    btr.Name = name;
                    bt.Add(btr);
                    tr.AddNewlyCreatedDBObject(btr, true);

                    ObjectId btrId = bt[name];

                    // The four attribute definitions are made in the current space, added to the
                    // selection and cloned with it; their tags must match the cases ReadBlockdata
                    // switches on.
                    AttributeDefinition ad = new AttributeDefinition();
                    ad.Position = basePt;
                    ad.Tag = "WHEELBASE";
                    ad.TextString = string.Format("{0:F3}", userwb);
                    ad.Prompt = "Wheelbase?: ";
                    ad.TextStyleId = textable["Standard"];
                    ad.Height = 2.0;
                    ad.Justify = AttachmentPoint.MiddleCenter;
                    ad.Invisible = true;
                    ObjectId id = btr1.AppendEntity(ad);
                    tr.AddNewlyCreatedDBObject(ad, true);
                    allobjids.Add(id);

                    // For now write attributes rgeardless weather they exist in the block
                    ad = new AttributeDefinition();
                    // Each following definition sits 3 units lower than the one before; all are
                    // invisible with height 2.
                    ad.Position = basePt.Add(new Vector3d(0, -3, 0));
                    ad.Tag = "FIXAXLE";
                    ad.TextString = string.Format("{0:F3}", fxApoint);
                    ad.Prompt = "Fix axle?: ";
                    ad.TextStyleId = textable["Standard"];
                    ad.Height = 2.0;
                    ad.Justify = AttachmentPoint.MiddleCenter;
                    ad.Invisible = true;
                    id = btr1.AppendEntity(ad);
                    tr.AddNewlyCreatedDBObject(ad, true);
                    allobjids.Add(id);

                    ad = new AttributeDefinition();
                    ad.Position = basePt.Add(new Vector3d(0, -6, 0));
                    ad.Tag = "STEERINGLOCK";
                    ad.TextString = string.Format("{0:F3}", userSt);
                    ad.Prompt = "Steering lock angle?: ";
                    ad.TextStyleId = textable["Standard"];
                    ad.Height = 2.0;
                    ad.Justify = AttachmentPoint.MiddleCenter;
                    ad.Invisible = true;
                    id = btr1.AppendEntity(ad);
                    tr.AddNewlyCreatedDBObject(ad, true);
                    allobjids.Add(id);

                    ad = new AttributeDefinition();
                    ad.Position = basePt.Add(new Vector3d(0, -9, 0));
                    ad.Tag = "WIDTH";
                    ad.TextString = string.Format("{0:F3}", userWid);
                    ad.Prompt = "Width of vehicle?: ";
                    ad.TextStyleId = textable["Standard"];
                    ad.Height = 2.0;
                    ad.Justify = AttachmentPoint.MiddleCenter;
                    ad.Invisible = true;
                    id = btr1.AppendEntity(ad);
                    tr.AddNewlyCreatedDBObject(ad, true);
                    allobjids.Add(id);

                    IdMapping map = new IdMapping();
                    // Clones geometry and attributes into the new definition; the originals are
                    // then erased, so the selection leaves the drawing and reappears as the block
                    // reference.
                    doc.Database.DeepCloneObjects(allobjids, btrId, map, false);

                    /// foreach iteracija da erase entities koji nisu attributi
                    newblock1 = new BlockReference(basePt, btrId);
                    foreach (ObjectId i in allobjids)
                    {
                        Entity toErase = tr.GetObject(i, OpenMode.ForWrite) as Entity;
                        toErase.Erase();
                    }
                    // Dodajemo reference newblock1 u idk cms
                    btr1.AppendEntity(newblock1);
                    tr.AddNewlyCreatedDBObject(newblock1, true);

                    /// Ovaj peaces of shit je dodao attr reference na dinamic block
                    if (btr.HasAttributeDefinitions)
                    {
                        // Every attribute definition in the new block gets a reference holding the
                        // value typed for its tag, with three decimals.
                        foreach (ObjectId adId in btr)
                        {
                            DBObject obj = adId.GetObject(OpenMode.ForRead);
                            if (obj.GetType() == typeof(AttributeDefinition))
                            {
                                using (AttributeReference ar = new AttributeReference())
                                {
                                    ar.SetAttributeFromBlock((AttributeDefinition)obj, newblock1.BlockTransform);
                                    switch (((AttributeDefinition)obj).Tag)
                                    {
                                        case "WHEELBASE":
                                            ar.TextString = string.Format("{0:F3}", userwb);
                                            break;
										case "FIXAXLE":
											ar.TextString = string.Format("{0:F3}", fxApoint);
											break;
										case "STEERINGLOCK":
                                            ar.TextString = string.Format("{0:F3}", userSt);
                                            break;
                                        case "WIDTH":
                                            ar.TextString = string.Format("{0:F3}", userWid);
                                            break;
                                    }

                                    newblock1.AttributeCollection.AppendAttribute(ar);
                                    tr.AddNewlyCreatedDBObject(ar, true);

                                }
                            }
                        }
                    }
                    tr.Commit();
                }
                docLock.Dispose();
			return newblock1.ObjectId;
		}

        /// <summary>
        /// Sacuvaj blok vozila u bazu u istoj putanji u kojoj je i sam ProVoz instaliran.
        /// Vadimo putanju a priori iz sistemskih.
        /// </summary>
        /// <param name="id">Id bloka</param>
        /// <param name="i">Koliko takvih blokova da napravimo</param>
        /// <returns></returns>
        public static string SaveVehicleToBase(ObjectId id, int i)
        {
        	// Writes the vehicle's block definition, and those of its numbered followers up to i,
        	// to separate DWG files. The files go to a Vehicles\Others folder under the install
        	// folder read from the current user's registry, and the method returns that folder
        	// path.
        	Document doc = Application.DocumentManager.MdiActiveDocument;
            // Do savanja fajla treba proveriti file path, evo nesto budalasto resenje, al izgleda da radi
            RegistryKey softKey = Registry.CurrentUser;
            string filePath = "";

            try
            {
                // A missing key raises an exception that is shown in an alert and leaves filePath
                // empty, so the files go to a relative Vehicles\Others path.
                filePath = (string)softKey.OpenSubKey("Software").OpenSubKey("ValnoTro").OpenSubKey("ProVoz").GetValue("InstallFolder");
            }
            catch (SystemException e)
            {
                Application.ShowAlertDialog(e.Message);
            }
            filePath += @"Vehicles\Others\";

            // Nothing is written without a block id, but the path lookup above has already run.
            if (id == ObjectId.Null) return "";

            DocumentLock docLock = doc.LockDocument();
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                BlockTableRecord btr = tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
                BlockTable bt = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
                BlockReference myblk = (BlockReference)tr.GetObject(id, OpenMode.ForRead);
                // smestiti tekuci broj u novi naziv bloka tako da ga poslednji for loop uzme evaluira kako treba i nece se dublirati prvi proverom u if-u
                string myblkname = (char.IsDigit(myblk.Name.Last()))? myblk.Name.Substring(0, myblk.Name.Length - 1) : myblk.Name;
                // A single trailing digit is dropped from the reference's name to find the base
                // definition, so references named Bus and Bus2 both use the definition Bus.
                BlockTableRecord vehicleDef = (BlockTableRecord)tr.GetObject(bt[myblkname], OpenMode.ForWrite);               
                ObjectIdCollection veh = new ObjectIdCollection();

                foreach (ObjectId elem in vehicleDef)
                {
                    veh.Add(elem);
                }
                using (Database database = new Database(true, false))
                {
                	// hajde da ne menja naziv na novom bloku
                    string blockName = (char.IsDigit(myblk.Name.Last()))? myblkname + 1.ToString() : myblk.Name;
                    // Wblock copies the definition's entities into the new database, with the
                    // definition origin as the base point.
                    doc.Database.Wblock(database, veh, vehicleDef.Origin, DuplicateRecordCloning.Ignore);
					// Prvo savanje na RegPath tj na fixed AP
                    string blockPath = filePath + blockName + ".dwg";
                    database.SaveAs(blockPath, DwgVersion.Current);
                    Application.DocumentManager.MdiActiveDocument = doc;
                    doc.Editor.WriteMessage("\nBlok sačuvan kao \"" + blockPath + "\"\n");
                }

                // For i = 3 and base Bus, this writes Bus2.dwg and Bus3.dwg from the definitions
                // Bus2 and Bus3, after Bus.dwg above; each of those definitions must exist in the
                // block table.
                for (int j = 2; j <= i; j++)
                {
                    vehicleDef = (BlockTableRecord)tr.GetObject(bt[myblkname + j.ToString()], OpenMode.ForWrite);
                    veh = new ObjectIdCollection();

                    foreach (ObjectId elem in vehicleDef)
                    {
                        veh.Add(elem);
                    }
                    using (Database database = new Database(true, false))
                    {
                        doc.Database.Wblock(database, veh, vehicleDef.Origin, DuplicateRecordCloning.Ignore);
                        string blockPath = filePath + myblkname + j.ToString() + ".dwg";
                        database.SaveAs(blockPath, DwgVersion.Current);
                        Application.DocumentManager.MdiActiveDocument = doc;
                        doc.Editor.WriteMessage("\nBlok sačuvan kao \"" + blockPath + "\"\n");
                    }
                }
                tr.Commit();

            }
            docLock.Dispose();
            return filePath;
        }

        #endregion Pomocne komande
        #endregion CommandMethods
    }
}
