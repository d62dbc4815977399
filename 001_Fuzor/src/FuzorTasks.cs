using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Fuzor;
using VelneTo;

// The messages of the Revit plug-in. Each is a FuzorCommand: the envelope (header name, version 0,
// object id 0 unless stated) and then the body that SerializeTo writes. Str8 is an int32 byte count
// and UTF-8, Str16 the same in UTF-16LE; positions and matrices are in document feet unless stated.

/// <summary>
/// "SETBUSY": empty. The host is busy (opening, saving, closing, syncing).
/// </summary>
public class FuzorSetBusyTask : FuzorCommand
{
    public FuzorSetBusyTask() : base("SETBUSY", 0) { }
    protected override void SerializeTo(BinaryWriter writer) { }
}

/// <summary>
/// "STOPBUSY": empty.
/// </summary>
public class FuzorStopBusyTask : FuzorCommand
{
    public FuzorStopBusyTask() : base("STOPBUSY", 0) { }
    protected override void SerializeTo(BinaryWriter writer) { }
}

/// <summary>
/// "NEWSCENE": bool, as the caller passes it.
/// </summary>
public class FuzorNewSceneTask : FuzorCommand
{
    private bool m_bFlag;
    public FuzorNewSceneTask(bool bFlag) : base("NEWSCENE", 0) { m_bFlag = bFlag; }
    protected override void SerializeTo(BinaryWriter writer) { writer.Write(m_bFlag); }
}

/// <summary>
/// "DOCUMENTINFO": int32 n; n x (uint32 document id, uint32 parent document id, uint32 link
/// instance id, Str8 title, Str8 path, uint64 last write time, bool has project location, float32
/// angle, elevation, east-west, north-south, Matrix link transform, bool is link, bool sync
/// allowed, bool visibility by host view, Str8 sync view).
/// </summary>
public class FuzorDocumentOpenTask : FuzorCommand
{
    private List<DocumentInfo> m_Documents;

    public FuzorDocumentOpenTask(Queue<DocumentInfo> pDocuments) : base("DOCUMENTINFO", 0)
    {
        m_Documents = new List<DocumentInfo>(pDocuments);
    }

    protected override void SerializeTo(BinaryWriter writer)
    {
        writer.Write(m_Documents.Count);
        foreach (DocumentInfo pInfo in m_Documents)
        {
            writer.Write(pInfo.m_dwDocumentId);
            writer.Write(pInfo.m_dwParentDocumentId);
            writer.Write(pInfo.m_dwLinkInstanceId);
            SerializeString(pInfo.m_szDocumentTitle, Encoding.UTF8, writer);
            SerializeString(pInfo.m_szDocumentFullPath, Encoding.UTF8, writer);
            writer.Write(pInfo.m_qwLastModiTime);
            writer.Write(pInfo.m_bHasProjectLocation);
            writer.Write(pInfo.m_fAngle);
            writer.Write(pInfo.m_fElevation);
            writer.Write(pInfo.m_fEastToWest);
            writer.Write(pInfo.m_fNorthToSouth);
            FuzorTaskManager.ToMatrix(pInfo.m_mTransform).SerializeTo(writer);
            writer.Write(pInfo.m_bIsLinkFile);
            writer.Write(pInfo.m_bAllowSync);
            writer.Write(pInfo.m_bVGByHostView);
            SerializeString(pInfo.m_szSyncView, Encoding.UTF8, writer);
        }
    }
}

/// <summary>
/// "DOCUMENTCLOSE": int32 n; n x uint32 document id (the closed document, then its links).
/// </summary>
public class FuzorDocumentCloseTask : FuzorCommand
{
    public Queue<uint> m_pClosedDocumentQueue = new Queue<uint>();
    public FuzorDocumentCloseTask() : base("DOCUMENTCLOSE", 0) { }
    protected override void SerializeTo(BinaryWriter writer)
    {
        SerializeArray(m_pClosedDocumentQueue, writer, true, false);
    }
}

/// <summary>
/// "DOCUMENTCLEAN": uint32 document id whose elements the viewer drops.
/// </summary>
public class FuzorDocumentCleanTask : FuzorCommand
{
    private uint m_dwDocumentId;
    public FuzorDocumentCleanTask(uint dwDocumentId) : base("DOCUMENTCLEAN", 0) { m_dwDocumentId = dwDocumentId; }
    protected override void SerializeTo(BinaryWriter writer) { writer.Write(m_dwDocumentId); }
}

