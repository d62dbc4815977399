/*
 * Drives a sync session with the viewer. LaunchFuzor finds or starts the viewer, connects, makes
 * the collections and attaches the document handlers. RunSync then steps ResumeSync through the
 * stages collect, slow check, scene, parameters and point clouds, and m_eResumeStage records where
 * each step stopped. Between passes, SyncChanges runs when the host idles: it drops the
 * m_SlowCheckHash keys of changed elements and runs the same pass again. EndSession drops
 * m_CollectionList, so the next launch starts from new collections. The slow check turns one tuple
 * per step into a mesh, its materials and deferred parameters, and the later stages send what was
 * deferred.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.UI;
using View = Autodesk.Revit.DB.View;

namespace Fuzor
{
    /// <summary>
    /// The session start and the sync pass: the launch, the collections the fields hold, and the
    /// stages that send the documents' elements, materials, parameters and scene to the viewer.
    /// </summary>
    public partial class Command
    {
        /// <summary>
        /// The count handed to MeshData.ReadPointCloud, together with 0.1, for the rough read of
        /// each point cloud in SlowCheck.
        /// </summary>
        private const int c_dwRoughPointCount = 100000;
        /// <summary>
        /// The collect stage sets this from the active document's 3D view, and the scene stage
        /// reads it for the section box and phases, so both stages of one pass use the same view.
        /// </summary>
        private View m_pSyncView;
        /// <summary>
        /// True while the document handlers are attached. LaunchFuzor attaches them only when this
        /// is false, so a second launch in one session does not add each handler twice; EndSession
        /// clears it.
        /// </summary>
        private bool m_bIsSubscribed;

        /// <summary>
        /// Saved views and grid lines are synced and geometry is fine unless the link-file dialog
        /// says otherwise.
        /// </summary>
        static Command()
        {
            m_bSyncOverSavedViews = true;
            m_bSyncOverLines = true;
            m_eDetailLevel = ViewDetailLevel.Fine;
        }

        /// <summary>
        /// Attaches or detaches the same eleven handlers, so a detach undoes exactly what an attach
        /// added.
        /// </summary>
        public void SubscribeDocumentEvents(Application pApp, bool bSubscribe)
        {
            if (bSubscribe)
            {
                pApp.DocumentClosing += OnDocumentClosing;
                pApp.DocumentClosed += OnDocumentClosed;
                pApp.DocumentOpening += OnDocumentOpening;
                pApp.DocumentOpened += OnDocumentOpened;
                pApp.DocumentCreating += OnDocumentCreating;
                pApp.DocumentCreated += OnDocumentCreated;
                pApp.DocumentChanged += OnDocumentChange;
                pApp.DocumentSavingAs += OnDocumentSavingAs;
                pApp.DocumentSavedAs += OnDocumentSavedAs;
                pApp.DocumentSaving += OnDocumentSaving;
                pApp.DocumentSaved += OnDocumentSaved;
            }
            else
            {
                pApp.DocumentClosing -= OnDocumentClosing;
                pApp.DocumentClosed -= OnDocumentClosed;
                pApp.DocumentOpening -= OnDocumentOpening;
                pApp.DocumentOpened -= OnDocumentOpened;
                pApp.DocumentCreating -= OnDocumentCreating;
                pApp.DocumentCreated -= OnDocumentCreated;
                pApp.DocumentChanged -= OnDocumentChange;
                pApp.DocumentSavingAs -= OnDocumentSavingAs;
                pApp.DocumentSavedAs -= OnDocumentSavedAs;
                pApp.DocumentSaving -= OnDocumentSaving;
                pApp.DocumentSaved -= OnDocumentSaved;
            }
        }

        /// <summary>
        /// Starts the viewer of product szSKU unless one runs, connects, opens the session and runs
        /// the first sync. dwLaunchMode is 1 when a link file was reopened for the viewer.
        /// </summary>
        private void LaunchFuzor(int dwLaunchMode, string szSKU)
        {
            // A running viewer is reused, and the product szSKU is launched only when none runs. A
            // failed launch stops here before any connection is tried. szSKU is empty when the
            // clicked button's index has no product.
            if (FuzorTaskManager.IsFuzorRunning() == false && FuzorTaskManager.LaunchFuzor(szSKU) == false)
            {
                TaskDialog.Show("Fuzor", "Could not find Fuzor installation!");
                return;
            }
            // On a failed connection nothing is initialised: the handlers stay detached and the
            // start buttons stay enabled.
            if (FuzorTaskManager.StaticInit() == false)
            {
                TaskDialog.Show("Fuzor", "Failed to connect to Fuzor!");
                return;
            }
            // The collections are made before the handlers are attached below and before RunSync
            // reads them.
            InitCollections();
            // The document handlers report to the session, so they start with it.
            if (m_bIsSubscribed == false)
            {
                SubscribeDocumentEvents(m_uiapp.Application, true);
                m_bIsSubscribed = true;
            }
            SyncBackManager.Get().m_pUIApp = m_uiapp;
            // The external event is made once and kept across sessions, since EndSession does not
            // clear it; each launch hands the same event to SyncBackManager.
            if (m_pAutoBackSyncEvent == null)
            {
                m_pAutoBackSyncEvent = ExternalEvent.Create(new SyncBackEventHandler());
            }
            SyncBackManager.Get().m_pAutoBackSyncEvent = m_pAutoBackSyncEvent;
            // Messages from the viewer go to SyncBackManager.Receive, which by now holds the UI
            // application and the external event set just above.
            Fuzor_Civil3D.FuzorCommunicator.ReceiveHandler = SyncBackManager.Get().Receive;
            LinkFileManager.StaticInit(m_uiapp);
            // SyncChanges returns at once while this flag is false, so it is raised before the
            // first pass; EndSession lowers it again.
            Module1.g_bAllowSync = true;
            ButtonManager.Get().EnableStartButtons(false);
            // The first pass runs at once and blocks the command until every stage is done and no
            // deferred detail point cloud remains.
            RunSync();
        }

        /// <summary>
        /// The link has ended, so the session ends: the task manager goes, the document handlers
        /// with it, and the launch buttons are enabled again. What was sent is forgotten, so the
        /// next launch sends the documents and every element again.
        /// </summary>
        public void EndSession()
        {
            FuzorTaskManager.Get().DisConnect();
            SubscribeDocumentEvents(m_uiapp.Application, false);
            m_bIsSubscribed = false;
            // Dropping the list makes InitCollections rebuild every collection at the next launch,
            // and makes SyncChanges return early in the meantime.
            m_CollectionList = null;
            Module1.g_bAllowSync = false;
            LinkFileManager.Cleanup();
            ButtonManager.Get().EnableStartButtons(true);
        }

        /// <summary>
        /// Makes the collections at the first launch of a session or after the scene was cleared
        /// (both drop m_CollectionList); a later launch keeps what the earlier one recorded, so
        /// elements already sent are not sent again.
        /// </summary>
        private void InitCollections()
        {
            if (m_CollectionList != null)
            {
                return;
            }
            // Guards m_bIsDocumentChange, which SyncChanges copies and clears under this mutex.
            m_DocumentChangeLock = new System.Threading.Mutex();
            m_CollectionList = new ArrayList();
            m_TempCollectionList = new ArrayList();
            m_CollectionHash = new Hashtable();
            m_SlowCheckHash = new Hashtable();
            m_MaterialIdMaterialInfoHash = new Hashtable();
            m_VisibilityHash = new Hashtable();
            m_FBXHash = new Hashtable();
            m_RawMaterials = new ArrayList();
            m_TreeAssetIdSet = new HashSet<string>();
            m_PedTypeHash = new Hashtable();
            m_MaterialExportDocs = new ArrayList();
            m_UserDefinedTexturePathList = new ArrayList();
            m_IgnoredTextureNameList = new ArrayList();
            m_ResendBookmarkTaskList = new ArrayList();
            m_ResendRevitPathTaskList = new ArrayList();
            m_CompositeElemHash = new Hashtable();
            m_ChangedElementsHash = new Hashtable();
            m_ChangedMaterialIdHash = new Hashtable();
            // Keyed by the 64-bit key of a host element. SlowCheck adds the geometry of each
            // queued member to the host's mesh, and the collect stage clears this map on every
            // pass.
            m_HostTypeMap = new Dictionary<ulong, Queue<ElementInfoTuple>>();
            m_CurtainPanelMap = new Dictionary<ulong, uint>();
            m_CurtainMullionMap = new Dictionary<ulong, uint>();
            // Holds, per element key, the parameter enumerators that SlowCheck queues; the
            // parameters stage sends them and then clears this map.
            m_DefferedParameters = new Dictionary<ulong, List<IEnumerator>>();
            m_ExistingParamList = new Dictionary<ulong, ParamListNoDups>();
            m_DeferredRoughPointCloudMesh = new ArrayList();
            m_DeferredDetailPointCloudMesh = new ArrayList();
            // NaN equals no number, itself included, so no north angle read later compares equal
            // to this start value.
            m_lastNorthAngle = double.NaN;
            // Runs right after the texture path list is made, so the saved folders are loaded once
            // per set of collections and never appended twice.
            LoadTextureSettings();
        }

        /// <summary>
        /// Reads back the texture folders that CheckIsTextureValid saved in texturesettings.xml.
        /// </summary>
        private void LoadTextureSettings()
        {
            // The settings file sits in the user's Documents folder under Fuzor. When the file is
            // missing, the folder list stays empty.
            string filename = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + "\\Fuzor\\texturesettings.xml";
            if (System.IO.File.Exists(filename))
            {
                XmlDocument pXmlDoc = new XmlDocument();
                // With no resolver, loading fetches no external DTD or entity that the file names.
                pXmlDoc.XmlResolver = null;
                // A file that is not well-formed XML makes Load throw, and nothing here catches
                // it.
                pXmlDoc.Load(filename);
                // Every Path element counts wherever it sits in the file, in document order, and
                // duplicates are kept.
                foreach (XmlNode pPath in pXmlDoc.GetElementsByTagName("Path"))
                {
                    m_UserDefinedTexturePathList.Add(pPath.InnerText);
                }
            }
        }

        /// <summary>
        /// One pass over all stages, with the progress window, between a busy and a stop-busy
        /// message. The link is pumped between steps.
        /// </summary>
        private void RunSync()
        {
            m_pProgressForm = new ElementsForm();
            m_pProgressForm.Show();
            // The busy message opens the pass; its stop-busy message is queued only after the loop
            // ends.
            FuzorTaskManager.Get().AddTask(new FuzorSetBusyTask());
            // Every pass starts again from collecting, so elements added or deleted since the last
            // pass are found.
            m_eResumeStage = RESUME_STAGE.RESUME_STAGE_COLLECT;
            // Once the stages reach done, the loop keeps turning without ResumeSync for as long as
            // the task manager still holds deferred detail point clouds.
            while (m_eResumeStage != RESUME_STAGE.RESUME_STAGE_DONE || FuzorTaskManager.Get().HasDeferredDetailPointClouds())
            {
                if (m_eResumeStage != RESUME_STAGE.RESUME_STAGE_DONE)
                {
                    ResumeSync();
                }
                // Each turn pumps the link and the window messages, so queued tasks go out and the
                // progress window redraws between single steps of ResumeSync.
                FuzorTaskManager.Get().Update();
                System.Windows.Forms.Application.DoEvents();
            }
            FuzorTaskManager.Get().AddTask(new FuzorStopBusyTask());
            m_pProgressForm.Close();
            m_pProgressForm = null;
        }

        /// <summary>
        /// Syncs what the document handlers recorded since the last pass, when the host idles: the
        /// changed elements are exported again, with the changed materials they use, new elements
        /// are collected and deleted ones removed. A section box or view change, a material change
        /// (from then on), the full-export option and the link-file dialog export every element again.
        /// </summary>
        public void SyncChanges()
        {
            FuzorTaskManager pTaskManager = FuzorTaskManager.Get();
            // Does nothing before a launch, after EndSession, or while no task manager exists.
            if (pTaskManager == null || Module1.g_bAllowSync == false || m_CollectionList == null)
            {
                return;
            }
            // The flag is copied and cleared under the mutex, so a change recorded after this read
            // stays set for the next idle call.
            m_DocumentChangeLock.WaitOne();
            bool bIsDocumentChange = m_bIsDocumentChange;
            m_bIsDocumentChange = false;
            m_DocumentChangeLock.ReleaseMutex();
            // A forced full sync from the task manager runs even when no document changed.
            if (bIsDocumentChange == false && pTaskManager.m_bForceFullSync == false)
            {
                return;
            }
            // Walks a copy, since removing from m_RawMaterials while enumerating it would throw.
            // Each m_sID must parse as an integer. The data of a material whose id was recorded as
            // changed is dropped.
            foreach (RawMaterialData pData in new ArrayList(pTaskManager.m_RawMaterials))
            {
                if (m_ChangedMaterialIdHash.ContainsKey(int.Parse(pData.m_sID)))
                {
                    pTaskManager.m_RawMaterials.Remove(pData);
                }
            }
            // Any of these flags empties m_SlowCheckHash entirely; otherwise only the keys of
            // changed elements leave it below.
            if (m_bForceUpdate || m_bAlwaysDoFastCheck || m_bExportFullGeometry || pTaskManager.m_bForceFullSync)
            {
                m_SlowCheckHash.Clear();
            }
            foreach (ElementInfoTuple pTuple in m_CollectionList)
            {
                // Changed elements are recorded by element id alone. The key is cut to its lower
                // 32 bits, so 0x0000000300000011 is looked up as 17, and the entry 17 matches the
                // tuple with id 17 in every document.
                if (m_ChangedElementsHash.ContainsKey((int)(uint)pTuple.m_ullFinalElementId))
                {
                    m_SlowCheckHash.Remove(pTuple.m_ullFinalElementId);
                }
            }
            // The records are cleared now that they have been applied to m_SlowCheckHash and
            // m_RawMaterials.
            m_ChangedElementsHash.Clear();
            m_ChangedMaterialIdHash.Clear();
            pTaskManager.m_ElementPendingExportSet.Clear();
            pTaskManager.m_MaterialPendingExportSet.Clear();
            pTaskManager.m_MaterialExportDocs.Clear();
            pTaskManager.m_bNeedExport = false;
            pTaskManager.m_bForceFullSync = false;
            m_bForceUpdate = false;
            RunSync();
        }

        /// <summary>
        /// Runs the current stage, or one element of the slow check, and moves on.
        /// </summary>
        private void ResumeSync()
        {
            // The active document supplies the sync view and the north; every open document that
            // is not a family document supplies elements.
            Document pActiveDoc = m_uiapp.ActiveUIDocument.Document;
            switch (m_eResumeStage)
            {
                case RESUME_STAGE.RESUME_STAGE_COLLECT:
                    m_pProgressForm.UpdateProgress("Collecting elements", 0);
                    m_pSyncView = Get3DView(pActiveDoc);
                    // The temporary list and the host groups are rebuilt on each pass; only
                    // m_CollectionList carries over between passes.
                    m_TempCollectionList.Clear();
                    m_HostTypeMap.Clear();
                    // AddLinkedElementsToTempCollection fills this with the keys of elements to
                    // delete, and the deletion task below takes the queue itself.
                    Queue<UInt64> pDeletedObjectQueue = new Queue<UInt64>();
                    foreach (Document pDoc in m_uiapp.Application.Documents)
                    {
                        if (!pDoc.IsFamilyDocument)
                        {
                            AddLinkedElementsToTempCollection(pDoc, m_pSyncView, m_TempCollectionList, pDeletedObjectQueue);
                        }
                    }
                    // GetTupleById searches the sorted list, so the new tuples join it, and it is sorted, once they are all found.
                    ArrayList pNewTuples = new ArrayList();
                    foreach (ElementInfoTuple pTuple in m_TempCollectionList)
                    {
                        if (GetTupleById(m_CollectionList, pTuple.m_ullFinalElementId) == null)
                        {
                            pNewTuples.Add(pTuple);
                        }
                    }
                    m_CollectionList.AddRange(pNewTuples);
                    SortCollection(m_CollectionList, 0);
                    CheckDuplication(m_CollectionList);
                    // Deleted elements go to the viewer as one task and then leave the collection
                    // and m_SlowCheckHash. Removing from a sorted ArrayList keeps its order, so
                    // GetTupleById still works for the ids that follow. An id not in the list
                    // gives null, and removing null finds nothing unless the list holds a null.
                    if (pDeletedObjectQueue.Count > 0)
                    {
                        FuzorMeshDeleteTask pDeleteTask = new FuzorMeshDeleteTask();
                        pDeleteTask.m_pDeletedMeshQueue = pDeletedObjectQueue;
                        FuzorTaskManager.Get().AddTask(pDeleteTask);
                        foreach (ulong ullElementId in pDeletedObjectQueue)
                        {
                            m_CollectionList.Remove(GetTupleById(m_CollectionList, ullElementId));
                            m_SlowCheckHash.Remove(ullElementId);
                        }
                    }
                    // The total is taken after the deletions, so progress counts only the elements
                    // that remain.
                    m_dwTotalNumSyncEntries = (uint)m_CollectionList.Count;
                    m_dwNumEntriesProcessed = 0;
                    m_dwFastCheckProgress = 0;
                    m_eResumeStage = RESUME_STAGE.RESUME_STAGE_SLOW_CHECK;
                    break;

                case RESUME_STAGE.RESUME_STAGE_SLOW_CHECK:
                    // Handles one tuple per call, so RunSync pumps the link between elements;
                    // m_dwFastCheckProgress walks the sorted list by index.
                    if (m_dwFastCheckProgress < m_CollectionList.Count)
                    {
                        ElementInfoTuple pTuple = (ElementInfoTuple)m_CollectionList[m_dwFastCheckProgress++];
                        AddToSlowQueueAndMarkChecked(pTuple, m_uiapp, pTuple.m_curView);
                        ++m_dwNumEntriesProcessed;
                        // Progress runs from 0 to 90 over the elements: 50 of 200 done gives 90 ×
                        // 50 / 200 = 22.5. Math.Max keeps the divisor at least 1.
                        m_pProgressForm.UpdateProgress("Exporting " + pTuple.m_curElement.Name, 90.0 * m_dwNumEntriesProcessed / Math.Max(m_dwTotalNumSyncEntries, 1u));
                    }
                    else
                    {
                        m_eResumeStage = RESUME_STAGE.RESUME_STAGE_SCENE;
                    }
                    break;

                case RESUME_STAGE.RESUME_STAGE_SCENE:
                    m_pProgressForm.UpdateProgress("Sending the scene", 92);
                    CheckNorth(pActiveDoc);
                    CheckSectionBox(m_pSyncView);
                    // Grid lines and saved views are sent only while their static flags are set.
                    if (m_bSyncOverLines)
                    {
                        CheckGridLines();
                    }
                    if (m_bSyncOverSavedViews)
                    {
                        CheckSavedViews();
                    }
                    CheckPhases(m_pSyncView);
                    m_eResumeStage = RESUME_STAGE.RESUME_STAGE_PARAMETERS;
                    break;

                case RESUME_STAGE.RESUME_STAGE_PARAMETERS:
                    m_pProgressForm.UpdateProgress("Sending parameters", 96);
                    // Clearing after sending keeps the next pass from sending these enumerators
                    // again; m_ExistingParamList is kept.
                    SendParameters();
                    m_DefferedParameters.Clear();
                    m_eResumeStage = RESUME_STAGE.RESUME_STAGE_POINT_CLOUDS;
                    break;

                case RESUME_STAGE.RESUME_STAGE_POINT_CLOUDS:
                    m_pProgressForm.UpdateProgress("Sending point clouds", 100);
                    // Sends the rough point clouds that SlowCheck deferred. Detail ones may still
                    // be pending when this stage is done, and RunSync's loop waits for them.
                    ProcessDeferredRoughPointClouds();
                    ProcessDeferredDetailPointClouds();
                    m_eResumeStage = RESUME_STAGE.RESUME_STAGE_DONE;
                    break;
            }
        }

        /// <summary>
        /// Exports one element: its geometry with that of the elements grouped under it (a curtain
        /// wall's panels and mullions) as one mesh after the materials it uses, or the rough points of
        /// a point cloud, deferred; and queues its parameters.
        /// </summary>
        private void SlowCheck(ElementInfoTuple pTuple, UIApplication uiapp, View view)
        {
            Element pElement = pTuple.m_curElement;
            // The upper 32 bits of the key are the document's hash, which is passed on to
            // ExportMaterial.
            uint dwDocumentId = (uint)(pTuple.m_ullFinalElementId >> 32);
            MeshTuple pMesh = new MeshTuple(pTuple.m_ullFinalElementId);
            PointCloudInstance pPointCloud = pElement as PointCloudInstance;
            if (pPointCloud != null)
            {
                pMesh.m_bIsPointCloud = true;
                pMesh.m_pPointCloud = pPointCloud;
                // A null view asks for the model's bounding box rather than one seen in a view.
                pMesh.m_pPointCloudBounds = pPointCloud.get_BoundingBox(null);
                pMesh.m_mTransform = TransformToMatrix(pPointCloud.GetTransform());
                // Only the rough read happens now. The update task waits in
                // m_DeferredRoughPointCloudMesh until the point-cloud stage, and this branch still
                // goes on to the parameters below.
                MeshData.ReadPointCloud(pMesh, 0.1, c_dwRoughPointCount);
                m_DeferredRoughPointCloudMesh.Add(new FuzorMeshUpdateTask(pMesh));
            }
            else
            {
                Options options = uiapp.Application.Create.NewGeometryOptions();
                options.DetailLevel = m_eDetailLevel;
                // An excluded element adds no geometry of its own, but the members grouped under
                // it are still added, so its mesh may hold only theirs.
                if (pTuple.m_bExcludeSelf == false)
                {
                    MeshData.AddGeometry(pElement.get_Geometry(options), pMesh);
                }
                if (m_HostTypeMap.ContainsKey(pTuple.m_ullFinalElementId))
                {
                    foreach (ElementInfoTuple pMember in m_HostTypeMap[pTuple.m_ullFinalElementId])
                    {
                        // A member with the host's own key is skipped, so the host's geometry is
                        // not added twice.
                        if (pMember.m_ullFinalElementId != pTuple.m_ullFinalElementId)
                        {
                            MeshData.AddGeometry(pMember.m_curElement.get_Geometry(options), pMesh);
                        }
                    }
                }
                FamilyInstance pInstance = pElement as FamilyInstance;
                if (pInstance != null)
                {
                    // Records which elements place each family symbol, using plain element ids
                    // rather than 64-bit keys.
                    pMesh.m_dwFamilySymbolId = (uint)pInstance.Symbol.Id.IntegerValue;
                    if (FuzorTaskManager.Get().m_SymbolIdSymbolGeometryIdMap.ContainsKey(pMesh.m_dwFamilySymbolId) == false)
                    {
                        FuzorTaskManager.Get().m_SymbolIdSymbolGeometryIdMap.Add(pMesh.m_dwFamilySymbolId, new List<uint>());
                    }
                    FuzorTaskManager.Get().m_SymbolIdSymbolGeometryIdMap[pMesh.m_dwFamilySymbolId].Add((uint)pElement.Id.IntegerValue);
                }
                // An element with no indices sends neither a mesh nor materials. Otherwise each
                // material of its bounding boxes is exported before the mesh task is queued.
                if (pMesh.m_Indices.Count > 0)
                {
                    foreach (MaterialBasedBBox box in pMesh.m_MaterialBBoxes)
                    {
                        ExportMaterial(pTuple.m_curDocument, box.m_dwMaterialId, dwDocumentId);
                    }
                    FuzorTaskManager.Get().AddTask(new FuzorMeshUpdateTask(pMesh));
                }
            }

            // Parameters are gathered for every element, point clouds and meshless elements
            // included.
            ParamListNoDups pParameters = new ParamListNoDups();
            if (pElement.Category != null)
            {
                GenerateCategory(pParameters, pElement.Category);
            }
            // Only enumerators are stored here; the values are read later. The element's own
            // parameters come first, then those of its type when it has one.
            List<IEnumerator> pParameterList = new List<IEnumerator>();
            pParameterList.Add(pElement.Parameters.GetEnumerator());
            Element pType = pTuple.m_curDocument.GetElement(pElement.GetTypeId());
            if (pType != null)
            {
                pParameterList.Add(pType.Parameters.GetEnumerator());
            }
            // The indexer replaces the entry from an earlier pass instead of throwing on the
            // existing key.
            m_ExistingParamList[pTuple.m_ullFinalElementId] = pParameters;
            m_DefferedParameters[pTuple.m_ullFinalElementId] = pParameterList;
        }

        /// <summary>
        /// Adds each parameter's value as text, by its storage type: text as it is, integers in
        /// digits, element ids by the name of the element, and doubles in metric units for lengths
        /// (m), areas (m²) and volumes (m³), otherwise as they are. Parameters without a group fall
        /// under "Revit Properties". Empty values are left out unless bIncludeEmpty.
        /// </summary>
        private void GetFuzorParameterFromRevitParam(IEnumerator paramIt, ParamListNoDups pParamQueue, bool bIncludeEmpty)
        {
            while (paramIt.MoveNext())
            {
                // Items that are not Parameter objects are skipped.
                Parameter pParameter = paramIt.Current as Parameter;
                if (pParameter == null)
                {
                    continue;
                }
                int dwStorageType = (int)pParameter.StorageType;
                string szValue = null;
                if (dwStorageType == STORAGE_TYPE_STRING)
                {
                    szValue = pParameter.AsString();
                }
                else if (dwStorageType == STORAGE_TYPE_INTEGER)
                {
                    szValue = pParameter.AsInteger().ToString(CultureInfo.InvariantCulture);
                }
                else if (dwStorageType == STORAGE_TYPE_ELEMENTID)
                {
                    szValue = pParameter.AsValueString();
                }
                else if (dwStorageType == STORAGE_TYPE_DOUBLE)
                {
                    // Doubles come in the host's internal foot-based units. A length of 10 gives
                    // 3.048 m, an area of 100 gives 9.29 m², and a volume of 1 gives 0.028 m³.
                    int dwParameterType = (int)pParameter.Definition.ParameterType;
                    double dValue = pParameter.AsDouble();
                    string szUnit = "";
                    if (dwParameterType == PARAMETER_TYPE_LENGTH)
                    {
                        dValue *= 0.3048;
                        szUnit = " m";
                    }
                    else if (dwParameterType == PARAMETER_TYPE_AREA)
                    {
                        dValue *= 0.3048 * 0.3048;
                        szUnit = " m²";
                    }
                    else if (dwParameterType == PARAMETER_TYPE_VOLUME)
                    {
                        dValue *= 0.3048 * 0.3048 * 0.3048;
                        szUnit = " m³";
                    }
                    // The format keeps at most three decimals, drops trailing zeros and uses a dot
                    // in every culture: 2.5 stays 2.5 and 1.23456 gives 1.235.
                    szValue = dValue.ToString("0.###", CultureInfo.InvariantCulture) + szUnit;
                }
                else if (dwStorageType == STORAGE_TYPE_NONE)
                {
                    // A parameter without storage is skipped even when bIncludeEmpty is set. An
                    // unlisted storage type leaves szValue null, so it counts as empty.
                    continue;
                }
                if (string.IsNullOrEmpty(szValue) && bIncludeEmpty == false)
                {
                    continue;
                }
                if (pParameter.Definition.ParameterGroup == BuiltInParameterGroup.INVALID)
                {
                    // An empty value that is kept is sent as an empty string rather than null.
                    GenerateParameter(pParamQueue, pParameter.Definition.Name, szValue ?? "");
                }
                else
                {
                    GenerateParameter(pParamQueue, pParameter.Definition.Name, szValue ?? "", pParameter.Definition.ParameterGroup);
                }
            }
        }

        /// <summary>
        /// Sends a material the first time a mesh uses it (by name): its appearance asset walked into
        /// RawMaterialData, the texture files resolved, and its colour.
        /// </summary>
        private void ExportMaterial(Document pDoc, uint dwMaterialId, uint dwDocumentId)
        {
            Material pMaterial = pDoc.GetElement(new ElementId((int)dwMaterialId)) as Material;
            // Materials are matched by name, so a later material with an already exported name, in
            // this or another document, is not sent.
            if (pMaterial == null || IsExportedMaterial(pMaterial.Name))
            {
                return;
            }
            ExportedMaterial pExported = new ExportedMaterial();
            pExported.m_sName = pMaterial.Name;
            pExported.m_dwId = pMaterial.Id.IntegerValue;
            pExported.m_dwDocumentId = dwDocumentId;
            AppearanceAssetElement pAppearance = pDoc.GetElement(pMaterial.AppearanceAssetId) as AppearanceAssetElement;
            // Without an appearance asset the material is still recorded and sent with its colour.
            if (pAppearance != null)
            {
                pExported.m_Asset = ExportAsset(pAppearance.GetRenderingAsset());
            }
            UseExportedMaterial(pExported);

            // Reads the last entry of m_RawMaterials, so it depends on UseExportedMaterial having
            // just appended this material's data.
            RawMaterialData pData = (RawMaterialData)FuzorTaskManager.Get().m_RawMaterials[FuzorTaskManager.Get().m_RawMaterials.Count - 1];
            // Each texture name is passed by reference, so CheckIsTextureValid can replace it in
            // the data that the task below sends.
            CheckIsTextureValid(pData.m_sName, ref pData.m_sBaseName);
            CheckIsTextureValid(pData.m_sName, ref pData.m_sBumpName);
            CheckIsTextureValid(pData.m_sName, ref pData.m_sReliefName);
            CheckIsTextureValid(pData.m_sName, ref pData.m_sCutoutName);
            CheckIsTextureValid(pData.m_sName, ref pData.m_sTransparencyName);
            FuzorTaskManager.Get().AddTask(new FuzorRawMaterialTask(pData, GetPrivateColorCode(pMaterial.Color)));
        }

        /// <summary>
        /// An asset with its properties as text; nested assets and the assets connected to a
        /// property (its bitmaps) are walked too.
        /// </summary>
        private static ExportedAsset ExportAsset(Asset pAsset)
        {
            ExportedAsset pExported = new ExportedAsset();
            pExported.m_sAssetName = pAsset.Name;
            pExported.m_sAssetType = pAsset.AssetType.ToString();
            // Properties are read by index from 0 to Size - 1, in the asset's own order.
            for (int i = 0; i < pAsset.Size; ++i)
            {
                pExported.m_sAssetProperties.Add(ExportAssetProperty(pAsset.Get(i)));
            }
            return pExported;
        }

        private static ExportedAssetProperty ExportAssetProperty(AssetProperty pProperty)
        {
            ExportedAssetProperty pExported = new ExportedAssetProperty();
            pExported.m_sName = pProperty.Name;
            pExported.m_AssetType = pProperty.Type;
            if (pProperty is AssetPropertyString)
            {
                pExported.m_sValue = ((AssetPropertyString)pProperty).Value;
            }
            else if (pProperty is AssetPropertyDouble)
            {
                // Numbers and booleans use ToString without a culture, so the current culture
                // decides the decimal separator; booleans read True or False.
                pExported.m_sValue = ((AssetPropertyDouble)pProperty).Value.ToString();
            }
            else if (pProperty is AssetPropertyInteger)
            {
                pExported.m_sValue = ((AssetPropertyInteger)pProperty).Value.ToString();
            }
            else if (pProperty is AssetPropertyBoolean)
            {
                pExported.m_sValue = ((AssetPropertyBoolean)pProperty).Value.ToString();
            }
            else if (pProperty is Asset)
            {
                // A nested asset is walked recursively. Other property types leave both m_sValue
                // and m_AssetValue unset.
                pExported.m_AssetValue = ExportAsset((Asset)pProperty);
            }
            // The connected list stays null when a property has none; connected properties recurse
            // through this same method.
            if (pProperty.NumberOfConnectedProperties > 0)
            {
                pExported.m_ConnectedProperties = new List<ExportedAssetProperty>();
                for (int i = 0; i < pProperty.NumberOfConnectedProperties; ++i)
                {
                    pExported.m_ConnectedProperties.Add(ExportAssetProperty(pProperty.GetConnectedProperty(i)));
                }
            }
            return pExported;
        }
    }
}
