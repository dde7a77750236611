// Part of the Revit stand-in (stubs/RevitAPI): forms (extrusion, revolution, free form), tessellated shapes,
// the family item factory and symbolic curves. A form's solid is computed from its current curves and offsets.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    using RevitArgument = Autodesk.Revit.Exceptions.ArgumentException;
    using RevitInvalid = Autodesk.Revit.Exceptions.InvalidOperationException;

    public enum FamilyElementVisibilityType { Model = 0, ViewSpecific = 1 }

    /// <summary>
    /// Holds only the coarse, medium and fine switches, whereas Revit's FamilyElementVisibility
    /// also has the view-direction switches (front/back, left/right, plan/RCP cut, top/bottom) that
    /// this stub lacks.
    /// </summary>
    public class FamilyElementVisibility
    {
        public FamilyElementVisibility(FamilyElementVisibilityType type) { VisibilityType = type; }

        public FamilyElementVisibilityType VisibilityType { get; }
        public bool IsShownInCoarse { get; set; } = true;
        public bool IsShownInMedium { get; set; } = true;
        public bool IsShownInFine { get; set; } = true;

        internal FamilyElementVisibility Copy() => new FamilyElementVisibility(VisibilityType)
            { IsShownInCoarse = IsShownInCoarse, IsShownInMedium = IsShownInMedium, IsShownInFine = IsShownInFine };

        internal bool Shows(ViewDetailLevel level) =>
            level == ViewDetailLevel.Coarse ? IsShownInCoarse : level == ViewDetailLevel.Fine ? IsShownInFine : IsShownInMedium;
    }

    /// <summary>Форма сімейства: тіло, видимість за рівнем деталізації, параметри матеріалу й видимості.</summary>
    public abstract class GenericForm : Element
    {
        private FamilyElementVisibility _visibility = new FamilyElementVisibility(FamilyElementVisibilityType.Model);

        internal GenericForm(bool isSolid)
        {
            IsSolid = isSolid;
            AddParameter(BuiltInParameter.MATERIAL_ID_PARAM, StorageType.ElementId);
            AddParameter(BuiltInParameter.IS_VISIBLE_PARAM, StorageType.Integer).Seed(1);
        }

        public bool IsSolid { get; }

        public FamilyElementVisibility GetVisibility() => _visibility.Copy();

        public void SetVisibility(FamilyElementVisibility visibility)
        {
            if (visibility == null) throw new ArgumentNullException(nameof(visibility));
            if (visibility.VisibilityType != FamilyElementVisibilityType.Model) throw new RevitArgument("форма приймає лише видимість типу Model");
            FamilyElementVisibility old = _visibility;
            Document.Change(() => _visibility = old);
            _visibility = visibility.Copy();
        }

        /// <summary>Тіло з теперішніх кривих; порожньо, якщо на цьому рівні деталізації форма схована.</summary>
        public override GeometryElement get_Geometry(Options options)
        {
            options = options ?? new Options();
            if (!_visibility.Shows(options.DetailLevel)) return new GeometryElement(new GeometryObject[0]);
            Solid solid = MakeSolid();
            return new GeometryElement(new GeometryObject[] { options.ComputeReferences ? solid.WithReferences(Id) : solid });
        }

        internal abstract Solid MakeSolid();
    }

    /// <summary>Видавлювання профілю вздовж нормалі площини ескізу від StartOffset до EndOffset.</summary>
    public class Extrusion : GenericForm
    {
        private readonly Profile _profile;
        private double _start, _end;

        internal Extrusion(bool isSolid, Profile profile, double end) : base(isSolid) { _profile = profile; _end = end; }

        public double StartOffset
        {
            get => _start;
            set { Check(value, _end); double old = _start; Document.Change(() => _start = old); _start = value; }
        }

        public double EndOffset
        {
            get => _end;
            set { Check(_start, value); double old = _end; Document.Change(() => _end = old); _end = value; }
        }

        internal override Solid MakeSolid() => _profile.Extrude(_start, _end);

        internal static void Check(double start, double end)
        {
            if (Math.Abs(end - start) < 1e-9) throw new RevitArgument("початок і кінець видавлювання збігаються");
        }
    }

    /// <summary>Профіль, повернутий навколо осі від StartAngle до EndAngle.</summary>
    public class Revolution : GenericForm
    {
        private readonly Profile _profile;
        private readonly Line _axis;

        internal Revolution(bool isSolid, Profile profile, Line axis, double startAngle, double endAngle) : base(isSolid)
        {
            _profile = profile;
            _axis = axis;
            StartAngle = startAngle;
            EndAngle = endAngle;
        }

        /// <summary>
        /// In this stub, both angles are read-only and fixed when the element is created, whereas
        /// Revit's Revolution lets StartAngle and EndAngle be set afterwards.
        /// </summary>
        public double StartAngle { get; }
        public double EndAngle { get; }

        internal override Solid MakeSolid() => _profile.Revolve(_axis, StartAngle, EndAngle);
    }

    /// <summary>Форма з готового тіла.</summary>
    public class FreeFormElement : GenericForm
    {
        private readonly Solid _solid;
        private FreeFormElement(Solid solid) : base(true) { _solid = solid; }

        public static FreeFormElement Create(Document document, Solid solid) =>
            solid == null || solid.Faces.Size == 0 ? throw new RevitArgument("тіло для вільної форми порожнє") : document.Add(new FreeFormElement(solid));

        internal override Solid MakeSolid() => _solid;
    }

    /// <summary>Символьна крива на площині ескізу (лінія плану).</summary>
    public class SymbolicCurve : Element
    {
        internal SymbolicCurve(Curve curve, SketchPlane sketchPlane) { GeometryCurve = curve; SketchPlane = sketchPlane; }

        public Curve GeometryCurve { get; }
        public SketchPlane SketchPlane { get; }

        /// <summary>Чи має other у тій самій площині спільний з цією кривою відтинок.</summary>
        internal bool Overlaps(Curve other, Plane plane)
        {
            Plane mine = SketchPlane.GetPlane();
            if (Math.Abs(Math.Abs(mine.Normal.DotProduct(plane.Normal)) - 1) > 1e-9 || Math.Abs(mine.SignedDistance(plane.Origin)) > 1e-6) return false;
            if (GeometryCurve is Line a && other is Line b)
            {
                XYZ d = a.Direction, off = b.Origin - a.Origin;
                if (Math.Abs(Math.Abs(d.DotProduct(b.Direction)) - 1) > 1e-9 || (off - d * off.DotProduct(d)).GetLength() > 1e-6) return false;
                double t0 = off.DotProduct(d), t1 = (b.GetEndPoint(1) - a.Origin).DotProduct(d);
                return Math.Min(a.Length, Math.Max(t0, t1)) - Math.Max(0, Math.Min(t0, t1)) > 1e-6;
            }
            // Інакше: два сусідні зразки other і точка між ними лежать на цій кривій.
            Func<double, bool> on = t => GeometryCurve.Project(other.At(t)).Distance < 1e-6;
            return Enumerable.Range(0, 64).Any(i => on(i / 64.0) && on((i + 0.5) / 64) && on((i + 1) / 64.0));
        }
    }

    public enum TessellatedShapeBuilderTarget { AnyGeometry = 0, Solid = 1, Mesh = 2 }
    public enum TessellatedShapeBuilderFallback { Mesh = 0, Abort = 1 }
    public enum TessellatedShapeBuilderOutcome { Nothing = 0, Mesh = 1, Solid = 2, SolidOrMesh = 3 }

    /// <summary>Плоский многокутник для TessellatedShapeBuilder.</summary>
    public class TessellatedFace
    {
        public TessellatedFace(IList<XYZ> outerLoopVertices, ElementId materialId)
        {
            if (outerLoopVertices == null || outerLoopVertices.Count < 3) throw new RevitArgument("грань має менше трьох вершин");
            Vertices = outerLoopVertices.ToList();
            MaterialId = materialId;
        }

        public ElementId MaterialId { get; }
        internal List<XYZ> Vertices { get; }
    }

    public class TessellatedShapeBuilderResult
    {
        private readonly List<GeometryObject> _objects;
        internal TessellatedShapeBuilderResult(TessellatedShapeBuilderOutcome outcome, params GeometryObject[] objects) { Outcome = outcome; _objects = objects.ToList(); }

        public TessellatedShapeBuilderOutcome Outcome { get; }
        public IList<GeometryObject> GetGeometricalObjects() => _objects.ToList();
    }

    /// <summary>Замкнена, узгоджено орієнтована сітка дає Solid, інша — Mesh (або нічого).</summary>
    public class TessellatedShapeBuilder
    {
        private readonly List<List<XYZ>> _faces = new List<List<XYZ>>();
        private bool _open;
        private TessellatedShapeBuilderResult _result;

        public TessellatedShapeBuilderTarget Target { get; set; } = TessellatedShapeBuilderTarget.AnyGeometry;
        public TessellatedShapeBuilderFallback Fallback { get; set; } = TessellatedShapeBuilderFallback.Mesh;

        /// <summary>
        /// This stub ignores the isSolid argument and only records that a set is open; in Revit it
        /// states whether the face set is meant to form a closed solid.
        /// </summary>
        public void OpenConnectedFaceSet(bool isSolid)
        {
            if (_open) throw new RevitInvalid("набір граней уже відкритий");
            _open = true;
        }

        public void AddFace(TessellatedFace face)
        {
            if (!_open) throw new RevitInvalid("набір граней не відкритий");
            _faces.Add(face.Vertices);
        }

        public void CloseConnectedFaceSet()
        {
            if (!_open) throw new RevitInvalid("набір граней не відкритий");
            _open = false;
        }

        public void Build()
        {
            if (_open) throw new RevitInvalid("набір граней не закритий");
            var vertices = new List<XYZ>();
            Func<XYZ, int> index = p =>
            {
                int i = vertices.FindIndex(v => v.IsAlmostEqualTo(p, 1e-9));
                if (i >= 0) return i;
                vertices.Add(p);
                return vertices.Count - 1;
            };
            List<List<int>> faces = _faces.Select(f => f.Select(index).ToList()).ToList();
            Solid solid = Target != TessellatedShapeBuilderTarget.Mesh && faces.Count > 0 && Closed(faces) ? MakeSolid(vertices, faces) : null;
            _result = solid != null ? new TessellatedShapeBuilderResult(TessellatedShapeBuilderOutcome.Solid, solid)
                : Target == TessellatedShapeBuilderTarget.Mesh || Fallback == TessellatedShapeBuilderFallback.Mesh ? new TessellatedShapeBuilderResult(TessellatedShapeBuilderOutcome.Mesh, new Mesh(vertices))
                : new TessellatedShapeBuilderResult(TessellatedShapeBuilderOutcome.Nothing);
        }

        public TessellatedShapeBuilderResult GetBuildResult() => _result ?? throw new RevitInvalid("Build ще не викликано");

        /// <summary>Кожне ребро — у двох гранях, у протилежних напрямках.</summary>
        private static bool Closed(List<List<int>> faces)
        {
            var directed = new Dictionary<Tuple<int, int>, int>();
            foreach (List<int> f in faces)
                for (int i = 0; i < f.Count; i++)
                {
                    var e = Tuple.Create(f[i], f[(i + 1) % f.Count]);
                    if (e.Item1 == e.Item2) return false;
                    directed[e] = directed.TryGetValue(e, out int n) ? n + 1 : 1;
                }
            return directed.All(e => e.Value == 1 && directed.ContainsKey(Tuple.Create(e.Key.Item2, e.Key.Item1)));
        }

        /// <summary>Обсяг за Остроградським–Гауссом; від'ємний — грані перевертаються назовні.</summary>
        private static Solid MakeSolid(List<XYZ> v, List<List<int>> faces)
        {
            double volume = faces.Sum(f => Enumerable.Range(1, f.Count - 2).Sum(i => v[f[0]].DotProduct(v[f[i]].CrossProduct(v[f[i + 1]])))) / 6;
            if (Math.Abs(volume) < 1e-12) return null;
            if (volume < 0) faces = faces.Select(f => Enumerable.Reverse(f).ToList()).ToList();
            var edges = new Dictionary<Tuple<int, int>, Edge>();
            Func<int, int, Edge> edge = (a, b) =>
            {
                var key = Tuple.Create(Math.Min(a, b), Math.Max(a, b));
                return edges.TryGetValue(key, out Edge e) ? e : edges[key] = new Edge(Line.CreateBound(v[a], v[b]));
            };
            var result = new List<Face>();
            foreach (List<int> f in faces)
            {
                IEnumerable<int> at = Enumerable.Range(0, f.Count);
                // Нормаль Ньюела многокутника.
                XYZ normal = at.Aggregate(XYZ.Zero, (s, i) => s + v[f[i]].CrossProduct(v[f[(i + 1) % f.Count]]));
                if (normal.IsZeroLength()) return null;
                result.Add(new PlanarFace(normal, new[] { at.Select(i => edge(f[i], f[(i + 1) % f.Count])).ToList() }));
            }
            return new Solid(result, Math.Abs(volume));
        }
    }

    /// <summary>Петлі профілю: площі, центри ваги, вкладеність (парна глибина — контур, непарна — отвір).</summary>
    internal sealed class Profile
    {
        private readonly Plane _plane;
        private readonly List<List<Curve>> _loops;
        private readonly List<List<XYZ>> _polygons;
        private readonly double[] _area;
        private readonly XYZ[] _centroid;
        private readonly int[] _depth;

        internal Profile(CurveArrArray profile, Plane plane)
        {
            _plane = plane;
            _loops = (profile ?? new CurveArrArray()).Select(l => l.ToList()).Where(l => l.Count > 0).ToList();
            if (_loops.Count == 0) throw new RevitArgument("профіль порожній");
            foreach (List<Curve> loop in _loops)
                for (int k = 0; k < loop.Count; k++)
                {
                    if (!loop[k].GetEndPoint(1).IsAlmostEqualTo(loop[(k + 1) % loop.Count].GetEndPoint(0), 1e-6)) throw new RevitArgument("петля профілю не замкнена");
                    if (loop[k].Points(24).Any(p => Math.Abs(plane.SignedDistance(p)) > 1e-6)) throw new RevitArgument("крива профілю не лежить у площині ескізу");
                }
            _polygons = _loops.Select(l => l.SelectMany(c => c.Points(96)).ToList()).ToList();
            _area = new double[_loops.Count];
            _centroid = new XYZ[_loops.Count];
            for (int i = 0; i < _loops.Count; i++) _area[i] = Areas.Loop(_loops[i], plane.Origin, plane.XVec, plane.YVec, out _centroid[i]);
            _depth = Enumerable.Range(0, _loops.Count).Select(i => Enumerable.Range(0, _loops.Count).Count(j => j != i && Inside(i, j))).ToArray();
        }

        /// <summary>Площа профілю: контури мінус отвори.</summary>
        internal double Area => Enumerable.Range(0, _loops.Count).Sum(Weight);
        internal XYZ Centroid => Enumerable.Range(0, _loops.Count).Aggregate(XYZ.Zero, (s, i) => s + _centroid[i] * Weight(i)) / Area;

        /// <summary>Вісь має лежати в площині ескізу, а профіль — з одного її боку.</summary>
        internal void CheckAxis(Line axis)
        {
            if (axis == null || Math.Abs(axis.Direction.DotProduct(_plane.Normal)) > 1e-6 || Math.Abs(_plane.SignedDistance(axis.Origin)) > 1e-6)
                throw new RevitArgument("вісь обертання не лежить у площині ескізу");
            XYZ across = _plane.Normal.CrossProduct(axis.Direction);
            List<double> sides = _polygons.SelectMany(p => p).Select(p => (p - axis.Origin).DotProduct(across)).ToList();
            if (sides.Any(s => s > 1e-9) && sides.Any(s => s < -1e-9)) throw new RevitArgument("профіль перетинає вісь обертання");
        }

        /// <summary>Торці з нормалями ∓n, бічна грань на кожну криву; обсяг = площа × товщина.</summary>
        internal Solid Extrude(double start, double end)
        {
            XYZ n = _plane.Normal;
            double lo = Math.Min(start, end), hi = Math.Max(start, end);
            Transform down = Transform.CreateTranslation(n * lo), up = Transform.CreateTranslation(n * hi);
            List<List<Edge>> bottom = Map(c => new Edge(c.CreateTransformed(down))), top = Map(c => new Edge(c.CreateTransformed(up)));
            List<List<Edge>> side = Map(c => new Edge(Line.CreateBound(down.OfPoint(c.GetEndPoint(0)), up.OfPoint(c.GetEndPoint(0)))));
            var faces = new List<Face>();
            foreach (List<int> cap in Caps())
            {
                faces.Add(new PlanarFace(-n, cap.Select(i => bottom[i])));
                faces.Add(new PlanarFace(n, cap.Select(i => top[i])));
            }
            for (int i = 0; i < _loops.Count; i++)
                for (int k = 0; k < _loops[i].Count; k++)
                {
                    Curve c = _loops[i][k];
                    Edge[] loop = { bottom[i][k], side[i][(k + 1) % _loops[i].Count], top[i][k], side[i][k] };
                    faces.Add(c is Line line ? new PlanarFace(Outward(i, line.Direction), new[] { loop })
                        : new CylindricalFace(new[] { loop }, per => Enumerable.Range(0, 5).SelectMany(h => c.Points(per).Select(p => p + n * (lo + (hi - lo) * h / 4)))));
                }
            return new Solid(faces, Area * (hi - lo));
        }

        /// <summary>Грань на кожну криву (відрізок поперек осі — плоска), торці при куті до 2π; обсяг — за Паппом–Гульдіном.</summary>
        internal Solid Revolve(Line axis, double startAngle, double endAngle)
        {
            XYZ k = axis.Direction, o = axis.Origin;
            double a0 = Math.Min(startAngle, endAngle), sweep = Math.Min(2 * Math.PI, Math.Abs(endAngle - startAngle));
            bool full = sweep >= 2 * Math.PI - 1e-9;
            Func<double, Transform> turn = a => Transform.CreateRotationAtPoint(k, a, o);
            Transform first = turn(a0), last = turn(a0 + sweep);
            Func<XYZ, XYZ> foot = p => o + k * (p - o).DotProduct(k);
            // Коло чи дуга, які описує вершина профілю; вершина на осі — null.
            Func<XYZ, Edge> circle = p =>
            {
                XYZ c = foot(p), x = first.OfVector(p - c).Normalize();
                return p.DistanceTo(c) < 1e-9 ? null : new Edge(new Arc(c, p.DistanceTo(c), x, k.CrossProduct(x), 0, sweep, !full));
            };
            List<List<Edge>> starts = Map(c => new Edge(c.CreateTransformed(first)));
            List<List<Edge>> ends = full ? starts : Map(c => new Edge(c.CreateTransformed(last)));
            List<List<Edge>> circles = Map(c => circle(c.GetEndPoint(0)));
            var faces = new List<Face>();
            for (int i = 0; i < _loops.Count; i++)
                for (int j = 0; j < _loops[i].Count; j++)
                {
                    Curve c = _loops[i][j];
                    if (c.Points(16).All(p => p.DistanceTo(foot(p)) < 1e-9)) continue;
                    Edge s = circles[i][j], e = circles[i][(j + 1) % _loops[i].Count];
                    List<List<Edge>> loops = full
                        ? new[] { s, e }.Where(x => x != null).Select(x => new List<Edge> { x }).ToList()
                        : new List<List<Edge>> { new[] { starts[i][j], e, ends[i][j], s }.Where(x => x != null).ToList() };
                    faces.Add(c is Line line && Math.Abs(line.Direction.DotProduct(k)) < 1e-9 ? new PlanarFace(Outward(i, line.Direction), loops)
                        : new RevolvedFace(loops, per =>
                        {
                            int steps = Math.Max(2, (int)Math.Ceiling(sweep / (2 * Math.PI) * per));
                            return Enumerable.Range(0, steps + 1).SelectMany(n => c.Points(per).Select(turn(a0 + sweep * n / steps).OfPoint));
                        }));
                }
            XYZ g = Centroid;
            if (!full)
            {
                // m — напрямок обертання: початковий торець дивиться проти нього, кінцевий — за ним.
                XYZ m = k.CrossProduct(g - foot(g)).Normalize();
                foreach (List<int> cap in Caps())
                {
                    faces.Add(new PlanarFace(-first.OfVector(m), cap.Select(i => starts[i])));
                    faces.Add(new PlanarFace(last.OfVector(m), cap.Select(i => ends[i])));
                }
            }
            return new Solid(faces, Area * g.DistanceTo(foot(g)) * sweep);
        }

        private double Weight(int i) => (_depth[i] % 2 == 0 ? 1 : -1) * Math.Abs(_area[i]);

        /// <summary>Зовнішня нормаль у площині ескізу до кривої петлі i з дотичною tangent.</summary>
        private XYZ Outward(int i, XYZ tangent) => tangent.CrossProduct(_plane.Normal) * ((_depth[i] % 2 == 0 ? 1 : -1) * Math.Sign(_area[i]));

        /// <summary>Чи лежить петля i всередині петлі j.</summary>
        private bool Inside(int i, int j) => Areas.Inside(_loops[i][0].At(0.5), _polygons[j], _plane.XVec, _plane.YVec);

        /// <summary>Торці: кожен контур з отворами, що лежать безпосередньо в ньому.</summary>
        private IEnumerable<List<int>> Caps() => Enumerable.Range(0, _loops.Count).Where(i => _depth[i] % 2 == 0)
            .Select(i => new[] { i }.Concat(Enumerable.Range(0, _loops.Count).Where(j => _depth[j] == _depth[i] + 1 && Inside(j, i))).ToList());

        private List<List<Edge>> Map(Func<Curve, Edge> make) => _loops.Select(l => l.Select(make).ToList()).ToList();
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;
    using RevitArgument = Autodesk.Revit.Exceptions.ArgumentException;

    /// <summary>Елементи сімейства: видавлювання, обертання, символьні криві.</summary>
    public class FamilyItemFactory
    {
        private readonly Autodesk.Revit.DB.Document _document;
        internal FamilyItemFactory(Autodesk.Revit.DB.Document document) { _document = document; }

        public Extrusion NewExtrusion(bool isSolid, CurveArrArray profile, SketchPlane sketchPlane, double end)
        {
            Extrusion.Check(0, end);
            return _document.Add(new Extrusion(isSolid, new Profile(profile, (sketchPlane ?? throw new ArgumentNullException(nameof(sketchPlane))).GetPlane()), end));
        }

        public Revolution NewRevolution(bool isSolid, CurveArrArray profile, SketchPlane sketchPlane, Line axis, double startAngle, double endAngle)
        {
            var shape = new Profile(profile, (sketchPlane ?? throw new ArgumentNullException(nameof(sketchPlane))).GetPlane());
            shape.CheckAxis(axis);
            if (Math.Abs(endAngle - startAngle) < 1e-9) throw new RevitArgument("кут обертання нульовий");
            return _document.Add(new Revolution(isSolid, shape, axis, startAngle, endAngle));
        }

        /// <summary>Крива, що перекриває вже накреслену в тій самій площині, дає документу попередження.</summary>
        public SymbolicCurve NewSymbolicCurve(Curve curve, SketchPlane sketchPlane)
        {
            if (curve == null || sketchPlane == null) throw new ArgumentNullException(curve == null ? nameof(curve) : nameof(sketchPlane));
            Plane plane = sketchPlane.GetPlane();
            if (curve.Points(24).Any(p => Math.Abs(plane.SignedDistance(p)) > 1e-6)) throw new RevitArgument("крива не лежить у площині ескізу");
            bool overlaps = _document.Elements.OfType<SymbolicCurve>().Any(s => s.Overlaps(curve, plane));
            SymbolicCurve added = _document.Add(new SymbolicCurve(curve, sketchPlane));
            if (overlaps) _document.PostWarning("Highlighted lines overlap. Lines may not form closed loops.");
            return added;
        }
    }
}
