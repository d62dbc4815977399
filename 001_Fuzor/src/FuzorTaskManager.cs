using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Autodesk.Revit.DB;
using Fuzor;
using Microsoft.Win32;
using VelneTo;

/// <summary>
/// The session with the viewer: exists from a launch until the link is closed, and sends every
/// task over the one link, FuzorCommunicator. Besides the queue it holds what the document events
/// record for the sync to consume.
/// </summary>
public class FuzorTaskManager
{
    private static FuzorTaskManager m_pTaskManager = null;

    public bool m_bIsConnected;
    public Stopwatch m_pCloseDocumentCoolDownTimer = new Stopwatch();
    public Stopwatch m_pOpenLinkFileTimer = new Stopwatch();
    public Mutex m_pOpenCloseLinkFileStateLock = new Mutex();
    public bool m_bNeedCloseAllDocumentAndOpenLinkFile;
    public HashSet<int> m_ElementPendingExportSet = new HashSet<int>();
    public HashSet<int> m_MaterialPendingExportSet = new HashSet<int>();
    public bool m_bNeedExport;
    /// <summary>
    /// The next sync exports every element again.
    /// </summary>
    public bool m_bForceFullSync;
    public ArrayList m_MaterialExportDocs = new ArrayList();
    public List<int> m_UpdateExclusionList = new List<int>();
    /// <summary>
    /// Family symbol id to the ids of the elements whose geometry comes from it.
    /// </summary>
    public Dictionary<uint, List<uint>> m_SymbolIdSymbolGeometryIdMap = new Dictionary<uint, List<uint>>();
    public Hashtable m_SymbolTransformHash = new Hashtable();
    public float m_fNorthAngle;
    public ArrayList m_RawMaterials = new ArrayList();
    public Hashtable m_InvalidLightFamilyIdHash = new Hashtable();
    private List<MeshTuple> m_DeferredDetailPointClouds = new List<MeshTuple>();

    public static FuzorTaskManager Get()
    {
        return m_pTaskManager;
    }

    /// <summary>
    /// Any process of this name counts as the viewer, whoever started it.
    /// </summary>
    public static bool IsFuzorRunning()
    {
        return Process.GetProcessesByName("fuzor").Length > 0;
    }

    /// <summary>
    /// Starts InstallLocation + "Fuzor.exe" of the product key HKEY_CURRENT_USER\Software\Fuzor\szSKU
    /// and waits up to 30 seconds for it to show as running. False when the key has no location or
    /// the start fails.
    /// </summary>
    public static bool LaunchFuzor(string szSKU)
    {
        try
        {
            string szLocation = (string)Registry.GetValue("HKEY_CURRENT_USER\\Software\\Fuzor\\" + szSKU, "InstallLocation", "");
            if (string.IsNullOrEmpty(szLocation) || Process.Start(szLocation + "Fuzor.exe") == null)
            {
                return false;
            }
            Stopwatch pWatch = Stopwatch.StartNew();
            while (!IsFuzorRunning() && pWatch.ElapsedMilliseconds < 30000)
            {
                Thread.Sleep(100);
            }
            return IsFuzorRunning();
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Connects to the viewer and makes the session; a session that exists is kept. While the viewer
    /// runs, a refused connection is tried again once a second, up to 200 times.
    /// </summary>
    public static bool StaticInit()
    {
        if (m_pTaskManager != null)
        {
            return true;
        }
        Fuzor_Civil3D.FuzorCommunicator pComm = Fuzor_Civil3D.FuzorCommunicator.Instance;
        pComm.ConnectToFuzor();
        int dwRetryCount = 0;
        while (pComm.mConnectState != Fuzor_Navisworks.ConnectState.Connected)
        {
            if (pComm.mConnectState == Fuzor_Navisworks.ConnectState.ConnectFailed)
            {
                if (!IsFuzorRunning() || dwRetryCount++ >= 200)
                {
                    return false;
                }
                Thread.Sleep(1000);
                pComm.ConnectToFuzor();
            }
            Thread.Sleep(10);
            pComm.Update(true);
        }
        m_pTaskManager = new FuzorTaskManager();
        m_pTaskManager.m_bIsConnected = true;
        return true;
    }

    public void AddTask(FuzorCommand pTask)
    {
        pTask.Send();
    }

    /// <summary>
    /// Pumps the link and reads the detail of one deferred point cloud; the host's idle time calls it.
    /// </summary>
    public void Update()
    {
        Fuzor_Civil3D.FuzorCommunicator.Instance.Update(true);
        m_bIsConnected = Fuzor_Civil3D.FuzorCommunicator.Instance.mConnectState == Fuzor_Navisworks.ConnectState.Connected;
        if (m_DeferredDetailPointClouds.Count > 0)
        {
            MeshTuple pMesh = m_DeferredDetailPointClouds[0];
            m_DeferredDetailPointClouds.RemoveAt(0);
            ReadPointCloudDetail(pMesh);
        }
    }

    public bool HasDeferredDetailPointClouds()
    {
        return m_DeferredDetailPointClouds.Count > 0;
    }

    /// <summary>
    /// Reads all points of the cloud, splitting the box while a read is full, and sends them in
    /// place of the rough mesh under the same key.
    /// </summary>
    private void ReadPointCloudDetail(MeshTuple pMesh)
    {
        pMesh.m_Positions.Clear();
        pMesh.m_VertexColors.Clear();
        pMesh.m_MaterialBBoxes.Clear();
        MeshData.ReadPointCloud(pMesh, 0.001, 999999);
        AddTask(new FuzorMeshUpdateTask(pMesh));
    }

    public void AddToDeferredDetailPointCloud(MeshTuple pMesh)
    {
        m_DeferredDetailPointClouds.Add(pMesh);
    }

    public void ClearDeferredDetailPointCloud()
    {
        m_DeferredDetailPointClouds.Clear();
    }

    /// <summary>
    /// Clears the viewer's scene and the materials recorded as sent.
    /// </summary>
    public void NewScene(bool bFlag)
    {
        AddTask(new FuzorNewSceneTask(bFlag));
        m_RawMaterials.Clear();
    }

    /// <summary>
    /// Sends what is queued, closes the link and ends the session.
    /// </summary>
    public void DisConnect()
    {
        Fuzor_Civil3D.FuzorCommunicator.Instance.Close(true);
        Fuzor_Civil3D.FuzorCommunicator.ResetInstance();
        m_bIsConnected = false;
        m_pTaskManager = null;
    }

    /// <summary>
    /// The link-file dialog changed what is synced: the next sync removes the documents turned off
    /// and sends every element of the others again, by the dialog's options.
    /// </summary>
    public void LinkFormAccept()
    {
        m_bForceFullSync = true;
    }

    /// <summary>
    /// Documents\Fuzor\CachedData\, with the separator at the end.
    /// </summary>
    public string GetFuzorCachedDataPath()
    {
        return Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\Fuzor\\CachedData\\";
    }

    /// <summary>
    /// A Matrix4x4v as the wire's Matrix: the same rows, in doubles.
    /// </summary>
    public static Matrix ToMatrix(Matrix4x4v m)
    {
        return new Matrix(m.m00, m.m01, m.m02, m.m03, m.m10, m.m11, m.m12, m.m13, m.m20, m.m21, m.m22, m.m23, m.m30, m.m31, m.m32, m.m33);
    }
}
