/*
 * Keeps a process-wide registry of the Revit host documents and loaded link files that are handed
 * to the Fuzor sync pipeline, and tracks per-link settings for them. StaticInit builds the single
 * shared instance, walks the open host documents and recurses through their link instances, and
 * collects the resulting DocumentInfo records into a queue that a FuzorDocumentOpenTask then
 * processes. Every record is filed in m_ActiveDocumentHash under a uint document id, and the value
 * is a Queue holding one record per instance of that document. The string-keyed getters and
 * setters hash a link name into that same id to read or change flags on the records. StaticInit
 * must run before any other member, and Cleanup drops the instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Shapes;

using Autodesk.Revit;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Fuzor;
using System.IO;
using System.Runtime.InteropServices;



/// <summary>
/// The instance members work on the fields of the static m_pLinkFileManager rather than on this, so
/// they behave the same on any reference but need StaticInit to have run first.
/// </summary>
public class LinkFileManager
{
    /// <summary>
    /// Runs its body only while no instance exists, so a repeated call keeps the first
    /// UIApplication and registry. Linked and family documents are skipped at the top level because
    /// AddNewDocument reaches loaded links through the host's link instances.
    /// </summary>
    public static void StaticInit(UIApplication pUIApp)
    {
        if (m_pLinkFileManager == null)
        {
            m_pLinkFileManager = new LinkFileManager();
            m_pLinkFileManager.m_ActiveDocumentHash = new Hashtable();

            m_pLinkFileManager.m_LinkFormSelectedViewOfDoc = new Hashtable();

            m_pLinkFileManager.m_pUIApp = pUIApp;
            m_pLinkFileManager.m_dwLinkCount = 0;

            // Check all currently open documents to see if there are any linked documents
            // that need to be processed
            Queue<DocumentInfo> pOpenDocQueue = new Queue<DocumentInfo>();
            foreach (Autodesk.Revit.DB.Document pDocument in pUIApp.Application.Documents)
            {

                if (!pDocument.IsLinked && !pDocument.IsFamilyDocument)
                {
                    AddNewDocument(pDocument, pOpenDocQueue);
                }
            }

            // Add the need to open documents
            FuzorDocumentOpenTask pOpenDocTask = new FuzorDocumentOpenTask(pOpenDocQueue);
            // A single open task receives every record gathered across all host documents and
            // their nested links, in the order they were discovered.
            FuzorTaskManager.Get().AddTask(pOpenDocTask);
        }
    }

    public static LinkFileManager Get()
    {
        return m_pLinkFileManager;
    }

    /// <summary>
    /// Empties the registry and releases the instance. After this, Get returns null and the
    /// instance members would dereference a null singleton until StaticInit is called again.
    /// </summary>
    public static void Cleanup()
    {
        if (m_pLinkFileManager != null)
        {
            m_pLinkFileManager.m_ActiveDocumentHash.Clear();

            m_pLinkFileManager = null;
        }
    }

    /// <summary>
    /// Registers a host document and then recurses into its links, adding every record that needs
    /// opening to pOpenDocQueue. The caller owns that queue and later hands it to an open task.
    /// </summary>
    public static void AddNewDocument(Document pNewDocument, Queue<DocumentInfo> pOpenDocQueue)
    {
        DocumentInfo pNewDocInfo;
        Autodesk.Revit.DB.ProjectPosition pPosition = null;
        
        // Incremented once for each host document and each loaded link instance that gets a
        // record; this is not a count of distinct documents.
        m_pLinkFileManager.m_dwLinkCount++; 

        pNewDocInfo = new DocumentInfo();
        // Host ids come from ElementInfoTuple, while AddLink derives link ids from a hash of the
        // file title. The name-based getters below find a record only when its id matches the hash
        // of the name passed in.
        pNewDocInfo.m_dwDocumentId = ElementInfoTuple.GetHashCodeFromDocument(pNewDocument);
        pNewDocInfo.m_szDocumentTitle = ElementInfoTuple.GetFileNameFromDocument(pNewDocument);
        pNewDocInfo.m_szDocumentFullPath = ElementInfoTuple.GetFilePathFromDocument(pNewDocument, false);
        pNewDocInfo.m_qwLastModiTime = ElementInfoTuple.GetLastModiTimeFromDocument(pNewDocument);
        
        if (pNewDocument.ActiveProjectLocation != null)
        {
            Autodesk.Revit.DB.XYZ pOrigin = new Autodesk.Revit.DB.XYZ(0.0,0.0,0.0);

            pPosition = null;

            // Failures from get_ProjectPosition are swallowed. When the call fails,
            // m_bHasProjectLocation stays at its default and the four position fields stay unset.
            try 
            {
                pPosition = pNewDocument.ActiveProjectLocation.get_ProjectPosition(pOrigin);
            }
            catch (Exception e)
            {

            }

            if (pPosition != null)
            {
                pNewDocInfo.m_fAngle = Convert.ToSingle(pPosition.Angle);
                pNewDocInfo.m_fElevation = Convert.ToSingle(pPosition.Elevation);
                pNewDocInfo.m_fEastToWest = Convert.ToSingle(pPosition.EastWest);
                pNewDocInfo.m_fNorthToSouth = Convert.ToSingle(pPosition.NorthSouth);

                pNewDocInfo.m_bHasProjectLocation = true;
            }
        }

        // Host documents start with sync allowed, whereas records created by AddLink start with it
        // off.
        pNewDocInfo.m_bAllowSync = true; 

        // Try to add the document entry to the list of current un-processed documents
        if (m_pLinkFileManager.InsertEntry(pNewDocInfo))
        {
            // The record is enqueued for opening only when its id was new. A duplicate id is still
            // appended to the existing queue by InsertEntry but is not opened a second time.
            pOpenDocQueue.Enqueue(pNewDocInfo);
        }

        // Iterate thru the document, looking for linked documents 
        ElementCategoryFilter pFilter = new ElementCategoryFilter(BuiltInCategory.OST_RvtLinks);

        // Each RevitLinkInstance found in the RvtLinks category is passed to AddLink with this
        // host's id recorded as its parent.
        foreach (Autodesk.Revit.DB.Element pCurElem in new FilteredElementCollector(pNewDocument).WherePasses(pFilter).ToElements())
        {
            if (pCurElem is RevitLinkInstance)
            {  
                AddLink(pCurElem as RevitLinkInstance, pNewDocument, pNewDocInfo.m_dwDocumentId, pOpenDocQueue);
            }
        }

    }

    /// <summary>
    /// Records one link instance and then recurses into the links that its own document contains. A
    /// link whose document is not loaded (GetLinkDocument returns null) is skipped along with
    /// everything nested under it, and in that case m_dwLinkCount is not incremented.
    /// </summary>
    public static void AddLink(RevitLinkInstance pCurRevitLink, Document pParentDoc, uint dwParentDocId, Queue<DocumentInfo> pOpenDocQueue)
    {
        DocumentInfo pLinkDocInfo;
        Document pCurLinkDocument;
        uint dwLinkDocumentId;
        
        pCurLinkDocument = pCurRevitLink.GetLinkDocument();
        Autodesk.Revit.DB.ProjectPosition pPosition = null;

        if (pCurLinkDocument != null)
        {
            string szLinkDocumentTitle;

            szLinkDocumentTitle = ElementInfoTuple.GetFileNameFromDocument(pCurLinkDocument);

            m_pLinkFileManager.m_dwLinkCount++;  

            // The id is the file title's string hash cast to uint. As a result, every instance of
            // the same file shares one key, and the name-based accessors can find the record by
            // hashing that title.
            dwLinkDocumentId = (uint)szLinkDocumentTitle.GetHashCode();

            pLinkDocInfo = new DocumentInfo();
            pLinkDocInfo.m_dwDocumentId = dwLinkDocumentId;
            pLinkDocInfo.m_dwLinkInstanceId = (uint)pCurRevitLink.Id.IntegerValue;
            pLinkDocInfo.m_szDocumentTitle = String.Copy(szLinkDocumentTitle);
            pLinkDocInfo.m_szDocumentFullPath = ElementInfoTuple.GetFilePathFromDocument(pCurLinkDocument, false);
            pLinkDocInfo.m_qwLastModiTime = ElementInfoTuple.GetLastModiTimeFromDocument(pCurLinkDocument); ;
            pLinkDocInfo.m_dwParentDocumentId = dwParentDocId;
            pLinkDocInfo.m_bIsLinkFile = true;
            // Links start with sync disabled. SetStatus later turns sync on for every instance of
            // a file and queues those instances for opening.
            pLinkDocInfo.m_bAllowSync = false;  

            if (pCurLinkDocument.ActiveProjectLocation != null)
            {
                Autodesk.Revit.DB.XYZ pOrigin = new Autodesk.Revit.DB.XYZ(0.0, 0.0, 0.0);

                pPosition = null;

                try
                {
                    pPosition = pCurLinkDocument.ActiveProjectLocation.get_ProjectPosition(pOrigin);
                }
                catch (Exception e)
                {
                }

                if (pPosition != null)
                {
                    pLinkDocInfo.m_fAngle = Convert.ToSingle(pPosition.Angle);
                    pLinkDocInfo.m_fElevation = Convert.ToSingle(pPosition.Elevation);
                    pLinkDocInfo.m_fEastToWest = Convert.ToSingle(pPosition.EastWest);
                    pLinkDocInfo.m_fNorthToSouth = Convert.ToSingle(pPosition.NorthSouth);

                    pLinkDocInfo.m_bHasProjectLocation = true;
                }
            }

            // The instance's transform is stored per record, so two placements of the same file
            // keep separate matrices within one queue.
            Fuzor.Matrix4x4v pCurTransform = Command.TransformToMatrix(pCurRevitLink.GetTransform());
            pLinkDocInfo.m_mTransform = pCurTransform;

            m_pLinkFileManager.InsertEntry(pLinkDocInfo);

            // Unlike a host document, a link record is enqueued for opening even when InsertEntry
            // appended it to an existing id, so each placed instance is opened with its own
            // transform.
            pOpenDocQueue.Enqueue(pLinkDocInfo);

            // Iterate thru the document, looking for linked documents 

            ElementCategoryFilter pFilter = new ElementCategoryFilter(BuiltInCategory.OST_RvtLinks);

            foreach (Autodesk.Revit.DB.Element pCurElem in new FilteredElementCollector(pCurLinkDocument).WherePasses(pFilter).ToElements())
            {
                if (pCurElem is RevitLinkInstance)
                {
                    // Nested links are recorded with the link document's id as their parent, which
                    // is the parent id that RemoveLink matches against.
                    AddLink(pCurElem as RevitLinkInstance, pCurLinkDocument, dwLinkDocumentId, pOpenDocQueue);
                }
            }
        }
       
    }

    /// <summary>
    /// Refreshes the transform of a link instance that is already registered and re-queues that
    /// record so it is opened again. Nothing happens if the link is not loaded, its title id is
    /// unknown, or no record carries this instance's element id.
    /// </summary>
    public static void UpdateLink(RevitLinkInstance pCurRevitLink, Document pParentDoc, Queue<DocumentInfo> pOpenDocQueue)
    {
        DocumentInfo pLinkDocInfo;
        Document pCurLinkDocument;
        uint dwLinkDocumentId;
        
        pCurLinkDocument = pCurRevitLink.GetLinkDocument();
        
        if (pCurLinkDocument != null)
        {
            string szLinkDocumentTitle;

            szLinkDocumentTitle = ElementInfoTuple.GetFileNameFromDocument(pCurLinkDocument);
            dwLinkDocumentId = (uint)szLinkDocumentTitle.GetHashCode();

            if (m_pLinkFileManager.m_ActiveDocumentHash.ContainsKey(dwLinkDocumentId))
            {
                foreach (DocumentInfo pDocInfo in (Queue<DocumentInfo>)m_pLinkFileManager.m_ActiveDocumentHash[dwLinkDocumentId])
                {
                    // Records within one queue can differ only by instance id, so the match
                    // selects the exact placement that was moved.
                    if ((int)pDocInfo.m_dwLinkInstanceId == pCurRevitLink.Id.IntegerValue)
                    {
                        // Get the link transform and update the queue
                        Fuzor.Matrix4x4v pCurTransform = Command.TransformToMatrix(pCurRevitLink.GetTransform());
                        pLinkDocInfo = pDocInfo;
                        pLinkDocInfo.m_mTransform = pCurTransform;

                        // The registry's own object is enqueued, so the new transform is visible
                        // both in the registry and to the open task.
                        pOpenDocQueue.Enqueue(pLinkDocInfo);

                        // Stops at the first match, since each instance id is expected to appear
                        // only once per file.
                        return;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Drops the record of a deleted link instance of the document dwParentDocId. Returns the
    /// link's document id when that was its last instance, and 0 otherwise.
    /// </summary>
    public uint RemoveLink(uint dwParentDocId, int dwLinkInstanceId)
    {
        // Searches every queue in turn, because the caller supplies only the parent id and
        // instance id and not the link's own id. A return of 0 also covers the case where no
        // record matched.
        foreach (Queue<DocumentInfo> pQueue in m_ActiveDocumentHash.Values)
        {
            foreach (DocumentInfo pDocInfo in pQueue)
            {
                if (pDocInfo.m_bIsLinkFile && pDocInfo.m_dwParentDocumentId == dwParentDocId && (int)pDocInfo.m_dwLinkInstanceId == dwLinkInstanceId)
                {
                    // Other instances of the same file remain. The queue is therefore replaced
                    // with a filtered copy that leaves out this record, and the caller gets 0 to
                    // show that the file is still in use.
                    if (pQueue.Count > 1)
                    {
                        // The method returns right after this assignment, so the enumerations over
                        // the hashtable values and the queue are not advanced after the change.
                        m_ActiveDocumentHash[pDocInfo.m_dwDocumentId] = new Queue<DocumentInfo>(pQueue.Where(p => p != pDocInfo));
                        return 0;
                    }
                    // This was the file's last instance, so its whole key is dropped and the id
                    // goes back to the caller.
                    m_ActiveDocumentHash.Remove(pDocInfo.m_dwDocumentId);
                    return pDocInfo.m_dwDocumentId;
                }
            }
        }
        return 0;
    }

    /// <summary>
    /// The U1 marshalling makes the return value a one-byte bool for native callers. As in the
    /// other name-based accessors, the name is hashed to find the document's queue.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public bool GetStatus(string pLinkName)
    {
        uint dwDocumentId = (uint)pLinkName.GetHashCode();

        if (m_pLinkFileManager != null)
        {
            Hashtable pHash = m_pLinkFileManager.m_ActiveDocumentHash;
            if (pHash != null)
            {
                if (pHash.ContainsKey(dwDocumentId))
                {
                    Queue<DocumentInfo> pQueue = (Queue<DocumentInfo>)m_pLinkFileManager.m_ActiveDocumentHash[dwDocumentId];

                    if (pQueue.Count == 0)
                    {
                        return false;
                    }

                    // SetStatus writes the flag to every instance, so the first record stands for
                    // the whole file. A missing name, an empty queue, or a missing registry all
                    // return false.
                    return pQueue.Peek().m_bAllowSync;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Sets the sync flag on every instance of the named file. Turning it on also queues every
    /// instance for opening in a fresh task, while turning it off queues nothing.
    /// </summary>
    public void SetStatus(string pLinkName, [MarshalAs(UnmanagedType.U1)] bool bNeedSync)
    {
        uint dwDocumentId = (uint)pLinkName.GetHashCode();

        if (m_pLinkFileManager.m_ActiveDocumentHash.ContainsKey(dwDocumentId))
        {
            Queue<DocumentInfo> pQueue = (Queue<DocumentInfo>)m_pLinkFileManager.m_ActiveDocumentHash[dwDocumentId];

            foreach (DocumentInfo pDocInfo in pQueue)
            {
                pDocInfo.m_bAllowSync = bNeedSync; 
            }
                    
            // Copying into a new queue means the open task gets its own container while still
            // sharing the same DocumentInfo objects as the registry.
            if (bNeedSync && pQueue.Count > 0 )
            {
                Queue<DocumentInfo> pOpenDocQueue = new Queue<DocumentInfo>();
                
                foreach (DocumentInfo pDocInfo in pQueue)
                {
                    pOpenDocQueue.Enqueue(pDocInfo);
                }

                FuzorDocumentOpenTask pOpenDocTask = new FuzorDocumentOpenTask(pOpenDocQueue);
                FuzorTaskManager.Get().AddTask(pOpenDocTask);
            }
         }
    }

    /// <summary>
    /// Returns the first instance's "visibility by host view" flag, or false when the name is
    /// unknown or its queue is empty.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public bool GetVGOverride(string pLinkName)
    {
        uint dwDocumentId = (uint)pLinkName.GetHashCode();

        if (!m_pLinkFileManager.m_ActiveDocumentHash.ContainsKey(dwDocumentId))
        {
            return false;
        }
        
        Queue<DocumentInfo> pQueue = (Queue<DocumentInfo>)m_pLinkFileManager.m_ActiveDocumentHash[dwDocumentId];

        if (pQueue.Count == 0)
        {
            return false;
        }

        return pQueue.Peek().m_bVGByHostView; 
    }

    /// <summary>
    /// Applies the flag to all instances of the file. An unknown name is ignored, and no record is
    /// created for it.
    /// </summary>
    public void SetVGOverride(string pLinkName, [MarshalAs(UnmanagedType.U1)] bool bVGByHostView)
    {
        uint dwDocumentId = (uint)pLinkName.GetHashCode();
 
        if (m_pLinkFileManager.m_ActiveDocumentHash.ContainsKey(dwDocumentId))
        {
            Queue<DocumentInfo> pQueue = (Queue<DocumentInfo>)m_pLinkFileManager.m_ActiveDocumentHash[dwDocumentId];

            foreach (DocumentInfo pDocInfo in pQueue)
            {
                pDocInfo.m_bVGByHostView = bVGByHostView;
            }

        }
    }
   
   
    /// <summary>
    /// Reads the view stored on the records, which SetSyncViewName fills in. This can differ from
    /// GetSelectedViewName, because that method also covers names that have no registered record.
    /// </summary>
    public string GetSyncViewName(string pLinkName)
    {
        uint dwDocumentId = (uint)pLinkName.GetHashCode();

        if (!m_pLinkFileManager.m_ActiveDocumentHash.ContainsKey(dwDocumentId))
        {
            return "";
        }
        
        Queue<DocumentInfo> pQueue = (Queue<DocumentInfo>)m_pLinkFileManager.m_ActiveDocumentHash[dwDocumentId];

        if (pQueue.Count == 0)
        {
            return "";
        }

        return pQueue.Peek().m_szSyncView; 
    }

    /// <summary>
    /// Looks up the view picked in the link form by the hash of the name. If none is found it falls
    /// back to the hash of "(Host) " plus the name, and returns "" when neither key exists.
    /// </summary>
    public string GetSelectedViewName(string pLinkName)
    {
        uint dwDocumentId = (uint)pLinkName.GetHashCode();

        if (!m_pLinkFileManager.m_LinkFormSelectedViewOfDoc.ContainsKey(dwDocumentId))
        {
            uint hostOnlyId = (uint)("(Host) " + pLinkName).GetHashCode();
            if (!m_pLinkFileManager.m_LinkFormSelectedViewOfDoc.ContainsKey(hostOnlyId))
            {
                return ""; 
            }

            dwDocumentId = hostOnlyId;
        }

        return (String) m_pLinkFileManager.m_LinkFormSelectedViewOfDoc[dwDocumentId]; 
    }   

    /// <summary>
    /// The name-to-view map is always updated, including for names with no registered document. The
    /// view is then copied onto each instance only when the name's id is present in
    /// m_ActiveDocumentHash.
    /// </summary>
    public void SetSyncViewName(string pLinkName, string szSyncViewName)
    {
        uint dwDocumentId = (uint)pLinkName.GetHashCode();

        if (!m_pLinkFileManager.m_LinkFormSelectedViewOfDoc.ContainsKey(dwDocumentId))
        {
            m_pLinkFileManager.m_LinkFormSelectedViewOfDoc.Add(dwDocumentId, szSyncViewName); 
        }
        else
        {
            m_pLinkFileManager.m_LinkFormSelectedViewOfDoc[dwDocumentId] = szSyncViewName; 
        }

        if (!m_pLinkFileManager.m_ActiveDocumentHash.ContainsKey(dwDocumentId))
        {
            return;
        }
        Queue<DocumentInfo> pQueue = (Queue<DocumentInfo>)m_pLinkFileManager.m_ActiveDocumentHash[dwDocumentId];

        if (pQueue.Count == 0)
        {
            return ; 
        }

        foreach (DocumentInfo pDocInfo in pQueue)
        {
            // Each record gets its own copy of the string, although a .NET string cannot be
            // changed once created.
            pDocInfo.m_szSyncView = String.Copy(szSyncViewName);
        }
    }

    /// <summary>
    /// Gets the size of every open document and enforces the 200 MB limit only in an educational
    /// build that has not been unlocked. It returns false only when the host file is too large;
    /// oversized links are flagged and reported, but the method still returns true.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public bool CheckEducationalSizes(UIApplication uiapp)
    {
        // Previous too-large flags are cleared before the check. This does not restore
        // m_bAllowSync, which SetTooLargeToSync had turned off.
        ClearTooLargeToSync();
        if (Module1.g_bIsEducational && !Module1.g_bIsEducationalUnlocked)
        {
            List<FileNameAndLength> pList;
            pList = new List<FileNameAndLength>();

            foreach (Autodesk.Revit.DB.Document pCurDocument in uiapp.Application.Documents)
            {
                string fileName = ElementInfoTuple.GetFileNameFromDocument(pCurDocument);
                try
                {
                    // A cloud-hosted model has no local file at PathName, so its size is taken
                    // from Revit's local collaboration cache instead.
                    if (pCurDocument.PathName != null && pCurDocument.PathName.StartsWith("BIM 360://"))
                    {
                          try
                        {
                            // The cached model file is named after the central model's GUID, for
                            // example "<guid>.rvt", and that name is what the file search below
                            // looks for.
                            Guid g = pCurDocument.WorksharingCentralGUID;
                            string guidName = g.ToString() + ".rvt";
                            string cacheFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Autodesk", "Revit");
                            string version = uiapp.Application.VersionNumber;
                            List<string> cacheFolders = new List<string>();
                            List<string> w = new List<string>();
                            w.Add(cacheFolder);
                            string cur;
                            string[] sdirectories;
                            // This is a breadth-first walk under LocalAppData\Autodesk\Revit. Any
                            // folder that cannot be read is skipped silently.
                            while (w.Count > 0)
                            {
                                cur = w[0];
                                w.RemoveAt(0);
                                try
                                {
                                    sdirectories = Directory.GetDirectories(cur);
                                    for (int i = 0; i < sdirectories.Length; i++)
                                    {
                                        string sdirectory = sdirectories[i];
                                        DirectoryInfo dinfo = new DirectoryInfo(sdirectory);
                                        // Only a CollaborationCache folder whose parent name
                                        // contains the running Revit version number is collected.
                                        // Such folders are not added to the walk list, so their
                                        // contents are searched by GetFiles instead.
                                        if (dinfo.Name == "CollaborationCache" && dinfo.Parent != null && dinfo.Parent.Name.Contains(version))
                                            cacheFolders.Add(sdirectory);
                                        else
                                            w.Add(sdirectory);
                                    }
                                }
                                catch (Exception e3)
                                {
                                }
                            }
                            if (cacheFolders.Count > 0)
                            {
                                ulong largestSize = 0;
                                DateTime mostRecent = DateTime.MinValue;
                                foreach (string cf in cacheFolders)
                                {
                                    // walk path, find file with this name and acquire date
                                    string[] files = Directory.GetFiles(cf, guidName, SearchOption.AllDirectories);
                                    foreach (string file in files)
                                    {
                                        try
                                        {
                                            FileInfo fifi = new FileInfo(file);
                                            // Copies inside a CentralCache folder are ignored. Of
                                            // the remaining copies, the one with the latest UTC
                                            // write time sets largestSize, even when an older copy
                                            // is bigger.
                                            if (fifi.Directory.Name != "CentralCache" && fifi.LastWriteTimeUtc > mostRecent)
                                            {
                                                mostRecent = fifi.LastWriteTimeUtc;
                                                largestSize = (ulong) fifi.Length;
                                            }                                        
                                        }
                                        catch (Exception e2)
                                        {
                                        }
                                    }
                                }
                                // The size is that of the newest cached copy. With no matching
                                // cache folder, nothing is added to pList for this document.
                                pList.Add(new FileNameAndLength(fileName, largestSize, pCurDocument.IsLinked));
                            }
                        }
                        catch (Exception e2)
                        {
                        }
                    }
                    else if (pCurDocument.IsLinked)
                    {
                        string pLinkPath;
                        pLinkPath = ElementInfoTuple.GetFilePathFromDocument(pCurDocument, false);
                        // A linked document is measured only when its file exists at the resolved
                        // path; otherwise it is left out of the size check.
                        if (File.Exists(pLinkPath))
                        {
                            Module1.AddFileNameAndLength(pLinkPath, fileName, pCurDocument.IsLinked, pList);
                        }
                    }
                    else
                    {
                        System.IO.FileInfo f = null;
                        if (string.IsNullOrEmpty(pCurDocument.PathName)) // saving a doc with the file menu new command sets the document title and clears path
                        {
                            if (!string.IsNullOrEmpty(ButtonManager.Get().m_szOriginalOpenedFilePath) && File.Exists(ButtonManager.Get().m_szOriginalOpenedFilePath))
                            {
                                Module1.AddFileNameAndLength(ButtonManager.Get().m_szOriginalOpenedFilePath, fileName, pCurDocument.IsLinked, pList);
                            }
                        }
                        else
                        {
                            // Saved host documents are measured at their own PathName.
                            Module1.AddFileNameAndLength(pCurDocument.PathName, fileName, pCurDocument.IsLinked, pList);
                        }
                    }
                }
                catch (Exception e1)
                {
                    // A failure on one document is logged, and the loop continues with the next
                    // document.
                    Debug.Print("Exception " + e1.ToString()); // sometimes this is called very very very early in revit start up
                }
            }

            bool someTooLarge = false;
            string msg = "";
            foreach (FileNameAndLength pCurCache in pList)
            {
                ulong fileSize = pCurCache.m_dwFileSize;
                // 209715200 bytes is 200 × 1024 × 1024, which the messages show as 200MB. For
                // example, a 262144000-byte file is reported as 250MB.
                if (fileSize > 209715200UL)
                {
                    // The host check returns at the first oversized host entry. Any links flagged
                    // before that point keep their flag, and no combined dialog is shown.
                    if (pCurCache.m_bIsLinked == false) // not linked // main file too large
                    {
                        msg = "";
                        FileNameAndLength tmp = pCurCache;
                        TaskDialog tmp2 = new TaskDialog("Educational File Size Limit Exceeded");
                        string bigMsg2 = string.Format("The host file exceeds the Educational file size limit of {0}MB (Host file is {1}MB).", 209715200UL / (1024 * 1024), tmp.m_dwFileSize / (double)(1024.0 * 1024.0));
                        TaskDialog.Show("Educational File Size Limit Exceeded", bigMsg2);
                        // The TaskDialog created just above is never shown; the static
                        // TaskDialog.Show call is what displays this message.
                        return false;
                    }
                    else // linked only too large
                    {
                        // Oversized links are collected into one message, one line per file, and
                        // shown together after the loop.
                        someTooLarge = true;
                        msg = msg + string.Format("\n{0} ({1}MB)", pCurCache.m_sFileName, (fileSize / (double)(1024.0 * 1024.0)));
                        // The flag is applied through the file name's hash, so it reaches only a
                        // registry entry whose id equals that hash. Setting it to true also
                        // disables sync.
                        SetTooLargeToSync(pCurCache.m_sFileName, true);
                    }
                }
            }

            if (someTooLarge)
            {
                TaskDialog tmp2 = new TaskDialog("Educational File Size Limit Exceeded");
                string bigMsg = string.Format("Some files exceed the Educational file size limit of {0}MB and cannot not be synced:{1}", 209715200UL / (1024 * 1024), msg);
                TaskDialog.Show("Educational File Size Limit Exceeded", bigMsg);
            }
        }
        // True is returned when the check is skipped, when nothing is over the limit, and when
        // only linked files were over it.
        return true;
    }

    /// <summary>
    /// Resets the size flag on every record of every document, but leaves each record's sync flag
    /// as it is.
    /// </summary>
    public void ClearTooLargeToSync()
    {
        foreach (Queue<DocumentInfo> queue in m_pLinkFileManager.m_ActiveDocumentHash.Values)
        {
            foreach (DocumentInfo pDocInfo in queue)
            {
                pDocInfo.m_bTooLargeToSync = false;
            }
        }
    }

    /// <summary>
    /// Reports the first instance's size flag. An unknown name or an empty queue returns false.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsTooLargeToSync(string pLinkName)
    {
        uint dwDocumentId = (uint)pLinkName.GetHashCode();

        if (!m_pLinkFileManager.m_ActiveDocumentHash.ContainsKey(dwDocumentId))
        {
            return false;
        }

        Queue<DocumentInfo> pQueue = (Queue<DocumentInfo>)m_pLinkFileManager.m_ActiveDocumentHash[dwDocumentId];

        if (pQueue.Count == 0)
        {
            return false;
        }

        return pQueue.Peek().m_bTooLargeToSync;
    }

    /// <summary>
    /// Flags every instance of the named file. A true value also forces m_bAllowSync off, while a
    /// false value leaves m_bAllowSync unchanged.
    /// </summary>
    public void SetTooLargeToSync(string pLinkName, [MarshalAs(UnmanagedType.U1)] bool bTooLarge)
    {
        uint dwDocumentId = (uint)pLinkName.GetHashCode();

        if (m_pLinkFileManager.m_ActiveDocumentHash.ContainsKey(dwDocumentId))
        {
            Queue<DocumentInfo> pQueue = (Queue<DocumentInfo>)m_pLinkFileManager.m_ActiveDocumentHash[dwDocumentId];

            foreach (DocumentInfo pDocInfo in pQueue)
            {
                pDocInfo.m_bTooLargeToSync = bTooLarge;
                if (bTooLarge)
                {
                    pDocInfo.m_bAllowSync = false;
                }
            }
        }
    }
    
    /// <summary>
    /// Maps a uint document id to a Queue&lt;DocumentInfo&gt; holding one record for each
    /// registered instance of that document.
    /// </summary>
    public Hashtable m_ActiveDocumentHash;
    /// <summary>
    /// Maps a hashed name to the view name chosen for it in the link form. Unlike
    /// m_ActiveDocumentHash, entries here can exist for names that have no registered record.
    /// </summary>
    public Hashtable m_LinkFormSelectedViewOfDoc; 


    
    //Revit application pointer
    private UIApplication m_pUIApp;

    //Static database handle
    private static LinkFileManager m_pLinkFileManager = null;

    //Total link count
    private int m_dwLinkCount;

#region APIUtilsFunctions

    /// <summary>
    /// Files a record under its document id. It returns true only when the id was new; for a known
    /// id it appends to the existing queue and returns false.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public bool InsertEntry(DocumentInfo pDoc)
    {
        if (m_pLinkFileManager.m_ActiveDocumentHash.ContainsKey(pDoc.m_dwDocumentId))
        {
            Queue<DocumentInfo> pQueue = (Queue<DocumentInfo>)m_pLinkFileManager.m_ActiveDocumentHash[pDoc.m_dwDocumentId];
 
            // If the key is present but holds null, the record is not stored, and the method still
            // returns false.
            if (pQueue != null)
            {
                pQueue.Enqueue(pDoc); 
            }

            return false;
        }

        Queue<DocumentInfo> pDocumentQueue = new Queue<DocumentInfo>();
        pDocumentQueue.Enqueue(pDoc);
        
        // Hashtable.Add throws on a duplicate key, so the ContainsKey check above is what keeps
        // repeated ids from failing here.
        m_pLinkFileManager.m_ActiveDocumentHash.Add(pDoc.m_dwDocumentId, pDocumentQueue);

        return true; 
    }

    /// <summary>
    /// Drops a document id together with every instance queued under it. The method returns true
    /// only when the id was present.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public bool RemoveEntry(uint dwDocumentId)
    {
        if (m_pLinkFileManager.m_ActiveDocumentHash.ContainsKey(dwDocumentId))
        {
             m_pLinkFileManager.m_ActiveDocumentHash.Remove(dwDocumentId);
             return true; 
        }
        return false;
    }
#endregion

}
