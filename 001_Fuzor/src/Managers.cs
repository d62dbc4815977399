using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

/// <summary>
/// The kinds of edits the viewer sends back.
/// </summary>
public enum SyncBackType
{
    SyncBack_Deletion,
    SyncBack_CCTV,
    LightingSyncBackEntry,
    SyncBackTypeFamilyPlacement
}

/// <summary>
/// One edit from the viewer to apply to the model. Execute returns null on success and otherwise
/// the message for the user.
/// </summary>
public abstract class SyncBackEntry
{
    public SyncBackType m_eType;

    protected SyncBackEntry(SyncBackType eType)
    {
        m_eType = eType;
    }

    public abstract string Execute();
    public abstract string GetEntryName();
    public abstract string GetEntryDescription();
    public abstract int GetEntryId();
    public abstract int GetElementId();
    public abstract int GetDocumentId();

    public virtual uint GetGroupId()
    {
        return 0;
    }
}

namespace FuzorCS
{
}

namespace Fuzor.Properties
{
}

namespace Fuzor
{
    /// <summary>
    /// Remembers the view the viewer's camera last followed.
    /// </summary>
    public class CameraManager
    {
        private static CameraManager m_pCameraManager = new CameraManager();
        public int m_dwLastActiveViewId = -1;

        public static CameraManager Get()
        {
            return m_pCameraManager;
        }
    }

    /// <summary>
    /// The lights of the synced elements, by element key.
    /// </summary>
    public class LightManager
    {
        private static LightManager m_pLightManager = new LightManager();
        public HashSet<ulong> m_LightEntries = new HashSet<ulong>();

        public static LightManager Get()
        {
            return m_pLightManager;
        }

        public void RemoveLightEntry(ulong ullElementId)
        {
            m_LightEntries.Remove(ullElementId);
        }
    }

    /// <summary>
    /// Applies the viewer's edits to the active document. The session gives it the application.
    /// </summary>
    public class SyncBackManager
    {
        private static SyncBackManager m_pSyncBackManager = new SyncBackManager();
        public UIApplication m_pUIApp;
        public HashSet<int> m_MovedObjectSet = new HashSet<int>();
        public Dictionary<uint, uint> m_ResolvedLightHash = new Dictionary<uint, uint>();
        public string m_szDefaultTreePath;

        public static SyncBackManager Get()
        {
            return m_pSyncBackManager;
        }

        public Document GetActiveDocument()
        {
            return (m_pUIApp != null && m_pUIApp.ActiveUIDocument != null) ? m_pUIApp.ActiveUIDocument.Document : null;
        }

        /// <summary>
        /// The active document's id as the viewer knows it; 0 without one.
        /// </summary>
        public uint GetDocumentId()
        {
            Document pDocument = GetActiveDocument();
            return pDocument != null ? ElementInfoTuple.GetHashCodeFromDocument(pDocument) : 0;
        }

        /// <summary>
        /// An element changed in the model since the viewer last had it.
        /// </summary>
        public void AddToMovedObjectList(int dwElementId)
        {
            m_MovedObjectSet.Add(dwElementId);
        }

        /// <summary>
        /// The viewer's light (its token's low 32 bits) is now the model's element dwRevitElementId.
        /// </summary>
        public void TryResolveLightConflict(uint dwFuzorToken, uint dwRevitElementId)
        {
            m_ResolvedLightHash[dwFuzorToken] = dwRevitElementId;
        }

        public void SetDefaultTreePath(string szPath)
        {
            m_szDefaultTreePath = szPath;
        }
    }

    public static class SyncBackCommand
    {
        /// <summary>
        /// Whether the placed instance stands where the viewer put it: within 0.1 ft of the
        /// position and, when a facing is given, within 0.01 rad of it. No instance never does.
        /// </summary>
        public static bool CoordinationReview(FamilyInstance pInstance, XYZ vTargetPos, XYZ vTargetFacing, bool bMirrored)
        {
            if (pInstance == null)
            {
                return false;
            }
            if (pInstance.GetTransform().Origin.DistanceTo(vTargetPos) > 0.1)
            {
                return false;
            }
            return vTargetFacing == null || GetFwdFromTransform(pInstance, bMirrored).AngleTo(vTargetFacing) < 0.01;
        }

        /// <summary>
        /// The family's forward axis (its Y axis), reversed when mirrored.
        /// </summary>
        public static XYZ GetFwdFromTransform(FamilyInstance pInstance, bool bMirrored)
        {
            XYZ vFwd = pInstance.GetTransform().BasisY;
            return bMirrored ? -vFwd : vFwd;
        }
    }
}
