// Stand-in for the host's API (Autodesk.Navisworks.Api document model). The model is plain data that a
// host example fills: a Document holds Models, each Model a tree of ModelItems; an item has property
// categories, geometry fragments (a local-to-world matrix plus a PrimitiveGeometry of triangles,
// lines and points; two items may share one PrimitiveGeometry) and its geometry's colour.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Autodesk.Navisworks.Api.ComApi;
using Autodesk.Navisworks.Api.Interop.ComApi;
using Autodesk.Navisworks.Api.Plugins;

namespace Autodesk.Navisworks.Api
{
    public enum Units
    {
        Meters,
        Centimeters,
        Millimeters,
        Feet,
        Inches,
        Yards,
        Kilometers,
        Miles,
        Micrometers,
        Mils,
        Microinches
    }

    /// <summary>
    /// Only named by a using alias in the plug-in.
    /// </summary>
    public enum Visibility
    {
        Visible,
        Hidden
    }

    public class Document
    {
        public Document()
        {
            Models = new DocumentModels();
            ActiveView = new View(this);
            SavedViewpoints = new DocumentSavedViewpoints();
            Tool = new DocumentTool();
            Units = Units.Meters;
        }

        public DocumentModels Models { get; private set; }
        public View ActiveView { get; private set; }
        public DocumentSavedViewpoints SavedViewpoints { get; private set; }
        public DocumentTool Tool { get; private set; }
        public Units Units { get; set; }

        public bool IsClear
        {
            get { return Models.Count == 0; }
        }

