// Part of the Revit stand-in (stubs/RevitAPI): elements, parameters, documents, transactions and
// failures, written from what the SyleBex add-in calls. Not Revit; it does just enough of the work.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.Exceptions
{
    public class ArgumentException : System.ArgumentException
    {
        public ArgumentException(string message) : base(message) { }
    }

    public class InvalidOperationException : System.InvalidOperationException
    {
        public InvalidOperationException(string message) : base(message) { }
    }

    public class ModificationOutsideTransactionException : InvalidOperationException
    {
        public ModificationOutsideTransactionException(string message) : base(message) { }
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.DB
{
    using RevitArgument = Autodesk.Revit.Exceptions.ArgumentException;
    using RevitInvalid = Autodesk.Revit.Exceptions.InvalidOperationException;

    public enum StorageType { None, Integer, Double, String, ElementId }

    /// <summary>Вбудовані параметри, які викликає додаток; числа, які він приводить, — ті самі.</summary>
    public enum BuiltInParameter
    {
        INVALID = -1,
        FAMILY_SHARED = -1012834,
        RBS_DUCT_FLOW_PARAM = -1013405,
        RBS_DUCT_FLOW_DIRECTION_PARAM = -1140219,
        FAMILY_ALWAYS_VERTICAL = -1500001,
        FAMILY_WORK_PLANE_BASED,
        MATERIAL_ID_PARAM,
        IS_VISIBLE_PARAM,
        CONNECTOR_WIDTH,
        CONNECTOR_HEIGHT,
        CONNECTOR_DIAMETER,
        CONNECTOR_RADIUS,
        RBS_DUCT_FLOW_CONFIGURATION_PARAM,
        RBS_CURVE_WIDTH_PARAM,
        RBS_CURVE_HEIGHT_PARAM,
        RBS_CURVE_DIAMETER_PARAM,
        IFC_EXPORT_ELEMENT_TYPE_AS,
        ALL_MODEL_MANUFACTURER,
        ALL_MODEL_MODEL,
        ALL_MODEL_DESCRIPTION,
        ALL_MODEL_URL,
        ALL_MODEL_TYPE_COMMENTS,
        ALL_MODEL_INSTANCE_COMMENTS,
    }

    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_GenericModel = -2000151,
        OST_DuctTerminal = -2008013,
        OST_MechanicalEquipment = -2001140,
        OST_DuctCurves = -2008000,
        OST_Levels = -2000240,
    }

    public sealed class ElementId : IEquatable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1);

        public ElementId(int id) { IntegerValue = id; }
        public ElementId(BuiltInCategory category) : this((int)category) { }

        public int IntegerValue { get; }

        public bool Equals(ElementId other) => other is not null && other.IntegerValue == IntegerValue;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => IntegerValue;
        public override string ToString() => IntegerValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public class Element
    {
        private readonly Dictionary<BuiltInParameter, Parameter> _parameters = new Dictionary<BuiltInParameter, Parameter>();
        private string _name = "";

        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public Document Document { get; internal set; }

        public virtual string Name
        {
            get => _name;
            set { string old = _name; Document?.Change(() => _name = old); _name = value; }
        }

        public Parameter get_Parameter(BuiltInParameter parameterId) =>
            _parameters.TryGetValue(parameterId, out Parameter p) ? p : null;

        /// <summary>Дає елементу вбудований параметр (0, "" або InvalidElementId).</summary>
        internal Parameter AddParameter(BuiltInParameter id, StorageType storage, bool readOnly = false)
        {
            var p = new Parameter(this, id, storage, readOnly);
            _parameters[id] = p;
            return p;
        }

        internal IEnumerable<Parameter> Parameters => _parameters.Values;

        /// <summary>
        /// Any element type that does not override these gets null here. In Revit, model elements
        /// such as ducts return their geometry and bounding box.
        /// </summary>
        public virtual GeometryElement get_Geometry(Options options) => null;
        public virtual BoundingBoxXYZ get_BoundingBox(View view) => null;

        /// <summary>Після зміни значення параметра: елемент може узгодити пов'язані з ним.</summary>
        internal virtual void OnParameterSet(Parameter parameter) { }
    }

    public sealed class Parameter
    {
        private object _value;

        internal Parameter(Element element, BuiltInParameter id, StorageType storage, bool readOnly)
        {
            Element = element;
            Id = id;
            StorageType = storage;
            IsReadOnly = readOnly;
            _value = storage switch
            {
                StorageType.Integer => 0,
                StorageType.Double => 0.0,
                StorageType.String => "",
                StorageType.ElementId => ElementId.InvalidElementId,
                _ => null,
            };
        }

        public Element Element { get; }
        public BuiltInParameter Id { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly { get; }

        /// <summary>Параметр сімейства, з яким зв'язано цей параметр елемента.</summary>
        internal FamilyParameter Associated { get; set; }

        /// <summary>Зв'язаний параметр бере значення поточного типу сімейства.</summary>
        private object Value
        {
            get
            {
                FamilyType current = Associated != null ? Element.Document?.FamilyManager?.CurrentType : null;
                return current != null && current.HasValue(Associated) ? current.Raw(Associated) : _value;
            }
        }

        public bool Set(double value) => Put(StorageType.Double, value);
        public bool Set(int value) => Put(StorageType.Integer, value);
        public bool Set(string value) => Put(StorageType.String, value ?? "");
        public bool Set(ElementId value) => Put(StorageType.ElementId, value ?? ElementId.InvalidElementId);

        /// <summary>Початкове значення без транзакції (шаблон, завантаження).</summary>
        internal void Seed(object value) { _value = value; }

        private bool Put(StorageType storage, object value)
        {
            if (storage != StorageType || IsReadOnly) return false;
            object old = _value;
            Element.Document?.Change(() => _value = old);
            _value = value;
            Element.OnParameterSet(this);
            return true;
        }

        public double AsDouble() => Value is double d ? d : 0.0;
        public int AsInteger() => Value is int i ? i : 0;
        public string AsString() => Value as string;
        public ElementId AsElementId() => Value as ElementId ?? ElementId.InvalidElementId;
    }

    public sealed class ElementSet : IEnumerable<Element>
    {
        /// <summary>
        /// Nothing can add to this list, so the set always enumerates empty. Revit's ElementSet has
        /// Insert and can be filled by callers.
        /// </summary>
        private readonly List<Element> _items = new List<Element>();
        public IEnumerator<Element> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // ------------------------------------------------------------------ транзакції й збої

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error }
    public enum FailureSeverity { None, Warning, Error, DocumentCorruption }
    public enum FailureProcessingResult { Continue, ProceedWithCommit, ProceedWithRollBack, WaitForUserInput }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public sealed class FailureMessageAccessor
    {
        private readonly FailureSeverity _severity;
        private readonly string _text;
        internal FailureMessageAccessor(FailureSeverity severity, string text) { _severity = severity; _text = text; }
        public FailureSeverity GetSeverity() => _severity;
        public string GetDescriptionText() => _text;
    }

    public sealed class FailuresAccessor
    {
        private readonly List<FailureMessageAccessor> _messages;
        internal FailuresAccessor(List<FailureMessageAccessor> messages) { _messages = messages; }
        public IList<FailureMessageAccessor> GetFailureMessages() => _messages.ToList();

        public void DeleteWarning(FailureMessageAccessor message)
        {
            if (message.GetSeverity() != FailureSeverity.Warning)
                throw new RevitArgument("видалити можна лише попередження");
            _messages.Remove(message);
        }
    }

    public sealed class FailureHandlingOptions
    {
        internal IFailuresPreprocessor Preprocessor { get; private set; }
        internal bool ClearAfterRollback { get; private set; }
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { Preprocessor = preprocessor; return this; }
        public FailureHandlingOptions SetClearAfterRollback(bool clear) { ClearAfterRollback = clear; return this; }
    }

    public class Transaction : IDisposable
    {
        private readonly Document _doc;
        private readonly List<Action> _undo = new List<Action>();
        private FailureHandlingOptions _options = new FailureHandlingOptions();
        private TransactionStatus _status = TransactionStatus.Uninitialized;

        public Transaction(Document document, string name)
        {
            _doc = document ?? throw new RevitArgument("document");
            Name = name;
        }

        public string Name { get; }
        internal List<FailureMessageAccessor> Failures { get; } = new List<FailureMessageAccessor>();

        public FailureHandlingOptions GetFailureHandlingOptions() => _options;
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => _options = options;
        public TransactionStatus GetStatus() => _status;

        internal void Journal(Action undo) => _undo.Add(undo);

        public TransactionStatus Start()
        {
            if (_status != TransactionStatus.Uninitialized) throw new RevitInvalid("транзакцію «" + Name + "» вже запускали");
            if (_doc.Active != null) throw new RevitInvalid("у документі вже відкрита транзакція «" + _doc.Active.Name + "»");
            _doc.Active = this;
            return _status = TransactionStatus.Started;
        }

        /// <summary>Збої транзакції йдуть до обробника; помилки, що лишилися, або ProceedWithRollBack — відкат.</summary>
        public TransactionStatus Commit()
        {
            Started();
            if (Failures.Count > 0 && _options.Preprocessor != null)
            {
                FailureProcessingResult result = _options.Preprocessor.PreprocessFailures(new FailuresAccessor(Failures));
                if (result == FailureProcessingResult.ProceedWithRollBack) return RollBack();
            }
            if (Failures.Any(f => f.GetSeverity() != FailureSeverity.Warning)) return RollBack();
            _doc.Active = null;
            return _status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            Started();
            for (int i = _undo.Count - 1; i >= 0; i--) _undo[i]();
            _undo.Clear();
            if (_options.ClearAfterRollback) Failures.Clear();
            _doc.Active = null;
            return _status = TransactionStatus.RolledBack;
        }

        private void Started()
        {
            if (_status != TransactionStatus.Started) throw new RevitInvalid("транзакція «" + Name + "» не запущена");
        }

        public void Dispose()
        {
            if (_status == TransactionStatus.Started) RollBack();
        }
    }

    // ------------------------------------------------------------------ документ

    public enum UnitSystem { Metric, Imperial }

    public sealed class SaveAsOptions
    {
        public bool OverwriteExistingFile { get; set; }
        public int MaximumBackups { get; set; } = 20;
    }

    public partial class Document
    {
        private readonly List<Element> _elements = new List<Element>();
        private int _nextId = 1000;

        internal Document(Autodesk.Revit.ApplicationServices.Application application, string title, bool isFamily)
        {
            Application = application;
            Title = title;
            IsFamilyDocument = isFamily;
            FamilyCreate = new Autodesk.Revit.Creation.FamilyItemFactory(this);
        }

        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public string Title { get; internal set; }
        public string PathName { get; internal set; } = "";
        public bool IsFamilyDocument { get; }
        public Autodesk.Revit.Creation.FamilyItemFactory FamilyCreate { get; }

        internal Transaction Active { get; set; }
        internal IEnumerable<Element> Elements => _elements;

        /// <summary>Кожна зміна — лише у транзакції; <paramref name="undo"/> повертає старий стан при відкаті.</summary>
        internal void Change(Action undo)
        {
            if (Active == null)
                throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException("документ «" + Title + "» змінюють поза транзакцією");
            Active.Journal(undo);
        }

        internal T Add<T>(T element) where T : Element
        {
            Change(() => _elements.Remove(element));
            return Seed(element);
        }

        /// <summary>Елемент документа без транзакції: вміст шаблону чи нового проєкту.</summary>
        internal T Seed<T>(T element) where T : Element
        {
            element.Id = new ElementId(_nextId++);
            element.Document = this;
            _elements.Add(element);
            return element;
        }

        internal void Remove(Element element)
        {
            int at = _elements.IndexOf(element);
            if (at < 0) return;
            Change(() => _elements.Insert(at, element));
            _elements.RemoveAt(at);
        }

        internal void PostWarning(string text) => Post(FailureSeverity.Warning, text);

        internal void Post(FailureSeverity severity, string text)
        {
            if (Active == null) throw new RevitInvalid("збій поза транзакцією: " + text);
            Active.Failures.Add(new FailureMessageAccessor(severity, text));
        }

        public Element GetElement(ElementId id) => id == null ? null : _elements.FirstOrDefault(e => e.Id == id);

        /// <summary>Геометрія рахується з поточного стану на кожен запит, тож перебудовувати нічого.</summary>
        public void Regenerate()
        {
            if (Active == null) throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException("Regenerate поза транзакцією");
        }

        public bool Close(bool saveModified)
        {
            if (Active != null) throw new RevitInvalid("документ «" + Title + "» має відкриту транзакцію");
            if (saveModified && PathName.Length > 0) SaveAs(PathName, new SaveAsOptions { OverwriteExistingFile = true });
            Application.Close(this);
            return true;
        }
    }

    public sealed class DocumentSet : IEnumerable<Document>
    {
        private readonly List<Document> _items = new List<Document>();
        internal void Insert(Document d) => _items.Add(d);
        internal void Erase(Document d) => _items.Remove(d);
        public IEnumerator<Document> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> _items;

        /// <summary>
        /// Here, enumerating a collector with no OfClass applied yields every element. Revit throws
        /// when a collector is iterated without any filter.
        /// </summary>
        public FilteredElementCollector(Document document) { _items = document.Elements.ToList(); }

        public FilteredElementCollector OfClass(Type type)
        {
            // Any type is accepted here, and subclasses match. Revit's OfClass throws for some
            // types that exist only in the API, such as Room.
            _items = _items.Where(type.IsInstanceOfType).ToList();
            return this;
        }

        public IEnumerator<Element> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
