using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Fuzor;

/// <summary>
/// The stages of a sync pass, in the order Command runs them.
/// </summary>
public enum RESUME_STAGE
{
    RESUME_STAGE_NONE,
    RESUME_STAGE_COLLECT,
    RESUME_STAGE_SLOW_CHECK,
    RESUME_STAGE_SCENE,
    RESUME_STAGE_PARAMETERS,
    RESUME_STAGE_POINT_CLOUDS,
    RESUME_STAGE_DONE
}

/// <summary>
/// The texture slot that bitmaps met in an asset tree are filed under.
/// </summary>
public enum XML_STAGE
{
    XML_STAGE_ROOT,
    XML_STAGE_BASE,
    XML_STAGE_BUMP,
    XML_STAGE_RELIEF,
    XML_STAGE_CUTOUT,
    XML_STAGE_TRANSPARENCY
}

/// <summary>
/// The coordinates the viewer places the project by; with Shared it gets the north angle.
/// </summary>
public enum ProjectCoordinates
{
    Shared = 0,
    Site = 1
}

/// <summary>
/// A material with its appearance asset turned into plain names and values.
/// </summary>
public class ExportedMaterial
{
    public string m_sName;
    public int m_dwId;
    public uint m_dwDocumentId;
    public ExportedAsset m_Asset;
}

public class ExportedAsset
{
    public string m_sAssetName;
    public string m_sAssetType;
    public List<ExportedAssetProperty> m_sAssetProperties = new List<ExportedAssetProperty>();
}

/// <summary>
/// One asset property: its value as text, a nested asset, or the assets connected to it (bitmaps).
/// </summary>
public class ExportedAssetProperty
{
    public string m_sName;
    public string m_sValue;
    public AssetPropertyType m_AssetType;
    public ExportedAsset m_AssetValue;
    public List<ExportedAssetProperty> m_ListValue;
    public List<ExportedAssetProperty> m_ConnectedProperties;
}

/// <summary>
/// What the viewer gets of a material: names, texture files and their placement per slot. Scales
/// default to 1.
/// </summary>
public class RawMaterialData
{
    public string m_sName;
    public string m_sID;
    public uint m_dwDocumentId;
    public string m_sAppearanceName;
    public string m_sUIName;
    public string m_sGUIDName;
    public string m_sBaseName;
    public string m_sBumpName;
    public string m_sReliefName;
    public string m_sCutoutName;
    public string m_sTransparencyName;
    public bool m_bIgnoreBump;
    public bool m_bIgnoreRelief;
    public bool m_bIgnoreTransparency;
    public bool m_bIgnoreCutout;
    public double m_fBaseScaleU = 1, m_fBaseScaleV = 1, m_fBaseOffsetU, m_fBaseOffsetV, m_fBaseRotation;
    public double m_fBumpScaleU = 1, m_fBumpScaleV = 1, m_fBumpOffsetU, m_fBumpOffsetV, m_fBumpRotation;
    public double m_fReliefScaleU = 1, m_fReliefScaleV = 1, m_fReliefOffsetU, m_fReliefOffsetV, m_fReliefRotation;
    public double m_fCutoutScaleU = 1, m_fCutoutScaleV = 1, m_fCutoutOffsetU, m_fCutoutOffsetV, m_fCutoutRotation;
    public double m_fTransparencyScaleU = 1, m_fTransparencyScaleV = 1, m_fTransparencyOffsetU, m_fTransparencyOffsetV, m_fTransparencyRotation;
}

/// <summary>
/// The parameters of one element; a second parameter with the name and group of an earlier one
/// is dropped.
/// </summary>
public class ParamListNoDups : IEnumerable<BIMParameter>
{
    private readonly List<BIMParameter> m_Parameters = new List<BIMParameter>();
    private readonly HashSet<string> m_Keys = new HashSet<string>();

    public void Add(BIMParameter pParameter)
    {
        if (m_Keys.Add(pParameter.m_sParamName + "\n" + pParameter.m_sParamGroupAsString))
        {
            m_Parameters.Add(pParameter);
        }
    }

    public int Count
    {
        get { return m_Parameters.Count; }
    }

    public IEnumerator<BIMParameter> GetEnumerator()
    {
        return m_Parameters.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }
}

public class TreeInfo
{
    public string m_sTreeAssetId;
    public string m_sTreeName;
    public float m_fTreeHeight;
}

/// <summary>
/// A grid line of a document: its name and end points.
/// </summary>
public class FuzorGridLineEntry
{
    public uint m_dwDocumentId;
    public string m_sName;
    public XYZ m_vStart;
    public XYZ m_vEnd;

    public FuzorGridLineEntry(uint dwDocumentId, Grid pGrid)
    {
        m_dwDocumentId = dwDocumentId;
        m_sName = pGrid.Name;
        m_vStart = pGrid.Curve.GetEndPoint(0);
        m_vEnd = pGrid.Curve.GetEndPoint(1);
    }
}

public class FuzorSavedView
{
    public string m_sFileName;
    public string m_sName;
    public Vector4fv m_vDirection;
    public Vector4fv m_vPosition;
    public BoundingBoxXYZ m_pSectionBox;
}

public class FuzorPhase
{
    public string m_szPhaseName;
}

/// <summary>
/// A phase filter with the presentation codes of the statuses Past, New, Existing, Demolished,
/// Future and Temporary, in that order.
/// </summary>
public class FuzorPhaseFilter
{
    public string m_szPhaseFilterName;
    public List<uint> m_PhaseFilterStatus;
}

/// <summary>
/// The bounds of the points or vertices of one material.
/// </summary>
public struct MaterialBasedBBox
{
    public uint m_dwMaterialId;
    public Vector4fv m_vMin;
    public Vector4fv m_vMax;

    public MaterialBasedBBox(uint dwMaterialId)
    {
        m_dwMaterialId = dwMaterialId;
        m_vMin = Vector4fv.MaxValue;
        m_vMax = Vector4fv.MinValue;
    }
}

/// <summary>
/// The mesh of one element, in the coordinates of its document (feet): welded per face, one
/// material per triangle. A point cloud keeps its points as vertices and the instance to read the
/// detail pass from.
/// </summary>
public class MeshTuple
{
    public ulong m_ullElementId;
    public uint m_dwFamilySymbolId;
    public List<Vector4fv> m_Positions = new List<Vector4fv>();
    public List<Vector4fv> m_Normals = new List<Vector4fv>();
    public List<UVv> m_TexCoords = new List<UVv>();
    public List<uint> m_VertexColors = new List<uint>();
    public List<uint> m_Indices = new List<uint>();
    public List<uint> m_TriangleMaterialIds = new List<uint>();
    public List<MaterialBasedBBox> m_MaterialBBoxes = new List<MaterialBasedBBox>();
    public bool m_bIsPointCloud;
    public PointCloudInstance m_pPointCloud;
    public BoundingBoxXYZ m_pPointCloudBounds;
    public Matrix4x4v m_mTransform = Matrix4x4v.Identity;

    public MeshTuple(ulong ullElementId)
    {
        m_ullElementId = ullElementId;
    }
}
