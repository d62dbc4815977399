using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Autodesk.Navisworks.Api;

namespace VelneTo
{
    public partial class DocumentNode
    {
        /// <summary>
        /// The host item this node was built from; null for the tree's root.
        /// </summary>
        internal ModelItem m_HostItem = null;
        private List<CategoryInfo> m_MaterialCategories = null;
        private List<CategoryInfo> m_OtherCategories = null;

        private static readonly HashSet<string> s_MaterialCategoryNames = new HashSet<string>
        {
            "LcOaExMaterial", "LcRevitMaterialProperties", "LcOaProteinMaterialAttribute", "LcOp3dsMaterial", "LcOpDwgMaterial"
        };

        /// <summary>
        /// World-space box of the node's fragments and of its descendants.
        /// </summary>
        public BoundingBox3D GetBoundingBox()
        {
            return this.m_BoundingBox;
        }

        internal void ExtendBoundingBox(BoundingBox3D box)
        {
            this.m_BoundingBox = this.m_BoundingBox.Extend(box);
        }

        /// <summary>
        /// Triangles, points and (when the tree includes lines) lines of the node's own fragments,
        /// counted once and then cached.
        /// </summary>
        public int GetPrimitiveCount()
        {
            if (!this.m_bHaveCachedPrimitiveCount)
            {
                int count = 0;
                if (this.m_FragmentCache != null)
                {
                    foreach (FragmentInfo fragment in this.m_FragmentCache)
                    {
                        if (fragment != null)
                        {
                            count += fragment.m_dwPrimitiveCount;
                        }
                    }
                }
                this.m_dwCachedPrimitiveCount = count;
                this.m_bHaveCachedPrimitiveCount = true;
            }
            return this.m_dwCachedPrimitiveCount;
        }

        /// <summary>
        /// The nearest GUID of this node or an ancestor below the partition; null if none.
        /// </summary>
        public unsafe string FindGUID()
        {
            return this.FindGUID(null, false);
        }

        /// <summary>
        /// The host item's instance GUID; an empty GUID leaves m_GUID null.
        /// </summary>
        internal unsafe void FillGUID(StateWrapper* pState)
        {
            if (this.m_GUID == null && this.m_HostItem != null && this.m_HostItem.InstanceGuid != Guid.Empty)
            {
                this.m_GUID = this.m_HostItem.InstanceGuid.ToString();
            }
        }

        /// <summary>
        /// Splits the host item's property tabs into material tabs and all others once; repeated
        /// calls return the same lists and objects.
        /// </summary>
        private List<CategoryInfo> FillCategories(bool material)
        {
            if (this.m_MaterialCategories == null)
            {
                this.m_MaterialCategories = new List<CategoryInfo>();
                this.m_OtherCategories = new List<CategoryInfo>();
                if (this.m_HostItem != null)
                {
                    foreach (PropertyCategory category in this.m_HostItem.PropertyCategories)
                    {
                        if (s_MaterialCategoryNames.Contains(category.Name))
                        {
                            this.m_MaterialCategories.Add(new CategoryInfo(category));
                        }
                        else
                        {
                            this.m_OtherCategories.Add(new CategoryInfo(category));
                        }
                    }
                }
            }
            return material ? this.m_MaterialCategories : this.m_OtherCategories;
        }
    }

