using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;
using Fuzor_Navisworks;
using Microsoft.Win32;
using Xunit;

namespace Fuzor.Tests
{
    [Collection("Link")]
    public class NavisworksBatchAndQrTests
    {
        [Fact]
        public void PlaceQrOnAWallThenSyncSendsTheMarker()
        {
            // A wall in millimetres through a ground slab, the model's box centred on the origin, so the
            // sync's bookmark offset is 0. (With one item only, the sync would merge the marker into
            // one mesh with the wall.)
            Document document = Document(Units.Millimeters, "Wall.nwc", TestModel.Box(), new double[] { 6000, 0, 0, 0, 0, 200, 0, 0, 0, 0, 6000, 0, -3000, -100, -3000, 1 });
            document.Models[0].RootItem.AddChild(new ModelItem("Ground Slab", "LcOaSceneBaseClass", "Geometry"))
                .AddFragment(TestModel.Slab(), new double[] { 2000, 0, 0, 0, 0, 2000, 0, 0, 0, 0, 1, 0, -3000, -2000, 0, 1 });
            ToolPlugin tool = StartPlaceQr(document);
            Click(tool, document, 1200, 50);
            Assert.Equal(Tool.Select, document.Tool.Value);
            string label = document.Models[1].RootItem.PropertyCategories.Single(c => c.DisplayName == "Fuzor QR")
                .Properties.Single(p => p.Name == "FuzorQR_Label").Value.ToDisplayString();
            // A second marker of the same geometry is a marker too, not an instance of the first.
            Click(StartPlaceQr(document), document, -1200, 50);

            List<string> lines;
            using (ViewerProcess viewer = new ViewerProcess())
            {
                FuzorPlugin plugin = new FuzorPlugin { m_bIsBatchSync = true };
                plugin.Execute();
                ViewerProcess.PumpIdle();
                lines = viewer.WaitForExit();
            }
            // The picked points (1200, 50, 3000) and (-1200, 50, 3000) mm as (x, z, -y) in metres.
            List<string> qr = lines.Where(l => l.StartsWith("FUZOR")).ToList();
            Assert.Equal(2, qr.Count);
            Assert.Equal(" position=(1.2, 3, -0.05) label=\"" + label + "\"", qr[0].Substring(qr[0].IndexOf(" position=")));
            Assert.StartsWith("FUZORQR id=", qr[1]);
            Assert.Contains(" position=(-1.2, 3, -0.05) label=\"QR ", qr[1]);
        }

        [Fact]
        public void PlaceQrTurnsTheMarkerOutOfThePickedFace()
        {
            // One item of two fragments: a slope z = x / 2 in fragment space, turned 90 degrees about Z
            // and moved by (10, 20, 0), so its world normal is (0, -1, 2) / sqrt(5); and a box scaled
            // by 4 and moved by (-1, -1, 0).
            PrimitiveGeometry slope = new PrimitiveGeometry();
            slope.AddTriangle(new PrimitiveVertex(0, 0, 0), new PrimitiveVertex(2, 0, 1), new PrimitiveVertex(2, 2, 1));
            slope.AddTriangle(new PrimitiveVertex(0, 0, 0), new PrimitiveVertex(2, 2, 1), new PrimitiveVertex(0, 2, 0));
            Document document = Document(Units.Meters, "Roof.nwc", slope, new double[] { 0, 1, 0, 0, -1, 0, 0, 0, 0, 0, 1, 0, 10, 20, 0, 1 });
            document.Models[0].RootItem.Children.First().AddFragment(TestModel.Box(), new double[] { 4, 0, 0, 0, 0, 4, 0, 0, 0, 0, 4, 0, -1, -1, 0, 1 });
            ToolPlugin tool = StartPlaceQr(document);

            // Empty space: nothing is placed and the tool stays on.
            Click(tool, document, 50, 50);
            Assert.Equal(1, document.Models.Count);
            Assert.Same(tool, document.Tool.CustomToolPlugin);

            // The slope at fragment point (1, 1): the marker's Y axis is the face normal and its X axis
            // stays level.
            Click(tool, document, 9, 21);
            double s = Math.Sqrt(5);
            AssertMarker(document, new double[] { 1, 0, 0, 0, -1 / s, 2 / s, 0, -2 / s, -1 / s, 9, 21, 0.5 });
            int value = document.Models[1].RootItem.PropertyCategories.Single(c => c.DisplayName == "Fuzor QR").Properties[0].Value.ToInt32();
            Assert.InRange(value, 100000000, 199999999);

            // The box's top face (normal +Z), found in the item's second fragment: a fixed quarter turn
            // about X puts the marker's Y up.
            tool = StartPlaceQr(document);
            Click(tool, document, 1, 0);
            AssertMarker(document, new double[] { 1, 0, 0, 0, 0, 1, 0, -1, 0, 1, 0, 4 });
        }

