using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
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
    /// Applies the viewer's edits to the active document. The session gives it the application and
    /// the external event, and hands it every message the viewer sends (Receive).
    ///
    /// A message from the viewer (a frame's payload): int32 kind, a value of
    /// Fuzor_Navisworks.FuzorToRevit, then the body. Vector is 4 x float64 (x, y, z, w; w unused),
    /// in document feet; Str8 is an int32 byte count and UTF-8; ids are the ones the plug-in sent.
    ///   DeletionData         uint32 document id, uint32 element id
    ///   CctvData             uint32 camera type (2 dome, 1 large, else regular), uint32 document id,
    ///                        uint64 the camera's element id (0 for a new camera), Vector position,
    ///                        float32 focal length, pitch, pan (as the family's parameters take them),
    ///                        int32 family type id, uint32 the viewer's camera index, Str8 name
    ///   LightData            uint32 document id, uint32 element id, float32 colour temperature (K),
    ///                        intensity (lm), loss factor, then the dirt, tilt, ballast, temperature,
    ///                        voltage, surface and lumen loss factors (float32 each)
    ///   FamilyPlacementData  int32 family type id, uint32 host document id (0 unhosted), uint32 host
    ///                        element id, Vector position, facing, host face normal, uint64 the
    ///                        viewer's object token, bool type mismatch, Str8 family name, Str8 type
    ///                        name, bool mirrored
    ///   InvokeBacksync       empty: apply the edits received so far, through the external event
    /// Other kinds are ignored.
    /// </summary>
    public class SyncBackManager
    {
        private static SyncBackManager m_pSyncBackManager = new SyncBackManager();
        public UIApplication m_pUIApp;
        public ExternalEvent m_pAutoBackSyncEvent;
        public List<SyncBackEntry> m_Entries = new List<SyncBackEntry>();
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

        public void Receive(byte[] pPayload)
        {
            BinaryReader reader = new BinaryReader(new MemoryStream(pPayload));
            switch ((Fuzor_Navisworks.FuzorToRevit)reader.ReadInt32())
            {
                case Fuzor_Navisworks.FuzorToRevit.DeletionData:
                    DeletionSyncBackEntry pDeletion = new DeletionSyncBackEntry();
                    pDeletion.m_dwDocumentId = reader.ReadUInt32();
                    pDeletion.m_dwObjectId = reader.ReadUInt32();
                    m_Entries.Add(pDeletion);
                    break;
                case Fuzor_Navisworks.FuzorToRevit.CctvData:
                    CCTVSyncBackEntry pCCTV = new CCTVSyncBackEntry();
                    pCCTV.m_dwCCTVType = reader.ReadUInt32();
                    pCCTV.m_dwDocumentId = reader.ReadUInt32();
                    pCCTV.m_qwCCTVId = reader.ReadUInt64();
                    pCCTV.m_vPos = ReadVector(reader);
                    pCCTV.m_fFocalLength = reader.ReadSingle();
                    pCCTV.m_fPitchAngle = reader.ReadSingle();
                    pCCTV.m_fPanAngle = reader.ReadSingle();
                    pCCTV.m_dwSymbolId = reader.ReadInt32();
                    pCCTV.m_dwFuzorIdx = reader.ReadUInt32();
                    pCCTV.m_sCCTVName = ReadString(reader);
                    m_Entries.Add(pCCTV);
                    break;
                case Fuzor_Navisworks.FuzorToRevit.LightData:
                    LightingSyncBackEntry pLight = new LightingSyncBackEntry();
                    pLight.m_dwDocumentId = reader.ReadUInt32();
                    pLight.m_dwElementId = reader.ReadUInt32();
                    pLight.m_fColorTemperature = reader.ReadSingle();
                    pLight.m_fIntensity = reader.ReadSingle();
                    pLight.m_fLossFactor = reader.ReadSingle();
                    pLight.m_fDirtLossFactor = reader.ReadSingle();
                    pLight.m_fTiltLossFactor = reader.ReadSingle();
                    pLight.m_fBallastLossFactor = reader.ReadSingle();
                    pLight.m_fTemperatureLossFactor = reader.ReadSingle();
                    pLight.m_fVoltageLossFactor = reader.ReadSingle();
                    pLight.m_fSurfaceLossFactor = reader.ReadSingle();
                    pLight.m_fLumenLossFactor = reader.ReadSingle();
                    m_Entries.Add(pLight);
                    break;
                case Fuzor_Navisworks.FuzorToRevit.FamilyPlacementData:
                    FamilyPlacementSyncBackEntry pPlacement = new FamilyPlacementSyncBackEntry();
                    pPlacement.m_dwRevitSymbolId = reader.ReadInt32();
                    pPlacement.m_dwHostDocId = reader.ReadUInt32();
                    pPlacement.m_dwHostObjId = reader.ReadUInt32();
                    pPlacement.m_vObjPos = ReadVector(reader);
                    pPlacement.m_vObjFacing = ReadVector(reader);
                    pPlacement.m_vObjHostNormal = ReadVector(reader);
                    pPlacement.m_qwFuzorTokenId = reader.ReadUInt64();
                    pPlacement.m_bIsMismatch = reader.ReadBoolean();
                    pPlacement.m_szFamilyName = ReadString(reader);
                    pPlacement.m_szSymbolName = ReadString(reader);
                    pPlacement.m_bIsMirrored = reader.ReadBoolean();
                    m_Entries.Add(pPlacement);
                    break;
                case Fuzor_Navisworks.FuzorToRevit.InvokeBacksync:
                    m_pAutoBackSyncEvent.Raise();
                    break;
            }
        }

        private static XYZ ReadVector(BinaryReader reader)
        {
            XYZ v = new XYZ(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble());
            reader.ReadDouble();
            return v;
        }

        private static string ReadString(BinaryReader reader)
        {
            return Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));
        }

        /// <summary>
        /// Runs the received entries in the order they came and forgets them; one line (the entry's
        /// name and message) for each entry that was not applied.
        /// </summary>
        public List<string> ExecuteEntries()
        {
            List<SyncBackEntry> entries = m_Entries;
            m_Entries = new List<SyncBackEntry>();
            List<string> messages = new List<string>();
            foreach (SyncBackEntry pEntry in entries)
            {
                string szMessage = pEntry.Execute();
                if (szMessage != null)
                {
                    messages.Add(pEntry.GetEntryName() + ": " + szMessage);
                }
            }
            return messages;
        }
    }

    /// <summary>
    /// The handler of the sync-back external event: applies the viewer's edits in the host's API
    /// context and shows the messages of those that were not applied.
    /// </summary>
    public class SyncBackEventHandler : IExternalEventHandler
    {
        public void Execute(UIApplication app)
        {
            SyncBackManager.Get().m_pUIApp = app;
            List<string> messages = SyncBackManager.Get().ExecuteEntries();
            if (messages.Count > 0)
            {
                TaskDialog.Show("Fuzor Sync Back", string.Join("\n", messages));
            }
        }

        public string GetName()
        {
            return "Fuzor Sync Back";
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
