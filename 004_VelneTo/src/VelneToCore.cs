/*
 * Models a document as a tree of nodes and manages their lifetime. A DocumentNode holds per-node
 * flags, parent and child links, a lazily created fragment list, cached counts and hashes, and a
 * pointer to a native companion object. A DocumentTree owns the root and a flat list of registered
 * nodes, and hands out sequential ids. Releasing nodes is reference counted: AddRef raises the
 * count on a node and every ancestor, and the public DisposeNode lowers it again. When a node's
 * count reaches zero, the node's subtree is released, and the release can cascade up to parents
 * that are left with no children and no references. The file also holds a geometry holder, a
 * number formatting helper and a node-and-fragment pair.
 */
using System;
using System.Collections.Generic;
using Autodesk.Navisworks.Api;

namespace VelneTo
{
    public partial class DocumentNode : IDisposable
    {
        public int m_dwUniqueId = 0;
        public DocumentNodeType m_eType;
        public string ClassName;
        public string ClassDisplayName;
        public string DisplayName;
        public string m_GUID;
        public bool m_bIsPartition = false;
        public bool m_bIsLayer = false; 
        public bool m_bIsDwgBlock = false; 
        public bool m_bHasLayerChild = false;
        public bool m_bHasInstancedChild = false;
        public bool m_bHasTriangles = false;
        public bool m_bHasLines = false;
        public bool m_bHasPoints = false;
        public bool m_bHasTriangleDescendents = false;
        public bool m_bHasLineDescendents = false;
        public bool m_bHasPointDescendents = false;
        /// <summary>
        /// When this is zero on a non-geometry node, AppendGeometryDescendents does not walk into
        /// its children at all.
        /// </summary>
        public int m_dwNumGeometryDescendents = 0; 
        /// <summary>
        /// DisposeNode lowers this by one when a node that names this one as its m_FirstInstance is
        /// released.
        /// </summary>
        public int m_dwNumOtherInstances = 0;
        public bool m_bUsedByFuzor = false; 
        public ulong m_qwFuzorObjectId = 0;
        public List<SubListSelTree> m_SelTreeSubList = null;
        public bool m_bHaveAppearance = false;
        public Appearance Appearance;
        /// <summary>
        /// One-based slot of this node in its parent's m_Children. DisposeNode clears slot
        /// m_dwChildPathIndex - 1, so a value of 3 clears m_Children[2].
        /// </summary>
        public int m_dwChildPathIndex = -1;
        public DocumentTree m_Tree = null;
        public DocumentNode m_Parent = null;
        public List<DocumentNode> m_Children = null;
        public DocumentNode m_FirstInstance = null;
        public DocumentNode m_Partition;
        /// <summary>
        /// Freed by Cleanup or DisposeNode, which call DisposeCppObject and then delete, and then
        /// set it to null so a later call skips it.
        /// </summary>
        internal unsafe DocumentNodeInternal* m_pInternal = null;
        internal bool m_bTryCombiningGeometry = true;
        internal Dictionary<ulong, DocumentNode> m_ChildMaterialMap = null;
        /// <summary>
        /// DisposeNode lowers this as children detach. At zero, and with no outstanding references,
        /// the parent itself is released.
        /// </summary>
        internal int m_dwNumNonNullChildren = 0;
        internal List<FragmentInfo> m_FragmentCache;
        internal string m_PartitionFileName = null;
        /// <summary>
        /// StealPrimitiveCount widens this box to cover the box of the node it absorbs.
        /// </summary>
        private BoundingBox3D m_BoundingBox = new BoundingBox3D();
        internal int m_dwNumOriginallyOwnedFragments = 0;
        private int m_dwCachedPrimitiveCount = 0;
        private ulong m_qwCachedMaterialHash = 0;
        private ulong m_qwLiteUniquenessHash = 0;
        private ulong m_qwUniquenessHash = 0;
        private bool m_bHaveCachedPrimitiveCount = false;
        private bool m_bHaveLiteUniquenessHash = false;
        private bool m_bHaveUniquenessHash = false;
        /// <summary>
        /// AddRef raises this on a node and each of its ancestors, and the public DisposeNode
        /// lowers it along the same chain.
        /// </summary>
        internal int m_dwDisposeRefCount = 0;