    public partial class DocumentTree
    {
        /// <summary>
        /// Builds the tree of the main document: a root, one partition node per model (named by
        /// the model's file name) standing for the model's root item, then the visible items below.
        /// Hidden items are left out but use up ids, so the ids of the others do not depend on
        /// visibility. Stops early when the progress is canceled.
        /// </summary>
        public DocumentTree(Progress progress, bool includeLines)
        {
            this.m_bIncludeLines = includeLines;
            this.m_Nodes = new List<DocumentNode>();
            this.m_Root = new DocumentNode();
            this.m_Root.m_eType = DocumentNodeType.Group;
            this.m_Root.m_Tree = this;
            this.m_Root.m_Children = new List<DocumentNode>();
            this.m_Root.m_dwUniqueId = this.GetNextUniqueIdForNode(this.m_Root);

            Dictionary<GeometryKey, DocumentNode> firstInstances = new Dictionary<GeometryKey, DocumentNode>();
            Document document = Application.MainDocument;
            if (document == null)
            {
                return;
            }
            foreach (Model model in document.Models)
            {
                if (progress != null && progress.IsCanceled)
                {
                    return;
                }
                if (model.RootItem.IsHidden)
                {
                    this.SkipHiddenItem(model.RootItem);
                    continue;
                }
                DocumentNode partition = this.AddNode(this.m_Root, model.RootItem, null, progress, firstInstances);
                // Either separator ends the folder part, so host paths read the same on any system.
                partition.DisplayName = model.FileName.Substring(model.FileName.LastIndexOfAny(new char[] { '/', '\\' }) + 1);
                partition.m_bIsPartition = true;
                partition.m_PartitionFileName = model.FileName;
                this.m_Root.ExtendBoundingBox(partition.GetBoundingBox());
                this.m_BoundingBox = this.m_Root.GetBoundingBox();
            }
        }

        public BoundingBox3D GetBoundingBox()
        {
            return this.m_BoundingBox;
        }

        private void SkipHiddenItem(ModelItem item)
        {
            this.GetNextUniqueIdForHiddenNode();
            foreach (ModelItem child in item.Children)
            {
                this.SkipHiddenItem(child);
            }
        }

        /// <summary>
        /// Adds the item as the next child of parent (its 1-based path index is its place in the
        /// parent's list), then its visible children. The partition is null while adding one.
        /// </summary>
        private DocumentNode AddNode(DocumentNode parent, ModelItem item, DocumentNode partition, Progress progress, Dictionary<GeometryKey, DocumentNode> firstInstances)
        {
            DocumentNode node = new DocumentNode();
            node.m_HostItem = item;
            node.m_eType = DocumentNodeType.Group;
            node.DisplayName = item.DisplayName;
            node.ClassName = item.ClassName;
            node.ClassDisplayName = item.ClassDisplayName;
            node.m_Tree = this;
            node.m_Parent = parent;
            node.m_Partition = partition;
            node.m_Children = new List<DocumentNode>();
            node.m_dwUniqueId = this.GetNextUniqueIdForNode(node);
            node.m_bIsLayer = item.ClassDisplayName == "Layer";
            if (node.m_bIsLayer)
            {
                parent.m_bHasLayerChild = true;
            }
            parent.m_Children.Add(node);
            node.m_dwChildPathIndex = parent.m_Children.Count;
            parent.m_dwNumNonNullChildren++;

            this.AddFragments(node, item, firstInstances);

            foreach (ModelItem child in item.Children)
            {
                if (progress != null && progress.IsCanceled)
                {
                    break;
                }
                if (child.IsHidden)
                {
                    this.SkipHiddenItem(child);
                    continue;
                }
                DocumentNode childNode = this.AddNode(node, child, partition ?? node, progress, firstInstances);
                node.ExtendBoundingBox(childNode.GetBoundingBox());
            }
            return node;
        }

