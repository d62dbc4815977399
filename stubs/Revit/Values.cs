// Stand-in for the Revit host API (Autodesk.Revit.DB): value types, enums and the geometry that the
// add-in reads. Geometry is data a host example gives: solids are lists of planar polygon faces, a
// face triangulates as a fan, an instance carries its symbol's geometry and a transform.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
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
        public static XYZ operator *(XYZ a, double f) => new XYZ(a.X * f, a.Y * f, a.Z * f);
        public static XYZ operator /(XYZ a, double f) => new XYZ(a.X / f, a.Y / f, a.Z / f);
        public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
        public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public double GetLength() => Math.Sqrt(DotProduct(this));
        public XYZ Normalize() => this / GetLength();
        public double DistanceTo(XYZ o) => (this - o).GetLength();
        public double AngleTo(XYZ o) => Math.Acos(Math.Max(-1, Math.Min(1, DotProduct(o) / (GetLength() * o.GetLength()))));
        public bool IsAlmostEqualTo(XYZ o, double tolerance) => DistanceTo(o) <= tolerance;
    }

    public class UV
    {
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
        public static UV operator +(UV a, UV b) => new UV(a.U + b.U, a.V + b.V);
        public static UV operator /(UV a, double f) => new UV(a.U / f, a.V / f);
    }

    public class BoundingBoxUV
    {
        public UV Min { get; set; }
        public UV Max { get; set; }
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
        public Transform Transform { get; set; } = Transform.Identity;
        public bool Enabled { get; set; } = true;
    }

    /// <summary>
    /// Basis vectors and origin; a point p maps to Origin + X*BasisX + Y*BasisY + Z*BasisZ.
    /// </summary>
    public class Transform
    {
        public XYZ BasisX { get; set; } = XYZ.BasisX;
        public XYZ BasisY { get; set; } = XYZ.BasisY;
        public XYZ BasisZ { get; set; } = XYZ.BasisZ;
        public XYZ Origin { get; set; } = XYZ.Zero;
        public static Transform Identity => new Transform();
        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
        public Transform Multiply(Transform t) => new Transform { BasisX = OfVector(t.BasisX), BasisY = OfVector(t.BasisY), BasisZ = OfVector(t.BasisZ), Origin = OfPoint(t.Origin) };
    }

    public class Plane
    {
        public Plane(XYZ normal, XYZ origin) { Normal = normal; Origin = origin; }
        public XYZ Normal { get; }
        public XYZ Origin { get; }
    }

    public class Curve : GeometryObject
    {
        protected XYZ[] m_Ends;
        public XYZ GetEndPoint(int index) => m_Ends[index];
    }

    public class Line : Curve
    {
        /// <summary>
        /// Any two points are accepted here, even equal ones, whereas Revit's CreateBound throws
        /// when the points are closer than its short-curve tolerance.
        /// </summary>
        public static Line CreateBound(XYZ a, XYZ b) => new Line { m_Ends = new[] { a, b } };
        /// <summary>
        /// In this stub the line stores origin and origin plus direction as its two ends, so
        /// GetEndPoint answers for it. In Revit an unbound line has no end points, and GetEndPoint
        /// throws for it.
        /// </summary>
        public static Line CreateUnbound(XYZ origin, XYZ direction) => new Line { m_Ends = new[] { origin, origin + direction } };
    }

    public class Color
    {
        // Red in the low byte, then green and blue, as the host keeps it.
        private uint m_aColor;
        public Color(byte red, byte green, byte blue) { m_aColor = (uint)(red | green << 8 | blue << 16); }
        public byte Red => (byte)m_aColor;
        public byte Green => (byte)(m_aColor >> 8);
        public byte Blue => (byte)(m_aColor >> 16);
    }

    public class GeometryObject
    {
        internal virtual GeometryObject Transformed(Transform t) => this;
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> m_Objects;
        public GeometryElement(IEnumerable<GeometryObject> objects) { m_Objects = new List<GeometryObject>(objects); }
        public IEnumerator<GeometryObject> GetEnumerator() => m_Objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        internal override GeometryObject Transformed(Transform t) => new GeometryElement(m_Objects.ConvertAll(o => o.Transformed(t)));
    }

    public class GeometryInstance : GeometryObject
    {
        public GeometryInstance(GeometryElement symbolGeometry, Transform transform) { SymbolGeometry = symbolGeometry; Transform = transform; }
        public GeometryElement SymbolGeometry { get; }
        public Transform Transform { get; }
        public GeometryElement GetInstanceGeometry() => (GeometryElement)SymbolGeometry.Transformed(Transform);
        internal override GeometryObject Transformed(Transform t) => new GeometryInstance(SymbolGeometry, t.Multiply(Transform));
    }

    public class Solid : GeometryObject
    {
        public Solid(IList<Face> faces) { Faces = faces; }
        public IList<Face> Faces { get; }
        internal override GeometryObject Transformed(Transform t) => new Solid(new List<Face>(Faces).ConvertAll(f => new Face(new List<XYZ>(f.Points).ConvertAll(t.OfPoint), f.MaterialElementId)));

        /// <summary>
        /// For a host to build: an axis-aligned box of six quads, each wound counter-clockwise seen from outside.
        /// </summary>
        public static Solid Box(XYZ min, XYZ max, ElementId materialId)
        {
            Func<double, double, double, XYZ> p = (x, y, z) => new XYZ(x == 0 ? min.X : max.X, y == 0 ? min.Y : max.Y, z == 0 ? min.Z : max.Z);
            int[][] quads = { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } };
            List<Face> faces = new List<Face>();
            foreach (int[] q in quads)
            {
                faces.Add(new Face(Array.ConvertAll(q, i => p(i & 1, (i >> 1) & 1, (i >> 2) & 1)), materialId));
            }
            return new Solid(faces);
        }
    }

    /// <summary>
    /// A planar convex polygon. Its parameter space has the first edge as U and normal x U as V.
    /// </summary>
    public class Face
    {
        public Face(IList<XYZ> points, ElementId materialId) { Points = points; MaterialElementId = materialId; }
        public IList<XYZ> Points { get; }
        public ElementId MaterialElementId { get; }
        private XYZ Normal => (Points[1] - Points[0]).CrossProduct(Points[2] - Points[0]).Normalize();
        /// <summary>
        /// The uv argument is ignored here because every stub face is planar. Revit evaluates the
        /// normal at that point of the face, so on curved faces the result varies with uv.
        /// </summary>
        public XYZ ComputeNormal(UV uv) => Normal;
        public Mesh Triangulate()
        {
            List<uint> indices = new List<uint>();
            for (uint i = 1; i + 1 < Points.Count; ++i)
            {
                indices.AddRange(new uint[] { 0, i, i + 1 });
            }
            return new Mesh(Points, indices, MaterialElementId);
        }
        public BoundingBoxUV GetBoundingBox()
        {
            XYZ u = (Points[1] - Points[0]).Normalize();
            XYZ v = Normal.CrossProduct(u);
            double u0 = double.MaxValue, v0 = double.MaxValue, u1 = double.MinValue, v1 = double.MinValue;
            foreach (XYZ point in Points)
            {
                XYZ d = point - Points[0];
                u0 = Math.Min(u0, d.DotProduct(u)); u1 = Math.Max(u1, d.DotProduct(u));
                v0 = Math.Min(v0, d.DotProduct(v)); v1 = Math.Max(v1, d.DotProduct(v));
            }
            return new BoundingBoxUV { Min = new UV(u0, v0), Max = new UV(u1, v1) };
        }
    }

    public class Mesh : GeometryObject
    {
        private readonly IList<uint> m_Indices;
        public Mesh(IList<XYZ> vertices, IList<uint> indices, ElementId materialId) { Vertices = vertices; m_Indices = indices; MaterialElementId = materialId; }
        public IList<XYZ> Vertices { get; }
        public ElementId MaterialElementId { get; }
        public int NumTriangles => m_Indices.Count / 3;
        public MeshTriangle get_Triangle(int index) => new MeshTriangle(m_Indices, index * 3);
        internal override GeometryObject Transformed(Transform t) => new Mesh(new List<XYZ>(Vertices).ConvertAll(t.OfPoint), m_Indices, MaterialElementId);
    }

    public class MeshTriangle
    {
        private readonly IList<uint> m_Indices;
        private readonly int m_dwFirst;
        internal MeshTriangle(IList<uint> indices, int first) { m_Indices = indices; m_dwFirst = first; }
        public uint get_Index(int corner) => m_Indices[m_dwFirst + corner];
    }

    public class Options
    {
        public View View { get; set; }
        public ViewDetailLevel DetailLevel { get; set; }
        public bool ComputeReferences { get; set; }
    }

    public enum ViewDetailLevel { Undefined = 0, Coarse = 1, Medium = 2, Fine = 3 }
    public enum PartsVisibility { ShowPartsOnly = 0, ShowOriginalOnly = 1, ShowPartsAndOriginal = 2 }
    public enum WallKind { Unknown = -1, Basic = 0, Curtain = 1, Stacked = 2 }
    public enum StorageType { None = 0, Integer = 1, Double = 2, String = 3, ElementId = 4 }
    public enum ParameterType { Invalid = 0, Text = 1, Integer = 2, Number = 3, Length = 4, Area = 5, Volume = 6 }
    public enum BuiltInParameter { INVALID = -1, VIEW_PHASE = -1012101, VIEW_PHASE_FILTER = -1012100, FAMILY_FOLIAGE_HEIGHT = -1001408, FAMILY_FOLIAGE_ASSET = -1001406 }
    public enum BuiltInParameterGroup { INVALID = -1, PG_CONSTRAINTS = -5000000, PG_DIMENSIONS = -5000101, PG_IDENTITY_DATA = -5000100, PG_MATERIALS = -5000102, PG_PHASING = -5000103, PG_DATA = -5000104, PG_TEXT = -5000123 }
    public enum ElementOnPhaseStatus { None = 0, Past = 1, Existing = 2, Demolished = 3, New = 4, Future = 5, Temporary = 6 }
    public enum PhaseStatusPresentation { DontShow = 0, ShowByCategory = 1, ShowOverriden = 2 }
    public enum FamilyPlacementType { Invalid = -1, OneLevelBased = 0, OneLevelBasedHosted = 1, WorkPlaneBased = 2 }
    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error, Proceed }

    /// <summary>
    /// The host's category ids: the named members carry the host's integer values, since the add-in
    /// compares raw numbers too.
    /// </summary>
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Walls = -2000011, OST_Windows = -2000014, OST_Doors = -2000023, OST_Floors = -2000032, OST_Roofs = -2000035,
        OST_Ceilings = -2000038, OST_Furniture = -2000080, OST_Columns = -2000100, OST_Stairs = -2000120,
        OST_StairsRailing = -2000126, OST_GenericModel = -2000151, OST_Rooms = -2000160, OST_CurtainWallPanels = -2000170,
        OST_CurtainWallMullions = -2000171, OST_Cornices = -2000172, OST_Ramps = -2000180, OST_Grids = -2000220, OST_Levels = -2000240,
        OST_SectionBox = -2000301, OST_CurtaSystem = -2000340, OST_Casework = -2001000, OST_ElectricalEquipment = -2001040,
        OST_ElectricalFixtures = -2001060, OST_FurnitureSystems = -2001100, OST_LightingFixtures = -2001120,
        OST_MechanicalEquipment = -2001140, OST_PlumbingFixtures = -2001160, OST_Parking = -2001180, OST_Site = -2001260,
        OST_StructuralFoundation = -2001300, OST_BuildingPad = -2001310, OST_StructuralFraming = -2001320,
        OST_StructuralColumns = -2001330, OST_Topography = -2001340, OST_SpecialityEquipment = -2001350, OST_RvtLinks = -2001352,
        OST_Planting = -2001360, OST_Entourage = -2001370, OST_DetailComponents = -2002000, OST_Mass = -2003400,
        OST_MEPSpaces = -2003600, OST_DuctCurves = -2008000, OST_DuctFitting = -2008010, OST_DuctTerminal = -2008013,
        OST_DuctAccessory = -2008016, OST_FlexDuctCurves = -2008020, OST_PipeCurves = -2008044, OST_PipeFitting = -2008049,
        OST_FlexPipeCurves = -2008050, OST_PipeAccessory = -2008055, OST_TelephoneDevices = -2008075,
        OST_SecurityDevices = -2008079, OST_SecurityDeviceTags = -2008080, OST_CommunicationDevices = -2008081,
        OST_CommunicationDeviceTags = -2008082, OST_DataDevices = -2008083, OST_DataDeviceTags = -2008084,
        OST_FireAlarmDevices = -2008085, OST_FireAlarmDeviceTags = -2008086, OST_LightingDevices = -2008087,
        OST_Sprinklers = -2008099, OST_PipeInsulations = -2008122, OST_DuctInsulations = -2008123,
        OST_CableTrayFitting = -2008126, OST_ConduitFitting = -2008128, OST_CableTray = -2008130, OST_Conduit = -2008132,
    }

    public static class LabelUtils
    {
        /// <summary>
        /// "PG_IDENTITY_DATA" reads "Identity Data".
        /// </summary>
        public static string GetLabelFor(BuiltInParameterGroup group)
        {
            // The stub builds the label from the enum name: it drops "PG_", lowercases, splits on
            // underscores and capitalizes each word, so PG_CONSTRAINTS reads "Constraints". Revit
            // instead returns its own localized label for the group, which need not follow the
            // member name.
            string[] words = group.ToString().Replace("PG_", "").ToLowerInvariant().Split('_');
            for (int i = 0; i < words.Length; ++i)
            {
                words[i] = char.ToUpperInvariant(words[i][0]) + words[i].Substring(1);
            }
            return string.Join(" ", words);
        }
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural = 0 }
}

// The add-in imports these namespaces and uses none of their types; a namespace exists in an
// assembly only through a type.
namespace Autodesk.Revit.DB.Mechanical { internal class Namespace { } }
namespace Autodesk.Revit.DB.Analysis { internal class Namespace { } }
namespace Autodesk.Revit.UI.Selection { internal class Namespace { } }
