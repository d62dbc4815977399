// Stand-in for the host's drawing database (Autodesk.AutoCAD.DatabaseServices, .Colors, .Runtime
// exceptions, .GraphicsInterface): a drawing held as data. A host example builds a Database, adds
// layers to its layer table, blocks to its block table and entities (block references among them) to
// its model space and blocks; transactions open objects by id.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.Runtime
{
    public enum ErrorStatus
    {
        NotApplicable,
        NullExtents,
        NullObjectId
    }

    public class Exception : System.Exception
    {
        public Exception(ErrorStatus errorStatus) : base(errorStatus.ToString())
        {
        }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    using Autodesk.AutoCAD.Runtime;
    using Exception = Autodesk.AutoCAD.Runtime.Exception;

    public struct Handle
    {
        public Handle(long value)
        {
            Value = value;
        }

        public long Value { get; private set; }
    }

    /// <summary>
    /// Refers to one object; every object has an id from its creation (its handle is unique in the
    /// process), ObjectId.Null refers to none.
    /// </summary>
    public struct ObjectId
    {
        private readonly DBObject m_Object;

        internal ObjectId(DBObject dbObject)
        {
            m_Object = dbObject;
        }

        public static ObjectId Null
        {
            get { return new ObjectId(); }
        }

        public bool IsNull
        {
            get { return m_Object == null; }
        }

        public Handle Handle
        {
            get { return new Handle(m_Object == null ? 0 : m_Object.m_Handle); }
        }

        public DBObject GetObject(OpenMode mode)
        {
            if (m_Object == null)
            {
                throw new Exception(ErrorStatus.NullObjectId);
            }
            return m_Object;
        }

        public static bool operator ==(ObjectId a, ObjectId b)
        {
            return a.m_Object == b.m_Object;
        }

        public static bool operator !=(ObjectId a, ObjectId b)
        {
            return a.m_Object != b.m_Object;
        }

        public override bool Equals(object obj)
        {
            return obj is ObjectId && ((ObjectId)obj).m_Object == m_Object;
        }

        public override int GetHashCode()
        {
            return m_Object == null ? 0 : m_Object.m_Handle.GetHashCode();
        }
    }

    public enum OpenMode
    {
        ForRead,
        ForWrite
    }

    public class DBObject : IDisposable
    {
        private static long s_NextHandle = 0;
        internal readonly long m_Handle = Interlocked.Increment(ref s_NextHandle);

        public ObjectId ObjectId
        {
            get { return new ObjectId(this); }
        }

        public void Dispose()
        {
        }
    }

    public class Transaction : IDisposable
    {
        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            return id.GetObject(mode);
        }

        public void Commit()
        {
        }

        public void Dispose()
        {
        }
    }

    public class TransactionManager
    {
        public Transaction StartTransaction()
        {
            return new Transaction();
        }
    }

    /// <summary>
    /// Stand-in: a new drawing has model space and an empty layer table.
    /// </summary>
    public class Database
    {
        private readonly BlockTable m_BlockTable = new BlockTable();
        private readonly LayerTable m_LayerTable = new LayerTable();

        public Database()
        {
            m_BlockTable.Add(new BlockTableRecord(BlockTableRecord.ModelSpace));
            TransactionManager = new TransactionManager();
            Insunits = UnitsValue.Meters;
        }

        public TransactionManager TransactionManager { get; private set; }
        public UnitsValue Insunits { get; set; }

        public ObjectId BlockTableId
        {
            get { return m_BlockTable.ObjectId; }
        }

        public ObjectId LayerTableId
        {
            get { return m_LayerTable.ObjectId; }
        }
    }

    public class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// Its records' ids in the order they were added.
    /// </summary>
    public class SymbolTable : DBObject, IEnumerable
    {
        private readonly List<SymbolTableRecord> m_Records = new List<SymbolTableRecord>();

        public ObjectId this[string name]
        {
            get { return m_Records.First(r => r.Name == name).ObjectId; }
        }

        public ObjectId Add(SymbolTableRecord record)
        {
            m_Records.Add(record);
            return record.ObjectId;
        }

        public IEnumerator GetEnumerator()
        {
            return m_Records.Select(r => r.ObjectId).GetEnumerator();
        }
    }

    public class BlockTable : SymbolTable
    {
    }

    public class LayerTable : SymbolTable
    {
    }

    /// <summary>
    /// Its entities' ids in the order they were appended.
    /// </summary>
    public class BlockTableRecord : SymbolTableRecord, IEnumerable
    {
        public const string ModelSpace = "*Model_Space";
        private readonly List<Entity> m_Entities = new List<Entity>();

        public BlockTableRecord(string name)
        {
            Name = name;
        }

        public ObjectId AppendEntity(Entity entity)
        {
            m_Entities.Add(entity);
            return entity.ObjectId;
        }

        public IEnumerator GetEnumerator()
        {
            return m_Entities.Select(e => e.ObjectId).GetEnumerator();
        }
    }

    public class LayerTableRecord : SymbolTableRecord
    {
        public Color Color { get; set; } = Color.FromRgb(255, 255, 255);
    }

    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max)
        {
            MinPoint = min;
            MaxPoint = max;
        }

        public Point3d MinPoint { get; private set; }
        public Point3d MaxPoint { get; private set; }

        public void AddExtents(Extents3d e)
        {
            MinPoint = new Point3d(Math.Min(MinPoint.X, e.MinPoint.X), Math.Min(MinPoint.Y, e.MinPoint.Y), Math.Min(MinPoint.Z, e.MinPoint.Z));
            MaxPoint = new Point3d(Math.Max(MaxPoint.X, e.MaxPoint.X), Math.Max(MaxPoint.Y, e.MaxPoint.Y), Math.Max(MaxPoint.Z, e.MaxPoint.Z));
        }
    }

    /// <summary>
    /// Colour and transparency start ByLayer and the material id null (the layer's material).
    /// AddFace (stand-in) gives the entity faces, which makes it Brep-able.
    /// </summary>
    public class Entity : DBObject
    {
        internal readonly List<Point3d[]> m_Faces = new List<Point3d[]>();

        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        public Transparency Transparency { get; set; }
        public ObjectId MaterialId { get; set; }
        public ObjectId FaceStyleId { get; set; }
        public ObjectId LayerId { get; set; }

        /// <summary>
        /// The name of the material MaterialId refers to; "ByLayer" for none.
        /// </summary>
        public string Material
        {
            get { return MaterialId.IsNull ? "ByLayer" : ((Material)MaterialId.GetObject(OpenMode.ForRead)).Name; }
        }

        public Extents3d GeometricExtents
        {
            get
            {
                List<Point3d> points = Points.ToList();
                if (points.Count == 0)
                {
                    throw new Exception(ErrorStatus.NullExtents);
                }
                return new Extents3d(new Point3d(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                                     new Point3d(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)));
            }
        }

        /// <summary>
        /// Stand-in: adds one planar face, its corners in order.
        /// </summary>
        public void AddFace(params Point3d[] corners)
        {
            m_Faces.Add(corners);
        }

        /// <summary>
        /// The points the extents cover.
        /// </summary>
        protected internal virtual IEnumerable<Point3d> Points
        {
            get { return m_Faces.SelectMany(f => f); }
        }
    }

    public class Solid3d : Entity
    {
    }

    public class Surface : Entity
    {
    }

    /// <summary>
    /// A 3DFACE: always four corners, a triangle repeats its third.
    /// </summary>
    public class Face : Entity
    {
        private readonly Point3d[] m_Vertices;

        public Face(Point3d p0, Point3d p1, Point3d p2, Point3d p3)
        {
            m_Vertices = new[] { p0, p1, p2, p3 };
        }

        public Point3d GetVertexAt(short index)
        {
            return m_Vertices[index];
        }

        protected internal override IEnumerable<Point3d> Points
        {
            get { return m_Vertices; }
        }
    }

    public class Line : Entity
    {
        public Line(Point3d start, Point3d end)
        {
            StartPoint = start;
            EndPoint = end;
        }

        public Point3d StartPoint { get; set; }
        public Point3d EndPoint { get; set; }

        protected internal override IEnumerable<Point3d> Points
        {
            get { return new[] { StartPoint, EndPoint }; }
        }
    }

    public class Polyline : Entity
    {
        private readonly List<Point3d> m_Vertices = new List<Point3d>();

        public bool Closed { get; set; }

        public int NumberOfVertices
        {
            get { return m_Vertices.Count; }
        }

        public Point3d GetPoint3dAt(int index)
        {
            return m_Vertices[index];
        }

        /// <summary>
        /// Stand-in: appends a vertex.
        /// </summary>
        public void AddVertex(Point3d point)
        {
            m_Vertices.Add(point);
        }

        protected internal override IEnumerable<Point3d> Points
        {
            get { return m_Vertices; }
        }
    }

    /// <summary>
    /// Enumerates the ids of its vertices, then of its face records, each in the order appended.
    /// </summary>
    public class PolyFaceMesh : Entity, IEnumerable
    {
        private readonly List<PolyFaceMeshVertex> m_Vertices = new List<PolyFaceMeshVertex>();
        private readonly List<FaceRecord> m_FaceRecords = new List<FaceRecord>();

        public ObjectId AppendVertex(PolyFaceMeshVertex vertex)
        {
            m_Vertices.Add(vertex);
            return vertex.ObjectId;
        }

        public ObjectId AppendFaceRecord(FaceRecord faceRecord)
        {
            m_FaceRecords.Add(faceRecord);
            return faceRecord.ObjectId;
        }

        public IEnumerator GetEnumerator()
        {
            return m_Vertices.Select(v => v.ObjectId).Concat(m_FaceRecords.Select(f => f.ObjectId)).GetEnumerator();
        }

        protected internal override IEnumerable<Point3d> Points
        {
            get { return m_Vertices.Select(v => v.Position); }
        }
    }

    public class PolyFaceMeshVertex : Entity
    {
        public PolyFaceMeshVertex(Point3d position)
        {
            Position = position;
        }

        public Point3d Position { get; set; }
    }

    /// <summary>
    /// Four 1-based vertex indices; a negative index marks the edge that starts at it invisible, 0
    /// an unused corner (a triangle).
    /// </summary>
    public class FaceRecord : Entity
    {
        private readonly short[] m_Indices;

        public FaceRecord(short vertex0, short vertex1, short vertex2, short vertex3)
        {
            m_Indices = new[] { vertex0, vertex1, vertex2, vertex3 };
        }

        public short GetVertexAt(short index)
        {
            return m_Indices[index];
        }
    }

    public enum PhysicalIntensityMethod
    {
        PeakIntensity,
        Flux,
        Illuminance
    }

    /// <summary>
    /// An insert of a block: the block's entities, in the block's own coordinates, placed by
    /// BlockTransform (the insertion point's displacement unless a host example sets another).
    /// </summary>
    public class BlockReference : Entity
    {
        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            BlockTableRecord = blockTableRecord;
            BlockTransform = Matrix3d.Displacement(new Vector3d(position.X, position.Y, position.Z));
        }

        public ObjectId BlockTableRecord { get; private set; }
        public Matrix3d BlockTransform { get; set; }
    }

    public class Light : Entity
    {
        public Color LightColor { get; set; } = Color.FromRgb(255, 255, 255);
        public double PhysicalIntensity { get; set; }
        public PhysicalIntensityMethod PhysicalIntensityMethod { get; set; }
        public double IlluminanceDistance { get; set; }
        public double LampColorTemp { get; set; }
        public string WebFile { get; set; }
        public Point3d Position { get; set; }

        protected internal override IEnumerable<Point3d> Points
        {
            get { return new[] { Position }; }
        }
    }

    public class Material : DBObject
    {
        public string Name { get; set; }
    }

    public enum UnitsValue
    {
        Undefined = 0, Inches, Feet, Miles, Millimeters, Centimeters, Meters, Kilometers, MicroInches, Mils, Yards, Angstroms, Microns,
        Decimeters, Dekameters, Hectometers, Gigameters, Astronomical, LightYears, Parsecs, USSurveyFeet, USSurveyInch,
        USSurveyYard, USSurveyMile
    }
}

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod
    {
        ByLayer,
        ByBlock,
        ByColor,
        ByAci
    }

    /// <summary>
    /// ByColor holds its red, green and blue; ByAci reads them from the first seven index colours;
    /// ByLayer and ByBlock read as white (the layer's colour is the layer table's business).
    /// </summary>
    public class Color
    {
        private static readonly byte[][] s_Aci = { new byte[] { 255, 0, 0 }, new byte[] { 255, 255, 0 }, new byte[] { 0, 255, 0 },
            new byte[] { 0, 255, 255 }, new byte[] { 0, 0, 255 }, new byte[] { 255, 0, 255 }, new byte[] { 255, 255, 255 } };
        private readonly byte[] m_Rgb;

        private Color(ColorMethod method, byte[] rgb)
        {
            ColorMethod = method;
            m_Rgb = rgb;
        }

        public ColorMethod ColorMethod { get; private set; }

        public bool IsByLayer
        {
            get { return ColorMethod == ColorMethod.ByLayer; }
        }

        public byte Red
        {
            get { return m_Rgb[0]; }
        }

        public byte Green
        {
            get { return m_Rgb[1]; }
        }

        public byte Blue
        {
            get { return m_Rgb[2]; }
        }

        public System.Drawing.Color ColorValue
        {
            get { return System.Drawing.Color.FromArgb(Red, Green, Blue); }
        }

        public static Color FromRgb(byte red, byte green, byte blue)
        {
            return new Color(ColorMethod.ByColor, new[] { red, green, blue });
        }

        public static Color FromColor(System.Drawing.Color color)
        {
            return FromRgb(color.R, color.G, color.B);
        }

        public static Color FromColorIndex(ColorMethod method, short index)
        {
            bool aci = method == ColorMethod.ByAci && index >= 1 && index <= 7;
            return new Color(method, aci ? s_Aci[index - 1] : s_Aci[6]);
        }
    }

    /// <summary>
    /// The default is ByLayer; an alpha (0 clear to 255 opaque) makes it ByAlpha.
    /// </summary>
    public struct Transparency
    {
        public Transparency(byte alpha)
        {
            Alpha = alpha;
            IsByAlpha = true;
        }

        public byte Alpha { get; private set; }
        public bool IsByAlpha { get; private set; }
    }
}

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public class Mapper
    {
    }
}