        [Fact]
        public void BatchSyncHandsEachFileOnToTheNextViewer()
        {
            // The viewer is launched by the plug-in from a product key of its own. A viewer already
            // running would take the port and make StartNextFile wait for it to exit.
            const string key = @"HKEY_CURRENT_USER\Software\FuzorTests\Viewer";
            Assert.True(File.Exists(ViewerProcess.Folder + "Fuzor.exe"));
            Assert.Empty(Process.GetProcessesByName("fuzor"));
            Registry.SetValue(key, "InstallLocation", ViewerProcess.Folder);
            string folder = Path.Combine(Path.GetTempPath(), "fuzor-batch-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The plug-in connects as soon as it has started the viewer, and gives up at once if that
            // is refused while no "fuzor" process shows. Under Mono the stand-in shows by that name
            // only once its child process runs, so the viewers it starts listen on 8011 and the test
            // takes each connection on 8010 and hands it on.
            Environment.SetEnvironmentVariable("VIEWER_PORT", "8011");
            PortForward forward = new PortForward(8010, 8011);
            try
            {
                Application.ModelLoader = file =>
                {
                    if (file == "Broken.nwc")
                    {
                        throw new InvalidDataException(file + " cannot be read");
                    }
                    return file == "Site.nwc" ? TestModel.Site().Models.ToList()
                        : Document(Units.Meters, file, TestModel.Slab(), null).Models.ToList();
                };
                // As Execute leaves it after the dialogs: the files in reverse order, the folder and
                // the product key.
                FuzorBatchPlugin batch = new FuzorBatchPlugin();
                batch.SaveFileDirectory = folder;
                SetField(batch, "FileNames", new Stack<string>(new[] { "Broken.nwc", "Roof.nwc", "Site.nwc" }));
                SetField(batch, "m_FuzorSkuToLaunch", key);

                batch.StartNextFile();
                // Each sync ends with StartNextFile, which waits for its viewer to exit; opening the
                // third file fails, which ends the chain before the completion message.
                Assert.Throws<InvalidDataException>(() => ViewerProcess.PumpIdle());

                Assert.Empty(Process.GetProcessesByName("fuzor"));
                Assert.Equal(new[] { "Roof.che", "Site.che" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n));
                string[] site = File.ReadAllLines(Path.Combine(folder, "Site.che"));
                Assert.Contains("DOCUMENTOPEN id=0 documents=\"Site.nwc\"", site);
                Assert.Contains("SAVECLOSE id=0 path=\"" + folder + "\\Site.che\"", site);
                Assert.Contains("DOCUMENTOPEN id=0 documents=\"Roof.nwc\"", File.ReadAllLines(Path.Combine(folder, "Roof.che")));
            }
            finally
            {
                forward.Dispose();
                Environment.SetEnvironmentVariable("VIEWER_PORT", null);
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\FuzorTests", false);
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// The main document: one model holding one item with the geometry.
        /// </summary>
        private static Document Document(Units units, string fileName, PrimitiveGeometry geometry, double[] localToWorld)
        {
            ModelItem root = new ModelItem(fileName, "LcOaPartition", "File");
            root.AddChild(new ModelItem("Part", "LcOaSceneBaseClass", "Geometry")).AddFragment(geometry, localToWorld);
            Document document = new Document();
            document.Units = units;
            document.Models.Add(new Model(fileName, root));
            Application.SetMainDocument(document);
            return document;
        }

        /// <summary>
        /// Runs "Place QR" as the host does and returns the tool it turns on; appended files are read
        /// by ReadMarker.
        /// </summary>
        private static ToolPlugin StartPlaceQr(Document document)
        {
            Application.ModelLoader = ReadMarker;
            Application.Plugins.RegisterPlugins(typeof(FuzorPlugin).Assembly);
            new EnableToolPluginExample().Execute();
            Assert.NotNull(document.Tool.CustomToolPlugin);
            return document.Tool.CustomToolPlugin;
        }

        private static void Click(ToolPlugin tool, Document document, int x, int y)
        {
            tool.MouseMove(document.ActiveView, KeyModifiers.None, x, y, 0);
            tool.MouseDown(document.ActiveView, KeyModifiers.None, 1, x, y, 0);
        }

        /// <summary>
        /// The last model's marker: its local X, Y and Z axes and its origin in world space.
        /// </summary>
        private static void AssertMarker(Document document, double[] expected)
        {
            double[] m = document.Models.Last().RootItem.Children.First().Fragments[0].LocalToWorld;
            double[] actual = { m[0], m[1], m[2], m[4], m[5], m[6], m[8], m[9], m[10], m[12], m[13], m[14] };
            for (int i = 0; i < expected.Length; ++i)
            {
                Assert.True(Math.Abs(expected[i] - actual[i]) < 1e-6, "element " + i + ": " + actual[i] + " is not " + expected[i]);
            }
        }

        /// <summary>
        /// Reads the marker file the add-in asks for (the host's plain model format): its triangles
        /// make one item under a model named by the file. The runner loads a shadow copy of the
        /// add-in, so the file is taken from the test folder, where the build put it beside Fuzor.dll.
        /// </summary>
        private static IEnumerable<Model> ReadMarker(string path)
        {
            PrimitiveGeometry marker = new PrimitiveGeometry();
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path.Substring(path.LastIndexOfAny(new[] { '/', '\\' }) + 1));
            foreach (string line in File.ReadAllLines(file).Where(l => l.StartsWith("tri ")))
            {
                double[] v = line.Substring(4).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(t => double.Parse(t, CultureInfo.InvariantCulture)).ToArray();
                marker.AddTriangle(new PrimitiveVertex(v[0], v[1], v[2]), new PrimitiveVertex(v[3], v[4], v[5]), new PrimitiveVertex(v[6], v[7], v[8]));
            }
            ModelItem root = new ModelItem("FuzorQR.fbx", "LcOaPartition", "File");
            root.AddChild(new ModelItem("QR Marker", "LcOaSceneBaseClass", "Geometry")).AddFragment(marker, null);
            return new[] { new Model(path, root) };
        }

        private static void SetField(object target, string name, object value)
        {
            target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
        }
    }
}
