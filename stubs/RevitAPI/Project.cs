// Part of the Revit stand-in (stubs/RevitAPI): the family file that SaveAs writes (the stand-in's own
// plain text format), a blank project that loads it, places an instance, runs a duct from its
// connector and exports a plain IFC text file of its elements.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        /// <summary>Порожній проєкт: один рівень, типи прямокутного й круглого повітроводу, три системи.</summary>
        public Document NewProjectDocument(UnitSystem unitSystem)
        {
            // unitSystem is ignored. Revit uses it to choose the imperial or the metric default
            // project template. Here every new project gets the same fixed seed: one level, its
            // floor plan, two duct types and three mechanical system types.
            var doc = new Document(this, "Project" + (Documents.Count(d => !d.IsFamilyDocument) + 1), false);
            Level level = doc.Seed(new Level { Name = "Level 1", Elevation = 0 });
            doc.Seed(new ViewPlan(ViewType.FloorPlan, level) { Name = "Level 1" });
            doc.Seed(new DuctType(ConnectorProfileType.Rectangular) { Name = "Rectangular Duct" });
            doc.Seed(new DuctType(ConnectorProfileType.Round) { Name = "Round Duct" });
            doc.Seed(new MechanicalSystemType(MEPSystemClassification.SupplyAir) { Name = "Supply Air" });
            doc.Seed(new MechanicalSystemType(MEPSystemClassification.ReturnAir) { Name = "Return Air" });
            doc.Seed(new MechanicalSystemType(MEPSystemClassification.ExhaustAir) { Name = "Exhaust Air" });
            Documents.Insert(doc);
            return doc;
        }
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural, Beam, Brace, Column, Footing, UnknownFraming }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    /// <summary>Створення елементів проєкту.</summary>
    public sealed class Document
    {
        private readonly Autodesk.Revit.DB.Document _doc;
        internal Document(Autodesk.Revit.DB.Document doc) { _doc = doc; }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            if (symbol == null || symbol.Document != _doc) throw new Autodesk.Revit.Exceptions.ArgumentException("типу сімейства немає в цьому проєкті");
            if (!symbol.IsActive) throw new Autodesk.Revit.Exceptions.InvalidOperationException("тип «" + symbol.Name + "» не активовано");
            var at = new XYZ(location.X, location.Y, location.Z + (level?.Elevation ?? 0));
            return _doc.Add(new FamilyInstance(symbol, at) { Name = symbol.Name });
        }
    }
}

namespace Autodesk.Revit.DB
{
    using RevitArgument = Autodesk.Revit.Exceptions.ArgumentException;
    using RevitInvalid = Autodesk.Revit.Exceptions.InvalidOperationException;

    /// <summary>
    /// Revit's IFCExportOptions carries export settings such as the IFC version and element
    /// filters. This one has no members, and Export never reads it, so the output is the same
    /// whatever options are passed.
    /// </summary>
    public sealed class IFCExportOptions
    {
    }

    public partial class Document
    {
        private Autodesk.Revit.Creation.Document _create;

        public Autodesk.Revit.Creation.Document Create => _create ??= new Autodesk.Revit.Creation.Document(this);

        /// <summary>Пише сімейство у файл: текст, що слідує за тим, що в ньому збудовано.</summary>
        public void SaveAs(string filepath, SaveAsOptions options)
        {
            if (Active != null) throw new RevitInvalid("документ із відкритою транзакцією не зберігається");
            // Revit's SaveAs also saves project documents. Here only family documents can be
            // saved, and the file is this stub's own tab-separated text from FamilyFile.Write, not
            // an .rfa that Revit could open.
            if (!IsFamilyDocument) throw new RevitInvalid("ця заміна Revit зберігає лише сімейства");
            if (File.Exists(filepath) && !(options?.OverwriteExistingFile ?? false))
                throw new RevitInvalid("файл «" + filepath + "» уже є");
            // Сімейство зветься за своїм файлом.
            Title = Path.GetFileNameWithoutExtension(filepath);
            PathName = filepath;
            File.WriteAllText(filepath, FamilyFile.Write(this), new UTF8Encoding(false));
        }

