// Part of the Revit stand-in (stubs/RevitAPI): the application, family templates (.rft in the
// stand-in's own plain text format), the family, its manager, parameters, types and materials.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    using RevitArgument = Autodesk.Revit.Exceptions.ArgumentException;

    /// <summary>Застосунок: версію й теку шаблонів задає той, хто його створює (хост, тест).</summary>
    public partial class Application
    {
        public Application(string versionNumber, string versionBuild, string familyTemplatePath)
        {
            VersionNumber = versionNumber;
            VersionBuild = versionBuild;
            FamilyTemplatePath = familyTemplatePath;
        }

        public string VersionNumber { get; }
        public string VersionBuild { get; }
        public string FamilyTemplatePath { get; }
        public DocumentSet Documents { get; } = new DocumentSet();

        /// <summary>Найкоротша крива, яку будує цей застосунок: 1/32 дюйма, у футах.</summary>
        public double ShortCurveTolerance => 1.0 / 32 / 12;

        public string SharedParametersFilename { get; set; } = "";

        /// <summary>Читає файл спільних параметрів (UTF-16 з BOM); немає файла — null.</summary>
        public DefinitionFile OpenSharedParameterFile()
        {
            if (string.IsNullOrEmpty(SharedParametersFilename) || !File.Exists(SharedParametersFilename)) return null;
            return DefinitionFile.Parse(SharedParametersFilename, File.ReadAllText(SharedParametersFilename, Encoding.Unicode));
        }

        /// <summary>Нове сімейство з шаблону; файл, що не є шаблоном, — виняток.</summary>
        public Document NewFamilyDocument(string templateFileName)
        {
            if (!File.Exists(templateFileName)) throw new RevitArgument("шаблону «" + templateFileName + "» немає");
            // Here the new family document is titled after the template file. Revit names new
            // family documents Family1, Family2 and so on.
            var doc = new Document(this, Path.GetFileNameWithoutExtension(templateFileName), true);
            FamilyTemplate.Load(doc, File.ReadAllLines(templateFileName, Encoding.UTF8));
            Documents.Insert(doc);
            return doc;
        }

        internal void Close(Document document) => Documents.Erase(document);
    }
}

namespace Autodesk.Revit.DB
{
    using RevitArgument = Autodesk.Revit.Exceptions.ArgumentException;
    using RevitInvalid = Autodesk.Revit.Exceptions.InvalidOperationException;

    public enum FamilyPlacementType { Invalid, OneLevelBased, OneLevelBasedHosted, TwoLevelsBased, ViewBased, WorkPlaneBased, CurveBased, Adaptive }

    public enum ViewType { Undefined, FloorPlan, CeilingPlan, ThreeD, Elevation, Section }

    public partial class Document
    {
        public Family OwnerFamily { get; internal set; }
        public FamilyManager FamilyManager { get; internal set; }
    }

    /// <summary>Шаблон сімейства — текст: рядок-заголовок, далі «ключ&lt;Tab&gt;значення…».</summary>
    internal static class FamilyTemplate
    {
        public const string Header = "# Revit stand-in family template";

