/*
 * Keeps open Revit documents in step with an external viewer by turning Revit document events and
 * sync checks into tasks queued on the task manager singleton. Element collection works on 64-bit
 * full ids, with the document hash in the high 32 bits and the element id in the low 32. A state
 * table, m_CollectionHash, marks each full id as skipped, collected, a nested sub-component, or
 * grouped under a host key. The change handler records changed elements and materials in hashes
 * that later sync passes read. Material export walks asset property trees into RawMaterialData and
 * resolves texture files against user folders, asking the user when needed.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.DB.Mechanical;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Analysis;
using System.IO;
using System.Drawing;
using System.Reflection;
using System.Xml;
using View = Autodesk.Revit.DB.View;

namespace Fuzor
{
    public partial class Command
    {
      /// <summary>
      /// Process-wide flags and the version name, static so every Command instance and any other
      /// class share one copy.
      /// </summary>
      public static bool m_bIsInitialSync;
      public static bool m_bHasMaterialChangesPriorToLaunch;
      public static bool m_bExportFullGeometry;
      public static bool m_bSyncOverSavedViews;
      public static bool m_bSyncOverLines;
      public static string m_sAppVersionName;
      /// <summary>
      /// Detail level for the geometry options built in AddLinkedElementsToTempCollection; a view's
      /// own settings are used instead only when that view's detail level equals this value.
      /// </summary>
      static private ViewDetailLevel m_eDetailLevel;
      /// <summary>
      /// Read by CheckNorth: only Shared sends the real north angle to the sun task, any other
      /// choice sends 0.
      /// </summary>
      static private ProjectCoordinates m_eProjectCoordinates;

      static private ElementsForm m_pProgressForm;
      static private bool m_bBlockLiveLink;
      private UInt32 m_dwTotalNumSyncEntries;
      private UInt32 m_dwNumEntriesProcessed;
      /// <summary>
      /// Revit application captured in Execute; the document handlers and collection passes reach
      /// every document through it, so Execute must have run before any of them fire.
      /// </summary>
      private UIApplication m_uiapp;
      private int m_dwFastCheckProgress;
      private RESUME_STAGE m_eResumeStage;
      private int m_dwLinkedLightWarning;
      /// <summary>
      /// Set to true by OnDocumentChange while it holds m_DocumentChangeLock, so code that takes
      /// the same mutex reads the flag consistently.
      /// </summary>
      private bool m_bIsDocumentChange;
      private Mutex m_DocumentChangeLock;
      /// <summary>
      /// Expected to be sorted by m_ullFinalElementId (see SortCollection), so GetTupleById can
      /// binary-search it and RemoveDocumentFromCollection can drop one document's entries as one
      /// contiguous range. OnDocumentClosed sets it to null once the last document closes.
      /// </summary>
      private ArrayList m_CollectionList;
      private ArrayList m_TempCollectionList;
      /// <summary>
      /// Collection state per full id: 0 means skip, 1 means collected, 2 means a nested family
      /// instance whose super component is collected instead, and any other value is the host or
      /// representative key the element is grouped under. Values must be boxed ulong (hence 1ul and
      /// 0ul), because every read unboxes with (ulong) and unboxing a boxed int that way throws.
      /// </summary>
      private Hashtable m_CollectionHash;
      /// <summary>
      /// Full ids already passed to SlowCheck; AddToSlowQueueAndMarkChecked adds an id before
      /// checking it, so each element, recursive wall hosts included, is checked at most once.
      /// </summary>
      private Hashtable m_SlowCheckHash;
      /// <summary>
      /// Per-document material tables keyed by boxed UInt32 document id; GetDocMaterialInfoHash
      /// reads them.
      /// </summary>
      private Hashtable m_MaterialIdMaterialInfoHash;
      /// <summary>
      /// Category id to visibility, filled by AddLinkedElementsToTempCollection; category id -1 is
      /// stored as visible without asking any view.
      /// </summary>
      private Hashtable m_VisibilityHash;
      private Hashtable m_FBXHash;
      private ArrayList m_RawMaterials;
      /// <summary>
      /// Foliage asset ids that GetFoliageType accepts; an asset id outside this set leaves the
      /// tree's asset id empty.
      /// </summary>
      private HashSet<string> m_TreeAssetIdSet;
      private Hashtable m_PedTypeHash;
      /// <summary>
      /// Documents whose materials need exporting; the change handler uses the task manager's own
      /// list instead whenever the manager exists.
      /// </summary>
      private ArrayList m_MaterialExportDocs;
      /// <summary>
      /// Extra folders CheckIsTextureValid searches, in insertion order; a folder the user picks in
      /// the texture prompt is appended here.
      /// </summary>
      private ArrayList m_UserDefinedTexturePathList;
      /// <summary>
      /// Bare texture file names the user chose not to resolve; CheckIsTextureValid returns early
      /// for them without prompting again.
      /// </summary>
      private ArrayList m_IgnoredTextureNameList;
      private ArrayList m_ResendBookmarkTaskList;
      private ArrayList m_ResendRevitPathTaskList;
      /// <summary>
      /// Maps (document hash &lt;&lt; 32) + level id to the full id of the first unhosted curtain
      /// panel or mullion seen on that level, which then stands for every unhosted one on that
      /// level.
      /// </summary>
      private Hashtable m_CompositeElemHash;
      /// <summary>
      /// When true, CheckIsTextureValid stops asking about missing textures; Execute resets it, so
      /// the choice lasts for one launch.
      /// </summary>
      private bool m_bDoNotRemindSetUpTexturePath;
      private bool m_bIsRemovingObjs;
      /// <summary>
      /// Element ids (int keys, without document hash) whose geometry changed since the last sync.
      /// The whole table is cleared when an event carries a material change, because
      /// m_bAlwaysDoFastCheck is set instead.
      /// </summary>
      private Hashtable m_ChangedElementsHash;
      /// <summary>
      /// Material ids (int keys) added or modified since the last sync, each stored once with the
      /// value true.
      /// </summary>
      private Hashtable m_ChangedMaterialIdHash;
      private bool m_bAlwaysDoFastCheck;
      private bool m_bForceUpdate;
      /// <summary>
      /// Host or representative key to the tuples grouped under it; per the comment in
      /// AddLinkedElementsToTempCollection the queues are made anew on each pass.
      /// </summary>
      private Dictionary<ulong, Queue<ElementInfoTuple>> m_HostTypeMap;
      /// <summary>
      /// Per host or representative key, how many curtain panels were queued under it; the next map
      /// counts mullions the same way.
      /// </summary>
      private Dictionary<ulong, uint> m_CurtainPanelMap;
      private Dictionary<ulong, uint> m_CurtainMullionMap;
      private int m_tempLeft;
      private int m_tempRight;
      private int m_curLeft;
      private int m_curRight;
      private int m_LastSunStudyCRC;
      private double m_LastActiveFrame;
      /// <summary>
      /// Last north angle sent; CheckNorth queues a sun task only when a new reading differs from
      /// it.
      /// </summary>
      private double m_lastNorthAngle;
      private int m_dwLastActiveViewId;
      /// <summary>
      /// Section box state as last sent by CheckSectionBox; OnDocumentChange sets the changed flag
      /// when a section box element is modified, so the next check resends the box even though it
      /// stayed active.
      /// </summary>
      private bool m_bIsSectionBoxActive;
      private bool m_bIsSectionBoxChanged;
      /// <summary>
      /// Asks OnDocumentOpened to relaunch the sync after the next project document opens; cleared
      /// there when used.
      /// </summary>
      private bool m_bSignalLinkFileOpen;
      private bool m_bSignaledMaterialUpdateCurSession;
      /// <summary>
      /// Records that m_pAutoEditSelectionRaiseEvent should be raised; OnDocumentOpened sets it
      /// only when that event exists.
      /// </summary>
      private bool m_bNeedRaiseAutoEditSelection;
      private ExternalEvent m_pAutoEditSelectionRaiseEvent;
      private ExternalEvent m_pAutoBackSyncEvent;
      /// <summary>
      /// Per full element id, parameter enumerators whose conversion waits for SendParameters.
      /// Every key here must also be a key of m_ExistingParamList, the per-element list each
      /// deferred set is merged into, since the Dictionary indexer throws KeyNotFoundException for
      /// a missing key.
      /// </summary>
      private Dictionary<ulong, List<IEnumerator>> m_DefferedParameters;
      private Dictionary<ulong, ParamListNoDups> m_ExistingParamList;
      /// <summary>
      /// Point-cloud work held back: rough entries are mesh update tasks, detail entries are mesh
      /// tuples. ProcessDeferredRoughPointClouds moves each rough task's tuple into the detail
      /// list, so rough must be processed before detail for those tuples to be sent.
      /// </summary>
      private ArrayList m_DeferredRoughPointCloudMesh;
      private ArrayList m_DeferredDetailPointCloudMesh;
      private Vector4fv m_vMedianLocation;

      /// <summary>
      /// Numeric codes for parameter storage kinds and measurement kinds, kept as plain ints.
      /// </summary>
      private static int STORAGE_TYPE_NONE = 0;
      private static int STORAGE_TYPE_INTEGER = 1;
      private static int STORAGE_TYPE_DOUBLE = 2;
      private static int STORAGE_TYPE_STRING = 3;
      private static int STORAGE_TYPE_ELEMENTID = 4;
      private static int PARAMETER_TYPE_LENGTH = 4;
      private static int PARAMETER_TYPE_AREA = 5;
      private static int PARAMETER_TYPE_VOLUME = 6;

      /// <summary>
      /// Entry point of the sync command. In element mode a viewer that is already running blocks a
      /// new session, and the command returns Cancelled after telling the user. Otherwise the Revit
      /// application is stored for the event handlers, the texture-path prompt is switched back on
      /// for this launch, and the launch routine gets Module1.efr(Module1.efm()) and the SKU. The
      /// result is Succeeded whatever the launch does, since its outcome is not checked.
      /// </summary>
      public unsafe Result Execute(
        ExternalCommandData commandData,
        ref string message,
        ElementSet elements, string szSKU)
      {
        if (Module1.g_bIsElement == true)
        {
          if (FuzorTaskManager.IsFuzorRunning())
          {
            TaskDialog.Show("Fuzor Running", "Please close fuzor before starting a new sync session!");
            return Result.Cancelled;
          }
        }
        m_uiapp = commandData.Application;
        m_bDoNotRemindSetUpTexturePath = false;
        LaunchFuzor(Module1.efr(Module1.efm()), szSKU);
        return Result.Succeeded;
      }

      /// <summary>
      /// Packs a Revit Transform into a 4x4 float matrix with one basis vector per row (w = 0) and
      /// the origin as the last row (w = 1), so the translation sits in the fourth row. Each
      /// component is narrowed from double to float.
      /// </summary>
      static public Matrix4x4v TransformToMatrix(Transform pTransform)
      {
        return new Matrix4x4v((float)pTransform.BasisX.X, (float)pTransform.BasisX.Y, (float)pTransform.BasisX.Z, 0.0f,
                              (float)pTransform.BasisY.X, (float)pTransform.BasisY.Y, (float)pTransform.BasisY.Z, 0.0f,
                              (float)pTransform.BasisZ.X, (float)pTransform.BasisZ.Y, (float)pTransform.BasisZ.Z, 0.0f,
                              (float)pTransform.Origin.X, (float)pTransform.Origin.Y, (float)pTransform.Origin.Z, 1.0f);
      }

      /// <summary>
      /// Same search as the two-argument form, with a dialog when the configured view name has no
      /// matching view.
      /// </summary>
      static public View Get3DView(Document doc)
      {
        return Get3DView(doc, true);
      }

      /// <summary>
      /// Picks the 3D view to sync for a document. A view name configured for the document's file
      /// in LinkFileManager wins when a 3D view with exactly that name exists; otherwise the user
      /// is told, if a_bPromptIfNotFound is true, and a name-based fallback search runs. Without a
      /// LinkFileManager the fallback search runs straight away.
      /// </summary>
      static public View Get3DView(Document doc, bool a_bPromptIfNotFound)
      {
        if (LinkFileManager.Get() != null)
        {
          string sViewName = LinkFileManager.Get().GetSyncViewName(ElementInfoTuple.GetFileNameFromDocument(doc));
          // The selected view name is used only when Revit was opened from the cache and no sync
          // view is set for this file.
          if ((Module1.g_bIsRevitOpenFromFuzorCache == true) && (string.IsNullOrEmpty(sViewName) == true))
          {
            sViewName = LinkFileManager.Get().GetSelectedViewName(ElementInfoTuple.GetFileNameFromDocument(doc));
          }
          if (string.IsNullOrEmpty(sViewName) == false)
          {
            FilteredElementCollector collector = new FilteredElementCollector(doc);
            collector.OfClass(typeof(View3D));
            // Exact, case-sensitive name match; unlike FindView it does not skip templates or
            // perspective views.
            foreach (View3D viewElem in collector)
            {
              View3D view3DFuzor = viewElem as View3D;
              if ((view3DFuzor != null) && (view3DFuzor.Name == sViewName))
              {
                return view3DFuzor;
              }
            }

            if (a_bPromptIfNotFound == true)
            {
              TaskDialog.Show("View Not Found", "View: " + sViewName + " not exists in document");
            }
          }
        }

        // Fallback order: views whose name contains the first fragment, first without and then
        // with an enabled section box; then "{3D" views without a box; then any view without a
        // box; then "{3D" views with a box; then any view. A null result means the document has no
        // non-template orthographic 3D view.
        View result = FindView(doc, "Fuzor", false);
        if (result != null) return result;
        result = FindView(doc, "Fuzor", true);
        if (result != null) return result;
        result = FindView(doc, "{3D", false);
        if (result != null) return result;
        result = FindView(doc, null, false);
        if (result != null) return result;
        result = FindView(doc, "{3D", true);
        if (result != null) return result;
        return FindView(doc, null, true);
      }

      /// <summary>
      /// Returns the first non-template, non-perspective 3D view in collector order whose name
      /// contains the fragment, ignoring case because both sides are lowered with the invariant
      /// culture; a null fragment matches any name. With canHaveSectionBox false, views whose
      /// section box is enabled are skipped. Example: fragment "{3D" matches a view named "{3d
      /// view}".
      /// </summary>
      static public View FindView(Document doc, string contains, bool canHaveSectionBox)
      {
        if (contains != null) contains = contains.ToLowerInvariant();
        FilteredElementCollector collector = new FilteredElementCollector(doc);
        collector.OfClass(typeof(View3D));
        foreach (View3D view in collector)
        {
          if (view != null && !view.IsTemplate && !view.IsPerspective &&
            (contains == null || view.Name.ToLowerInvariant().Contains(contains)) &&
            (canHaveSectionBox == true || view.GetSectionBox().Enabled == false))
          {
            return view;
          }
        }
        return null;
      }


      /// <summary>
      /// Returns the category's name, or an empty string when the category or its name is null or
      /// reading the name throws, so callers can compare the result with string literals without
      /// null checks.
      /// </summary>
      static public string GetNameFromCategory(Category pCategory)
      {
        try
        {
          if (pCategory != null)
          {
            if (pCategory.Name != null)
            {
              return pCategory.Name;
            }
          }
        }
        catch (Exception)
        {
        }

        return "";
      }

      /// <summary>
      /// Static, so one detail level applies to every document and every Command instance.
      /// </summary>
      static public void SetDetailLevel(ViewDetailLevel a_eLevel)
      {
        m_eDetailLevel = a_eLevel;
      }

      static public ViewDetailLevel GetDetailLevel()
      {
        return m_eDetailLevel;
      }

      /// <summary>
      /// Static like the detail level; CheckNorth reads it each time it runs.
      /// </summary>
      static public void SetProjectCoordinates(ProjectCoordinates a_eType)
      {
        m_eProjectCoordinates = a_eType;
      }

      static public ProjectCoordinates GetProjectCoordinateType()
      {
        return m_eProjectCoordinates;
      }

      /// <summary>
      /// Drops every deferred rough and detail point cloud without sending any of them, then clears
      /// the task manager's own deferred detail store. OnDocumentOpened calls it for project
      /// documents before registering the new document.
      /// </summary>
      public void CleanDeferredPointClouds()
      {
        if (m_DeferredRoughPointCloudMesh.Count > 0)
        {
          do
          {
            FuzorMeshUpdateTask pDeferredRoughPointCloudMesh = (FuzorMeshUpdateTask) m_DeferredRoughPointCloudMesh[0];
            m_DeferredRoughPointCloudMesh.Remove(pDeferredRoughPointCloudMesh);
          }
          while (m_DeferredRoughPointCloudMesh.Count > 0);
        }
        if (m_DeferredDetailPointCloudMesh.Count > 0)
        {
          do
          {
            MeshTuple pDeferredDetailPointCloudMesh = (MeshTuple) m_DeferredDetailPointCloudMesh[0];
            m_DeferredDetailPointCloudMesh.Remove(pDeferredDetailPointCloudMesh);
          }
          while (m_DeferredDetailPointCloudMesh.Count > 0);
        }
        FuzorTaskManager.Get().ClearDeferredDetailPointCloud();
      }
      /// <summary>
      /// Looks up one document's material table, returning null when no tables exist yet or the
      /// document has none. The keys are boxed UInt32, so the id must be passed as UInt32: a boxed
      /// int of the same value is a different key.
      /// </summary>
      public Hashtable GetDocMaterialInfoHash(UInt32 dwDocumentId)
      {
        if (m_MaterialIdMaterialInfoHash != null)
        {
          if (m_MaterialIdMaterialInfoHash.ContainsKey(dwDocumentId) == true)
          {
            return (Hashtable)m_MaterialIdMaterialInfoHash[dwDocumentId];
          }
        }
        return null;
      }

      /// <summary>
      /// Writes a line prefixed with the local time in the sortable "u" pattern, which formats the
      /// time as it is without converting it to UTC. Debug.Print is compiled only into DEBUG
      /// builds, so other builds log nothing.
      /// </summary>
      void Log(string message)
      {
        DateTime pTime = DateTime.Now;
        Debug.Print(pTime.ToString("u") + " " + message);
      }

      /// <summary>
      /// Handles a project document about to close. It acts only when no other open document has
      /// the same hash. With the link-file feature on, a close while the cooldown timer runs and is
      /// under 10 seconds is cancelled; OnDocumentOpened starts that timer after a relaunch.
      /// Otherwise the viewer is marked busy, the hashes of the document and of each loaded link
      /// are gathered and removed from LinkFileManager (and from the collection when that removal
      /// succeeds), and one close task carries them all. OnDocumentClosed sends the matching
      /// stop-busy task.
      /// </summary>
      void OnDocumentClosing(Object sender, DocumentClosingEventArgs e)
      {
        // A count of 1 or less means no other open document shares this hash, so closing this copy
        // really ends it.
        int dwCount = 0;
        foreach (Document doc in m_uiapp.Application.Documents)
        {
          if (ElementInfoTuple.GetHashCodeFromDocument(doc) == ElementInfoTuple.GetHashCodeFromDocument(e.Document))
          {
            dwCount++;
          }
        }
        if (dwCount <= 1)
        {
          if (!e.Document.IsFamilyDocument)
          {
            if (e.Document.ProjectInformation != null)
            {
              if (Module1.g_bFeatureLinkfileMod == true)
              {
                // Both conditions are needed: a stopped or reset timer lets the close go ahead
                // whatever its elapsed time.
                if ((FuzorTaskManager.Get().m_pCloseDocumentCoolDownTimer.ElapsedMilliseconds < 10000) &&
                    (FuzorTaskManager.Get().m_pCloseDocumentCoolDownTimer.IsRunning == true))
                {
                  e.Cancel();
                  return;
                }
              }
              FuzorTaskManager.Get().AddTask(new FuzorSetBusyTask());
              {
                // The closed document's hash goes first in the queue, followed by one hash per
                // loaded link.
                uint dwDocClosedFilesHashCode = ElementInfoTuple.GetHashCodeFromDocument(e.Document);
                Queue<uint> pDocumentClosedHashCodeList = new Queue<uint>();
                pDocumentClosedHashCodeList.Enqueue(dwDocClosedFilesHashCode);
                if (LinkFileManager.Get() != null)
                {
                  if (LinkFileManager.Get().RemoveEntry(dwDocClosedFilesHashCode) == true)
                  {
                    RemoveDocumentFromCollection(dwDocClosedFilesHashCode);
                  }
                }
                ElementCategoryFilter filter = new ElementCategoryFilter(BuiltInCategory.OST_RvtLinks);
                foreach (Element element in new FilteredElementCollector(e.Document).WherePasses(filter).ToElements())
                {
                  RevitLinkInstance linkInstance = element as RevitLinkInstance;
                  if (linkInstance != null)
                  {
                    // A link that is not loaded has no document and is skipped, so it is not
                    // removed here.
                    Document doc = linkInstance.GetLinkDocument();
                    if (doc == null)
                    {
                      continue;
                    }
                    // The link's key is the string hash of its file name, cast to UInt32.
                    UInt32 dwFileNameHashCode = (uint)ElementInfoTuple.GetFileNameFromDocument(doc).GetHashCode();
                    pDocumentClosedHashCodeList.Enqueue(dwFileNameHashCode);
                    if (LinkFileManager.Get() != null)
                    {
                      if (LinkFileManager.Get().RemoveEntry(dwFileNameHashCode) == true)
                      {
                        RemoveDocumentFromCollection(dwFileNameHashCode);
                      }
                    }
                  }
                }
                FuzorDocumentCloseTask pDocumentCloseTask = new FuzorDocumentCloseTask();
                pDocumentCloseTask.m_pClosedDocumentQueue = pDocumentClosedHashCodeList;
                FuzorTaskManager.Get().AddTask(pDocumentCloseTask);
              }
            }
          }
        }
      }

      /// <summary>
      /// Pairs with the busy task sent by OnDocumentClosing.
      /// </summary>
      void OnDocumentClosed(Object sender, DocumentClosedEventArgs e)
      {
        FuzorTaskManager.Get().AddTask(new FuzorStopBusyTask());
        // Once no document is open, the scene is cleared, with what was sent (the next launch
        // sends it all again), sync is disabled and the ribbon returns to its idle labels.
        if (m_uiapp.Application.Documents.Size == 0)
        {
          FuzorTaskManager.Get().NewScene(false);
          m_CollectionList = null;
          Module1.g_bAllowSync = false;
          LinkFileManager.Cleanup();
          if (ButtonManager.Get().m_pStartButton != null)
          {
            ButtonManager.Get().m_pStartButton.Enabled = true;
          }
          if (ButtonManager.Get().m_pStartButtonPullDown != null)
          {
            ButtonManager.Get().m_pStartButtonPullDown.Enabled = true;
          }
          if (Module1.g_bIsElement == false)
          {
            if (ButtonManager.Get().m_pCameraButton != null)
            {
              if (ButtonManager.Get().m_pEditSelectionButton != null)
              {
                ButtonManager.Get().m_pCameraButton.ItemText = "View Sync On";
                if (ButtonManager.Get().m_bIsIconsValid == true)
                {
                  ((RibbonButton)ButtonManager.Get().m_pCameraButton).LargeImage = ButtonManager.Get().m_plargeImageCameraOn;
                }
                ButtonManager.Get().m_pCameraButton.ToolTip = "Synchronizes Fuzor and Revit's camera views.";
                ButtonManager.Get().m_pEditSelectionButton.ItemText = "Edit Selection";
                if (ButtonManager.Get().m_bIsIconsValid == true)
                {
                  ((RibbonButton)ButtonManager.Get().m_pEditSelectionButton).LargeImage = ButtonManager.Get().m_plargeImageEdit;
                }
                ButtonManager.Get().m_pEditSelectionButton.ToolTip = "Selected object in Fuzor is located and selected in Revit.";
              }
            }
          }

          if (Module1.g_bFeatureLinkfileMod == true)
          {
            // Under the open/close mutex a pending request to reopen a link file is consumed once:
            // the flag is cleared before the timer starts and before the mutex is released, so a
            // second close cannot start the timer again for the same request.
            FuzorTaskManager.Get().m_pOpenCloseLinkFileStateLock.WaitOne();
            if (FuzorTaskManager.Get().m_bNeedCloseAllDocumentAndOpenLinkFile == true)
            {
              FuzorTaskManager.Get().m_bNeedCloseAllDocumentAndOpenLinkFile = false;
              FuzorTaskManager.Get().m_pOpenLinkFileTimer.Start();
            }
            FuzorTaskManager.Get().m_pOpenCloseLinkFileStateLock.ReleaseMutex();
          }
        }
      }

      void OnDocumentOpening(Object sender, DocumentOpeningEventArgs e)
      {
        FuzorTaskManager.Get().AddTask(new FuzorSetBusyTask());
      }

      /// <summary>
      /// Handles an opened document: clears the busy state, and for a project document with project
      /// information drops deferred point clouds, registers the document and its links with
      /// LinkFileManager, and queues an open task for the gathered document infos. When a link-file
      /// reopen was signalled, the sync is relaunched and the close cooldown restarted, so
      /// OnDocumentClosing cancels closes for the next 10 seconds.
      /// </summary>
      void OnDocumentOpened(Object sender, DocumentOpenedEventArgs e)
      {
        FuzorTaskManager.Get().AddTask(new FuzorStopBusyTask());
        if (!e.Document.IsFamilyDocument)
        {
          if (e.Document.ProjectInformation != null)
          {
            CleanDeferredPointClouds();
            if (LinkFileManager.Get() != null)
            {
              Queue<DocumentInfo> pDocumentInfoList = new Queue<DocumentInfo>();
              LinkFileManager.AddNewDocument(e.Document, pDocumentInfoList);
              FuzorTaskManager.Get().AddTask(new FuzorDocumentOpenTask(pDocumentInfoList));
            }
            if ((m_bSignalLinkFileOpen == true) && (Module1.g_bFeatureLinkfileMod == true))
            {
              m_bSignalLinkFileOpen = false;
              // Reset stops and zeroes the timer for the duration of the launch; Start after it
              // begins a fresh 10-second window.
              FuzorTaskManager.Get().m_pCloseDocumentCoolDownTimer.Reset();
              LaunchFuzor(1, "Fuzor 2021 Ultimate");
              if (m_pAutoEditSelectionRaiseEvent != null)
              {
                m_bNeedRaiseAutoEditSelection = true;
              }
              FuzorTaskManager.Get().m_pCloseDocumentCoolDownTimer.Start();
            }
          }
        }
      }

      void OnDocumentCreating(Object sender, DocumentCreatingEventArgs e)
      {
        FuzorTaskManager.Get().AddTask(new FuzorSetBusyTask());
      }

      /// <summary>
      /// Like OnDocumentOpened without the point-cloud clean-up and relaunch; family documents and
      /// documents without project information are ignored.
      /// </summary>
      void OnDocumentCreated(Object sender, DocumentCreatedEventArgs e)
      {
        FuzorTaskManager.Get().AddTask(new FuzorStopBusyTask());
        if (!e.Document.IsFamilyDocument)
        {
          if (e.Document.ProjectInformation != null && LinkFileManager.Get() != null)
          {
            Queue<DocumentInfo> pDocumentInfoList = new Queue<DocumentInfo>();
            LinkFileManager.AddNewDocument(e.Document, pDocumentInfoList);
            FuzorTaskManager.Get().AddTask(new FuzorDocumentOpenTask(pDocumentInfoList));
          }
        }
      }
      /// <summary>
      /// Turns one Revit change event into sync bookkeeping. Added and modified links fill
      /// pDocumentInfoList, sent as one open task at the end; materials go to
      /// m_ChangedMaterialIdHash and the material pending set, other elements to the element
      /// pending set. Modified elements, and every instance of a modified element type, go to
      /// m_ChangedElementsHash, and deleted link instances close their link documents. In
      /// non-element mode, changes that pass the checks below set m_bNeedExport and queue the
      /// document for material export.
      /// </summary>
      void OnDocumentChange(Object sender, DocumentChangedEventArgs e)
      {
        m_DocumentChangeLock.WaitOne();
          m_bIsDocumentChange = true;
        m_DocumentChangeLock.ReleaseMutex();
        UInt32 dwHashCode = ElementInfoTuple.GetHashCodeFromDocument(e.GetDocument());
        bool bHasMaterialChanges = false;
        ICollection<ElementId> pAddedIdList = e.GetAddedElementIds();
        ICollection<ElementId> pDeletedIdList = e.GetDeletedElementIds();
        ICollection<ElementId> pModifiedIdList = e.GetModifiedElementIds();
        bool bHasLinkedFileChanges = false;
        Queue<DocumentInfo> pDocumentInfoList = new Queue<DocumentInfo>();
        Queue<Material> pMaterialElemList = new Queue<Material>();

        foreach (ElementId pAddedId in pAddedIdList)
        {
          Element pAddedElement = e.GetDocument().GetElement(pAddedId);
          RevitLinkInstance pLinkInstance = pAddedElement as RevitLinkInstance;
          View pView = pAddedElement as View;
          // A new link instance is registered against the host document's hash; its document info
          // joins pDocumentInfoList for the single open task at the end.
          if (pLinkInstance != null && LinkFileManager.Get() != null)
          {
            LinkFileManager.AddLink(pLinkInstance, e.GetDocument(),
                                    ElementInfoTuple.GetHashCodeFromDocument(e.GetDocument()), pDocumentInfoList);
            bHasLinkedFileChanges = true;
          }

          Material pMaterial = pAddedElement as Material;
          if (pMaterial != null)
          {
            pMaterialElemList.Enqueue(pMaterial);
            // The pending sets are keyed by the plain 32-bit element id, without the document
            // hash, so equal ids from different documents share one entry.
            FuzorTaskManager.Get().m_MaterialPendingExportSet.Add(pAddedId.IntegerValue);
          }
          else
          {
            FuzorTaskManager.Get().m_ElementPendingExportSet.Add(pAddedId.IntegerValue);
          }
          if (Module1.g_bIsElement == false)
          {
            // Export is needed for any new material, and for a new element that is not a view, has
            // a category and is not hidden in the active view.
            if (pMaterial != null || (pView == null && pAddedElement.Category != null && pAddedElement.IsHidden(e.GetDocument().ActiveView) == false))
            {
              FuzorTaskManager.Get().m_bNeedExport = true;
              // The task manager's list replaces the local one whenever the manager exists; each
              // document is added at most once.
              ArrayList pMatExportDocs = m_MaterialExportDocs;
              if (FuzorTaskManager.Get() != null)
              {
                pMatExportDocs = FuzorTaskManager.Get().m_MaterialExportDocs;
              }
              if (!pMatExportDocs.Contains(e.GetDocument()))
              {
                pMatExportDocs.Add(e.GetDocument());
              }
            }
          }
        }

        // New materials are recorded once each by plain id and set bHasMaterialChanges, which
        // clears per-element tracking at the end.
        if (pMaterialElemList.Count > 0)
        {
          foreach (Material elem in pMaterialElemList)
          {
            bHasMaterialChanges = true;
            if (m_ChangedMaterialIdHash.Contains(elem.Id.IntegerValue) == false)
            {
              m_ChangedMaterialIdHash.Add(elem.Id.IntegerValue, true);
            }
          }
        }

        // A deleted element can no longer be looked up, so the link records tell whether it was a
        // link instance. A link whose last instance is deleted is closed in the viewer.
        foreach (ElementId pDeletedId in pDeletedIdList)
        {
          uint dwLinkDocumentId = (LinkFileManager.Get() != null) ? LinkFileManager.Get().RemoveLink(dwHashCode, pDeletedId.IntegerValue) : 0;
          if (dwLinkDocumentId != 0)
          {
            RemoveDocumentFromCollection(dwLinkDocumentId);
            FuzorDocumentCloseTask pDocumentCloseTask = new FuzorDocumentCloseTask();
            pDocumentCloseTask.m_pClosedDocumentQueue.Enqueue(dwLinkDocumentId);
            FuzorTaskManager.Get().AddTask(pDocumentCloseTask);
          }
        }

        foreach (ElementId id in pModifiedIdList)
        {
          // An id on the exclusion list has this one modification ignored: it is taken off the
          // list, so the next change to the same element is handled normally.
          if (FuzorTaskManager.Get().m_UpdateExclusionList.Contains(id.IntegerValue) == true)
          {
            FuzorTaskManager.Get().m_UpdateExclusionList.Remove(id.IntegerValue);
            continue;
          }
          // With back-sync on, every modified id that was not excluded is reported as moved before
          // its kind is looked at.
          if ((SyncBackManager.Get() != null) && (Module1.g_bFeatureBackSync == true))
          {
            SyncBackManager.Get().AddToMovedObjectList(id.IntegerValue);
          }
          Element element = e.GetDocument().GetElement(id);
          Material pModifiedMaterial = element as Material;
          View pView = element as View;
          FamilySymbol pFamilySymbol = element as FamilySymbol;
          RevitLinkInstance pLinkInstance = element as RevitLinkInstance;
          ElementType pModifiedElemType = element as ElementType;
          FamilyInstance pModifiedFamilyInstance = element as FamilyInstance;
          if (element != null)
          {
            // A modified section box empties both symbol caches and forces a full update;
            // m_bIsSectionBoxChanged makes CheckSectionBox resend the box even if it stayed
            // active.
            if (element.Category != null)
            {
              if (element.Category.Id.IntegerValue == (int)(BuiltInCategory.OST_SectionBox))
              {
                m_bIsSectionBoxChanged = true;
                FuzorTaskManager.Get().m_SymbolIdSymbolGeometryIdMap.Clear();
                FuzorTaskManager.Get().m_SymbolTransformHash.Clear();
                m_bForceUpdate = true;
                Module1.car = true;
              }
            }
          }
          // A modified type marks its instances: for a family symbol, first the geometry ids
          // recorded for that symbol, then every element in the type's category whose type id
          // equals the modified type. An element is added to the element pending set only when it
          // was not already in m_ChangedElementsHash.
          if (pModifiedElemType != null)
          {
            if (pFamilySymbol != null)
            {
              if (FuzorTaskManager.Get().m_SymbolIdSymbolGeometryIdMap.ContainsKey((uint)pFamilySymbol.Id.IntegerValue) == true)
              {
                foreach (UInt32 dwSymbolGeometryId in FuzorTaskManager.Get().m_SymbolIdSymbolGeometryIdMap[(uint)pFamilySymbol.Id.IntegerValue])
                {
                  m_ChangedElementsHash[(int)dwSymbolGeometryId] = 1;
                }
              }
            }

            FilteredElementCollector pCollector = new FilteredElementCollector(e.GetDocument());
            if (pModifiedElemType.Category != null)
            {
              // The category id is cast to BuiltInCategory for the filter, so the scan covers only
              // the type's own category.
              ElementFilter pFilter = new ElementCategoryFilter((BuiltInCategory)pModifiedElemType.Category.Id.IntegerValue);
              // The enumerator is disposed in finally, so it is released even when an element
              // lookup throws.
              IEnumerator<Element> pIt = pCollector.WherePasses(pFilter).ToElements().GetEnumerator();
              try
              {
                  while (pIt.MoveNext())
                  {
                      Element pElement = pIt.Current;
                      Element pType = e.GetDocument().GetElement(pElement.GetTypeId());
                      if ((pType != null) && (pType.Id == pModifiedElemType.Id))
                      {
                          if (m_ChangedElementsHash.ContainsKey(pElement.Id.IntegerValue) == false)
                          {
                              m_ChangedElementsHash.Add(pElement.Id.IntegerValue, 1);
                              FuzorTaskManager.Get().m_ElementPendingExportSet.Add(pElement.Id.IntegerValue);
                          }
                      }
                  }
              }
              finally
              {
                  pIt.Dispose();
              }
            }
          }
          else
          {
            // A modified view forces a full update; if it was the camera manager's last active
            // view, that stored id becomes -1 so it no longer matches any view.
            if (pView != null)
            {
              if ((Module1.g_bIsElement == false) && (CameraManager.Get() != null))
              {
                if (pView.Id.IntegerValue == CameraManager.Get().m_dwLastActiveViewId)
                {
                  CameraManager.Get().m_dwLastActiveViewId = -1;
                }
              }
              m_bForceUpdate = true;
            }
            else
            {
              if (pModifiedMaterial != null)
              {
                bHasMaterialChanges = true;
                if (m_ChangedMaterialIdHash.Contains(id.IntegerValue) == false)
                {
                  m_ChangedMaterialIdHash.Add(id.IntegerValue, true);
                }
              }
              else
              {
                if (pFamilySymbol != null)
                {
                  if (FuzorTaskManager.Get().m_SymbolIdSymbolGeometryIdMap.ContainsKey((uint)pFamilySymbol.Id.IntegerValue) == true)
                  {
                    foreach (UInt32 dwSymbolGeometryId in FuzorTaskManager.Get().m_SymbolIdSymbolGeometryIdMap[(uint)pFamilySymbol.Id.IntegerValue])
                    {
                      m_ChangedElementsHash[(int)dwSymbolGeometryId] = 1;
                    }
                  }
                }
                else if (pLinkInstance != null && LinkFileManager.Get() != null)
                {
                  LinkFileManager.UpdateLink(pLinkInstance, e.GetDocument(), pDocumentInfoList);
                  bHasLinkedFileChanges = true;
                }
                else if (m_ChangedElementsHash.ContainsKey(id.IntegerValue) == false)
                {
                  m_ChangedElementsHash.Add(id.IntegerValue, 1);
                }
              }
            }
          }
          // Every modified id that was not excluded lands in exactly one pending set, material or
          // element.
          if (pModifiedMaterial != null)
          {
            FuzorTaskManager.Get().m_MaterialPendingExportSet.Add(id.IntegerValue);
          }
          else
          {
            FuzorTaskManager.Get().m_ElementPendingExportSet.Add(id.IntegerValue);
          }
          if (Module1.g_bIsElement == false)
          {
            // Full id for the state lookup: low 32 bits are the element id, high 32 the document
            // hash. << binds tighter than |, so the hash is shifted before the OR. Example: hash 5
            // and id 300 give 5 * 2^32 + 300 = 21474836780.
            UInt64 uId = ((UInt64)(UInt32)id.IntegerValue| (UInt64)dwHashCode << 32);
            // Export follows for materials, family symbols and element types, and for other
            // elements only when they are neither views nor family instances and their collection
            // state exists and is not 0.
            if ((pModifiedMaterial != null) || (pFamilySymbol != null) || (pModifiedElemType != null) ||
                ((pView == null) && (pModifiedFamilyInstance == null) && m_CollectionHash.Contains(uId) && (ulong)m_CollectionHash[uId] != 0))
            {
              FuzorTaskManager.Get().m_bNeedExport = true;
              ArrayList pMatExportDocs = m_MaterialExportDocs;
              if (FuzorTaskManager.Get() != null)
              {
                pMatExportDocs = FuzorTaskManager.Get().m_MaterialExportDocs;
              }
              if (!pMatExportDocs.Contains(e.GetDocument()))
              {
                pMatExportDocs.Insert(pMatExportDocs.Count, e.GetDocument());
              }
            }
          }
        }
        // Material changes set m_bAlwaysDoFastCheck and discard the per-element list, both what
        // this event gathered and what earlier events left.
        if (bHasMaterialChanges == true)
        {
          m_bAlwaysDoFastCheck = true;
          m_ChangedElementsHash.Clear();
        }
        // All added and modified links of this event go out together in one open task.
        if (bHasLinkedFileChanges == true)
        {
          FuzorTaskManager.Get().AddTask(new FuzorDocumentOpenTask(pDocumentInfoList));
        }
      }

      /// <summary>
      /// Saving and save-as are bracketed by a busy task here and a stop-busy task in the matching
      /// Saved handler, as opening and creating are.
      /// </summary>
      void OnDocumentSavingAs(Object sender, DocumentSavingAsEventArgs e)
      {
        FuzorTaskManager.Get().AddTask(new FuzorSetBusyTask());
      }

      void OnDocumentSavedAs(Object sender, DocumentSavedAsEventArgs e)
      {
        FuzorTaskManager.Get().AddTask(new FuzorStopBusyTask());
      }

      void OnDocumentSaving(Object sender, DocumentSavingEventArgs e)
      {
        FuzorTaskManager.Get().AddTask(new FuzorSetBusyTask());
      }

      void OnDocumentSaved(Object sender, DocumentSavedEventArgs e)
      {
        FuzorTaskManager.Get().AddTask(new FuzorStopBusyTask());
      }


      private UInt32 GetHashCodeFromBBox(BoundingBoxXYZ curBB)
      {
        return 0;
      }

      private UInt32 GetHashCodeFromMaterial(Material curMat)
      {
        return 0;
      }

      /// <summary>
      /// Binary search for where an element id belongs in a list ordered ascending by
      /// m_curElement.Id.IntegerValue. Returns -1 when the id is already present, otherwise the
      /// index to insert at, 0 for an empty list. Example: ids 10, 20, 30 and value 25: index 1
      /// holds 20 &lt; 25 so min = 2; index 2 holds 30 &gt; 25 so max = 2; min equals max and 2 is
      /// returned.
      /// </summary>
      private int GetInsertIdx(ArrayList curList, int dwInsertValue)
      {
        if (curList.Count == 0)
        {
          return 0;
        }

        int min = 0;
        int max = curList.Count;
        int dwIdx = max / 2;
        int dwCurValue = ((ElementInfoTuple)curList[dwIdx]).m_curElement.Id.IntegerValue;

        if (dwCurValue == dwInsertValue)
        {
          return -1;
        }

        while (dwCurValue != dwInsertValue)
        {
          if (dwCurValue < dwInsertValue)
          {
            min = dwIdx+1;
          }
          else
          {
            max = dwIdx;
          }

          if (min == max)
          {
            break;
          }

          dwIdx = (min + max) >> 1;
          dwCurValue = ((ElementInfoTuple)curList[dwIdx]).m_curElement.Id.IntegerValue;
        }
        if (dwCurValue == dwInsertValue)
        {
          return -1;
        }
        return min;
      }

      /// <summary>
      /// Orders tuples ascending by full id, so each document's entries, sharing the same high 32
      /// bits, become contiguous; GetTupleById, CheckDuplication and RemoveDocumentFromCollection
      /// depend on this order.
      /// </summary>
      private void SortCollection(ArrayList curList, int sortType)
      {
        curList.Sort(Comparer<object>.Create((a, b) => ((ElementInfoTuple)a).m_ullFinalElementId.CompareTo(((ElementInfoTuple)b).m_ullFinalElementId)));
      }

      /// <summary>
      /// Binary search by full id over a list sorted with SortCollection, returning the tuple or
      /// null. Example: ids 3, 7, 9 and target 8: index 1 holds 7 &lt; 8 so min = 2; index 2 holds
      /// 9 &gt; 8 so max = 2; min equals max and, as 9 is not 8, null is returned. For target 9 the
      /// second probe matches and that tuple is returned.
      /// </summary>
      private ElementInfoTuple GetTupleById(ArrayList curList, ulong ullFullElemId)
      {
        if (curList.Count == 0)
        {
          return null;
        }

        int max = curList.Count;
        int min = 0;
        int dwIdx = max / 2;
        ElementInfoTuple pTempTuple = (ElementInfoTuple) curList[dwIdx];
        ulong ullTempElemId = pTempTuple.m_ullFinalElementId;
        if (ullTempElemId == ullFullElemId)
        {
          return pTempTuple;
        }

        while (ullTempElemId != ullFullElemId)
        {
          if (ullTempElemId < ullFullElemId)
          {
            min = dwIdx+1;
          }
          else
          {
            max = dwIdx;
          }

          if (min == max)
          {
            break;
          }

          dwIdx = (min + max) >> 1;
          pTempTuple = (ElementInfoTuple) curList[dwIdx];
          ullTempElemId = pTempTuple.m_ullFinalElementId;
        }
        if (ullTempElemId == ullFullElemId)
        {
          return pTempTuple;
        }
        return null;
      }

      /// <summary>
      /// Removes repeated full ids from a sorted list, keeping one copy of each, and returns true
      /// when any were found.
      /// </summary>
      private bool CheckDuplication(ArrayList curList)
      {
        bool result = false;
        Queue<int> curQueue = new Queue<int>();
        // Only neighbouring pairs are compared, so the list must be sorted first; a run of n equal
        // ids queues n - 1 indices.
        for (int dwIndex = 0; dwIndex < (curList.Count - 1); ++dwIndex)
        {
          ElementInfoTuple curTuple = (ElementInfoTuple)curList[dwIndex];
          ElementInfoTuple nextTuple = (ElementInfoTuple)curList[dwIndex + 1];
          if (curTuple.m_ullFinalElementId == nextTuple.m_ullFinalElementId)
          {
            curQueue.Enqueue(dwIndex);
            result = true;
          }
        }

        int dwReduceCount = 0;
        if (curQueue.Count != 0)
        {
          do
          {
            // Each earlier removal shifts later entries left by one, so the stored index is
            // reduced by the number removed so far. Example: ids A, A, A, B queue 0 and 1;
            // removing 0 leaves A, A, B, then 1 - 1 = 0 removes the second copy, leaving A, B.
            int idx = curQueue.Dequeue()-dwReduceCount;
            ++dwReduceCount;
            curList.RemoveAt(idx);
          }
          while (curQueue.Count != 0);
        }


        return result;
      }

      /// <summary>
      /// Runs SlowCheck once per full id and, for a family instance hosted in a wall, also for the
      /// wall. The id is marked before checking, which stops the recursion from revisiting an
      /// element.
      /// </summary>
      private void AddToSlowQueueAndMarkChecked(ElementInfoTuple elem, UIApplication uiapp, View view)
      {
        try
        {
          if (m_SlowCheckHash.Contains(elem.m_ullFinalElementId) == false)
          {
            m_SlowCheckHash.Add(elem.m_ullFinalElementId, 1ul);
            SlowCheck(elem, uiapp, view);

            FamilyInstance curFamilyInstance = elem.m_curElement as FamilyInstance;
            if (curFamilyInstance != null)
            {
              if (curFamilyInstance.Host != null)
              {
                if (curFamilyInstance.Host.Category.Id.IntegerValue == (int)BuiltInCategory.OST_Walls)
                {
                  // The host key uses the active document's hash, so the wall is found in
                  // m_CollectionList only when it belongs to the active document; GetTupleById
                  // needs that list sorted.
                  UInt64 fullHostElemId = (((UInt64)ElementInfoTuple.GetHashCodeFromDocument(uiapp.ActiveUIDocument.Document)) << 32);
                  fullHostElemId += (UInt32)curFamilyInstance.Host.Id.IntegerValue;
                  ElementInfoTuple pTupleQuery = GetTupleById(m_CollectionList, fullHostElemId);

                  if (pTupleQuery != null)
                  {
                    AddToSlowQueueAndMarkChecked(pTupleQuery, uiapp, view);
                  }
                }
              }
            }
          }
        }
        catch (Exception error)
        {
          // Any failure, including one from a nested host, is printed to the debug output and ends
          // this call; the id stays marked, so it is not checked again.
          Debug.Print("Error: {0}", error.ToString());
        }
      }

      /// <summary>
      /// Adds one document's syncable elements to pTempCollection, records each element's decision
      /// in m_CollectionHash, and queues full ids of elements the document no longer holds in
      /// pDeletedObjectQueue. Elements come from a view-filtered collector where possible, pass
      /// part, category-visibility and category filters, and end skipped (0), collected (1), nested
      /// under a super component (2) or grouped in m_HostTypeMap under a host or level
      /// representative. Stored decisions are reused on later passes, and super components found on
      /// the way are collected at the end.
      /// </summary>
      private void AddLinkedElementsToTempCollection(Document pDoc, View pView, ArrayList pTempCollection, Queue<UInt64> pDeletedObjectQueue)
      {
        // A document switched off in LinkFileManager loses its collection entries instead; a clean
        // task is queued only when something was actually removed.
        if (LinkFileManager.Get().GetStatus(ElementInfoTuple.GetFileNameFromDocument(pDoc)) == false)
        {
          if (RemoveDocumentFromCollection(ElementInfoTuple.GetHashCodeFromDocument(pDoc)) == true)
          {
            FuzorTaskManager.Get().AddTask(new FuzorDocumentCleanTask(ElementInfoTuple.GetHashCodeFromDocument(pDoc)));
          }
          return;
        }

        // Elements synced from this document that it no longer holds were deleted since.
        foreach (ElementInfoTuple pTuple in m_CollectionList)
        {
          if ((uint)(pTuple.m_ullFinalElementId >> 32) == ElementInfoTuple.GetHashCodeFromDocument(pDoc) && pDoc.GetElement(new ElementId((int)(uint)pTuple.m_ullFinalElementId)) == null)
          {
            pDeletedObjectQueue.Enqueue(pTuple.m_ullFinalElementId);
          }
        }

        // Ids already in pTempCollection, so this pass never adds an id to it twice, even when the
        // caller's list already holds other documents' elements.
        HashSet<UInt64> pTemporaryElemHashSet = new HashSet<UInt64>();
        {
          uint dwIndexEval = 0;
          if (0 < pTempCollection.Count)
          {
            do
            {
              pTemporaryElemHashSet.Add(((ElementInfoTuple)pTempCollection[(int)dwIndexEval]).m_ullFinalElementId);
              ++dwIndexEval;
            }
            while (dwIndexEval < pTempCollection.Count);
          }
        }
        UInt32 dwFileNameHashCode = ElementInfoTuple.GetHashCodeFromDocument(pDoc);
        FilteredElementCollector pCollector = null;
        bool pbIsLink = pDoc.IsLinked;
        {
          // Spatial elements are added whatever the view shows and before the view is chosen, with
          // their category cached as visible and state 1 when they had none.
          FilteredElementCollector pOddCollector = new FilteredElementCollector(pDoc);
          pOddCollector.OfClass(typeof(Autodesk.Revit.DB.SpatialElement));
          foreach (Element pOddElement in pOddCollector)
          {
            ElementInfoTuple pTuple = new ElementInfoTuple(pOddElement, pDoc, pView, pbIsLink, (int)dwFileNameHashCode);
            if (m_VisibilityHash.ContainsKey(pOddElement.Category.Id.IntegerValue) == false)
            {
              m_VisibilityHash.Add(pOddElement.Category.Id.IntegerValue, true);
            }
            if (m_CollectionHash.ContainsKey(pTuple.m_ullFinalElementId) == false)
            {
              m_CollectionHash.Add(pTuple.m_ullFinalElementId, 1ul);
            }

            if (pTemporaryElemHashSet.Contains(pTuple.m_ullFinalElementId) == false)
            {
              pTempCollection.Add(pTuple);
              pTemporaryElemHashSet.Add(pTuple.m_ullFinalElementId);
            }
          }
        }

        // With the visibility-graphics override on for this file, the link's own view does not
        // filter the collector or categories, and the whole document is collected.
        bool pbIsVGOverriden = LinkFileManager.Get().GetVGOverride(ElementInfoTuple.GetFileNameFromDocument(pDoc));
        View curView = pView;
        bool pbBreakOut = false;
        {
          // A linked document with a 3D view of its own uses it for geometry (pbBreakOut); without
          // an override it also becomes the filtering view. For the host document curView stays
          // the view passed in. Get3DView may show a dialog when a configured view name is
          // missing.
          View linkedView = Get3DView(pDoc);

          if ((pbIsLink == true) && (linkedView != null))
          {
            pView = linkedView;
            pbBreakOut = true;
            if (pbIsVGOverriden == false)
            {
              curView = linkedView;
            }
          }
          try
          {
            if (pbIsLink == true)
            {
              if (pbIsVGOverriden == false)
              {
                pCollector = new FilteredElementCollector(pDoc, curView.Id);
              }
              else
              {
                pCollector = new FilteredElementCollector(pDoc);
              }
            }
            else
            {
              pCollector = new FilteredElementCollector(pDoc, curView.Id);
            }
            // The OR of the type filter and its inverse passes both element types and instances,
            // so the collector is narrowed only by the view.
            pCollector.WherePasses(new LogicalOrFilter(new ElementIsElementTypeFilter(false), new ElementIsElementTypeFilter(true)));
          }
          catch (Exception)
          {
            // If the view-scoped collector fails, the whole document is tried; if that also fails,
            // the document is skipped and only the spatial elements added above remain.
            try
            {
              pCollector = new FilteredElementCollector(pDoc);
              pCollector.WherePasses(new LogicalOrFilter(new ElementIsElementTypeFilter(false), new ElementIsElementTypeFilter(true)));
            }
            catch (Exception)
            {
              Log("Filter Failed second attempt. Broken doc");
              return;
            }
          }
        }

        ICollection<ElementId> pElements = pCollector.ToElementIds();
        FilteredElementIterator pIt = pCollector.GetElementIterator();
        Options options = m_uiapp.Application.Create.NewGeometryOptions();
        try
        {
          // View settings drive the geometry only when the view's detail level matches the
          // configured one; otherwise the configured level is set directly. Reading the view can
          // throw, in which case the configured level is used too.
          if (pView != null && pView.DetailLevel == m_eDetailLevel)
          {
            options.View = pView;
          }
          else
          {
            options.DetailLevel = m_eDetailLevel;
          }
        }
        catch (Exception)
        {
          options.DetailLevel = m_eDetailLevel;
        }
        options.ComputeReferences = false;

        // Super component ids met in this pass, each collected once after the loop.
        HashSet<int> hostHashList = new HashSet<int>();
        while (pIt.MoveNext())
        {
          Element modelElem = pIt.Current;

          // When the view shows parts only, an element with parts is skipped if every part is in
          // the collector and visible, so its parts stand in for it; if any part is missing or its
          // category hidden, the original is kept.
          if (curView != null)
          {
            if (curView.PartsVisibility != PartsVisibility.ShowPartsAndOriginal && curView.PartsVisibility != PartsVisibility.ShowOriginalOnly)
            {
              if (Autodesk.Revit.DB.PartUtils.HasAssociatedParts(pDoc, modelElem.Id))
              {
                bool bShowOrigin = false;
                foreach (ElementId id in Autodesk.Revit.DB.PartUtils.GetAssociatedParts(pDoc, modelElem.Id, true, false))
                {
                  Element element = pDoc.GetElement(id);
                  if (pElements.Contains(id) == false)
                  {
                    bShowOrigin = true;
                    break;
                  }
                  else if (curView.GetVisibility(element.Category) == false)
                  {
                    bShowOrigin = true;
                    break;
                  }
                }
                if (bShowOrigin == false)
                {
                  continue;
                }
              }
            }
          }

          ElementInfoTuple pElementInfo; 
          // For a link without its own 3D view, the tuple gets no view.
          if ((pbIsLink == true) && (pbBreakOut == false))
          {
            pElementInfo = new ElementInfoTuple(modelElem, pDoc, null, pbIsLink, (int)dwFileNameHashCode);
          }
          else
          {
            pElementInfo = new ElementInfoTuple(modelElem, pDoc, pView, pbIsLink, (int)dwFileNameHashCode);
          }

          {
            // Link elements are filtered by category visibility. The first element of a category
            // asks curView and caches the answer: a hidden category is skipped, and if the query
            // throws the category is cached as visible but this element is skipped. Later elements
            // ask curView again when there is no override and a view exists, otherwise they use
            // the cached answer.
            if (pbIsLink == true)
            {
              if (modelElem.Category != null)
              {
                int dwCategoryTypeHash = modelElem.Category.Id.IntegerValue;
                if (m_VisibilityHash.ContainsKey(dwCategoryTypeHash) == false)
                {
                  if (dwCategoryTypeHash != -1)
                  {
                    try
                    {
                        if (!curView.GetVisibility(modelElem.Category))
                        {
                            m_VisibilityHash.Add(dwCategoryTypeHash, false);
                            continue;
                        }
                        m_VisibilityHash.Add(dwCategoryTypeHash, true);
                    }
                    catch (Exception)
                    {
                      m_VisibilityHash.Add(dwCategoryTypeHash, true);
                      continue;
                    }
                  }
                  else
                  {
                      m_VisibilityHash.Add(-1, true);
                  }
                }
                else
                {
                  if ((pbIsVGOverriden == false) && (curView != null))
                  {
                    if (curView.GetVisibility(modelElem.Category) == false)
                    {
                      continue;
                    }
                  }
                  else if ((bool)m_VisibilityHash[dwCategoryTypeHash] == false)
                  {
                    continue;
                  }
                }
              }
            }
          }

          // An element with a stored state keeps that earlier decision: 1 puts it back into this
          // pass's list, 0 skips it, and 2 and host keys are handled below.
          if (m_CollectionHash.ContainsKey(pElementInfo.m_ullFinalElementId) == true)
          {
            if ((ulong)m_CollectionHash[pElementInfo.m_ullFinalElementId] == 1)
            {
              if (pTemporaryElemHashSet.Contains(pElementInfo.m_ullFinalElementId) == false)
              {
                pTempCollection.Add(pElementInfo);
                pTemporaryElemHashSet.Add(pElementInfo.m_ullFinalElementId);
              }
              continue;
            }
            else if ((ulong)m_CollectionHash[pElementInfo.m_ullFinalElementId] == 0)
            {
              continue;
            }
            else if ((ulong)m_CollectionHash[pElementInfo.m_ullFinalElementId] == 2)
            {
              // State 2: the nested instance stands for its super component, recorded once per
              // pass in hostHashList. If it is no longer a family instance or has no super
              // component, it is demoted to 0 and skipped from then on.
              FamilyInstance pModelFamilyInstance = modelElem as FamilyInstance;
              if (pModelFamilyInstance != null)
              {
                if (pModelFamilyInstance.SuperComponent != null)
                {
                  if (hostHashList.Contains(pModelFamilyInstance.SuperComponent.Id.IntegerValue) == true)
                  {
                    continue;
                  }
                  hostHashList.Add(pModelFamilyInstance.SuperComponent.Id.IntegerValue);
                }
                else
                {
                  m_CollectionHash[pElementInfo.m_ullFinalElementId] = 0ul;
                }
              }
              else
              {
                m_CollectionHash[pElementInfo.m_ullFinalElementId] = 0ul;
              }
              continue;
            }
            else
            {
              // Any other state is a host key. The element is queued under that host again, in the
              // queues each pass makes anew.
              ulong ullHostId = (ulong)m_CollectionHash[pElementInfo.m_ullFinalElementId];
              if (m_HostTypeMap.ContainsKey(ullHostId))
              {
                m_HostTypeMap[ullHostId].Enqueue(pElementInfo);
              }
              else
              {
                Queue<ElementInfoTuple> pHostTypeQueue = new Queue<ElementInfoTuple>();
                pHostTypeQueue.Enqueue(pElementInfo);
                m_HostTypeMap.Add(ullHostId, pHostTypeQueue);
              }
              continue;
            }
          }
          // Elements without a stored state start here; one without a category is stored as 0.
          Category pElementCategory = modelElem.Category;
          if (pElementCategory == null)
          {
            if (m_CollectionHash.ContainsKey(pElementInfo.m_ullFinalElementId) == false)
            {
              m_CollectionHash.Add(pElementInfo.m_ullFinalElementId, 0ul);
            }
          }
          else
          {
            BuiltInCategory curCategory = (BuiltInCategory)pElementCategory.Id.IntegerValue;
            // In a link without its own view, elements with neither level nor location are stored
            // as 0; elsewhere, elements hidden in the view are stored as 0.
            if ((pbIsLink == true) && (pbBreakOut == false))
            {
              if ((modelElem.Level == null) && (modelElem.Location == null))
              {
                if (m_CollectionHash.ContainsKey(pElementInfo.m_ullFinalElementId) == true)
                {
                  continue;
                }
                m_CollectionHash.Add(pElementInfo.m_ullFinalElementId, 0ul);
                continue;

              }
            }
            else
            {
              if (modelElem.IsHidden(pView))
              {
                if (m_CollectionHash.ContainsKey(pElementInfo.m_ullFinalElementId) == true)
                {
                  continue;
                }
                m_CollectionHash.Add(pElementInfo.m_ullFinalElementId, 0ul);
                continue;
              }
            }
            // Elements whose category matches one of these names or numeric ids fall to the final
            // else and are stored as 0; the name comparisons are exact and case-sensitive.
            string szCategoryName = GetNameFromCategory(pElementCategory);
            if ((szCategoryName != "profile") &&
                (curCategory != (BuiltInCategory)(-2003403)) &&
                (szCategoryName != "dwg reference") &&
                (szCategoryName != "<Area Boundary>") &&
                (curCategory != (BuiltInCategory)(-2000173)) &&
                (curCategory != (BuiltInCategory)(-2009611)) &&
                (curCategory != (BuiltInCategory)(-2009612)) &&
                (curCategory != (BuiltInCategory)(-2009610)) &&
                (curCategory != (BuiltInCategory)(-2009609)) &&
                (curCategory != BuiltInCategory.OST_Rooms) &&
                (curCategory != (BuiltInCategory)(-2008185)) &&
                (curCategory != BuiltInCategory.OST_MEPSpaces) &&
                (curCategory != (BuiltInCategory)(-2000262)) &&
                (curCategory != (BuiltInCategory)(-2000712)) &&
                (curCategory != (BuiltInCategory)(-2000900)) &&
                (curCategory != (BuiltInCategory)(-2000055)) &&
                (curCategory != (BuiltInCategory)(-2006000)) &&
                (curCategory != (BuiltInCategory)(-2000066)))
            {
              if (pbIsLink == true)
              {
                // For a link with the override, family symbols, and categories whose name ends in
                // .dwg, .dwf, .dxf or .sat (ignoring case) or contains "<Sketch>", are stored as
                // 0.
                if (pbIsVGOverriden == true)
                {
                  if (pElementInfo.m_curElement is FamilySymbol)
                  {
                    if (m_CollectionHash.ContainsKey(pElementInfo.m_ullFinalElementId) == false)
                    {
                      m_CollectionHash.Add(pElementInfo.m_ullFinalElementId, 0ul);
                    }
                    continue;
                  }
                  else if (szCategoryName.ToLower().EndsWith(".dwg") || szCategoryName.ToLower().EndsWith(".dwf") || szCategoryName.ToLower().EndsWith(".dxf") || szCategoryName.ToLower().EndsWith(".sat") || szCategoryName.Contains("<Sketch>"))
                  {
                    if (m_CollectionHash.ContainsKey(pElementInfo.m_ullFinalElementId) == false)
                    {
                      m_CollectionHash.Add(pElementInfo.m_ullFinalElementId, 0ul);
                    }
                    continue;
                  }
                }
                // Links also store as 0 a few categories by id, detail components, and elements in
                // a design option that is not primary.
                if ((curCategory == (BuiltInCategory)(-2000908)) || (curCategory == (BuiltInCategory)(-2000127)) ||
                    (curCategory == BuiltInCategory.OST_DetailComponents) || (curCategory == (BuiltInCategory)(-2000575)) ||
                    ((modelElem.DesignOption != null) && (modelElem.DesignOption.IsPrimary == false)))
                {
                  if (m_CollectionHash.ContainsKey(pElementInfo.m_ullFinalElementId) == false)
                  {
                    m_CollectionHash.Add(pElementInfo.m_ullFinalElementId, 0ul);
                  }
                  continue;
                }
              }
              // Railing categories without a location are stored as 0.
              if ( (curCategory == (BuiltInCategory)(-2000175)) ||
                   (curCategory == BuiltInCategory.OST_StairsRailing) )
              {
                if (modelElem.Location == null)
                {
                  if (m_CollectionHash.ContainsKey(pElementInfo.m_ullFinalElementId) == false)
                  {
                    m_CollectionHash.Add(pElementInfo.m_ullFinalElementId, 0ul);
                  }
                  continue;
                }
              }
              // Curtain panels and mullions go to the grouping branch further down; everything
              // else is decided here.
              if ( (curCategory != BuiltInCategory.OST_CurtainWallPanels) &&
                   (curCategory != BuiltInCategory.OST_CurtainWallMullions) )
              {
                // Insulation, lining and top rails are not judged on their own: the else branch
                // groups them under their host.
                if ( !(modelElem is InsulationLiningBase) && !(modelElem is TopRail) )
                {
                  FamilyInstance curFamilyInstance = modelElem as FamilyInstance;
                  // Nested family instances: under a door super component they are stored as 0; a
                  // nested non-door is stored as 2 and its super component queued for collection;
                  // a nested door under a non-door is collected itself as 1.
                  if ((curFamilyInstance != null) && (curFamilyInstance.SuperComponent != null))
                  {
                    if (curFamilyInstance.SuperComponent.Category.Id.IntegerValue == (int)BuiltInCategory.OST_Doors)
                    {
                      if (m_CollectionHash.ContainsKey(pElementInfo.m_ullFinalElementId) == false)
                      {
                        m_CollectionHash.Add(pElementInfo.m_ullFinalElementId, 0ul);
                      }
                    }
                    else if (curCategory != BuiltInCategory.OST_Doors)
                    {
                      if (m_CollectionHash.ContainsKey(pElementInfo.m_ullFinalElementId) == false)
                      {
                        m_CollectionHash.Add(pElementInfo.m_ullFinalElementId, 2ul);
                      }
                      if (hostHashList.Contains(curFamilyInstance.SuperComponent.Id.IntegerValue) == false)
                      {
                        hostHashList.Add(curFamilyInstance.SuperComponent.Id.IntegerValue);
                      }
                    }
                    else
                    {
                      if (m_CollectionHash.ContainsKey(pElementInfo.m_ullFinalElementId) == false)
                      {
                        m_CollectionHash.Add(pElementInfo.m_ullFinalElementId, 1ul);
                        if (pTemporaryElemHashSet.Contains(pElementInfo.m_ullFinalElementId) == false)
                        {
                          pTempCollection.Add(pElementInfo);
                          pTemporaryElemHashSet.Add(pElementInfo.m_ullFinalElementId);
                        }
                      }
                    }
                  }
                  else
                  {
                    // Curtain walls are collected with m_bExcludeSelf set, without testing their
                    // geometry.
                    if (curCategory == BuiltInCategory.OST_Walls)
                    {
                      Wall curWall = (modelElem as Wall);
                      if (curWall != null)
                      {
                        if (curWall.WallType.Kind == WallKind.Curtain)
                        {
                          if (m_CollectionHash.ContainsKey(pElementInfo.m_ullFinalElementId) == true)
                          {
                            continue;
                          }
                          m_CollectionHash.Add(pElementInfo.m_ullFinalElementId, 1ul);
                          if (pTemporaryElemHashSet.Contains(pElementInfo.m_ullFinalElementId) == false)
                          {
                            pTempCollection.Add(pElementInfo);
                            pTemporaryElemHashSet.Add(pElementInfo.m_ullFinalElementId);
                          }
                          pElementInfo.m_bExcludeSelf = true;
                          continue;
                        }
                      }
                    }
                    // Other elements are collected only if they give geometry with the chosen
                    // options; otherwise they are stored as 0.
                    if (modelElem.get_Geometry(options) != null)
                    {
                      if (m_CollectionHash.ContainsKey(pElementInfo.m_ullFinalElementId) == false)
                      {
                        m_CollectionHash.Add(pElementInfo.m_ullFinalElementId, 1ul);
                        if (pTemporaryElemHashSet.Contains(pElementInfo.m_ullFinalElementId) == false)
                        {
                          pTempCollection.Add(pElementInfo);
                          pTemporaryElemHashSet.Add(pElementInfo.m_ullFinalElementId);
                        }
                      }
                    }
                    else
                    {
                      if (m_CollectionHash.ContainsKey(pElementInfo.m_ullFinalElementId) == false)
                      {
                        m_CollectionHash.Add(pElementInfo.m_ullFinalElementId, 0ul);
                      }
                    }
                  }
                }
                else
                {
                  // Insulation, lining and top rails with a host key are queued under it and take
                  // the key as their state; without one they are collected as 1.
                  UInt64 ullHostId = pElementInfo.m_ullHostElementId;
                  if (ullHostId != 0)
                  {
                    if (m_HostTypeMap.ContainsKey(ullHostId))
                    {
                      m_HostTypeMap[ullHostId].Enqueue(pElementInfo);
                    }
                    else
                    {
                      Queue<ElementInfoTuple> pTypeQueue = new Queue<ElementInfoTuple>();
                      pTypeQueue.Enqueue(pElementInfo);
                      m_HostTypeMap.Add(ullHostId, pTypeQueue);
                    }
                    if (m_CollectionHash.ContainsKey(pElementInfo.m_ullFinalElementId) == false)
                    {
                      m_CollectionHash.Add(pElementInfo.m_ullFinalElementId, ullHostId);
                    }
                    else
                    {
                      m_CollectionHash[pElementInfo.m_ullFinalElementId] = ullHostId;
                    }
                  }
                  else
                  {
                    if (m_CollectionHash.ContainsKey(pElementInfo.m_ullFinalElementId) == false)
                    {
                      m_CollectionHash.Add(pElementInfo.m_ullFinalElementId, 1ul);
                      if (pTemporaryElemHashSet.Contains(pElementInfo.m_ullFinalElementId) == false)
                      {
                        pTempCollection.Add(pElementInfo);
                        pTemporaryElemHashSet.Add(pElementInfo.m_ullFinalElementId);
                      }
                    }
                  }
                }
              }
              else
              {
                // Curtain panels and mullions. A hosted family instance is queued under its host,
                // counted in the panel or mullion map for that host, and given the host key as its
                // state; the host itself is collected, stored as 1 if it had no state.
                FamilyInstance curFamilyInstance = modelElem as FamilyInstance;
                if (curFamilyInstance != null)
                {
                  if (curFamilyInstance.Host != null)
                  {
                    UInt64 ullHostId = pElementInfo.m_ullHostElementId;
                    if (m_HostTypeMap.ContainsKey(ullHostId))
                    {
                      m_HostTypeMap[ullHostId].Enqueue(pElementInfo);
                    }
                    else
                    {
                      Queue<ElementInfoTuple> pHostTypeQueue = new Queue<ElementInfoTuple>();
                      pHostTypeQueue.Enqueue(pElementInfo);
                      m_HostTypeMap.Add(ullHostId, pHostTypeQueue);
                    }
                    if (curCategory == BuiltInCategory.OST_CurtainWallPanels)
                    {
                      if (m_CurtainPanelMap.ContainsKey(ullHostId) == true)
                      {
                        uint dwCount = ++m_CurtainPanelMap[ullHostId];
                        m_CurtainPanelMap[ullHostId] = dwCount;
                      }
                      else
                      {
                        m_CurtainPanelMap.Add(ullHostId, 1);
                      }
                    }
                    else if (curCategory == BuiltInCategory.OST_CurtainWallMullions)
                    {
                      if (m_CurtainMullionMap.ContainsKey(ullHostId) == true)
                      {
                        uint dwCount = ++m_CurtainMullionMap[ullHostId];
                        m_CurtainMullionMap[ullHostId] = dwCount;
                      }
                      else
                      {
                        m_CurtainMullionMap.Add(ullHostId, 1);
                      }
                    }
                    if (m_CollectionHash.ContainsKey(pElementInfo.m_ullFinalElementId) == false)
                    {
                      m_CollectionHash.Add(pElementInfo.m_ullFinalElementId, ullHostId);
                    }
                    else
                    {
                      m_CollectionHash[pElementInfo.m_ullFinalElementId] = ullHostId;
                    }

                    Element pHostElement = curFamilyInstance.Host;
                    ElementInfoTuple pHostElemTuple = new ElementInfoTuple(pHostElement, pDoc, pView, pbIsLink, (int)dwFileNameHashCode);
                    if (m_VisibilityHash.ContainsKey(pHostElement.Category.Id.IntegerValue) == false)
                    {
                      m_VisibilityHash.Add(pHostElement.Category.Id.IntegerValue, true);
                    }
                    if (m_CollectionHash.ContainsKey(pHostElemTuple.m_ullFinalElementId) == false)
                    {
                      m_CollectionHash.Add(pHostElemTuple.m_ullFinalElementId, 1ul);
                    }
                    if (pTemporaryElemHashSet.Contains(pHostElemTuple.m_ullFinalElementId) == false)
                    {
                      pTempCollection.Add(pHostElemTuple);
                      pTemporaryElemHashSet.Add(pHostElemTuple.m_ullFinalElementId);
                    }

                  }
                  else
                  {
                    // Unhosted panel and mullion family instances are grouped per document and
                    // level; 0xFFFFFFFF is the level key for elements without a level.
                    uint dwLevelId;
                    if (modelElem.Level != null)
                    {
                      dwLevelId = (uint)modelElem.Level.Id.IntegerValue;
                    }
                    else
                    {
                      dwLevelId = 0xFFFFFFFF;
                    }

                    // Example: document hash 5 and level id 42 give key 5 * 2^32 + 42; the first
                    // panel seen there, id 300, becomes representative 5 * 2^32 + 300, and later
                    // unhosted panels on that level are queued under it.
                    ulong ullElemHashId = ((ulong) dwFileNameHashCode << 32);
                    ulong ullRepresentativeId;
                    if (m_CompositeElemHash.ContainsKey(ullElemHashId + (UInt32)dwLevelId))
                    {
                      ullRepresentativeId = (UInt64)m_CompositeElemHash[ullElemHashId + (UInt32)dwLevelId];
                    }
                    else
                    {
                      ullRepresentativeId = (UInt32)modelElem.Id.IntegerValue + ullElemHashId;
                      m_CompositeElemHash.Add(ullElemHashId + (UInt32)dwLevelId, ullRepresentativeId);
                    }

                    if (curCategory == BuiltInCategory.OST_CurtainWallPanels)
                    {
                      if (m_CurtainPanelMap.ContainsKey(ullRepresentativeId) == true)
                      {
                        uint dwCount = ++m_CurtainPanelMap[ullRepresentativeId];
                        m_CurtainPanelMap[ullRepresentativeId] = dwCount;
                      }
                      else
                      {
                        m_CurtainPanelMap.Add(ullRepresentativeId, 1);
                      }
                    }
                    else if (curCategory == BuiltInCategory.OST_CurtainWallMullions)
                    {
                      if (m_CurtainMullionMap.ContainsKey(ullRepresentativeId) == true)
                      {
                        uint dwCount = ++m_CurtainMullionMap[ullRepresentativeId];
                        m_CurtainMullionMap[ullRepresentativeId] = dwCount;
                      }
                      else
                      {
                        m_CurtainMullionMap.Add(ullRepresentativeId, 1);
                      }
                    }

                    // The first time a representative is met it is collected as 1 and starts its
                    // queue; other members are only queued.
                    if (m_HostTypeMap.ContainsKey(ullRepresentativeId) == true)
                    {
                      if (ullRepresentativeId != pElementInfo.m_ullFinalElementId)
                      {
                        m_HostTypeMap[ullRepresentativeId].Enqueue(pElementInfo);
                      }
                      else
                      {
                        if (m_CollectionHash.ContainsKey(pElementInfo.m_ullFinalElementId) == false)
                        {
                          m_CollectionHash.Add(pElementInfo.m_ullFinalElementId, 1ul);
                        }
                        if (pTemporaryElemHashSet.Contains(pElementInfo.m_ullFinalElementId) == false)
                        {
                          pTempCollection.Add(pElementInfo);
                          pTemporaryElemHashSet.Add(pElementInfo.m_ullFinalElementId);
                        }
                      }
                    }
                    else
                    {
                      Queue<ElementInfoTuple> pTypeQueue = new Queue<ElementInfoTuple>();
                      pTypeQueue.Enqueue(pElementInfo);
                      m_HostTypeMap.Add(ullRepresentativeId, pTypeQueue);
                      if (m_CollectionHash.ContainsKey(pElementInfo.m_ullFinalElementId) == false)
                      {
                        m_CollectionHash.Add(pElementInfo.m_ullFinalElementId, 1ul);
                        if (pTemporaryElemHashSet.Contains(pElementInfo.m_ullFinalElementId) == false)
                        {
                          pTempCollection.Add(pElementInfo);
                          pTemporaryElemHashSet.Add(pElementInfo.m_ullFinalElementId);
                        }
                      }
                    }

                    // This runs for every element in this branch, the representative included, so
                    // the 1 set just above is replaced by the representative key and the next pass
                    // treats the element as grouped.
                    if (m_CollectionHash.ContainsKey(pElementInfo.m_ullFinalElementId) == false)
                    {
                      m_CollectionHash.Add(pElementInfo.m_ullFinalElementId, ullRepresentativeId);
                    }
                    else
                    {
                      m_CollectionHash[pElementInfo.m_ullFinalElementId] = ullRepresentativeId;
                    }
                  }
                }
                else
                {
                  // Panels or mullions that are not family instances are collected as 1 and
                  // counted under their own full id.
                  if (m_CollectionHash.ContainsKey(pElementInfo.m_ullFinalElementId) == false)
                  {
                    m_CollectionHash.Add(pElementInfo.m_ullFinalElementId, 1ul);
                    if (pTemporaryElemHashSet.Contains(pElementInfo.m_ullFinalElementId) == false)
                    {
                      pTempCollection.Add(pElementInfo);
                      pTemporaryElemHashSet.Add(pElementInfo.m_ullFinalElementId);
                    }

                    if (curCategory == BuiltInCategory.OST_CurtainWallPanels)
                    {
                      if (m_CurtainPanelMap.ContainsKey(pElementInfo.m_ullFinalElementId) == true)
                      {
                        uint dwCount = ++m_CurtainPanelMap[pElementInfo.m_ullFinalElementId];
                        m_CurtainPanelMap[pElementInfo.m_ullFinalElementId] = dwCount;
                      }
                      else
                      {
                        m_CurtainPanelMap.Add(pElementInfo.m_ullFinalElementId, 1);
                      }
                    }
                    else if (curCategory == BuiltInCategory.OST_CurtainWallMullions)
                    {
                      if (m_CurtainMullionMap.ContainsKey(pElementInfo.m_ullFinalElementId) == true)
                      {
                        uint dwCount = ++m_CurtainMullionMap[pElementInfo.m_ullFinalElementId];
                        m_CurtainMullionMap[pElementInfo.m_ullFinalElementId] = dwCount;
                      }
                      else
                      {
                        m_CurtainMullionMap.Add(pElementInfo.m_ullFinalElementId, 1);
                      }
                    }
                  }
                }
              }
            }
            else
            {
              if ( m_CollectionHash.ContainsKey(pElementInfo.m_ullFinalElementId) == false)
              {
                m_CollectionHash.Add(pElementInfo.m_ullFinalElementId, (ulong)0);
              }
            }
          }
        }

        // Each recorded super component is collected: one without a state is stored as 1, one
        // stored as 0 stays skipped, and its tuple is added unless GetTupleById or the id set
        // already finds it. A link without its own view gets a tuple without a view.
        foreach (int hostIdType in hostHashList)
        {
          UInt64 fullHostElemId = (((UInt64)dwFileNameHashCode) << 32) + (uint)hostIdType;
          if (m_CollectionHash.ContainsKey(fullHostElemId) == false)
          {
            m_CollectionHash.Add(fullHostElemId, 1ul);
          }
          else
          {
            if ((ulong)m_CollectionHash[fullHostElemId] == 0)
            {
              continue;
            }
          }
          Element modelElem = pDoc.GetElement(new ElementId(hostIdType));
          if (modelElem != null)
          {
            if (GetTupleById(pTempCollection, fullHostElemId) == null)
            {
              if ((pbIsLink == true) && (pbBreakOut == false))
              {
                ElementInfoTuple pElementInfoHost = new ElementInfoTuple(modelElem, pDoc, null, pbIsLink, (int)dwFileNameHashCode);
                if (pTemporaryElemHashSet.Contains(pElementInfoHost.m_ullFinalElementId) == false)
                {
                  pTempCollection.Add(pElementInfoHost);
                  pTemporaryElemHashSet.Add(pElementInfoHost.m_ullFinalElementId);
                }
              }
              else
              {
                ElementInfoTuple pElementInfoHost = new ElementInfoTuple(modelElem, pDoc, pView, pbIsLink, (int)dwFileNameHashCode);
                if (pTemporaryElemHashSet.Contains(pElementInfoHost.m_ullFinalElementId) == false)
                {
                  pTempCollection.Add(pElementInfoHost);
                  pTemporaryElemHashSet.Add(pElementInfoHost.m_ullFinalElementId);
                }
              }
            }
          }
        }
      }

      /// <summary>
      /// Reads the project north angle at the internal origin from the active project location;
      /// when it differs from the last value it is stored on the task manager and a sun angle task
      /// is queued, carrying the real angle with Shared coordinates and 0 otherwise. A failed read
      /// leaves the angle at 0, which counts as a change when the last value was not 0. Without a
      /// project location nothing happens.
      /// </summary>
      private void CheckNorth(Document pActiveDoc)
      {
        double dNorthAngle = 0;
        XYZ pLocation = null;
        ProjectPosition pProjPos = null;
        ProjectLocation pProjLocation = pActiveDoc.ActiveProjectLocation;
        if (pProjLocation != null)
        {
          try
          {
            pLocation = new XYZ(0, 0, 0);
            pProjPos = pProjLocation.get_ProjectPosition(pLocation);
            if (pProjPos != null)
            {
              dNorthAngle = pProjPos.Angle;
            }
          }
          catch (Exception)
          {

          }

          // Exact comparison of doubles, so any difference, however small, is sent.
          if (dNorthAngle != m_lastNorthAngle)
          {
            m_lastNorthAngle = dNorthAngle;
            FuzorTaskManager.Get().m_fNorthAngle = Convert.ToSingle(dNorthAngle);
            if (m_eProjectCoordinates ==ProjectCoordinates.Shared)
            {
              FuzorTaskManager.Get().AddTask(new FuzorSunAngleTask(Convert.ToSingle(m_lastNorthAngle)));
            }
            else
            {
              FuzorTaskManager.Get().AddTask(new FuzorSunAngleTask(Convert.ToSingle(0)));
            }
          }
        }
      }

      /// <summary>
      /// Sends the active section box of a 3D view as a matrix whose three axes are the box's basis
      /// vectors scaled by its half extents and whose translation is the box centre. It sends only
      /// when the box turns on or OnDocumentChange flagged a change, and sends one reset when the
      /// box turns off; other view kinds leave the state untouched.
      /// </summary>
      private void CheckSectionBox(View view)
      {
        View3D view3DFuzor = view as View3D;
        if (view3DFuzor != null)
        {
          if (view3DFuzor.IsSectionBoxActive)
          {
            if ((m_bIsSectionBoxActive != true) || m_bIsSectionBoxChanged)
            {
              m_bIsSectionBoxActive = true;
              m_bIsSectionBoxChanged = false;
              BoundingBoxXYZ pSectionBox = view3DFuzor.GetSectionBox();
              Matrix4x4v matTransform = TransformToMatrix(pSectionBox.Transform);
              Vector4fv vMin = new Vector4fv(pSectionBox.Min, 1.0f);
              Vector4fv vMax = new Vector4fv(pSectionBox.Max, 1.0f);
              Vector4fv vBasisMin = MeshData.GetBasis(ref vMin, ref matTransform);
              Vector4fv vBasisMax = MeshData.GetBasis(ref vMax, ref matTransform);
              // The centre comes from the corners passed through MeshData.GetBasis with the box
              // transform; the half extents come from the untransformed corners, so they are
              // measured along the box's own axes. Example: min (0,0,0), max (4,2,6), identity
              // transform: centre (2,1,3) and axes scaled by 2, 1 and 3.
              Vector4fv vTrans = 0.5f * (vBasisMax + vBasisMin);
              Vector4fv vBasisDirSize = 0.5f * (vMax - vMin);
              Vector4fv vX = new Vector4fv(pSectionBox.Transform.BasisX, 0.0f);
              Vector4fv vY = new Vector4fv(pSectionBox.Transform.BasisY, 0.0f);
              Vector4fv vZ = new Vector4fv(pSectionBox.Transform.BasisZ, 0.0f);
              Vector4fv vAmpX = vX * vBasisDirSize.X;
              Vector4fv vAmpY = vY * vBasisDirSize.Y;
              Vector4fv vAmpZ = vZ * vBasisDirSize.Z;
              Matrix4x4v matScale = new Matrix4x4v(ref vAmpX, ref vAmpY, ref vAmpZ, ref vTrans);
              FuzorTaskManager.Get().AddTask(new FuzorSetSectionBoxTask(ref matScale));
            }
          }
          else
          {
            if ( m_bIsSectionBoxActive )
            {
              m_bIsSectionBoxActive = false;
              FuzorTaskManager.Get().AddTask(new FuzorResetSectionBoxTask());
            }
            // A change flagged while the box is off is dropped; turning the box on later sends it
            // anyway because m_bIsSectionBoxActive is false.
            m_bIsSectionBoxChanged = false;
          }
        }
      }

      /// <summary>
      /// Gathers every grid of every open document whose LinkFileManager status is on, tagged with
      /// that document's hash, and sends them in one task; nothing is sent when no grid is found.
      /// LinkFileManager.Get() must not be null here, as its result is used without a check.
      /// </summary>
      private void CheckGridLines()
      {
        Queue<FuzorGridLineEntry> pGridLineList = new Queue<FuzorGridLineEntry>();
        foreach (Document pDoc in m_uiapp.Application.Documents)
        {
          UInt32 dwHashCode = ElementInfoTuple.GetHashCodeFromDocument(pDoc);
          if (LinkFileManager.Get().GetStatus(ElementInfoTuple.GetFileNameFromDocument(pDoc)) == false)
          {
            continue;
          }
          FilteredElementCollector pCollector = new FilteredElementCollector(pDoc);
          pCollector.OfClass(typeof(Autodesk.Revit.DB.Grid));
          IEnumerator pIt = pCollector.GetEnumerator();
          while (pIt.MoveNext())
          {
            pGridLineList.Enqueue(new FuzorGridLineEntry(dwHashCode, (Autodesk.Revit.DB.Grid) pIt.Current));
          }
        }
        if (pGridLineList.Count > 0)
        {
          FuzorTaskManager.Get().AddTask(new FuzorGridlinesTask(pGridLineList));
        }
      }

      /// <summary>
      /// Sends one entry per non-template 3D view of each enabled document: file name, view name,
      /// forward direction, eye position and, when active, the section box. Nothing is sent when no
      /// view qualifies; LinkFileManager.Get() must not be null.
      /// </summary>
      void CheckSavedViews()
      {
        List<FuzorSavedView> pSavedViewList = new List<FuzorSavedView>();

        foreach (Document pDoc in m_uiapp.Application.Documents)
        {
          UInt32 dwHashCode = ElementInfoTuple.GetHashCodeFromDocument(pDoc);
          if (LinkFileManager.Get().GetStatus(ElementInfoTuple.GetFileNameFromDocument(pDoc)) == false)
          {
            continue;
          }
          string szDocName = ElementInfoTuple.GetFileNameFromDocument(pDoc);
          IEnumerator pIt = new FilteredElementCollector(pDoc).OfClass(typeof(View3D)).GetEnumerator();
          while (pIt.MoveNext())
          {
            // A view that throws while being read is left out; the remaining views are still sent.
            try
            {
              FuzorSavedView pSavedView;
              View3D view3DFuzor = pIt.Current as View3D;
              if ((view3DFuzor != null) && (view3DFuzor.IsTemplate == false))
              {
                pSavedView = new FuzorSavedView();
                pSavedView.m_sFileName = szDocName;
                pSavedView.m_sName = view3DFuzor.ViewName;
                pSavedView.m_vDirection = new Vector4fv(view3DFuzor.GetOrientation().ForwardDirection);
                pSavedView.m_vPosition = new Vector4fv(view3DFuzor.GetOrientation().EyePosition);
                // W is set to 1 on the position only.
                pSavedView.m_vPosition.W = 1.0f;
                if (view3DFuzor.IsSectionBoxActive)
                {
                  pSavedView.m_pSectionBox = view3DFuzor.GetSectionBox();
                }
                else
                {
                  pSavedView.m_pSectionBox = null;
                }
                pSavedViewList.Add(pSavedView);
              }
            }
            catch (Exception){}
          }
        }
        if (pSavedViewList.Count > 0)
        {
          FuzorTaskManager.Get().AddTask(new FuzorSavedViewsTask(pSavedViewList));
        }
      }

      /// <summary>
      /// Sends the active document's phase names and, for each phase filter, its name and six
      /// presentation codes, together with the view's current phase and phase filter names.
      /// </summary>
      private void CheckPhases(View view)
      {
        List<UInt32> curFilterStatus;
        PhaseFilter pCurPhaseFilter;
        FuzorConstructionPhaseTask pFuzorTask;
        FuzorPhaseFilter pCurFilter;
        Queue<FuzorPhaseFilter> phaseFilterQueue;
        Queue<FuzorPhase> phaseQueue = new Queue<FuzorPhase>();

        foreach (Phase pPhaseCheck in m_uiapp.ActiveUIDocument.Document.Phases)
        {
          FuzorPhase pCurPhase = new FuzorPhase();
          pCurPhase.m_szPhaseName = string.Copy(pPhaseCheck.Name);
          phaseQueue.Enqueue(pCurPhase);
        }

        FilteredElementCollector pCollector = new FilteredElementCollector(m_uiapp.ActiveUIDocument.Document);
        pCollector.OfClass(typeof(PhaseFilter));
        IEnumerator pIt = pCollector.GetEnumerator();

        phaseFilterQueue = new Queue<FuzorPhaseFilter>();
        while (pIt.MoveNext())
        {
          pCurPhaseFilter = pIt.Current as PhaseFilter;
          pCurFilter = new FuzorPhaseFilter();
          curFilterStatus = new List<UInt32>();
          pCurFilter.m_szPhaseFilterName = string.Copy(pCurPhaseFilter.Name);

          try
          {
            // Six codes per filter in this fixed order; the first and last calls are guarded and
            // fall back to 1 and 0 when the status is rejected, while the four middle calls are
            // not guarded.
            curFilterStatus.Add((UInt32)pCurPhaseFilter.GetPhaseStatusPresentation((ElementOnPhaseStatus)0));
          }
          catch (Exception)
          {
            curFilterStatus.Add(1);
          }

          curFilterStatus.Add((UInt32)pCurPhaseFilter.GetPhaseStatusPresentation((ElementOnPhaseStatus)4));
          curFilterStatus.Add((UInt32)pCurPhaseFilter.GetPhaseStatusPresentation((ElementOnPhaseStatus)2));
          curFilterStatus.Add((UInt32)pCurPhaseFilter.GetPhaseStatusPresentation((ElementOnPhaseStatus)3));
          curFilterStatus.Add((UInt32)pCurPhaseFilter.GetPhaseStatusPresentation((ElementOnPhaseStatus)5));

          try
          {
            curFilterStatus.Add((UInt32)pCurPhaseFilter.GetPhaseStatusPresentation((ElementOnPhaseStatus)6));
          }
          catch (Exception)
          {
            curFilterStatus.Add(0);
          }

          pCurFilter.m_PhaseFilterStatus = curFilterStatus;
          phaseFilterQueue.Enqueue(pCurFilter);
        }

        // A task is sent only when the document has both phases and phase filters; the view's
        // phase filter and phase values, when readable, are stored as the initial names.
        if ((phaseQueue.Count > 0) && (phaseFilterQueue.Count > 0))
        {
          pFuzorTask = new FuzorConstructionPhaseTask(phaseQueue, phaseFilterQueue);
          try
          {
            if (view != null)
            {
              if ((view.get_Parameter(BuiltInParameter.VIEW_PHASE_FILTER) != null) && (view.get_Parameter(BuiltInParameter.VIEW_PHASE_FILTER).AsValueString() != null))
              {
                pFuzorTask.m_szInitialPhaseFilterName = string.Copy(view.get_Parameter(BuiltInParameter.VIEW_PHASE_FILTER).AsValueString());
              }
              if ((view.get_Parameter(BuiltInParameter.VIEW_PHASE) != null) && (view.get_Parameter(BuiltInParameter.VIEW_PHASE).AsValueString() != null))
              {
                pFuzorTask.m_szInitialPhaseName = string.Copy(view.get_Parameter(BuiltInParameter.VIEW_PHASE).AsValueString());
              }
            }
          }
          catch (Exception)
          {

          }
          FuzorTaskManager.Get().AddTask(pFuzorTask);
        }
      }

      /// <summary>
      /// For every element with deferred parameters, converts each enumerator into the element's
      /// existing parameter list with GetFuzorParameterFromRevitParam (passing false) and queues
      /// one task carrying the element id and that list. Neither dictionary is emptied here.
      /// </summary>
      private void SendParameters()
      {
        UInt32 dwIndex;
        foreach (KeyValuePair<ulong, List<IEnumerator>> pEntry in m_DefferedParameters)
        {
          ulong ullElementId = pEntry.Key;
          List<IEnumerator> pParameterList = pEntry.Value;
          ParamListNoDups pParameterMap = m_ExistingParamList[ullElementId];
          dwIndex = 0;
          if (0 < pParameterList.Count)
          {
            do
            {
              GetFuzorParameterFromRevitParam(pParameterList[(int)dwIndex], pParameterMap, false);
              ++dwIndex;
            }
            while (dwIndex < pParameterList.Count);
          }

          FuzorDefferedParameterTask pTask = new FuzorDefferedParameterTask(ullElementId, pParameterMap);
          FuzorTaskManager.Get().AddTask(pTask);
        }
      }

      /// <summary>
      /// Builds foliage data from the instance's family symbol: height in metres, the foliage asset
      /// id when it is a known one, and the instance name. A missing height parameter leaves the
      /// height at 0.
      /// </summary>
      TreeInfo GetFoliageType(FamilyInstance pFamilyInstance)
      {
        TreeInfo pTree = new TreeInfo();
        float fTreeHeight = 0;
        string sAssetId;
        Parameter pParam = pFamilyInstance.Symbol.get_Parameter(BuiltInParameter.FAMILY_FOLIAGE_HEIGHT);
        if (pParam != null)
        {
          fTreeHeight = System.Convert.ToSingle(pParam.AsDouble());
          // 0.3048 converts Revit's internal feet to metres: a height of 20 becomes 6.096.
          fTreeHeight = fTreeHeight * 0.3048f;
        }
        pTree.m_sTreeAssetId = "";
        pParam = pFamilyInstance.Symbol.get_Parameter(BuiltInParameter.FAMILY_FOLIAGE_ASSET);
        if (pParam != null)
        {
          sAssetId = pParam.AsString();
          if (m_TreeAssetIdSet.Contains(sAssetId) == true)
          {
            pTree.m_sTreeAssetId = sAssetId;
          }
        }
        pTree.m_sTreeName = pFamilyInstance.Name;
        pTree.m_fTreeHeight = fTreeHeight;

        return pTree;
      }

      /// <summary>
      /// Adds a "Category" parameter whose value groups related categories under one label, for
      /// example ducts, duct fittings, accessories and insulation all become "Ducts". Unlisted
      /// categories use their own name, or an empty string when it cannot be read. The category
      /// must not be null, and no group name is set on this parameter.
      /// </summary>
      void GenerateCategory(ParamListNoDups pParamQueue, Autodesk.Revit.DB.Category pCategory)
      {
        BuiltInCategory eType = (BuiltInCategory)pCategory.Id.IntegerValue;

        BIMParameter curParameter = new BIMParameter();
        curParameter.m_sParamName = "Category";

        switch (eType)
        {
          case BuiltInCategory.OST_Entourage:
            curParameter.m_sParamValueAsString = "Entourages";
            break;

          case (BuiltInCategory)(-2009643):
          case (BuiltInCategory)(-2009642):
          case (BuiltInCategory)(-2009641):
          case (BuiltInCategory)(-2009640):
          case (BuiltInCategory)(-2009639):
          case (BuiltInCategory)(-2009636):
          case (BuiltInCategory)(-2009633):
          case (BuiltInCategory)(-2009630):
            curParameter.m_sParamValueAsString = "Analytical Components";
            break;

          case (BuiltInCategory)(-2008185):
          case BuiltInCategory.OST_MEPSpaces:
          case BuiltInCategory.OST_Rooms:
            curParameter.m_sParamValueAsString = "Spatial";
            break;

          case (BuiltInCategory)(-2005019):
          case BuiltInCategory.OST_StructuralFoundation:
            curParameter.m_sParamValueAsString = "Structural Foundations";
            break;

          case (BuiltInCategory)(-2008150):
          case BuiltInCategory.OST_CableTray:
          case BuiltInCategory.OST_CableTrayFitting:
            curParameter.m_sParamValueAsString = "Cable Trays";
            break;

          case (BuiltInCategory)(-2008149):
          case (BuiltInCategory)(-2008144):
          case (BuiltInCategory)(-2008141):
          case (BuiltInCategory)(-2008139):
          case (BuiltInCategory)(-2008138):
          case (BuiltInCategory)(-2008137):
          case (BuiltInCategory)(-2008133):
          case BuiltInCategory.OST_Conduit:
          case (BuiltInCategory)(-2008129):
          case BuiltInCategory.OST_ConduitFitting:
            curParameter.m_sParamValueAsString = "Conduits";
            break;

          case BuiltInCategory.OST_DuctInsulations:
          case BuiltInCategory.OST_DuctAccessory:
          case BuiltInCategory.OST_DuctFitting:
          case BuiltInCategory.OST_DuctCurves:
            curParameter.m_sParamValueAsString = "Ducts";
            break;

          case BuiltInCategory.OST_PipeInsulations:
          case BuiltInCategory.OST_PipeAccessory:
          case BuiltInCategory.OST_PipeFitting:
          case BuiltInCategory.OST_PipeCurves:
            curParameter.m_sParamValueAsString = "Pipes";
            break;

          case (BuiltInCategory)(-2008100):
          case BuiltInCategory.OST_Sprinklers:
            curParameter.m_sParamValueAsString = "Sprinklers";
            break;

          case BuiltInCategory.OST_LightingDevices:
          case BuiltInCategory.OST_ElectricalFixtures:
            curParameter.m_sParamValueAsString = "Electrical Fixtures";
            break;

          case BuiltInCategory.OST_FireAlarmDeviceTags:
          case BuiltInCategory.OST_FireAlarmDevices:
            curParameter.m_sParamValueAsString = "Fire Alarm Devices";
            break;

          case BuiltInCategory.OST_DataDeviceTags:
          case BuiltInCategory.OST_DataDevices:
            curParameter.m_sParamValueAsString = "Data Devices";
            break;

          case BuiltInCategory.OST_CommunicationDeviceTags:
          case BuiltInCategory.OST_CommunicationDevices:
          case BuiltInCategory.OST_TelephoneDevices:
            curParameter.m_sParamValueAsString = "Communication Devices";
            break;

          case BuiltInCategory.OST_SecurityDeviceTags:
          case BuiltInCategory.OST_SecurityDevices:
            curParameter.m_sParamValueAsString = "Security Devices";
            break;

          case (BuiltInCategory)(-2008071):
          case (BuiltInCategory)(-2008053):
          case (BuiltInCategory)(-2008052):
          case (BuiltInCategory)(-2008051):
          case BuiltInCategory.OST_FlexPipeCurves:
          case (BuiltInCategory)(-2008048):
            curParameter.m_sParamValueAsString = "Flex Pipes";
            break;

          case (BuiltInCategory)(-2008065):
          case (BuiltInCategory)(-2008023):
          case (BuiltInCategory)(-2008022):
          case (BuiltInCategory)(-2008021):
          case BuiltInCategory.OST_FlexDuctCurves:
          case (BuiltInCategory)(-2008004):
            curParameter.m_sParamValueAsString = "Flex Ducts";
            break;

          case (BuiltInCategory)(-2008014):
          case BuiltInCategory.OST_DuctTerminal:
            curParameter.m_sParamValueAsString = "Air Terminals";
            break;

          case (BuiltInCategory)(-2003308):
          case (BuiltInCategory)(-2003307):
          case (BuiltInCategory)(-2003303):
          case (BuiltInCategory)(-2003302):
          case (BuiltInCategory)(-2003301):
          case BuiltInCategory.OST_Ramps:
            curParameter.m_sParamValueAsString = "Ramps";
            break;

          case BuiltInCategory.OST_Mass:
            curParameter.m_sParamValueAsString = "Mass";
            break;

          case BuiltInCategory.OST_Planting:
            curParameter.m_sParamValueAsString = "Plantings";
            break;

          case BuiltInCategory.OST_SpecialityEquipment:
            curParameter.m_sParamValueAsString = "Specialty Equipment";
            break;

          case BuiltInCategory.OST_Topography:
            curParameter.m_sParamValueAsString = "Topography";
            break;

          case BuiltInCategory.OST_StructuralColumns:
            curParameter.m_sParamValueAsString = "Structural Columns";
            break;

          case BuiltInCategory.OST_StructuralFraming:
            curParameter.m_sParamValueAsString = "Structural Framing";
            break;

          case BuiltInCategory.OST_BuildingPad:
            curParameter.m_sParamValueAsString = "Pads";
            break;

          case BuiltInCategory.OST_Site:
            curParameter.m_sParamValueAsString = "Site";
            break;

          case BuiltInCategory.OST_Parking:
            curParameter.m_sParamValueAsString = "Parking";
            break;

          case BuiltInCategory.OST_PlumbingFixtures:
            curParameter.m_sParamValueAsString = "Plumbing Fixtures";
            break;

          case BuiltInCategory.OST_MechanicalEquipment:
            curParameter.m_sParamValueAsString = "Mechanical Equipment";
            break;

          case BuiltInCategory.OST_LightingFixtures:
            curParameter.m_sParamValueAsString = "Lighting Fixtures";
            break;

          case BuiltInCategory.OST_FurnitureSystems:
          case BuiltInCategory.OST_Furniture:
            curParameter.m_sParamValueAsString = "Furniture";
            break;

          case BuiltInCategory.OST_ElectricalEquipment:
            curParameter.m_sParamValueAsString = "Electrical Equipment";
            break;

          case BuiltInCategory.OST_Casework:
            curParameter.m_sParamValueAsString = "Casework";
            break;

          case (BuiltInCategory)(-2000952):
          case (BuiltInCategory)(-2000920):
          case (BuiltInCategory)(-2000919):
          case (BuiltInCategory)(-2000123):
          case BuiltInCategory.OST_Stairs:
            curParameter.m_sParamValueAsString = "Stairs";
            break;

          case (BuiltInCategory)(-2000947):
          case (BuiltInCategory)(-2000946):
          case (BuiltInCategory)(-2000905):
          case (BuiltInCategory)(-2000175):
          case BuiltInCategory.OST_StairsRailing:
            curParameter.m_sParamValueAsString = "Railings";
            break;

          case BuiltInCategory.OST_CurtaSystem:
          case BuiltInCategory.OST_CurtainWallPanels:
          case (BuiltInCategory)(-2000090):
            curParameter.m_sParamValueAsString = "Curtain Panels";
            break;

          case BuiltInCategory.OST_Cornices:
            curParameter.m_sParamValueAsString = "Wall Sweeps";
            break;

          case BuiltInCategory.OST_CurtainWallMullions:
            curParameter.m_sParamValueAsString = "Curtain Wall Mullions";
            break;

          case BuiltInCategory.OST_GenericModel:
            curParameter.m_sParamValueAsString = "Generic Models";
            break;

          case BuiltInCategory.OST_Columns:
            curParameter.m_sParamValueAsString = "Columns";
            break;

          case BuiltInCategory.OST_Ceilings:
            curParameter.m_sParamValueAsString = "Ceilings";
            break;

          case BuiltInCategory.OST_Roofs:
            curParameter.m_sParamValueAsString = "Roofs";
            break;

          case BuiltInCategory.OST_Floors:
            curParameter.m_sParamValueAsString = "Floors";
            break;

          case BuiltInCategory.OST_Doors:
            curParameter.m_sParamValueAsString = "Doors";
            break;

          case BuiltInCategory.OST_Windows:
            curParameter.m_sParamValueAsString = "Windows";
            break;

          case BuiltInCategory.OST_Walls:
            curParameter.m_sParamValueAsString = "Walls";
            break;

          default:
            curParameter.m_sParamValueAsString = string.Copy(GetNameFromCategory(pCategory));
            break;

        }

        pParamQueue.Add(curParameter);
      }

      /// <summary>
      /// The group label is Revit's user-visible label for the built-in parameter group.
      /// </summary>
      void GenerateParameter(ParamListNoDups pParamQueue, string pName, string pValue, BuiltInParameterGroup eParameterGroup)
      {
        string szOut = LabelUtils.GetLabelFor(eParameterGroup);
        BIMParameter parameter = new BIMParameter();
        parameter.m_sParamName = pName;
        parameter.m_sParamValueAsString = pValue;
        parameter.m_sParamGroupAsString = szOut;
        pParamQueue.Add(parameter);
      }

      /// <summary>
      /// Parameters without a group are filed under the fixed "Revit Properties" group.
      /// </summary>
      void GenerateParameter(ParamListNoDups pParamQueue, string pName, string pValue)
      {
        string szOut = "Revit Properties";
        BIMParameter parameter = new BIMParameter();
        parameter.m_sParamName = pName;
        parameter.m_sParamValueAsString = pValue;
        parameter.m_sParamGroupAsString = szOut;
        pParamQueue.Add(parameter);
      }

      void GenerateParameter(ParamListNoDups pParamQueue, string pName, string pValue, string pGroupName)
      {
        BIMParameter parameter = new BIMParameter();
        parameter.m_sParamName = pName;
        parameter.m_sParamValueAsString = pValue;
        parameter.m_sParamGroupAsString = pGroupName;
        pParamQueue.Add(parameter);
      }

      /// <summary>
      /// Removes every m_CollectionList entry of one document, dropping each entry's light record
      /// too, and returns true when any were removed. The removal is one range from the first
      /// match, so the document's entries must be contiguous, which sorting by full id gives.
      /// Example: document hashes 3, 5, 5, 5, 7 and id 5: first index 1, count 3, so RemoveRange(1,
      /// 3) leaves 3, 7.
      /// </summary>
      private bool RemoveDocumentFromCollection(UInt32 dwDocumentId)
      {
        int curIndex = -1;

        int dwCountToRemove = 0;
        for (int curDocIdx = 0; curDocIdx < m_CollectionList.Count; ++curDocIdx)
        {
          ElementInfoTuple curTuple = (ElementInfoTuple)m_CollectionList[curDocIdx];
          // The document hash is the high 32 bits of the full id.
          UInt32 iFileHashCode = (uint)(curTuple.m_ullFinalElementId >> 32);

          if ( iFileHashCode == dwDocumentId)
          {
            if (curIndex == -1)
            {
              curIndex = curDocIdx;
            }


            // clean up fuzor light framework related stuff
            if (LightManager.Get() != null)
            {
              LightManager.Get().RemoveLightEntry(curTuple.m_ullFinalElementId);
            }

            ++dwCountToRemove;
          }
        }

        if (curIndex >= 0 && dwCountToRemove > 0)
        {
          m_CollectionList.RemoveRange(curIndex, dwCountToRemove);
          return true;
        }
        return false;
      }

      /// <summary>
      /// Converts one exported material into RawMaterialData: name, id as text and document id,
      /// then texture names, scales, offsets and rotations from a walk of its asset tree starting
      /// at the root stage. The result is appended to the task manager's raw material list when the
      /// manager exists, otherwise to the local list.
      /// </summary>
      private void UseExportedMaterial(ExportedMaterial material)
      {
        RawMaterialData pTempData = new RawMaterialData();
        pTempData.m_sName = material.m_sName;
        pTempData.m_sID = material.m_dwId.ToString();
        pTempData.m_dwDocumentId = material.m_dwDocumentId;
        ExportedAsset pMainAsset = material.m_Asset;

        if (pMainAsset != null)
        {
          FillRawMaterialData(pTempData, pMainAsset.m_sAssetProperties, XML_STAGE.XML_STAGE_ROOT);
          string szType = material.m_Asset.m_sAssetType;
          if (szType != null && szType == "Appearance")
          {
            pTempData.m_sAppearanceName = material.m_Asset.m_sAssetName;
          }
        }

        if (FuzorTaskManager.Get() != null)
        {
          FuzorTaskManager.Get().m_RawMaterials.Insert(FuzorTaskManager.Get().m_RawMaterials.Count, pTempData); }
        else
        {
          m_RawMaterials.Insert(m_RawMaterials.Count, pTempData);
        }
      }

      /// <summary>
      /// Walks an asset property list depth-first, filling texture data stage by stage. Marker
      /// properties set the stage (base, bump, relief, cutout, transparency), and the bitmap and
      /// mapping properties that follow are stored under that stage. Name fields keep the first
      /// value found.
      /// </summary>
      private void FillRawMaterialData(RawMaterialData materialData, List<ExportedAssetProperty> assetList, XML_STAGE eCurStage)
      {
        foreach (ExportedAssetProperty curProp in assetList)
        {
          // An exception on one property, such as a value Convert cannot parse, skips the rest of
          // that property, its children included, and the walk goes on with the next property.
          try
          {
            string szPropName = curProp.m_sName;
            if (szPropName == "UIName")
            {
              if (materialData.m_sUIName == null)
              {
                materialData.m_sUIName = curProp.m_sValue;
              }
            }
            else if (szPropName == "VersionGUID")
            {
              if (materialData.m_sGUIDName == null)
              {
                materialData.m_sGUIDName = curProp.m_sValue;
              }
            }
            else if (szPropName == "generic_bump" || szPropName == "decApp_bump" || szPropName == "ceramic_bump" || szPropName == "concrete_bump" || szPropName == "masonrycmu_pattern"
              || szPropName == "solidglass_bump" || szPropName == "plasticvinyl_bump" || szPropName == "stone_bump" || szPropName == "metal_pattern" || szPropName == "hardwood_imperfections")
            {
              // A bump, relief or transparency switch whose value converts to 0 sets the ignore
              // flag, which blocks the texture for that stage only if it comes before the bitmap
              // in walk order.
              if (Module1.CONV_INT_OR_UINT_CHECK_EXCEPT(curProp.m_sValue, curProp.m_AssetType) == 0)
              {
                materialData.m_bIgnoreBump = true;
              }
            }
            else if (szPropName == "generic_diffuse" || szPropName == "ceramic_color" || szPropName == "concrete_color" || szPropName == "masonrycmu_color"
              || szPropName == "stone_color" || szPropName == "hardwood_color" || szPropName == "plasticvinyl_color" || szPropName == "decApp_diffuse")
            {
              eCurStage = XML_STAGE.XML_STAGE_BASE;
            }
            else if (szPropName == "generic_bump_map" || szPropName == "ceramic_bump_map" || szPropName == "concrete_bump_map" || szPropName == "masonrycmu_pattern_map"
              || szPropName == "solidglass_bump_map" || szPropName == "metal_pattern_shader" || szPropName == "plasticvinyl_bump_map" || szPropName == "stone_bump_map" || szPropName == "hardwood_imperfections_shader" || szPropName == "decApp_bump_map")
            {
              eCurStage = XML_STAGE.XML_STAGE_BUMP;
            }
            else if (szPropName == "ceramic_pattern" || szPropName == "concrete_bm" || szPropName == "plasticvinyl_pattern"
              || szPropName == "stone_pattern")
            {
              if (Module1.CONV_INT_OR_UINT_CHECK_EXCEPT(curProp.m_sValue, curProp.m_AssetType) == 0)
              {
                materialData.m_bIgnoreRelief = true;
              }
            }
            else if (szPropName == "ceramic_pattern_map" || szPropName == "concrete_bm_map" || szPropName == "plasticvinyl_pattern_map" || szPropName == "stone_pattern_map")
            {
              eCurStage = XML_STAGE.XML_STAGE_RELIEF;
            }
            else if (szPropName == "metal_perforations")
            {
              if (Module1.CONV_INT_OR_UINT_CHECK_EXCEPT(curProp.m_sValue, curProp.m_AssetType) == 0)
              {
                materialData.m_bIgnoreTransparency = true;
              }
            }
            else if (szPropName == "generic_cutout_opacity" || szPropName == "metal_perforations_shader")
            {
              eCurStage = XML_STAGE.XML_STAGE_CUTOUT;
            }
            else if (szPropName == "generic_transparency" || szPropName == "decApp_transparency")
            {
              eCurStage = XML_STAGE.XML_STAGE_TRANSPARENCY;
            }
            else if (szPropName == "unifiedbitmap_Bitmap")
            {
              // A bitmap goes to the texture slot of the current stage; each slot keeps the first
              // name found, the bump, relief, cutout and transparency slots stay empty once their
              // ignore flag is set, and a bitmap met at the root stage is dropped.
              if (eCurStage == XML_STAGE.XML_STAGE_BASE)
              {
                if (string.IsNullOrEmpty(materialData.m_sBaseName))
                {
                  materialData.m_sBaseName = curProp.m_sValue;
                }
              }
              else if (eCurStage == XML_STAGE.XML_STAGE_BUMP)
              {
                if (string.IsNullOrEmpty(materialData.m_sBumpName) && (materialData.m_bIgnoreBump == false))
                {
                  materialData.m_sBumpName = curProp.m_sValue;
                }
              }
              else if (eCurStage == XML_STAGE.XML_STAGE_RELIEF)
              {
                if (string.IsNullOrEmpty(materialData.m_sReliefName) && (materialData.m_bIgnoreRelief == false))
                {
                  materialData.m_sReliefName = curProp.m_sValue;
                }
              }
              else if (eCurStage == XML_STAGE.XML_STAGE_CUTOUT)
              {
                if (string.IsNullOrEmpty(materialData.m_sCutoutName) && (materialData.m_bIgnoreCutout == false))
                {
                  materialData.m_sCutoutName = curProp.m_sValue;
                }
              }
              else if (eCurStage == XML_STAGE.XML_STAGE_TRANSPARENCY)
              {
                if (string.IsNullOrEmpty(materialData.m_sTransparencyName) && (materialData.m_bIgnoreTransparency == false))
                {
                  materialData.m_sTransparencyName = curProp.m_sValue;
                }
              }
            }
            else if (szPropName.Contains("RealWorldScaleX"))
            {
              double dScale = Convert.ToDouble(curProp.m_sValue);
              // Real-world scale becomes 0.3048 divided by the value; for example 2 gives 0.1524.
              // A value of 0 gives infinity rather than an exception, as this is double
              // arithmetic.
              dScale = 0.3048 / dScale;
              if (eCurStage == XML_STAGE.XML_STAGE_BASE)
              {
                materialData.m_fBaseScaleU = dScale;
              }
              else if (eCurStage == XML_STAGE.XML_STAGE_BUMP)
              {
                materialData.m_fBumpScaleU = dScale;
              }
              else if (eCurStage == XML_STAGE.XML_STAGE_RELIEF)
              {
                materialData.m_fReliefScaleU = dScale;
              }
              else if (eCurStage == XML_STAGE.XML_STAGE_CUTOUT)
              {
                materialData.m_fCutoutScaleU = dScale;
              }
              else if (eCurStage == XML_STAGE.XML_STAGE_TRANSPARENCY)
              {
                materialData.m_fTransparencyScaleU = dScale;
              }
            }
            else if (szPropName.Contains("RealWorldScaleY"))
            {
              double dScale = Convert.ToDouble(curProp.m_sValue);
              dScale = 0.3048 / dScale;
              if (eCurStage == XML_STAGE.XML_STAGE_BASE)
              {
                materialData.m_fBaseScaleV = dScale;
              }
              else if (eCurStage == XML_STAGE.XML_STAGE_BUMP)
              {
                materialData.m_fBumpScaleV = dScale;
              }
              else if (eCurStage == XML_STAGE.XML_STAGE_RELIEF)
              {
                materialData.m_fReliefScaleV = dScale;
              }
              else if (eCurStage == XML_STAGE.XML_STAGE_CUTOUT)
              {
                materialData.m_fCutoutScaleV = dScale;
              }
              else if (eCurStage == XML_STAGE.XML_STAGE_TRANSPARENCY)
              {
                materialData.m_fTransparencyScaleV = dScale;
              }
            }
            else if (szPropName.Contains("RealWorldOffsetX"))
            {
              if (eCurStage == XML_STAGE.XML_STAGE_BASE)
              {
                materialData.m_fBaseOffsetU = Convert.ToDouble(curProp.m_sValue);
              }
              else if (eCurStage == XML_STAGE.XML_STAGE_BUMP)
              {
                materialData.m_fBumpOffsetU = Convert.ToDouble(curProp.m_sValue);
              }
              else if (eCurStage == XML_STAGE.XML_STAGE_RELIEF)
              {
                materialData.m_fReliefOffsetU = Convert.ToDouble(curProp.m_sValue);
              }
              else if (eCurStage == XML_STAGE.XML_STAGE_CUTOUT)
              {
                materialData.m_fCutoutOffsetU = Convert.ToDouble(curProp.m_sValue);
              }
              else if (eCurStage == XML_STAGE.XML_STAGE_TRANSPARENCY)
              {
                materialData.m_fTransparencyOffsetU = Convert.ToDouble(curProp.m_sValue);
              }
            }
            else if (szPropName.Contains("RealWorldOffsetY"))
            {
              if (eCurStage == XML_STAGE.XML_STAGE_BASE)
              {
                materialData.m_fBaseOffsetV = Convert.ToDouble(curProp.m_sValue);
              }
              else if (eCurStage == XML_STAGE.XML_STAGE_BUMP)
              {
                materialData.m_fBumpOffsetV = Convert.ToDouble(curProp.m_sValue);
              }
              else if (eCurStage == XML_STAGE.XML_STAGE_RELIEF)
              {
                materialData.m_fReliefOffsetV = Convert.ToDouble(curProp.m_sValue);
              }
              else if (eCurStage == XML_STAGE.XML_STAGE_CUTOUT)
              {
                materialData.m_fCutoutOffsetV = Convert.ToDouble(curProp.m_sValue);
              }
              else if (eCurStage == XML_STAGE.XML_STAGE_TRANSPARENCY)
              {
                materialData.m_fTransparencyOffsetV = Convert.ToDouble(curProp.m_sValue);
              }
            }
            else if (szPropName.Contains("WAngle"))
            {
              if (eCurStage == XML_STAGE.XML_STAGE_BASE)
              {
                materialData.m_fBaseRotation = Convert.ToDouble(curProp.m_sValue);
              }
              else if (eCurStage == XML_STAGE.XML_STAGE_BUMP)
              {
                materialData.m_fBumpRotation = Convert.ToDouble(curProp.m_sValue);
              }
              else if (eCurStage == XML_STAGE.XML_STAGE_RELIEF)
              {
                materialData.m_fReliefRotation = Convert.ToDouble(curProp.m_sValue);
              }
              else if (eCurStage == XML_STAGE.XML_STAGE_CUTOUT)
              {
                materialData.m_fCutoutRotation = Convert.ToDouble(curProp.m_sValue);
              }
              else if (eCurStage == XML_STAGE.XML_STAGE_TRANSPARENCY)
              {
                materialData.m_fTransparencyRotation = Convert.ToDouble(curProp.m_sValue);
              }
            }

            // Nested assets, lists and connected properties are walked with the stage in force at
            // this property, so a stage marker applies to its children and later siblings; a stage
            // set inside a child walk does not come back up.
            ExportedAsset assetProperties = curProp.m_AssetValue;
            if (assetProperties != null)
            {
              FillRawMaterialData(materialData, assetProperties.m_sAssetProperties, eCurStage);
              string szType = curProp.m_AssetValue.m_sAssetType;
              if (szType != null && szType == "Appearance")
              {
                materialData.m_sAppearanceName = curProp.m_AssetValue.m_sAssetName;
              }
            }
            List<ExportedAssetProperty> listProperties = curProp.m_ListValue;
            if (listProperties != null)
            {
              FillRawMaterialData(materialData, listProperties, eCurStage);

            }
            List<ExportedAssetProperty> connectedProperties = curProp.m_ConnectedProperties;
            if (connectedProperties != null)
            {
              FillRawMaterialData(materialData, connectedProperties, eCurStage);
            }
          }
          catch (Exception) { }
        }
      }

      /// <summary>
      /// Linear search by name over the task manager's raw materials; the task manager must exist
      /// here, unlike UseExportedMaterial, which falls back to the local list.
      /// </summary>
      private bool IsExportedMaterial(string pName)
      {
        IEnumerator pIt1 = (FuzorTaskManager.Get().m_RawMaterials).GetEnumerator();
        try
        {
            while (pIt1.MoveNext())
            {
                if (((RawMaterialData)(pIt1.Current)).m_sName == pName)
                {
                    return true;
                }
            }
        }
        finally
        {
            IDisposable disposable = pIt1 as IDisposable;
            if (disposable != null) disposable.Dispose();
        }
        return false;
      }

      /// <summary>
      /// Removes one document's materials in two passes, first collecting them and then removing
      /// them, because changing an ArrayList while enumerating it makes the enumerator throw.
      /// </summary>
      private void RemoveMaterialsByDoc(ArrayList pMatsList, UInt32 dwDocumentId)
      {
        ArrayList pMaterialDeleteList = new ArrayList();
        IEnumerator pIt1 = pMatsList.GetEnumerator();
        try
        {
            while (pIt1.MoveNext())
            {
                RawMaterialData pMatInfo = (RawMaterialData)(pIt1.Current);
                if (pMatInfo.m_dwDocumentId == dwDocumentId)
                {
                    pMaterialDeleteList.Insert(pMaterialDeleteList.Count, pMatInfo);
                }
            }
        }
        finally
        {
            IDisposable disposable = pIt1 as IDisposable;
            if (disposable != null) disposable.Dispose();
        }

        IEnumerator pIt2 = pMaterialDeleteList.GetEnumerator();
        try
        {
            while (pIt2.MoveNext())
            {
                RawMaterialData pMat = (RawMaterialData)(pIt2.Current);
                pMatsList.Remove(pMat);
            }
        }
        finally
        {
            IDisposable disposable = pIt2 as IDisposable;
            if (disposable != null) disposable.Dispose();
        }

        pMaterialDeleteList.Clear();
      }

      /// <summary>
      /// Reads the colour's non-public m_aColor field by reflection and returns it as UInt32, or a
      /// fixed fallback value when the field does not exist. A field holding anything other than a
      /// boxed UInt32 makes the cast throw.
      /// </summary>
      private static UInt32 GetPrivateColorCode(Autodesk.Revit.DB.Color pColor)
      {
        FieldInfo pColorField = pColor.GetType().GetField("m_aColor", BindingFlags.Instance | BindingFlags.NonPublic);

        if (pColorField != null)
        {
          return (UInt32)pColorField.GetValue(pColor);
        }
        return 0x7F7F7F;
      }

      /// <summary>
      /// Resolves a texture path in place. An existing file is kept; otherwise the bare file name
      /// is searched in the user folders, also with .jpg and .png swapped, and if still missing the
      /// user may be asked for a folder. On success pTextureName holds the full path; otherwise it
      /// is left as the bare file name.
      /// </summary>
      private void CheckIsTextureValid(string szMaterialName, ref string pTextureName)
      {
        string szOriginalTextureName = pTextureName;
        if (!string.IsNullOrEmpty(pTextureName))
        {
          if (pTextureName.Contains("|"))
          {
            // Everything from the first '|' on is cut off. Example: "C:/Tex/brick.jpg|1" becomes
            // "C:/Tex/brick.jpg".
            pTextureName = pTextureName.Substring(0, pTextureName.IndexOf("|"));
          }
          try
          {
            if (System.IO.File.Exists(pTextureName) == true)
            {
              return;
            }
          }
          catch (ArgumentException)
          {
          }
          // Slashes are unified and only the file name is kept: "C:/Tex/brick.jpg" becomes
          // "brick.jpg", which is what an ignored or unresolved texture is left as.
          string szNormalisedName;
          szNormalisedName = pTextureName.Replace("/", "\\");
          pTextureName = szNormalisedName;
          pTextureName = pTextureName.Substring(szNormalisedName.LastIndexOf("\\") + 1);
          foreach (string curIgnoredTextureName in m_IgnoredTextureNameList)
          {
            if (curIgnoredTextureName.Equals(pTextureName))
            {
              return;
            }
          }
          string extraTexPath;
          bool wasFound = false;
          // Folders are tried in the order they were added, and the first hit replaces the name
          // with the full path.
          foreach (String s in m_UserDefinedTexturePathList)
          {
            extraTexPath = s + "\\" + pTextureName;
            wasFound = System.IO.File.Exists(extraTexPath);
            if (wasFound == true)
            {
              pTextureName = string.Copy(extraTexPath);
              break;
            }
          }
          // A missing .jpg is looked for as .png in the same folders, and a .png as .jpg, with the
          // extension test ignoring case. For "brick.jpg" the folders are searched for
          // "brick.png".
          if (wasFound == false)
          {
            if (pTextureName.EndsWith(".jpg", true, System.Globalization.CultureInfo.InvariantCulture) == true)
            {
              string curPNG = pTextureName.Substring(0, pTextureName.Length - 4) + ".png";
              foreach (String s in m_UserDefinedTexturePathList)
              {
                extraTexPath = s + "\\" + curPNG;
                wasFound = System.IO.File.Exists(extraTexPath);
                if (wasFound == true)
                {
                  pTextureName = string.Copy(extraTexPath);
                  break;
                }
              }
              if (wasFound == true)
              {
                return;
              }
            }
            if (pTextureName.EndsWith(".png", true, System.Globalization.CultureInfo.InvariantCulture) == true)
            {
              string curJPG = pTextureName.Substring(0, pTextureName.Length - 4) + ".jpg";
              foreach (String s in m_UserDefinedTexturePathList)
              {
                extraTexPath = s + "\\" + curJPG;
                wasFound = System.IO.File.Exists(extraTexPath);
                if (wasFound == true)
                {
                  pTextureName = string.Copy(extraTexPath);
                  break;
                }
              }
              if (wasFound == true)
              {
                return;
              }
            }
            // Unless prompts are off, the user picks: Yes browses for the folder, No adds the name
            // to the ignore list, and the third link stops prompts until the next Execute. A
            // stop-busy task is queued as soon as the dialog closes.
            if (!m_bDoNotRemindSetUpTexturePath)
            {
              TaskDialog pTaskDlg = new TaskDialog("Texture Path Not Found");
              pTaskDlg.MainInstruction = "Texture Path Not Found";
              pTaskDlg.MainContent = "Texture Path Not Found\nMaterial: " + szMaterialName + "\nTexture Name: " + szOriginalTextureName + "\n\nDo you want to set up the texture path manually?";
              pTaskDlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Yes");
              pTaskDlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "No");
              pTaskDlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "Ignore Texture Path Issues");
              pTaskDlg.FooterText = "Fuzor - Fenrorex Studios";
              TaskDialogResult tResult = pTaskDlg.Show();
              FuzorTaskManager.Get().AddTask(new FuzorStopBusyTask());
              string szPath = null;
              if (tResult == TaskDialogResult.CommandLink1)
              {
                string docPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                FolderBrowserDialog folder = new FolderBrowserDialog();
                folder.SelectedPath = docPath;
                folder.Description = "Locate the folder for file: " + pTextureName;
                folder.ShowNewFolderButton = false;
                if (folder.ShowDialog() == DialogResult.OK)
                {
                  // The browser reopens at the last chosen folder until the file is found there or
                  // the user cancels; a cancel turns the answer into No.
                  while (true)
                  {
                    szPath = folder.SelectedPath + "\\" + pTextureName;
                    if (System.IO.File.Exists(szPath))
                    {
                      break;
                    }
                    else
                    {
                      docPath = folder.SelectedPath;
                      var szMissingTexture = pTextureName;
                      MessageBox.Show("File " + szMissingTexture + " was not found at that path!\nPlease select the folder which contains the texture " + szMissingTexture);
                      folder = new FolderBrowserDialog();
                      folder.SelectedPath = docPath;
                      folder.Description = "Locate the folder for file: " + pTextureName;
                      folder.ShowNewFolderButton = false;
                      if (folder.ShowDialog() != DialogResult.OK)
                      {
                        szPath = null;
                        break;
                      }
                    }
                  }
                }

                if (szPath != null)
                {
                  // The full path replaces the name and the folder is kept in memory first, so it
                  // is searched in later calls even if saving the settings file fails.
                  pTextureName = szPath;
                  szPath = szPath.Substring(0, szPath.LastIndexOf("\\"));
                  m_UserDefinedTexturePathList.Add(szPath);
                  {
                    try
                    {
                      // The folder is appended as a Path element under the first ExtraTexturePaths
                      // element of a texture settings XML file in the user's Documents folder;
                      // when the file or element is missing, a declaration and a new
                      // ExtraTexturePaths element are created. Errors while loading or saving are
                      // ignored, and the null XmlResolver stops external resources being fetched
                      // when the file loads.
                      XmlDocument pXmlDoc = new XmlDocument();
                      pXmlDoc.XmlResolver = null;
                      string filename = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                      filename += "\\Fuzor\\texturesettings.xml";
                      XmlElement pParent = null;
                      if (System.IO.File.Exists(filename))
                      {
                        pXmlDoc.Load(filename);
                        XmlNodeList elemList = pXmlDoc.GetElementsByTagName("ExtraTexturePaths");
                        IEnumerator pIt = elemList.GetEnumerator();
                        for (; ; )
                        {
                          if (!(pIt.MoveNext())) break;
                          XmlNode node = (XmlNode)pIt.Current;
                          if ((pParent = node as XmlElement) != null)
                          {
                            break;
                          }
                        }
                        IDisposable disposable = pIt as IDisposable;
                        if (disposable != null) disposable.Dispose();
                      }
                      if (pParent == null)
                      {
                        XmlDeclaration xmldecl = pXmlDoc.CreateXmlDeclaration("1.0", "UTF-8", null);
                        XmlElement root = pXmlDoc.DocumentElement;
                        pXmlDoc.InsertBefore(xmldecl, root);
                        pParent = pXmlDoc.CreateElement(string.Empty, "ExtraTexturePaths", string.Empty);
                        pXmlDoc.AppendChild(pParent);
                      }
                      XmlElement pChild = pXmlDoc.CreateElement(string.Empty, "Path", string.Empty);
                      pParent.AppendChild(pChild);
                      XmlText pPath = pXmlDoc.CreateTextNode(szPath);
                      pChild.AppendChild(pPath);
                      pXmlDoc.Save(filename);
                    }
                    catch (Exception)
                    {
                    }
                  }
                }
                else
                {
                  tResult = TaskDialogResult.CommandLink2;
                }
              }
              if (tResult == TaskDialogResult.CommandLink2)
              {
                m_IgnoredTextureNameList.Add(pTextureName);
              }
              else if (tResult == TaskDialogResult.CommandLink3)
              {
                m_bDoNotRemindSetUpTexturePath = true;
              }
            }
          }
        }
      }

      /// <summary>
      /// Sends each deferred rough point-cloud task in insertion order and moves its mesh tuple
      /// into the detail list, leaving the rough list empty; ProcessDeferredDetailPointClouds must
      /// run after this to pass those tuples on.
      /// </summary>
      private void ProcessDeferredRoughPointClouds()
      {
        if (m_DeferredRoughPointCloudMesh.Count > 0)
        {
          do
          {
            FuzorMeshUpdateTask pDeferredRoughPointCloudMesh = (FuzorMeshUpdateTask) m_DeferredRoughPointCloudMesh[0];
            m_DeferredRoughPointCloudMesh.Remove(pDeferredRoughPointCloudMesh);
            FuzorTaskManager.Get().AddTask(pDeferredRoughPointCloudMesh);
            m_DeferredDetailPointCloudMesh.Add(pDeferredRoughPointCloudMesh.m_pMeshTuple);
          }
          while (m_DeferredRoughPointCloudMesh.Count > 0);
        }
      }

      /// <summary>
      /// Hands each deferred detail mesh tuple to the task manager's deferred detail store in
      /// insertion order, leaving the local list empty.
      /// </summary>
      private void ProcessDeferredDetailPointClouds()
      {
        if (m_DeferredDetailPointCloudMesh.Count > 0)
        {
          do
          {
            MeshTuple pDeferredDetailPointCloudMesh = (MeshTuple) m_DeferredDetailPointCloudMesh[0];
            m_DeferredDetailPointCloudMesh.Remove(pDeferredDetailPointCloudMesh);
            FuzorTaskManager.Get().AddToDeferredDetailPointCloud(pDeferredDetailPointCloudMesh);
          }
          while (m_DeferredDetailPointCloudMesh.Count > 0);
        }
      }
    }
}