/// <summary>
/// "NORTHANGLE": float64 angle in radians, as the other plug-ins send it.
/// </summary>
public class FuzorSunAngleTask : FuzorCommand
{
    private float m_fAngle;
    public FuzorSunAngleTask(float fAngle) : base("NORTHANGLE", 0) { m_fAngle = fAngle; }
    protected override void SerializeTo(BinaryWriter writer) { writer.Write((double)m_fAngle); }
}

/// <summary>
/// "SECTIONBOX": Matrix; rows 0-2 are the box axes scaled by the half extents, row 3 the centre.
/// </summary>
public class FuzorSetSectionBoxTask : FuzorCommand
{
    private Matrix4x4v m_mBox;
    public FuzorSetSectionBoxTask(ref Matrix4x4v mBox) : base("SECTIONBOX", 0) { m_mBox = mBox; }
    protected override void SerializeTo(BinaryWriter writer) { FuzorTaskManager.ToMatrix(m_mBox).SerializeTo(writer); }
}

/// <summary>
/// "SECTIONBOXRESET": empty; the view has no section box any more.
/// </summary>
public class FuzorResetSectionBoxTask : FuzorCommand
{
    public FuzorResetSectionBoxTask() : base("SECTIONBOXRESET", 0) { }
    protected override void SerializeTo(BinaryWriter writer) { }
}

/// <summary>
/// "GRIDLINES": int32 n; n x (uint32 document id, Str8 name, Vector start, Vector end).
/// </summary>
public class FuzorGridlinesTask : FuzorCommand
{
    private List<FuzorGridLineEntry> m_Grids;
    public FuzorGridlinesTask(Queue<FuzorGridLineEntry> pGrids) : base("GRIDLINES", 0) { m_Grids = new List<FuzorGridLineEntry>(pGrids); }
    protected override void SerializeTo(BinaryWriter writer)
    {
        writer.Write(m_Grids.Count);
        foreach (FuzorGridLineEntry pGrid in m_Grids)
        {
            writer.Write(pGrid.m_dwDocumentId);
            SerializeString(pGrid.m_sName, Encoding.UTF8, writer);
            new Vector(pGrid.m_vStart.X, pGrid.m_vStart.Y, pGrid.m_vStart.Z, 1).SerializeTo(writer);
            new Vector(pGrid.m_vEnd.X, pGrid.m_vEnd.Y, pGrid.m_vEnd.Z, 1).SerializeTo(writer);
        }
    }
}

/// <summary>
/// "SAVEDVIEWS3D": int32 n; n x (Str8 file, Str8 name, Vector eye position, Vector forward
/// direction, bool has section box, and when it has: Vector min, Vector max, Matrix box transform).
/// </summary>
public class FuzorSavedViewsTask : FuzorCommand
{
    private List<FuzorSavedView> m_Views;
    public FuzorSavedViewsTask(List<FuzorSavedView> pViews) : base("SAVEDVIEWS3D", 0) { m_Views = pViews; }
    protected override void SerializeTo(BinaryWriter writer)
    {
        writer.Write(m_Views.Count);
        foreach (FuzorSavedView pView in m_Views)
        {
            SerializeString(pView.m_sFileName, Encoding.UTF8, writer);
            SerializeString(pView.m_sName, Encoding.UTF8, writer);
            new Vector(pView.m_vPosition.X, pView.m_vPosition.Y, pView.m_vPosition.Z, pView.m_vPosition.W).SerializeTo(writer);
            new Vector(pView.m_vDirection.X, pView.m_vDirection.Y, pView.m_vDirection.Z, pView.m_vDirection.W).SerializeTo(writer);
            writer.Write(pView.m_pSectionBox != null);
            if (pView.m_pSectionBox != null)
            {
                new Vector(pView.m_pSectionBox.Min.X, pView.m_pSectionBox.Min.Y, pView.m_pSectionBox.Min.Z, 1).SerializeTo(writer);
                new Vector(pView.m_pSectionBox.Max.X, pView.m_pSectionBox.Max.Y, pView.m_pSectionBox.Max.Z, 1).SerializeTo(writer);
                FuzorTaskManager.ToMatrix(Command.TransformToMatrix(pView.m_pSectionBox.Transform)).SerializeTo(writer);
            }
        }
    }
}

