/*
 * Navisworks add-in that exports the open document to an external process through a communicator.
 * Execute reads the options, launches that process when none is running, connects, and hooks
 * Application.Idle. Application_Idle then runs as a two-state machine. In state None it builds a
 * DocumentTree, turns it into the mGeometryDocumentNodes work list (composite groups, split .vue
 * partitions and point-cloud blocks) and sends the setup commands. In SendingGemoetry it sends the
 * selection tree and every work item in one blocking loop, then finishes the session. Static
 * fields share the tree, progress, document id and offset, and a cancel, failure or disconnect
 * unhooks the handler.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Interop.ComApi;
using Adsk = Autodesk.Navisworks.Api.Interop.ComApi;
using Autodesk.Navisworks.Api.Plugins;
using System.Threading;
using Application = Autodesk.Navisworks.Api.Application;
using Visibility = Autodesk.Navisworks.Api.Visibility;
using Point3D = Autodesk.Navisworks.Api.Point3D;

using VelneTo;
using Fuzor_Civil3D;

namespace Fuzor_Navisworks
{
    // The PluginAttribute presents this class as a Navisworks plugin.
    // It is initialized with the basic information required to identify and load the plugin.
    [Plugin("Fuzor_Navisworks.FuzorPlugin", "DALNEVO",
        ToolTip = "Fuzor Plugin - Allows synchronization of Navisworks data to Fuzor",
        DisplayName = "Fuzor Plugin")]

    // The AddInPluginAttribute specifies which Navisworks product the plugin supports.
    // The LargeIcon property defines an icon that is displayed in the Plugins tab of the ribbon.
    [AddInPlugin(AddInLocation.AddIn, LargeIcon = @"icons\FuzorLogo.png")]
    public class FuzorPlugin : AddInPlugin
    {


        /// <summary>
        /// Registry key path of the install started by the last interactive run. A batch sync shows
        /// no dialog, so it launches from this same key.
        /// </summary>
        public string m_FuzorSkuToLaunch = "";
        /// <summary>
        /// Kept across runs: its value is handed to each new SyncOptionsForm and passed by ref to
        /// GetFuzorLaunchSku. It starts at -1.
        /// </summary>
        public int m_FuzorSkuIndex = -1;
        /// <summary>
        /// These three options are reset to false at every Execute and are set only from the dialog
        /// callback, so a batch run syncs without saved views, lines or user-unit properties.
        /// </summary>
        public bool m_bProcessSavedViews = false;
        public bool m_bProcessLines = false;

        public bool m_bProcessPropertiesDisplayUserUnit = false;

        /// <summary>
        /// When true, Execute skips the options dialog and only launches the process from
        /// m_FuzorSkuToLaunch if none is running.
        /// </summary>
        public bool m_bIsBatchSync;

        /// <summary>
        /// Snapshot of one property value as a double plus a display string. Length, area, volume
        /// and angle values are re-read with their typed accessor and formatted by the matching
        /// FuzorMath helper.
        /// </summary>
        public class BimParamUnitEntry
        {
            private double m_dfValue;
            private string m_sConvertedValue;

            private VariantDataType m_eDataType;

            public BimParamUnitEntry(VariantData data)
            {
                m_eDataType = data.DataType;
                // ToAnyDouble and GetPreciseString give every data type a number and a string
                // first, and the switch below overwrites both only for the four unit types.
                Value = data.ToAnyDouble();
                m_sConvertedValue = FuzorMath.GetPreciseString(Value);

                //double9 and double1 types don't have any unit, so we just leave the m_sConvertedValue as is
                switch (m_eDataType)
                {
                    case VariantDataType.DoubleLength:
                        Value = data.ToDoubleLength();
                        m_sConvertedValue = FuzorMath.GetLengthString(Value);
                        break;
                    case VariantDataType.DoubleArea:
                        Value = data.ToDoubleArea();
                        m_sConvertedValue = FuzorMath.GetAreaString(Value);
                        break;
                    case VariantDataType.DoubleVolume:
                        Value = data.ToDoubleVolume();
                        m_sConvertedValue = FuzorMath.GetVolumeString(Value);
                        break;
                    case VariantDataType.DoubleAngle:
                        Value = data.ToDoubleAngle();
                        m_sConvertedValue = FuzorMath.GetAngleString(Value);
                        break;
                    default:
                        break;
                }
            }

            public double Value
            {
                get { return m_dfValue; }
                set { m_dfValue = value; }
            }
            /// <summary>
            /// Absolute tolerance of 0.0001 in the units of the stored value: 2.00005 matches 2.0,
            /// but 2.0002 does not.
            /// </summary>
            public bool IsSameDouble(double dfSource)
            {
                return Math.Abs(dfSource - Value) < 0.0001;
            }
            public string DisplayUnitString
            {
                get { return m_sConvertedValue; }
            }
        }

        /// <summary>
        /// Keyed by property name across the whole document and filled only when the user-unit
        /// option is on. The first value seen for a name is kept; later properties with the same
        /// name don't replace it.
        /// </summary>
        public Dictionary<string, BimParamUnitEntry> m_BimParamUnitLookup = new Dictionary<string, BimParamUnitEntry>();

        // The CanExecute method indicates whether the plugin command may be used at the moment.
        // It is common to check the Autodesk.Navisworks.Api.Application.ActiveDocument for null,
        // as most commands cannot run without an active document.
        public override CommandState CanExecute()
        {
            // Any state other than NotConnected disables the command, so a second sync can't start
            // while the Idle handler of a session still uses the communicator.
            if (mFuzorComm.mConnectState != ConnectState.NotConnected)
            {
                return new CommandState(false);
            }

            Document currentDocument = Application.MainDocument;
            if (currentDocument != null)
            {
                // Removing before adding keeps a single Gui_Closed subscription, even though
                // CanExecute runs repeatedly.
                Autodesk.Navisworks.Api.Application.Gui.Closed -= new EventHandler(Gui_Closed);
                Autodesk.Navisworks.Api.Application.Gui.Closed += new EventHandler(Gui_Closed);

                // A document without models can't be synced, matching the same check in Execute.
                if (currentDocument.Models.Count > 0)
                    return new CommandState(true);
            }
            return new CommandState(false);
        }
        
        /// <summary>
        /// On GUI shutdown this raises m_bApplicationClosing so IsEarlyExit reports true, and
        /// cancels the send-phase progress and drives it to 1. It then unhooks the Idle handler so
        /// no further sync steps run, and finally drops the queued commands.
        /// </summary>
        void Gui_Closed(object sender, EventArgs e)
        {
            try
            {
                // Cleanly terminate communication thread.
                if (mFuzorComm != null)
                {
                    m_bApplicationClosing = true;

                    if (FuzorModelCommand.mProgress != null)
                    {
                        FuzorModelCommand.mProgress.Cancel();
                        FuzorModelCommand.mProgress.Update(1);
                    }                    

                    Autodesk.Navisworks.Api.Application.Idle -= Application_Idle;
                    mFuzorComm.CancelPendingCommands();
                }
            }
            catch (Exception ex)
            {
                
            }
        }

        Stopwatch mIdleWatch = new Stopwatch();

        /// <summary>
        /// Progress for the setup phases. It is passed into DocumentTree, ended and restarted
        /// between phases by PopulateDocumentNodes, and set back to null once setup finishes or is
        /// cancelled.
        /// </summary>
        public static Progress mInitProgress = null;

        /// <summary>
        /// Always returns 0. The sync itself runs later in Application_Idle, which this method
        /// hooks only after the connection attempts have not ended in ConnectFailed.
        /// </summary>
        public override int Execute(params string[] parameters)
        {
            if (mFuzorComm.mConnectState != ConnectState.NotConnected)
            {
                return 0;
            }

            Document mainDocument = Autodesk.Navisworks.Api.Application.MainDocument;

            if ( mainDocument == null || mainDocument.Models.Count == 0 )
            {
                return 0;
            }

            // Clears model-command state left by a previous run before any option is read.
            FuzorModelCommand.Reset();
            m_bProcessSavedViews = false;
            m_bProcessLines = false;
            m_bProcessPropertiesDisplayUserUnit = false;

            if (!m_bIsBatchSync)
            {
                bool bCanceled = false;
                SyncOptionsForm optionsForm = null;

                try
                {
                    // The first callback reads the options and, when no target process is running,
                    // resolves a registry key and launches from it. A failed launch is thrown as
                    // NoFuzorLaunchException and handled by the catch around ShowDialog. The
                    // second callback only records cancellation.
                    optionsForm = new SyncOptionsForm(() => {
                        {
                            m_bProcessSavedViews = optionsForm.IsSavedViewChecked;
                            m_bProcessLines = optionsForm.IsLinesChecked;
                            m_bProcessPropertiesDisplayUserUnit = optionsForm.IsPropertiesShowUserUnit;

                            if (!IsFuzorRunning())
                            {
                                // m_FuzorSkuIndex is passed by ref, so GetFuzorLaunchSku can
                                // change it, and its value is what the next form receives.
                                string sLaunchSku = optionsForm.GetFuzorLaunchSku(ref m_FuzorSkuIndex);
                                if (!LaunchFuzor(sLaunchSku))
                                {
                                    throw new NoFuzorLaunchException();
                                }

                                // Recorded only after a successful launch; this is the key a later
                                // batch run reuses.
                                m_FuzorSkuToLaunch = sLaunchSku;
                            }
                        }
                    },  () => {
                        bCanceled = true;
                    }, m_FuzorSkuIndex);

                    optionsForm.ShowDialog();

                    if (bCanceled)
                    {
                        return 0;
                    }
                }
                catch (NoFuzorLaunchException no_exception)
                {
                    System.Windows.Forms.MessageBox.Show(Autodesk.Navisworks.Api.Application.Gui.MainWindow, "Could not find Fuzor installation!");
                    return 0;
                }
            }
            else
            {
                // Batch mode has no dialog: if the process isn't running, it is started from the
                // key kept from the last interactive launch.
                if (!IsFuzorRunning() && !LaunchFuzor(m_FuzorSkuToLaunch))
                {
                    System.Windows.Forms.MessageBox.Show(Autodesk.Navisworks.Api.Application.Gui.MainWindow, "Could not find Fuzor installation!");
                    return 0;
                }
            }

            mFuzorComm.ConnectToFuzor();

            // Only try to connect for 200 seconds.
            int nRetryCount = 0;
            // Each attempt waits one second on the UI thread. The loop also stops once the process
            // has exited, so it ends on success, on the process being gone, or after 200 failed
            // attempts.
            while (mFuzorComm.mConnectState == ConnectState.ConnectFailed
                && IsFuzorRunning()
                && nRetryCount < 200)
            {
                Thread.Sleep(1000);
                mFuzorComm.ConnectToFuzor();
                ++nRetryCount;
            }

            // connectTimer starts only after the blocking retries. The ConnectFailed branch of
            // Application_Idle keeps retrying until this timer passes 30 seconds.
            connectTimer = new Stopwatch();
            connectTimer.Start();

            if (mFuzorComm.mConnectState == ConnectState.ConnectFailed)
            {
                System.Windows.Forms.MessageBox.Show(Autodesk.Navisworks.Api.Application.Gui.MainWindow, "Failed to connect to Fuzor!\n" + mFuzorComm.mLastMessage);
                return 0;
            }


            // None makes the first connected idle tick run the setup branch.
            mSyncState = SyncState.None;

            // From here on all work happens in Application_Idle, which unhooks itself when the
            // sync ends, fails, is cancelled or loses its document.
            Autodesk.Navisworks.Api.Application.Idle += new EventHandler<EventArgs>(Application_Idle);

            mIdleWatch.Start();

            return 0;
        }

        private Stopwatch connectTimer;

        /// <summary>
        /// Origin offset in document units chosen during setup. The same value is sent in
        /// BookmarkCommand and written into the translation row of the document matrix.
        /// </summary>
        public static Vector mBookmarkOffset = new Vector(0, 0, 0, 1);

        /// <summary>
        /// Static so that the nested DocumentNodeInfo can call AddRef on it. It must exist before
        /// any DocumentNodeInfo is created, and it is disposed and nulled at the end of the send
        /// phase or by Reset.
        /// </summary>
        public static DocumentTree mDocumentTree = null;

        /// <summary>
        /// Result of UTF8StringHash32 on the tree's file name, set in PopulateDocumentNodes. It is
        /// passed to GenerateObjectId and FuzorSelectionTreeCommand.
        /// </summary>
        public static uint mDocumentId = 0;

        private static Stopwatch mTimeSinceLastDoEvents = null;
        /// <summary>
        /// Throttles Application.DoEvents to at most once per 100 ms, so loops can call this on
        /// every iteration; if called every 10 ms, messages are pumped on about every eleventh
        /// call. The stopwatch is created on first use and shared with DoEventsProgressCancel, so
        /// both methods reset the same window.
        /// </summary>
        public static void DoEvents()
        {
            if (mTimeSinceLastDoEvents == null)
            {
                mTimeSinceLastDoEvents = new System.Diagnostics.Stopwatch();
                mTimeSinceLastDoEvents.Start();
            }

            if (mTimeSinceLastDoEvents.ElapsedMilliseconds > 100)
            {
                System.Windows.Forms.Application.DoEvents();
                mTimeSinceLastDoEvents.Reset();
                mTimeSinceLastDoEvents.Start();
            }

            

        }

        /// <summary>
        /// True when the connection was never made or was lost, when the given progress (which may
        /// be null) is cancelled, or when the GUI is closing. Connected and ConnectFailed alone
        /// don't stop the work.
        /// </summary>
        public bool IsEarlyExit(Progress progress)
        {
            if (mFuzorComm.mConnectState == ConnectState.NotConnected || mFuzorComm.mConnectState == ConnectState.Disconnected)
            {
                return true;
            }
            if (progress != null && progress.IsCanceled)
            {
                return true;
            }

            return m_bApplicationClosing;
        }


        /// <summary>
        /// Data contract for the oriented box in the clipping-plane JSON. Box holds two corner
        /// points of three coordinates each, and Rotation holds three angles in degrees that
        /// ProcessSectioning applies about X, Y and Z by index.
        /// </summary>
        [DataContract]
        private class SectionBox
        {
            [DataMember]
            public string Type { get; set; }
            [DataMember]
            public int Version { get; set; }
            [DataMember]
            public double[][] Box { get; set; }
            [DataMember]
            public double[] Rotation { get; set; }
        }

        /// <summary>
        /// Top-level shape read from the active view's GetClippingPlanes string; of its members,
        /// only Enabled and OrientedBox are read here.
        /// </summary>
        [DataContract]
        private class ClipPlaneSet
        {
            [DataMember]
            public string Type { get; set; }
            [DataMember]
            public int Version { get; set; }
            [DataMember]
            public SectionBox OrientedBox { get; set; }
            [DataMember]
            public bool Enabled { get; set; }
        }

        /// <summary>
        /// Depth-first walk of the saved-view tree into a flat list. Folders recurse, and
        /// viewpoints are kept only when they are perspective; orthographic views, null viewpoints
        /// and other item kinds are dropped.
        /// </summary>
        private void ParseItem(SavedItem item, List<SavedViewpoint> viewpoints)
        {
            if (item == null)
            {
                return;
            }

            if (item is FolderItem)
            {
                foreach (SavedItem savedItem in ((FolderItem)item).Children)
                {
                    ParseItem(savedItem, viewpoints);
                }
            }
            else if (item is SavedViewpoint)
            {
                SavedViewpoint savedViewpoint = (SavedViewpoint)item;
                if (savedViewpoint.Viewpoint != null && savedViewpoint.Viewpoint.Projection == ViewpointProjection.Perspective)
                {
                    if (savedViewpoint.Viewpoint.HasTool && savedViewpoint.Guid == Guid.Empty)
                    {
                        // Fuzor can't handle open markups since it doen't know about their bookmarks.
                    }
                    else
                    {
                        viewpoints.Add(savedViewpoint);
                    }
                    
                }
            }
        }

        /// <summary>
        /// Flattens all saved viewpoints and sends them in one FuzorSavedViewCommand, in walk
        /// order. Nothing is sent when no viewpoint qualifies.
        /// </summary>
        public void ProcessSavedViews(SavedItemCollection savedViews)
        {
            if (savedViews == null)
            {
                return;
            }

            List<SavedViewpoint> viewpoints = new List<SavedViewpoint>();

            foreach (SavedItem item in savedViews)
            {
                ParseItem(item, viewpoints);
            }

            if (viewpoints.Count > 0)
            {
                FuzorSavedViewCommand command = new FuzorSavedViewCommand();

                foreach (SavedViewpoint savedViewpoint in viewpoints)
                {
                    FuzorSavedView savedView = new FuzorSavedView(savedViewpoint);
                    command.m_SavedViews.Add(savedView);
                }

                command.Send();
                
            }

        }

        /// <summary>
        /// Turns the active view's section box into one matrix: the diagonal holds half-extents in
        /// meters, then come rotations from the degree angles, then the box centre as the
        /// translation. A command is sent only when sectioning is enabled and an oriented box is
        /// present.
        /// </summary>
        public void ProcessSectioning(Document mainDocument)
        {
            var clippingPlanes = mainDocument.ActiveView.GetClippingPlanes();
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(clippingPlanes)))
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(ClipPlaneSet));
                ClipPlaneSet result = (ClipPlaneSet)serializer.ReadObject(stream);

                if (result != null && result.Enabled && result.OrientedBox != null)
                {
                    Matrix transform = Matrix.Identity;
                    // Example: corners (0,0,0) and (10,4,2) with DOCUNIT2METER 1 give diagonal 5,
                    // 2 and 1. With all angles 0 each rotation stays identity, and the translation
                    // row becomes (5, 2, 1).
                    transform.m00 = (result.OrientedBox.Box[1][0] - result.OrientedBox.Box[0][0])  * FuzorMath.DOCUNIT2METER * .5;
                    transform.m11 = (result.OrientedBox.Box[1][1] - result.OrientedBox.Box[0][1]) * FuzorMath.DOCUNIT2METER * .5;
                    transform.m22 = (result.OrientedBox.Box[1][2] - result.OrientedBox.Box[0][2]) * FuzorMath.DOCUNIT2METER * .5;

                    Matrix rotation1 = Matrix.Identity;
                    // Degrees are converted to radians with PI/180. Index 2 builds the rotation in
                    // the XY plane, index 1 in the XZ plane, and index 0 in the YZ plane.
                    rotation1.m00 = rotation1.m11 = Math.Cos(result.OrientedBox.Rotation[2] * (System.Math.PI / 180)); rotation1.m01 = Math.Sin(result.OrientedBox.Rotation[2] * (System.Math.PI / 180)); rotation1.m10 = -Math.Sin(result.OrientedBox.Rotation[2] * (System.Math.PI / 180));
                    


                    Matrix rotation2 = Matrix.Identity;
                    rotation2.m00 = rotation2.m22 = Math.Cos(result.OrientedBox.Rotation[1] * (System.Math.PI / 180)); rotation2.m02 = -Math.Sin(result.OrientedBox.Rotation[1] * (System.Math.PI / 180)); rotation2.m20 = Math.Sin(result.OrientedBox.Rotation[1] * (System.Math.PI / 180));


                    Matrix rotation3 = Matrix.Identity;
                    rotation3.m11 = rotation3.m22 = Math.Cos(result.OrientedBox.Rotation[0] * (System.Math.PI / 180)); rotation3.m12 = Math.Sin(result.OrientedBox.Rotation[0] * (System.Math.PI / 180)); rotation3.m21 = -Math.Sin(result.OrientedBox.Rotation[0] * (System.Math.PI / 180));


                    // Applied in the order scale, Z, Y, X through Matrix.Multiply. Reordering
                    // changes the result whenever more than one angle is non-zero.
                    transform = transform.Multiply(rotation1);
                    transform = transform.Multiply(rotation2);
                    transform = transform.Multiply(rotation3);

                    // Written after the products, so the rotations never touch it. Unlike the
                    // scaled diagonal, it stays in document units.
                    transform.m30 = (result.OrientedBox.Box[0][0] + result.OrientedBox.Box[1][0]) / 2;
                    transform.m31 = (result.OrientedBox.Box[0][1] + result.OrientedBox.Box[1][1]) / 2;
                    transform.m32 = (result.OrientedBox.Box[0][2] + result.OrientedBox.Box[1][2]) / 2;

                    SectionBoxCommand command = new SectionBoxCommand(transform);

                    command.Send();
                }
            }
        }

        /// <summary>
        /// Records unit-bearing property values of visible triangle geometry. A hidden item returns
        /// before recursing, so its whole subtree is skipped even when children are visible. Items
        /// without triangle geometry still recurse into their children.
        /// </summary>
        private void PopulateModelItemsHelper(Model model, ModelItem modelItem)
        {
            if (modelItem.IsHidden)
            {
                return;
            }

            if (modelItem.HasGeometry && modelItem.Geometry.PrimitiveTypes == PrimitiveTypes.Triangles)
            {
                foreach (PropertyCategory propertyCategory in modelItem.PropertyCategories)
                {
                    foreach (DataProperty dataProperty in propertyCategory.Properties)
                    {
                        if (dataProperty == null)
                        {
                            continue;
                        }
                        if (dataProperty.Value == null)
                        {
                            continue;
                        }
                        VariantDataType eVDType = dataProperty.Value.DataType;
                        // Only the four unit types get entries, since only they get a
                        // unit-formatted display string in BimParamUnitEntry.
                        if (eVDType == VariantDataType.DoubleLength ||
                            eVDType == VariantDataType.DoubleArea ||
                            eVDType == VariantDataType.DoubleVolume ||
                            eVDType == VariantDataType.DoubleAngle)
                        {
                            BimParamUnitEntry eEntry = null;
                            // First value wins per property name: later items with the same name
                            // keep the first entry.
                            if (!m_BimParamUnitLookup.TryGetValue(dataProperty.Name, out eEntry))
                            {
                                eEntry = new BimParamUnitEntry(dataProperty.Value);
                                m_BimParamUnitLookup.Add(dataProperty.Name, eEntry);
                            }
                           
                        }
                    }
                }
            }
            
            foreach (ModelItem child in modelItem.Children)
            {
                PopulateModelItemsHelper(model, child);
            }
        }

        /// <summary>
        /// Rebuilds m_BimParamUnitLookup from each model's root item. The lookup is cleared first,
        /// so a missing or empty active document leaves it empty, and an exception partway through
        /// keeps only the entries gathered so far.
        /// </summary>
        public void IteratePropertyCategoryDataPropertys()
        {
            m_BimParamUnitLookup.Clear();
            try
            {
                Document doc = Application.ActiveDocument;
                if (doc == null)
                    return;
                if (doc.IsClear)
                    return;

                foreach (Model model in doc.Models)
                {
                    PopulateModelItemsHelper(model, model.RootItem);
                }
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// Drives the whole sync from Navisworks idle ticks. It updates the communicator on each
        /// tick, then acts on the connection state and mSyncState. Setup runs once in None and
        /// switches to SendingGemoetry, and the next tick sends all geometry in one blocking loop
        /// and ends the session.
        /// </summary>
        void Application_Idle(object sender, EventArgs e)
        {
            Document mainDocument = Autodesk.Navisworks.Api.Application.MainDocument;

            // A closed document, or one without models, ends the session at once, whatever state
            // it was in.
            if (mainDocument == null || mainDocument.Models.Count == 0)
            {
                // Cleanly terminate communication thread.
                mFuzorComm.Close(true, null);
                mSyncState = SyncState.None;

                Autodesk.Navisworks.Api.Application.Idle -= Application_Idle;

                return;
            }

            mFuzorComm.Update(true);

            

            switch (mFuzorComm.mConnectState)
            {
                case ConnectState.Connected:
                    {
                        switch (mSyncState)
                        {
                            case SyncState.None:
                                {
                                    GC.Collect();
                                    GC.WaitForPendingFinalizers();

                                    mInitProgress = Autodesk.Navisworks.Api.Application.BeginProgress("Fuzor");
                                    mInitProgress.BeginSubOperation(1, "Preprocessing - Traversing files");
                                    // The static string-hash table is cleared at the start of each
                                    // session's setup.
                                    BIMParameter.sStringHashes.Clear();
                                    
                                    new VersionCommand().Send();

                                    new PreprocessingCommand().Send();

                                    mFuzorComm.Update(false);

                                    // Unit preferences and the document unit are set before the
                                    // tree is built and before any use of FuzorMath.DOCUNIT2METER
                                    // below.
                                    FuzorMath.ReadUnitPreferences();
                                    FuzorMath.SetUnit(mainDocument.Units);
                                    
                                    // Load lookup for display properties with user units.
                                    if (m_bProcessPropertiesDisplayUserUnit)
                                    {
                                        IteratePropertyCategoryDataPropertys();
                                    }


                                    // False means an empty tree or a cancelled preprocess.
                                    // HandleCancel then closes the progress, frees the state and
                                    // closes the connection.
                                    if (!PopulateDocumentNodes())
                                    {
                                        HandleCancel();
                                        return;
                                    }


                                    if (mInitProgress != null)
                                    {
                                        mInitProgress.Update(0.1);
                                    }


                                    Vector bookmarkOffset = new Vector(0, 0, 0, 1);
                                    BoundingBox3D bounds = mDocumentTree.GetBoundingBox();
                                    // A bounds diagonal under 4000 m after unit conversion uses
                                    // the bounds centre. Larger models use per-axis medians of the
                                    // node centres. With no geometry nodes, the offset stays at
                                    // the origin.
                                    if ((bounds.Size.Length * FuzorMath.DOCUNIT2METER) < 4000)
                                    {
                                        Point3D bookmarkOffsetPoint = bounds.Center;
                                        bookmarkOffset.x = bookmarkOffsetPoint.X;
                                        bookmarkOffset.y = bookmarkOffsetPoint.Y;
                                        bookmarkOffset.z = bookmarkOffsetPoint.Z;
                                    }
                                    else if (mGeometryDocumentNodes.Count > 0)
                                    {
                                        // For large bounds use the median center of the geometry document nodes.

                                        List<DocumentNodeInfo> sortedNodes = new List<DocumentNodeInfo>(mGeometryDocumentNodes);
                                        // Each axis is sorted separately, so the offset can mix
                                        // coordinates from different nodes. Index Count/2 picks
                                        // the middle of an odd count and the upper of the two
                                        // middles of an even count: 4 nodes give index 2. Unlike
                                        // the bounds centre, a few far-off nodes don't move a
                                        // median.
                                        sortedNodes.Sort(delegate (DocumentNodeInfo first, DocumentNodeInfo second)
                                        {
                                            return first.center.X < second.center.X ? -1 : first.center.X > second.center.X ? 1 : 0;
                                        });

                                        bookmarkOffset.x = sortedNodes[sortedNodes.Count / 2].center.X;

                                        sortedNodes.Sort(delegate (DocumentNodeInfo first, DocumentNodeInfo second)
                                        {
                                            return first.center.Y < second.center.Y ? -1 : first.center.Y > second.center.Y ? 1 : 0;
                                        });

                                        bookmarkOffset.y = sortedNodes[sortedNodes.Count / 2].center.Y;

                                        sortedNodes.Sort(delegate (DocumentNodeInfo first, DocumentNodeInfo second)
                                        {
                                            return first.center.Z < second.center.Z ? -1 : first.center.Z > second.center.Z ? 1 : 0;
                                        });

                                        bookmarkOffset.z = sortedNodes[sortedNodes.Count / 2].center.Z;
                                    }


                                    mBookmarkOffset = bookmarkOffset;

                                    
                                    // Cancel is checked between setup stages, so nothing more is
                                    // sent after the user cancels.
                                    if (mInitProgress != null && mInitProgress.IsCanceled)
                                    {
                                        HandleCancel();
                                        return;
                                    }

                                    // Only one document entry is added, named after the tree's
                                    // file name.
                                    DocumentOpenCommand docComm = new DocumentOpenCommand();
                                    Matrix docMatrix = Matrix.Identity;

                                    // Orientation is filled only for a single-model document; with
                                    // several models the rotation part stays identity and only the
                                    // offset is set. Columns 0, 1 and 2 take the right, north and
                                    // up vectors, each with a default when the model doesn't
                                    // define it.
                                    if (mainDocument.Models.Count == 1)
                                    {
                                        var m = mainDocument.Models[0];
                                        Autodesk.Navisworks.Api.UnitVector3D upvector;

                                        if (m.HasUpVector)
                                        {
                                            upvector = m.UpVector;
                                        }
                                        else
                                        {
                                            upvector = Autodesk.Navisworks.Api.UnitVector3D.UnitZ;
                                        }

                                        Autodesk.Navisworks.Api.UnitVector3D northvector;
                                        if (m.HasNorthVector)
                                        {
                                            northvector = m.NorthVector;
                                        }
                                        else
                                        {
                                            northvector = Autodesk.Navisworks.Api.UnitVector3D.UnitY;
                                        }

                                        Autodesk.Navisworks.Api.UnitVector3D rightvector;

                                        if (m.HasRightVector)
                                        {
                                            rightvector = m.RightVector;
                                        }
                                        else
                                        {
                                            Vector upv = new Vector(upvector.X, upvector.Y, upvector.Z, 1.0);
                                            Vector northv = new Vector(northvector.X, northvector.Y, northvector.Z, 1.0);
                                            Vector rightv = Vector.Cross(northv, upv);

                                            rightvector = new Autodesk.Navisworks.Api.UnitVector3D(rightv.x, rightv.y, rightv.z);

                                        }

                                        docMatrix.m00 = rightvector.X;
                                        docMatrix.m10 = rightvector.Y;
                                        docMatrix.m20 = rightvector.Z;

                                        docMatrix.m01 = northvector.X;
                                        docMatrix.m11 = northvector.Y;
                                        docMatrix.m21 = northvector.Z;

                                        docMatrix.m02 = upvector.X;
                                        docMatrix.m12 = upvector.Y;
                                        docMatrix.m22 = upvector.Z;
                                    }

                                    // Row 3 holds the translation, the same layout
                                    // ProcessSectioning uses for the section box.
                                    docMatrix.m30 = bookmarkOffset.x;
                                    docMatrix.m31 = bookmarkOffset.y;
                                    docMatrix.m32 = bookmarkOffset.z;

                                    FuzorDocumentData docData = new FuzorDocumentData(mDocumentTree.GetFilename(), docMatrix);
                                    docComm.AddDocument(docData);

                                    docComm.Send();
                                    

                                    if (mInitProgress != null && mInitProgress.IsCanceled)
                                    {
                                        HandleCancel();
                                        return;
                                    }

                                    // The north angle is always sent as 0; north reaches the
                                    // receiver only as column 1 of the document matrix.
                                    new BookmarkCommand(bookmarkOffset).Send();

                                    new NorthAngleCommand(0).Send();


                                    // Process saved views.
                                    if (m_bProcessSavedViews && mainDocument.SavedViewpoints != null)
                                    {
                                        // Runs only when the option was chosen. Saved views are
                                        // sent before the section box and before the start-sync
                                        // command.
                                        SavedItemCollection savedViews = mainDocument.SavedViewpoints.ToSavedItemCollection();
                                        ProcessSavedViews(savedViews);
                                    }

                                    // Process clipping planes.
                                    ProcessSectioning(mainDocument);

                                    // Start synchronizing.
                                    StartSyncCommand startSyncCommand = new StartSyncCommand(mGeometryDocumentNodes.Count);
                                    // The count sent is the number of work items. Items whose node
                                    // has no tree are included in it, but the send loop issues no
                                    // command for them.
                                    startSyncCommand.Send();

                                    // The state changes before the progress ends, so the next idle
                                    // tick enters the send branch.
                                    mSyncState = SyncState.SendingGemoetry;
                                    if (mInitProgress != null)
                                    {
                                        mInitProgress.Update(1);
                                        mInitProgress.EndSubOperation();
                                        Autodesk.Navisworks.Api.Application.EndProgress();
                                        mInitProgress = null;
                                    }
                                }
                                break;
                            case SyncState.SendingGemoetry:
                                // Sync document nodes.
                                {
                                    // The send phase uses its own progress, stored in
                                    // FuzorModelCommand.mProgress so that Gui_Closed can cancel
                                    // it.
                                    Progress progress = Application.BeginProgress("Fuzor");
                                    FuzorModelCommand.mProgress = progress;

                                    progress.BeginSubOperation(1, "Syncing to Fuzor");

                                    // send once
                                    SendNavisWorkSelectionTree();
                                    // The selection tree is sent before any geometry, while
                                    // mGeometryDocumentNodes is still full, because it assigns
                                    // object ids by walking that list.
                                    mFuzorComm.Update(true);


                                    // dfThroughputProgress is the fraction done. The reported copy
                                    // and elapsed time throttle Progress.Update to steps of at
                                    // least 0.001 that are more than 250 ms apart.
                                    int nTotalGeometryNodes = mGeometryDocumentNodes.Count;
                                    double dfThroughputProgress = 0;
                                    double dfThroughputReportedProgress = 0;
                                    long nThroughputElapsedMs = 0;
                                    Stopwatch stopwatch = Stopwatch.StartNew();
                                    Stopwatch gcWatch = Stopwatch.StartNew();


                                    // only for points clouds
                                    UInt64 lastPointCloudId = 0;
                                    // Carried from the first block of a point cloud to its later
                                    // blocks, and reset by any work item that isn't a point cloud.
                                    Matrix lastPointCloudMatrix = Matrix.Identity;

                                    // Runs the whole send in this single idle tick, stopping when
                                    // the list is empty, the connection is no longer Connected, or
                                    // the user cancels.
                                    while (mGeometryDocumentNodes.Count > 0 && mFuzorComm.mConnectState == ConnectState.Connected && progress.IsCanceled == false)
                                    {
                                        // The list was reversed after it was populated, so taking
                                        // from the end processes items in the order they were
                                        // found, and removing from the end shifts nothing. Example
                                        // with 4 items: the first taken has index 3, so dfScale =
                                        // (4 - 3) / 5 = 0.2; the last has index 0 and gives 0.8.
                                        DocumentNodeInfo info = mGeometryDocumentNodes[mGeometryDocumentNodes.Count - 1];

                                        int blockId = mGeometryDocumentNodes.Count - 1;


                                        mGeometryDocumentNodes.RemoveAt(mGeometryDocumentNodes.Count - 1);

                                        // The +1 in the denominator keeps dfScale and
                                        // dfThroughputProgress below 1, so only the Update(1)
                                        // after the loop marks completion.
                                        double dfScale = (double)(nTotalGeometryNodes - blockId) / (nTotalGeometryNodes + 1);

                                        if ((dfThroughputProgress - dfThroughputReportedProgress) >= 0.001 &&
                                            (stopwatch.ElapsedMilliseconds - nThroughputElapsedMs) > 250)
                                        {
                                            progress.Update(dfThroughputProgress);
                                            dfThroughputReportedProgress = dfThroughputProgress;
                                            nThroughputElapsedMs = stopwatch.ElapsedMilliseconds;
                                        }


                                        // A work item whose node has no tree sends nothing.
                                        if (info.documentNode.m_Tree != null)
                                        {
                                            bool isPointCloud = false;

                                            // A partition node decides its point-cloud status
                                            // itself; a node inside a partition asks that
                                            // partition.
                                            if (info.documentNode.m_bIsPartition)
                                            {
                                                isPointCloud = info.documentNode.IsPointCloud();
                                            }
                                            else if (info.documentNode.m_Partition != null)
                                            {
                                                isPointCloud = info.documentNode.m_Partition.IsPointCloud();
                                            }
                                            FuzorModelCommand modelCommand = new FuzorModelCommand(info.documentNode,
                                                                                                    info.subNodesList,
                                                                                                    this,
                                                                                                    dfThroughputProgress,
                                                                                                    dfScale,
                                                                                                    m_bProcessLines,
                                                                                                    isPointCloud,
                                                                                                    info.blockId,
                                                                                                    lastPointCloudId,
                                                                                                    lastPointCloudMatrix);

                                            // reset last point cloud id.
                                            if (!modelCommand.IsPointCloud())
                                            {
                                                lastPointCloudId = 0;
                                                lastPointCloudMatrix = Matrix.Identity;
                                            }
                                            
                                            dfThroughputProgress = (double)(nTotalGeometryNodes - mGeometryDocumentNodes.Count) / (nTotalGeometryNodes + 1);
                                            // only do for the first block of the point cloud sent.
                                            if (modelCommand.IsPointCloud() && info.blockId == 0)
                                            {
                                                lastPointCloudId = modelCommand.GetSymboldId();
                                                lastPointCloudMatrix = modelCommand.GetMatrixOffset();

                                                var ps = new PointCloudStartCommand(modelCommand.mObjectId, modelCommand.GetSymboldId());
                                                ps.Send();
                                            }

                                            modelCommand.Send();

                                            if (modelCommand.IsPointCloud() && info.isLastBlock)
                                            {
                                                new PointCloudEndCommand(modelCommand.mObjectId, modelCommand.GetSymboldId()).Send();
                                            }

                                            mFuzorComm.Update(false);

                                            // Each node is disposed in the tree as soon as its
                                            // command has been sent.
                                            mDocumentTree.DisposeNode(info.documentNode);
                                        }

                                        // A full collection runs at most once every 30 seconds
                                        // during the loop.
                                        if (gcWatch.ElapsedMilliseconds > 30000)
                                        {
                                            GC.Collect();
                                            GC.WaitForPendingFinalizers();
                                            gcWatch.Restart();
                                        }
                                    }
                                    stopwatch.Stop();

                                    // The tree is disposed here even when the loop stopped early,
                                    // so a cancelled or interrupted send can't continue from where
                                    // it stopped.
                                    mDocumentTree.Dispose();
                                    mDocumentTree = null;

                                    // On cancel, queued commands are dropped before the drain loop
                                    // below.
                                    if (progress.IsCanceled)
                                    {
                                        mFuzorComm.CancelPendingCommands();
                                    }

                                    // Waits for queued commands while keeping the UI responsive:
                                    // it sleeps 16 ms, updates the communicator, and pumps
                                    // messages.
                                    while (mFuzorComm.HasPendingCommands())
                                    {
                                        Thread.Sleep(16);
                                        mFuzorComm.Update(true);

                                        System.Windows.Forms.Application.DoEvents();
                                    }

                                    // Schedule stop sync.
                                    if (mFuzorComm.mConnectState == ConnectState.Connected)
                                    {
                                        // End the sync
                                        StopSyncCommand stopSyncCommand = new StopSyncCommand();
                                        // Finishing sequence: stop, save-ready(false), a new
                                        // "Finishing..." progress, another drain, a save-close in
                                        // batch mode, then stop and save-ready(true) again before
                                        // the connection is closed.
                                        stopSyncCommand.Send();

                                        SaveReadyCommand cmd = new SaveReadyCommand(false);
                                        cmd.Send();

                                        mFuzorComm.Update(true);

                                        progress.Update(1);
                                        progress.EndSubOperation();
                                        Autodesk.Navisworks.Api.Application.EndProgress();

                                        progress = Autodesk.Navisworks.Api.Application.BeginProgress("Fuzor");
                                        FuzorModelCommand.mProgress = progress;
                                        progress.BeginSubOperation(1, "Finishing...");

                                        while (mFuzorComm.HasPendingCommands())
                                        {
                                            Thread.Sleep(16);
                                            mFuzorComm.Update(true);

                                            System.Windows.Forms.Application.DoEvents();
                                        }

                                        if (mainDocument != null && mainDocument.Models.Count > 0)
                                        {
                                            Model firstModel = mainDocument.Models[0];
                                            if (batchPlugin != null)
                                            {
                                               
                                                // The output path is the batch SaveFileDirectory,
                                                // the first model's file name without its extension,
                                                // and .che; a first model named tower.nwd and a
                                                // directory out give out\tower.che.
                                                SaveCloseCommand closeCommand = new SaveCloseCommand(batchPlugin.SaveFileDirectory + "\\" + Path.GetFileNameWithoutExtension(firstModel.FileName) + ".che");
                                                closeCommand.Send();
                                            }
                                        }

                                        StopSyncCommand stopSyncCommand2 = new StopSyncCommand();
                                        stopSyncCommand2.Send();

                                        SaveReadyCommand cmd2 = new SaveReadyCommand(true);
                                        cmd2.Send();

                                        mFuzorComm.Close(true, progress);
                                    }
                                    // Runs whether or not the connection survived, so the progress
                                    // always closes and the state is reset.
                                    progress.Update(1);
                                    progress.EndSubOperation();
                                    Autodesk.Navisworks.Api.Application.EndProgress();

                                    Reset();

                                    Autodesk.Navisworks.Api.Application.Idle -= Application_Idle;

                                    GC.Collect();
                                    GC.WaitForPendingFinalizers();

                                    // In batch mode the next file starts only after this session
                                    // is torn down and the handler is unhooked.
                                    if (batchPlugin != null)
                                    {
                                        batchPlugin.StartNextFile();
                                    }
                                }
                                break;
                        }
                    }
                    break;
                case ConnectState.ConnectFailed:
                    // connectTimer is null only if Execute hasn't assigned it. Otherwise each idle
                    // tick retries until 30 seconds have passed since Execute finished its
                    // blocking attempts.
                    if (connectTimer == null)
                    {
                        System.Windows.Forms.MessageBox.Show(Autodesk.Navisworks.Api.Application.Gui.MainWindow, "Failed to connect to Fuzor!\n" + mFuzorComm.mLastMessage);

                        mFuzorComm.Close(false, null);
                        mSyncState = SyncState.None;

                        Autodesk.Navisworks.Api.Application.Idle -= Application_Idle;
                    } // give 30 seconds to connect before failing
                    else if (connectTimer.ElapsedMilliseconds > 30000)
                    {
                        System.Windows.Forms.MessageBox.Show(Autodesk.Navisworks.Api.Application.Gui.MainWindow, "Failed to connect to Fuzor!\n" + mFuzorComm.mLastMessage);

                        mFuzorComm.Close(false, null);
                        mSyncState = SyncState.None;

                        Autodesk.Navisworks.Api.Application.Idle -= Application_Idle;
                    }
                    else
                    {
                        mFuzorComm.ConnectToFuzor();
                    }
                    break;
                case ConnectState.Disconnected:
                    // Lost connection: report it, close without a progress, reset the state and
                    // unhook.
                    System.Windows.Forms.MessageBox.Show(Autodesk.Navisworks.Api.Application.Gui.MainWindow, "Lost connection to Fuzor.\n" + mFuzorComm.mLastMessage);
                    mFuzorComm.Close(false, null);
                    mSyncState = SyncState.None;

                    Autodesk.Navisworks.Api.Application.Idle -= Application_Idle;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Shared exit for a cancelled or failed setup. It closes the setup progress if one is
        /// open, frees the tree and work list, drops queued commands, closes the connection and
        /// unhooks the Idle handler.
        /// </summary>
        private void HandleCancel()
        {
            if (mInitProgress != null)
            {
                mInitProgress.Update(1);
                mInitProgress.EndSubOperation();
                Autodesk.Navisworks.Api.Application.EndProgress();
                mInitProgress = null;
            }

            Reset();

            mFuzorComm.CancelPendingCommands();

            mFuzorComm.Close(false, null);

            Autodesk.Navisworks.Api.Application.Idle -= Application_Idle;
        }

        /// <summary>
        /// Assigns object ids in the work list's current order and flags each item's node and all
        /// of its ancestors as used. It then serialises the used part of the tree and sends it. It
        /// must run before the send loop removes items, because only listed nodes get ids.
        /// </summary>
        private void SendNavisWorkSelectionTree()
        {
            // Running counter passed by ref to GenerateObjectId for every work item.
            UInt64 id = 0;

            foreach (DocumentNodeInfo geometryDocumentNode in mGeometryDocumentNodes)
            {
                DocumentNode documentNode = geometryDocumentNode.documentNode;
                documentNode.m_bUsedByFuzor = true;

                bool hasMultipleNodes = geometryDocumentNode.subNodesList != null && geometryDocumentNode.subNodesList.Count > 0;
                
                UInt64 fuzorId = FuzorModelCommand.GenerateObjectId(ref id, 
                    documentNode, 
                    geometryDocumentNode.subNodesList, 
                    documentNode.IsPointCloud(), 
                    mDocumentId);


                // A node split into several work items keeps object id 0 itself. Each split gets a
                // SubListSelTree entry holding its own id, the first sub node's display name, and
                // the nodes that lie between that sub node and the split node.
                if (hasMultipleNodes)
                {
                    documentNode.m_qwFuzorObjectId = 0;

                    // Create Sublist.
                    if (documentNode.m_SelTreeSubList == null)
                    {
                        documentNode.m_SelTreeSubList = new List<SubListSelTree>();
                    }

                    SubListSelTree subListSelTree = new SubListSelTree();
                    subListSelTree.m_qwFuzorObjectId = fuzorId;
                    
                    subListSelTree.SubListDisplayName = geometryDocumentNode.subNodesList[0].DisplayName;
                    var firstSubNode = geometryDocumentNode.subNodesList[0];

                    // Find parent nodes between the first sub node & documentNode.
                    if (firstSubNode != null)
                    {
                        // Walks upward from the first sub node's parent and stops at the split
                        // node or at the root; reversing puts the chain in top-down order.
                        // Example: sub node S under P2 under P1 under D gives [P2, P1], reversed
                        // to [P1, P2].
                        for (DocumentNode subParent = firstSubNode.m_Parent; subParent != null && subParent != documentNode; subParent = subParent.m_Parent)
                        {
                            if (subParent != firstSubNode)
                            {
                                subListSelTree.m_NodesBetweenSubNodeAndParent.Add(subParent);
                            }
                        }

                        if (subListSelTree.m_NodesBetweenSubNodeAndParent.Count > 0)
                        {
                            subListSelTree.m_NodesBetweenSubNodeAndParent.Reverse();
                        }
                    }

                    documentNode.m_SelTreeSubList.Add(subListSelTree);
                }
                else
                {
                    documentNode.m_qwFuzorObjectId = fuzorId;
                }
                
                // Marking every ancestor keeps the path from the root to each listed node in the
                // serialised tree, because SerializeSelectionTree stops at the first unused node.
                for (DocumentNode parentNode = geometryDocumentNode.documentNode.m_Parent; parentNode != null; parentNode = parentNode.m_Parent)
                {
                    parentNode.m_bUsedByFuzor = true;
                }
            }

            List<FuzorSelectionSerializeNode> serializeBuffer = new List<FuzorSelectionSerializeNode>();
            SerializeSelectionTree(mDocumentTree.GetRoot(), false, serializeBuffer, 0, null);
            new FuzorSelectionTreeCommand(serializeBuffer, mDocumentId).Send();
        }

        /// <summary>
        /// Writes one debug line, indented one space per level, with the object id in hex. For
        /// level 2 and id 255 the line reads "  mesg name obj:FF u:True c:3 uid:7" when the node is
        /// used, has 3 children and has unique id 7.
        /// </summary>
        private void WriteNode(string mesg, DocumentNode node, int level, StreamWriter outputFile)
        {
            for (int i = 0; i < level; ++i)
            {
                outputFile.Write(" ");
            }

            outputFile.WriteLine("{0} {1} obj:{2:X} u:{3} c:{4} uid:{5}",
                mesg, node.DisplayName, node.m_qwFuzorObjectId, node.m_bUsedByFuzor, node.m_Children.Count, node.m_dwUniqueId);

        }

        /// <summary>
        /// Same layout for entries without a DocumentNode; names that contain ")" are written
        /// without the "obj:" label.
        /// </summary>
        private void WriteNodeFake(string mesg, UInt64 qwFuzorObjectId, string DisplayName, int level, StreamWriter outputFile)
        {
            for (int i = 0; i < level; ++i)
            {
                outputFile.Write(" ");
            }

            if (DisplayName.Contains(")"))
            {
                outputFile.WriteLine("{0} {1} {2:X}", mesg, DisplayName, qwFuzorObjectId);
            }
            else
            {
                outputFile.WriteLine("{0} {1} obj:{2:X}", mesg, DisplayName, qwFuzorObjectId);
            }
             

        }

        // sorting logic based on the name of the display names. WARNING : this assume they follow a pattern
        // such as for example 9_end_wall-exterior-timber:253468 (Surface)
        private static int CompareByDisplayName(SubListSelTree pSubA, SubListSelTree pSubB)
        {
            // Null entries sort first. The key is the display name of the first intermediate node,
            // or else the sub list's own name, and a missing key also sorts first.
            if (pSubA == null)
            {
                if (pSubB == null) return 0;
                return -1;
            }

            if (pSubB == null)
            {
                return 1;
            }

            string pDisplayA = null;
            string pDisplayB = null;

            if (pSubA.m_NodesBetweenSubNodeAndParent != null && pSubA.m_NodesBetweenSubNodeAndParent.Count > 0)
            {
                DocumentNode pNode = pSubA.m_NodesBetweenSubNodeAndParent[0];
                if (pNode != null)
                {
                    if (pNode.DisplayName != null)
                    {
                        pDisplayA = pNode.DisplayName;
                    }
                }
            }

            if (pSubB.m_NodesBetweenSubNodeAndParent != null && pSubB.m_NodesBetweenSubNodeAndParent.Count > 0)
            {
                DocumentNode pNode = pSubB.m_NodesBetweenSubNodeAndParent[0];
                if (pNode != null)
                {
                    if (pNode.DisplayName != null)
                    {
                        pDisplayB = pNode.DisplayName;
                    }
                }
            }


            if (pDisplayA == null)
            {
                pDisplayA = pSubA.SubListDisplayName;
            }

            if (pDisplayB == null)
            {
                pDisplayB = pSubB.SubListDisplayName;
            }


            if (pDisplayA == null)
            {
                if (pDisplayB == null) return 0;
                return -1;
            }

            if (pDisplayB == null)
            {
                return 1;
            }


            // Shorter keys sort before longer ones, and equal lengths fall back to
            // string.CompareTo. So "9_wall" precedes "10_wall", although a plain string compare
            // would put "10" first.
            int nLengthDif = pDisplayA.Length.CompareTo(pDisplayB.Length);
            if (nLengthDif != 0) return nLengthDif;

            return pDisplayA.CompareTo(pDisplayB);
        }


        /// <summary>
        /// Pre-order flattening of the used nodes into a bracket list. Each used node adds its
        /// entry; then, for each sorted split, its intermediate nodes, its split entry and one ")";
        /// then its children; then a closing ")". An unused node returns before adding anything, so
        /// its whole subtree is left out. Example: used A with used child B and no splits gives A,
        /// B, ")", ")".
        /// </summary>
        private void SerializeSelectionTree(DocumentNode documentNode, bool isDwg, List<FuzorSelectionSerializeNode> pSerializeBuffer, int level, StreamWriter writer)
        {
            if (documentNode == null)
            {
                return;
            }

            if (documentNode.m_bUsedByFuzor)
            {
                pSerializeBuffer.Add(NewSerializationNode(documentNode, null));

                if (documentNode.m_SelTreeSubList != null)
                {
                    //splits
                    documentNode.m_SelTreeSubList.Sort(CompareByDisplayName);

                    FuzorSelectionSerializeNode pCloseListNode = new FuzorSelectionSerializeNode();
                    pCloseListNode.m_Node = null;
                    // One close-marker instance serves all the splits of this node; the buffer
                    // holds repeated references to it.
                    pCloseListNode.m_cMarker = ')';

                    for (int i = 0; i < documentNode.m_SelTreeSubList.Count; ++i)
                    {
                        SubListSelTree pSub = documentNode.m_SelTreeSubList[i];

                        for (int j = 0; j < pSub.m_NodesBetweenSubNodeAndParent.Count; ++j)
                        {
                            DocumentNode tNode = pSub.m_NodesBetweenSubNodeAndParent[j];
                            FuzorSelectionSerializeNode pNewNode = new FuzorSelectionSerializeNode();
                            // Intermediate nodes are added with the second argument 1 and have no
                            // close marker of their own.
                            pNewNode.m_Node = new FuzorSelectionTreeNode(tNode, 1);
                            pSerializeBuffer.Add(pNewNode);
                        }

                        FuzorSelectionSerializeNode psplitListItemNode = NewSerializationNode(documentNode, documentNode.m_SelTreeSubList[i]);

                        pSerializeBuffer.Add(psplitListItemNode);

                        // Close sub list nodes.
                        pSerializeBuffer.Add(pCloseListNode);
                    }
                }
            }
            else //not used by fuzor
            {
                return;
            }

            foreach (DocumentNode childNode in documentNode.m_Children)
            {
                if (childNode != null)
                {
                    SerializeSelectionTree(childNode, isDwg, pSerializeBuffer, level + 1, writer);
                }
            }

            // Close
            FuzorSelectionSerializeNode serializeNode = new FuzorSelectionSerializeNode();
            serializeNode.m_Node = null;
            serializeNode.m_cMarker = ')';

            pSerializeBuffer.Add(serializeNode);
        }

        /// <summary>
        /// Wraps a node in a serialisation entry; with a non-null split entry, the entry stands for
        /// that one split of the node.
        /// </summary>
        private FuzorSelectionSerializeNode NewSerializationNode(DocumentNode pNode, SubListSelTree a_SplitNodeOverride)
        {
            FuzorSelectionSerializeNode node = new FuzorSelectionSerializeNode();

            node.m_Node = new FuzorSelectionTreeNode(pNode, a_SplitNodeOverride);

            return node;
        }

        /// <summary>
        /// Clears static model-command state and releases the tree and work list. Afterwards
        /// mDocumentTree and mGeometryDocumentNodes are null until the next setup.
        /// </summary>
        private void Reset()
        {
            FuzorModelCommand.Reset();

            if (mDocumentTree != null)
            {
                mDocumentTree.Dispose();
                mDocumentTree = null;
            }

            mGeometryDocumentNodes = null;
        }

        /// <summary>
        /// True when any local process has the name checked here, whichever install started it.
        /// </summary>
        private bool IsFuzorRunning()
        {
            Process[] processes = Process.GetProcessesByName("fuzor");

            if (processes.Length == 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads InstallLocation from the given full registry key path and starts the executable
        /// whose name is appended directly to it, so the stored folder needs a trailing separator.
        /// Batch runs pass the NavisBatch argument. Returns false when the key or value is missing
        /// or empty, or when reading or starting throws.
        /// </summary>
        private bool LaunchFuzor(string sLaunchFuzorSku)
        {
            try
            {
                string sFuzorLocation = (string)Registry.GetValue(sLaunchFuzorSku, "InstallLocation", "");

                if (sFuzorLocation != null && sFuzorLocation.Length > 0)
                {
                    sFuzorLocation += "Fuzor.exe";
                    Process fuzorProcess = null;
                    if (batchPlugin != null)
                    {
                        fuzorProcess = Process.Start(sFuzorLocation, "NavisBatch");
                    }
                    else
                    {
                        fuzorProcess = Process.Start(sFuzorLocation);
                    }
                    if (fuzorProcess != null)
                    {
                        return true;
                    }
                }
            }
            catch (System.Exception ex)
            {

            }

            return false;
        }

        /// <summary>
        /// Tries each key in SyncOptionsForm.fuzorRegistryEntries in order and stops at the first
        /// one that starts a process. Keys that are missing, empty or throw are skipped.
        /// </summary>
        private bool LaunchFuzor()
        {
            foreach (string sKey in SyncOptionsForm.fuzorRegistryEntries)
            {
                try
                {
                    string sFuzorLocation = (string)Registry.GetValue(sKey, "InstallLocation", "");

                    if (sFuzorLocation == null || sFuzorLocation.Length == 0)
                    {
                        continue;
                    }

                    sFuzorLocation += "Fuzor.exe";
                    Process fuzorProcess = null;
                    if (batchPlugin != null)
                    {
                        fuzorProcess = Process.Start(sFuzorLocation, "NavisBatch");
                    }
                    else
                    {
                        fuzorProcess = Process.Start(sFuzorLocation);
                    }
                    if (fuzorProcess != null)
                    {
                        return true;
                    }
                }
                catch(System.Exception ex)
                {
                    
                }
            }

            return false;
        }

        #region Document Tree

        /// <summary>
        /// Group of sub nodes that AppendCompositeDocumentNode sends together. bounds is the first
        /// member's box padded by a margin, and it doesn't grow as members join.
        /// </summary>
        private class DocumentNodeBucket
        {
            public List<DocumentNode> nodes;
            public BoundingBox3D bounds;
        };

        /// <summary>
        /// One unit of work for the send loop: the node to send, an optional copied list of sub
        /// nodes sent with it, the bounds centre taken at creation for the median offset, and
        /// point-cloud block data.
        /// </summary>
        private struct DocumentNodeInfo
        {
            public DocumentNodeInfo( DocumentNode documentNode, List<DocumentNode> subNodesList, UInt32 blockId = 0, bool isLastBlock = true)
            {
                BoundingBox3D bounds = documentNode.GetBoundingBox();
                center = bounds.Center;
                this.documentNode = documentNode;

                // Needs mDocumentTree to exist, since every work item calls AddRef on the tree for
                // its node.
                FuzorPlugin.mDocumentTree.AddRef(documentNode);

                if (subNodesList != null)
                {
                    // Copied because callers reuse and Clear their list after adding an item, as
                    // the chunking loops do.
                    this.subNodesList = new List<DocumentNode>( subNodesList );
                }
                else
                {
                    this.subNodesList = null;
                }
                this.blockId = blockId;
                this.isLastBlock = isLastBlock;
            }
            public DocumentNode documentNode;
            public List<DocumentNode> subNodesList;
            public Point3D center;
            public UInt32 blockId;
            public bool isLastBlock;
        }

        /// <summary>
        /// None runs setup on the next connected tick; SendingGemoetry runs the send phase.
        /// </summary>
        private enum SyncState
        {
            None = 0,
            SendingGemoetry = 1
        }

        /// <summary>
        /// Populate-phase progress: nodes handled so far, the tree's node count, and the next
        /// fraction at which to report.
        /// </summary>
        private int mPopulateDocumentNodeSoFar;
        private int mEstimatedPopulatedDocumentNodeCount;
        private SyncState mSyncState;
        private double mDfNewProgress;

        /// <summary>
        /// Work list, filled in traversal order during populate, reversed, and then consumed from
        /// its end by the send loop. It is null after Reset.
        /// </summary>
        private List<DocumentNodeInfo> mGeometryDocumentNodes;

        /// <summary>
        /// Non-null during batch runs, where it adds the launch argument, the save-close step and
        /// the start of the next file.
        /// </summary>
        FuzorBatchPlugin batchPlugin;

        /// <summary>
        /// Set by Gui_Closed and read by IsEarlyExit.
        /// </summary>
        private bool m_bApplicationClosing = false;
        public void SetFuzorBatchPlugin(FuzorBatchPlugin plugin)
        {
            batchPlugin = plugin;
        }

        private FuzorCommunicator mFuzorComm = FuzorCommunicator.Instance;

        /// <summary>
        /// Builds the document tree and the work list across three progress phases: tree traversal,
        /// node preprocessing, and a model phase left open for the rest of setup. Returns false for
        /// an empty tree or a cancel, and true otherwise, including when there is no document.
        /// </summary>
        private bool PopulateDocumentNodes()
        {
            Document mainDocument = Autodesk.Navisworks.Api.Application.MainDocument;

            if (mainDocument == null || mainDocument.Models.Count == 0)
            {
                return true;
            }

            mDocumentTree = new DocumentTree(mInitProgress, m_bProcessLines);

            if (mDocumentTree.GetRoot() == null || (mInitProgress != null && mInitProgress.IsCanceled))
            {
                return false;
            }
            
            
            if (mInitProgress != null)
            {
                mInitProgress.Update(1);
                mInitProgress.EndSubOperation();
                Autodesk.Navisworks.Api.Application.EndProgress();
                // Each phase ends the current progress and begins a new one, so the bar restarts
                // per phase.
                mInitProgress = Autodesk.Navisworks.Api.Application.BeginProgress("Fuzor");
                mInitProgress.BeginSubOperation(1, "Preprocessing Nodes");
            }

            // Set before any object id is generated, since GenerateObjectId takes it.
            mDocumentId = FuzorMath.UTF8StringHash32(mDocumentTree.GetFilename());

            mGeometryDocumentNodes = null;
            EstimateNumberDocumentNodes();
            PopulateDocumentNodesHelper(mDocumentTree.GetRoot(), false);
            

            if (mInitProgress != null)
            {
                mInitProgress.Update(1);
                if (mInitProgress.IsCanceled)
                {
                    return false;
                }
                mInitProgress.EndSubOperation();
                Autodesk.Navisworks.Api.Application.EndProgress();
                mInitProgress = Autodesk.Navisworks.Api.Application.BeginProgress("Fuzor");
                mInitProgress.BeginSubOperation(1, "Preprocessing Model");
                mInitProgress.Update(0.05);
            }
            

            GC.Collect();
            GC.WaitForPendingFinalizers();

            // Reversed so that the send loop, which takes from the end, handles items in the order
            // they were added; this puts point-cloud block 0 before block 1.
            mGeometryDocumentNodes.Reverse();

            return true;
        }

        /// <summary>
        /// Walks all descendants, but not the node itself, depth-first with an explicit stack
        /// instead of recursion. Geometry nodes with fragments are collected. Every non-null
        /// descendant pushed is counted into populate progress. Children pushed last are popped
        /// first.
        /// </summary>
        private List<DocumentNode> ProcessCompositeDocumentNode(DocumentNode documentNode)
        {
            List<DocumentNode> geometryDescendents = new List<DocumentNode>();
            int nCount = 0;
            Stack<DocumentNode> stack = new Stack<DocumentNode>();
            
            foreach (DocumentNode child in documentNode.m_Children)
            {
                if (child != null)
                {
                    stack.Push(child);
                    ++nCount;
                }
            }

            while (stack.Count != 0)
            {
                DocumentNode current = stack.Pop();

                if (current.m_eType == DocumentNodeType.Geometry && current.HasFragments())
                {
                    geometryDescendents.Add(current);
                }

                foreach (DocumentNode child in current.m_Children)
                {
                    if (child != null)
                    {
                        stack.Push(child);
                        ++nCount;
                    }
                }
            }

            IncrementPopulateDocumentNodeSoFar(nCount);

            return geometryDescendents;
        }

        /// <summary>
        /// Uses the tree's total node count as the progress denominator and pre-sizes the work list
        /// to it; the list can still grow past that size.
        /// </summary>
        private void EstimateNumberDocumentNodes()
        {
            mPopulateDocumentNodeSoFar = 0;
            mEstimatedPopulatedDocumentNodeCount = mDocumentTree.GetNodeCount();
            mDfNewProgress = 0;

            mGeometryDocumentNodes = new List<DocumentNodeInfo>(mEstimatedPopulatedDocumentNodeCount);
        }

        /// <summary>
        /// Reports only when the fraction reaches the stored threshold, then sets the threshold
        /// 0.001 higher: with 1000 nodes, a report at 500 moves the next one to 501. The first call
        /// always reports because the threshold starts at 0. Nothing is reported once the progress
        /// is cancelled or when there are no nodes to count.
        /// </summary>
        private void UpdateDocumentNodeProgress()
        {
            if (mInitProgress != null && mEstimatedPopulatedDocumentNodeCount > 0)
            {
                if (mInitProgress.IsCanceled)
                {
                    return;
                }

                double newProgress = (double)mPopulateDocumentNodeSoFar / mEstimatedPopulatedDocumentNodeCount;
                if (newProgress >= mDfNewProgress || mDfNewProgress == 0)
                {
                    mInitProgress.Update(newProgress);
                    mDfNewProgress = newProgress + .001;
                }
            }
        }

        private void IncrementPopulateDocumentNodeSoFar(int increment)
        {
            mPopulateDocumentNodeSoFar += increment;
            UpdateDocumentNodeProgress();
        }

        /// <summary>
        /// Same 100 ms throttle as DoEvents, sharing its stopwatch, but it also pushes populate
        /// progress in the same pump.
        /// </summary>
        private void DoEventsProgressCancel()
        {
            if (mTimeSinceLastDoEvents == null)
            {
                mTimeSinceLastDoEvents = new System.Diagnostics.Stopwatch();
                mTimeSinceLastDoEvents.Start();
            }

            if (mTimeSinceLastDoEvents.ElapsedMilliseconds > 100)
            {
                System.Windows.Forms.Application.DoEvents();

                UpdateDocumentNodeProgress();
                mTimeSinceLastDoEvents.Reset();
                mTimeSinceLastDoEvents.Start();
            }
        }

        /// <summary>
        /// Sends a composite node as spatial groups of its geometry descendants. They are sorted by
        /// bounding-box surface area, largest first and boxes without area last. Each then joins
        /// the first bucket whose padded box intersects its own and has a larger volume, or opens a
        /// new bucket. Each bucket becomes one or more work items.
        /// </summary>
        private void AppendCompositeDocumentNode(DocumentNode documentNode)
        {
            List<DocumentNode> subDocumentNodes = ProcessCompositeDocumentNode(documentNode);
            subDocumentNodes.Sort(
                delegate (DocumentNode node1, DocumentNode node2)
                {
                    BoundingBox3D bounds1 = node1.GetBoundingBox();
                    BoundingBox3D bounds2 = node2.GetBoundingBox();
                    bool hasSurfaceArea1 = bounds1.HasSurfaceArea;
                    bool hasSurfaceArea2 = bounds2.HasSurfaceArea;
                    if (!hasSurfaceArea1 && !hasSurfaceArea2)
                    {
                        return 0;
                    }
                    if (!hasSurfaceArea1)
                    {
                        return 1;
                    }
                    if (!hasSurfaceArea2)
                    {
                        return -1;
                    }

                    double surfaceArea1 = bounds1.SurfaceArea;
                    double surfaceArea2 = bounds2.SurfaceArea;

                    if (surfaceArea1 == surfaceArea2)
                    {
                        return 0;
                    }
                    else if (surfaceArea1 < surfaceArea2)
                    {
                        return 1;
                    }
                    else
                    {
                        return -1;
                    }
                }
                );

            List<DocumentNodeBucket> buckets = new List<DocumentNodeBucket>();

            // Padding of 0.125 m in document units: with DOCUNIT2METER at 0.001 it is 125 units.
            double epsilon = .125 / FuzorMath.DOCUNIT2METER;
            foreach (DocumentNode subDocumentNode in subDocumentNodes)
            {
                // Descendants without primitives are left out of all buckets.
                if (subDocumentNode.GetPrimitiveCount() == 0)
                {
                    continue;
                }

                BoundingBox3D bounds = subDocumentNode.GetBoundingBox();

                bool inserted = false;
                foreach (DocumentNodeBucket docBucket in buckets)
                {
                    // A bucket's box is fixed when the bucket is created, so a node joins only if
                    // it touches that padded box and is smaller. Sorting largest first makes the
                    // early, large nodes the bucket seeds.
                    if (docBucket.bounds.Intersects(bounds) && docBucket.bounds.Volume > bounds.Volume)
                    {
                        docBucket.nodes.Add(subDocumentNode);
                        inserted = true;
                        break;
                    }
                }

                if (!inserted)
                {
                    DocumentNodeBucket newDocBucket = new DocumentNodeBucket();
                    newDocBucket.nodes = new List<DocumentNode>();
                    newDocBucket.nodes.Add(subDocumentNode);


                    double minX = bounds.Min.X - epsilon;
                    double minY = bounds.Min.Y - epsilon;
                    double minZ = bounds.Min.Z - epsilon;

                    double maxX = bounds.Max.X + epsilon;
                    double maxY = bounds.Max.Y + epsilon;
                    double maxZ = bounds.Max.Z + epsilon;

                    newDocBucket.bounds = new BoundingBox3D(new Point3D(minX, minY, minZ), new Point3D(maxX, maxY, maxZ));

                    buckets.Add(newDocBucket);
                }
            }

            foreach (DocumentNodeBucket bucket in buckets)
            {
                AddDocumentNodeWithSubNodes(documentNode, bucket.nodes);
            }

            // Counts the composite node itself; ProcessCompositeDocumentNode already counted its
            // descendants.
            IncrementPopulateDocumentNodeSoFar(1);
        }

        /// <summary>
        /// Splits sub nodes into work items by a vertex budget, counting each primitive as three
        /// vertices. Under c_dwVertLimit the group is one item. Otherwise it is cut greedily in
        /// list order whenever the next node would pass c_dwSplitBy. With a split size of 300,
        /// nodes of 60, 50 and 70 primitives give [60], [50], [70], because 110 and 120 primitives
        /// exceed 100.
        /// </summary>
        private void AddDocumentNodeWithSubNodes(DocumentNode documentNode, List<DocumentNode> subDocumentNodes)
        {
            long primitiveCount = 0;
            foreach (DocumentNode subDocumentNode in subDocumentNodes)
            {
                primitiveCount += subDocumentNode.GetPrimitiveCount();
            }

            int ConcanatenatedVertexCount = 3; // tris

            // The comparison is strict, so a group of exactly c_dwVertLimit vertices goes to the
            // split branch, where a single node over the budget still forms its own item.
            if ((primitiveCount * ConcanatenatedVertexCount) < FuzorModelCommand.c_dwVertLimit)
            {
                mGeometryDocumentNodes.Add(new DocumentNodeInfo(documentNode, subDocumentNodes));
            }
            else
            {
                primitiveCount = 0;

                List<DocumentNode> geometry = new List<DocumentNode>();
                foreach (DocumentNode subDocumentNode in subDocumentNodes)
                {
                    if (geometry.Count > 0 &&
                        (((primitiveCount + subDocumentNode.GetPrimitiveCount()) * ConcanatenatedVertexCount) > FuzorModelCommand.c_dwSplitBy))
                    {
                        mGeometryDocumentNodes.Add(new DocumentNodeInfo(documentNode, geometry));
                        geometry.Clear();
                        primitiveCount = 0;
                    }
                    geometry.Add(subDocumentNode);
                    primitiveCount += subDocumentNode.GetPrimitiveCount();
                }
                if (geometry.Count > 0)
                {
                    mGeometryDocumentNodes.Add(new DocumentNodeInfo(documentNode, geometry));
                }
            }
        }

        /// <summary>
        /// Primitive limit for .vue partitions: a geometry at or above it is sent alone, and a
        /// group at or below it becomes one item.
        /// </summary>
        private const int maxVuePrimitives = 2048;

        /// <summary>
        /// Decides per node how the tree becomes work items. Geometry nodes with fragments become
        /// single items, and branches without geometry are only counted. .vue and point-cloud
        /// partitions go to their helpers, and other branches are either sent whole as a composite
        /// or descended into. isDwg stays true below a .dwg or .dgn partition.
        /// </summary>
        private void PopulateDocumentNodesHelper(DocumentNode documentNode, bool isDwg)
        {
            DoEventsProgressCancel();

            if (mInitProgress != null && mInitProgress.IsCanceled)
            {
                return;
            }

            // Geometry nodes are counted even without fragments, so progress still advances.
            if (documentNode.m_eType == DocumentNodeType.Geometry)
            {
                if (documentNode.HasFragments())
                {
                    mGeometryDocumentNodes.Add(new DocumentNodeInfo(documentNode, null));
                }

                IncrementPopulateDocumentNodeSoFar(1);
            }
            else if (documentNode.m_dwNumGeometryDescendents == 0)
            {
                IncrementPopulateDocumentNodeSoFar(1);
            }
            else
            {
                if (documentNode.m_bIsPartition)
                {
                    // The partition kind is chosen by lower-cased file extension, so .VUE and .vue
                    // are handled alike. A partition that is neither .vue nor a point cloud
                    // continues to the checks below.
                    String filename = documentNode.GetPartitionFilename().ToLowerInvariant();
                    if (filename.EndsWith(".vue"))
                    {
                        PopulateVueHelper(documentNode);
                        return;
                    }
                    else if (documentNode.IsPointCloud())
                    {
                        PopulatePointCloudHelper(documentNode);
                        return;
                    }
                }

                // nMinArea is the surface area of a one-foot cube expressed in document units; in
                // a metre document nMinDist is 0.3048 and nMinArea is about 0.557.
                double nMeters = 0.3048;
                double nMinDist = nMeters / FuzorMath.DOCUNIT2METER;
                double nMinArea = nMinDist * nMinDist * 3.0 * 2.0;   // Units of square feet.

                bool bValid = false;

                // A node that has other instances, or is itself an instance, is grouped whole.
                if (documentNode.m_dwNumOtherInstances > 0 ||
                    documentNode.m_FirstInstance != null)
                {
                    bValid = true;
                }
                else if (!documentNode.m_bIsLayer &&
                    !documentNode.m_bHasInstancedChild &&
                    documentNode.m_Children.Count > 0)
                {
                    // A non-layer node without an instanced child is grouped whole unless the
                    // first child with more than one geometry descendant has a box surface area of
                    // at least nMinArea. Only that first such child is checked.
                    bValid = true;
                    foreach (DocumentNode child in documentNode.m_Children)
                    {
                        if (child != null && child.m_dwNumGeometryDescendents > 1)
                        {
                            BoundingBox3D bounds = child.GetBoundingBox();
                            if (bounds.HasSurfaceArea && bounds.SurfaceArea >= nMinArea)
                            {
                                bValid = false;
                            }
                            break;
                        }
                    }
                }
                else if (documentNode.m_bIsLayer &&
                    !documentNode.m_bHasInstancedChild &&
                    documentNode.m_Children.Count > 0)
                {
                    // A layer without an instanced child is grouped whole only when every non-null
                    // child is a geometry node.
                    bValid = true;
                    foreach (DocumentNode child in documentNode.m_Children)
                    {
                        if (child != null && child.m_eType != DocumentNodeType.Geometry)
                        {
                            bValid = false;
                            break;
                        }
                    }
                }

                if (bValid)
                {
                    AppendCompositeDocumentNode(documentNode);
                }
                else
                {

                    // Inside a .dwg or .dgn partition, a layer with no sub-layers and no instanced
                    // child is grouped whole even when the checks above failed. Any other node
                    // descends into its children.
                    if (!isDwg && documentNode.m_bIsPartition)
                    {
                        String filename = documentNode.GetPartitionFilename().ToLowerInvariant();
                        if (filename.EndsWith(".dwg") || filename.EndsWith(".dgn"))
                        {
                            isDwg = true;
                        }
                    }

                    if (isDwg &&
                        documentNode.m_bIsLayer &&
                        !documentNode.m_bHasLayerChild &&
                        !documentNode.m_bHasInstancedChild)
                    {
                        AppendCompositeDocumentNode(documentNode);
                    }
                    else
                    {
                        foreach (DocumentNode child in documentNode.m_Children)
                        {
                            if (child != null)
                            {
                                PopulateDocumentNodesHelper(child, isDwg);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles a .vue partition. Each geometry with maxVuePrimitives or more primitives becomes
        /// its own item. The rest are split by kind, with triangles taking precedence over lines
        /// and lines over points, and each kind is divided spatially by HandleVueSegment. A
        /// geometry with none of the three flags gets no item.
        /// </summary>
        private void PopulateVueHelper(DocumentNode documentNode)
        {
            List<DocumentNode> geometryDescendents = documentNode.GetGeometryDescendents();

            List<DocumentNode> triangleSegment = new List<DocumentNode>();
            List<DocumentNode> lineSegment = new List<DocumentNode>();
            List<DocumentNode> pointSegment = new List<DocumentNode>();

            foreach (DocumentNode geometry in geometryDescendents)
            {
                if (geometry.GetPrimitiveCount() >= maxVuePrimitives)
                {
                    mGeometryDocumentNodes.Add(new DocumentNodeInfo(geometry, null));
                    IncrementPopulateDocumentNodeSoFar(1);
                    continue;
                }

                if (geometry.m_bHasTriangles)
                {
                    triangleSegment.Add(geometry);
                }
                else if (geometry.m_bHasLines)
                {
                    lineSegment.Add(geometry);
                }
                else if (geometry.m_bHasPoints)
                {
                    pointSegment.Add(geometry);
                }
            }

            HandleVueSegment(documentNode, triangleSegment);
            HandleVueSegment(documentNode, lineSegment);
            HandleVueSegment(documentNode, pointSegment);
        }

        /// <summary>
        /// Splits a list using a stack of (nodes, axis mask) pairs, where bits 1, 2 and 4 stand for
        /// X, Y and Z. An empty list is dropped, and a single node becomes its own item. A list
        /// within maxVuePrimitives becomes one item under the partition node, and a list with no
        /// axis left goes to AddDocumentNodeWithSubNodes. Otherwise the list is split at a median
        /// and both halves are pushed back with all axes.
        /// </summary>
        private void HandleVueSegment(DocumentNode originalNode, List<DocumentNode> nodeList)
        {
            Stack<System.Tuple<List<DocumentNode>, UInt32>> segments = new Stack<System.Tuple<List<DocumentNode>, UInt32>>();
            segments.Push(new System.Tuple<List<DocumentNode>, UInt32>(new List<DocumentNode>(nodeList), 0x7));

            while (segments.Count > 0)
            {
                System.Tuple<List<DocumentNode>, UInt32> tuple = segments.Pop();
                nodeList = tuple.Item1;

                if (nodeList.Count == 0)
                {
                    continue;
                }

                if (nodeList.Count == 1)
                {
                    mGeometryDocumentNodes.Add(new DocumentNodeInfo(nodeList[0], null));
                    IncrementPopulateDocumentNodeSoFar(1);
                    continue;
                }

                UInt32 mask = tuple.Item2;
                if (mask == 0)
                {
                    AddDocumentNodeWithSubNodes(originalNode, nodeList);
                    IncrementPopulateDocumentNodeSoFar(nodeList.Count);
                    continue;
                }

                int primitiveCount = 0;
                foreach (DocumentNode documentNode in nodeList)
                {
                    primitiveCount += documentNode.GetPrimitiveCount();
                }

                if (primitiveCount <= maxVuePrimitives)
                {
                    mGeometryDocumentNodes.Add(new DocumentNodeInfo(originalNode, nodeList));
                    IncrementPopulateDocumentNodeSoFar(nodeList.Count);
                    continue;
                }

                BoundingBox3D bounds = nodeList[0].GetBoundingBox();
                foreach (DocumentNode documentNode in nodeList)
                {
                    bounds = bounds.Extend(documentNode.GetBoundingBox());
                }

                double[] sizes = { bounds.Size.X, bounds.Size.Y, bounds.Size.Z };

                // With all axes allowed, the longest extent wins, with ties preferring X, then Y.
                // With a reduced mask, the larger of the remaining axes wins, with ties preferring
                // the lower index.
                int largest = -1;
                if (mask == 0x7)
                {
                    if (sizes[0] >= sizes[1] && sizes[0] >= sizes[2])
                    {
                        largest = 0;
                    }
                    else if (sizes[1] >= sizes[0] && sizes[1] >= sizes[2])
                    {
                        largest = 1;
                    }
                    else
                    {
                        largest = 2;
                    }
                }
                else
                {
                    List<int> candidates = new List<int>(2);
                    if ((mask & 0x1) > 0)
                    {
                        candidates.Add(0);
                    }

                    if ((mask & 0x2) > 0)
                    {
                        candidates.Add(1);
                    }

                    if ((mask & 0x4) > 0)
                    {
                        candidates.Add(2);
                    }

                    if (candidates.Count == 1)
                    {
                        largest = candidates[0];
                    }
                    else
                    {
                        if (sizes[candidates[0]] < sizes[candidates[1]])
                        {
                            largest = candidates[1];
                        }
                        else
                        {
                            largest = candidates[0];
                        }
                    }
                }


                // The split value is the middle of all min and max coordinates on the chosen axis:
                // index Count/2 of 2n values. Example: X spans [0,1], [2,3] and [4,5] give 0 to 5,
                // index 3, value 3; centres 0.5 and 2.5 go left and 4.5 goes right.
                List<double> milestones = new List<double>(nodeList.Count * 2);
                foreach (DocumentNode documentNode in nodeList)
                {
                    BoundingBox3D candidate = documentNode.GetBoundingBox();

                    milestones.Add(candidate.Min[largest]);
                    milestones.Add(candidate.Max[largest]);
                }

                milestones.Sort();
                double milestone = milestones[milestones.Count / 2];

                List<DocumentNode> segment1 = new List<DocumentNode>();
                List<DocumentNode> segment2 = new List<DocumentNode>();

                foreach (DocumentNode documentNode in nodeList)
                {
                    if (documentNode.GetBoundingBox().Center[largest] <= milestone)
                    {
                        segment1.Add(documentNode);
                    }
                    else
                    {
                        segment2.Add(documentNode);
                    }
                }

                // If every centre falls on one side, the axis can't separate the list, so the list
                // is retried with that axis cleared. After all three axes are cleared the mask is
                // 0, and the list is then chunked by vertex budget instead.
                if (segment1.Count == 0 || segment2.Count == 0)
                {
                    segments.Push(new System.Tuple<List<DocumentNode>, UInt32>(nodeList, mask & ~((UInt32)(1 << largest))));
                }
                else
                {
                    segments.Push(new System.Tuple<List<DocumentNode>, UInt32>(segment1, 0x7));
                    segments.Push(new System.Tuple<List<DocumentNode>, UInt32>(segment2, 0x7));
                }
            }
        }

        /// <summary>
        /// Sends a point-cloud partition as blocks of its geometry descendants, each with at most
        /// 1,000,000 primitives, numbered from 0, with only the last block marked isLastBlock.
        /// Under that total it is a single block 0. Descendants of 600k, 500k and 300k give block 0
        /// [600k] and block 1 [500k, 300k]. A single descendant above the limit forms a block
        /// alone.
        /// </summary>
        private void PopulatePointCloudHelper(DocumentNode documentNode)
        {
            List<DocumentNode> geometryDescendents = ProcessCompositeDocumentNode(documentNode);

            long triangleCount = 0;
            foreach (DocumentNode geomDescendent in geometryDescendents)
            {
                triangleCount += geomDescendent.GetPrimitiveCount();
            }

            if (triangleCount < 1000000)
            {
                mGeometryDocumentNodes.Add(new DocumentNodeInfo(documentNode, geometryDescendents));
            }
            else
            {
                UInt32 blockId = 0;
                triangleCount = 0;

                List<DocumentNode> geometry = new List<DocumentNode>();
                foreach (DocumentNode geomDescendent in geometryDescendents)
                {
                    if (geometry.Count > 0 &&
                        (triangleCount + geomDescendent.GetPrimitiveCount()) > 1000000)
                    {
                        mGeometryDocumentNodes.Add(new DocumentNodeInfo(documentNode, geometry, blockId++, false));
                        geometry.Clear();
                        triangleCount = 0;
                    }
                    geometry.Add(geomDescendent);
                    triangleCount += geomDescendent.GetPrimitiveCount();
                }

                if (geometry.Count > 0)
                {
                    mGeometryDocumentNodes.Add(new DocumentNodeInfo(documentNode, geometry, blockId++, true));
                }
            }

            // Counts the partition node itself; ProcessCompositeDocumentNode already counted its
            // descendants.
            IncrementPopulateDocumentNodeSoFar(1);
        }       

        #endregion
    }
}
