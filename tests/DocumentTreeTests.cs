/*
 * Checks how DocumentTree turns the Navisworks main document into nodes, and how FragmentGeometry
 * merges an item's fragments. TwoModels installs two models as the main document, and each
 * DocumentTree built afterwards reads that document. The tree test covers partitions, ids, hidden
 * items, geometry counts, instancing of shared geometry, and the AddRef/DisposeNode release order.
 * A second tree built with lines turned on shows the line item becoming geometry.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Interop.ComApi;
using VelneTo;
using Xunit;

namespace Fuzor.Tests
{
    [Collection("Link")]
    public class DocumentTreeTests
    {
        /// <summary>
        /// A.nwd: Level with Box 1, a hidden item with a child, Box 2 (Box 1's geometry) and a line;
        /// B.nwc: a slab.
        /// </summary>
        private static void TwoModels()
        {
            ModelItem a = new ModelItem("root A", "LcOaPartition", "File");
            ModelItem level = a.AddChild(new ModelItem("Level", "LcOaNode", "Group"));
            PrimitiveGeometry box = TestModel.Box();
            Item(level, "Box 1", box, 0);
            ModelItem hidden = Item(level, "Hidden", TestModel.Slab(), 0);
            hidden.IsHidden = true;
            Item(hidden, "Hidden child", TestModel.Slab(), 0);
            // Box 2 reuses the same PrimitiveGeometry object as Box 1, shifted by 5, which lets
            // the tree treat it as an instance of Box 1.
            Item(level, "Box 2", box, 5);
            Item(level, "Line", TestModel.Line(), 0);
            ModelItem b = new ModelItem("root B", "LcOaPartition", "File");
            Item(b, "Slab", TestModel.Slab(), 0);
            Document document = new Document();
            document.Models.Add(new Model("C:\\Models\\A.nwd", a));
            // One path uses backslashes and the other forward slashes; the node names in the tree
            // are just the file names.
            document.Models.Add(new Model("/data/B.nwc", b));
            Application.SetMainDocument(document);
        }

        [Fact]
        public void TreeHoldsVisiblePartitionsItemsAndInstances()
        {
            TwoModels();
            // The second argument false leaves lines out; the second tree below passes true.
            using (DocumentTree tree = new DocumentTree(null, false))
            {
                DocumentNode root = tree.GetRoot();
                Assert.Equal(new[] { "A.nwd", "B.nwc" }, root.m_Children.Select(n => n.DisplayName));
                // With more than one model, the file names are joined with '+'.
                Assert.Equal("A.nwd+B.nwc", tree.GetFilename());
                DocumentNode partA = root.m_Children[0], partB = root.m_Children[1];
                Assert.True(partA.m_bIsPartition && partB.m_bIsPartition);
                Assert.Equal("C:\\Models\\A.nwd", partA.GetPartitionFilename());

                // Hidden items are left out but use up their ids (4 and 5).
                DocumentNode level = partA.m_Children.Single();
                Assert.Equal(new[] { "Box 1", "Box 2", "Line" }, level.m_Children.Select(n => n.DisplayName));
                // The ids skip the hidden pair (4 and 5), while the child path index counts only
                // the children that were kept: 1, 2, 3.
                Assert.Equal(new[] { 3, 6, 7 }, level.m_Children.Select(n => n.m_dwUniqueId));
                Assert.Equal(new[] { 1, 2, 3 }, level.m_Children.Select(n => n.m_dwChildPathIndex));
                Assert.Equal(10, tree.GetLastUniqueId());
                DocumentNode box1 = level.m_Children[0], box2 = level.m_Children[1], line = level.m_Children[2];
                Assert.Same(partA, box1.m_Partition);

                // Without lines the line item holds no geometry.
                Assert.Equal(DocumentNodeType.Geometry, box1.m_eType);
                Assert.Equal(DocumentNodeType.Group, line.m_eType);
                // A box is 12 triangles, two per side.
                Assert.Equal(12, box1.GetPrimitiveCount());
                // Without lines, only Box 1, Box 2 and the slab are geometry: the root has 3,
                // partition A has 2, and Level has 2.
                Assert.Equal(new[] { 3, 2, 2 }, new[] { root, partA, level }.Select(n => n.m_dwNumGeometryDescendents));
                Assert.Equal(new[] { box1, box2, partB.m_Children[0] }, root.GetGeometryDescendents());

                // Box 2 points to Box 1 as its first instance, and Box 1 counts one other
                // instance.
                Assert.Same(box1, box2.m_FirstInstance);
                Assert.Null(box1.m_FirstInstance);
                Assert.Equal(1, box1.m_dwNumOtherInstances);
                // The instanced-child flag is set on Level and also on partition A above it.
                Assert.True(level.m_bHasInstancedChild && partA.m_bHasInstancedChild);
                Assert.False(partB.m_bHasInstancedChild);

                // As the sync does: each sent node is referenced, then released.
                DocumentNode slab = partB.m_Children[0];
                tree.AddRef(box1);
                tree.AddRef(box2);
                tree.AddRef(slab);
                // Disposing Box 1 clears its children and leaves a null in its slot in the parent,
                // so the indices of the other children stay the same.
                tree.DisposeNode(box1);
                Assert.Null(box1.m_Children);
                Assert.Equal(new[] { null, box2, line }, level.m_Children);
                tree.DisposeNode(box2);
                // Releasing Box 2 removes one instance from Box 1's count, taking it from 1 to 0.
                Assert.Equal(0, box1.m_dwNumOtherInstances);
                Assert.Equal(new[] { null, null, line }, level.m_Children);
                // The line keeps its parent; the slab was B's last child, so B goes with it.
                Assert.NotNull(level.m_Children);
                tree.DisposeNode(slab);
                Assert.Null(partB.m_Children);
                // Partition B lost its last child, so its slot in the root is also nulled.
                Assert.Equal(new[] { partA, null }, root.m_Children);
            }

            using (DocumentTree tree = new DocumentTree(null, true))
            {
                DocumentNode level = tree.GetRoot().m_Children[0].m_Children[0];
                DocumentNode line = level.m_Children[2];
                Assert.Equal(DocumentNodeType.Geometry, line.m_eType);
                // With lines turned on, the line item becomes geometry with one primitive, which
                // raises Level's count to 3 and the root's to 4.
                Assert.True(line.m_bHasLines && level.m_bHasLineDescendents);
                Assert.Equal(1, line.GetPrimitiveCount());
                Assert.Equal(3, level.m_dwNumGeometryDescendents);
                Assert.Equal(4, tree.GetRoot().m_dwNumGeometryDescendents);
            }
        }

        [Fact]
        public void FragmentGeometryIsInTheFirstFragmentsSpaceAndDoubleSided()
        {
            PrimitiveGeometry triangle = new PrimitiveGeometry();
            triangle.AddTriangle(new PrimitiveVertex(0, 0, 0), new PrimitiveVertex(1, 0, 0), new PrimitiveVertex(0, 1, 0));
            ModelItem root = new ModelItem("root", "LcOaPartition", "File");
            ModelItem item = root.AddChild(new ModelItem("Two", "LcOaSceneBaseClass", "Geometry"));
            // Fragment 0 turns 90 degrees about z (x to y), fragment 1 90 degrees about x (y to z);
            // both move by (10, 0, 0).
            item.AddFragment(triangle, new double[] { 0, 1, 0, 0, -1, 0, 0, 0, 0, 0, 1, 0, 10, 0, 0, 1 });
            // Each matrix holds 16 values in rows, with the translation in elements 12 to 14; a
            // point is multiplied as a row vector.
            item.AddFragment(triangle, new double[] { 1, 0, 0, 0, 0, 0, 1, 0, 0, -1, 0, 0, 10, 0, 0, 1 });
            Document document = new Document();
            document.Models.Add(new Model("T.nwd", root));
            Application.SetMainDocument(document);

            using (DocumentTree tree = new DocumentTree(null, false))
            using (FragmentGeometry geometry = new FragmentGeometry(nwEVertexProperty.eNORMAL, tree.GetRoot().m_Children[0].m_Children[0], true, false, false))
            {
                List<double> expected = new List<double>();
                // Fragment 0 as it is; fragment 1 lands at (0,0,0) (0,-1,0) (0,0,1) facing -x there.
                Triangle(expected, new[] { 0.0, 0, 0, 1, 0, 0, 0, 1, 0 }, new[] { 0.0, 0, 1 });
                // Fragment 1's world corners (10,0,0) (11,0,0) (10,0,1) are moved back by (10,0,0)
                // and turned by the inverse of fragment 0's rotation, giving (0,0,0) (0,-1,0)
                // (0,0,1). Their cross product is (-1,0,0).
                Triangle(expected, new[] { 0.0, 0, 0, 0, -1, 0, 0, 0, 1 }, new[] { -1.0, 0, 0 });
                MathTests.AssertNear(expected.ToArray(), geometry.m_Triangles);
                Assert.Null(geometry.m_Lines);
                Assert.Null(geometry.m_Points);
            }
        }

        /// <summary>
        /// The triangle's 3 vertices (x, y, z, normal, uv 0), then its back face: order 0 2 1, normal negated.
        /// </summary>
        private static void Triangle(List<double> list, double[] p, double[] n)
        {
            foreach (int i in new[] { 0, 1, 2 })
            {
                // 8 doubles per vertex: position, normal, and two zero uv values.
                list.AddRange(new[] { p[i * 3], p[i * 3 + 1], p[i * 3 + 2], n[0], n[1], n[2], 0, 0 });
            }
            foreach (int i in new[] { 0, 2, 1 })
            {
                // The back face uses order 0, 2, 1 so that its winding matches the negated normal.
                list.AddRange(new[] { p[i * 3], p[i * 3 + 1], p[i * 3 + 2], -n[0], -n[1], -n[2], 0, 0 });
            }
        }

        private static ModelItem Item(ModelItem parent, string name, PrimitiveGeometry geometry, double tx)
        {
            // No material and a mid-grey colour.
            return TestModel.Item(parent, name, geometry, tx, null, 0.5, 0.5, 0.5);
        }
    }
}
