/*
 * Drives the add-in through a simulated Revit host and a viewer process, then checks the messages
 * the viewer receives and the tasks the add-in queues. Some tests launch from a ribbon button and
 * read the viewer's output after shutdown. Others build a session directly by reflection, call
 * private handlers such as OnDocumentChange and RunSync, and read the communicator's pending
 * commands. The add-in keeps its state in statics such as the task manager, link records, sync
 * flags, detail level and coordinates, so tests reset these in finally blocks. Elements are
 * identified by a 64-bit key made from the document title's hash and the element id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using VelneTo;
using Xunit;
using RevitApplication = Autodesk.Revit.ApplicationServices.Application;

namespace Fuzor.Tests
{
    /// <summary>
    /// Sharing the "Link" collection keeps any other test in it from running while these tests
    /// change the add-in's static state.
    /// </summary>
    [Collection("Link")]
    public class RevitLinkTests
    {
        /// <summary>
        /// The sample project sits four directories above the test output folder, under
        /// examples/Revit.
        /// </summary>
        private static readonly string House = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "examples", "Revit", "house.txt"));
        /// <summary>
        /// Lets the reflection helpers below reach private and public members, whether static or
        /// instance.
        /// </summary>
        private const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// Builds the id that viewer messages carry: the title hash in the high 32 bits and the
        /// element id in the low 32. For example, a title hash of 5 and an id of 7 give 5 &lt;&lt;
        /// 32 | 7 = 21474836487.
        /// </summary>
        private static ulong Key(Element element)
        {
            return (ulong)Hash(element.Document) << 32 | (uint)element.Id.IntegerValue;
        }

        /// <summary>
        /// A document's id in messages is its title's string hash reinterpreted as unsigned, so
        /// within one process a reloaded project with the same title gets the same value.
        /// </summary>
        private static uint Hash(Document doc)
        {
            return (uint)doc.Title.GetHashCode();
        }

        /// <summary>
        /// Looks the field up on the object's runtime type; for a static field the target only
        /// serves to find that type.
        /// </summary>
        private static T Get<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, Any).GetValue(target);
        }

        /// <summary>
        /// Invokes a method by name so that a private handler can be driven directly; the args must
        /// match its parameters in order.
        /// </summary>
        private static object Call(object target, string name, params object[] args)
        {
            return target.GetType().GetMethod(name, Any).Invoke(target, args);
        }

        /// <summary>
        /// LINQ First throws if nothing matches, so a missing sample element fails the test at
        /// once.
        /// </summary>
        private static T First<T>(Document doc, Func<T, bool> match) where T : Element
        {
            return new FilteredElementCollector(doc).OfType<T>().First(match);
        }

        /// <summary>
        /// A null element contributes an empty id list, so each call can describe just one kind of
        /// change.
        /// </summary>
        private static DocumentChangedEventArgs Change(Document doc, Element added, Element deleted, Element modified)
        {
            Func<Element, List<ElementId>> ids = e => e == null ? new List<ElementId>() : new List<ElementId> { e.Id };
            return new DocumentChangedEventArgs(doc, ids(added), ids(deleted), ids(modified));
        }

        /// <summary>
        /// Opens the project on a host, starts the add-in and launches it against the stand-in viewer,
        /// does the user's part and returns the viewer's messages after the first sync.
        /// </summary>
        private static List<string> AfterLaunch(Document project, Action<UIApplication, UIControlledApplication> user)
        {
            UIApplication uiApp = new UIApplication(new RevitApplication());
            uiApp.Application.OpenDocument(project);
            // Clearing the link records before and after the run keeps one test's documents from
            // carrying into the next.
            LinkFileManager.Cleanup();
            try
            {
                using (ViewerProcess viewer = new ViewerProcess())
                {
                    UIControlledApplication startup = new UIControlledApplication(uiApp);
                    FuzorApplication addIn = new FuzorApplication();
                    addIn.OnStartup(startup);
                    // The launch must come after OnStartup has built the ribbon. The user's steps
                    // then act on the connected viewer, and OnShutdown ends the session so that
                    // WaitForExit can return.
                    Assert.Equal(Result.Succeeded, RevitHost.Program.LaunchButton(startup).Click(uiApp));
                    user(uiApp, startup);
                    addIn.OnShutdown(startup);
                    List<string> lines = viewer.WaitForExit().Where(l => !l.StartsWith("viewer:")).ToList();
                    // Drops every line up to and including the first STOPBUSY, which closes the
                    // launch's own sync. If there is none, IndexOf gives -1 and Skip(0) keeps all
                    // lines.
                    return lines.Skip(lines.IndexOf("STOPBUSY id=0") + 1).ToList();
                }
            }
            finally
            {
                LinkFileManager.Cleanup();
            }
        }

        /// <summary>
        /// A session with no viewer, as after a launch: its messages wait in the link's queue, which
        /// Pending reads and the end drops.
        /// </summary>
        private static Command Session(UIApplication uiApp)
        {
            // A fresh static task manager drops any tasks left by a previous test; EndSession sets
            // it back to null.
            typeof(FuzorTaskManager).GetField("m_pTaskManager", Any).SetValue(null, new FuzorTaskManager());
            LinkFileManager.Cleanup();
            // StaticInit comes after Cleanup so that the link records are rebuilt from the
            // documents now open.
            LinkFileManager.StaticInit(uiApp);
            Command command = new Command();
            typeof(Command).GetField("m_uiapp", Any).SetValue(command, uiApp);
            Call(command, "InitCollections");
            // g_bAllowSync is turned on last, once the task manager and link records exist;
            // EndSession turns it off again.
            Module1.g_bAllowSync = true;
            return command;
        }

        private static void EndSession()
        {
            LinkFileManager.Cleanup();
            Module1.g_bAllowSync = false;
            typeof(FuzorTaskManager).GetField("m_pTaskManager", Any).SetValue(null, null);
            // Cancelling before ResetInstance leaves no command queued by this test for the next
            // test's communicator.
            Fuzor_Civil3D.FuzorCommunicator.Instance.CancelPendingCommands();
            Fuzor_Civil3D.FuzorCommunicator.ResetInstance();
        }

        private static List<FuzorCommand> Pending()
        {
            // The list is copied before CancelPendingCommands runs, so the result does not depend
            // on what the cancel does to the original. Each call returns only what was queued
            // since the previous call.
            List<FuzorCommand> pending = new List<FuzorCommand>(Get<List<FuzorCommand>>(Fuzor_Civil3D.FuzorCommunicator.Instance, "pendingCommands"));
            Fuzor_Civil3D.FuzorCommunicator.Instance.CancelPendingCommands();
            return pending;
        }

        /// <summary>
        /// What LinkFileCommand does before it shows the dialog, then the user's part on its controls.
        /// Returns the rows' texts.
        /// </summary>
        private static List<string> LinkFileDialog(UIApplication uiApp, Action<LinkFileForm, List<LinkComponent>> user)
        {
            LinkFileManager.StaticInit(uiApp);
            // The size check must pass for the dialog to open; the educational test shows that a
            // large link does not fail it, only a large host.
            Assert.True(LinkFileManager.Get().CheckEducationalSizes(uiApp));
            using (LinkFileForm form = new LinkFileForm(uiApp, false))
            {
                // The rows come from the form's private list so that the user's step can change
                // their controls before OK is pressed.
                List<LinkComponent> rows = Get<ArrayList>(form, "m_LinkComponentList").Cast<LinkComponent>().ToList();
                user(form, rows);
                // OnClick is protected on Control, so reflection invokes it to press OK the way a
                // user would, which stores the dialog's choices.
                typeof(Control).GetMethod("OnClick", Any).Invoke(Get<Button>(form, "m_OKButton"), new object[] { EventArgs.Empty });
                return rows.Select(r => r.m_pLinkFileText.Text).ToList();
            }
        }

        [Fact]
        public void MovedDeletedAndClosedElementsReachTheViewer()
        {
            Document house = RevitHost.Program.Load(House);
            Wall wall = First<Wall>(house, w => true);
            FamilyInstance door = First<FamilyInstance>(house, i => i.Name == "Door");
            Document garage = First<RevitLinkInstance>(house, l => true).GetLinkDocument();
            // Each change is followed by its own idle, and each idle syncs separately, which is
            // why the expected output has three passes bracketed by SETBUSY and STOPBUSY.
            List<string> lines = AfterLaunch(house, (uiApp, startup) =>
            {
                ElementTransformUtils.MoveElement(house, wall.Id, new XYZ(0, 5, 0));
                uiApp.Application.RaiseDocumentChanged(Change(house, null, null, wall));
                startup.RaiseIdling();
                house.Delete(door.Id);
                uiApp.Application.RaiseDocumentChanged(Change(house, null, door, null));
                startup.RaiseIdling();
                // Closing the host also closes its link, so DOCUMENTCLOSE lists two hashes, host
                // then link, before NEWSCENE.
                Assert.True(uiApp.Application.CloseDocument(house));
                startup.RaiseIdling();
            });
            Assert.Equal(new[]
            {
                "SETBUSY id=0", "SHADOWCACHEMESH id=" + Key(wall) + " vertices=24 triangles=12 params=0", "SAVEDVIEWS3D id=0 names=\"{3D}\"", "PARAMETERS id=" + Key(wall) + " count=1", "STOPBUSY id=0",
                "SETBUSY id=0", "MESHDELETE id=0 count=1 ids=" + Key(door), "SAVEDVIEWS3D id=0 names=\"{3D}\"", "STOPBUSY id=0",
                "SETBUSY id=0", "DOCUMENTCLOSE id=0 count=2 ids=" + Hash(house) + "," + Hash(garage), "STOPBUSY id=0", "NEWSCENE id=0",
            }, lines);
        }

        [Fact]
        public void ALaunchAfterTheViewerEndsOrTheProjectsCloseSendsTheProjectAgain()
        {
            Document house = RevitHost.Program.Load(House);
            Document garage = First<RevitLinkInstance>(house, l => true).GetLinkDocument();
            // These are the keys of the project's walls and family instances in collector order,
            // which the expected SHADOWCACHEMESH lines follow.
            List<ulong> meshes = new FilteredElementCollector(house).Where(e => e is Wall || e is FamilyInstance).Select(Key).ToList();
            Func<int, string> mesh = i => "SHADOWCACHEMESH id=" + meshes[i] + " vertices=24 triangles=12 params=0";
            // The full sync a launch sends: the document list with the link off, two material
            // messages interleaved with the three meshes, the views, and one PARAMETERS line per
            // mesh.
            string[] sync =
            {
                "DOCUMENTINFO id=0 documents=\"House.rvt\",\"Garage.rvt\"(link, off)", "SETBUSY id=0", "FuzorMaterial id=0 material=102 name=\"Brick\"", mesh(0), mesh(1),
                "FuzorMaterial id=0 material=103 name=\"Oak\"", mesh(2), "SAVEDVIEWS3D id=0 names=\"{3D}\"",
                "PARAMETERS id=" + meshes[0] + " count=1", "PARAMETERS id=" + meshes[1] + " count=1", "PARAMETERS id=" + meshes[2] + " count=1", "STOPBUSY id=0",
            };
            UIApplication uiApp = new UIApplication(new RevitApplication());
            uiApp.Application.OpenDocument(house);
            UIControlledApplication startup = new UIControlledApplication(uiApp);
            FuzorApplication addIn = new FuzorApplication();
            addIn.OnStartup(startup);
            PushButton launch = RevitHost.Program.LaunchButton(startup);
            LinkFileManager.Cleanup();
            try
            {
                using (ViewerProcess viewer = new ViewerProcess())
                {
                    Assert.Equal(Result.Succeeded, launch.Click(uiApp));
                    // The first viewer ends before anything else happens, and its output is not
                    // checked.
                    viewer.End();
                }
                // Idles until the launch button is enabled again, for at most 500 rounds of 10 ms,
                // about five seconds.
                for (int i = 0; i < 500 && !launch.Enabled; ++i)
                {
                    startup.RaiseIdling();
                    System.Threading.Thread.Sleep(10);
                }
                List<string> lines;
                using (ViewerProcess viewer = new ViewerProcess())
                {
                    Assert.Equal(Result.Succeeded, launch.Click(uiApp));
                    // All documents close, and with none open the command is unavailable; the
                    // project opens again and is launched.
                    Assert.True(uiApp.Application.CloseDocument(house));
                    Assert.Equal(Result.Cancelled, launch.Click(uiApp));
                    // A freshly loaded copy has the same title and element ids, so the same sync
                    // lines, keys included, are expected again.
                    uiApp.Application.OpenDocument(RevitHost.Program.Load(House));
                    Assert.Equal(Result.Succeeded, launch.Click(uiApp));
                    addIn.OnShutdown(startup);
                    lines = viewer.WaitForExit().Where(l => !l.StartsWith("viewer:")).ToList();
                }
                // No lines are skipped here: both syncs are compared in order, with the close,
                // NEWSCENE and an empty busy pair between them.
                Assert.Equal(sync.Concat(new[] { "SETBUSY id=0", "DOCUMENTCLOSE id=0 count=2 ids=" + Hash(house) + "," + Hash(garage), "STOPBUSY id=0", "NEWSCENE id=0",
                    "SETBUSY id=0", "STOPBUSY id=0" }).Concat(sync), lines);
            }
            finally
            {
                LinkFileManager.Cleanup();
            }
        }

        [Fact]
        public void LinkFileDialogListsTheDocumentsAndTurnsTheLinkOnAndOff()
        {
            Document house = RevitHost.Program.Load(House);
            Document garage = First<RevitLinkInstance>(house, l => true).GetLinkDocument();
            Element slab = First<Element>(garage, e => e.Name == "Slab");
            List<ulong> meshes = new FilteredElementCollector(house).Where(e => e is Wall || e is FamilyInstance).Select(Key).ToList();
            List<string> rows = null;
            ViewDetailLevel chosen = ViewDetailLevel.Undefined;
            List<string> lines = AfterLaunch(house, (uiApp, startup) =>
            {
                rows = LinkFileDialog(uiApp, (form, components) =>
                {
                    // Turning the link on in the first dialog makes the next idle send its
                    // documents; turning it off in the second makes the final idle send
                    // DOCUMENTCLEAN for it.
                    components.Single(r => r.m_pSyncCheckBox.m_sDocName == "Garage.rvt").m_pSyncCheckBox.Checked = true;
                    Get<System.Windows.Forms.ComboBox>(form, "m_DetailLevelCombo").SelectedIndex = 0;
                });
                startup.RaiseIdling();
                LinkFileDialog(uiApp, (form, components) =>
                {
                    components.Single(r => r.m_pSyncCheckBox.m_sDocName == "Garage.rvt").m_pSyncCheckBox.Checked = false;
                    // Combo index 2 selects Fine detail, which GetDetailLevel reports right after
                    // OK.
                    Get<System.Windows.Forms.ComboBox>(form, "m_DetailLevelCombo").SelectedIndex = 2;
                });
                chosen = Command.GetDetailLevel();
                startup.RaiseIdling();
            });
            // These rows come from the first dialog: the host, marked "(Host)", then the link.
            Assert.Equal(new[] { "(Host) House.rvt", "Garage.rvt" }, rows);
            Assert.Equal(ViewDetailLevel.Fine, chosen);
            string[] house3 = { "SHADOWCACHEMESH", "SHADOWCACHEMESH", "SHADOWCACHEMESH" };
            // Only each line's message name, cut at " id=", is compared here, so every line must
            // contain that text. The first pass has 4 PARAMETERS (3 project meshes plus the slab)
            // and the second has 3.
            Assert.Equal(new[] { "DOCUMENTINFO", "SETBUSY" }.Concat(house3).Concat(new[] { "FuzorMaterial", "SHADOWCACHEMESH", "SAVEDVIEWS3D", "PARAMETERS", "PARAMETERS", "PARAMETERS", "PARAMETERS", "STOPBUSY",
                "SETBUSY", "DOCUMENTCLEAN" }).Concat(house3).Concat(new[] { "SAVEDVIEWS3D", "PARAMETERS", "PARAMETERS", "PARAMETERS", "STOPBUSY" }), lines.Select(l => l.Substring(0, l.IndexOf(" id="))));
            // With the launch's own sync dropped, the first line is the document list sent again
            // with the link now on.
            Assert.Equal("DOCUMENTINFO id=0 documents=\"Garage.rvt\"(link)", lines[0]);
            // The project's elements go again each time, the link's only while it is on.
            Assert.Equal(meshes.Concat(new[] { Key(slab) }).Concat(meshes).Select(k => "SHADOWCACHEMESH id=" + k + " vertices=24 triangles=12 params=0"), lines.Where(l => l.StartsWith("SHADOWCACHEMESH")));
            // The link is cleaned out of the viewer by the hash of its document.
            Assert.Contains("DOCUMENTCLEAN id=0 document=" + Hash(garage), lines);
        }

        [Fact]
        public void EducationalEditionRefusesALargeHostAndTurnsOffALargeLink()
        {
            string folder = Path.Combine(Path.GetTempPath(), "fuzor-educational");
            Directory.CreateDirectory(folder);
            File.Copy(House, Path.Combine(folder, "house.txt"), true);
            // SetLength gives each file the wanted size without writing any data; 300L << 20 is
            // 314,572,800 bytes, which is reported as 300MB.
            Action<string, long> size = (name, bytes) => { using (FileStream f = File.Create(Path.Combine(folder, name))) { f.SetLength(bytes); } };
            size("House.rvt", 300L << 20);
            size("Garage.rvt", 1L << 20);
            // The project is loaded from the temp folder, so the .rvt files that are measured are
            // the ones sized here.
            Document house = RevitHost.Program.Load(Path.Combine(folder, "house.txt"));
            UIApplication uiApp = new UIApplication(new RevitApplication());
            uiApp.Application.OpenDocument(house);
            UIControlledApplication startup = new UIControlledApplication(uiApp);
            new FuzorApplication().OnStartup(startup);
            // Dialogs appear as console lines that begin with "host: TaskDialog", so output is
            // captured in a StringWriter and restored in finally.
            TextWriter console = Console.Out;
            StringWriter dialogs = new StringWriter();
            // The session creates the link records and task manager the buttons rely on;
            // educational mode is switched on only after it.
            Session(uiApp);
            Module1.g_bIsEducational = true;
            try
            {
                Console.SetOut(dialogs);
                PushButton links = (PushButton)startup.Panels[0].Items.First(i => i.Name == "FuzorLinkFiles");
                // A 300MB host is over the 200MB limit (209,715,200 bytes), so the link-files
                // command returns Cancelled and reports the host's size.
                Assert.Equal(Result.Cancelled, links.Click(uiApp));
                Assert.Contains("host: TaskDialog \"Educational File Size Limit Exceeded\": The host file exceeds the Educational file size limit of 200MB (Host file is 300MB).", dialogs.ToString());

                size("House.rvt", 1L << 20);
                size("Garage.rvt", 250L << 20);
                // The link is turned on first so that the dialog must be what turns it off.
                LinkFileManager.Get().SetStatus("Garage.rvt", true);
                List<LinkComponent> rows = null;
                LinkFileDialog(uiApp, (form, components) => rows = components);
                Assert.Contains("host: TaskDialog \"Educational File Size Limit Exceeded\": Some files exceed the Educational file size limit of 200MB and cannot not be synced: Garage.rvt (250MB)", dialogs.ToString());
                Assert.False(LinkFileManager.Get().GetStatus("Garage.rvt"));
                // Rows are host then link: the 250MB link's check box is disabled and unchecked,
                // while the host's stays enabled and checked.
                Assert.Equal(new[] { true, false }, rows.Select(r => r.m_pSyncCheckBox.Enabled));
                Assert.Equal(new[] { true, false }, rows.Select(r => r.m_pSyncCheckBox.Checked));
            }
            finally
            {
                Console.SetOut(console);
                Module1.g_bIsEducational = false;
                EndSession();
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void QrMarkersArePlacedAndLabelledWithTheirIds()
        {
            Document house = RevitHost.Program.Load(House);
            UIApplication uiApp = new UIApplication(new RevitApplication());
            uiApp.Application.OpenDocument(house);
            UIControlledApplication startup = new UIControlledApplication(uiApp);
            FuzorApplication addIn = new FuzorApplication();
            addIn.OnStartup(startup);
            PushButton qr = (PushButton)startup.Panels[0].Items.First(i => i.Name == "FuzorQR");
            // The runner loads a shadow copy of the add-in: the marker family goes beside it, as the
            // build puts it beside Fuzor.dll.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FuzorQR.rfa"), Path.Combine(Path.GetDirectoryName(typeof(HoloLensQRCommand).Assembly.Location), "FuzorQR.rfa"), true);
            // The query runs again on each call, so it sees markers placed after the lambda was
            // built.
            Func<List<FamilyInstance>> markers = () => new FilteredElementCollector(house).OfType<FamilyInstance>().Where(i => i.Name == "FuzorQR").ToList();

            // The user cancels the placement at once.
            Assert.Equal(Result.Succeeded, qr.Click(uiApp));
            // No placement point is queued, so the cancelled run still returns Succeeded and
            // leaves no marker.
            Assert.Empty(markers());

            // The second run places with the family that the first loaded.
            UIDocument.PlacementPoints.Enqueue(new XYZ(5, 2, 0));
            UIDocument.PlacementPoints.Enqueue(new XYZ(15, 2, 0));
            // Each queued point is used by one placement, giving one marker per point in queue
            // order.
            Assert.Equal(Result.Succeeded, qr.Click(uiApp));
            addIn.OnShutdown(startup);
            // The origins print as "5,2,0" and "15,2,0" because the points are whole-number
            // doubles.
            Assert.Equal(new[] { "5,2,0", "15,2,0" }, markers().Select(m => m.GetTransform().Origin.X + "," + m.GetTransform().Origin.Y + "," + m.GetTransform().Origin.Z));
            // Each marker's "QR Label" parameter holds "QR " followed by that marker's own element
            // id.
            Assert.Equal(markers().Select(m => "QR " + m.Id.IntegerValue), markers().Select(m => m.get_Parameter("QR Label").AsString()));
        }

        [Fact]
        public void ChangesAreRecordedByElementIdAndSyncedOnceAndDeletedLinksAreClosed()
        {
            // A minimal project: two instances of one desk type whose box uses the material Oak, a
            // 3D view, and two instances of the same linked document.
            Document site = new Document("Site.rvt", "Site.rvt");
            Material oak = site.Add(new Material("Oak", new Color(1, 2, 3)));
            FamilySymbol desk = site.Add(new FamilySymbol(site.Add(new Family("Desk", new Category(BuiltInCategory.OST_Furniture, "Furniture"))), "Desk"));
            desk.Geometry.Add(Solid.Box(XYZ.Zero, new XYZ(1, 1, 1), oak.Id));
            FamilyInstance a = site.Add(new FamilyInstance(desk, Transform.Identity));
            FamilyInstance b = site.Add(new FamilyInstance(desk, Transform.Identity));
            site.Add(new View3D("{3D}", new ViewOrientation3D(XYZ.Zero, XYZ.BasisZ, XYZ.BasisY)));
            Document annex = new Document("Annex.rvt", "Annex.rvt");
            RevitLinkInstance link1 = site.Add(new RevitLinkInstance(annex, Transform.Identity));
            RevitLinkInstance link2 = site.Add(new RevitLinkInstance(annex, Transform.Identity));
            UIApplication uiApp = new UIApplication(new RevitApplication());
            uiApp.Application.OpenDocument(site);
            Command command = Session(uiApp);
            try
            {
                // The first full sync runs and its tasks are discarded, so later Pending calls
                // hold only the results of changes.
                Call(command, "RunSync");
                Pending();
                // A type changed twice marks each of its instances once, under the element's id.
                Call(command, "OnDocumentChange", null, Change(site, null, null, desk));
                Call(command, "OnDocumentChange", null, Change(site, null, null, desk));
                // The hashtable is keyed by the instances' integer ids, and since keys are unique
                // the second change adds no entry.
                Assert.Equal(new[] { a.Id.IntegerValue, b.Id.IntegerValue }, Get<Hashtable>(command, "m_ChangedElementsHash").Keys.Cast<int>().OrderBy(k => k));
                command.SyncChanges();
                Assert.Equal(new[] { Key(a), Key(b) }, Pending().OfType<FuzorMeshUpdateTask>().Select(t => t.mObjectId));
                // The first SyncChanges used up the recorded changes, so a second call queues
                // nothing.
                command.SyncChanges();
                Assert.Empty(Pending());

                // A deleted link instance is found by its record; the link closes with its last one.
                site.Delete(link1.Id);
                Call(command, "OnDocumentChange", null, Change(site, null, link1, null));
                Assert.Empty(Pending().OfType<FuzorDocumentCloseTask>());
                // The annex entry holds one record per link instance, so after one deletion one
                // record is left and the document stays open.
                Assert.Single((Queue<DocumentInfo>)LinkFileManager.Get().m_ActiveDocumentHash[Hash(annex)]);
                site.Delete(link2.Id);
                Call(command, "OnDocumentChange", null, Change(site, null, link2, null));
                Assert.Equal(new[] { Hash(annex) }, Pending().OfType<FuzorDocumentCloseTask>().Single().m_pClosedDocumentQueue);
                Assert.False(LinkFileManager.Get().m_ActiveDocumentHash.ContainsKey(Hash(annex)));

                // Before the link records exist, new documents and links are not recorded.
                LinkFileManager.Cleanup();
                // Cleanup dropped every link record, and without them neither the created document
                // nor the added link yields an open task.
                Call(command, "OnDocumentCreated", null, new DocumentCreatedEventArgs(new Document("New.rvt", "")));
                Call(command, "OnDocumentChange", null, Change(site, site.Add(new RevitLinkInstance(annex, Transform.Identity)), null, null));
                Assert.Empty(Pending().OfType<FuzorDocumentOpenTask>());
            }
            finally
            {
                EndSession();
            }
        }

        [Fact]
        public void ACurtainWallIsSentWithEachOfItsPanelsOnceInEveryPass()
        {
            Document tower = new Document("Tower.rvt", "Tower.rvt");
            Wall wall = tower.Add(new Wall(tower.Add(new WallType("Storefront", WallKind.Curtain))));
            FamilySymbol glazed = tower.Add(new FamilySymbol(tower.Add(new Family("Glazed", new Category(BuiltInCategory.OST_CurtainWallPanels, "Curtain Panels"))), "Glazed"));
            glazed.Geometry.Add(Solid.Box(XYZ.Zero, new XYZ(1, 1, 1), ElementId.InvalidElementId));
            // The panel is hosted on the curtain wall and carries the only geometry here, a box of
            // 12 triangles.
            tower.Add(new FamilyInstance(glazed, Transform.Identity) { Host = wall });
            tower.Add(new View3D("{3D}", new ViewOrientation3D(XYZ.Zero, XYZ.BasisZ, XYZ.BasisY)));
            UIApplication uiApp = new UIApplication(new RevitApplication());
            uiApp.Application.OpenDocument(tower);
            Command command = Session(uiApp);
            try
            {
                // Single also requires exactly one mesh task for the wall in each pass.
                Func<int> indices = () => Pending().OfType<FuzorMeshUpdateTask>().Single(t => t.mObjectId == Key(wall)).m_pMeshTuple.m_Indices.Count;
                // The wall's mesh is its panel's box, 12 triangles, in the first pass and the next.
                Call(command, "RunSync");
                // 12 triangles times 3 indices gives 36; a panel added twice would give 72.
                Assert.Equal(36, indices());
                Call(command, "OnDocumentChange", null, Change(tower, null, null, wall));
                command.SyncChanges();
                Assert.Equal(36, indices());
            }
            finally
            {
                EndSession();
            }
        }

        [Fact]
        public void LinkFileDialogWritesItsChoicesUnderTheDocumentNameAndTheSyncReadsThem()
        {
            Document house = RevitHost.Program.Load(House);
            // The active location is rotated by 0.5, the angle expected once shared coordinates
            // are used.
            house.ActiveProjectLocation = house.Add(new ProjectLocation(new ProjectPosition(0, 0, 0, 0.5)));
            // The grid gives the sync a line to send, so an empty gridlines result shows that
            // lines are switched off.
            house.Add(new Grid("A", Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0))));
            UIApplication uiApp = new UIApplication(new RevitApplication());
            uiApp.Application.OpenDocument(house);
            Command command = Session(uiApp);
            Func<float> north = () =>
            {
                // The last north angle is reset to NaN before each check, and each check must then
                // queue exactly one sun angle task.
                typeof(Command).GetField("m_lastNorthAngle", Any).SetValue(command, double.NaN);
                Call(command, "CheckNorth", house);
                return Get<float>(Pending().OfType<FuzorSunAngleTask>().Single(), "m_fAngle");
            };
            try
            {
                LinkFileDialog(uiApp, (form, rows) =>
                {
                    // A row with a path: the view is still stored under the document's name.
                    rows[0].m_pDocPath = house.PathName;
                    rows[0].m_pViewListBox.SelectedIndex = 0;
                    rows[0].m_pByHostViewCheckBox.Checked = true;
                    // Coordinates index 1 selects the choice whose north angle reads 0 below, and
                    // detail index 1 selects Medium.
                    Get<System.Windows.Forms.ComboBox>(form, "m_ProjectCoordinatesCombo").SelectedIndex = 1;
                    Get<System.Windows.Forms.ComboBox>(form, "m_DetailLevelCombo").SelectedIndex = 1;
                    Get<CheckBox>(form, "m_SyncOverLines").Checked = false;
                    Get<CheckBox>(form, "m_DoFullExport").Checked = true;
                });
                Assert.Equal("{3D}", LinkFileManager.Get().GetSyncViewName("House.rvt"));
                Assert.True(LinkFileManager.Get().GetVGOverride("House.rvt"));
                Assert.Equal(ViewDetailLevel.Medium, Command.GetDetailLevel());
                // Changing the dialog's options sets m_bForceFullSync; it is cleared here so the
                // next OK can show that it stays off.
                Assert.True(FuzorTaskManager.Get().m_bForceFullSync);
                FuzorTaskManager.Get().m_bForceFullSync = false;
                // OK with nothing changed asks for no new sync.
                LinkFileDialog(uiApp, (form, rows) => Assert.Equal("{3D}", rows[0].m_pViewListBox.Text));
                // Reopening the dialog shows the stored view name in the row, read back under
                // "House.rvt".
                Assert.False(FuzorTaskManager.Get().m_bForceFullSync);

                // Site coordinates send no north angle; shared ones the project's.
                Assert.Equal(0f, north());
                Command.SetProjectCoordinates(ProjectCoordinates.Shared);
                Assert.Equal(0.5f, north());

                // Without lines no grid goes; with the full export any change sends every element.
                Call(command, "RunSync");
                Assert.Empty(Pending().OfType<FuzorGridlinesTask>());
                Call(command, "OnDocumentChange", null, Change(house, null, null, First<Wall>(house, w => true)));
                command.SyncChanges();
                // Only one wall changed, yet all three of the project's meshes are sent because
                // full export is on.
                Assert.Equal(3, Pending().OfType<FuzorMeshUpdateTask>().Count());
            }
            finally
            {
                // Restores the statics the dialog changed, so later tests see full geometry off,
                // lines on, Fine detail and shared coordinates.
                Command.m_bExportFullGeometry = false;
                Command.m_bSyncOverLines = true;
                Command.SetDetailLevel(ViewDetailLevel.Fine);
                Command.SetProjectCoordinates(ProjectCoordinates.Shared);
                EndSession();
            }
        }

        [Fact]
        public void EducationalGateReadsACloudHostsSizeFromTheCollaborationCache()
        {
            string data = Path.Combine(Path.GetTempPath(), "fuzor-cloud");
            Guid central = Guid.NewGuid();
            // The cloud model's cached copy is placed under XDG_DATA_HOME and named by the central
            // GUID, with a size of 300MB.
            string cache = Path.Combine(data, "Autodesk", "Revit", "Autodesk Revit 2021", "CollaborationCache", "user");
            Directory.CreateDirectory(cache);
            using (FileStream f = File.Create(Path.Combine(cache, central + ".rvt")))
            {
                f.SetLength(300L << 20);
            }
            string xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // The old value is kept and put back in finally; if it was null, restoring it leaves
            // the variable unset.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            // A cloud path with a central GUID makes the size check use the cached file, since no
            // local file exists at that path.
            Document tower = new Document("Tower.rvt", "BIM 360://Project/Tower.rvt") { WorksharingCentralGUID = central };
            UIApplication uiApp = new UIApplication(new RevitApplication());
            uiApp.Application.OpenDocument(tower);
            Session(uiApp);
            try
            {
                // Outside educational mode size does not matter; inside it, the 300MB cached copy
                // fails the 200MB limit.
                Assert.True(LinkFileManager.Get().CheckEducationalSizes(uiApp));
                Module1.g_bIsEducational = true;
                Assert.False(LinkFileManager.Get().CheckEducationalSizes(uiApp));
            }
            finally
            {
                Module1.g_bIsEducational = false;
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", xdg);
                EndSession();
                Directory.Delete(data, true);
            }
        }
    }
}
