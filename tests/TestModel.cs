/*
 * Builds a small in-memory host model for the tests. Box, Slab and Line make primitive geometry.
 * Item hangs that geometry under a parent with a transform and a material tab holding a name and
 * colour. Site joins these into a one-level tree, wraps it in a metre-unit document and makes that
 * the application's main document.
 */
using System.Collections.Generic;
using Autodesk.Navisworks.Api;

namespace Fuzor.Tests
{
    /// <summary>
    /// Builds host documents for the tests: a unit box, a slab and a line, items that carry them.
    /// </summary>
    static class TestModel
    {
        public static PrimitiveGeometry Box()
        {
            PrimitiveGeometry g = new PrimitiveGeometry();
            // Corners 0 to 3 form the bottom face at z = 0 and corners 4 to 7 form the top face at
            // z = 1, both in the same order around.
            double[][] c = { new double[] { 0, 0, 0 }, new double[] { 1, 0, 0 }, new double[] { 1, 1, 0 }, new double[] { 0, 1, 0 },
                             new double[] { 0, 0, 1 }, new double[] { 1, 0, 1 }, new double[] { 1, 1, 1 }, new double[] { 0, 1, 1 } };
            // Each triple of corner indices is one triangle, two per cube face, so 36 indices give
            // 12 triangles.
            int[] faces = { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 3, 7, 6, 3, 6, 2, 0, 4, 7, 0, 7, 3, 1, 2, 6, 1, 6, 5 };
            for (int i = 0; i < faces.Length; i += 3)
            {
                g.AddTriangle(V(c[faces[i]]), V(c[faces[i + 1]]), V(c[faces[i + 2]]));
            }
            return g;
        }

        public static PrimitiveGeometry Slab()
        {
            PrimitiveGeometry g = new PrimitiveGeometry();
            // The two triangles share the diagonal from (-1,-1) to (4,3), covering a 5 by 4
            // rectangle at z = 0 that takes in both columns' footprints.
            g.AddTriangle(new PrimitiveVertex(-1, -1, 0), new PrimitiveVertex(4, -1, 0), new PrimitiveVertex(4, 3, 0));
            g.AddTriangle(new PrimitiveVertex(-1, -1, 0), new PrimitiveVertex(4, 3, 0), new PrimitiveVertex(-1, 3, 0));
            return g;
        }

        public static PrimitiveGeometry Line()
        {
            PrimitiveGeometry g = new PrimitiveGeometry();
            // The segment runs at y = -2, just outside the slab's y range of -1 to 3.
            g.AddLine(new PrimitiveVertex(-1, -2, 0), new PrimitiveVertex(4, -2, 0));
            return g;
        }

        public static ModelItem Item(ModelItem parent, string name, PrimitiveGeometry geometry, double tx, string material, double r, double g, double b)
        {
            ModelItem item = parent.AddChild(new ModelItem(name, "LcOaSceneBaseClass", "Geometry"));
            if (geometry != null)
            {
                // Only element 12 differs from the identity matrix, so tx shifts the fragment
                // along x: Column B at tx = 2 spans x 2 to 3.
                item.AddFragment(geometry, new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, tx, 0, 0, 1 });
            }
            PropertyCategory category = new PropertyCategory("LcOaExMaterial", "Item Material");
            // With a null material the tab keeps only the three colour values, as for Grid A.
            if (material != null)
            {
                category.Properties.Add(new DataProperty("LcOaSceneBaseUserName", "Name", VariantData.FromDisplayString(material)));
            }
            category.Properties.Add(new DataProperty("LcOaMaterialDiffuse0", "Red", VariantData.FromDouble(r)));
            category.Properties.Add(new DataProperty("LcOaMaterialDiffuse1", "Green", VariantData.FromDouble(g)));
            category.Properties.Add(new DataProperty("LcOaMaterialDiffuse2", "Blue", VariantData.FromDouble(b)));
            item.PropertyCategories.Add(category);
            return item;
        }

        /// <summary>
        /// Site.nwc: Level 1 with Column A and Column B (one box geometry, two places), Floor (a slab
        /// with a user tab and, instead of a material tab, a geometry colour) and Grid A (a line); the
        /// main document is set to it.
        /// </summary>
        public static Document Site()
        {
            ModelItem root = new ModelItem("Site.nwc", "LcOaPartition", "File");
            ModelItem level = root.AddChild(new ModelItem("Level 1", "LcOaNode", "Group"));
            // Both columns share one geometry instance and differ only in their transforms.
            PrimitiveGeometry box = Box();
            Item(level, "Column A", box, 0, "Concrete", 0.6, 0.6, 0.55);
            Item(level, "Column B", box, 2, "Concrete", 0.6, 0.6, 0.55);
            // Floor is built here rather than through Item, so it gets no material tab and takes
            // its colour from GeometryColor instead.
            ModelItem floor = level.AddChild(new ModelItem("Floor", "LcOaSceneBaseClass", "Geometry"));
            floor.AddFragment(Slab(), null);
            floor.GeometryColor = new Color(0.55, 0.35, 0.2);
            PropertyCategory tab = new PropertyCategory("LcOaPropOverrideCat", "Site Data");
            tab.Properties.Add(new DataProperty("Phase", "Phase", VariantData.FromDisplayString("Phase 1")));
            floor.PropertyCategories.Add(tab);
            Item(level, "Grid A", Line(), 0, null, 0.1, 0.1, 0.9);
            Document document = new Document();
            document.Units = Units.Meters;
            document.Models.Add(new Model("C:\\Models\\Site.nwc", root));
            // Code that reads the application's main document will see this one.
            Application.SetMainDocument(document);
            return document;
        }

        private static PrimitiveVertex V(double[] c)
        {
            // Reads the first three entries as x, y and z.
            return new PrimitiveVertex(c[0], c[1], c[2]);
        }
    }
}
