using System;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Fuzor;

/// <summary>
/// One element of a document as the sync sees it. Its key holds the document's hash in the upper
/// 32 bits and the element id in the lower 32, so hash 3 and id 17 give 0x0000000300000011.
/// </summary>
public class ElementInfoTuple
{
    public Element m_curElement;
    public Document m_curDocument;
    public View m_curView;
    public bool m_bIsLink;
    public ulong m_ullFinalElementId;
    /// <summary>
    /// The key of the element this one belongs to: the host of a panel, mullion or other hosted
    /// family instance, of an insulation lining or of a top rail; 0 when there is none.
    /// </summary>
    public ulong m_ullHostElementId;
    public bool m_bExcludeSelf;

    public ElementInfoTuple(Element pElement, Document pDocument, View pView, bool bIsLink, int dwFileNameHashCode)
    {
        m_curElement = pElement;
        m_curDocument = pDocument;
        m_curView = pView;
        m_bIsLink = bIsLink;
        m_ullFinalElementId = ((ulong)(uint)dwFileNameHashCode << 32) | (uint)pElement.Id.IntegerValue;

        ElementId pHostId = null;
        if (pElement is FamilyInstance && ((FamilyInstance)pElement).Host != null)
        {
            pHostId = ((FamilyInstance)pElement).Host.Id;
        }
        else if (pElement is InsulationLiningBase)
        {
            pHostId = ((InsulationLiningBase)pElement).HostElementId;
        }
        else if (pElement is TopRail)
        {
            pHostId = ((TopRail)pElement).HostRailingId;
        }
        if (pHostId != null)
        {
            m_ullHostElementId = ((ulong)(uint)dwFileNameHashCode << 32) | (uint)pHostId.IntegerValue;
        }
    }

    public static string GetFileNameFromDocument(Document pDocument)
    {
        return pDocument.Title;
    }

    /// <summary>
    /// The hash of the title, so a host is found by the same hash as the name-based lookups of
    /// LinkFileManager compute.
    /// </summary>
    public static uint GetHashCodeFromDocument(Document pDocument)
    {
        return (uint)GetFileNameFromDocument(pDocument).GetHashCode();
    }

    /// <summary>
    /// The document's path, or with bFileNameOnly just its file name.
    /// </summary>
    public static string GetFilePathFromDocument(Document pDocument, bool bFileNameOnly)
    {
        string szPath = pDocument.PathName ?? "";
        return bFileNameOnly ? Path.GetFileName(szPath) : szPath;
    }

    /// <summary>
    /// The file's last write time as a UTC file time; 0 when the document has no file.
    /// </summary>
    public static ulong GetLastModiTimeFromDocument(Document pDocument)
    {
        if (string.IsNullOrEmpty(pDocument.PathName) || !File.Exists(pDocument.PathName))
        {
            return 0;
        }
        return (ulong)File.GetLastWriteTimeUtc(pDocument.PathName).ToFileTimeUtc();
    }
}

/// <summary>
/// A document or one instance of a linked document, as LinkFileManager records it and the viewer
/// receives it. A class, since the manager's setters change entries while walking its queues.
/// </summary>
public class DocumentInfo
{
    public uint m_dwDocumentId;
    public uint m_dwLinkInstanceId;
    public uint m_dwParentDocumentId;
    public string m_szDocumentTitle;
    public string m_szDocumentFullPath;
    public string m_szSyncView = "";
    public ulong m_qwLastModiTime;
    public float m_fAngle;
    public float m_fElevation;
    public float m_fEastToWest;
    public float m_fNorthToSouth;
    public bool m_bHasProjectLocation;
    public bool m_bAllowSync;
    public bool m_bIsLinkFile;
    public bool m_bVGByHostView;
    public bool m_bTooLargeToSync;
    public Matrix4x4v m_mTransform = Matrix4x4v.Identity;
}
