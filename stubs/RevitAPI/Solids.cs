// Part of the Revit stand-in (stubs/RevitAPI): geometry objects — solids, faces, edges, meshes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewDetailLevel
    {
        Undefined = 0,
        Coarse = 1,
        Medium = 2,
        Fine = 3,
    }

    /// <summary>Параметри читання геометрії елемента.</summary>
    public class Options
    {
        /// <summary>Лише з true грані отримують Reference.</summary>
        public bool ComputeReferences { get; set; }

        /// <summary>Undefined читається як Medium.</summary>
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
    }

    public abstract class GeometryObject
    {
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> _objects;

        internal GeometryElement(IEnumerable<GeometryObject> objects)
        {
            _objects = objects.ToList();
        }

        public IEnumerator<GeometryObject> GetEnumerator() => _objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Геометрія символу, поставлена перетворенням Transform.</summary>
    public class GeometryInstance : GeometryObject
    {
        private readonly GeometryElement _symbol;

        internal GeometryInstance(GeometryElement symbol, Transform transform)
        {
            _symbol = symbol;
            Transform = transform;
        }

        public Transform Transform { get; }

        public GeometryElement GetSymbolGeometry() => _symbol;

        /// <summary>Геометрія символу, перенесена перетворенням екземпляра (тіла; решта — як є).</summary>
        public GeometryElement GetInstanceGeometry()
        {
            return new GeometryElement(_symbol.Select(o => o is Solid s ? s.Transformed(Transform)
                : o is GeometryInstance g ? new GeometryInstance(g._symbol, Transform * g.Transform) : o));
        }
    }

    /// <summary>Посилання на грань елемента.</summary>
    public class Reference
    {
        internal Reference(ElementId elementId, Face face)
        {
            ElementId = elementId;
            Face = face;
        }

        public ElementId ElementId { get; }
        internal Face Face { get; }
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
    }

    /// <summary>Сітка: лише її вершини.</summary>
    public class Mesh : GeometryObject
    {
        internal Mesh(IEnumerable<XYZ> vertices)
        {
            Vertices = vertices.ToList().AsReadOnly();
        }

        public IList<XYZ> Vertices { get; }
    }

    /// <summary>Ребро тіла; одне й те саме ребро належить обом сусіднім граням.</summary>
    public class Edge : GeometryObject
    {
        private readonly Curve _curve;

        internal Edge(Curve curve)
        {
            _curve = curve;
        }

        public Curve AsCurve() => _curve;
        public double ApproximateLength => _curve.Length;
        public IList<XYZ> Tessellate() => _curve.Tessellate();
    }

    public class EdgeArray : ApiArray<Edge>
    {
        public EdgeArray() { }

        internal EdgeArray(IEnumerable<Edge> edges) : base(edges) { }
    }

    public class EdgeArrayArray : ApiArray<EdgeArray>
    {
        public EdgeArrayArray() { }

        internal EdgeArrayArray(IEnumerable<EdgeArray> loops) : base(loops) { }
    }

    public class FaceArray : ApiArray<Face>
    {
        public FaceArray() { }

        internal FaceArray(IEnumerable<Face> faces) : base(faces) { }
    }

    /// <summary>Грань: петлі ребер і точки на поверхні для тріангуляції.</summary>
    public abstract class Face : GeometryObject
    {
        /// <summary>Точки на поверхні для заданої кількості кроків на повне коло.</summary>
        private Func<int, IEnumerable<XYZ>> _surface;

        internal Face(IEnumerable<IEnumerable<Edge>> loops, Func<int, IEnumerable<XYZ>> surface)
        {
            EdgeLoops = new EdgeArrayArray(loops.Select(l => new EdgeArray(l)));
            _surface = surface;
        }

        public EdgeArrayArray EdgeLoops { get; private set; }
        public Reference Reference { get; private set; }

        public Mesh Triangulate() => Triangulate(0.5);

        /// <summary>Вершини на грані: точки її меж (дуги — тим густіше, що більший levelOfDetail 0…1) і точки поверхні.</summary>
        public Mesh Triangulate(double levelOfDetail)
        {
            int perCircle = 24 + (int)(96 * Math.Max(0, Math.Min(1, levelOfDetail)));
            IEnumerable<XYZ> boundary = EdgeLoops.SelectMany(l => l).SelectMany(e => e.AsCurve().Points(perCircle));
            return new Mesh(_surface == null ? boundary : boundary.Concat(_surface(perCircle)));
        }

        /// <summary>Копія грані з посиланням на неї від елемента.</summary>
        internal Face WithReference(ElementId owner)
        {
            Face copy = (Face)MemberwiseClone();
            copy.Reference = new Reference(owner, copy);
            return copy;
        }

        /// <summary>Копія, перенесена перетворенням; ребра беруться зі спільної таблиці, щоб сусіди й далі їх ділили.</summary>
        internal virtual Face Transformed(Transform t, Func<Edge, Edge> edge)
        {
            Face copy = (Face)MemberwiseClone();
            copy.EdgeLoops = new EdgeArrayArray(EdgeLoops.Select(l => new EdgeArray(l.Select(edge))));
            Func<int, IEnumerable<XYZ>> surface = _surface;
            copy._surface = surface == null ? null : n => surface(n).Select(t.OfPoint);
            copy.Reference = null;
            return copy;
        }
    }

    /// <summary>Плоска грань; перша петля — зовнішня (найбільша площа), решта — отвори.</summary>
    public class PlanarFace : Face
    {
        internal PlanarFace(XYZ normal, IEnumerable<IEnumerable<Edge>> loops)
            : base(Outer(normal, loops), null)
        {
            FaceNormal = normal.Normalize();
            Origin = EdgeLoops[0][0].AsCurve().GetEndPoint(0);
        }

        public XYZ FaceNormal { get; private set; }
        public XYZ Origin { get; private set; }
        public XYZ XVector => Plane.AnyPerpendicular(FaceNormal);
        public XYZ YVector => FaceNormal.CrossProduct(XVector);

        internal override Face Transformed(Transform t, Func<Edge, Edge> edge)
        {
            PlanarFace copy = (PlanarFace)base.Transformed(t, edge);
            copy.FaceNormal = t.OfVector(FaceNormal).Normalize();
            copy.Origin = t.OfPoint(Origin);
            return copy;
        }

        private static IEnumerable<IEnumerable<Edge>> Outer(XYZ normal, IEnumerable<IEnumerable<Edge>> loops)
        {
            XYZ n = normal.Normalize(), x = Plane.AnyPerpendicular(n), y = n.CrossProduct(x);
            return loops.Select(l => l.ToList()).OrderByDescending(l => Math.Abs(Areas.Loop(l.Select(e => e.AsCurve()), XYZ.Zero, x, y, out _))).ToList();
        }
    }

    /// <summary>Бічна грань видавлювання по дузі.</summary>
    public class CylindricalFace : Face
    {
        internal CylindricalFace(IEnumerable<IEnumerable<Edge>> loops, Func<int, IEnumerable<XYZ>> surface) : base(loops, surface) { }
    }

    /// <summary>Грань, описана кривою профілю при обертанні навколо осі.</summary>
    public class RevolvedFace : Face
    {
        internal RevolvedFace(IEnumerable<IEnumerable<Edge>> loops, Func<int, IEnumerable<XYZ>> surface) : base(loops, surface) { }
    }

    /// <summary>Тіло: грані зі спільними ребрами й обсяг.</summary>
    public class Solid : GeometryObject
    {
        private readonly List<Face> _faces;

        internal Solid(IEnumerable<Face> faces, double volume)
        {
            _faces = faces.ToList();
            Volume = volume;
        }

        public FaceArray Faces => new FaceArray(_faces);
        public EdgeArray Edges => new EdgeArray(_faces.SelectMany(f => f.EdgeLoops).SelectMany(l => l).Distinct());
        public double Volume { get; }

        /// <summary>Власна осьова обгортка: вершини тріангуляції граней і крайні точки дугових ребер.</summary>
        public BoundingBoxXYZ GetBoundingBox()
        {
            List<XYZ> points = _faces.SelectMany(f => f.Triangulate(1.0).Vertices).ToList();
            foreach (Edge e in Edges)
            {
                if (e.AsCurve() is Arc a)
                {
                    foreach (XYZ axis in new[] { XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ })
                    {
                        double k = Math.Atan2(a.YDirection.DotProduct(axis), a.XDirection.DotProduct(axis));
                        points.AddRange(new[] { k, k + Math.PI }.Select(a.Point).Where(p => a.Project(p).Distance < 1e-9));
                    }
                }
            }
            if (points.Count == 0)
            {
                return new BoundingBoxXYZ();
            }
            return new BoundingBoxXYZ
            {
                Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)),
            };
        }

        /// <summary>Те саме тіло, чиї грані мають посилання від елемента owner.</summary>
        internal Solid WithReferences(ElementId owner) => new Solid(_faces.Select(f => f.WithReference(owner)), Volume);

        internal Solid Transformed(Transform t)
        {
            Dictionary<Edge, Edge> moved = new Dictionary<Edge, Edge>();
            Func<Edge, Edge> edge = e => moved.TryGetValue(e, out Edge m) ? m : moved[e] = new Edge(e.AsCurve().CreateTransformed(t));
            return new Solid(_faces.Select(f => f.Transformed(t, edge)), Volume * Math.Abs(t.Determinant));
        }
    }
}