        public static void Load(Document doc, string[] lines)
        {
            if (lines.Length == 0 || lines[0].Trim() != Header)
                throw new RevitArgument("файл «" + doc.Title + "» — не шаблон сімейства");
            var family = doc.Seed(new Family { Name = doc.Title });
            var fm = new FamilyManager(doc);
            doc.OwnerFamily = family;
            doc.FamilyManager = fm;
            foreach (string line in lines.Skip(1).Where(l => l.Length > 0 && !l.StartsWith("#", StringComparison.Ordinal)))
            {
                string[] f = line.Split('\t');
                switch (f[0])
                {
                    case "placement": family.FamilyPlacementType = Parse<FamilyPlacementType>(f[1]); break;
                    case "category": family.SeedCategory(Category.GetCategory(doc, Parse<BuiltInCategory>(f[1]))); break;
                    case "allows": family.Allowed.AddRange(f.Skip(1).Select(c => new ElementId(Parse<BuiltInCategory>(c)))); break;
                    case "flag": family.AddParameter(Parse<BuiltInParameter>(f[1]), StorageType.Integer).Seed(int.Parse(f[2], CultureInfo.InvariantCulture)); break;
                    case "builtin": fm.Seed(new FamilyParameter(f[2], SpecTypeId.Of(f[3]), GroupTypeId.Of(f[4]), false, null, Parse<BuiltInParameter>(f[1]))); break;
                    case "type": fm.SeedType(f[1]); break;
                    case "level": doc.Seed(new Level { Name = f[1], Elevation = double.Parse(f[2], CultureInfo.InvariantCulture) }); break;
                    case "view":
                        doc.Seed(new ViewPlan(Parse<ViewType>(f[1]), doc.Elements.OfType<Level>().FirstOrDefault(l => l.Name == f[2])) { Name = f[3] });
                        break;
                    default: throw new RevitArgument("шаблон «" + doc.Title + "»: невідомий рядок «" + f[0] + "»");
                }
            }
        }

        internal static T Parse<T>(string text) where T : struct =>
            Enum.TryParse(text, out T value) ? value : throw new RevitArgument("«" + text + "» — не " + typeof(T).Name);
    }

    public sealed class Category
    {
        private Category(BuiltInCategory bic) { BuiltInCategory = bic; Id = new ElementId(bic); }
        public ElementId Id { get; }
        public BuiltInCategory BuiltInCategory { get; }
        /// <summary>
        /// Here the name is the enum name without its "OST_" prefix, for example "GenericModel".
        /// Revit gives the category's display name, such as "Generic Models".
        /// </summary>
        public string Name => BuiltInCategory.ToString().Substring(4);
        public static Category GetCategory(Document document, BuiltInCategory categoryId) =>
            categoryId == BuiltInCategory.INVALID ? null : new Category(categoryId);
    }

    public partial class Family : Element
    {
        private Category _category;

        internal List<ElementId> Allowed { get; } = new List<ElementId>();
        public FamilyPlacementType FamilyPlacementType { get; internal set; }

        public bool IsAppropriateCategoryId(ElementId categoryId) => Allowed.Contains(categoryId);

        public Category FamilyCategory
        {
            get => _category;
            set
            {
                if (value == null || !IsAppropriateCategoryId(value.Id))
                    throw new RevitArgument("категорія «" + value?.Name + "» не годиться для цього сімейства");
                Category old = _category;
                Document.Change(() => _category = old);
                _category = value;
            }
        }

        internal void SeedCategory(Category category) => _category = category;
    }

    // ------------------------------------------------------------------ типи даних і групи

