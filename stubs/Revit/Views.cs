// Stand-in for the Revit host API (Autodesk.Revit.DB and its Visual, Lighting and PointClouds
// namespaces): views with their hidden elements and categories, appearance assets, light types
// and point clouds, each holding what a host example gives it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class View : Element
    {
        public View(string name) : base(name) { }
        public string ViewName => Name;
        public bool IsTemplate { get; set; }
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Fine;
        public PartsVisibility PartsVisibility { get; set; } = PartsVisibility.ShowPartsAndOriginal;
        public HashSet<ElementId> HiddenElements { get; } = new HashSet<ElementId>();
        public HashSet<int> HiddenCategories { get; } = new HashSet<int>();
        public bool GetVisibility(Category category) => !HiddenCategories.Contains(category.Id.IntegerValue);
    }

    public class ViewOrientation3D
    {
        public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection) { EyePosition = eyePosition; UpDirection = upDirection; ForwardDirection = forwardDirection; }
        public XYZ EyePosition { get; }
        public XYZ UpDirection { get; }
        public XYZ ForwardDirection { get; }
    }

    public class View3D : View
    {
        private readonly ViewOrientation3D m_pOrientation;
        public View3D(string name, ViewOrientation3D orientation) : base(name) { m_pOrientation = orientation; }
        public bool IsPerspective { get; set; }
        /// <summary>
        /// The section box in model coordinates; null when the view has none.
        /// </summary>
        public BoundingBoxXYZ SectionBox { get; set; }
        /// <summary>
        /// In this stub the flag is read-only and is true exactly when SectionBox is not null. In
        /// Revit, IsSectionBoxActive can also be set, to turn the section box on or off.
        /// </summary>
        public bool IsSectionBoxActive => SectionBox != null;
        public ViewOrientation3D GetOrientation() => m_pOrientation;
        public BoundingBoxXYZ GetSectionBox() => SectionBox ?? new BoundingBoxXYZ { Min = new XYZ(-100, -100, -100), Max = new XYZ(100, 100, 100), Enabled = false };
    }
}

namespace Autodesk.Revit.DB.Visual
{
    public enum AssetPropertyType
    {
        APT_Unknown = 0, APT_Boolean = 1, APT_Enum = 2, APT_Integer = 3, APT_Float = 4, APT_Double = 5, APT_DoubleArray2d = 6,
        APT_DoubleArray3d = 7, APT_DoubleArray4d = 8, APT_Double44 = 9, APT_String = 10, APT_Time = 11, APT_Distance = 12,
        APT_Asset = 13, APT_Reference = 14, APT_Int64 = 15, APT_UInt64 = 16, APT_List = 17, APT_FloatArray = 18
    }

    public enum AssetType { Appearance = 4 }

    /// <summary>
    /// A named value of an asset; connected properties are the assets (bitmaps) wired into it.
    /// </summary>
    public class AssetProperty
    {
        public AssetProperty(string name, AssetPropertyType type) { Name = name; Type = type; }
        public string Name { get; }
        public AssetPropertyType Type { get; }
        public List<AssetProperty> Connected { get; } = new List<AssetProperty>();
        public int NumberOfConnectedProperties => Connected.Count;
        public AssetProperty GetConnectedProperty(int index) => Connected[index];
    }

    public class AssetPropertyString : AssetProperty
    {
        public AssetPropertyString(string name, string value) : base(name, AssetPropertyType.APT_String) { Value = value; }
        public string Value { get; }
    }

    public class AssetPropertyDouble : AssetProperty
    {
        public AssetPropertyDouble(string name, double value) : base(name, AssetPropertyType.APT_Double) { Value = value; }
        public double Value { get; }
    }

    public class AssetPropertyInteger : AssetProperty
    {
        public AssetPropertyInteger(string name, int value) : base(name, AssetPropertyType.APT_Integer) { Value = value; }
        public int Value { get; }
    }

    public class AssetPropertyBoolean : AssetProperty
    {
        public AssetPropertyBoolean(string name, bool value) : base(name, AssetPropertyType.APT_Boolean) { Value = value; }
        public bool Value { get; }
    }

