/*
 * Holds the state a geometry export works with. There are option flags that start with everything
 * switched on, and a material tracker that records each distinct material id once while
 * remembering the current one. There is also a stack of accumulated transforms from Revit's model
 * coordinates to the geometry being visited.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using System.Windows.Forms;
using Fuzor.Properties;

/// <summary>
/// Pairs a file name with its size in bytes and whether it comes from a linked document; the fields
/// are set only by the constructor.
/// </summary>
internal class FileNameAndLength
{
    public string m_sFileName;
    public UInt64 m_dwFileSize;
    public bool m_bIsLinked;

    public FileNameAndLength(string a_sFileName, UInt64 a_dwSize, bool a_bIsLinked)
    {
        m_sFileName = a_sFileName;
        m_dwFileSize = a_dwSize;
        m_bIsLinked = a_bIsLinked;
    }
}

/*
     * Export options describes what data gets sent to the plugin
     */
public class ExportOptions
{
    /// <summary>
    /// Every content flag starts true and the linked-document list starts empty, so a default
    /// instance has instances, faces, meshes, materials and full export all switched on.
    /// </summary>
    public ExportOptions()
    {
        m_LinkedDocumentsAllowed = new List<Document>();
        m_bIncludeInstances = true;
        m_bIncludeFaces = true;
        m_bIncludeMeshes = true;
        m_bIncludeMaterials = true;
        m_bFullExport = true;
    }

    public List<Document> m_LinkedDocumentsAllowed;
    public bool m_bIncludeInstances;
    public bool m_bIncludeFaces;
    public bool m_bIncludeMeshes;
    public bool m_bIncludeMaterials;

    public bool m_bFullExport;
}

public class ExportMaterials
{
    public ExportMaterials()
    {
        m_currentMaterial = ElementId.InvalidElementId;
        m_materialIds = new List<ElementId>();
    }

    /// <summary>
    /// Only a valid id equal to the last one passed to Add counts; after ResetCurrent or an invalid
    /// id, nothing is current.
    /// </summary>
    public bool IsCurrent(ElementId matId)
    {
        if (m_currentMaterial == matId && matId != ElementId.InvalidElementId)
            return true;

        return false;
    }

    /// <summary>
    /// The id becomes current even when it is rejected, so IsCurrent follows the last call. True is
    /// returned only the first time a valid id is seen, e.g. Add(a), Add(b), Add(a) returns true,
    /// true, false.
    /// </summary>
    public bool Add(ElementId matId)
    {
        m_currentMaterial = matId;
        if (matId == ElementId.InvalidElementId)
        {
            return false;
        }
        else if (m_materialIds.Contains(matId))
        {
            return false;
        }

        m_materialIds.Add(matId);
        return true;
    }

    public void ResetCurrent()
    {
        m_currentMaterial = ElementId.InvalidElementId;
    }

    private ElementId m_currentMaterial;
    private List<ElementId> m_materialIds;
}


/*
 *  Stores the current transformation stack from Revit's coordinate system to the current geometry coordinates
 */
public class ExportTransformations
{
    public ExportTransformations()
    {
        m_transforms = new Stack<Transform>();
        m_AllTransforms = new System.Collections.ArrayList();
        // The first transform is always the identity
        m_transforms.Push(Transform.Identity);
    }

    /// <summary>
    /// The new top is the current top times t, so nested pushes compose: pushing A then B leaves
    /// Identity·A·B on top, mapping B's local coordinates into model space. Each push needs a
    /// matching PopTransform.
    /// </summary>
    public void PushTransform(Transform t)
    {
        m_transforms.Push(m_transforms.Peek().Multiply(t));
    }

    /// <summary>
    /// Pushes t as given, so it replaces the accumulated transform until it is popped.
    /// </summary>
    public void PushTransformNoMultiply(Transform t)
    {
        m_transforms.Push(t);
    }

    /// <summary>
    /// Leaves the stack untouched and only records the bounding box centre, e.g. Min (0,0,0) and
    /// Max (2,4,6) add (1,2,3); a null box adds nothing.
    /// </summary>
    public void PushTransformNonInstance(BoundingBoxXYZ bb)
    {
        if (bb != null)
        {
            Autodesk.Revit.DB.XYZ mid = (bb.Max + bb.Min) / 2.0;
            m_AllTransforms.Add(mid);
        }
    }

    /// <summary>
    /// Popping the initial identity empties the stack, after which the Peek in GetCurrentTransform
    /// throws InvalidOperationException.
    /// </summary>
    public void PopTransform()
    {
        m_transforms.Pop();
    }

    public void ClearTransforms()
    {
        m_transforms.Clear();
        m_transforms.Push(Transform.Identity);
    }

    public Transform GetCurrentTransform()
    {
        return m_transforms.Peek();
    }

    private Stack<Transform> m_transforms;

    /// <summary>
    /// Holds the XYZ centre points added by PushTransformNonInstance, not Transform objects.
    /// </summary>
    public System.Collections.ArrayList m_AllTransforms;
}