        /// <summary>Завантажує сімейство, записане SaveAs; таке саме вже завантажене — false.</summary>
        public bool LoadFamily(string filename, out Family family)
        {
            family = null;
            if (IsFamilyDocument) throw new RevitInvalid("сімейство завантажується лише в проєкт");
            if (!File.Exists(filename)) throw new RevitArgument("файла «" + filename + "» немає");
            string[] lines = File.ReadAllLines(filename, Encoding.UTF8);
            string name = lines.Select(l => l.Split('\t')).Where(f => f[0] == "family").Select(f => f[1]).FirstOrDefault();
            // Only files written by this stub's SaveAs load here. A real Revit .rfa fails the
            // header check and throws ArgumentException.
            if (lines.Length == 0 || lines[0] != FamilyFile.Header || name == null)
                throw new RevitArgument("«" + filename + "» — не файл сімейства");
            if (Elements.OfType<Family>().Any(f => f.Name == name)) return false;
            family = FamilyFile.Read(this, name, lines);
            return true;
        }

        /// <summary>IFC-файл (текст ISO 10303-21) з рівнями, екземплярами сімейств і повітроводами проєкту.</summary>
        public bool Export(string folder, string name, IFCExportOptions options)
        {
            if (Active == null) throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException("експорт IFC — лише в транзакції");
            if (!Directory.Exists(folder)) return false;
            var sb = new StringBuilder();
            // Revit writes a full IFC model with geometry, placements, spatial structure and
            // properties. This stub writes only a header, one IFCPROJECT and one line for each
            // level, family instance and duct, with coordinates converted from feet to
            // millimetres.
            sb.Append("ISO-10303-21;\nHEADER;\nFILE_DESCRIPTION(('ViewDefinition [ReferenceView]'),'2;1');\n");
            sb.Append("FILE_NAME('").Append(name).Append(".ifc','").Append(DateTime.UtcNow.ToString("s", CultureInfo.InvariantCulture)).Append("',(''),(''),'','Revit stand-in','');\n");
            sb.Append("FILE_SCHEMA(('IFC4'));\nENDSEC;\nDATA;\n");
            sb.Append("#1=IFCPROJECT('").Append(IfcGuid(0)).Append("',$,'").Append(Title).Append("',$,$,$,$,$,$);\n");
            int n = 2;
            foreach (Element e in Elements)
            {
                string entity = e switch
                {
                    Level l => "IFCBUILDINGSTOREY('" + IfcGuid(e.Id.IntegerValue) + "',$,'" + e.Name + "',$,$,$,$,$,.ELEMENT.," + F(l.Elevation * 304.8) + ")",
                    FamilyInstance i => (i.Symbol.Family.FamilyCategory?.BuiltInCategory == BuiltInCategory.OST_DuctTerminal ? "IFCAIRTERMINAL" : "IFCBUILDINGELEMENTPROXY")
                        + "('" + IfcGuid(e.Id.IntegerValue) + "',$,'" + i.Symbol.Family.Name + ":" + e.Name + "',$,$," + Point(i.Location) + ",$,$,$)",
                    Duct d => "IFCDUCTSEGMENT('" + IfcGuid(e.Id.IntegerValue) + "',$,'" + d.DuctType.Name + "',$,$," + Point(d.Start) + "," + Point(d.End) + ",$,$)",
                    _ => null,
                };
                if (entity != null) sb.Append('#').Append(n++).Append('=').Append(entity).Append(";\n");
            }
            sb.Append("ENDSEC;\nEND-ISO-10303-21;\n");
            File.WriteAllText(Path.Combine(folder, name.EndsWith(".ifc", StringComparison.OrdinalIgnoreCase) ? name : name + ".ifc"), sb.ToString(), new UTF8Encoding(false));
            return true;
        }

        /// <summary>
        /// Revit writes IFC GlobalIds in IFC's 22-character base-64 encoding. Here they are the
        /// first 22 hex digits of a Guid built from the element id, so they don't match what Revit
        /// would produce.
        /// </summary>
        private static string IfcGuid(int id) => new Guid(id, 0, 0, new byte[8]).ToString("N").Substring(0, 22);
        private static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
        private static string Point(XYZ p) => "IFCCARTESIANPOINT((" + F(p.X * 304.8) + "," + F(p.Y * 304.8) + "," + F(p.Z * 304.8) + "))";
    }

    /// <summary>Формат файла сімейства цієї заміни: рядки «ключ&lt;Tab&gt;значення…».</summary>
    internal static class FamilyFile
    {
        public const string Header = "# Revit stand-in family";
        private static readonly ViewDetailLevel[] Levels = { ViewDetailLevel.Fine, ViewDetailLevel.Medium, ViewDetailLevel.Coarse };

        private static string N(double v) => v.ToString("R", CultureInfo.InvariantCulture);
        private static string V(XYZ p) => N(p.X) + " " + N(p.Y) + " " + N(p.Z);
        private static double D(string s) => double.Parse(s, CultureInfo.InvariantCulture);
        private static XYZ P(string s) { double[] v = s.Split(' ').Select(D).ToArray(); return new XYZ(v[0], v[1], v[2]); }

