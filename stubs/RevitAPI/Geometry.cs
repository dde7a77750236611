// Part of the Revit stand-in (stubs/RevitAPI): vectors, transforms, planes, sketch planes and curves.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    using RevitArgument = Autodesk.Revit.Exceptions.ArgumentException;

    /// <summary>Точка або вектор у внутрішніх одиницях (фути).</summary>
    public class XYZ
    {
        public XYZ() { }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static XYZ Zero => new XYZ(0, 0, 0);
        public static XYZ BasisX => new XYZ(1, 0, 0);
        public static XYZ BasisY => new XYZ(0, 1, 0);
        public static XYZ BasisZ => new XYZ(0, 0, 1);

        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => new XYZ(-a.X, -a.Y, -a.Z);
        public static XYZ operator *(XYZ a, double d) => new XYZ(a.X * d, a.Y * d, a.Z * d);
        public static XYZ operator *(double d, XYZ a) => a * d;
        public static XYZ operator /(XYZ a, double d) => new XYZ(a.X / d, a.Y / d, a.Z / d);

        public XYZ Multiply(double value) => this * value;
        public XYZ Divide(double value) => this / value;
        public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
        public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public double GetLength() => Math.Sqrt(DotProduct(this));
        public double DistanceTo(XYZ o) => (this - o).GetLength();
        public bool IsZeroLength() => GetLength() < 1e-12;

        public XYZ Normalize() => IsZeroLength() ? Zero : this / GetLength();

        public bool IsAlmostEqualTo(XYZ other) => IsAlmostEqualTo(other, 1e-9);
        public bool IsAlmostEqualTo(XYZ other, double tolerance) => DistanceTo(other) <= tolerance;

        public override string ToString() => FormattableString.Invariant($"({X:0.#########}, {Y:0.#########}, {Z:0.#########})");
    }

    /// <summary>Афінне перетворення: початок і три базисні вектори (стовпці матриці).</summary>
    public class Transform
    {
        internal Transform(XYZ origin, XYZ x, XYZ y, XYZ z) { Origin = origin; BasisX = x; BasisY = y; BasisZ = z; }
        public Transform(Transform source) : this(source.Origin, source.BasisX, source.BasisY, source.BasisZ) { }

        public static Transform Identity => new Transform(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

        public XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }

        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);

        /// <summary>Рядки оберненої матриці — векторні добутки стовпців / визначник.</summary>
        public Transform Inverse
        {
            get
            {
                double det = BasisX.DotProduct(BasisY.CrossProduct(BasisZ));
                if (Math.Abs(det) < 1e-15) throw new RevitArgument("перетворення вироджене");
                XYZ r0 = BasisY.CrossProduct(BasisZ) / det, r1 = BasisZ.CrossProduct(BasisX) / det, r2 = BasisX.CrossProduct(BasisY) / det;
                var inverse = new Transform(XYZ.Zero, new XYZ(r0.X, r1.X, r2.X), new XYZ(r0.Y, r1.Y, r2.Y), new XYZ(r0.Z, r1.Z, r2.Z));
                inverse.Origin = -inverse.OfVector(Origin);
                return inverse;
            }
        }

        /// <summary>this ∘ right: спершу right, потім this.</summary>
        public Transform Multiply(Transform right) =>
            new Transform(OfPoint(right.Origin), OfVector(right.BasisX), OfVector(right.BasisY), OfVector(right.BasisZ));
        public static Transform operator *(Transform left, Transform right) => left.Multiply(right);

        public static Transform CreateTranslation(XYZ vector) => new Transform(vector, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

        /// <summary>Поворот на angle навколо axis (права рука) довкола point; формула Родрігеса.</summary>
        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ point)
        {
            XYZ k = axis.Normalize();
            double c = Math.Cos(angle), s = Math.Sin(angle);
            Func<XYZ, XYZ> turn = v => v * c + k.CrossProduct(v) * s + k * (k.DotProduct(v) * (1 - c));
            var t = new Transform(XYZ.Zero, turn(XYZ.BasisX), turn(XYZ.BasisY), turn(XYZ.BasisZ));
            t.Origin = point - t.OfVector(point);
            return t;
        }
    }

    /// <summary>Площина: початок, одинична нормаль і два напрямки в ній (XVec × YVec = Normal).</summary>
    public class Plane
    {
        private Plane(XYZ origin, XYZ normal)
        {
            Origin = origin;
            Normal = normal;
            XVec = AnyPerpendicular(normal);
            YVec = normal.CrossProduct(XVec);
        }

        public XYZ Origin { get; }
        public XYZ Normal { get; }
        public XYZ XVec { get; }
        public XYZ YVec { get; }

        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin) =>
            normal.IsZeroLength() ? throw new RevitArgument("нормаль площини нульова") : new Plane(origin, normal.Normalize());

        internal double SignedDistance(XYZ p) => (p - Origin).DotProduct(Normal);

        /// <summary>XVec для нормалі n: для ±Z — світова X, інакше Z × n.</summary>
        internal static XYZ AnyPerpendicular(XYZ n) => Math.Abs(n.Z) > 1 - 1e-9 ? XYZ.BasisX : XYZ.BasisZ.CrossProduct(n).Normalize();
    }

    public class SketchPlane : Element
    {
        private readonly Plane _plane;
        private SketchPlane(Plane plane) { _plane = plane; }

        public static SketchPlane Create(Document document, Plane plane) => document.Add(new SketchPlane(plane));
        public Plane GetPlane() => _plane;
    }

    /// <summary>Найближча до заданої точка кривої.</summary>
    public class IntersectionResult
    {
        internal IntersectionResult(XYZ point, double parameter, double distance) { XYZPoint = point; Parameter = parameter; Distance = distance; }
        public XYZ XYZPoint { get; }
        public double Parameter { get; }
        public double Distance { get; }
    }

    /// <summary>Обмежена крива: відрізок або дуга; At(t) — точка за параметром 0…1.</summary>
    public abstract class Curve : GeometryObject
    {
        public virtual bool IsBound => true;
        public abstract double Length { get; }
        public abstract XYZ GetEndPoint(int index);
        public abstract IntersectionResult Project(XYZ point);
        public abstract Curve CreateTransformed(Transform transform);

        internal abstract XYZ At(double t);
        /// <summary>Одинична дотична на початку.</summary>
        internal abstract XYZ StartTangent { get; }
        /// <summary>Точки кривої: дуга — не рідше за perCircle на повне коло.</summary>
        internal abstract IList<XYZ> Points(int perCircle);
    }

    public class Line : Curve
    {
        private readonly XYZ _start, _end;
        private Line(XYZ start, XYZ end) { _start = start; _end = end; }

        /// <summary>
        /// Revit's Line.CreateBound rejects endpoints closer than Application.ShortCurveTolerance
        /// and throws ArgumentsInconsistentException. This stub rejects only endpoints within 1e-9
        /// of each other, and it throws the Revit ArgumentException, so it builds lines shorter
        /// than Revit would allow.
        /// </summary>
        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2) =>
            endpoint1.DistanceTo(endpoint2) < 1e-9 ? throw new RevitArgument("відрізок закороткий: кінці збігаються") : new Line(endpoint1, endpoint2);

        public XYZ Origin => _start;
        public XYZ Direction => (_end - _start).Normalize();
        public override double Length => _start.DistanceTo(_end);
        /// <summary>
        /// An index other than 0 or 1 throws System.ArgumentOutOfRangeException here. Revit throws
        /// Autodesk.Revit.Exceptions.ArgumentOutOfRangeException, so a catch written for the Revit
        /// type won't catch this one.
        /// </summary>
        public override XYZ GetEndPoint(int index) => index == 0 ? _start : index == 1 ? _end : throw new ArgumentOutOfRangeException(nameof(index));

        /// <summary>Параметр — відстань від початку; проєкція не виходить за кінці.</summary>
        public override IntersectionResult Project(XYZ point)
        {
            double t = Math.Max(0, Math.Min(Length, (point - _start).DotProduct(Direction)));
            XYZ on = _start + Direction * t;
            return new IntersectionResult(on, t, on.DistanceTo(point));
        }

        public override Curve CreateTransformed(Transform transform) => new Line(transform.OfPoint(_start), transform.OfPoint(_end));
        internal override XYZ At(double t) => _start + (_end - _start) * t;
        internal override XYZ StartTangent => Direction;
        internal override IList<XYZ> Points(int perCircle) => new[] { _start, _end };
    }

    /// <summary>Дуга: Center + Radius·(cos a·XDirection + sin a·YDirection), a від StartAngle до EndAngle; Normal = XDirection × YDirection.</summary>
    public class Arc : Curve
    {
        private readonly bool _bound;

        /// <summary>bound = false — повне коло.</summary>
        internal Arc(XYZ center, double radius, XYZ xDirection, XYZ yDirection, double start, double end, bool bound)
        {
            Center = center;
            Radius = radius;
            XDirection = xDirection;
            YDirection = yDirection;
            StartAngle = start;
            EndAngle = end;
            _bound = bound;
        }

        public XYZ Center { get; }
        public double Radius { get; }
        public XYZ XDirection { get; }
        public XYZ YDirection { get; }
        public XYZ Normal => XDirection.CrossProduct(YDirection);
        public override bool IsBound => _bound;
        public override double Length => Radius * Sweep;
        internal double StartAngle { get; }
        internal double EndAngle { get; }
        internal double Sweep => EndAngle - StartAngle;

        /// <summary>Дуга від end0 через pointOnArc до end1.</summary>
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            XYZ u = end1 - end0, w = pointOnArc - end0, uw = u.CrossProduct(w);
            if (uw.GetLength() < 1e-12 || u.GetLength() < 1e-9 || w.GetLength() < 1e-9)
                throw new RevitArgument("точки дуги лежать на одній прямій або збігаються");
            XYZ center = end0 + (w * u.DotProduct(u) - u * w.DotProduct(w)).CrossProduct(uw) / (2 * uw.DotProduct(uw));
            double radius = center.DistanceTo(end0);
            XYZ normal = (pointOnArc - end0).CrossProduct(end1 - pointOnArc).Normalize();
            XYZ x = (end0 - center) / radius, y = normal.CrossProduct(x), e = end1 - center;
            double end = Math.Atan2(e.DotProduct(y), e.DotProduct(x));
            return new Arc(center, radius, x, y, 0, end <= 0 ? end + 2 * Math.PI : end, true);
        }

        /// <summary>
        /// For an unbound arc (bound = false, a full circle) this still returns points at
        /// StartAngle and EndAngle. Revit's GetEndPoint throws InvalidOperationException on an
        /// unbound curve instead. Out-of-range indices also throw the System exception type rather
        /// than Revit's.
        /// </summary>
        public override XYZ GetEndPoint(int index) => index == 0 ? Point(StartAngle) : index == 1 ? Point(EndAngle) : throw new ArgumentOutOfRangeException(nameof(index));

        /// <summary>Параметр — кут; поза дугою — ближчий кінець.</summary>
        public override IntersectionResult Project(XYZ point)
        {
            XYZ q = point - Center;
            double a = Math.Atan2(q.DotProduct(YDirection), q.DotProduct(XDirection));
            a = StartAngle + ((a - StartAngle) % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
            if (a > EndAngle) a = point.DistanceTo(Point(StartAngle)) <= point.DistanceTo(Point(EndAngle)) ? StartAngle : EndAngle;
            XYZ on = Point(a);
            return new IntersectionResult(on, a, on.DistanceTo(point));
        }

        public override Curve CreateTransformed(Transform transform)
        {
            XYZ x = transform.OfVector(XDirection), y = transform.OfVector(YDirection);
            double scale = x.GetLength();
            return new Arc(transform.OfPoint(Center), Radius * scale, x / scale, y / scale, StartAngle, EndAngle, _bound);
        }

        internal XYZ Point(double angle) => Center + (XDirection * Math.Cos(angle) + YDirection * Math.Sin(angle)) * Radius;
        internal override XYZ At(double t) => Point(StartAngle + Sweep * t);
        internal override XYZ StartTangent => YDirection * Math.Cos(StartAngle) - XDirection * Math.Sin(StartAngle);

        internal override IList<XYZ> Points(int perCircle)
        {
            int n = Math.Max(2, (int)Math.Ceiling(Sweep / (2 * Math.PI) * perCircle));
            return Enumerable.Range(0, n + 1).Select(i => At((double)i / n)).ToList();
        }
    }

    /// <summary>Основа масивів API (CurveArray, EdgeArray…).</summary>
    public abstract class ApiArray<T> : IEnumerable<T>
    {
        private readonly List<T> _items = new List<T>();
        protected ApiArray() { }
        internal ApiArray(IEnumerable<T> items) { _items.AddRange(items); }

        public int Size => _items.Count;
        public T this[int index] => _items[index];
        public void Append(T item) => _items.Add(item);
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CurveArray : ApiArray<Curve> { }
    public class CurveArrArray : ApiArray<CurveArray> { }

    /// <summary>Площі й центри ваги петель (дуги — точно), точка в многокутнику.</summary>
    internal static class Areas
    {
        /// <summary>
        /// Площа петлі зі знаком (додатна проти годинникової стрілки, дивлячись з xv × yv) і її центр ваги.
        /// Ребра граней спільні з сусідами й ідуть як завгодно: обхід іде ланцюжком.
        /// </summary>
        internal static double Loop(IEnumerable<Curve> loop, XYZ origin, XYZ xv, XYZ yv, out XYZ centroid)
        {
            XYZ n = xv.CrossProduct(yv), prev = null;
            List<Curve> curves = loop.ToList();
            Func<XYZ, Curve, bool> touches = (p, c) => p.IsAlmostEqualTo(c.GetEndPoint(0), 1e-6) || p.IsAlmostEqualTo(c.GetEndPoint(1), 1e-6);
            double area = 0, mx = 0, my = 0;
            for (int i = 0; i < curves.Count; i++)
            {
                Curve c = curves[i];
                bool flip = prev == null ? curves.Count > 1 && !touches(c.GetEndPoint(1), curves[1]) : !c.GetEndPoint(0).IsAlmostEqualTo(prev, 1e-6);
                prev = c.GetEndPoint(flip ? 0 : 1);
                XYZ a = c.GetEndPoint(flip ? 1 : 0) - origin, b = prev - origin;
                double ax = a.DotProduct(xv), ay = a.DotProduct(yv), bx = b.DotProduct(xv), by = b.DotProduct(yv), cross = ax * by - bx * ay;
                area += cross / 2;
                mx += (ax + bx) * cross / 6;
                my += (ay + by) * cross / 6;
                if (!(c is Arc arc)) continue;
                // Сегмент між хордою й дугою: площа r²/2·(φ − sin φ), центр ваги на бісектрисі
                // за 4r·sin³(φ/2) / (3(φ − sin φ)) від центру; знак — за напрямком обходу дуги.
                double phi = arc.Sweep, r = arc.Radius, rest = phi - Math.Sin(phi);
                double segment = Math.Sign(arc.Normal.DotProduct(n)) * (flip ? -1 : 1) * r * r / 2 * rest;
                double d = rest < 1e-12 ? r : 4 * r * Math.Pow(Math.Sin(phi / 2), 3) / (3 * rest);
                XYZ at = arc.Center + (arc.At(0.5) - arc.Center).Normalize() * d - origin;
                area += segment;
                mx += segment * at.DotProduct(xv);
                my += segment * at.DotProduct(yv);
            }
            centroid = Math.Abs(area) < 1e-15 ? origin : origin + xv * (mx / area) + yv * (my / area);
            return area;
        }

        /// <summary>Чи лежить p у многокутнику (у проєкції на xv, yv).</summary>
        internal static bool Inside(XYZ p, IList<XYZ> polygon, XYZ xv, XYZ yv)
        {
            bool inside = false;
            double px = p.DotProduct(xv), py = p.DotProduct(yv);
            for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
            {
                double xi = polygon[i].DotProduct(xv), yi = polygon[i].DotProduct(yv), xj = polygon[j].DotProduct(xv), yj = polygon[j].DotProduct(yv);
                if ((yi > py) != (yj > py) && px < (xj - xi) * (py - yi) / (yj - yi) + xi) inside = !inside;
            }
            return inside;
        }
    }
}
