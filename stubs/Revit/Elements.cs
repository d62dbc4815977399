// Stand-in for the Revit host API (Autodesk.Revit.DB): the document, its elements and the filtered
// collectors. A host example fills a Document with Add(element); ids are handed out in that order.
// Indexed properties of the host (get_Parameter, get_Geometry, ...) are plain methods here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB.Visual;

namespace Autodesk.Revit.DB
{
    public class ElementId
    {
        public ElementId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
        public static ElementId InvalidElementId => new ElementId(-1);
        public static bool operator ==(ElementId a, ElementId b) => ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && !ReferenceEquals(b, null) && a.IntegerValue == b.IntegerValue);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
        public override bool Equals(object o) => o is ElementId && (ElementId)o == this;
        public override int GetHashCode() => IntegerValue;
        public override string ToString() => IntegerValue.ToString();
    }

    public class Category
    {
        public Category(BuiltInCategory id, string name) { Id = new ElementId((int)id); Name = name; }
        public ElementId Id { get; }
        public string Name { get; }
    }

    public class Definition
    {
        public string Name { get; set; }
        public BuiltInParameterGroup ParameterGroup { get; set; } = BuiltInParameterGroup.INVALID;
        public ParameterType ParameterType { get; set; }
    }

    /// <summary>
    /// A value by storage type. AsValueString gives the display text a host gives: the number with
    /// its unit for lengths (feet), the referenced element's name for ids.
    /// </summary>
    public class Parameter
    {
        private object m_Value;
        internal Element m_pOwner;
        public Parameter(string name, StorageType storage, object value, BuiltInParameter builtIn = BuiltInParameter.INVALID)
        {
            Definition = new Definition { Name = name };
            StorageType = storage;
            m_Value = value;
            BuiltIn = builtIn;
        }
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public BuiltInParameter BuiltIn { get; }
        public double AsDouble() => m_Value is double ? (double)m_Value : 0;
        public int AsInteger() => m_Value is int ? (int)m_Value : 0;
        public string AsString() => m_Value as string;
        public ElementId AsElementId() => m_Value as ElementId;
        public string AsValueString()
        {
            switch (StorageType)
            {
                case StorageType.Double: return AsDouble().ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + (Definition.ParameterType == ParameterType.Length ? " ft" : "");
                case StorageType.Integer: return AsInteger().ToString();
                case StorageType.ElementId: return m_pOwner?.Document?.GetElement(AsElementId())?.Name;
                default: return AsString();
            }
        }
        /// <summary>
        /// Set here stores any value whatever the storage type, and always returns true, even with
        /// no transaction open. Revit throws when a parameter is changed outside an open
        /// transaction.
        /// </summary>
        public bool Set(double value) { m_Value = value; return true; }
        public bool Set(string value) { m_Value = value; return true; }
    }

    public class Element
    {
        private string m_sName;
        public Element(string name = null, Category category = null) { m_sName = name; Category = category; }
        public ElementId Id { get; internal set; }
        public Document Document { get; internal set; }
        public virtual string Name { get => m_sName; set => m_sName = value; }
        public Category Category { get; set; }
        public Level Level { get; set; }
        public ElementId LevelId => Level?.Id ?? ElementId.InvalidElementId;
        public Location Location { get; set; }
        public DesignOption DesignOption { get; set; }
        public ElementId CreatedPhaseId { get; set; } = ElementId.InvalidElementId;
        public ElementType Type { get; set; }
        public List<Parameter> Parameters { get; } = new List<Parameter>();
        public Parameter AddParameter(Parameter parameter)
        {
            parameter.m_pOwner = this;
            Parameters.Add(parameter);
            return parameter;
        }
        /// <summary>
        /// The element's own geometry; empty gives no geometry.
        /// </summary>
        public List<GeometryObject> Geometry { get; } = new List<GeometryObject>();

        public ElementId GetTypeId() => Type?.Id ?? ElementId.InvalidElementId;
        public void ChangeTypeId(ElementId typeId) { Type = (ElementType)Document.GetElement(typeId); }
        public bool IsHidden(View view) => view != null && view.HiddenElements.Contains(Id);
        public Parameter get_Parameter(BuiltInParameter builtIn) => Parameters.FirstOrDefault(p => p.BuiltIn == builtIn && builtIn != BuiltInParameter.INVALID);
        public Parameter get_Parameter(string name) => Parameters.FirstOrDefault(p => p.Definition.Name == name);
        /// <summary>
        /// The options argument is ignored: the same geometry comes back for every detail level or
        /// view. Revit builds the geometry according to the options given.
        /// </summary>
        public virtual GeometryElement get_Geometry(Options options) => Geometry.Count > 0 ? new GeometryElement(Geometry) : null;
        public virtual BoundingBoxXYZ get_BoundingBox(View view)
        {
            List<XYZ> points = new List<XYZ>();
            Collect(get_Geometry(new Options()), points);
            if (points.Count == 0)
            {
                return null;
            }
            return new BoundingBoxXYZ { Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)), Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)) };
        }
        private static void Collect(GeometryObject geometry, List<XYZ> points)
        {
            if (geometry is GeometryElement) foreach (GeometryObject o in (GeometryElement)geometry) Collect(o, points);
            if (geometry is GeometryInstance) Collect(((GeometryInstance)geometry).GetInstanceGeometry(), points);
            if (geometry is Solid) foreach (Face f in ((Solid)geometry).Faces) points.AddRange(f.Points);
            if (geometry is Mesh) points.AddRange(((Mesh)geometry).Vertices);
        }
    }

    public class ElementType : Element
    {
        public ElementType(string name = null, Category category = null) : base(name, category) { }
    }

    public class Family : Element
    {
        public Family(string name, Category category = null) : base(name, category) { }
        public List<FamilySymbol> Symbols { get; } = new List<FamilySymbol>();
        public FamilyPlacementType FamilyPlacementType { get; set; } = FamilyPlacementType.OneLevelBased;
    }

    /// <summary>
    /// A family type; its geometry, in the family's own coordinates, is what its instances show.
    /// InstanceParameters names the text parameters each new instance gets.
    /// </summary>
    public class FamilySymbol : ElementType
    {
        public FamilySymbol(Family family, string name) : base(name, family.Category) { Family = family; family.Symbols.Add(this); }
        public Family Family { get; }
        public bool IsActive { get; private set; }
        public List<string> InstanceParameters { get; } = new List<string>();
        public void Activate() { IsActive = true; }
        public ElementType Duplicate(string name)
        {
            if (Family.Symbols.Any(s => s.Name == name))
            {
                throw new ArgumentException("The name " + name + " is already in use");
            }
            FamilySymbol copy = new FamilySymbol(Family, name);
            copy.Geometry.AddRange(Geometry);
            copy.Light = Light?.Copy();
            Document.Add(copy);
            return copy;
        }
        internal Lighting.LightType Light { get; set; }
    }

    public class FamilyInstance : Element
    {
        public FamilyInstance(FamilySymbol symbol, Transform transform) : base(null, symbol.Category)
        {
            Type = symbol;
            Location = new LocationPoint(this, transform);
            foreach (string name in symbol.InstanceParameters)
            {
                AddParameter(new Parameter(name, StorageType.String, ""));
            }
        }
        public FamilySymbol Symbol => (FamilySymbol)Type;
        public override string Name { get => Symbol.Name; set { } }
        public Element Host { get; set; }
        public FamilyInstance SuperComponent { get; set; }
        public Transform GetTransform() => ((LocationPoint)Location).Transform;
        public override GeometryElement get_Geometry(Options options) =>
            Symbol.Geometry.Count > 0 ? new GeometryElement(new GeometryObject[] { new GeometryInstance(new GeometryElement(Symbol.Geometry), GetTransform()) }) : null;
    }

    public class WallType : ElementType
    {
        public WallType(string name, WallKind kind) : base(name) { Kind = kind; }
        public WallKind Kind { get; }
    }

    public class Wall : Element
    {
        public Wall(WallType type) : base(null, new Category(BuiltInCategory.OST_Walls, "Walls")) { Type = type; }
        public WallType WallType => (WallType)Type;
        public override string Name { get => Type.Name; set { } }
    }

    public class Material : Element
    {
        public Material(string name, Color color) : base(name) { Color = color; }
        public Color Color { get; set; }
        public ElementId AppearanceAssetId { get; set; } = ElementId.InvalidElementId;
    }

    public class AppearanceAssetElement : Element
    {
        private readonly Asset m_pAsset;
        public AppearanceAssetElement(Asset asset) : base(asset.Name) { m_pAsset = asset; }
        public Asset GetRenderingAsset() => m_pAsset;
    }

    public class Level : Element
    {
        public Level(string name, double elevation) : base(name, new Category(BuiltInCategory.OST_Levels, "Levels")) { ProjectElevation = elevation; }
        public double ProjectElevation { get; }
    }

    public class Phase : Element
    {
        public Phase(string name) : base(name) { }
    }

    public class PhaseFilter : Element
    {
        private readonly PhaseStatusPresentation[] m_Presentations;
        /// <summary>
        /// presentations[i] is the presentation of ElementOnPhaseStatus i.
        /// </summary>
        public PhaseFilter(string name, PhaseStatusPresentation[] presentations) : base(name) { m_Presentations = presentations; }
        public PhaseStatusPresentation GetPhaseStatusPresentation(ElementOnPhaseStatus status) => m_Presentations[(int)status];
    }

    public class Grid : Element
    {
        public Grid(string name, Curve curve) : base(name, new Category(BuiltInCategory.OST_Grids, "Grids")) { Curve = curve; }
        public Curve Curve { get; }
    }

    public class DesignOption : Element
    {
        public bool IsPrimary { get; set; }
    }

    public class ProjectInfo : Element { }
    public class SpatialElement : Element { }
    public class InsulationLiningBase : Element
    {
        public ElementId HostElementId { get; set; }
    }

    public class Location
    {
        public virtual bool Move(XYZ translation) => false;
        public virtual bool Rotate(Line axis, double angle) => false;
    }

    /// <summary>
    /// The placement of a family instance; moving and rotating change its transform.
    /// </summary>
    public class LocationPoint : Location
    {
        internal Transform Transform;
        internal LocationPoint(FamilyInstance owner, Transform transform) { Transform = transform; }
        public XYZ Point => Transform.Origin;
        public override bool Move(XYZ translation) { Transform.Origin = Transform.Origin + translation; return true; }
        /// <summary>
        /// Only the axis start point is used, and vectors are always turned about the vertical, so
        /// a tilted axis gives the wrong result. Revit rotates about the line as given.
        /// </summary>
        public override bool Rotate(Line axis, double angle)
        {
            XYZ o = axis.GetEndPoint(0);
            Func<XYZ, XYZ> turn = v => new XYZ(v.X * Math.Cos(angle) - v.Y * Math.Sin(angle), v.X * Math.Sin(angle) + v.Y * Math.Cos(angle), v.Z);
            Transform = new Transform { BasisX = turn(Transform.BasisX), BasisY = turn(Transform.BasisY), BasisZ = turn(Transform.BasisZ), Origin = o + turn(Transform.Origin - o) };
            return true;
        }
    }

    public class ProjectPosition
    {
        public ProjectPosition(double eastWest, double northSouth, double elevation, double angle) { EastWest = eastWest; NorthSouth = northSouth; Elevation = elevation; Angle = angle; }
        public double Angle { get; }
        public double Elevation { get; }
        public double EastWest { get; }
        public double NorthSouth { get; }
    }

    /// <summary>
    /// The survey point's position; a point at the internal origin reads it as given.
    /// </summary>
    public class ProjectLocation : Element
    {
        private readonly ProjectPosition m_pPosition;
        public ProjectLocation(ProjectPosition position) { m_pPosition = position; }
        public ProjectPosition get_ProjectPosition(XYZ point) =>
            new ProjectPosition(m_pPosition.EastWest + point.X, m_pPosition.NorthSouth + point.Y, m_pPosition.Elevation + point.Z, m_pPosition.Angle);
    }

    public class RevitLinkInstance : Element
    {
        private readonly Document m_pLinkDocument;
        private readonly Transform m_pTransform;
        public RevitLinkInstance(Document linkDocument, Transform transform) : base(linkDocument.Title, new Category(BuiltInCategory.OST_RvtLinks, "RVT Links"))
        {
            m_pLinkDocument = linkDocument;
            m_pTransform = transform;
        }
        public Document GetLinkDocument() => m_pLinkDocument;
        public Transform GetTransform() => m_pTransform;
    }

    public class ElementSet { }
    public class CategorySet { }

    /// <summary>
    /// One transaction at a time may be open on a document, as the host allows; rolling back takes
    /// out the elements added and puts back the ones deleted since the start.
    /// </summary>
    public class Transaction
    {
        private readonly Document m_pDocument;
        private List<Element> m_Before;
        public Transaction(Document document, string name) { m_pDocument = document; }
        public TransactionStatus Start()
        {
            if (m_pDocument.m_pOpenTransaction != null)
            {
                throw new InvalidOperationException("Starting a new transaction is not permitted: another transaction is open in the document");
            }
            m_pDocument.m_pOpenTransaction = this;
            m_Before = new List<Element>(m_pDocument.m_Elements);
            return TransactionStatus.Started;
        }
        /// <summary>
        /// Commit does not check that Start was called first. Revit throws when a transaction is
        /// committed without having been started.
        /// </summary>
        public TransactionStatus Commit()
        {
            m_pDocument.m_pOpenTransaction = null;
            return TransactionStatus.Committed;
        }
        /// <summary>
        /// Only the document's element list is restored. Changes made inside the transaction to
        /// parameter values, locations or geometry stay in place. Revit undoes all of them.
        /// </summary>
        public TransactionStatus RollBack()
        {
            m_pDocument.m_pOpenTransaction = null;
            m_pDocument.m_Elements.Clear();
            m_pDocument.m_Elements.AddRange(m_Before);
            return TransactionStatus.RolledBack;
        }
    }

    public class DocumentSet : IEnumerable<Document>
    {
        internal readonly List<Document> m_Documents = new List<Document>();
        public int Size => m_Documents.Count;
        public IEnumerator<Document> GetEnumerator() => m_Documents.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// A project (or a linked one). Elements are kept in the order they were added.
    /// </summary>
    public class Document
    {
        internal readonly List<Element> m_Elements = new List<Element>();
        internal Transaction m_pOpenTransaction;
        private int m_dwNextId = 100;

        public Document(string title, string pathName)
        {
            Title = title;
            PathName = pathName;
            ProjectInformation = Add(new ProjectInfo());
            Create = new Creation.Document(this);
        }
        public string Title { get; }
        public string PathName { get; }
        /// <summary>
        /// This is fixed at false in this stub. Revit gives true for a family document.
        /// </summary>
        public bool IsFamilyDocument => false;
        public bool IsLinked { get; set; }
        public Guid WorksharingCentralGUID { get; set; }
        public ProjectInfo ProjectInformation { get; }
        public View ActiveView { get; set; }
        public ProjectLocation ActiveProjectLocation { get; set; }
        public Creation.Document Create { get; }
        public IEnumerable<Phase> Phases => m_Elements.OfType<Phase>().ToList();

        /// <summary>
        /// For a host to fill the document: gives the element the next id.
        /// </summary>
        public T Add<T>(T element) where T : Element
        {
            element.Id = new ElementId(m_dwNextId++);
            element.Document = this;
            m_Elements.Add(element);
            return element;
        }
        public Element GetElement(ElementId id) => id == null ? null : m_Elements.FirstOrDefault(e => e.Id == id);
        /// <summary>
        /// Deleting here removes only this one element, needs no open transaction, and returns only
        /// its id. Revit also deletes dependent elements, returns all the deleted ids, and throws
        /// outside a transaction.
        /// </summary>
        public ICollection<ElementId> Delete(ElementId id)
        {
            Element element = GetElement(id);
            if (element == null)
            {
                throw new ArgumentException("The element " + id + " does not exist");
            }
            m_Elements.Remove(element);
            return new List<ElementId> { id };
        }

        /// <summary>
        /// A family file here is a text file: its first line names the family's category, each
        /// further line an instance text parameter of the type. A type already in the document is
        /// not loaded again: false, as the host gives.
        /// </summary>
        public bool LoadFamily(string path, out Family family)
        {
            FamilySymbol symbol;
            bool loaded = LoadFamilySymbol(path, Path.GetFileNameWithoutExtension(path), out symbol);
            family = symbol?.Family;
            return loaded;
        }
        public bool LoadFamilySymbol(string path, string symbolName, out FamilySymbol symbol)
        {
            symbol = null;
            if (!File.Exists(path) || m_Elements.OfType<FamilySymbol>().Any(s => s.Family.Name == Path.GetFileNameWithoutExtension(path) && s.Name == symbolName))
            {
                return false;
            }
            string[] lines = File.ReadAllLines(path);
            Family family = Add(new Family(Path.GetFileNameWithoutExtension(path), new Category((BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), lines[0]), lines[0])));
            symbol = Add(new FamilySymbol(family, symbolName));
            symbol.InstanceParameters.AddRange(lines.Skip(1));
            return true;
        }
    }

    public class FilteredElementIterator
    {
        private readonly IEnumerator<Element> m_It;
        internal FilteredElementIterator(IEnumerable<Element> elements) { m_It = elements.GetEnumerator(); }
        public bool MoveNext() => m_It.MoveNext();
        public Element Current => m_It.Current;
    }

    /// <summary>
    /// Scoped to a view it holds the elements drawn there: those with a category that the view
    /// neither hides nor hides by category. A view of another document is refused, as the host does.
    /// </summary>
    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> m_Elements;
        /// <summary>
        /// This stub lets a collector be read with no filter applied. Revit throws when elements
        /// are extracted or iterated from a collector that has no filter applied.
        /// </summary>
        public FilteredElementCollector(Document document) { m_Elements = document.m_Elements; }
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            View view = document.GetElement(viewId) as View;
            if (view == null)
            {
                throw new ArgumentException("viewId is not a view of this document");
            }
            m_Elements = document.m_Elements.Where(e => e.Category != null && !(e is ElementType) && !(e is View) && !e.IsHidden(view) && view.GetVisibility(e.Category));
        }
        public FilteredElementCollector OfClass(Type type) { m_Elements = m_Elements.Where(type.IsInstanceOfType); return this; }
        public FilteredElementCollector WherePasses(ElementFilter filter) { m_Elements = m_Elements.Where(filter.PassesElement); return this; }
        public IList<Element> ToElements() => m_Elements.ToList();
        public ICollection<ElementId> ToElementIds() => m_Elements.Select(e => e.Id).ToList();
        public FilteredElementIterator GetElementIterator() => new FilteredElementIterator(m_Elements.ToList());
        public IEnumerator<Element> GetEnumerator() => m_Elements.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class ElementFilter
    {
        public abstract bool PassesElement(Element element);
    }

    public class ElementCategoryFilter : ElementFilter
    {
        private readonly int m_dwCategory;
        public ElementCategoryFilter(BuiltInCategory category) { m_dwCategory = (int)category; }
        public override bool PassesElement(Element e) => e.Category != null && e.Category.Id.IntegerValue == m_dwCategory;
    }

    public class ElementIsElementTypeFilter : ElementFilter
    {
        private readonly bool m_bInverted;
        public ElementIsElementTypeFilter(bool inverted) { m_bInverted = inverted; }
        public override bool PassesElement(Element e) => (e is ElementType) != m_bInverted;
    }

    public class LogicalOrFilter : ElementFilter
    {
        private readonly ElementFilter m_pA, m_pB;
        public LogicalOrFilter(ElementFilter a, ElementFilter b) { m_pA = a; m_pB = b; }
        public override bool PassesElement(Element e) => m_pA.PassesElement(e) || m_pB.PassesElement(e);
    }

    public class FamilyInstanceFilter : ElementFilter
    {
        private readonly ElementId m_pSymbolId;
        public FamilyInstanceFilter(Document document, ElementId symbolId) { m_pSymbolId = symbolId; }
        public override bool PassesElement(Element e) => e is FamilyInstance && e.GetTypeId() == m_pSymbolId;
    }

    public static class PartUtils
    {
        // The stand-in's documents hold no parts.
        public static bool HasAssociatedParts(Document document, ElementId id) => false;
        public static ICollection<ElementId> GetAssociatedParts(Document document, ElementId id, bool includePartsWithAssociatedParts, bool includeAllChildren) => new List<ElementId>();
    }

    public static class ElementTransformUtils
    {
        /// <summary>
        /// A family instance moves its placement; any other element its own geometry.
        /// </summary>
        public static void MoveElement(Document document, ElementId id, XYZ translation)
        {
            Element element = document.GetElement(id);
            if (!(element is FamilyInstance && element.Location.Move(translation)))
            {
                Transform transform = Transform.Identity;
                transform.Origin = translation;
                for (int i = 0; i < element.Geometry.Count; ++i)
                {
                    element.Geometry[i] = element.Geometry[i].Transformed(transform);
                }
            }
        }
        /// <summary>
        /// Here the source must be a family instance, or the cast throws. Revit copies any element
        /// that can be copied.
        /// </summary>
        public static ICollection<ElementId> CopyElement(Document document, ElementId id, XYZ translation)
        {
            FamilyInstance source = (FamilyInstance)document.GetElement(id);
            Transform transform = source.GetTransform().Multiply(Transform.Identity);
            transform.Origin = transform.Origin + translation;
            return new List<ElementId> { document.Add(new FamilyInstance(source.Symbol, transform) { Host = source.Host, Level = source.Level }).Id };
        }
        public static void MirrorElement(Document document, ElementId id, Plane plane)
        {
            FamilyInstance source = (FamilyInstance)document.GetElement(id);
            Func<XYZ, XYZ> reflect = v => v - plane.Normal * (2 * v.DotProduct(plane.Normal));
            Transform t = source.GetTransform();
            Transform mirrored = new Transform { BasisX = reflect(t.BasisX), BasisY = reflect(t.BasisY), BasisZ = reflect(t.BasisZ), Origin = plane.Origin + reflect(t.Origin - plane.Origin) };
            document.Add(new FamilyInstance(source.Symbol, mirrored) { Host = source.Host, Level = source.Level });
        }
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class TopRail : Element
    {
        public ElementId HostRailingId { get; set; }
    }
}

namespace Autodesk.Revit.DB.Creation
{
    public class Application
    {
        public Options NewGeometryOptions() => new Options();
    }

    public class Document
    {
        private readonly DB.Document m_pDocument;
        internal Document(DB.Document document) { m_pDocument = document; }
        /// <summary>
        /// The symbol's IsActive flag is not checked here. Revit throws when a family instance is
        /// placed from a symbol that has not been activated.
        /// </summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, Level level, Structure.StructuralType type)
        {
            Transform transform = Transform.Identity;
            transform.Origin = location;
            return m_pDocument.Add(new FamilyInstance(symbol, transform) { Host = host, Level = level });
        }
        public FamilyInstance NewFamilyInstance(Face face, XYZ location, XYZ referenceDirection, FamilySymbol symbol)
        {
            XYZ normal = face.ComputeNormal(new UV(0, 0));
            Transform transform = new Transform { BasisX = referenceDirection, BasisY = normal.CrossProduct(referenceDirection), BasisZ = normal, Origin = location };
            return m_pDocument.Add(new FamilyInstance(symbol, transform));
        }
    }
}