        public static string Write(Document doc)
        {
            var sb = new StringBuilder(Header).Append('\n');
            void Line(params object[] fields) => sb.Append(string.Join("\t", fields)).Append('\n');
            Family family = doc.OwnerFamily;
            Line("family", doc.Title);
            Line("category", family.FamilyCategory?.BuiltInCategory.ToString() ?? "INVALID");
            Line("placement", family.FamilyPlacementType);
            foreach (Parameter p in family.Parameters) Line("flag", p.Id, p.AsInteger());
            foreach (Material m in doc.Elements.OfType<Material>()) Line("material", m.Name, m.Color.Red, m.Color.Green, m.Color.Blue);
            FamilyManager fm = doc.FamilyManager;
            foreach (FamilyParameter p in fm.Parameters)
                Line("parameter", p.Definition.Name, p.Definition.GetDataType().TypeId, p.IsInstance ? 1 : 0, p.IsShared ? p.GUID.ToString("D") : "", p.Formula ?? "");
            foreach (FamilyType t in fm.Types)
            {
                Line("type", t.Name);
                foreach (FamilyParameter p in fm.Parameters.Where(t.HasValue))
                {
                    object v = t.Raw(p);
                    Line("value", p.Definition.Name, v is double d ? N(d) : v is ElementId id ? doc.GetElement(id)?.Name ?? "" : Convert.ToString(v, CultureInfo.InvariantCulture));
                }
            }
            foreach (GenericForm form in doc.Elements.OfType<GenericForm>())
            {
                Solid[] solids = Levels.Select(l => Solids(form.get_Geometry(new Options { DetailLevel = l }))).FirstOrDefault(s => s.Length > 0) ?? new Solid[0];
                BoundingBoxXYZ[] boxes = solids.Select(s => s.GetBoundingBox()).ToArray();
                XYZ min = boxes.Length == 0 ? XYZ.Zero : new XYZ(boxes.Min(b => b.Min.X), boxes.Min(b => b.Min.Y), boxes.Min(b => b.Min.Z));
                XYZ max = boxes.Length == 0 ? XYZ.Zero : new XYZ(boxes.Max(b => b.Max.X), boxes.Max(b => b.Max.Y), boxes.Max(b => b.Max.Z));
                Line("form", form.GetType().Name, form.IsSolid ? 1 : 0, N(solids.Sum(s => s.Volume)), V(min), V(max));
            }
            foreach (ConnectorElement c in doc.Elements.OfType<ConnectorElement>())
            {
                Transform cs = c.CoordinateSystem;
                bool round = c.Shape == ConnectorProfileType.Round;
                Line("connector", c.Shape, c.SystemClassification, V(c.Origin), V(cs.BasisX), V(cs.BasisZ),
                    N(round ? 0 : c.Width), N(round ? 0 : c.Height), N(round ? c.Radius : 0),
                    c.get_Parameter(BuiltInParameter.RBS_DUCT_FLOW_DIRECTION_PARAM)?.AsInteger() ?? 0);
            }
            return sb.ToString();
        }

        private static Solid[] Solids(GeometryElement geometry) => geometry == null ? new Solid[0] : geometry.OfType<Solid>().Where(s => s.Faces.Size > 0).ToArray();

        public static Family Read(Document doc, string name, string[] lines)
        {
            var family = doc.Add(new Family { Name = name });
            foreach (string[] f in lines.Skip(1).Select(l => l.Split('\t')))
            {
                switch (f[0])
                {
                    case "category":
                        var bic = FamilyTemplate.Parse<BuiltInCategory>(f[1]);
                        family.Allowed.Add(new ElementId(bic));
                        family.SeedCategory(Category.GetCategory(doc, bic));
                        break;
                    case "type":
                        family.Symbols.Add(doc.Add(new FamilySymbol(family) { Name = f[1] }));
                        break;
                    case "form":
                        XYZ min = P(f[4]), max = P(f[5]);
                        family.Min = family.Min == null ? min : new XYZ(Math.Min(family.Min.X, min.X), Math.Min(family.Min.Y, min.Y), Math.Min(family.Min.Z, min.Z));
                        family.Max = family.Max == null ? max : new XYZ(Math.Max(family.Max.X, max.X), Math.Max(family.Max.Y, max.Y), Math.Max(family.Max.Z, max.Z));
                        break;
                    case "connector":
                        family.Connectors.Add(new ConnectorDefinition(
                            FamilyTemplate.Parse<ConnectorProfileType>(f[1]), FamilyTemplate.Parse<MEPSystemClassification>(f[2]),
                            P(f[3]), P(f[4]), P(f[5]), D(f[6]), D(f[7]), D(f[8])));
                        break;
                }
            }
            return family;
        }
    }

