// Part of the Revit stand-in (stubs/RevitAPI): geometry objects — solids, faces, edges, meshes, references.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewDetailLevel { Undefined = 0, Coarse = 1, Medium = 2, Fine = 3 }

    public class Options
    {
        /// <summary>Лише з true грані мають Reference.</summary>
        public bool ComputeReferences { get; set; }
        /// <summary>Undefined читається як Medium.</summary>
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
    }

    public abstract class GeometryObject { }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> _objects;
        internal GeometryElement(IEnumerable<GeometryObject> objects) { _objects = objects.ToList(); }

        public IEnumerator<GeometryObject> GetEnumerator() => _objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Геометрія екземпляра, уже поставлена на місце.</summary>
    public class GeometryInstance : GeometryObject
    {
        private readonly GeometryElement _placed;
        internal GeometryInstance(GeometryElement placed) { _placed = placed; }

        public GeometryElement GetInstanceGeometry() => _placed;
    }

    /// <summary>Посилання на грань елемента.</summary>
    public class Reference
    {
        internal Reference(ElementId elementId, Face face) { ElementId = elementId; Face = face; }
        public ElementId ElementId { get; }
        internal Face Face { get; }
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
    }

    /// <summary>Сітка; стенд-ін тримає лише її вершини.</summary>
    public class Mesh : GeometryObject
    {
        /// <summary>
        /// Unlike Revit's Mesh, which carries triangles and normals, this stub keeps only a list of
        /// points, so Triangulate returns sampled boundary and surface points rather than
        /// triangles.
        /// </summary>
        internal Mesh(IEnumerable<XYZ> vertices) { Vertices = vertices.ToList().AsReadOnly(); }
        public IList<XYZ> Vertices { get; }
    }

    /// <summary>Ребро тіла; сусідні грані ділять один об'єкт ребра.</summary>
    public class Edge : GeometryObject
    {
        private readonly Curve _curve;
        internal Edge(Curve curve) { _curve = curve; }

        public Curve AsCurve() => _curve;
        public double ApproximateLength => _curve.Length;
    }

    public class EdgeArray : ApiArray<Edge> { internal EdgeArray(IEnumerable<Edge> edges) : base(edges) { } }
    public class EdgeArrayArray : ApiArray<EdgeArray> { internal EdgeArrayArray(IEnumerable<EdgeArray> loops) : base(loops) { } }
    public class FaceArray : ApiArray<Face> { internal FaceArray(IEnumerable<Face> faces) : base(faces) { } }

    /// <summary>Грань: петлі ребер і (для кривих граней) точки поверхні для тріангуляції.</summary>
    public abstract class Face : GeometryObject
    {
        /// <summary>Точки поверхні за кроками на коло; null — досить меж.</summary>
        private readonly Func<int, IEnumerable<XYZ>> _surface;

        internal Face(IEnumerable<IEnumerable<Edge>> loops, Func<int, IEnumerable<XYZ>> surface)
        {
            EdgeLoops = new EdgeArrayArray(loops.Select(l => new EdgeArray(l)));
            _surface = surface;
        }

        public EdgeArrayArray EdgeLoops { get; }
        public Reference Reference { get; private set; }

        /// <summary>Точки меж (дуги тим густіше, що ближче levelOfDetail до 1) і поверхні.</summary>
        public Mesh Triangulate(double levelOfDetail)
        {
            int perCircle = 24 + (int)(96 * Math.Max(0, Math.Min(1, levelOfDetail)));
            IEnumerable<XYZ> boundary = EdgeLoops.SelectMany(l => l).SelectMany(e => e.AsCurve().Points(perCircle));
            return new Mesh(_surface == null ? boundary : boundary.Concat(_surface(perCircle)));
        }

        internal Face WithReference(ElementId owner)
        {
            var copy = (Face)MemberwiseClone();
            copy.Reference = new Reference(owner, copy);
            return copy;
        }
    }

    /// <summary>Плоска грань; перша петля — зовнішня (найбільша площа), решта — отвори.</summary>
    public class PlanarFace : Face
    {
        /// <summary>
        /// Revit does not promise that the outer loop comes first in EdgeLoops; this stub sorts the
        /// loops by enclosed area, so index 0 is always the largest one.
        /// </summary>
        internal PlanarFace(XYZ normal, IEnumerable<IEnumerable<Edge>> loops) : base(OuterFirst(normal, loops), null)
        {
            FaceNormal = normal.Normalize();
            Origin = EdgeLoops[0][0].AsCurve().GetEndPoint(0);
        }

        public XYZ FaceNormal { get; }
        public XYZ Origin { get; }
        /// <summary>
        /// XVector here depends only on the normal, so it need not match the in-plane direction
        /// Revit reports for the same face.
        /// </summary>
        public XYZ XVector => Plane.AnyPerpendicular(FaceNormal);
        public XYZ YVector => FaceNormal.CrossProduct(XVector);

        private static IEnumerable<IEnumerable<Edge>> OuterFirst(XYZ normal, IEnumerable<IEnumerable<Edge>> loops)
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

    /// <summary>Поверхня, яку описує крива профілю при обертанні.</summary>
    public class RevolvedFace : Face
    {
        internal RevolvedFace(IEnumerable<IEnumerable<Edge>> loops, Func<int, IEnumerable<XYZ>> surface) : base(loops, surface) { }
    }

    /// <summary>Тіло: грані зі спільними ребрами й обсяг.</summary>
    public class Solid : GeometryObject
    {
        private readonly List<Face> _faces;
        internal Solid(IEnumerable<Face> faces, double volume) { _faces = faces.ToList(); Volume = volume; }

        public FaceArray Faces => new FaceArray(_faces);
        public EdgeArray Edges => new EdgeArray(_faces.SelectMany(f => f.EdgeLoops).SelectMany(l => l).Distinct());
        public double Volume { get; }

        /// <summary>Осьова обгортка: вершини тріангуляції граней і крайні точки дугових ребер.</summary>
        public BoundingBoxXYZ GetBoundingBox()
        {
            List<XYZ> points = _faces.SelectMany(f => f.Triangulate(1.0).Vertices).ToList();
            foreach (Arc a in Edges.Select(e => e.AsCurve()).OfType<Arc>())
                foreach (XYZ axis in new[] { XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ })
                {
                    double k = Math.Atan2(a.YDirection.DotProduct(axis), a.XDirection.DotProduct(axis));
                    points.AddRange(new[] { k, k + Math.PI }.Select(a.Point).Where(p => a.Project(p).Distance < 1e-9));
                }
            if (points.Count == 0) return new BoundingBoxXYZ();
            // Revit's Solid.GetBoundingBox can give Min and Max relative to a non-identity
            // Transform. This stub always leaves Transform as identity, with Min and Max in model
            // coordinates.
            return new BoundingBoxXYZ
            {
                Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)),
            };
        }

        /// <summary>Те саме тіло з посиланнями на грані від елемента owner.</summary>
        internal Solid WithReferences(ElementId owner) => new Solid(_faces.Select(f => f.WithReference(owner)), Volume);
    }
}