    public class Asset : AssetProperty
    {
        private readonly List<AssetProperty> m_Properties;
        public Asset(string name, AssetType type, IEnumerable<AssetProperty> properties) : base(name, AssetPropertyType.APT_Asset) { AssetType = type; m_Properties = properties.ToList(); }
        public AssetType AssetType { get; }
        public int Size => m_Properties.Count;
        public AssetProperty Get(int index) => m_Properties[index];
    }
}

namespace Autodesk.Revit.DB.Lighting
{
    public class InitialColor { public double TemperatureValue { get; protected set; } }
    public class CustomInitialColor : InitialColor { public CustomInitialColor(double temperature) { TemperatureValue = temperature; } }
    public class InitialIntensity
    {
        public double InitialIntensityValue { get; protected set; }
        internal InitialIntensity Copy() => (InitialIntensity)MemberwiseClone();
    }
    public class InitialIlluminanceIntensity : InitialIntensity
    {
        public InitialIlluminanceIntensity(double distance, double illuminance) { Distance = distance; Illuminance = illuminance; }
        public double Distance { get; }
        public double Illuminance { get; }
    }
    public class InitialFluxIntensity : InitialIntensity
    {
        public InitialFluxIntensity(double flux) { Flux = flux; }
        public double Flux { get => InitialIntensityValue; set => InitialIntensityValue = value; }
    }
    public class InitialLuminousIntensity : InitialIntensity { public InitialLuminousIntensity(double value) { InitialIntensityValue = value; } }
    public class InitialWattageIntensity : InitialIntensity
    {
        public InitialWattageIntensity(double efficacy, double wattage) { Efficacy = efficacy; Wattage = wattage; }
        public double Efficacy { get; }
        public double Wattage { get => InitialIntensityValue / Efficacy; set => InitialIntensityValue = value * Efficacy; }
    }
    public class LossFactor { }
    public class BasicLossFactor : LossFactor
    {
        /// <summary>
        /// The host takes a loss factor from 0 to 1; it refuses another.
        /// </summary>
        public BasicLossFactor(double lossFactor)
        {
            if (lossFactor < 0 || lossFactor > 1)
            {
                throw new ArgumentOutOfRangeException(nameof(lossFactor), "The loss factor must be from 0 to 1");
            }
            LossFactor = lossFactor;
        }
        public double LossFactor { get; }
    }
    public class AdvancedLossFactor : LossFactor
    {
        public AdvancedLossFactor(double ballast, double lampLumen, double lampTilt, double luminaireDirt, double surface, double temperature, double voltage)
        {
            BallastLossFactor = ballast; LampLumenDepreciation = lampLumen; LampTiltLossFactor = lampTilt; LuminaireDirtDepreciation = luminaireDirt;
            SurfaceDepreciationLossFactor = surface; TemperatureLossFactor = temperature; VoltageLossFactor = voltage;
        }
        public double BallastLossFactor { get; }
        public double LampLumenDepreciation { get; }
        public double LampTiltLossFactor { get; }
        public double LuminaireDirtDepreciation { get; }
        public double SurfaceDepreciationLossFactor { get; }
        public double TemperatureLossFactor { get; }
        public double VoltageLossFactor { get; }
    }

    /// <summary>
    /// The photometry of a light family type, kept on the type.
    /// </summary>
    public class LightType
    {
        private InitialColor m_pColor;
        private InitialIntensity m_pIntensity;
        private LossFactor m_pLoss;
        public LightType(InitialColor color, InitialIntensity intensity, LossFactor loss) { m_pColor = color; m_pIntensity = intensity; m_pLoss = loss; }
        internal LightType Copy() => new LightType(m_pColor, m_pIntensity, m_pLoss);
        public static LightType GetLightTypeFromInstance(Document document, ElementId instanceId) => GetLightType(document, document.GetElement(instanceId).GetTypeId());
        public static LightType GetLightType(Document document, ElementId typeId)
        {
            FamilySymbol symbol = document.GetElement(typeId) as FamilySymbol;
            if (symbol == null || symbol.Light == null)
            {
                throw new ArgumentException("The type has no light");
            }
            return symbol.Light;
        }
        public static void SetLight(FamilySymbol symbol, LightType light) { symbol.Light = light; }
        public InitialColor GetInitialColor() => m_pColor;
        public void SetInitialColor(InitialColor color) { m_pColor = color; }
        /// <summary>
        /// A copy, as the host gives: changing it changes the type only through SetInitialIntensity.
        /// </summary>
        public InitialIntensity GetInitialIntensity() => m_pIntensity.Copy();
        public void SetInitialIntensity(InitialIntensity intensity) { m_pIntensity = intensity; }
        public LossFactor GetLossFactor() => m_pLoss;
        public void SetLossFactor(LossFactor loss) { m_pLoss = loss; }
    }
}

