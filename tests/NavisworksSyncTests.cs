using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Navisworks.Api;
using Fuzor_Navisworks;
using VelneTo;
using Xunit;

namespace Fuzor.Tests
{
    [Collection("Link")]
    public class NavisworksSyncTests
    {
        [Fact]
        public void SyncSendsTheWholeModelToTheViewer()
        {
            // Column C has the columns' shape but another material, so it is no instance of them.
            TestModel.Item(TestModel.Site().Models[0].RootItem.Children.First(), "Column C", TestModel.Box(), 4, "Brick", 0.7, 0.2, 0.1);
            List<string> lines;
            using (ViewerProcess viewer = new ViewerProcess())
            {
                // Batch mode runs the sync without the options dialog; the viewer already runs.
                FuzorPlugin plugin = new FuzorPlugin { m_bIsBatchSync = true };
                Assert.True(plugin.CanExecute().IsEnabled);
                plugin.Execute();
                ViewerProcess.PumpIdle();
                lines = viewer.WaitForExit();
            }
            List<string> messages = lines.Where(l => !l.StartsWith("viewer:")).Select(l => l.Substring(0, l.IndexOf(" id="))).ToList();
            Assert.Equal(new[] { "VERSION", "PREPROCESSING", "DOCUMENTOPEN", "BOOKMARK", "NORTHANGLE", "STARTSYNC", "SELECTIONTREE",
                "FuzorMaterial", "SHADOWCACHEMESH", "FUZORINSTANCE", "FuzorMaterial", "SHADOWCACHEMESH", "FuzorMaterial", "SHADOWCACHEMESH", "STOPSYNC", "SAVEREADY", "STOPSYNC", "SAVEREADY" }, messages);
            Assert.Contains("DOCUMENTOPEN id=0 documents=\"Site.nwc\"", lines);
            Assert.Contains("STARTSYNC id=0 count=4", lines);
            // The tree's root, Site.nwc, Level 1 and the four triangle items; the line item is out while lines are off.
            Assert.Contains("SELECTIONTREE id=0 nodes=7", lines);
            Assert.Contains(lines, l => l.StartsWith("FuzorMaterial") && l.EndsWith("name=\"Concrete\""));
            Assert.Contains(lines, l => l.StartsWith("FuzorMaterial") && l.EndsWith("name=\"Brick\""));
            // The floor has no material tab: its material is its geometry's colour (0.55, 0.35, 0.2).
            Assert.Contains(lines, l => l.StartsWith("FuzorMaterial") && l.EndsWith("name=\"Color (140, 89, 51)\""));
            // The box welds to 24 vertices (4 a face, as the face normals differ) and 12 triangles.
            Assert.Contains(lines, l => l.StartsWith("SHADOWCACHEMESH") && l.EndsWith("vertices=24 triangles=12 params=3"));
            // The floor's parameters hold its user tab: file, item, class and the tab's property, and more.
            Assert.Contains(lines, l => l.StartsWith("SHADOWCACHEMESH") && l.Contains("vertices=4 triangles=2"));
            Assert.Equal("SAVEREADY id=0 final=true", lines.Last(l => l.StartsWith("SAVEREADY")));
        }

        [Fact]
        public void MaterialTabPropertiesSetTheMaterial()
        {
            // A generic material: a bump amount, an image fade, then a glossiness that carries no fade.
            ModelItem root = new ModelItem("Rough.nwc", "LcOaPartition", "File");
            PropertyCategory tab = new PropertyCategory("LcOaProteinMaterialAttribute", "Autodesk Material");
            tab.Properties.Add(new DataProperty("generic_bump_amount", "Bump", VariantData.FromDouble(0.5)));
            tab.Properties.Add(new DataProperty("generic_diffuse_image_fade", "Fade", VariantData.FromDouble(0.3)));
            tab.Properties.Add(new DataProperty("generic_glossiness", "Glossiness", VariantData.FromDouble(0.4)));
            TestModel.Item(root, "Slab", TestModel.Slab(), 0, "Rough", 0.5, 0.4, 0.3).PropertyCategories.Add(tab);
            Document document = new Document();
            document.Models.Add(new Model("Rough.nwc", root));
            Application.SetMainDocument(document);
            using (DocumentTree tree = new DocumentTree(null, false))
            {
                FuzorMaterialCommand material = new FuzorMaterialCommand(tree.GetRoot().m_Children[0].m_Children[0]);
                double Field(string name) => (double)typeof(FuzorMaterialCommand).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(material);
                // The bump amount is scaled by 10, and the fade holds after the later property.
                Assert.Equal(5, Field("mBumpScale"), 6);
                Assert.Equal(0.3, Field("mDiffuseUsagePercent"), 6);
            }
        }
    }
}
