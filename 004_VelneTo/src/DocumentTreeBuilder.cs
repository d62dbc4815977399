using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.ComApi;
using Autodesk.Navisworks.Api.Interop.ComApi;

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
        /// Makes the node a geometry node when its own fragments, read through the COM bridge, hold
        /// triangles, points, or lines with lines included, and gives it the item's geometry colour.
        /// An item whose fragments hold the same primitives in fragment space as an earlier item's,
        /// and whose material is the same, is an instance of that item's node.
        /// </summary>
        private void AddFragments(DocumentNode node, ModelItem item, Dictionary<GeometryKey, DocumentNode> firstInstances)
        {
            if (!item.HasGeometry)
            {
                return;
            }
            InwOaPath path = ComApiBridge.ToInwOaPath(item);
            int[] itemPath = ToArray<int>(path.ArrayData);
            PrimitiveReader reader = new PrimitiveReader(this.m_bIncludeLines);
            foreach (InwOaFragment3 fragment in path.Fragments())
            {
                // The path's fragments include those of the items below it; only the item's own count.
                if (!ToArray<int>(fragment.path.ArrayData).SequenceEqual(itemPath))
                {
                    continue;
                }
                FragmentInfo info = new FragmentInfo(fragment);
                info.mLocalToWorld = ToArray<double>(fragment.GetLocalToWorldMatrix().Matrix);
                reader.Begin(info);
                fragment.GenerateSimplePrimitives(nwEVertexProperty.eNONE, reader);
                info.m_dwPrimitiveCount = reader.m_dwTriangles + reader.m_dwLines + reader.m_dwPoints;
                if (info.m_dwPrimitiveCount == 0)
                {
                    continue;
                }
                reader.m_Key.Add(0);
                node.GetFragments().Add(info);
                node.ExtendBoundingBox(WorldBox(info));
                node.m_bHasTriangles |= reader.m_dwTriangles > 0;
                node.m_bHasLines |= reader.m_dwLines > 0;
                node.m_bHasPoints |= reader.m_dwPoints > 0;
            }
            if (!node.HasFragments())
            {
                return;
            }
            node.m_eType = DocumentNodeType.Geometry;
            ModelGeometry geometry = item.Geometry;
            if (geometry.ActiveColor != null)
            {
                node.m_bHaveAppearance = true;
                node.Appearance = new Appearance();
                node.Appearance.DiffuseColorR = geometry.ActiveColor.R;
                node.Appearance.DiffuseColorG = geometry.ActiveColor.G;
                node.Appearance.DiffuseColorB = geometry.ActiveColor.B;
                node.Appearance.Transparency = geometry.ActiveTransparency;
            }
            node.UpdateAncestorPrimitiveTypes();
            for (DocumentNode ancestor = node.m_Parent; ancestor != null; ancestor = ancestor.m_Parent)
            {
                ancestor.m_dwNumGeometryDescendents++;
            }

            // An instance message carries no material, so only items of one material are instances.
            reader.m_Key.Add(new Fuzor_Navisworks.FuzorMaterialCommand(node).mMaterialId);
            GeometryKey key = new GeometryKey(reader.m_Key);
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

        /// <summary>
        /// A zero-based copy of a host array (those are one-based).
        /// </summary>
        private static T[] ToArray<T>(object value)
        {
            Array array = (Array)value;
            T[] result = new T[array.Length];
            Array.Copy(array, result, array.Length);
            return result;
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
        /// Counts the triangles, points and (when included) lines of one fragment at a time and grows
        /// its local box. The key holds all fragments' primitives in order: each primitive's vertex
        /// count, then its vertices' coordinates; a 0 ends each fragment that holds any.
        /// </summary>
        private class PrimitiveReader : InwSimplePrimitivesCB
        {
            public readonly List<double> m_Key = new List<double>();
            public int m_dwTriangles, m_dwLines, m_dwPoints;
            private readonly bool m_bIncludeLines;
            private FragmentInfo m_Info;

            public PrimitiveReader(bool includeLines)
            {
                this.m_bIncludeLines = includeLines;
            }

            public void Begin(FragmentInfo info)
            {
                this.m_Info = info;
                info.vMinPos = new double[] { double.MaxValue, double.MaxValue, double.MaxValue };
                info.vMaxPos = new double[] { double.MinValue, double.MinValue, double.MinValue };
                this.m_dwTriangles = this.m_dwLines = this.m_dwPoints = 0;
            }

            public void Triangle(InwSimpleVertex v1, InwSimpleVertex v2, InwSimpleVertex v3)
            {
                this.m_dwTriangles++;
                this.Add(v1, v2, v3);
            }

            public void Line(InwSimpleVertex v1, InwSimpleVertex v2)
            {
                if (this.m_bIncludeLines)
                {
                    this.m_dwLines++;
                    this.Add(v1, v2);
                }
            }

            public void Point(InwSimpleVertex v1)
            {
                this.m_dwPoints++;
                this.Add(v1);
            }

            public void SnapPoint(InwSimpleVertex v1)
            {
            }

            /// <summary>
            /// Coordinates come as a one-based array of floats.
            /// </summary>
            private void Add(params InwSimpleVertex[] vertices)
            {
                this.m_Key.Add(vertices.Length);
                foreach (InwSimpleVertex vertex in vertices)
                {
                    Array coord = (Array)vertex.coord;
                    for (int i = 0; i < 3; i++)
                    {
                        double value = (float)coord.GetValue(i + 1);
                        this.m_Key.Add(value);
                        this.m_Info.vMinPos[i] = Math.Min(this.m_Info.vMinPos[i], value);
                        this.m_Info.vMaxPos[i] = Math.Max(this.m_Info.vMaxPos[i], value);
                    }
                }
            }
        }

        /// <summary>
        /// An item's primitives as PrimitiveReader records them, then its material id, compared by value.
        /// </summary>
        private class GeometryKey
        {
            private readonly List<double> m_Values;
            private readonly int m_Hash = 17;

            public GeometryKey(List<double> values)
            {
                this.m_Values = values;
                foreach (double value in values)
                {
                    this.m_Hash = this.m_Hash * 31 + value.GetHashCode();
                }
            }

            public override int GetHashCode()
            {
                return this.m_Hash;
            }

            public override bool Equals(object obj)
            {
                GeometryKey other = obj as GeometryKey;
                return other != null && other.m_Values.SequenceEqual(this.m_Values);
            }
        }
    }
}