namespace Autodesk.Revit.DB.PointClouds
{
    public class CloudPoint
    {
        public CloudPoint(float x, float y, float z, int color) { X = x; Y = y; Z = z; Color = color; }
        public float X { get; }
        public float Y { get; }
        public float Z { get; }
        public int Color { get; }
    }

    public class PointCollection : IEnumerable<CloudPoint>
    {
        private readonly List<CloudPoint> m_Points;
        internal PointCollection(List<CloudPoint> points) { m_Points = points; }
        public int Count => m_Points.Count;
        public IEnumerator<CloudPoint> GetEnumerator() => m_Points.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Keeps the points on the positive side of every plane.
    /// </summary>
    public class PointCloudFilter
    {
        private readonly IList<Plane> m_Planes;
        internal PointCloudFilter(IList<Plane> planes) { m_Planes = planes; }
        internal bool Passes(CloudPoint p) => m_Planes.All(pl => (new XYZ(p.X, p.Y, p.Z) - pl.Origin).DotProduct(pl.Normal) >= 0);
    }

    public static class PointCloudFilterFactory
    {
        /// <summary>
        /// The exactPlaneCount argument is ignored, and Passes tests every plane exactly. In Revit
        /// only that many planes from the start of the list are tested exactly, and the rest only
        /// approximately.
        /// </summary>
        public static PointCloudFilter CreateMultiPlaneFilter(IList<Plane> planes, int exactPlaneCount) => new PointCloudFilter(planes);
    }
}

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Points in the cloud's own coordinates. GetPoints returns at most numPoints of those the filter
    /// keeps, taking every n-th one when there are more.
    /// </summary>
    public class PointCloudInstance : Element
    {
        private readonly List<PointClouds.CloudPoint> m_Points;
        private readonly Transform m_pTransform;
        private readonly bool m_bHasColor;
        public PointCloudInstance(string name, List<PointClouds.CloudPoint> points, bool hasColor, Transform transform) : base(name, new Category((BuiltInCategory)(-2008142), "Point Clouds"))
        {
            m_Points = points;
            m_bHasColor = hasColor;
            m_pTransform = transform;
        }
        public bool HasColor() => m_bHasColor;
        public Transform GetTransform() => m_pTransform;
        public override GeometryElement get_Geometry(Options options) => new GeometryElement(new GeometryObject[0]);
        /// <summary>
        /// The box of the points in the cloud's coordinates, with the cloud's transform.
        /// </summary>
        public override BoundingBoxXYZ get_BoundingBox(View view) => new BoundingBoxXYZ
        {
            Min = new XYZ(m_Points.Min(p => p.X), m_Points.Min(p => p.Y), m_Points.Min(p => p.Z)),
            Max = new XYZ(m_Points.Max(p => p.X), m_Points.Max(p => p.Y), m_Points.Max(p => p.Z)),
            Transform = m_pTransform
        };
        public PointClouds.PointCollection GetPoints(PointClouds.PointCloudFilter filter, double averageDistance, int numPoints)
        {
            // The averageDistance argument is ignored here; Revit uses it to space the returned
            // points. The stub instead filters with every plane, then thins the kept points by a
            // fixed stride.
            List<PointClouds.CloudPoint> kept = m_Points.Where(filter.Passes).ToList();
            // The step is the ceiling of kept count over numPoints. For example, 10 kept points
            // and numPoints 3 give (10 + 2) / 3 = 4, and indices 0, 4 and 8 return 3 points. Max
            // keeps a numPoints of 0 from dividing by zero.
            int step = (kept.Count + numPoints - 1) / Math.Max(numPoints, 1);
            return new PointClouds.PointCollection(kept.Where((p, i) => step <= 1 || i % step == 0).ToList());
        }
    }
}