    /// <summary>Конектор сімейства в його власних координатах — з файла сімейства.</summary>
    internal sealed class ConnectorDefinition
    {
        public ConnectorDefinition(ConnectorProfileType shape, MEPSystemClassification system, XYZ origin, XYZ x, XYZ z, double width, double height, double radius)
        {
            Shape = shape; System = system; Origin = origin; X = x; Z = z; Width = width; Height = height; Radius = radius;
        }

        public ConnectorProfileType Shape { get; }
        public MEPSystemClassification System { get; }
        public XYZ Origin { get; }
        public XYZ X { get; }
        public XYZ Z { get; }
        public double Width { get; }
        public double Height { get; }
        public double Radius { get; }
    }

    public partial class Family
    {
        internal List<FamilySymbol> Symbols { get; } = new List<FamilySymbol>();
        internal List<ConnectorDefinition> Connectors { get; } = new List<ConnectorDefinition>();
        internal XYZ Min { get; set; }
        internal XYZ Max { get; set; }

        public ISet<ElementId> GetFamilySymbolIds() => new HashSet<ElementId>(Symbols.Select(s => s.Id));
    }

    public class ElementType : Element
    {
    }

    public class FamilySymbol : ElementType
    {
        private bool _active;
        internal FamilySymbol(Family family) { Family = family; }
        public Family Family { get; }
        public bool IsActive => _active;

        public void Activate()
        {
            Document.Change(() => _active = false);
            _active = true;
        }
    }

    public class FamilyInstance : Element
    {
        internal FamilyInstance(FamilySymbol symbol, XYZ location)
        {
            Symbol = symbol;
            Location = location;
            MEPModel = new MEPModel(symbol.Family.Connectors.Select(d => new Connector(this, d.Shape,
                () => Location + d.Origin, () => Frame(Location + d.Origin, d.X, d.Z), () => d.Width, () => d.Height, () => d.Radius)));
        }

        public FamilySymbol Symbol { get; }
        /// <summary>
        /// In Revit, Element.Location is public and, for point-based families, returns a
        /// LocationPoint that can be moved or rotated. Here it is an internal XYZ fixed at
        /// creation, so an instance never moves or turns.
        /// </summary>
        internal XYZ Location { get; }
        public MEPModel MEPModel { get; }

        /// <summary>
        /// The view argument is ignored. In Revit a view gives the element's box as seen in that
        /// view, and null gives the model box. Here the result is always the family's stored
        /// extents shifted to Location, or null when the family file had no form lines.
        /// </summary>
        public override BoundingBoxXYZ get_BoundingBox(View view) =>
            Symbol.Family.Min == null ? null : new BoundingBoxXYZ { Min = Location + Symbol.Family.Min, Max = Location + Symbol.Family.Max };

        internal static Transform Frame(XYZ origin, XYZ x, XYZ z)
        {
            Transform t = Transform.Identity;
            t.Origin = origin;
            t.BasisX = x;
            t.BasisY = z.CrossProduct(x);
            t.BasisZ = z;
            return t;
        }
    }

    public class MEPModel
    {
        internal MEPModel(IEnumerable<Connector> connectors) { ConnectorManager = new ConnectorManager(connectors); }
        public ConnectorManager ConnectorManager { get; }
    }

    public class ConnectorManager
    {
        internal ConnectorManager(IEnumerable<Connector> connectors) { Connectors = new ConnectorSet(connectors.ToList()); }
        public ConnectorSet Connectors { get; }
    }

    public class ConnectorSet : ApiArray<Connector>
    {
        internal ConnectorSet(IEnumerable<Connector> items) : base(items) { }
    }

    /// <summary>Конектор розміщеного елемента: його положення й розмір слідують за власником.</summary>
    public class Connector
    {
        private readonly Func<XYZ> _origin;
        private readonly Func<Transform> _frame;
        private readonly Func<double> _width, _height, _radius;
        private Connector _partner;

        internal Connector(Element owner, ConnectorProfileType shape, Func<XYZ> origin, Func<Transform> frame, Func<double> width, Func<double> height, Func<double> radius)
        {
            Owner = owner; Shape = shape; _origin = origin; _frame = frame; _width = width; _height = height; _radius = radius;
        }