/// <summary>
/// "PHASES": int32 n; n x Str8 phase name; int32 m; m x (Str8 filter name, int32 k, k x uint32
/// presentation); Str8 initial phase filter; Str8 initial phase.
/// </summary>
public class FuzorConstructionPhaseTask : FuzorCommand
{
    private List<FuzorPhase> m_Phases;
    private List<FuzorPhaseFilter> m_Filters;
    public string m_szInitialPhaseFilterName;
    public string m_szInitialPhaseName;

    public FuzorConstructionPhaseTask(Queue<FuzorPhase> pPhases, Queue<FuzorPhaseFilter> pFilters) : base("PHASES", 0)
    {
        m_Phases = new List<FuzorPhase>(pPhases);
        m_Filters = new List<FuzorPhaseFilter>(pFilters);
    }

    protected override void SerializeTo(BinaryWriter writer)
    {
        writer.Write(m_Phases.Count);
        foreach (FuzorPhase pPhase in m_Phases)
        {
            SerializeString(pPhase.m_szPhaseName, Encoding.UTF8, writer);
        }
        writer.Write(m_Filters.Count);
        foreach (FuzorPhaseFilter pFilter in m_Filters)
        {
            SerializeString(pFilter.m_szPhaseFilterName, Encoding.UTF8, writer);
            SerializeArray(pFilter.m_PhaseFilterStatus, writer, true, false);
        }
        SerializeString(m_szInitialPhaseFilterName, Encoding.UTF8, writer);
        SerializeString(m_szInitialPhaseName, Encoding.UTF8, writer);
    }
}

/// <summary>
/// "PARAMETERS": envelope object id = the element's key; int32 n; n x (Str16 name, Str16 value,
/// Str16 group).
/// </summary>
public class FuzorDefferedParameterTask : FuzorCommand
{
    private ParamListNoDups m_pParameters;

    public FuzorDefferedParameterTask(ulong ullElementId, ParamListNoDups pParameters) : base("PARAMETERS", 0)
    {
        mObjectId = ullElementId;
        m_pParameters = pParameters;
    }

    protected override void SerializeTo(BinaryWriter writer)
    {
        writer.Write(m_pParameters.Count);
        foreach (BIMParameter pParameter in m_pParameters)
        {
            SerializeString(pParameter.m_sParamName, Encoding.Unicode, writer);
            SerializeString(pParameter.m_sParamValueAsString, Encoding.Unicode, writer);
            SerializeString(pParameter.m_sParamGroupAsString, Encoding.Unicode, writer);
        }
    }
}

/// <summary>
/// The mesh of one element in the mesh message the other plug-ins send, envelope object id = the
/// element's key: "SHADOWCACHEMESH" for geometry, "FZPTCLOUDRO" for a point cloud. Vertices go in
/// metres with the axes turned to (x, z, -y), the matrix is the identity.
/// </summary>
public class FuzorMeshUpdateTask : FuzorCommand
{
    public MeshTuple m_pMeshTuple;

    public FuzorMeshUpdateTask(MeshTuple pMeshTuple) : base(pMeshTuple.m_bIsPointCloud ? "FZPTCLOUDRO" : "SHADOWCACHEMESH", 0)
    {
        m_pMeshTuple = pMeshTuple;
        mObjectId = pMeshTuple.m_ullElementId;
    }

    private static void WritePosition(BinaryWriter writer, Vector4fv p)
    {
        writer.Write(p.X * 0.3048f);
        writer.Write(p.Z * 0.3048f);
        writer.Write(-p.Y * 0.3048f);
    }

    private static void WriteVector(BinaryWriter writer, Vector4fv p)
    {
        new Vector(p.X * 0.3048, p.Z * 0.3048, -p.Y * 0.3048, 1).SerializeTo(writer);
    }

    /// <summary>
    /// int32 count, int32 size of one element (0 when empty), then the elements.
    /// </summary>
    private static void WriteArray(BinaryWriter writer, int dwCount, int dwSize, Action<int> writeOne)
    {
        writer.Write(dwCount);
        writer.Write(dwCount > 0 ? dwSize : 0);
        for (int i = 0; i < dwCount; ++i)
        {
            writeOne(i);
        }
    }