        /// <summary>
        /// Makes the node a geometry node when its fragments hold triangles, points, or lines with
        /// lines included. An item whose fragments use the same geometries as an earlier item is an
        /// instance of that item's node.
        /// </summary>
        private void AddFragments(DocumentNode node, ModelItem item, Dictionary<GeometryKey, DocumentNode> firstInstances)
        {
            List<PrimitiveGeometry> geometries = new List<PrimitiveGeometry>();
            foreach (ModelFragment fragment in item.Fragments)
            {
                PrimitiveGeometry geometry = fragment.Geometry;
                int lineCount = this.m_bIncludeLines ? geometry.LineCount : 0;
                int count = geometry.TriangleCount + lineCount + geometry.PointCount;
                if (count == 0)
                {
                    continue;
                }
                FragmentInfo info = new FragmentInfo(fragment);
                info.mLocalToWorld = (double[])fragment.LocalToWorld.Clone();
                info.m_dwPrimitiveCount = count;
                info.vMinPos = new double[] { double.MaxValue, double.MaxValue, double.MaxValue };
                info.vMaxPos = new double[] { double.MinValue, double.MinValue, double.MinValue };
                ExtendLocalBox(info, geometry.Triangles);
                ExtendLocalBox(info, geometry.Points);
                if (lineCount > 0)
                {
                    ExtendLocalBox(info, geometry.Lines);
                }
                node.GetFragments().Add(info);
                node.ExtendBoundingBox(WorldBox(info));
                node.m_bHasTriangles |= geometry.TriangleCount > 0;
                node.m_bHasLines |= lineCount > 0;
                node.m_bHasPoints |= geometry.PointCount > 0;
                geometries.Add(geometry);
            }
            if (geometries.Count == 0)
            {
                return;
            }
            node.m_eType = DocumentNodeType.Geometry;
            node.UpdateAncestorPrimitiveTypes();
            for (DocumentNode ancestor = node.m_Parent; ancestor != null; ancestor = ancestor.m_Parent)
            {
                ancestor.m_dwNumGeometryDescendents++;
            }

            GeometryKey key = new GeometryKey(geometries);
            DocumentNode first;
            if (firstInstances.TryGetValue(key, out first))
            {
                // Both sides are marked, so neither is merged into a composite and the instance can
                // reuse the first one's symbol.
                if (first.m_dwNumOtherInstances == 0)
                {
                    first.MarkAncestorsHaveInstancedChild();
                }
                first.m_dwNumOtherInstances++;
                node.m_FirstInstance = first;
                node.MarkAncestorsHaveInstancedChild();
            }
            else
            {
                firstInstances.Add(key, node);
            }
        }

        private static void ExtendLocalBox(FragmentInfo info, List<PrimitiveVertex> vertices)
        {
            foreach (PrimitiveVertex vertex in vertices)
            {
                for (int i = 0; i < 3; i++)
                {
                    info.vMinPos[i] = Math.Min(info.vMinPos[i], vertex.Coord[i]);
                    info.vMaxPos[i] = Math.Max(info.vMaxPos[i], vertex.Coord[i]);
                }
            }
        }

        /// <summary>
        /// World box of the 8 corners of the fragment's local box (row vector times the matrix).
        /// </summary>
        private static BoundingBox3D WorldBox(FragmentInfo info)
        {
            double[] m = info.mLocalToWorld;
            double[] min = { double.MaxValue, double.MaxValue, double.MaxValue };
            double[] max = { double.MinValue, double.MinValue, double.MinValue };
            for (int corner = 0; corner < 8; corner++)
            {
                double x = (corner & 4) == 0 ? info.vMinPos[0] : info.vMaxPos[0];
                double y = (corner & 2) == 0 ? info.vMinPos[1] : info.vMaxPos[1];
                double z = (corner & 1) == 0 ? info.vMinPos[2] : info.vMaxPos[2];
                for (int i = 0; i < 3; i++)
                {
                    double w = x * m[i] + y * m[4 + i] + z * m[8 + i] + m[12 + i];
                    min[i] = Math.Min(min[i], w);
                    max[i] = Math.Max(max[i], w);
                }
            }
            return new BoundingBox3D(new Point3D(min[0], min[1], min[2]), new Point3D(max[0], max[1], max[2]));
        }

        /// <summary>
        /// The geometries of an item's fragments in order, compared by reference.
        /// </summary>
        private class GeometryKey
        {
            private readonly List<PrimitiveGeometry> m_Geometries;
            private readonly int m_Hash = 17;

            public GeometryKey(List<PrimitiveGeometry> geometries)
            {
                this.m_Geometries = geometries;
                foreach (PrimitiveGeometry geometry in geometries)
                {
                    this.m_Hash = this.m_Hash * 31 + RuntimeHelpers.GetHashCode(geometry);
                }
            }

            public override int GetHashCode()
            {
                return this.m_Hash;
            }

            public override bool Equals(object obj)
            {
                GeometryKey other = obj as GeometryKey;
                if (other == null || other.m_Geometries.Count != this.m_Geometries.Count)
                {
                    return false;
                }
                for (int i = 0; i < this.m_Geometries.Count; i++)
                {
                    if (!object.ReferenceEquals(other.m_Geometries[i], this.m_Geometries[i]))
                    {
                        return false;
                    }
                }
                return true;
            }
        }
    }
}