        /// <summary>
        /// The native object is released before the fragments. Every released resource is set to
        /// null, so calling this a second time does nothing.
        /// </summary>
        private unsafe void Cleanup()
        {
            DocumentNodeInternal* internalPtr = this.m_pInternal;
            if (internalPtr != null)
            {
                DocumentNodeInternal.DisposeCppObject(internalPtr);
                DocumentNodeInternal.delete(internalPtr);
                this.m_pInternal = null;
            }
            if (this.m_FragmentCache != null)
            {
                foreach (FragmentInfo fragmentInfo in this.m_FragmentCache)
                {
                    if (fragmentInfo == null)
                    {
                        continue;
                    }
                    fragmentInfo.Dispose();
                }
                IDisposable disposable = this.m_FragmentCache as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
                this.m_FragmentCache = null;
            }
        }

        /// <summary>
        /// The list runs from this node up to the root. A leaf under node A under the root gives
        /// [leaf, A, root].
        /// </summary>
        public List<DocumentNode> GetAncestorsAndSelf()
        {
            List<DocumentNode> documentNodes = new List<DocumentNode>();
            DocumentNode node = this;
            if (this != null)
            {
                do
                {
                    documentNodes.Add(node);
                    node = node.m_Parent;
                }
                while (node != null);
            }
            return documentNodes;
        }

        /// <summary>
        /// Collects in depth-first child order every Geometry node in the subtree that has
        /// fragments.
        /// </summary>
        public List<DocumentNode> GetGeometryDescendents()
        {
            List<DocumentNode> documentNodes = new List<DocumentNode>();
            this.AppendGeometryDescendents(documentNodes);
            return documentNodes;
        }

        public string GetPartitionFilename()
        {
            // Non-partition nodes return null even when m_PartitionFileName has been set.
            if (!this.m_bIsPartition)
            {
                return null;
            }
            return this.m_PartitionFileName;
        }

        /// <summary>
        /// Creates the list on first use and returns the cached list itself. Anything a caller adds
        /// stays on the node and makes HasFragments return true.
        /// </summary>
        public List<FragmentInfo> GetFragments()
        {
            if (this.m_FragmentCache == null)
            {
                this.m_FragmentCache = new List<FragmentInfo>();
            }
            return this.m_FragmentCache;
        }

        public List<CategoryInfo> GetMaterialCategories()
        {
            // Both category getters go through FillCategories and differ only in the flag they
            // pass.
            return this.FillCategories(true);
        }

        public List<CategoryInfo> GetUserCategories()
        {
            return this.FillCategories(false);
        }

        public bool HasFragments()
        {
            return this.m_FragmentCache != null && this.m_FragmentCache.Count > 0;
        }

        /// <summary>
        /// Reads this node's own primitive flags and sets the matching descendant flags on this
        /// node and on every ancestor. Flags are only ever set, never cleared, so a node that loses
        /// geometry keeps them.
        /// </summary>
        public void UpdateAncestorPrimitiveTypes()
        {
            DocumentNode node = this;
            if (this != null)
            {
                do
                {
                    if (this.m_bHasTriangles)
                    {
                        node.m_bHasTriangleDescendents = true;
                    }
                    if (this.m_bHasLines)
                    {
                        node.m_bHasLineDescendents = true;
                    }
                    if (this.m_bHasPoints)
                    {
                        node.m_bHasPointDescendents = true;
                    }
                    node = node.m_Parent;
                }
                while (node != null);
            }
        }

        public bool IsPointCloud()
        {
            // The subtree has points but no triangles or lines. Because
            // UpdateAncestorPrimitiveTypes also sets the flags on the node itself, a point-only
            // leaf counts as a point cloud.
            return !this.m_bHasTriangleDescendents && !this.m_bHasLineDescendents && this.m_bHasPointDescendents;
        }