    protected override void SerializeTo(BinaryWriter writer)
    {
        MeshTuple m = m_pMeshTuple;
        List<uint> materials = new List<uint>();
        foreach (MaterialBasedBBox box in m.m_MaterialBBoxes)
        {
            materials.Add(box.m_dwMaterialId);
        }
        Vector4fv vMin = Vector4fv.MaxValue, vMax = Vector4fv.MinValue;
        foreach (MaterialBasedBBox box in m.m_MaterialBBoxes)
        {
            Vector4fv a = box.m_vMin, b = box.m_vMax;
            vMin = vMin.Min(ref a);
            vMax = vMax.Max(ref b);
        }

        writer.Write(m.m_ullElementId);
        writer.Write(m.m_dwFamilySymbolId);
        Matrix.Identity.SerializeTo(writer);
        if (m.m_bIsPointCloud)
        {
            writer.Write(0u);
        }
        SerializeArray(materials, writer, true, false);
        // 28 bytes a vertex: position, the normal as four halves, texture coordinates. Points have
        // the normal (0, 1, 0) and no texture coordinates.
        WriteArray(writer, m.m_Positions.Count, 28, i =>
        {
            WritePosition(writer, m.m_Positions[i]);
            Vector4fv n = i < m.m_Normals.Count ? m.m_Normals[i] : new Vector4fv(0, 1, 0);
            writer.Write(new Half(n.X).value);
            writer.Write(new Half(n.Z).value);
            writer.Write(new Half(-n.Y).value);
            writer.Write(new Half(0).value);
            writer.Write(i < m.m_TexCoords.Count ? m.m_TexCoords[i].U : 0f);
            writer.Write(i < m.m_TexCoords.Count ? m.m_TexCoords[i].V : 0f);
        });
        if (!m.m_bIsPointCloud)
        {
            WriteArray(writer, 0, 0, null);     // aux UV 1
            WriteArray(writer, 0, 0, null);     // aux UV 2
            WriteArray(writer, 0, 0, null);     // tangents
        }
        WriteArray(writer, m.m_VertexColors.Count, 4, i => writer.Write(m.m_VertexColors[i]));
        if (!m.m_bIsPointCloud)
        {
            writer.Write(false);
            writer.Write(false);
            WriteArray(writer, m.m_Indices.Count, 4, i => writer.Write(m.m_Indices[i]));
            WriteArray(writer, m.m_TriangleMaterialIds.Count, 4, i => writer.Write(m.m_TriangleMaterialIds[i]));
            WriteArray(writer, 0, 0, null);     // corner attributes
            WriteArray(writer, m.m_TriangleMaterialIds.Count, 4, i => writer.Write(0u));   // composite indices
        }
        // The corners of the bounds; x, y and z from min or max by the bits of the corner's number.
        WriteArray(writer, 8, 32, i => WriteVector(writer, new Vector4fv((i & 1) == 0 ? vMin.X : vMax.X, (i & 2) == 0 ? vMin.Y : vMax.Y, (i & 4) == 0 ? vMin.Z : vMax.Z, 1)));
        WriteArray(writer, m.m_MaterialBBoxes.Count, 68, i =>
        {
            WriteVector(writer, m.m_MaterialBBoxes[i].m_vMin);
            WriteVector(writer, m.m_MaterialBBoxes[i].m_vMax);
            writer.Write((int)m.m_MaterialBBoxes[i].m_dwMaterialId);
        });
        if (!m.m_bIsPointCloud)
        {
            writer.Write(0);                    // BIM parameters: they come in PARAMETERS
            WriteArray(writer, 1, 32, i => new Vector(0, 0, 0, 0).SerializeTo(writer));     // wall orientation
            writer.Write(0U);                   // ignored sections
            new Vector(0, 0, 0, 0).SerializeTo(writer);     // wall location line
            writer.Write(1U);                   // one vertical profile
            new Vector(0, 0, 0, 0).SerializeTo(writer);
            new Vector(0, 0, 0, 0).SerializeTo(writer);
            writer.Write(false);
            writer.Write(false);
            writer.Write(false);
            writer.Write(false);
            writer.Write(0U);
            writer.Write(1396985413U);
        }
    }
}

