using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Windows;
using Fuzor_Civil3D;
using Xunit;
using AcApplication = Autodesk.AutoCAD.ApplicationServices.Application;
using AcColor = Autodesk.AutoCAD.Colors.Color;

namespace Fuzor.Tests
{
    /// <summary>
    /// The Civil 3D add-in's jobs on the host stand-in: loading builds the ribbon tab, and the
    /// button's command sends the drawing to the viewer; then the rules beneath.
    /// </summary>
    [Collection("Link")]
    public class Civil3DLaunchTests
    {
        private static readonly string Sample = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "examples", "Civil3D", "sample.txt"));
        private static bool sLoaded;

        /// <summary>
        /// Loads the add-in once, as the host does at its start, before the ribbon exists (nothing
        /// else here builds the ribbon before the ribbon test does).
        /// </summary>
        private static void LoadAddIn()
        {
            if (!sLoaded)
            {
                AcApplication.LoadAddIn(typeof(FuzorPlugin).Assembly);
                sLoaded = true;
            }
        }

        private static List<string> TypeCommand(string command)
        {
            AcApplication.DocumentManager.MdiActiveDocument.PendingCommands.Enqueue(command + " ");
            return AcApplication.RunPendingCommands();
        }

        [Fact]
        public void LoadingBuildsTheTabOnceAndAWorkspaceSwitchOrTheCommandBuildsItAgain()
        {
            AcApplication.DocumentManager.MdiActiveDocument = new Document("Empty.dwg", new Database());
            LoadAddIn();
            ComponentManager.CreateRibbon();
            RibbonTab tab = ComponentManager.Ribbon.FindTab("Fuzor Plugin");
            Assert.Equal("Fuzor Plugin", tab.Title);
            Assert.True(tab.IsActive);
            Assert.Equal(new[] { "Fuzor" }, tab.Panels.Select(p => p.Source.Title));

            // The first build ends the wait for the ribbon: a rebuilt ribbon has no tab until the
            // workspace changes or the command is typed; a tab that is there is not added twice.
            ComponentManager.CreateRibbon();
            Assert.Empty(ComponentManager.Ribbon.Tabs);
            Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("WSCURRENT", "Drafting");
            Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("WSCURRENT", "Drafting");
            Assert.Equal(new[] { "Fuzor Plugin" }, ComponentManager.Ribbon.Tabs.Select(t => t.Id));
            ComponentManager.CreateRibbon();
            Assert.Equal(new[] { "FuzorAddInRibbon" }, TypeCommand("FuzorAddInRibbon"));
            Assert.Equal(new[] { "FuzorAddInRibbon" }, TypeCommand("FuzorAddInRibbon"));
            Assert.Equal(new[] { "Fuzor Plugin" }, ComponentManager.Ribbon.Tabs.Select(t => t.Id));
            Assert.Equal(new[] { "Unknown command \"FUZOR\"" }, TypeCommand("FUZOR"));

            // Loaded by hand once the ribbon is there, the add-in builds its tab at once; a handler
            // bound to a command queues it when the ribbon passes it the clicked button.
            ComponentManager.CreateRibbon();
            new FuzorPluginFromToolbox().Initialize();
            Assert.Equal(new[] { "Fuzor Plugin" }, ComponentManager.Ribbon.Tabs.Select(t => t.Id));
            new CommandHandler("FuzorAddInRibbon").Execute(new RibbonButton());
            Assert.Equal(new[] { "FuzorAddInRibbon" }, AcApplication.RunPendingCommands());
        }

        [Fact]
        public void LaunchButtonSendsEachEntityTheLayersAndTheLightToTheViewer()
        {
            Document doc = Civil3DHost.Program.Open(Sample);
            AcApplication.DocumentManager.MdiActiveDocument = doc;
            LoadAddIn();
            List<string> lines;
            using (ViewerProcess viewer = new ViewerProcess())
            {
                RibbonButton button = Civil3DHost.Program.Button("Launch Fuzor");
                button.CommandHandler.Execute(button);
                Assert.Equal(new[] { "LaunchFuzor " }, doc.PendingCommands);
                Assert.Equal(new[] { "LaunchFuzor" }, AcApplication.RunPendingCommands());
                lines = viewer.WaitForExit();
            }

            // The meshes' ids: the drawing's id over each entity's handle, in the order of model space,
            // the bollard's solid where its block is placed; the light has none.
            List<ulong> handles = new List<ulong>();
            using (Transaction tr = doc.TransactionManager.StartTransaction())
            {
                BlockTable blocks = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                {
                    DBObject entity = tr.GetObject(id, OpenMode.ForRead);
                    if (entity is BlockReference)
                    {
                        handles.AddRange(((BlockTableRecord)tr.GetObject(((BlockReference)entity).BlockTableRecord, OpenMode.ForRead)).Cast<ObjectId>().Select(e => (ulong)e.Handle.Value));
                    }
                    else if (!(entity is Light))
                    {
                        handles.Add((ulong)id.Handle.Value);
                    }
                }
            }
            ulong document = (ulong)FuzorMath.UTF8StringHash32("sample.dwg") << 32;
            // Box, 3DFACE quad, line (one zero-area triangle), closed polyline of four sides, polyface
            // of two coplanar quads over six vertices, TIN of two coplanar triangles over four points,
            // wall box, bollard box. A box welds to 24 vertices, 4 a face (the normals differ).
            string[] meshes = {
                "vertices=24 triangles=12 params=2 layer=\"Building\"", "vertices=4 triangles=2 params=2 layer=\"Building\"",
                "vertices=2 triangles=1 params=2 layer=\"Site\"", "vertices=4 triangles=4 params=2 layer=\"Site\"",
                "vertices=6 triangles=4 params=2 layer=\"Building\"", "vertices=4 triangles=2 params=5 layer=\"Site\"",
                "vertices=24 triangles=12 params=2 layer=\"Building\"", "vertices=24 triangles=12 params=2 layer=\"Site\"" };
            Assert.Equal(meshes.Select((m, i) => "SHADOWCACHEMESH id=" + (document | handles[i]) + " " + m), lines.Where(l => l.StartsWith("SHADOWCACHEMESH")));
            // Each mesh follows its material: ByLayer colours come from the layer.
            Assert.Equal(new[] { "(160, 160, 160)", "(200, 30, 30)", "(0, 160, 0)", "(230, 200, 0)", "(60, 60, 200)", "(150, 110, 60)", "(220, 140, 40)", "(40, 40, 40)" },
                lines.Where(l => l.StartsWith("FuzorMaterial")).Select(l => l.Substring(l.IndexOf("name=\"Color ") + 12).TrimEnd('"')));
            Assert.Equal(Enumerable.Repeat(new[] { "FuzorMaterial", "SHADOWCACHEMESH" }, 8).SelectMany(p => p).Concat(new[] { "LIGHTDATA" }),
                lines.Where(l => !l.StartsWith("viewer:")).Select(l => l.Substring(0, l.IndexOf(" id="))));
            Assert.Contains("LIGHTDATA id=0 lights=1 at=(2, -3, 4)", lines);
            Assert.Equal("viewer: connection closed after 17 messages", lines.Last());
        }

        [Fact]
        public void AnEmptyDrawingSendsNothingAndTheLinkCloses()
        {
            AcApplication.DocumentManager.MdiActiveDocument = new Document("Empty.dwg", new Database());
            LoadAddIn();
            List<string> lines;
            using (ViewerProcess viewer = new ViewerProcess())
            {
                Assert.Equal(new[] { "LaunchFuzor" }, TypeCommand("LaunchFuzor"));
                lines = viewer.WaitForExit();
            }
            Assert.Equal(new[] { "viewer: connected", "viewer: connection closed after 0 messages" }, lines.Skip(1));
        }

        [Fact]
        public void BlockContentsArePlacedByTheChainOfReferencesAndGeometrylessEntitiesAreSkipped()
        {
            Database db = new Database();
            Document doc = new Document("Blocks.dwg", db);
            // Block B: a polyline and a light; block A: a 3DFACE and B turned a quarter about Z, then
            // moved by (0, 5, 0); model space: a line, an entity without geometry and A at (10, 0, 0).
            BlockTableRecord a = new BlockTableRecord("A");
            BlockTableRecord b = new BlockTableRecord("B");
            LayerTableRecord layer = new LayerTableRecord { Name = "Kerbs", Color = AcColor.FromRgb(255, 0, 0) };
            Polyline polyline = new Polyline { LayerId = layer.ObjectId };
            polyline.AddVertex(new Point3d(0, 0, 0));
            polyline.AddVertex(new Point3d(1, 0, 0));
            Light light = new Light { Position = new Point3d(1, 0, 2) };
            Face face = new Face(new Point3d(0, 0, 0), new Point3d(1, 0, 0), new Point3d(0, 1, 0), new Point3d(0, 1, 0));
            Line line = new Line(new Point3d(0, 0, 0), new Point3d(1, 0, 0));
            Entity nothing = new Entity();
            using (Transaction tr = doc.TransactionManager.StartTransaction())
            {
                ((LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite)).Add(layer);
                BlockTable blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
                blocks.Add(a);
                blocks.Add(b);
                b.AppendEntity(polyline);
                b.AppendEntity(light);
                a.AppendEntity(face);
                a.AppendEntity(new BlockReference(new Point3d(0, 5, 0), b.ObjectId) { BlockTransform = new Matrix3d(new double[] { 0, -1, 0, 0, 1, 0, 0, 5, 0, 0, 1, 0, 0, 0, 0, 1 }) });
                BlockTableRecord modelSpace = (BlockTableRecord)tr.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                modelSpace.AppendEntity(line);
                modelSpace.AppendEntity(nothing);
                modelSpace.AppendEntity(new BlockReference(new Point3d(10, 0, 0), a.ObjectId));
            }

            Fuzor_Civil3D.LightManager lights = new Fuzor_Civil3D.LightManager();
            List<GeometryNode> nodes;
            using (Transaction tr = doc.TransactionManager.StartTransaction())
            {
                nodes = FuzorPlugin.CollectNodes(doc, tr, lights);
            }
            Assert.Equal(new[] { typeof(FzLineEntity), typeof(FaceEntity), typeof(PolyLineEntity) }, nodes.Select(n => n.GetType()));
            Assert.Equal(new[] { line.ObjectId, face.ObjectId, polyline.ObjectId }, nodes.Select(n => n.m_ObjectId));
            Assert.All(nodes, n => Assert.Same(doc, n.mActiveDoc));
            Assert.Equal("Kerbs", FuzorPlugin.mLayerTableLookup[polyline.LayerId].mLayerName);

            // The offset is the row-vector form of the chain: the polyline's x axis turned onto y,
            // its origin at (10, 0, 0) + (0, 5, 0).
            Func<GeometryNode, double[]> offset = n => { VelneTo.Matrix m = n.LocalToWorld; return new[] { m.m00, m.m01, m.m30, m.m31, m.m32 }; };
            Assert.Equal(new double[] { 1, 0, 0, 0, 0 }, offset(nodes[0]));
            Assert.Equal(new double[] { 1, 0, 10, 0, 0 }, offset(nodes[1]));
            Assert.Equal(new double[] { 0, 1, 10, 5, 0 }, offset(nodes[2]));
            // The light's position is placed by the same chain: (1, 0, 2) turned to (0, 1, 2), then moved.
            IDictionary collected = (IDictionary)typeof(Fuzor_Civil3D.LightManager).GetField("m_LightData", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(lights);
            VelneTo.Vector position = collected.Values.Cast<ExportLightData>().Single().m_vLightSourceList[0];
            Assert.Equal(new double[] { 10, 6, 2 }, new[] { position.x, position.y, position.z });
        }

        [Fact]
        public void ALightGoesOutWithItsIntensityScaledByItsMethod()
        {
            Fuzor_Civil3D.LightManager lights = new Fuzor_Civil3D.LightManager();
            lights.AddEntry(new Light { PhysicalIntensity = 100, PhysicalIntensityMethod = PhysicalIntensityMethod.PeakIntensity }, Matrix3d.Identity);
            lights.AddEntry(new Light { PhysicalIntensity = 100, PhysicalIntensityMethod = PhysicalIntensityMethod.Illuminance, IlluminanceDistance = 2 }, Matrix3d.Identity);
            lights.AddEntry(new Light { PhysicalIntensity = 100, PhysicalIntensityMethod = PhysicalIntensityMethod.Flux }, Matrix3d.Identity);
            IDictionary collected = (IDictionary)typeof(Fuzor_Civil3D.LightManager).GetField("m_LightData", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(lights);
            Assert.Equal(new[] { (float)(100 * Math.PI), (float)(400 * Math.PI), 100f }, collected.Values.Cast<ExportLightData>().Select(l => l.m_fIntensity));
        }

        [Fact]
        public void SurveyUnitsAndMicronsHaveTheirFactors()
        {
            try
            {
                Dictionary<UnitsValue, double> factors = new Dictionary<UnitsValue, double> {
                    { UnitsValue.USSurveyFeet, 1200.0 / 3937 }, { UnitsValue.USSurveyInch, 0.0254 }, { UnitsValue.USSurveyYard, 0.9144 },
                    { UnitsValue.USSurveyMile, 1609.344 }, { UnitsValue.Microns, 0.000001 } };
                foreach (KeyValuePair<UnitsValue, double> unit in factors)
                {
                    FuzorMath.SetUnit(FuzorMath.ToUnits(unit.Key));
                    Assert.True(Math.Abs(FuzorMath.DOCUNIT2METER / unit.Value - 1) < 1e-12, unit.Key + ": " + FuzorMath.DOCUNIT2METER);
                }
            }
            finally
            {
                FuzorMath.SetUnit(Units.Meters);
            }
        }
    }
}