        /// <summary>
        /// Appends the models Application.ModelLoader gives for the file; false if it fails.
        /// </summary>
        public bool TryAppendFile(string fileName)
        {
            try
            {
                foreach (Model model in Application.ModelLoader(fileName))
                {
                    Models.Add(model);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public class DocumentModels : IEnumerable<Model>
    {
        private readonly List<Model> m_Models = new List<Model>();

        public int Count
        {
            get { return m_Models.Count; }
        }

        public Model this[int index]
        {
            get { return m_Models[index]; }
        }

        public void Add(Model model)
        {
            m_Models.Add(model);
        }

        internal void Clear()
        {
            m_Models.Clear();
        }

        internal int IndexOf(Model model)
        {
            return m_Models.IndexOf(model);
        }

        /// <summary>
        /// Multiplies the transform onto the local-to-world matrix of every fragment of the items
        /// and their descendants (each fragment once).
        /// </summary>
        public void OverridePermanentTransform(IEnumerable<ModelItem> items, Transform3D transform, bool updateModel)
        {
            double[] matrix = transform.ToMatrix();
            HashSet<ModelFragment> fragments = new HashSet<ModelFragment>();
            foreach (ModelItem item in items)
            {
                foreach (ModelItem runItem in item.SelfAndDescendants())
                {
                    fragments.UnionWith(runItem.Fragments);
                }
            }
            foreach (ModelFragment fragment in fragments)
            {
                fragment.LocalToWorld = ModelFragment.Multiply(fragment.LocalToWorld, matrix);
            }
        }

        public IEnumerator<Model> GetEnumerator()
        {
            return m_Models.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Model
    {
        public Model(string fileName, ModelItem rootItem)
        {
            FileName = fileName;
            RootItem = rootItem;
            rootItem.m_Model = this;
            UpVector = UnitVector3D.UnitZ;
            NorthVector = UnitVector3D.UnitY;
            RightVector = UnitVector3D.UnitX;
        }

        public string FileName { get; private set; }
        public ModelItem RootItem { get; private set; }
        public bool HasUpVector { get; set; }
        public UnitVector3D UpVector { get; set; }
        public bool HasNorthVector { get; set; }
        public UnitVector3D NorthVector { get; set; }
        public bool HasRightVector { get; set; }
        public UnitVector3D RightVector { get; set; }
    }

    public class ModelItem
    {
        internal Model m_Model;
        private readonly List<ModelItem> m_Children = new List<ModelItem>();
        private readonly List<ModelFragment> m_Fragments = new List<ModelFragment>();

        public ModelItem(string displayName, string className, string classDisplayName)
        {
            DisplayName = displayName;
            ClassName = className;
            ClassDisplayName = classDisplayName;
            PropertyCategories = new List<PropertyCategory>();
        }

        public string DisplayName { get; set; }
        public string ClassName { get; set; }
        public string ClassDisplayName { get; set; }
        public bool IsHidden { get; set; }
        public Guid InstanceGuid { get; set; }
        public ModelItem Parent { get; private set; }
        public List<PropertyCategory> PropertyCategories { get; private set; }

        public ModelItemEnumerableCollection Children
        {
            get { return new ModelItemEnumerableCollection(m_Children); }
        }

        public ModelItemEnumerableCollection Self
        {
            get { return new ModelItemEnumerableCollection(new ModelItem[] { this }); }
        }

        /// <summary>
        /// Stand-in data: the item's own geometry fragments.
        /// </summary>
        public ReadOnlyCollection<ModelFragment> Fragments
        {
            get { return m_Fragments.AsReadOnly(); }
        }

        /// <summary>
        /// Stand-in data: the colour (R, G and B from 0 to 1) and transparency (0 to 1) the item's
        /// geometry shows; no colour is null.
        /// </summary>
        public Color GeometryColor { get; set; }
        public double GeometryTransparency { get; set; }

        public bool HasGeometry
        {
            get { return m_Fragments.Count > 0; }
        }

        public ModelGeometry Geometry
        {
            get { return HasGeometry ? new ModelGeometry(this) : null; }
        }

        public ModelItem AddChild(ModelItem child)
        {
            child.Parent = this;
            m_Children.Add(child);
            return child;
        }

        /// <param name="localToWorld">16 values, row-major, translation at 12..14; null = identity.</param>
        public ModelFragment AddFragment(PrimitiveGeometry geometry, double[] localToWorld)
        {
            ModelFragment fragment = new ModelFragment(this, geometry, localToWorld);
            m_Fragments.Add(fragment);
            return fragment;
        }

        internal IEnumerable<ModelItem> SelfAndDescendants()
        {
            yield return this;
            foreach (ModelItem child in m_Children)
            {
                foreach (ModelItem item in child.SelfAndDescendants())
                {
                    yield return item;
                }
            }
        }

        /// <summary>
        /// 1-based: the model's index in the main document, then the child index at each level.
        /// </summary>
        internal int[] GetPathIndices()
        {
            List<int> indices = new List<int>();
            ModelItem item = this;
            for (; item.Parent != null; item = item.Parent)
            {
                indices.Insert(0, item.Parent.m_Children.IndexOf(item) + 1);
            }
            Document document = Application.MainDocument;
            indices.Insert(0, document == null || item.m_Model == null ? 0 : document.Models.IndexOf(item.m_Model) + 1);
            return indices.ToArray();
        }
    }

    public class ModelItemEnumerableCollection : IEnumerable<ModelItem>
    {
        private readonly IEnumerable<ModelItem> m_Items;

        internal ModelItemEnumerableCollection(IEnumerable<ModelItem> items)
        {
            m_Items = items;
        }

        public IEnumerator<ModelItem> GetEnumerator()
        {
            return m_Items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    [Flags]
    public enum PrimitiveTypes
    {
        None = 0,
        Triangles = 1,
        Lines = 2,
        Points = 4
    }

    public class ModelGeometry
    {
        internal ModelGeometry(ModelItem item)
        {
            ActiveColor = item.GeometryColor;
            ActiveTransparency = item.GeometryTransparency;
            foreach (ModelFragment fragment in item.Fragments)
            {
                if (fragment.Geometry.TriangleCount > 0)
                {
                    PrimitiveTypes |= PrimitiveTypes.Triangles;
                }
                if (fragment.Geometry.LineCount > 0)
                {
                    PrimitiveTypes |= PrimitiveTypes.Lines;
                }
                if (fragment.Geometry.PointCount > 0)
                {
                    PrimitiveTypes |= PrimitiveTypes.Points;
                }
            }
        }

        public PrimitiveTypes PrimitiveTypes { get; private set; }

        /// <summary>
        /// The item's GeometryColor: null when its model gives none (the host always has one).
        /// </summary>
        public Color ActiveColor { get; private set; }
        public double ActiveTransparency { get; private set; }
    }

    /// <summary>
    /// Stand-in data: one vertex. Normal null means the face normal (0,0,0 for lines and points);
    /// TexCoord defaults to (0,0) and Color to opaque white.
    /// </summary>
    public class PrimitiveVertex
    {
        public PrimitiveVertex(double x, double y, double z)
        {
            Coord = new double[] { x, y, z };
            TexCoord = new double[] { 0, 0 };
            Color = new double[] { 1, 1, 1, 1 };
        }

        public double[] Coord { get; set; }
        public double[] Normal { get; set; }
        public double[] TexCoord { get; set; }
        public double[] Color { get; set; }
    }

    /// <summary>
    /// Stand-in data: fragment-local geometry. Triangles holds 3 vertices a triangle, Lines 2 a
    /// segment, Points 1 a point.
    /// </summary>
    public class PrimitiveGeometry
    {
        public PrimitiveGeometry()
        {
            Triangles = new List<PrimitiveVertex>();
            Lines = new List<PrimitiveVertex>();
            Points = new List<PrimitiveVertex>();
        }

        public List<PrimitiveVertex> Triangles { get; private set; }
        public List<PrimitiveVertex> Lines { get; private set; }
        public List<PrimitiveVertex> Points { get; private set; }

        public int TriangleCount { get { return Triangles.Count / 3; } }
        public int LineCount { get { return Lines.Count / 2; } }
        public int PointCount { get { return Points.Count; } }

        public void AddTriangle(PrimitiveVertex v1, PrimitiveVertex v2, PrimitiveVertex v3)
        {
            Triangles.Add(v1);
            Triangles.Add(v2);
            Triangles.Add(v3);
        }

        public void AddLine(PrimitiveVertex v1, PrimitiveVertex v2)
        {
            Lines.Add(v1);
            Lines.Add(v2);
        }

        public void AddPoint(PrimitiveVertex v1)
        {
            Points.Add(v1);
        }
    }

    /// <summary>
    /// Stand-in data: one fragment of an item, also its COM view (InwOaFragment3).
    /// </summary>
    public class ModelFragment : InwOaFragment3
    {
        internal ModelFragment(ModelItem item, PrimitiveGeometry geometry, double[] localToWorld)
        {
            Item = item;
            Geometry = geometry;
            LocalToWorld = localToWorld ?? new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
        }

        public ModelItem Item { get; private set; }
        public PrimitiveGeometry Geometry { get; private set; }

        /// <summary>
        /// 16 values, row-major, for row vectors (world = local · M); translation at 12..14.
        /// </summary>
        public double[] LocalToWorld { get; set; }

        public InwOaPath path
        {
            get { return ComApiBridge.ToInwOaPath(Item); }
        }

        public InwLTransform3f GetLocalToWorldMatrix()
        {
            return new ComTransform(LocalToWorld);
        }

        /// <summary>
        /// Hands every triangle, line and point, in fragment-local coordinates, to the callback.
        /// Only the vertex members named in the flags are filled (coord always).
        /// </summary>
        public void GenerateSimplePrimitives(nwEVertexProperty vertexProperties, InwSimplePrimitivesCB callback)
        {
            List<PrimitiveVertex> t = Geometry.Triangles;
            for (int i = 0; i + 2 < t.Count; i += 3)
            {
                double[] faceNormal = FaceNormal(t[i].Coord, t[i + 1].Coord, t[i + 2].Coord);
                callback.Triangle(new ComVertex(t[i], faceNormal, vertexProperties),
                    new ComVertex(t[i + 1], faceNormal, vertexProperties),
                    new ComVertex(t[i + 2], faceNormal, vertexProperties));
            }
            double[] zero = new double[3];
            List<PrimitiveVertex> l = Geometry.Lines;
            for (int i = 0; i + 1 < l.Count; i += 2)
            {
                callback.Line(new ComVertex(l[i], zero, vertexProperties), new ComVertex(l[i + 1], zero, vertexProperties));
            }
            foreach (PrimitiveVertex p in Geometry.Points)
            {
                callback.Point(new ComVertex(p, zero, vertexProperties));
            }
        }

        /// <summary>
        /// World position of a fragment-local point (row vector times the matrix).
        /// </summary>
        internal double[] ToWorld(double[] p)
        {
            double[] m = LocalToWorld;
            return new double[]
            {
                p[0] * m[0] + p[1] * m[4] + p[2] * m[8] + m[12],
                p[0] * m[1] + p[1] * m[5] + p[2] * m[9] + m[13],
                p[0] * m[2] + p[1] * m[6] + p[2] * m[10] + m[14]
            };
        }

        internal static double[] Multiply(double[] a, double[] b)
        {
            double[] r = new double[16];
            for (int row = 0; row < 4; row++)
            {
                for (int col = 0; col < 4; col++)
                {
                    for (int k = 0; k < 4; k++)
                    {
                        r[row * 4 + col] += a[row * 4 + k] * b[k * 4 + col];
                    }
                }
            }
            return r;
        }

        private static double[] FaceNormal(double[] a, double[] b, double[] c)
        {
            double ux = b[0] - a[0], uy = b[1] - a[1], uz = b[2] - a[2];
            double vx = c[0] - a[0], vy = c[1] - a[1], vz = c[2] - a[2];
            double nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
            double length = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            return length > 0 ? new double[] { nx / length, ny / length, nz / length } : new double[3];
        }
    }

    public class PropertyCategory
    {
        public PropertyCategory(string name, string displayName)
        {
            Name = name;
            DisplayName = displayName;
            Properties = new List<DataProperty>();
        }

        public string Name { get; private set; }
        public string DisplayName { get; private set; }
        public List<DataProperty> Properties { get; private set; }
    }

    public class DataProperty
    {
        public DataProperty(string name, string displayName, VariantData value)
        {
            Name = name;
            DisplayName = displayName;
            Value = value;
        }

        public string Name { get; private set; }
        public string DisplayName { get; private set; }
        public VariantData Value { get; private set; }
    }

    public enum VariantDataType
    {
        None,
        Boolean,
        DisplayString,
        Int32,
        Double,
        DoubleLength,
        DoubleArea,
        DoubleVolume,
        DoubleAngle
    }

    /// <summary>
    /// A typed property value; the double kinds hold the value in document units (angles in radians).
    /// </summary>
    public class VariantData
    {
        private readonly object m_Value;

        private VariantData(VariantDataType type, object value)
        {
            DataType = type;
            m_Value = value;
        }

        public VariantDataType DataType { get; private set; }

        public bool IsDisplayString { get { return DataType == VariantDataType.DisplayString; } }
        public bool IsInt32 { get { return DataType == VariantDataType.Int32; } }
        public bool IsBoolean { get { return DataType == VariantDataType.Boolean; } }

        public static VariantData FromDisplayString(string value) { return new VariantData(VariantDataType.DisplayString, value); }
        public static VariantData FromInt32(int value) { return new VariantData(VariantDataType.Int32, value); }
        public static VariantData FromBoolean(bool value) { return new VariantData(VariantDataType.Boolean, value); }
        public static VariantData FromDouble(double value) { return new VariantData(VariantDataType.Double, value); }
        public static VariantData FromDoubleLength(double value) { return new VariantData(VariantDataType.DoubleLength, value); }
        public static VariantData FromDoubleArea(double value) { return new VariantData(VariantDataType.DoubleArea, value); }
        public static VariantData FromDoubleVolume(double value) { return new VariantData(VariantDataType.DoubleVolume, value); }
        public static VariantData FromDoubleAngle(double value) { return new VariantData(VariantDataType.DoubleAngle, value); }

        public string ToDisplayString() { return (string)m_Value; }
        public int ToInt32() { return (int)m_Value; }
        public bool ToBoolean() { return (bool)m_Value; }
        public double ToDoubleLength() { return (double)m_Value; }
        public double ToDoubleArea() { return (double)m_Value; }
        public double ToDoubleVolume() { return (double)m_Value; }
        public double ToDoubleAngle() { return (double)m_Value; }

        /// <summary>
        /// The value of any numeric kind as a double (booleans as 0/1); 0 for strings and none.
        /// </summary>
        public double ToAnyDouble()
        {
            if (m_Value is int || m_Value is double)
            {
                return Convert.ToDouble(m_Value);
            }
            return m_Value is bool ? ((bool)m_Value ? 1 : 0) : 0;
        }
    }

    public enum Tool
    {
        None,
        Select,
        CustomToolPlugin
    }

    public class DocumentTool
    {
        private Tool m_Value = Tool.Select;

        /// <summary>
        /// Setting a built-in tool drops the custom tool plug-in.
        /// </summary>
        public Tool Value
        {
            get { return m_Value; }
            set
            {
                m_Value = value;
                if (value != Tool.CustomToolPlugin)
                {
                    CustomToolPlugin = null;
                }
            }
        }

        /// <summary>
        /// Stand-in: the active tool plug-in, for the host example to send mouse events to.
        /// </summary>
        public ToolPlugin CustomToolPlugin { get; private set; }

        public void SetCustomToolPlugin(Plugin plugin)
        {
            m_Value = Tool.CustomToolPlugin;
            CustomToolPlugin = (ToolPlugin)plugin;
        }
    }

    [Flags]
    public enum ViewRedrawRequests
    {
        Render = 1,
        OverlayRender = 2
    }

    public class PickItemResult
    {
        public PickItemResult(ModelItem modelItem, Point3D point)
        {
            ModelItem = modelItem;
            Point = point;
        }

        public ModelItem ModelItem { get; private set; }
        public Point3D Point { get; private set; }
    }

    public class View
    {
        private readonly Document m_Document;
        private BoundingBox3D m_SectionBox;
        private double[] m_SectionRotation;

        internal View(Document document)
        {
            m_Document = document;
        }

        /// <summary>
        /// Stand-in: the redraw requests received so far.
        /// </summary>
        public ViewRedrawRequests RequestedRedraws { get; private set; }

        /// <summary>
        /// In this stub the requests are only recorded and nothing is redrawn, whereas in
        /// Navisworks the call asks for the view to be redrawn a little later.
        /// </summary>
        public void RequestDelayedRedraw(ViewRedrawRequests requests)
        {
            RequestedRedraws |= requests;
        }

        /// <summary>
        /// Stand-in: sets (box, rotation about X, Y, Z in degrees) or clears (null box) the view's
        /// section box.
        /// </summary>
        public void SetSectionBox(BoundingBox3D box, double rotationX, double rotationY, double rotationZ)
        {
            m_SectionBox = box;
            m_SectionRotation = new double[] { rotationX, rotationY, rotationZ };
        }

        /// <summary>
        /// The view's clipping as JSON: Enabled and, with a section box, OrientedBox (Box = [min, max],
        /// Rotation about X, Y, Z in degrees); members in name order.
        /// </summary>
        public string GetClippingPlanes()
        {
            string box = "";
            if (m_SectionBox != null)
            {
                Func<double, string> f = d => d.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
                Point3D min = m_SectionBox.Min, max = m_SectionBox.Max;
                box = "\"OrientedBox\":{\"Box\":[[" + f(min.X) + "," + f(min.Y) + "," + f(min.Z) + "],[" + f(max.X) + "," + f(max.Y) + "," + f(max.Z) + "]],"
                    + "\"Rotation\":[" + string.Join(",", m_SectionRotation.Select(f)) + "],\"Type\":\"OrientedBox3D\",\"Version\":1},";
            }
            return "{\"Enabled\":" + (m_SectionBox != null ? "true," : "false,") + box + "\"Type\":\"ClipPlaneSet\",\"Version\":1}";
        }

        /// <summary>
        /// Casts a ray straight down (-Z) through model point (x, y) and returns the highest triangle
        /// hit of a visible item, or null.
        /// </summary>
        public PickItemResult PickItemFromPoint(int x, int y)
        {
            // In this stub x and y are read as model X and Y, and the viewpoint is ignored. In
            // Navisworks they are a position in the view's window, and the pick follows the camera
            // through that position.
            PickItemResult best = null;
            foreach (Model model in m_Document.Models)
            {
                PickItem(model.RootItem, x, y, ref best);
            }
            return best;
        }

        private static void PickItem(ModelItem item, double x, double y, ref PickItemResult best)
        {
            if (item.IsHidden)
            {
                return;
            }
            foreach (ModelFragment fragment in item.Fragments)
            {
                List<PrimitiveVertex> t = fragment.Geometry.Triangles;
                for (int i = 0; i + 2 < t.Count; i += 3)
                {
                    double[] a = fragment.ToWorld(t[i].Coord), b = fragment.ToWorld(t[i + 1].Coord), c = fragment.ToWorld(t[i + 2].Coord);
                    double d = (b[1] - c[1]) * (a[0] - c[0]) + (c[0] - b[0]) * (a[1] - c[1]);
                    if (Math.Abs(d) < 1e-12)
                    {
                        continue;
                    }
                    double l1 = ((b[1] - c[1]) * (x - c[0]) + (c[0] - b[0]) * (y - c[1])) / d;
                    double l2 = ((c[1] - a[1]) * (x - c[0]) + (a[0] - c[0]) * (y - c[1])) / d;
                    double l3 = 1 - l1 - l2;
                    if (l1 < -1e-9 || l2 < -1e-9 || l3 < -1e-9)
                    {
                        continue;
                    }
                    double z = l1 * a[2] + l2 * b[2] + l3 * c[2];
                    if (best == null || z > best.Point.Z)
                    {
                        best = new PickItemResult(item, new Point3D(x, y, z));
                    }
                }
            }
            foreach (ModelItem child in item.Children)
            {
                PickItem(child, x, y, ref best);
            }
        }
    }

    public class DocumentSavedViewpoints
    {
        public DocumentSavedViewpoints()
        {
            RootItem = new FolderItem();
        }

        /// <summary>
        /// Stand-in: the top folder; add saved items to its Children.
        /// </summary>
        public FolderItem RootItem { get; private set; }

        public SavedItemCollection ToSavedItemCollection()
        {
            SavedItemCollection collection = new SavedItemCollection();
            foreach (SavedItem item in RootItem.Children)
            {
                collection.Add(item);
            }
            return collection;
        }
    }

    public class SavedItemCollection : Collection<SavedItem>
    {
    }

    public abstract class SavedItem
    {
        protected SavedItem()
        {
            Guid = Guid.NewGuid();
        }

        public string DisplayName { get; set; }
        public Guid Guid { get; set; }
    }

    public class FolderItem : SavedItem
    {
        public FolderItem()
        {
            Children = new SavedItemCollection();
        }

        public SavedItemCollection Children { get; private set; }
    }

    public class SavedViewpoint : SavedItem
    {
        public SavedViewpoint(Viewpoint viewpoint)
        {
            Viewpoint = viewpoint;
        }

        public Viewpoint Viewpoint { get; private set; }
    }

    public enum ViewpointProjection
    {
        Perspective,
        Orthographic
    }

    /// <summary>
    /// A camera: Position, Rotation (the camera looks along its -Z with +Y up) and HeightField, the
    /// vertical field of view in radians.
    /// </summary>
    public class Viewpoint
    {
        public Viewpoint()
        {
            Position = new Point3D(0, 0, 0);
            Rotation = new Rotation3D(0, 0, 0, 1);
            HeightField = Math.PI / 4;
        }

        public ViewpointProjection Projection { get; set; }
        public bool HasTool { get; set; }
        public Point3D Position { get; set; }
        public Rotation3D Rotation { get; set; }
        public double HeightField { get; set; }
    }

    /// <summary>
    /// Drawing does nothing in the stand-in.
    /// </summary>
    public class Graphics
    {
        public void Color(Color color, double alpha)
        {
        }

        public void Sphere(Point3D origin, double radius)
        {
        }
    }

    public class Color
    {
        public Color(double r, double g, double b)
        {
            R = r;
            G = g;
            B = b;
        }

        public double R { get; private set; }
        public double G { get; private set; }
        public double B { get; private set; }

        public static Color Blue { get { return new Color(0, 0, 1); } }
    }

    [Flags]
    public enum KeyModifiers
    {
        None = 0,
        Shift = 1,
        Control = 2,
        Alt = 4
    }
}
