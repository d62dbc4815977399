/*
 * Tests the export side. A ribbon launch against a viewer process is checked for the order and
 * content of the messages it sends. Other tests cover how element keys join a document hash and an
 * element id, which elements collection keeps, and the normals given to mesh vertices. The rest
 * cover octant splitting, parameter conversion to text and metric units, and colour packing.
 * Private members are reached through reflection with Call. The collection test installs and then
 * clears the same session, link-file and communicator state as the sync-back tests.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;
using RevitApplication = Autodesk.Revit.ApplicationServices.Application;

namespace Fuzor.Tests
{
    [Collection("Link")]
    public class RevitSyncTests
    {
        /// <summary>
        /// Four levels up from the test binaries, then into the examples folder.
        /// </summary>
        private static readonly string Sample = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "examples", "Revit", "sample.txt"));

        /// <summary>
        /// The high 32 bits are the title's hash and the low 32 bits are the element id. The hash
        /// is cast to uint before widening so a negative hash is not sign-extended. For example,
        /// hash 0x12345678 and id 5 give 0x1234567800000005.
        /// </summary>
        private static ulong Key(Document doc, Element element)
        {
            return (ulong)(uint)doc.Title.GetHashCode() << 32 | (uint)element.Id.IntegerValue;
        }

        private static object Call(object target, string name, params object[] args)
        {
            // target may be an instance or a Type. For a Type, the static method is invoked with a
            // null target. The lookup is by name only, so the name must not be overloaded.
            Type type = target as Type ?? target.GetType();
            return type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static).Invoke(target is Type ? null : target, args);
        }

        [Fact]
        public void LaunchFromTheRibbonSendsTheProjectToTheViewer()
        {
            Document project = RevitHost.Program.Load(Sample);
            UIApplication uiApp = new UIApplication(new RevitApplication());
            uiApp.Application.OpenDocument(project);
            List<string> lines;
            using (ViewerProcess viewer = new ViewerProcess())
            {
                UIControlledApplication startup = new UIControlledApplication(uiApp);
                FuzorApplication addIn = new FuzorApplication();
                addIn.OnStartup(startup);
                Assert.Equal(Result.Succeeded, RevitHost.Program.LaunchButton(startup).Click(uiApp));
                addIn.OnShutdown(startup);
                lines = viewer.WaitForExit();
            }
            // Cuts each line at " id=", so the comparison is on message kinds alone. Lines
            // prefixed "viewer:" are left out first.
            List<string> messages = lines.Where(l => !l.StartsWith("viewer:")).Select(l => l.Substring(0, l.IndexOf(" id="))).ToList();
            Assert.Equal(new[] { "DOCUMENTINFO", "SETBUSY", "FuzorMaterial", "SHADOWCACHEMESH", "SHADOWCACHEMESH", "FuzorMaterial", "SHADOWCACHEMESH",
                "FuzorMaterial", "SHADOWCACHEMESH", "SHADOWCACHEMESH", "NORTHANGLE", "GRIDLINES", "SAVEDVIEWS3D", "PHASES",
                "PARAMETERS", "PARAMETERS", "PARAMETERS", "PARAMETERS", "PARAMETERS", "PARAMETERS", "FZPTCLOUDRO", "FZPTCLOUDRO", "STOPBUSY" }, messages);
            Assert.Contains("DOCUMENTINFO id=0 documents=\"Office.rvt\",\"Structure.rvt\"(link, off)", lines);
            Assert.Contains("FuzorMaterial id=0 material=107 name=\"Brick\" texture=\"brick.ppm\"", lines);
            // Two walls, the floor and the two desks: each a box of six quads. The hidden wall and the
            // element of an excluded category are not sent.
            List<Element> sent = new FilteredElementCollector(project).Where(e => lines.Contains("SHADOWCACHEMESH id=" + Key(project, e) + " vertices=24 triangles=12 params=0")).ToList();
            Assert.Equal(new[] { "Generic - 8in", "Generic - 8in", "Floor", "Desk", "Desk" }, sent.Select(e => e.Name));
            Assert.Contains("PARAMETERS id=" + Key(project, sent[0]) + " count=5", lines);
            // The scan's points go rough first, then in full.
            Element scan = new FilteredElementCollector(project).OfClass(typeof(PointCloudInstance)).First();
            // The same scan is sent twice with the same point count.
            Assert.Equal(2, lines.Count(l => l == "FZPTCLOUDRO id=" + Key(project, scan) + " vertices=1000"));
            Assert.Contains("GRIDLINES id=0 names=\"A\",\"1\"", lines);
            Assert.Contains("SAVEDVIEWS3D id=0 names=\"{3D}\",\"Entrance\"", lines);
            Assert.Contains("PHASES id=0 phases=2 filters=1 filter=\"Show All\" phase=\"New Construction\"", lines);
        }

        [Fact]
        public void ElementKeysJoinTheDocumentHashAndTheElementId()
        {
            Document doc = new Document("Office.rvt", "Office.rvt");
            Wall wall = doc.Add(new Wall(doc.Add(new WallType("Basic", WallKind.Basic))));
            Family family = doc.Add(new Family("Door", new Category(BuiltInCategory.OST_Doors, "Doors")));
            FamilyInstance door = doc.Add(new FamilyInstance(doc.Add(new FamilySymbol(family, "Door")), Transform.Identity) { Host = wall });
            uint hash = ElementInfoTuple.GetHashCodeFromDocument(doc);
            // The document hash is the title's string hash, cast to uint.
            Assert.Equal((uint)"Office.rvt".GetHashCode(), hash);

            ElementInfoTuple tuple = new ElementInfoTuple(door, doc, null, false, (int)hash);
            Assert.Equal((ulong)hash << 32 | (uint)door.Id.IntegerValue, tuple.m_ullFinalElementId);
            Assert.Equal((ulong)hash << 32 | (uint)wall.Id.IntegerValue, tuple.m_ullHostElementId);
            // A wall has no host, so its host key is 0 rather than a document-hash-only value.
            Assert.Equal(0ul, new ElementInfoTuple(wall, doc, null, false, (int)hash).m_ullHostElementId);
        }

        [Fact]
        public void CollectionLeavesOutExcludedHiddenAndGeometrylessElements()
        {
            Document doc = new Document("Office.rvt", "Office.rvt");
            Material concrete = doc.Add(new Material("Concrete", new Color(1, 2, 3)));
            Func<BuiltInCategory, string, Element> box = (category, name) =>
            {
                Element e = doc.Add(new Element(name, new Category(category, name)));
                e.Geometry.Add(Solid.Box(new XYZ(0, 0, 0), new XYZ(1, 1, 1), concrete.Id));
                return e;
            };
            Element kept = box(BuiltInCategory.OST_GenericModel, "Kept");
            Element byNumber = box((BuiltInCategory)(-2000262), "Excluded by number");
            // This category is one past generic models and is named "dwg reference". The test
            // expects that element to be left out like the one excluded by number.
            Element byName = box(BuiltInCategory.OST_GenericModel + 1, "dwg reference");
            Element hidden = box(BuiltInCategory.OST_GenericModel, "Hidden");
            // Rooms are spatial elements: those are always collected, though their category is excluded.
            SpatialElement room = doc.Add(new SpatialElement { Name = "Room", Category = new Category(BuiltInCategory.OST_Rooms, "Rooms") });
            Element empty = doc.Add(new Element("No geometry", new Category(BuiltInCategory.OST_GenericModel, "Generic Models")));
            View3D view = doc.Add(new View3D("{3D}", new ViewOrientation3D(XYZ.Zero, XYZ.BasisZ, XYZ.BasisY)));
            view.HiddenElements.Add(hidden.Id);
            UIApplication uiApp = new UIApplication(new RevitApplication());
            uiApp.Application.OpenDocument(doc);

            // A session without a viewer: its messages are dropped afterwards.
            FieldInfo session = typeof(FuzorTaskManager).GetField("m_pTaskManager", BindingFlags.NonPublic | BindingFlags.Static);
            session.SetValue(null, new FuzorTaskManager());
            try
            {
                // Link-file state is static, so it is cleared before StaticInit and again in
                // finally to keep other tests from seeing this document.
                LinkFileManager.Cleanup();
                LinkFileManager.StaticInit(uiApp);
                Command command = new Command();
                // Sets the private UI application field directly, as the collection methods read
                // it without going through Execute.
                typeof(Command).GetField("m_uiapp", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(command, uiApp);
                Call(command, "InitCollections");
                ArrayList collected = new ArrayList();
                Call(command, "AddLinkedElementsToTempCollection", doc, view, collected, new Queue<ulong>());
                // Sorted by id so the check does not depend on the order of collection.
                Assert.Equal(new Element[] { kept, room }, collected.Cast<ElementInfoTuple>().Select(t => t.m_curElement).OrderBy(e => e.Id.IntegerValue));
                Hashtable states = (Hashtable)typeof(Command).GetField("m_CollectionHash", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(command);
                // Excluded and geometry-less elements are recorded with state 0. The hidden one
                // never gets an entry.
                Assert.Equal(0ul, states[Key(doc, byNumber)]);
                Assert.Equal(0ul, states[Key(doc, byName)]);
                Assert.Equal(0ul, states[Key(doc, empty)]);
                Assert.False(states.ContainsKey(Key(doc, hidden)));
            }
            finally
            {
                LinkFileManager.Cleanup();
                session.SetValue(null, null);
                Fuzor_Civil3D.FuzorCommunicator.Instance.CancelPendingCommands();
                Fuzor_Civil3D.FuzorCommunicator.ResetInstance();
            }
        }

        [Fact]
        public void CurvedMeshVerticesGetTheSurfacesUnitNormalsAndPlanarFacesTheirOne()
        {
            // A quarter of a cylinder of radius 2 about z, in three strips, and a box.
            List<XYZ> arc = new List<XYZ>();
            List<uint> strips = new List<uint>();
            for (uint i = 0; i <= 3; ++i)
            {
                // Points lie at 0, 30, 60 and 90 degrees on a circle of radius 2, each at z = 0
                // and z = 5.
                double angle = i * Math.PI / 6;
                arc.Add(new XYZ(2 * Math.Cos(angle), 2 * Math.Sin(angle), 0));
                arc.Add(new XYZ(2 * Math.Cos(angle), 2 * Math.Sin(angle), 5));
                if (i > 0)
                {
                    // Strip i joins the bottom and top points at index pair 2i-2, 2i-1 and index
                    // pair 2i, 2i+1 as two triangles.
                    strips.AddRange(new[] { 2 * i - 2, 2 * i, 2 * i + 1, 2 * i - 2, 2 * i + 1, 2 * i - 1 });
                }
            }
            Element column = new Element("Column");
            column.Geometry.Add(new Mesh(arc, strips, ElementId.InvalidElementId));
            column.Geometry.Add(Solid.Box(XYZ.Zero, new XYZ(1, 1, 1), ElementId.InvalidElementId));
            MeshTuple mesh = new MeshTuple(1);
            MeshData.AddGeometry(column.get_Geometry(new Options()), mesh);

            // Each vertex inside gets the normal halfway between its two strips' normals, which is
            // the radius there; at the edges it gets the one strip's normal.
            Func<double, double, double, string> text = (x, y, z) => Math.Round(x, 3) + 0.0 + "," + (Math.Round(y, 3) + 0.0) + "," + (Math.Round(z, 3) + 0.0);
            // The strips' normals point at 15, 45 and 75 degrees. The ends at 0 and 90 degrees
            // take 15 and 75. The inner points at 30 and 60 degrees take the average of their two
            // strips. So k runs 1, 1, 2, 2, 4, 4, 5, 5 in steps of 15 degrees.
            Assert.Equal(new[] { 1, 1, 2, 2, 4, 4, 5, 5 }.Select(k => text(Math.Cos(k * Math.PI / 12), Math.Sin(k * Math.PI / 12), 0)),
                mesh.m_Normals.Take(8).Select(n => text(n.X, n.Y, n.Z)));
            Assert.All(mesh.m_Normals, n => Assert.Equal(1, n.GetLength(), 5));
            // Each face of the box keeps its one normal at its four corners.
            Assert.Equal(((Solid)column.Geometry[1]).Faces.SelectMany(f => Enumerable.Repeat(text(f.ComputeNormal(null).X, f.ComputeNormal(null).Y, f.ComputeNormal(null).Z), 4)),
                mesh.m_Normals.Skip(8).Select(n => text(n.X, n.Y, n.Z)));
        }

        [Fact]
        public void SplitIntoOctantsCoversTheBoxWithEightEqualBoxes()
        {
            // The list starts with a null, and the split appends after it. That is why nine
            // entries are counted and the first is skipped.
            List<BoundingBoxXYZ> octants = new List<BoundingBoxXYZ> { null };
            Module1.SplitIntoOctants(new BoundingBoxXYZ { Min = new XYZ(0, 0, 0), Max = new XYZ(4, 2, 8) }, octants);
            Assert.Equal(9, octants.Count);
            // A 4 x 2 x 8 box halves into 2 x 1 x 4 boxes. The lower z layer comes first, going
            // round (0,0), (2,0), (2,1), (0,1) in x and y, then the upper layer.
            Assert.Equal(new[] { "0,0,0-2,1,4", "2,0,0-4,1,4", "2,1,0-4,2,4", "0,1,0-2,2,4", "0,0,4-2,1,8", "2,0,4-4,1,8", "2,1,4-4,2,8", "0,1,4-2,2,8" },
                octants.Skip(1).Select(o => o.Min.X + "," + o.Min.Y + "," + o.Min.Z + "-" + o.Max.X + "," + o.Max.Y + "," + o.Max.Z));
        }

        [Fact]
        public void ParametersConvertByStorageType()
        {
            Document doc = new Document("Office.rvt", "Office.rvt");
            Level level = doc.Add(new Level("Level 1", 0));
            Element element = doc.Add(new Element("Wall"));
            Func<string, StorageType, object, ParameterType, Parameter> add = (name, storage, value, type) =>
            {
                Parameter p = element.AddParameter(new Parameter(name, storage, value));
                p.Definition.ParameterType = type;
                p.Definition.ParameterGroup = BuiltInParameterGroup.PG_DATA;
                return p;
            };
            add("Text", StorageType.String, "brick", ParameterType.Text);
            add("Count", StorageType.Integer, 3, ParameterType.Integer);
            add("Level", StorageType.ElementId, level.Id, ParameterType.Invalid);
            add("Height", StorageType.Double, 10.0, ParameterType.Length);
            add("Area", StorageType.Double, 100.0, ParameterType.Area);
            add("Volume", StorageType.Double, 1000.0, ParameterType.Volume);
            add("Ratio", StorageType.Double, 0.5, ParameterType.Number);
            add("Empty", StorageType.String, "", ParameterType.Text);
            element.AddParameter(new Parameter("Ungrouped", StorageType.String, "x"));
            element.AddParameter(new Parameter("Nothing", StorageType.None, null));

            ParamListNoDups list = new ParamListNoDups();
            // Called twice with the same list. ParamListNoDups keeps one copy of each name, so
            // only eight entries remain.
            Call(new Command(), "GetFuzorParameterFromRevitParam", element.Parameters.GetEnumerator(), list, false);
            Call(new Command(), "GetFuzorParameterFromRevitParam", element.Parameters.GetEnumerator(), list, false);
            // Doubles convert from feet: 10 ft is 3.048 m, 100 ft² is 9.29 m² and 1000 ft³ is
            // 28.317 m³. The empty string and the None parameter are dropped. An ungrouped
            // parameter lands under "Revit Properties".
            Assert.Equal(new[] { "Text=brick (Data)", "Count=3 (Data)", "Level=Level 1 (Data)", "Height=3.048 m (Data)", "Area=9.29 m² (Data)",
                "Volume=28.317 m³ (Data)", "Ratio=0.5 (Data)", "Ungrouped=x (Revit Properties)" },
                list.Select(p => p.m_sParamName + "=" + p.m_sParamValueAsString + " (" + p.m_sParamGroupAsString + ")"));
        }

        [Fact]
        public void ColoursPackRedInTheLowByte()
        {
            // Red takes the low byte, then green and blue, with alpha in the high byte. The colour
            // code has the same layout without alpha.
            Assert.Equal(0xFF332211u, Module1.PackColor(0x11, 0x22, 0x33, 0xFF));
            Assert.Equal(0x332211u, Call(typeof(Command), "GetPrivateColorCode", new Color(0x11, 0x22, 0x33)));
            // This is the sRGB curve: ((0.5 + 0.055) / 1.055)^2.4 is about 0.214. Small values
            // take the linear part, divided by 12.92.
            Assert.Equal(0.214f, Module1.SrgbToLinear(0.5f), 3);
            Assert.Equal(0.01f / 12.92f, Module1.SrgbToLinear(0.01f), 6);
        }
    }
}