/// <summary>
/// "FuzorMaterial", written by the Navisworks plug-in's material command: the name, the colour
/// (linear), the base, bump, cutout and transparency textures with their offsets, scales and
/// rotations; what a Revit asset does not give keeps that record's defaults. Revit's names are
/// sent as they are.
/// </summary>
class FuzorRawMaterialTask : Fuzor_Navisworks.FuzorMaterialCommand
{
    public FuzorRawMaterialTask(RawMaterialData pData, uint dwColor)
        : base(pData.m_dwDocumentId, uint.Parse(pData.m_sID), pData.m_sName, new Fuzor_Civil3D.Color(Module1.SrgbToLinear((dwColor & 0xFF) / 255f), Module1.SrgbToLinear(((dwColor >> 8) & 0xFF) / 255f), Module1.SrgbToLinear(((dwColor >> 16) & 0xFF) / 255f), 1), false, false)
    {
        RawMaterialData d = pData;
        SetTextureSlot(0, d.m_sBaseName, d.m_fBaseOffsetU, d.m_fBaseOffsetV, d.m_fBaseScaleU, d.m_fBaseScaleV, d.m_fBaseRotation);
        SetTextureSlot(1, d.m_sBumpName, d.m_fBumpOffsetU, d.m_fBumpOffsetV, d.m_fBumpScaleU, d.m_fBumpScaleV, d.m_fBumpRotation);
        SetTextureSlot(2, d.m_sCutoutName, d.m_fCutoutOffsetU, d.m_fCutoutOffsetV, d.m_fCutoutScaleU, d.m_fCutoutScaleV, d.m_fCutoutRotation);
        SetTextureSlot(3, d.m_sTransparencyName, d.m_fTransparencyOffsetU, d.m_fTransparencyOffsetV, d.m_fTransparencyScaleU, d.m_fTransparencyScaleV, d.m_fTransparencyRotation);
    }
}

/// <summary>
/// "MESHDELETE": int32 n; n x uint64 object ids the viewer drops.
/// </summary>
public class FuzorMeshDeleteTask : FuzorCommand
{
    public Queue<ulong> m_pDeletedMeshQueue = new Queue<ulong>();
    public FuzorMeshDeleteTask() : base("MESHDELETE", 0) { }
    protected override void SerializeTo(BinaryWriter writer)
    {
        writer.Write(m_pDeletedMeshQueue.Count);
        foreach (ulong ullId in m_pDeletedMeshQueue)
        {
            writer.Write(ullId);
        }
    }
}

/// <summary>
/// "DELETECCTV": uint32 index of the viewer's camera that is now in the model.
/// </summary>
public class FuzorDeleteCCTVTask : FuzorCommand
{
    private uint m_dwFuzorIdx;
    public FuzorDeleteCCTVTask(uint dwFuzorIdx) : base("DELETECCTV", 0) { m_dwFuzorIdx = dwFuzorIdx; }
    protected override void SerializeTo(BinaryWriter writer) { writer.Write(m_dwFuzorIdx); }
}

/// <summary>
/// "BACKSYNCASSOCIATE": envelope object id = the viewer's object token; uint32 the Revit element
/// placed for it.
/// </summary>
public class FuzorBackSyncAssociatedWithOriginalFuzorGO : FuzorCommand
{
    private uint m_dwRevitElementId;
    public FuzorBackSyncAssociatedWithOriginalFuzorGO(uint dwRevitElementId, ulong qwFuzorToken) : base("BACKSYNCASSOCIATE", 0)
    {
        m_dwRevitElementId = dwRevitElementId;
        mObjectId = qwFuzorToken;
    }
    protected override void SerializeTo(BinaryWriter writer) { writer.Write(m_dwRevitElementId); }
}

/// <summary>
/// "ANNOTATION": envelope object id = the viewer's object token; Str8 title, Str8 text.
/// </summary>
public class FuzorAnnotationTask : FuzorCommand
{
    private string m_sTitle;
    private string m_sText;
    public FuzorAnnotationTask(string sTitle, string sText, ulong qwFuzorToken) : base("ANNOTATION", 0)
    {
        m_sTitle = sTitle;
        m_sText = sText;
        mObjectId = qwFuzorToken;
    }
    protected override void SerializeTo(BinaryWriter writer)
    {
        SerializeString(m_sTitle, Encoding.UTF8, writer);
        SerializeString(m_sText, Encoding.UTF8, writer);
    }
}