        public Element Owner { get; }
        public ConnectorProfileType Shape { get; }
        public XYZ Origin => _origin();
        public Transform CoordinateSystem => _frame();
        public double Width => Shape == ConnectorProfileType.Round ? throw new RevitInvalid("круглий конектор не має ширини") : _width();
        public double Height => Shape == ConnectorProfileType.Round ? throw new RevitInvalid("круглий конектор не має висоти") : _height();
        public double Radius => Shape == ConnectorProfileType.Round ? _radius() : throw new RevitInvalid("конектор не круглий");
        public bool IsConnected => _partner != null;

        /// <summary>З’єднує два конектори однієї форми, чиї початки збігаються.</summary>
        public void ConnectTo(Connector connector)
        {
            if (connector == null || connector == this || IsConnected || connector.IsConnected)
                throw new RevitArgument("конектор уже з’єднано або його немає");
            if (connector.Shape != Shape) throw new RevitArgument("конектори різної форми");
            if (Origin.DistanceTo(connector.Origin) > 1e-6) throw new RevitArgument("конектори не збігаються в просторі");
            Owner.Document.Change(() => { _partner = null; connector._partner = null; });
            _partner = connector;
            connector._partner = this;
        }
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    using RevitArgument = Autodesk.Revit.Exceptions.ArgumentException;

    public class DuctType : ElementType
    {
        internal DuctType(ConnectorProfileType shape) { Shape = shape; }
        public ConnectorProfileType Shape { get; }
    }

    public class MechanicalSystemType : ElementType
    {
        internal MechanicalSystemType(MEPSystemClassification classification) { SystemClassification = classification; }
        public MEPSystemClassification SystemClassification { get; }
    }

    /// <summary>Прямий повітропровід між двома точками; розмір — у його параметрах, конектори на кінцях.</summary>
    public class Duct : Element
    {
        private Duct(DuctType type, MechanicalSystemType system, XYZ start, XYZ end)
        {
            DuctType = type;
            SystemType = system;
            Start = start;
            End = end;
            bool round = type.Shape == ConnectorProfileType.Round;
            if (round) AddParameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM, StorageType.Double).Seed(200 / 304.8);
            else
            {
                AddParameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM, StorageType.Double).Seed(300 / 304.8);
                AddParameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM, StorageType.Double).Seed(200 / 304.8);
            }
            XYZ d = Axis;
            ConnectorManager = new ConnectorManager(new[] { (start, -d), (end, d) }.Select(p => new Connector(this, type.Shape,
                () => p.Item1, () => FamilyInstance.Frame(p.Item1, Across, p.Item2), () => Width, () => Height, () => Diameter / 2)));
        }

        public DuctType DuctType { get; }
        public MechanicalSystemType SystemType { get; }
        internal XYZ Start { get; }
        internal XYZ End { get; }
        public ConnectorManager ConnectorManager { get; }

        public double Width => get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM)?.AsDouble() ?? Diameter;
        public double Height => get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM)?.AsDouble() ?? Diameter;
        public double Diameter => get_Parameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM)?.AsDouble() ?? 0;

        private XYZ Axis => (End - Start).Normalize();

        /// <summary>Вісь ширини перерізу: горизонтальна поперек осі, для вертикального — світова X.</summary>
        private XYZ Across => Math.Abs(Axis.Z) > 0.999 ? XYZ.BasisX : XYZ.BasisZ.CrossProduct(Axis).Normalize();

        public static Duct Create(Document document, ElementId systemTypeId, ElementId ductTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
        {
            var type = document.GetElement(ductTypeId) as DuctType ?? throw new RevitArgument("типу повітроводу немає");
            var system = document.GetElement(systemTypeId) as MechanicalSystemType ?? throw new RevitArgument("системи немає");
            if (!(document.GetElement(levelId) is Level)) throw new RevitArgument("рівня немає");
            if (startPoint.DistanceTo(endPoint) < document.Application.ShortCurveTolerance) throw new RevitArgument("повітропровід закороткий");
            return document.Add(new Duct(type, system, startPoint, endPoint) { Name = type.Name });
        }

        /// <summary>Рамка перерізу, протягнутого від початку до кінця.</summary>
        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            XYZ w = Across * (Width / 2), h = Axis.CrossProduct(Across) * (Height / 2);
            var points = new[] { Start, End }.SelectMany(p => new[] { p + w + h, p + w - h, p - w + h, p - w - h }).ToList();
            return new BoundingBoxXYZ
            {
                Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)),
            };
        }
    }
}