        /// <summary>
        /// Climbs from this node and returns the first GUID that FillGUID provides. A partition
        /// node whose GUID is null ends the search. For leaf, then parent, then partition P, where
        /// neither leaf nor parent has a GUID: with bIncludePartition false the result is null
        /// without P being checked; with true, P's GUID is returned, or null.
        /// </summary>
        internal unsafe string FindGUID(StateWrapper* pState, bool bIncludePartition)
        {
            DocumentNode node = this;
            while (true)
            {
                node.FillGUID(pState);
                if (node.m_GUID != null)
                {
                    return node.m_GUID;
                }
                if (node.m_bIsPartition)
                {
                    return null;
                }
                node = node.m_Parent;
                if (node == null || (!bIncludePartition && node.m_bIsPartition))
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Marks only strict ancestors. The node itself is left unchanged.
        /// </summary>
        internal void MarkAncestorsHaveInstancedChild()
        {
            DocumentNode node = this.m_Parent;
            if (node != null)
            {
                do
                {
                    node.m_bHasInstancedChild = true;
                    node = node.m_Parent;
                }
                while (node != null);
            }
        }

        /// <summary>
        /// When no primitive count has been cached yet, this calls GetPrimitiveCount first and then
        /// returns the cached material hash.
        /// </summary>
        internal ulong GetMaterialHash()
        {
            if (!this.m_bHaveCachedPrimitiveCount)
            {
                this.GetPrimitiveCount();
            }
            return this.m_qwCachedMaterialHash;
        }

        /// <summary>
        /// Absorbs another node's cached count, primitive flags and bounding box. The other node's
        /// count is then zeroed so the primitives are not counted twice: 10 and 4 become 14 and 0.
        /// The other node's flags and box are kept. Stealing from itself is skipped, since adding
        /// and then zeroing would lose the count.
        /// </summary>
        internal void StealPrimitiveCount(DocumentNode other)
        {
            if (!object.ReferenceEquals(this, other))
            {
                this.m_dwCachedPrimitiveCount = other.m_dwCachedPrimitiveCount + this.m_dwCachedPrimitiveCount;
                if (other.m_bHasTriangles)
                {
                    this.m_bHasTriangles = true;
                }
                if (other.m_bHasLines)
                {
                    this.m_bHasLines = true;
                }
                if (other.m_bHasPoints)
                {
                    this.m_bHasPoints = true;
                }
                // Pushes any newly gained primitive flags up to this node's ancestors.
                this.UpdateAncestorPrimitiveTypes();
                this.m_BoundingBox = this.GetBoundingBox().Extend(other.GetBoundingBox());
                other.m_dwCachedPrimitiveCount = 0;
            }
        }

        private void AppendGeometryDescendents(List<DocumentNode> list)
        {
            // A Geometry node is treated as a leaf: its children are never visited, even if it has
            // some.
            if (this.m_eType == DocumentNodeType.Geometry)
            {
                if (this.HasFragments())
                {
                    list.Add(this);
                }
            }
            else if (this.m_Children != null && this.m_dwNumGeometryDescendents > 0)
            {
                foreach (DocumentNode mChild in this.m_Children)
                {
                    if (mChild == null)
                    {
                        continue;
                    }
                    mChild.AppendGeometryDescendents(list);
                }
            }
        }

        /// <summary>
        /// Cleanup runs only when disposing is true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.Cleanup();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
    public partial class DocumentTree : IDisposable
    {
        internal string m_UserNameInternalName = null;
        internal string m_UserNameDisplayName = null;
        private DocumentNode m_Root = null;
        /// <summary>
        /// Holds only nodes registered through GetNextUniqueIdForNode. Cleanup disposes each one,
        /// so hidden nodes are not disposed here.
        /// </summary>
        private List<DocumentNode> m_Nodes = null;
        /// <summary>
        /// One counter serves both registered and hidden nodes, so the ids of registered nodes can
        /// have gaps.
        /// </summary>
        private int m_NextUniqueId = 0;
        private string m_Filename = null;
        internal bool m_bIncludeLines;
        private BoundingBox3D m_BoundingBox = new BoundingBox3D();

        private void Cleanup()
        {
            // The root is only dropped here. It is disposed through m_Nodes only if it was
            // registered there.
            this.m_Root = null;
            if (this.m_Nodes != null)
            {
                foreach (DocumentNode mNode in this.m_Nodes)
                {
                    if (mNode == null)
                    {
                        continue;
                    }
                    mNode.Dispose();
                }
                IDisposable disposable = this.m_Nodes as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
                this.m_Nodes = null;
            }
            if (this.m_Filename != null)
            {
                this.m_Filename = null;
            }
        }

        public DocumentNode GetRoot()
        {
            return this.m_Root;
        }

        /// <summary>
        /// Counts registered nodes only. Ids given out by GetNextUniqueIdForHiddenNode are not
        /// included.
        /// </summary>
        public int GetNodeCount()
        {
            return this.m_Nodes.Count;
        }

        /// <summary>
        /// Returns the cached name once it is non-empty. Otherwise it joins the DisplayName of each
        /// non-null child of the root with '+', so "A.nwd" and "B.dwg" give "A.nwd+B.dwg". With no
        /// root or no children, "Unsaved Document" is cached. If every name is empty, the result is
        /// "", and the name is rebuilt on the next call.
        /// </summary>
        public string GetFilename()
        {
            string filename = m_Filename;
            if (filename != null && filename.Length > 0)
            {
                return this.m_Filename;
            }
            DocumentNode root = this.m_Root;
            if (root != null)
            {
                List<DocumentNode> childrenList = root.m_Children;
                if (childrenList != null && childrenList.Count > 0)
                {
                    this.m_Filename = "";
                    foreach (DocumentNode mChild in this.m_Root.m_Children)
                    {
                        if (mChild == null)
                        {
                            continue;
                        }
                        if (this.m_Filename.Length > 0)
                        {
                            this.m_Filename = this.m_Filename + "+";
                        }
                        this.m_Filename += mChild.DisplayName;
                    }
                    return this.m_Filename;
                }
            }
            this.m_Filename = "Unsaved Document";
            return this.m_Filename;
        }

        /// <summary>
        /// Each call must be matched by one public DisposeNode call on the same node, which lowers
        /// the same chain again.
        /// </summary>
        public void AddRef(DocumentNode node)
        {
            if (node != null)
            {
                do
                {
                    node.m_dwDisposeRefCount = node.m_dwDisposeRefCount + 1;
                    node = node.m_Parent;
                }
                while (node != null);
            }
        }

        /// <summary>
        /// Does nothing when node is null or its m_Children is null. bDisposeParents controls
        /// whether the node detaches from its parent and may release that parent too.
        /// </summary>
        internal unsafe void DisposeNode(DocumentNode node, bool bDisposeParents)
        {
            if (node != null && node.m_Children != null)
            {
                DocumentNode firstInstance = node.m_FirstInstance;
                if (firstInstance != null)
                {
                    // The link is cleared before the instance count is lowered. The public
                    // DisposeNode then releases the first instance only if its reference count is
                    // not already zero.
                    node.m_FirstInstance = null;
                    firstInstance.m_dwNumOtherInstances = firstInstance.m_dwNumOtherInstances - 1;
                    this.DisposeNode(firstInstance);
                }

                int mChildCountIterator = 0;
                if (0 < node.m_Children.Count)
                {
                    do
                    {
                        DocumentNode child = node.m_Children[mChildCountIterator];
                        // Each slot is cleared before its child is released. The child is released
                        // with bDisposeParents false, so it neither writes back into this list nor
                        // cascades upward while this loop runs.
                        node.m_Children[mChildCountIterator] = null;
                        if (child != null)
                        {
                            this.DisposeNode(child, false);
                        }
                        mChildCountIterator++;
                    }
                    while (mChildCountIterator < node.m_Children.Count);
                }
                IDisposable mChildrenListDispose = node.m_Children as IDisposable;
                if (mChildrenListDispose != null)
                {
                    mChildrenListDispose.Dispose();
                }
                node.m_Children = null;
                // The native object is freed here in the same order as Cleanup, so the Dispose
                // call at the end finds it already null.
                DocumentNodeInternal* internalPtr = node.m_pInternal;
                if (internalPtr != null)
                {
                    DocumentNodeInternal.DisposeCppObject(internalPtr);
                    DocumentNodeInternal.delete(internalPtr);
                    node.m_pInternal = null;
                }
                List<FragmentInfo> mFragmentCache = node.m_FragmentCache;
                if (mFragmentCache != null)
                {
                    foreach (FragmentInfo mFragment in mFragmentCache)
                    {
                        if (mFragment == null)
                        {
                            continue;
                        }
                        mFragment.Dispose();
                    }
                    IDisposable mFragmentCacheDispose = node.m_FragmentCache as IDisposable;
                    if (mFragmentCacheDispose != null)
                    {
                        mFragmentCacheDispose.Dispose();
                    }
                    node.m_FragmentCache = null;
                }
                if (node.ClassName != null)
                {
                    node.ClassName = null;
                }
                if (node.ClassDisplayName != null)
                {
                    node.ClassDisplayName = null;
                }
                if (node.DisplayName != null)
                {
                    node.DisplayName = null;
                }
                if (node.m_PartitionFileName != null)
                {
                    node.m_PartitionFileName = null;
                }
                Dictionary<ulong, DocumentNode> mChildMaterialMap = node.m_ChildMaterialMap;
                if (mChildMaterialMap != null)
                {
                    IDisposable mChildMaterialDispose = mChildMaterialMap as IDisposable;
                    if (mChildMaterialDispose != null)
                    {
                        mChildMaterialDispose.Dispose();
                    }
                    node.m_ChildMaterialMap = null;
                }
                // Only the node that started the release detaches from its parent. Its descendants
                // were cleared from their slots above.
                if (bDisposeParents)
                {
                    DocumentNode parent = node.m_Parent;
                    node.m_Parent = null;
                    if (parent != null)
                    {
                        List<DocumentNode> mParentChildList = parent.m_Children;
                        if (mParentChildList != null)
                        {
                            mParentChildList[node.m_dwChildPathIndex - 1] = null;
                            int mNonNullChildCount = parent.m_dwNumNonNullChildren - 1;
                            parent.m_dwNumNonNullChildren = mNonNullChildCount;
                            // The cascade stops at a parent that still has live children or still
                            // has a reference from AddRef.
                            if ((mNonNullChildCount == 0) && (parent.m_dwDisposeRefCount == 0))
                            {
                                this.DisposeNode(parent, true);
                            }
                        }
                    }
                }
                // Dispose runs Cleanup. The native pointer and fragment cache are already null, so
                // Cleanup does nothing more for them.
                node.m_Tree = null;
                node.Dispose();
                return;
            }
        }

        /// <summary>
        /// Nothing happens when the count is already zero, so a node that was never passed to
        /// AddRef is not released here. The count is lowered on the node and every ancestor,
        /// mirroring AddRef. After two AddRef calls, the first call here only lowers the count to
        /// 1, and the second releases the node.
        /// </summary>
        public void DisposeNode(DocumentNode node)
        {
            if (node.m_dwDisposeRefCount != 0)
            {
                DocumentNode mNode = node;
                if (node != null)
                {
                    do
                    {
                        mNode.m_dwDisposeRefCount = mNode.m_dwDisposeRefCount - 1;
                        mNode = mNode.m_Parent;
                    }
                    while (mNode != null);
                }
                // Only the node's own count decides. Ancestors whose counts reach zero are
                // released only through the parent cascade.
                if (node.m_dwDisposeRefCount == 0)
                {
                    this.DisposeNode(node, true);
                }
            }
        }

        /// <summary>
        /// Returns the id the next allocation will hand out, not the last id issued.
        /// </summary>
        public int GetLastUniqueId()
        {
            return this.m_NextUniqueId;
        }

        /// <summary>
        /// Uses up an id without registering the node in m_Nodes.
        /// </summary>
        internal int GetNextUniqueIdForHiddenNode()
        {
            int mTreeNodeId = this.m_NextUniqueId;
            this.m_NextUniqueId = mTreeNodeId + 1;
            return mTreeNodeId;
        }

        internal int GetNextUniqueIdForNode(DocumentNode node)
        {
            // The node is registered before its id is read, so m_Nodes keeps the order in which
            // ids were issued.
            this.m_Nodes.Add(node);
            int mTreeNodeId = this.m_NextUniqueId;
            this.m_NextUniqueId = mTreeNodeId + 1;
            return mTreeNodeId;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.Cleanup();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
    public partial class FragmentGeometry : IDisposable
    {
        /// <summary>
        /// Cleanup only drops these references. The arrays themselves are not released here.
        /// </summary>
        public double[] m_Triangles = null;
        public double[] m_Lines = null;
        public double[] m_Points = null;

        private void Cleanup()
        {
            if (this.m_Triangles != null)
            {
                this.m_Triangles = null;
            }
            if (this.m_Lines != null)
            {
                this.m_Lines = null;
            }
            if (this.m_Points != null)
            {
                this.m_Points = null;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.Cleanup();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
    public class VelneToMath
    {
        /// <summary>
        /// Public and static, so changing it affects every later call.
        /// </summary>
        public static string userPrefDecimalPaceZeros = "0.000";

        public static string GetPreciseString(double value)
        {
            // For zero, the format string itself is returned rather than a formatted value.
            if (value == 0)
            {
                return userPrefDecimalPaceZeros;
            }
            string format;
            if (!double.IsInfinity(value) && !double.IsNaN(value))
            {
                format = userPrefDecimalPaceZeros;
                // The cast truncates toward zero. For 0.0042, Log10 gives about -2.38, so exponent is
                // -2 and the format becomes "0.00000", which prints 0.00420. For any value of
                // magnitude 1 or more, the base format is kept.
                int exponent = (int)Math.Log10(Math.Abs(value));
                // A value with magnitude between 1 and 10, such as 5.5, gives exponent 0 and keeps
                // the base format, printing "5.500".
                if (exponent >= 0)
                {
                    return value.ToString(format);
                }
                format = format + new string('0', -exponent);
                return value.ToString(format);
            }
            // Infinity and NaN use the default ToString, since Log10 would not yield a usable
            // exponent for them.
            return value.ToString();
        }
    }
    /// <summary>
    /// Links a node to one of its fragments. The full hash starts at 0, and the constructor does
    /// not compute it.
    /// </summary>
    internal class NodeFragmentPair
    {
        public DocumentNode m_Node;
        public FragmentInfo m_FragInfo;
        public ulong m_qwFullUniqueHash;

        public NodeFragmentPair(DocumentNode node, FragmentInfo fragInfo)
        {
            this.m_Node = node;
            this.m_FragInfo = fragInfo;
            this.m_qwFullUniqueHash = 0;
        }
    }
}
