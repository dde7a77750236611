/*
 * Builds the utility's self-report from a generated family document. For each recipe body that was
 * actually built, it samples the body's geometry into two bounding boxes, sums volume and counts
 * faces. It then adds connectors, every family parameter, the family Shared flag and the
 * application's short curve tolerance, and logs a summary. Box collects min and max in the
 * document's internal units and converts to millimetres only in ToMm. Fill adds to the report's
 * Bodies, Connectors and Parameters lists, so those lists must already exist.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using SyleBex.Domain.Bim.Rfa.Recipe;

namespace SyleBex.RevitAddin
{
    /// <summary>
    /// Самозвіт утиліти про те, що вона побачила на виході: тіла (обгортки, обсяг, кількість
    /// граней), конектори й параметри. Усе в одиницях звіту: мм, градуси, м³/год.
    /// </summary>
    internal static class ReportWriter
    {
        /// <summary>Спосіб семплінгу обгортки тіл: тріангуляція граней.</summary>
        public const string BboxMethod = "Face.Triangulate(1.0)";

        public static void Fill(RfaReport report, Application app,
            Document doc, FamilyRecipe recipe, RecipeExecutor.Built built, ExecLog log)
        {
            // whole merges every body's sampled box and forms merges every body's corner-based
            // box, giving the two family-wide boxes.
            var fm = doc.FamilyManager;
            var whole = new Box();
            var forms = new Box();
            foreach (var b in recipe.Bodies)
            {
                GenericForm form;
                // A recipe body with no entry in built.Forms is left out of the body list and out
                // of both family-wide boxes.
                if (!built.Forms.TryGetValue(b.Name, out form)) continue;
                var bodyBox = new Box();
                var solids = new Box();
                // Volume is summed in internal cubic units and converted to mm³ once, after all
                // solids are added.
                double volumeFt = 0;
                int faceCount = 0;
                // Geometry is requested at the detail level chosen from the body's own Lod, so
                // what is measured matches that level.
                foreach (var s in RecipeExecutor.Solids(form.get_Geometry(
                             new Options { DetailLevel = Detail(b.Lod) })))
                {
                    volumeFt += s.Volume;
                    faceCount += s.Faces.Size;
                    // A null transform makes Box add the sampled points unchanged.
                    bodyBox.AddSolid(s, null);
                    // Кути власного AABB тіла, переведені його трансформою.
                    var bb = s.GetBoundingBox();
                    // Mapping all eight corners through the box transform gives a box around the
                    // possibly rotated AABB, so SolidBboxMm can be larger than BboxMm for the same
                    // body.
                    foreach (var c in Corners(bb.Min, bb.Max)) solids.Add(bb.Transform.OfPoint(c));
                }
                // A body that yielded no solids leaves its boxes empty, and Add(Box) ignores them.
                whole.Add(bodyBox);
                forms.Add(solids);
                report.Bodies.Add(new ReportBody
                {
                    Name = b.Name,
                    Kind = form.GetType().Name,
                    IsSolid = form.IsSolid,
                    BboxMm = bodyBox.ToMm(),
                    SolidBboxMm = solids.ToMm(),
                    VolumeMm3 = RecipeNumbers.Round(Units.ToMm3(volumeFt)),
                    FaceCount = faceCount,
                });
            }
            report.BboxMethod = BboxMethod;
            report.BboxMm = whole.ToMm();
            report.SolidBboxMm = forms.ToMm();

            // Connectors are reported in the order of built.Connectors.
            foreach (ConnectorElement ce in built.Connectors)
                report.Connectors.Add(Connector(fm, ce));

            // Records definition names already reported so the second loop adds each remaining
            // parameter once; ordinal comparison treats names differing only in case as different.
            var named = new HashSet<string>(StringComparer.Ordinal);
            // CurrentType may be null; Param then reports an empty value for every parameter.
            var type = fm.CurrentType;
            foreach (var p in recipe.Parameters)
            {
                FamilyParameter fp;
                if (built.Params.TryGetValue(p.Name, out fp))
                {
                    // The entry uses the recipe name, while the set stores the definition name,
                    // because that is the name the second loop checks.
                    report.Parameters.Add(Param(doc, type, fp, p.Name));
                    named.Add(fp.Definition.Name);
                }
            }
            // Решту параметрів сімейства — теж, зокрема ті, що прийшли із шаблону.
            foreach (FamilyParameter fp in fm.Parameters)
                if (named.Add(fp.Definition.Name))
                    report.Parameters.Add(Param(doc, type, fp, fp.Definition.Name));

            // Прапорець «Shared» сімейства.
            var shared = doc.OwnerFamily.get_Parameter(BuiltInParameter.FAMILY_SHARED);
            // A missing parameter and any value other than 1 both report the family as not shared.
            report.FamilyShared = shared != null && shared.AsInteger() == 1;

            // The application tolerance is in internal units, converted to millimetres and rounded
            // like the other lengths.
            report.ShortCurveToleranceMm = RecipeNumbers.Round(Units.ToMm(app.ShortCurveTolerance));

            log.Step("самозвіт: тіл " + report.Bodies.Count +
                     ", конекторів " + report.Connectors.Count +
                     ", параметрів " + report.Parameters.Count +
                     ", ShortCurveTolerance " + RecipeNumbers.Format(report.ShortCurveToleranceMm) + " мм");
        }

        /// <summary>
        /// Fine takes precedence over Medium, so a Lod with both set gives Fine; with neither set
        /// the level is Coarse.
        /// </summary>
        private static ViewDetailLevel Detail(LodSpec lod)
        {
            if (lod.Fine) return ViewDetailLevel.Fine;
            return lod.Medium ? ViewDetailLevel.Medium : ViewDetailLevel.Coarse;
        }

        private static ReportConnector Connector(FamilyManager fm, ConnectorElement ce)
        {
            var r = new ReportConnector
            {
                Shape = ce.Shape.ToString(),
                OriginMm = Units.ToMm(ce.Origin),
                Direction = Units.Unit(ce.Direction),
                SystemClassification = ce.SystemClassification.ToString(),
            };
            // Round connectors report a diameter from the radius, so a radius of 50 mm gives
            // DiameterMm 100; other shapes report width, height and the connector's X axis
            // instead, and the fields of the other branch keep their defaults.
            if (ce.Shape == ConnectorProfileType.Round)
            {
                r.DiameterMm = RecipeNumbers.Round(Units.ToMm(ce.Radius) * 2);
            }
            else
            {
                r.WidthMm = RecipeNumbers.Round(Units.ToMm(ce.Width));
                r.HeightMm = RecipeNumbers.Round(Units.ToMm(ce.Height));
                r.XDirection = Units.Unit(ce.CoordinateSystem.BasisX);
            }
            // Flow direction and flow parameter are optional; the stored integer is cast to
            // FlowDirectionType and reported by its enum name.
            var fd = ce.get_Parameter(BuiltInParameter.RBS_DUCT_FLOW_DIRECTION_PARAM);
            if (fd != null) r.FlowDirection = ((FlowDirectionType)fd.AsInteger()).ToString();
            var fp = ce.get_Parameter(BuiltInParameter.RBS_DUCT_FLOW_PARAM);
            // If the flow parameter is not tied to a family parameter, FlowParam stays null.
            if (fp != null) r.FlowParam = fm.GetAssociatedFamilyParameter(fp)?.Definition.Name;
            return r;
        }

        private static ReportParam Param(Document doc, FamilyType type, FamilyParameter fp, string name)
        {
            // The GUID is given only for shared parameters, in the hyphenated "D" form, and an
            // empty formula is reported as null rather than "".
            return new ReportParam
            {
                Name = name,
                IsShared = fp.IsShared,
                Guid = fp.IsShared ? fp.GUID.ToString("D") : null,
                IsInstance = fp.IsInstance,
                DataType = fp.Definition.GetDataType().TypeId,
                Value = type == null ? "" : Value(doc, type, fp),
                Formula = string.IsNullOrEmpty(fp.Formula) ? null : fp.Formula,
            };
        }

        private static string Value(Document doc, FamilyType type, FamilyParameter fp)
        {
            // A parameter without a value in this type reports "" regardless of storage type.
            if (!type.HasValue(fp)) return "";
            switch (fp.StorageType)
            {
                case StorageType.Double:
                {
                    // A missing double is read as 0; lengths become millimetres, angles degrees
                    // and air flow m³/h, and any other spec is formatted in internal units.
                    double v = type.AsDouble(fp) ?? 0;
                    var t = fp.Definition.GetDataType();
                    if (t.Equals(SpecTypeId.Length)) v = Units.ToMm(v);
                    else if (t.Equals(SpecTypeId.Angle)) v = Units.ToDeg(v);
                    else if (t.Equals(SpecTypeId.AirFlow)) v = Units.ToM3h(v);
                    return RecipeNumbers.Format(v);
                }
                case StorageType.Integer:
                    // A missing integer is read as 0 and printed with invariant culture.
                    return (type.AsInteger(fp) ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture);
                case StorageType.ElementId:
                {
                    var id = type.AsElementId(fp);
                    // An element id is reported by the referenced element's name, or "" when the
                    // id is null or no element is found.
                    return id == null ? "" : doc.GetElement(id)?.Name ?? "";
                }
                default:
                    // String parameters and any other storage type are read as text, with null
                    // giving "".
                    return type.AsString(fp) ?? "";
            }
        }

        private static IEnumerable<XYZ> Corners(XYZ a, XYZ b)
        {
            // Each loop bit picks a from the first argument or b from the second, giving all eight
            // corners; the first is a and the last is b.
            for (int x = 0; x < 2; x++)
            for (int y = 0; y < 2; y++)
            for (int z = 0; z < 2; z++)
                yield return new XYZ(x == 0 ? a.X : b.X, y == 0 ? a.Y : b.Y, z == 0 ? a.Z : b.Z);
        }

        /// <summary>AABB у світових координатах документа.</summary>
        internal sealed class Box
        {
            /// <summary>
            /// Marks whether any point has been added; the sentinels start inverted so the first
            /// point sets both min and max.
            /// </summary>
            private bool _any;
            private double _x0 = double.MaxValue;
            private double _y0 = double.MaxValue;
            private double _z0 = double.MaxValue;
            private double _x1 = -double.MaxValue;
            private double _y1 = -double.MaxValue;
            private double _z1 = -double.MaxValue;

            /// <summary>Вершини тріангуляції граней тіла, а для дугових ребер — ще й їхні крайні
            /// точки вздовж кожної зі світових осей, якщо ті лежать на самій дузі.</summary>
            public void AddSolid(Solid s, Transform t)
            {
                foreach (Face f in s.Faces)
                {
                    // A null mesh is skipped, so that face adds no points.
                    var mesh = f.Triangulate(1.0);
                    if (mesh == null) continue;
                    foreach (XYZ p in mesh.Vertices) Add(t == null ? p : t.OfPoint(p));
                }
                // Triangle vertices can miss the outermost point of a curved edge, so for each arc
                // the points on its circle farthest along each world axis are added.
                foreach (Edge e in s.Edges)
                {
                    if (!(e.AsCurve() is Arc a)) continue;
                    foreach (XYZ axis in new[] { XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ })
                    {
                        // With a transform, the world axis is mapped back into the solid's frame,
                        // so the chosen points are extreme along world axes once t.OfPoint is
                        // applied.
                        var d = t == null ? axis : t.Inverse.OfVector(axis);
                        // The angle whose point lies farthest along d in the arc plane; for
                        // XDirection X, YDirection Y and axis X, tp is 0. If d is normal to the
                        // plane both dot products are 0, Atan2 gives 0 and two ordinary circle
                        // points are tried.
                        double tp = Math.Atan2(a.YDirection.DotProduct(d), a.XDirection.DotProduct(d));
                        // tp gives the maximum along the axis and tp + π the opposite minimum; in
                        // the example these are center + radius·X and center − radius·X.
                        foreach (double k in new[] { tp, tp + Math.PI })
                        {
                            XYZ p = a.Center + (a.XDirection * Math.Cos(k) + a.YDirection * Math.Sin(k)) * a.Radius;
                            // Для обмеженої дуги точка береться, лише якщо проєкція на дугу з нею збігається.
                            if (!a.IsBound || a.Project(p)?.Distance < 1e-6)
                                Add(t == null ? p : t.OfPoint(p));
                        }
                    }
                }
            }

            public void Add(XYZ p)
            {
                _any = true;
                _x0 = Math.Min(_x0, p.X); _y0 = Math.Min(_y0, p.Y); _z0 = Math.Min(_z0, p.Z);
                _x1 = Math.Max(_x1, p.X); _y1 = Math.Max(_y1, p.Y); _z1 = Math.Max(_z1, p.Z);
            }

            /// <summary>
            /// Min and max are kept per axis, so adding the two opposite corners of another box is
            /// enough to contain it all.
            /// </summary>
            public void Add(Box other)
            {
                if (!other._any) return;
                Add(new XYZ(other._x0, other._y0, other._z0));
                Add(new XYZ(other._x1, other._y1, other._z1));
            }

            /// <summary>
            /// An empty box gives six zeros, not infinities; order is min x, y, z, then max x, y,
            /// z, in millimetres.
            /// </summary>
            public double[] ToMm() => _any
                ? new[] { R(_x0), R(_y0), R(_z0), R(_x1), R(_y1), R(_z1) }
                : new double[6];

            private static double R(double v) => RecipeNumbers.Round(Units.ToMm(v));
        }
    }
}