    public sealed class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId(string typeId) { TypeId = typeId ?? ""; }
        public string TypeId { get; }
        public bool Equals(ForgeTypeId other) => other is not null && other.TypeId == TypeId;
        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
        public override int GetHashCode() => TypeId.GetHashCode();
        public override string ToString() => TypeId;
    }

    public static class SpecTypeId
    {
        /// <summary>
        /// These TypeId strings are short made-up names. Revit's are longer schema identifiers, so
        /// code that compares or stores TypeId text sees different values.
        /// </summary>
        public static ForgeTypeId Length { get; } = new ForgeTypeId("spec:length");
        public static ForgeTypeId Angle { get; } = new ForgeTypeId("spec:angle");
        public static ForgeTypeId AirFlow { get; } = new ForgeTypeId("spec:airFlow");

        public static class String
        {
            public static ForgeTypeId Text { get; } = new ForgeTypeId("spec:string.text");
            public static ForgeTypeId Url { get; } = new ForgeTypeId("spec:string.url");
        }

        public static class Reference
        {
            public static ForgeTypeId Material { get; } = new ForgeTypeId("spec:reference.material");
        }

        /// <summary>Вид за назвою з шаблону чи файла сімейства (Length, Text, …).</summary>
        internal static ForgeTypeId Of(string name) => name switch
        {
            "Length" => Length,
            "Angle" => Angle,
            "AirFlow" => AirFlow,
            "Text" => String.Text,
            "Url" => String.Url,
            "Material" => Reference.Material,
            _ => new ForgeTypeId(name),
        };

        /// <summary>
        /// Any spec not listed falls back to Integer here. In Revit, other numeric specs such as
        /// area or volume store doubles.
        /// </summary>
        internal static StorageType StorageOf(ForgeTypeId spec) =>
            spec.Equals(Length) || spec.Equals(Angle) || spec.Equals(AirFlow) ? StorageType.Double
            : spec.Equals(Reference.Material) ? StorageType.ElementId
            : spec.Equals(String.Text) || spec.Equals(String.Url) ? StorageType.String
            : StorageType.Integer;
    }

    public static class GroupTypeId
    {
        public static ForgeTypeId Geometry { get; } = new ForgeTypeId("group:geometry");
        public static ForgeTypeId MechanicalAirflow { get; } = new ForgeTypeId("group:mechanicalAirflow");
        public static ForgeTypeId IdentityData { get; } = new ForgeTypeId("group:identityData");
        public static ForgeTypeId Ifc { get; } = new ForgeTypeId("group:ifc");
        public static ForgeTypeId Materials { get; } = new ForgeTypeId("group:materials");

        internal static ForgeTypeId Of(string name) => new ForgeTypeId("group:" + char.ToLowerInvariant(name[0]) + name.Substring(1));
    }

    // ------------------------------------------------------------------ визначення

    public abstract class Definition
    {
        protected Definition(string name, ForgeTypeId spec) { Name = name; Spec = spec; }
        public string Name { get; }
        internal ForgeTypeId Spec { get; }
        public ForgeTypeId GetDataType() => Spec;
    }

    public sealed class InternalDefinition : Definition
    {
        internal InternalDefinition(string name, ForgeTypeId spec, BuiltInParameter builtIn) : base(name, spec) { BuiltInParameter = builtIn; }
        public BuiltInParameter BuiltInParameter { get; }
    }

    public sealed class ExternalDefinition : Definition
    {
        internal ExternalDefinition(string name, ForgeTypeId spec, Guid guid) : base(name, spec) { GUID = guid; }
        public Guid GUID { get; }
    }

    public sealed class Definitions : ApiArray<Definition>
    {
        public Definition this[string name] => this.FirstOrDefault(d => d.Name == name);
    }

    public sealed class DefinitionGroup
    {
        internal DefinitionGroup(string name) { Name = name; }
        public string Name { get; }
        public Definitions Definitions { get; } = new Definitions();
    }

    public sealed class DefinitionGroups : ApiArray<DefinitionGroup>
    {
        public DefinitionGroup this[string name] => this.FirstOrDefault(g => g.Name == name);
    }

    /// <summary>Файл спільних параметрів: рядки GROUP (ID, назва) і PARAM (GUID, назва, DATATYPE, …, GROUP).</summary>
    public sealed class DefinitionFile
    {
        private DefinitionFile() { }
        public DefinitionGroups Groups { get; } = new DefinitionGroups();

        internal static DefinitionFile Parse(string filename, string text)
        {
            var file = new DefinitionFile();
            var byId = new Dictionary<string, DefinitionGroup>();
            bool meta = false;
            foreach (string line in text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] f = line.Split('\t');
                if (f[0] == "META") meta = true;
                else if (f[0] == "GROUP" && f.Length >= 3)
                {
                    var group = new DefinitionGroup(f[2]);
                    byId[f[1]] = group;
                    file.Groups.Append(group);
                }
                else if (f[0] == "PARAM")
                {
                    if (f.Length < 6 || !byId.TryGetValue(f[5], out DefinitionGroup group) || !Guid.TryParse(f[1], out Guid guid))
                        throw new RevitInvalid("файл спільних параметрів: рядок «" + line + "» не читається");
                    string spec = f[3] == "TEXT" ? "Text" : f[3] == "URL" ? "Url" : f[3];
                    group.Definitions.Append(new ExternalDefinition(f[2], SpecTypeId.Of(spec), guid));
                }
            }
            if (!meta) throw new RevitInvalid("«" + filename + "» — не файл спільних параметрів");
            return file;
        }
    }

    // ------------------------------------------------------------------ параметри й типи сімейства

    public sealed class FamilyParameter
    {
        private readonly Guid? _guid;

        internal FamilyParameter(string name, ForgeTypeId spec, ForgeTypeId group, bool isInstance, Guid? guid, BuiltInParameter builtIn)
        {
            Definition = new InternalDefinition(name, spec, builtIn);
            Group = group;
            IsInstance = isInstance;
            _guid = guid;
            StorageType = SpecTypeId.StorageOf(spec);
        }

        public Definition Definition { get; }
        internal ForgeTypeId Group { get; }
        internal BuiltInParameter BuiltIn => ((InternalDefinition)Definition).BuiltInParameter;
        public StorageType StorageType { get; }
        public bool IsReadOnly => false;
        public bool IsInstance { get; }
        public bool IsShared => _guid.HasValue;
        public Guid GUID => _guid ?? throw new RevitInvalid("«" + Definition.Name + "» — не спільний параметр");
        public string Formula { get; internal set; }

        /// <summary>Джерело й дільник формули «параметр / ціле».</summary>
        internal FamilyParameter Source { get; set; }
        internal int Divisor { get; set; } = 1;
    }

    public sealed class FamilyType
    {
        internal FamilyType(string name) { Name = name; }
        public string Name { get; internal set; }
        internal Dictionary<FamilyParameter, object> Values { get; } = new Dictionary<FamilyParameter, object>();

        /// <summary>Значення параметра з формулою рахується з джерела в цьому ж типі.</summary>
        internal object Raw(FamilyParameter p) =>
            p.Source != null ? (Raw(p.Source) is double d ? d / p.Divisor : (object)null)
            : Values.TryGetValue(p, out object v) ? v : null;

        public bool HasValue(FamilyParameter p) => Raw(p) != null;
        public double? AsDouble(FamilyParameter p) => Raw(p) as double?;
        public int? AsInteger(FamilyParameter p) => Raw(p) as int?;
        public string AsString(FamilyParameter p) => Raw(p) as string;
        public ElementId AsElementId(FamilyParameter p) => Raw(p) as ElementId;
    }

    public sealed class FamilyTypeSet : IEnumerable<FamilyType>
    {
        private readonly List<FamilyType> _items;
        internal FamilyTypeSet(List<FamilyType> items) { _items = items; }
        public IEnumerator<FamilyType> GetEnumerator() => _items.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class FamilyParameterSet : IEnumerable<FamilyParameter>
    {
        private readonly List<FamilyParameter> _items;
        internal FamilyParameterSet(List<FamilyParameter> items) { _items = items; }
        public IEnumerator<FamilyParameter> GetEnumerator() => _items.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Параметри й типи документа сімейства; кожна зміна — у транзакції.</summary>
    public sealed class FamilyManager
    {
        private readonly Document _doc;
        private readonly List<FamilyParameter> _parameters = new List<FamilyParameter>();
        private readonly List<FamilyType> _types = new List<FamilyType>();
        private FamilyType _current;

        internal FamilyManager(Document doc) { _doc = doc; }

        public FamilyParameterSet Parameters => new FamilyParameterSet(_parameters);
        public FamilyTypeSet Types => new FamilyTypeSet(_types);

        public FamilyType CurrentType
        {
            get => _current;
            set
            {
                if (value == null || !_types.Contains(value)) throw new RevitArgument("типу немає в сімействі");
                FamilyType old = _current;
                _doc.Change(() => _current = old);
                _current = value;
            }
        }

        internal void Seed(FamilyParameter p) => _parameters.Add(p);

        internal FamilyType SeedType(string name)
        {
            var type = new FamilyType(name);
            _types.Add(type);
            _current ??= type;
            return type;
        }

        public FamilyParameter get_Parameter(BuiltInParameter id) => _parameters.FirstOrDefault(p => p.BuiltIn == id && id != BuiltInParameter.INVALID);
        public FamilyParameter get_Parameter(Guid guid) => _parameters.FirstOrDefault(p => p.IsShared && p.GUID == guid);
        public FamilyParameter get_Parameter(string name) => _parameters.FirstOrDefault(p => p.Definition.Name == name);

        public FamilyParameter AddParameter(string parameterName, ForgeTypeId groupTypeId, ForgeTypeId specTypeId, bool isInstance) =>
            Add(new FamilyParameter(parameterName, specTypeId, groupTypeId, isInstance, null, BuiltInParameter.INVALID));

        public FamilyParameter AddParameter(ExternalDefinition familyDefinition, ForgeTypeId groupTypeId, bool isInstance)
        {
            if (get_Parameter(familyDefinition.GUID) != null) throw new RevitInvalid("спільний «" + familyDefinition.Name + "» уже є в сімействі");
            return Add(new FamilyParameter(familyDefinition.Name, familyDefinition.GetDataType(), groupTypeId, isInstance, familyDefinition.GUID, BuiltInParameter.INVALID));
        }

        private FamilyParameter Add(FamilyParameter p)
        {
            if (!RevitNameOk(p.Definition.Name) || get_Parameter(p.Definition.Name) != null)
                throw new RevitArgument("ім’я параметра «" + p.Definition.Name + "» порожнє, недопустиме або вже є");
            _doc.Change(() => _parameters.Remove(p));
            _parameters.Add(p);
            return p;
        }

        private static bool RevitNameOk(string name) =>
            !string.IsNullOrEmpty(name) && name.IndexOfAny("\\:{}[]|;<>?`~".ToCharArray()) < 0;

        /// <summary>Новий тип з копією значень поточного; він стає поточним.</summary>
        public FamilyType NewType(string typeName)
        {
            if (!RevitNameOk(typeName) || _types.Any(t => t.Name == typeName))
                throw new RevitArgument("тип «" + typeName + "» уже є або ім’я недопустиме");
            var type = new FamilyType(typeName);
            if (_current != null)
                foreach (var pair in _current.Values) type.Values[pair.Key] = pair.Value;
            FamilyType old = _current;
            _doc.Change(() => { _types.Remove(type); _current = old; });
            _types.Add(type);
            _current = type;
            return type;
        }

        public void DeleteCurrentType()
        {
            FamilyType gone = _current ?? throw new RevitInvalid("поточного типу немає");
            int at = _types.IndexOf(gone);
            _doc.Change(() => { _types.Insert(at, gone); _current = gone; });
            _types.RemoveAt(at);
            _current = _types.FirstOrDefault();
        }

        public void Set(FamilyParameter familyParameter, double value) => Put(familyParameter, StorageType.Double, value);
        public void Set(FamilyParameter familyParameter, int value) => Put(familyParameter, StorageType.Integer, value);
        public void Set(FamilyParameter familyParameter, string value) => Put(familyParameter, StorageType.String, value ?? "");
        public void Set(FamilyParameter familyParameter, ElementId value) => Put(familyParameter, StorageType.ElementId, value);

        private void Put(FamilyParameter p, StorageType storage, object value)
        {
            FamilyType type = _current ?? throw new RevitInvalid("поточного типу немає");
            if (!_parameters.Contains(p)) throw new RevitArgument("параметра немає в сімействі");
            if (p.StorageType != storage) throw new RevitArgument("«" + p.Definition.Name + "» зберігає " + p.StorageType + ", а не " + storage);
            if (p.Formula != null) throw new RevitInvalid("«" + p.Definition.Name + "» рахує формула");
            bool had = type.Values.TryGetValue(p, out object old);
            _doc.Change(() => { if (had) type.Values[p] = old; else type.Values.Remove(p); });
            type.Values[p] = value;
        }

        /// <summary>Формула «параметр / ціле»; її значення для кожного типу рахує сам тип.</summary>
        public void SetFormula(FamilyParameter familyParameter, string formula)
        {
            FamilyParameter source = null;
            int divisor = 1;
            if (formula != null)
            {
                // Only the form "name / whole number" is accepted, and each type computes the
                // result when it is read. Revit parses general formula expressions, including
                // arithmetic, functions and conditionals.
                string[] parts = formula.Split('/');
                source = parts.Length == 2 ? get_Parameter(parts[0].Trim()) : null;
                if (source == null) throw new RevitArgument("формула «" + formula + "»: невідомий параметр");
                if (!int.TryParse(parts[1].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out divisor) || divisor < 1)
                    throw new RevitArgument("формула «" + formula + "»: дільник — ціле число від 1");
                if (source == familyParameter || source.StorageType != StorageType.Double || familyParameter.StorageType != StorageType.Double)
                    throw new RevitArgument("формула «" + formula + "»: несумісні одиниці");
            }
            string oldFormula = familyParameter.Formula;
            FamilyParameter oldSource = familyParameter.Source;
            int oldDivisor = familyParameter.Divisor;
            _doc.Change(() => { familyParameter.Formula = oldFormula; familyParameter.Source = oldSource; familyParameter.Divisor = oldDivisor; });
            familyParameter.Formula = formula;
            familyParameter.Source = source;
            familyParameter.Divisor = divisor;
        }

        public bool CanElementParameterBeAssociated(Parameter elementParameter) =>
            elementParameter != null && !elementParameter.IsReadOnly && elementParameter.Element.Document == _doc;

        public void AssociateElementParameterToFamilyParameter(Parameter elementParameter, FamilyParameter familyParameter)
        {
            if (!CanElementParameterBeAssociated(elementParameter)) throw new RevitArgument("параметр елемента не можна зв’язати");
            if (familyParameter != null && familyParameter.StorageType != elementParameter.StorageType)
                throw new RevitArgument("«" + familyParameter.Definition.Name + "» зберігає " + familyParameter.StorageType + ", а параметр елемента — " + elementParameter.StorageType);
            FamilyParameter old = elementParameter.Associated;
            _doc.Change(() => elementParameter.Associated = old);
            elementParameter.Associated = familyParameter;
        }

        public FamilyParameter GetAssociatedFamilyParameter(Parameter elementParameter) => elementParameter?.Associated;
    }

    // ------------------------------------------------------------------ матеріали, рівні, види

    public struct Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
    }

    public class Material : Element
    {
        private Color _color = new Color(127, 127, 127);

        public Color Color
        {
            get => _color;
            set { Color old = _color; Document.Change(() => _color = old); _color = value; }
        }

        public static ElementId Create(Document document, string name)
        {
            if (document.Elements.OfType<Material>().Any(m => m.Name == name))
                throw new RevitArgument("матеріал «" + name + "» уже є");
            var material = new Material();
            document.Add(material);
            material.Name = name;
            return material.Id;
        }
    }

    public class Level : Element
    {
        /// <summary>
        /// The setter is internal here. Revit lets add-in code set a level's elevation.
        /// </summary>
        public double Elevation { get; internal set; }
    }

    public class View : Element
    {
        public ViewType ViewType { get; protected set; }
        public bool IsTemplate { get; internal set; }
    }

    public class ViewPlan : View
    {
        internal ViewPlan(ViewType type, Level level) { ViewType = type; GenLevel = level; }
        public Level GenLevel { get; }
    }
}
