// Stand-in for Revit's Autodesk.Revit.DB (RevitAPI.dll), not Revit itself: an in-memory model read
// from a JSON model file (see ModelFile.cs), with only the members the add-in calls.
using System.Collections;
using System.Globalization;
using System.Text.RegularExpressions;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    public enum StorageType { None, Integer, Double, String, ElementId }

    public enum BuiltInParameter { INVALID = -1, CURVE_ELEM_LENGTH = -1001, ALL_MODEL_INSTANCE_COMMENTS = -1002 }

    /// <summary>
    /// These numeric values differ from Revit's own category and parameter ids, which are much
    /// larger in magnitude, so only the enum members line up with Revit.
    /// </summary>
    public enum BuiltInCategory
    {
        INVALID = -1, OST_Walls = -2001, OST_Doors = -2002, OST_Windows = -2003, OST_Floors = -2004,
        OST_Roofs = -2005, OST_Rooms = -2006, OST_Furniture = -2007, OST_GenericModel = -2008,
        OST_Mass = -2009, OST_MechanicalEquipment = -2010, OST_SpecialityEquipment = -2011,
        OST_StructuralColumns = -2012, OST_StructuralFraming = -2013, OST_StructuralFoundation = -2014,
        OST_Levels = -2015, OST_PipeCurves = -2016, OST_DuctCurves = -2017, OST_LightingFixtures = -2018,
    }

    public enum TransactionStatus { Uninitialized, Started, Committed, RolledBack }

    public class ElementId
    {
        public ElementId(long id) { Value = id; }
        public ElementId(BuiltInCategory category) { Value = (long)category; }
        public long Value { get; }
        public int IntegerValue => (int)Value;
        public override bool Equals(object obj) => obj is ElementId o && o.Value == Value;
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
    }

    public class ElementSet { }

    public class Category
    {
        internal static readonly Dictionary<BuiltInCategory, string> Names = new Dictionary<BuiltInCategory, string>
        {
            { BuiltInCategory.OST_Walls, "Walls" }, { BuiltInCategory.OST_Doors, "Doors" },
            { BuiltInCategory.OST_Windows, "Windows" }, { BuiltInCategory.OST_Floors, "Floors" },
            { BuiltInCategory.OST_Roofs, "Roofs" }, { BuiltInCategory.OST_Rooms, "Rooms" },
            { BuiltInCategory.OST_Furniture, "Furniture" }, { BuiltInCategory.OST_GenericModel, "Generic Models" },
            { BuiltInCategory.OST_Mass, "Mass" }, { BuiltInCategory.OST_MechanicalEquipment, "Mechanical Equipment" },
            { BuiltInCategory.OST_SpecialityEquipment, "Specialty Equipment" },
            { BuiltInCategory.OST_StructuralColumns, "Structural Columns" },
            { BuiltInCategory.OST_StructuralFraming, "Structural Framing" },
            { BuiltInCategory.OST_StructuralFoundation, "Structural Foundations" },
            { BuiltInCategory.OST_Levels, "Levels" }, { BuiltInCategory.OST_PipeCurves, "Pipes" },
            { BuiltInCategory.OST_DuctCurves, "Ducts" }, { BuiltInCategory.OST_LightingFixtures, "Lighting Fixtures" },
        };
        internal static readonly List<Category> All = Names.Select(kv => new Category(kv.Key, kv.Value)).ToList();

        private Category(BuiltInCategory bic, string name) { Id = new ElementId(bic); Name = name; }
        public string Name { get; }
        public ElementId Id { get; }

        internal static Category ByName(string name) =>
            All.FirstOrDefault(c => c.Name == name) ?? throw new InvalidDataException("Unknown category: " + name);
        internal static Category ById(ElementId id) =>
            All.FirstOrDefault(c => c.Id.Equals(id)) ?? throw new ArgumentException("Not a category id: " + id);
    }

    public class Settings
    {
        public IReadOnlyList<Category> Categories => Category.All;
    }

    public class Definition
    {
        internal Definition(string name) { Name = name; }
        public string Name { get; }
    }

    public class Parameter
    {
        private const double MmPerFt = 304.8;
        private readonly Element _owner;
        private object _value;
        internal readonly BuiltInParameter BuiltIn;
        internal readonly string Unit;

        internal Parameter(Element owner, string name, StorageType storage, object value, bool readOnly,
            BuiltInParameter builtIn = BuiltInParameter.INVALID, string unit = "")
        {
            _owner = owner; Definition = new Definition(name); StorageType = storage; _value = value;
            IsReadOnly = readOnly; BuiltIn = builtIn; Unit = unit ?? "";
        }

        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly { get; }
        public bool HasValue => _value != null;

        public string AsString() => StorageType == StorageType.String ? (string)_value : null;
        public int AsInteger() => StorageType == StorageType.Integer && _value != null ? (int)_value : 0;
        public double AsDouble() => StorageType == StorageType.Double && _value != null ? (double)_value : 0.0;
        public ElementId AsElementId() => StorageType == StorageType.ElementId ? (ElementId)_value : null;

        /// <summary>
        /// Formats by the parameter's own unit tag with at most three decimals, whereas Revit
        /// formats by the document's unit settings.
        /// </summary>
        public string AsValueString()
        {
            switch (StorageType)
            {
                case StorageType.Double:
                    double ft = AsDouble();
                    if (Unit == "mm") return (ft * MmPerFt).ToString("0.###", CultureInfo.InvariantCulture) + " mm";
                    if (Unit == "m") return (ft * MmPerFt / 1000).ToString("0.###", CultureInfo.InvariantCulture) + " m";
                    return ft.ToString("0.###", CultureInfo.InvariantCulture) + (Unit == "ft" ? " ft" : "");
                case StorageType.Integer: return AsInteger().ToString(CultureInfo.InvariantCulture);
                case StorageType.ElementId:
                    var id = AsElementId();
                    return id == null ? "" : _owner.Document.GetElement(id)?.Name ?? "";
                default: return AsString();
            }
        }

        public bool Set(string value) => Store(StorageType.String, value);
        public bool Set(int value) => Store(StorageType.Integer, value);
        public bool Set(double value) => Store(StorageType.Double, value);
        public bool Set(ElementId value) => Store(StorageType.ElementId, value);

        /// <summary>Parses text in the parameter's display units, e.g. "3000 mm", "3 m", "9.8 ft" or "3000".</summary>
        public bool SetValueString(string text)
        {
            if (StorageType == StorageType.Integer)
                return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) && Set(i);
            if (StorageType != StorageType.Double) return false;
            var m = Regex.Match(text ?? "", @"^\s*(-?\d+(?:\.\d+)?)\s*(mm|m|ft|')?\s*$");
            if (!m.Success) return false;
            double v = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            string unit = m.Groups[2].Success ? m.Groups[2].Value : Unit;
            double ft = unit == "mm" ? v / MmPerFt : unit == "m" ? v * 1000 / MmPerFt : v;
            return Set(ft);
        }

        private bool Store(StorageType type, object value)
        {
            if (IsReadOnly) throw new InvalidOperationException("The parameter is read-only.");
            if (type != StorageType) return false;
            object old = _value;
            _owner.Document.Change(() => _value = old);
            _value = value;
            return true;
        }
    }

    public class Element
    {
        internal readonly List<Parameter> Params = new List<Parameter>();
        internal ElementId HostId;

        public ElementId Id { get; internal set; }
        public virtual string Name { get; set; } = "";
        public Category Category { get; internal set; }
        public Document Document { get; internal set; }
        public Location Location { get; internal set; }
        public IList<Parameter> Parameters => Params;

        public Parameter LookupParameter(string name) => Params.FirstOrDefault(p => p.Definition.Name == name);
        public Parameter get_Parameter(BuiltInParameter parameterId) => Params.FirstOrDefault(p => p.BuiltIn == parameterId);

        internal Parameter AddParameter(string name, StorageType storage, object value, bool readOnly = false,
            BuiltInParameter builtIn = BuiltInParameter.INVALID, string unit = "")
        {
            var p = new Parameter(this, name, storage, value, readOnly, builtIn, unit);
            Params.Add(p);
            return p;
        }
    }

    public class ElementType : Element { }

    public class Family : Element { }

    public class FamilySymbol : ElementType
    {
        private bool _active;
        internal FamilySymbol(bool active) { _active = active; }
        public Family Family { get; internal set; }
        public string FamilyName => Family?.Name ?? "";
        public bool IsActive => _active;
        public void Activate()
        {
            if (_active) return;
            Document.Change(() => _active = false);
            _active = true;
        }
    }

    public class FamilyInstance : Element
    {
        public FamilySymbol Symbol { get; internal set; }
    }

    public class Level : Element
    {
        public double Elevation { get; internal set; }
    }

    public class DirectShape : Element
    {
        private readonly List<GeometryObject> _shape = new List<GeometryObject>();

        public static DirectShape CreateElement(Document document, ElementId categoryId)
        {
            var ds = new DirectShape { Category = Category.ById(categoryId) };
            ds.AddParameter("Comments", StorageType.String, "", builtIn: BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            return (DirectShape)document.Add(ds);
        }

        public void SetShape(IList<GeometryObject> shape)
        {
            var old = _shape.ToList();
            Document.Change(() => { _shape.Clear(); _shape.AddRange(old); });
            _shape.Clear();
            _shape.AddRange(shape);
        }
    }

    public class Location { }

    public class LocationPoint : Location
    {
        public XYZ Point { get; internal set; }
    }

    public class LocationCurve : Location
    {
        public Curve Curve { get; internal set; }
    }

    public class XYZ
    {
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static readonly XYZ BasisZ = new XYZ(0, 0, 1);
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double DistanceTo(XYZ o) => Math.Sqrt((X - o.X) * (X - o.X) + (Y - o.Y) * (Y - o.Y) + (Z - o.Z) * (Z - o.Z));
    }

    public abstract class GeometryObject { }

    public abstract class Curve : GeometryObject
    {
        public abstract double Length { get; }
        public abstract XYZ GetEndPoint(int index);
    }

    public class Line : Curve
    {
        private readonly XYZ _a, _b;
        private Line(XYZ a, XYZ b) { _a = a; _b = b; }
        /// <summary>
        /// Only lines under 1e-9 ft are rejected here, while Revit rejects any line shorter than
        /// its short-curve tolerance.
        /// </summary>
        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            if (endpoint1.DistanceTo(endpoint2) < 1e-9) throw new ArgumentException("The line is too short.");
            return new Line(endpoint1, endpoint2);
        }
        public override double Length => _a.DistanceTo(_b);
        public override XYZ GetEndPoint(int index) => index == 0 ? _a : _b;
    }

    public class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> _curves = new List<Curve>();
        public void Append(Curve curve) => _curves.Add(curve);
        public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Solid : GeometryObject
    {
        public double Volume { get; internal set; }
    }

    public static class GeometryCreationUtilities
    {
        /// <summary>Extrudes the profile loops; the solid's volume is the loops' area times the distance.</summary>
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist)
        {
            if (extrusionDist <= 0) throw new ArgumentException("The extrusion distance must be positive.");
            double area = 0;
            foreach (var loop in profileLoops)
            {
                double a = 0;
                foreach (var c in loop)
                {
                    XYZ p = c.GetEndPoint(0), q = c.GetEndPoint(1);
                    a += p.X * q.Y - q.X * p.Y;
                }
                area += Math.Abs(a) / 2;
            }
            return new Solid { Volume = area * extrusionDist };
        }
    }

    public abstract class ElementFilter
    {
        internal abstract bool Passes(Element e);
    }

    public class ElementCategoryFilter : ElementFilter
    {
        private readonly ElementId _categoryId;
        public ElementCategoryFilter(ElementId categoryId) { _categoryId = categoryId; }
        internal override bool Passes(Element e) => e.Category != null && e.Category.Id.Equals(_categoryId);
    }

    /// <summary>
    /// Iterating or counting with no filter applied works here, whereas Revit throws when a
    /// collector has no filter.
    /// </summary>
    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> _items;
        public FilteredElementCollector(Document document) { _items = document.Elements; }
        public FilteredElementCollector WherePasses(ElementFilter filter) { _items = _items.Where(filter.Passes); return this; }
        public FilteredElementCollector WhereElementIsNotElementType() { _items = _items.Where(e => !(e is ElementType)); return this; }
        public FilteredElementCollector OfClass(Type type) { _items = _items.Where(type.IsInstanceOfType); return this; }
        public int GetElementCount() => _items.Count();
        public IEnumerator<Element> GetEnumerator() => _items.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Transaction : IDisposable
    {
        private readonly Document _doc;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        internal readonly List<Action> Undo = new List<Action>();

        public Transaction(Document document, string name) { _doc = document; }
        public bool HasStarted() => _status != TransactionStatus.Uninitialized;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;

        public TransactionStatus Start()
        {
            if (HasStarted()) throw new InvalidOperationException("The transaction has already been started.");
            if (_doc.Open != null) throw new InvalidOperationException("Another transaction is already open in the document.");
            _doc.Open = this;
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit() => End(TransactionStatus.Committed);

        public TransactionStatus RollBack()
        {
            if (_status == TransactionStatus.Started)
                for (int i = Undo.Count - 1; i >= 0; i--) Undo[i]();
            return End(TransactionStatus.RolledBack);
        }

        private TransactionStatus End(TransactionStatus status)
        {
            if (_status != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not been started.");
            Undo.Clear();
            _doc.Open = null;
            return _status = status;
        }

        public void Dispose()
        {
            if (_status == TransactionStatus.Started) RollBack();
        }
    }

    public class Document
    {
        private readonly List<Element> _elements = new List<Element>();
        private long _nextId = 100000;
        internal Transaction Open;

        internal Document(Application application, string path)
        {
            Application = application;
            PathName = path;
            Title = Path.GetFileNameWithoutExtension(path);
            Create = new Creation.Document(this);
        }

        public string Title { get; internal set; }
        public string PathName { get; }
        /// <summary>
        /// Always false in this stub; Revit reports true for family documents.
        /// </summary>
        public bool IsFamilyDocument => false;
        public Settings Settings { get; } = new Settings();
        public Application Application { get; }
        public Creation.Document Create { get; }
        public bool IsModifiable => Open != null;
        internal IEnumerable<Element> Elements => _elements;

        public Element GetElement(ElementId id) => id == null ? null : _elements.FirstOrDefault(e => e.Id.Equals(id));

        /// <summary>Deletes the element and the elements hosted on it; returns every deleted id.</summary>
        public ICollection<ElementId> Delete(ElementId elementId)
        {
            var target = GetElement(elementId) ?? throw new ArgumentException("The element does not exist in the document.");
            var gone = new List<Element> { target };
            gone.AddRange(_elements.Where(e => elementId.Equals(e.HostId)));
            foreach (var e in gone) Remove(e);
            return gone.Select(e => e.Id).ToList();
        }

        /// <summary>
        /// Does nothing in this stub, whereas Revit updates the model's derived data.
        /// </summary>
        public void Regenerate() { }

        internal void Change(Action undo)
        {
            if (Open == null) throw new InvalidOperationException("Attempt to modify the model outside of transaction.");
            Open.Undo.Add(undo);
        }

        internal Element Add(Element e, long id = 0)
        {
            if (id == 0) Change(() => _elements.Remove(e));
            e.Id = new ElementId(id != 0 ? id : _nextId++);
            e.Document = this;
            _elements.Add(e);
            return e;
        }

        private void Remove(Element e)
        {
            int at = _elements.IndexOf(e);
            Change(() => _elements.Insert(at, e));
            _elements.RemoveAt(at);
        }
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural, Beam, Column }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Structure;

    public class Document
    {
        private readonly DB.Document _doc;
        internal Document(DB.Document doc) { _doc = doc; }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            if (!symbol.IsActive) throw new InvalidOperationException("The symbol is not active.");
            var inst = new FamilyInstance
            {
                Name = symbol.Name, Category = symbol.Category, Symbol = symbol,
                Location = new LocationPoint { Point = location },
            };
            inst.AddParameter("Comments", StorageType.String, "", builtIn: BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            inst.AddParameter("Level", StorageType.ElementId, level.Id, readOnly: true);
            return (FamilyInstance)_doc.Add(inst);
        }
    }
}
