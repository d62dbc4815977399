/*
 * Converts a Navisworks document node, or a supplied group of sub-nodes, into one outgoing
 * message: a full mesh, a light instance reference, a point-cloud block or a QR marker. The
 * constructor fixes the object id and mirroring, gathers BIM parameters, sends materials, and
 * collects vertices through PointCloudCB or GeometryCollector while chaining a geometry hash.
 * Static maps shared by all commands detect repeated geometry, so later commands become instances
 * until Reset clears them. For meshes and point clouds, a background task finalizes primitives,
 * UVs and bounds, and GenerateSerializeData caches the bytes that SerializeTo writes.
 */
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Interop.ComApi;
using VelneTo;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace Fuzor_Navisworks
{
  /// <summary>
  /// Command implementation class for drawing model geometry.
  /// </summary>
  partial class FuzorModelCommand : FuzorCommand
  {
    public const int c_dwVertLimit = 8388607;   // Splits must be aligned to 3 for triangle primitives, so 2^23 - 1 is the largest value where splitBy would still be 2^23 - 1.
    public const int c_dwSplitBy = 1000000;     // Something smaller than the vert limit, to cover many common cases without actually splitting.

    public const int c_dwPointCloudRoughVertLimit = 300 * 1000;  // More verts than this, and we will only send a bounding box.  Note that this value must be larger than FuzorPlugin.c_dwMaxFragments
    public const int c_dwPointCloudStreamVertLimit = 1000 * 1000;  // More verts than this, and Fuzor will send 10 service messages before certain stuff appears.

    /// <summary>
    /// Bytes cached by GenerateSerializeData. SerializeTo writes them and then sets this back to
    /// null, so a second SerializeTo call rebuilds the buffer from the current state.
    /// </summary>
    private byte[] mSerializeData = null;
    /// <summary>
    /// True when at least one material on this command uses neither real-scale U nor real-scale V.
    /// When true, fragments are asked for texture coordinates and FinalizeUV returns at once,
    /// keeping the UVs that came from the fragments.
    /// </summary>
    private bool mUVIsValid = false;
    /// <summary>
    /// Transform from the current fragment's local space into the space of the first fragment,
    /// whose transform is mOffset. PointCloudCB and GeometryCollector apply it to each vertex as it
    /// arrives, so it has to be updated before a node's primitives are generated.
    /// </summary>
    private Matrix mVertAdjust = Matrix.Identity;
    private Dictionary<int, List<int>> mVertMapping = new Dictionary<int, List<int>>();
    /// <summary>
    /// Set when this command only references geometry sent earlier. It can be set at construction
    /// from the instance key, by the heuristic map, or by a geometry-hash match; once set, no
    /// vertices are collected or serialized.
    /// </summary>
    private bool mIsInstance = false;
    private bool m_bIsRCP = false;
    /// <summary>
    /// When true, FinalizeUV and the narrowing to 16-bit indices are skipped, and the FZPTCLOUDRO
    /// layout is written.
    /// </summary>
    private bool m_bIsRCPExtraROs = false; // Only set if m_bIsRCP is true
    /// <summary>
    /// Block number written into the FZPTCLOUDRO payload right after the transform; taken from the
    /// blockId constructor argument.
    /// </summary>
    private uint m_dwBlockId;
    private bool m_bIsQR = false;
    /// <summary>
    /// Replaced by the FuzorQR_Label property when the partition has one. If it is still "QR" at
    /// serialization time, the low 32 bits of the object id are appended.
    /// </summary>
    private string m_QRLabel = "QR";
    private uint mDocumentId; // Document Id of from where the SnapshotItemCommand is originated..
    /// <summary>
    /// Static. Maps a hash of primitive counts, material ids and relative fragment bounds to the
    /// full geometry hash of the first command that produced it. A later command with the same
    /// heuristic hash becomes an instance before any vertices are collected.
    /// </summary>
    private static Dictionary<ulong, ulong> mHeuristicMap = new Dictionary<ulong, ulong>();
    private static Dictionary<ulong, uint> mFamilySymbols = new Dictionary<ulong, uint>();
    /// <summary>
    /// Upper 32 bits hold the document id and lower 32 bits hold a geometry hash. For example,
    /// document 3 with hash 0x12345678ABCD1234 gives 0x00000003ABCD1234.
    /// </summary>
    private ulong mGeometrySymbolId = 0;
    private uint mFamilySymbolId = 0;
    private bool mHaveOffset = false;
    /// <summary>
    /// Static set of material ids already sent during this load, so each FuzorMaterialCommand id
    /// goes out at most once until Reset.
    /// </summary>
    private static HashSet<uint> mMaterialsSent = new HashSet<uint>();
    /// <summary>
    /// Static set of full geometry hashes already sent as meshes. A later non-shape command whose
    /// hash is in this set is turned into an instance instead of sending its vertices again.
    /// </summary>
    private static HashSet<ulong> mGeometryHashToInstanceHash = new HashSet<ulong>();
    /// <summary>
    /// Static map keyed by the instance hash from GetInstanceHashCode. The first command for a key
    /// records its symbol id; later commands with the same key read that id at the start of
    /// construction and skip geometry.
    /// </summary>
    private static Dictionary<ulong, InstanceInfo> mInstanceHashCodeInfo = new Dictionary<ulong, InstanceInfo>();
    /// <summary>
    /// Polled while point-cloud fragments are generated; if its IsCanceled is set, the constructor
    /// marks the command invalid and returns.
    /// </summary>
    public static Progress mProgress = null;
    /// <summary>
    /// Last value seen for the LcOaSceneBaseClassName property. The value "LcVRMLIndexedFaceSet"
    /// makes geometry double-sided.
    /// </summary>
    private string internalType = null;
    /// <summary>
    /// Local-to-world transform of the first fragment processed, or offsetOverride for point-cloud
    /// blocks. It is serialized as the instance transform after the bookmark offset is subtracted
    /// from its translation row.
    /// </summary>
    private Matrix mOffset = Matrix.Identity;
    private Matrix mOffsetInverse = Matrix.Identity;
    /// <summary>
    /// Distinct valid material ids of this command's nodes, in first-seen order; written before the
    /// vertex data in mesh and point-cloud block layouts.
    /// </summary>
    private List<uint> mMaterials = new List<uint>();
    private List<VertexUVF32> mVertexData = new List<VertexUVF32>();
    private List<UVF32> mAuxUVArray1 = new List<UVF32>();
    private List<UVF32> mAuxUVArray2 = new List<UVF32>();
    private List<TangentU8> mTangents = new List<TangentU8>();
    /// <summary>
    /// Triangle indices. After FinalizeUV, the background task copies them into mIndices16 and
    /// clears this list when fewer than 65536 vertices exist.
    /// </summary>
    private List<Index32> mIndices32 = new List<Index32>();
    private List<Index16> mIndices16 = new List<Index16>();
    /// <summary>
    /// One packed linear color per point for point clouds, built by AddPointClouds.
    /// </summary>
    private List<uint> mVertexColors = new List<uint>();
    private List<MaterialId> mMaterialIds = new List<MaterialId>();
    private List<CompositeIndex> mCompositeIndices = new List<CompositeIndex>();
    /// <summary>
    /// Element 0 is the minimum corner and element 1 the maximum corner. Seeding them with MaxValue
    /// and MinValue makes the first vertex replace both.
    /// </summary>
    private Vector[] mAABB = new Vector[2];
    /// <summary>
    /// Eight corners of mAABB, rebuilt by the background task before serialization.
    /// </summary>
    private Vector[] mOBB = new Vector[8];
    private List<MaterialAABB> mMaterialAABBs = new List<MaterialAABB>();
    /// <summary>
    /// Parameters in send order. mBIMParamSet mirrors the entries that passed a duplicate check, so
    /// equal parameters from several ancestors are added once; Category entries are added to the
    /// list without that check.
    /// </summary>
    private List<BIMParameter> mBIMParams = new List<BIMParameter>();
    private HashSet<BIMParameter> mBIMParamSet = new HashSet<BIMParameter>();
    /// <summary>
    /// Single entry reset to the default vector after geometry collection and then serialized as-is
    /// in the mesh layout.
    /// </summary>
    private Vector[] mWallOrientation = new Vector[1];
    /// <summary>
    /// True when the first fragment's transform has a negative determinant. It seeds both the
    /// heuristic hash and the geometry hash and is written in the mesh payload, so a mirrored copy
    /// never matches an unmirrored one.
    /// </summary>
    private bool mMirrored = false;

    /// <summary>
    /// Anchor for FinalizeUV's planar mapping. It is set from the first vertex of the first
    /// triangle and kept for all later triangles of this command, so their UVs share one origin.
    /// </summary>
    private bool bHaveAnchorPt = false;
    private Vector vAnchorPt;

    /// <summary>
    /// Inverse of the first fragment's local-to-world, used during heuristic hashing to express
    /// later fragments' bounds relative to the first one.
    /// </summary>
    private bool haveBaseOffsetInverse = false;
    private Matrix baseOffsetInverse = Matrix.Identity;
    /// <summary>
    /// Set once any fragment is enumerated during heuristic hashing. If it stays false, a
    /// non-instance, non-point-cloud command is marked invalid.
    /// </summary>
    private bool haveGeometry = false;

    /// <summary>
    /// Limit a double to between a minimum and maximum
    /// </summary>
    /// <param name="dfValue">Value to be clamped</param>
    /// <param name="dfMin">Minimum value</param>
    /// <param name="dfMax">Maximum value</param>
    /// <returns>The clamped double</returns>
    public static double Clamp(double dfValue, double dfMin, double dfMax)
    {
      // NaN fails both comparisons and comes back unchanged; for example, Clamp(1.2, 0, 1) returns
      // 1 and Clamp(-3, 0, 1) returns 0.
      if (dfValue < dfMin)
      {
        return dfMin;
      }
      else if (dfValue > dfMax)
      {
        return dfMax;
      }

      return dfValue;
    }

    /// <summary>
    /// Scans the category for the first property named "LcOaNat64AttributeValue" that has a
    /// non-null value. A display string is parsed in base dwNumBase (for example "1F" in base 16
    /// gives 31, and "FFFFFFFF" gives -1); an Int32 value is taken directly. Parse errors and
    /// unsupported bases are caught, leaving a_dwElementId unchanged and returning false.
    /// </summary>
    public bool GetElementId(ref PropertyCategory propCat, ref int a_dwElementId, int dwNumBase)
    {
      bool bSuccess = false;

      if (propCat != null)
      {
        foreach (DataProperty property in propCat.Properties)
        {
          string name = property.Name;
          if (name != null && name.Equals("LcOaNat64AttributeValue"))
          {
            if (property.Value != null)
            {
              VariantData value = property.Value;
              try
              {
                if (value.IsDisplayString)
                {
                  a_dwElementId = Convert.ToInt32(value.ToDisplayString(), dwNumBase);
                  bSuccess = true;
                }
                else if (value.IsInt32)
                {
                  a_dwElementId = value.ToInt32();
                  bSuccess = true;
                }
              }
              catch (Exception e)
              {
                e.ToString();
              }

              // The break sits inside the non-null check, so a matching property with a null value
              // lets the scan go on, while a matching value that fails to parse ends it.
              break;
            }
          }
        }
      }

      return bSuccess;
    }

    /// <summary>
    /// Whether or not this class represents a point cloud
    /// </summary>
    /// <returns>True if this is a point cloud; false otherwise.</returns>
    public bool IsPointCloud()
    {
      // PointCloudCB.Point reads this and drops every point when it is false.
      return m_bIsRCP;
    }

    /// <summary>
    /// Get the geometry symbol id associated with this GeometryInstance
    /// </summary>
    /// <returns>The geometry symbol id</returns>
    public ulong GetSymboldId()
    {
      return mGeometrySymbolId;
    }

    /// <summary>
    /// Get the family symbol id associated with this GeometryInstance
    /// </summary>
    /// <returns>The family symbol id</returns>
    public uint GetFamilySymbolId()
    {
      return mFamilySymbolId;
    }

    /// <summary>
    /// Gets the instance transform
    /// </summary>
    /// <returns>The instance transform (every transform in Fuzor contains another transform within it)</returns>
    public Matrix GetMatrixOffset()
    {
      return mOffset;
    }

    /// <summary>
    /// Gets the materials associated with this object
    /// </summary>
    /// <returns>A list of material IDs.</returns>
    public List<uint> GetMaterials()
    {
      return mMaterials;
    }

    /// <summary>
    /// Gets the object id
    /// </summary>
    public override ulong mObjectId
    {
      get
      {
        return base.mObjectId;
      }

      protected set
      {
        base.mObjectId = value;
      }
    }

    /// <summary>
    /// Multiplies the largest axis length of the instance transform by that of the current fragment
    /// adjustment. For example, mOffset scaling by 2 and mVertAdjust by 0.5 gives 1.0.
    /// GeometryCollector divides its line radius by this value.
    /// </summary>
    public double GetMaxScaleNavisMatrices()
    {
      double dfMax = GetMaxScale(mOffset);
      double dfMax2 = GetMaxScale(mVertAdjust);
      return dfMax * dfMax2;
    }

    /// <summary>
    /// Measures only the three basis rows and ignores translation. For a non-uniform scale of (1,
    /// 3, 2) it returns 3.
    /// </summary>
    public double GetMaxScale(Matrix mMatrix)
    {
      double dfX = mMatrix.XAxis.Length;
      double dfY = mMatrix.YAxis.Length;
      double dfZ = mMatrix.ZAxis.Length;
      return Math.Max(dfX, Math.Max(dfY, dfZ));
    }

    /// <summary>
    /// The modelId is returned through ref and also forms the low 32 bits of the result, with the
    /// document id in the high 32 bits. For example, document 2 and node id 0x15 give
    /// 0x0000000200000015.
    /// </summary>
    public static ulong GenerateObjectId(ref ulong modelId, DocumentNode documentNode, List<DocumentNode> subDocumentNodes, bool bIsRCP, uint a_DocumentId)
    {
      bool hasSubNodes = subDocumentNodes != null && subDocumentNodes.Count > 0;

      // Point clouds and single nodes use the node's own id; a group of sub-nodes is identified by
      // the first sub-node.
      modelId = (ulong)(bIsRCP || !hasSubNodes ? documentNode.m_dwUniqueId : subDocumentNodes[0].m_dwUniqueId);

      return (((ulong)a_DocumentId) << 32) | modelId;
    }

    /// <summary>
    /// Nodes that share a first instance report that instance's id, so repeated placements of the
    /// same source produce the same instance key.
    /// </summary>
    private static int GetHostUniqueId(DocumentNode documentNode)
    {
      if (documentNode.m_FirstInstance == null)
      {
        return documentNode.m_dwUniqueId;
      }

      return documentNode.m_FirstInstance.m_dwUniqueId;
    }

    private static ulong GetInstanceHashCode(DocumentNode documentNode, List<DocumentNode> subDocumentNodes, bool bIsMirrored)
    {
      if (subDocumentNodes == null)
      {
        // Mirrored single nodes are shifted past the last unique id so they never share a key with
        // the plain copy. For example, with last id 1000, host 42 gives 42 plain and 1042
        // mirrored.
        long mirrorOffset = bIsMirrored ? FuzorPlugin.mDocumentTree.GetLastUniqueId() : 0L;
        ulong hostId = (ulong)GetHostUniqueId(documentNode);
        return (ulong)mirrorOffset + hostId;
      }

      // A group key is a running hash over the host id of the main node and then each sub-node in
      // list order, so the same nodes in a different order give a different key.
      ulong hash = FuzorMath.ContinueByteHash64((uint)GetHostUniqueId(documentNode), (ulong)FuzorMath.StartByteHash32());
      foreach (DocumentNode subNode in subDocumentNodes)
      {
        hash = FuzorMath.ContinueByteHash64((uint)GetHostUniqueId(subNode), hash);
      }
      // The mirror flag is hashed last, so a mirrored group and a plain group with the same nodes
      // get different keys.
      hash = FuzorMath.ContinueByteHash64((uint)(bIsMirrored ? 1 : 0), hash);

      // Keep the hash above the range used by single node ids and their mirrored variants.
      ulong minHash = (ulong)FuzorPlugin.mDocumentTree.GetLastUniqueId() * 2ul;
      // Each pass folds another zero into the hash until it exceeds twice the last unique id. For
      // example, with last id 1000 the result must be above 2000.
      while (hash <= minHash)
      {
        hash = FuzorMath.ContinueByteHash64(0, hash);
      }

      return hash;
    }

    /// <summary>
    /// Returns on the first fragment found among the node and then the sub-nodes, so only one
    /// transform decides. A negative determinant of the upper 3x3 means a reflection: a scale of
    /// (-1, 1, 1) gives -1 and marks the set mirrored. Nodes whose fragments are not found are
    /// skipped; no fragments at all gives false.
    /// </summary>
    private static bool CheckIfMirrored(DocumentNode documentNode, List<DocumentNode> subDocumentNodes)
    {
      List<DocumentNode> nodes = new List<DocumentNode>();
      if (documentNode != null)
      {
        nodes.Add(documentNode);
      }
      if (subDocumentNodes != null)
      {
        nodes.AddRange(subDocumentNodes);
      }

      for (int i = 0; i < nodes.Count; i++)
      {
        DocumentNode node = nodes[i];
        try
        {
          foreach (FragmentInfo f in node.GetFragments())
          {
            Matrix localToWorld = GetLocalToWorld(f);
            return Matrix.Determinant(localToWorld.m00, localToWorld.m01, localToWorld.m02, localToWorld.m10, localToWorld.m11, localToWorld.m12, localToWorld.m20, localToWorld.m21, localToWorld.m22) < 0.0;
          }
        }
        catch (KeyNotFoundException)
        {
        }
      }

      return false;
    }

    /// <summary>
    /// Runs in stages: identity and mirroring; header choice (point-cloud block when blockId &gt;
    /// 0, QR marker, or instance when the key was seen); BIM parameters; material commands; a
    /// bounds-based heuristic hash; per-node collection with a chained geometry hash; then
    /// symbol-id assignment and registration in the static maps. mValid stays false when no
    /// fragment gets processed. Valid non-instance meshes and point clouds start
    /// StartAsyncCalculations.
    /// </summary>
    public FuzorModelCommand(DocumentNode documentNode, List<DocumentNode> subDocumentNodes, FuzorPlugin plugin, double currProgressStart, double nextProgress, bool syncLines, bool syncPoints, uint blockId, ulong overrideGeometrySymbolId, Matrix offsetOverride) : base("SHADOWCACHEMESH", 0)
    {
      FuzorPlugin.DoEvents();

      // A QR marker is detected by the display name of the node itself or of its direct parent.
      if (documentNode.DisplayName == "FuzorQR.fbx" || (documentNode.m_Parent != null && documentNode.m_Parent.DisplayName == "FuzorQR.fbx"))
        m_bIsQR = true;

      PointCloudCB pointCB = null;
      GeometryCollector collector = null;

      // With sub-nodes present, those sub-nodes are the geometry processed and they also feed the
      // instance key; otherwise the node's geometry descendants are used.
      bool bUseHash2 = subDocumentNodes != null && subDocumentNodes.Count > 0;

      m_bIsRCP = documentNode.IsPointCloud();

      mDocumentId = FuzorPlugin.mDocumentId;

      ulong modelId = 0;
      mObjectId = GenerateObjectId(ref modelId, documentNode, subDocumentNodes, m_bIsRCP, mDocumentId);

      // Mirroring has to be known before GetInstanceHashCode, because it is part of the key. QR
      // markers and point clouds skip the check and count as unmirrored.
      mMirrored = !m_bIsQR && !m_bIsRCP && CheckIfMirrored(documentNode, subDocumentNodes);

      ulong instanceHashCode = GetInstanceHashCode(documentNode, bUseHash2 ? subDocumentNodes : null, mMirrored);

      // Check for instances
      if (m_bIsRCP && blockId > 0)
      {
        mOffset = offsetOverride;
        mOffsetInverse = mOffset.Inverse;
        mHaveOffset = true;

        m_dwBlockId = blockId;

        m_bIsRCPExtraROs = true;
        mGeometrySymbolId = overrideGeometrySymbolId;
        mHeaderName = "FZPTCLOUDRO";
      }
      else if (m_bIsQR)
      {
        mHeaderName = "FUZORQR";

        // Climbs to the nearest partition node, where the QR value and label properties are read.
        while (!documentNode.m_bIsPartition)
          documentNode = documentNode.m_Parent;
        if (documentNode != null)
        {
          List<CategoryInfo> categories = documentNode.GetUserCategories();
          if (categories != null)
          {
            foreach (CategoryInfo category in categories)
            {
              if (category.Name != "LcOaPropOverrideCat")
              {
                continue;
              }
              foreach (DataPropertyInfo property in category.Properties)
              {
                if (property.Name == "FuzorQR_Value")
                {
                  // The QR value replaces the low 32 bits of the object id while the document id
                  // stays in the high half. For example, 0x0000000200000015 with value 7 becomes
                  // 0x0000000200000007.
                  ulong qrid = ((ulong)property.IntegerValue) & 0xFFFFFFFF;
                  mObjectId = (mObjectId & 0xFFFFFFFF00000000) | qrid;
                }
                else if (property.Name == "FuzorQR_Label")
                {
                  m_QRLabel = property.Value;
                }
              }
            }
          }
        }
      }
      else if (mInstanceHashCodeInfo.ContainsKey(instanceHashCode))
      {
        InstanceInfo instanceInfo = mInstanceHashCodeInfo[instanceHashCode];
        mGeometrySymbolId = instanceInfo.mGeometrySymbolId;
        mHeaderName = "FUZORINSTANCE";
        mIsInstance = true;
      }

      // Hashes of group name plus parameter name for parameters already taken. The final pass over
      // parents skips any parent parameter whose group and name are already here, so the node's
      // own values take precedence.
      HashSet<uint> componentParams = new HashSet<uint>();

      // Adds the file name of the nearest partition, looking at the node itself first and then its
      // ancestors.
      foreach (DocumentNode n in documentNode.GetAncestorsAndSelf())
      {
        if (n.m_bIsPartition && n.DisplayName != null)
        {
          // Parameters for the node itself and for its parents carry composite index
          // uint.MaxValue, while those from sub-node ancestors carry the sub-node's position i.
          mBIMParams.Add(new BIMParameter("Navisworks File", n.DisplayName, "Navisworks", uint.MaxValue));
          break;
        }
      }

      if (documentNode.DisplayName != null)
      {
        mBIMParams.Add(new BIMParameter("Navisworks Item", documentNode.DisplayName, "Navisworks", uint.MaxValue));
      }
      if (documentNode.ClassDisplayName != null)
      {
        mBIMParams.Add(new BIMParameter("Navisworks Class", documentNode.ClassDisplayName, "Navisworks", uint.MaxValue));
      }

      string instanceUserName = null;

      string guid = documentNode.FindGUID();
      if (guid != null)
      {
        // Converted to the compact IFC form; System.Guid throws FormatException on a string it
        // cannot parse. The value goes into the set so later identical GlobalId entries are
        // skipped.
        string ifcGuid = IfcGuid.IfcGuid.ToIfcGuid(new System.Guid(guid));
        BIMParameter paramValue = new BIMParameter("GlobalId", ifcGuid, "Navisworks", uint.MaxValue);
        mBIMParams.Add(paramValue);
        mBIMParamSet.Add(paramValue);
      }
      {
        List<CategoryInfo> categories = documentNode.GetUserCategories();
        if (categories != null)
        {
          foreach (CategoryInfo category in categories)
          {
            foreach (DataPropertyInfo p in category.Properties)
            {
              string p_name = p.Name;
              string p_value = p.Value;
              // Only the first LcOaSceneBaseUserName is kept, lower-cased, as the fallback for
              // category mapping. It is available only if it appears before the class user name
              // property in enumeration order.
              if (instanceUserName == null && p_name.Equals("LcOaSceneBaseUserName"))
              {
                instanceUserName = p_value.ToLowerInvariant();
              }

              BIMParameter paramValue = new BIMParameter(p.DisplayName, p_value, category.DisplayName, uint.MaxValue);

              if (p_name == "LcOaSceneBaseClassName")
              {
                internalType = paramValue.mParamValue;
              }

              if (!mBIMParamSet.Contains(paramValue))
              {
                mBIMParams.Add(paramValue);
                mBIMParamSet.Add(paramValue);
                // The key combines the Unicode bytes of the group name with the parameter's name
                // hash, so the same name in two groups gives two keys.
                uint hash = FuzorMath.ContinueByteHash32(UnicodeEncoding.Unicode.GetBytes(paramValue.mParamGroupName), paramValue.mParamNameHash);
                componentParams.Add(hash);

                if (p_name == "LcOaSceneBaseClassUserName")
                {
                  string userClassName = p_value;
                  // Text after the first colon is dropped. For example, "Basic Wall:Generic -
                  // 200mm" becomes "Basic Wall" and then maps to "Walls".
                  if (userClassName.Contains(':'))
                  {
                    userClassName = userClassName.Substring(0, userClassName.IndexOf(':'));
                  }
                  string userClassLower = userClassName.ToLowerInvariant();
                  // Keywords are tested in a fixed order and the first match wins, so "Wall Floor
                  // Joint" maps to "Walls". A name with no keyword falls back to the user name,
                  // and otherwise keeps its trimmed text.
                  if (userClassLower.Contains("wall"))
                  {
                    userClassName = "Walls";
                  }
                  else if (userClassLower.Contains("floor"))
                  {
                    userClassName = "Floors";
                  }
                  else if (userClassLower.Contains("roof"))
                  {
                    userClassName = "Roofs";
                  }
                  else if (userClassLower.Contains("ceiling"))
                  {
                    userClassName = "Ceilings";
                  }
                  else if (userClassLower.Contains("door"))
                  {
                    userClassName = "Doors";
                  }
                  else if (userClassLower.Contains("window"))
                  {
                    userClassName = "Windows";
                  }
                  else if (userClassLower.Contains("solid"))
                  {
                    userClassName = "Generic Models";
                  }
                  else if (userClassLower.Contains("scan"))
                  {
                    userClassName = "Point Clouds";
                  }
                  else if (instanceUserName != null)
                  {
                    if (instanceUserName.Contains("wall"))
                    {
                      userClassName = "Walls";
                    }
                    else if (instanceUserName.Contains("floor"))
                    {
                      userClassName = "Floors";
                    }
                    else if (instanceUserName.Contains("roof"))
                    {
                      userClassName = "Roofs";
                    }
                    else if (instanceUserName.Contains("ceiling"))
                    {
                      userClassName = "Ceilings";
                    }
                    else if (instanceUserName.Contains("door"))
                    {
                      userClassName = "Doors";
                    }
                    else if (instanceUserName.Contains("window"))
                    {
                      userClassName = "Windows";
                    }
                    else if (instanceUserName.Contains("solid"))
                    {
                      userClassName = "Generic Models";
                    }
                  }

                  // Point clouds are always filed under "Point Clouds", whatever the keyword match
                  // produced.
                  if (m_bIsRCP && userClassName != null && !userClassName.Contains("Point Clouds"))
                  {
                    userClassName = "Point Clouds";
                  }
                  // Category entries bypass mBIMParamSet, so a node that yields several class user
                  // names gets several Category parameters.
                  mBIMParams.Add(new BIMParameter("Category", userClassName, "Revit Type", uint.MaxValue));
                }
              }
            }
          }
        }
      }

      // We will handle instance parameters in a different block

      List<DocumentNode> nodes;
      // An empty list of geometry descendants ends construction early with mValid false, before
      // any material is sent.
      if (!bUseHash2)
      {
        nodes = new List<DocumentNode>();
        ProcessCompositeDocumentNode(nodes, documentNode);

        if (nodes.Count == 0)
        {
          mValid = false;
          return;
        }
      }
      else
      {
        nodes = subDocumentNodes;
      }

      // The heuristic is meant to be recorded only for commands not already known to be instances;
      // it is turned off again below for small geometry.
      bool bIsHeuristic = !mIsInstance;
      ulong heuristicHashCode = FuzorMath.StartByteHash64();
      // The heuristic hash is seeded with the mirror flag, then folds in primitive counts and
      // material ids per node, then quantized fragment bounds.
      heuristicHashCode = FuzorMath.ContinueByteHash64(mMirrored ? 1 : 0, heuristicHashCode);

      // Create material commands, ignore failed ones
      int estVertCount = 0;
      List<FuzorMaterialCommand> materialCommandList = new List<FuzorMaterialCommand>();
      // Instances skip materials entirely. materialCommandList keeps one entry per node, including
      // invalid ones, so index i matches nodes[i] in the collection loop.
      if (!mIsInstance)
      {
        foreach (DocumentNode runNode in nodes)
        {
          // Despite its name, this sums primitive counts without multiplying by three, so the
          // threshold of 1000 below applies to primitives.
          estVertCount += runNode.GetPrimitiveCount();
          heuristicHashCode = FuzorMath.ContinueByteHash64(runNode.GetPrimitiveCount(), heuristicHashCode);
          FuzorMaterialCommand materialCommand = new FuzorMaterialCommand(runNode);
          if (materialCommand.mValid)
          {
            heuristicHashCode = FuzorMath.ContinueByteHash64(materialCommand.mMaterialId, heuristicHashCode);
            // The static set limits each material id to one send per load, while mMaterials
            // records the id for this command regardless.
            if (!mMaterialsSent.Contains(materialCommand.mMaterialId))
            {
              materialCommand.Send();
              mMaterialsSent.Add(materialCommand.mMaterialId);
            }
            if (!mMaterials.Contains(materialCommand.mMaterialId))
            {
              mMaterials.Add(materialCommand.mMaterialId);
            }
          }
          materialCommandList.Add(materialCommand);
        }
      }

      // Compute heuristic hashcode with no offset
      if (!mIsInstance && !m_bIsRCP)
      {
        // Bounds of later fragments are taken relative to the first fragment, so the same
        // arrangement placed elsewhere in the world hashes the same.
        for (int iter = 0; iter < nodes.Count; iter++)
        {
          DocumentNode node = nodes[iter];

          try
          {
            foreach (FragmentInfo f in node.GetFragments())
            {
              FragmentData data = new FragmentData(f);
              if (!haveBaseOffsetInverse)
              {
                baseOffsetInverse = data.mLocalToWorldInverse;
                haveBaseOffsetInverse = true;
                // The first fragment's eight bound corners are hashed in its own local space.
                Vector[] v = data.vBounds;
                for (int j = 0; j < 8; j++)
                {
                  // Coordinates are scaled by 1000 and truncated toward zero. For example, 1.23456
                  // becomes 1234 and -0.0005 becomes 0, so differences below a thousandth of a
                  // unit do not change the hash.
                  heuristicHashCode = FuzorMath.ContinueByteHash64((long)(v[j].x * 1000), heuristicHashCode);
                  heuristicHashCode = FuzorMath.ContinueByteHash64((long)(v[j].y * 1000), heuristicHashCode);
                  heuristicHashCode = FuzorMath.ContinueByteHash64((long)(v[j].z * 1000), heuristicHashCode);
                }
              }
              else
              {
                // Combines this fragment's local-to-world with the first fragment's inverse,
                // carrying its corners into the first fragment's space before quantizing.
                Matrix worldTransformInverse = data.mLocalToWorld.Multiply(baseOffsetInverse);
                Vector[] v = data.vBounds;
                for (int j = 0; j < 8; j++)
                {
                  Vector v2 = worldTransformInverse.MultiplyPosition(v[j]);
                  heuristicHashCode = FuzorMath.ContinueByteHash64((long)(v2.x * 1000), heuristicHashCode);
                  heuristicHashCode = FuzorMath.ContinueByteHash64((long)(v2.y * 1000), heuristicHashCode);
                  heuristicHashCode = FuzorMath.ContinueByteHash64((long)(v2.z * 1000), heuristicHashCode);
                }
              }
              haveGeometry = true;
            }
          }
          catch (KeyNotFoundException)
          {
            continue;
          }
        }
        // Without any fragment there is nothing to draw, so the command is dropped.
        if (!haveGeometry)
        {
          mValid = false;
          return;
        }
        // Heuristic lookup and recording apply only above 1000 primitives; smaller sets fall
        // through with bIsHeuristic false and are matched by exact geometry hash instead.
        if (estVertCount > 1000)
        {
          ulong mHeuristicGeometrySymbolId;
          if (mHeuristicMap.TryGetValue(heuristicHashCode, out mHeuristicGeometrySymbolId))
          {
            // Heuristic came up with a chance hit
            mIsInstance = true;
            mHeaderName = "FUZORINSTANCE";
            // The stored value is a full geometry hash; only its low 32 bits are combined with the
            // current document id.
            mGeometrySymbolId = (((ulong)mDocumentId) << 32) | (uint)mHeuristicGeometrySymbolId;
          }
        }
        else
        {
          bIsHeuristic = false;
        }
      }

      // set aabb
      mAABB[0] = new Vector(double.MaxValue, double.MaxValue, double.MaxValue, 1.0);
      mAABB[1] = new Vector(double.MinValue, double.MinValue, double.MinValue, 1.0);
      // Cleared here and set true only after a fragment is processed, so nodes without fragments
      // leave the command invalid.
      mValid = false;

      // The geometry hash starts with the mirror flag, then chains each node's material id and
      // every vertex produced by the collector.
      ulong hashCode = FuzorMath.StartByteHash64();
      hashCode = FuzorMath.ContinueByteHash64(mMirrored ? 1 : 0, hashCode);

      foreach (FuzorMaterialCommand command in materialCommandList)
      {
        // One material with both real-scale flags off is enough to keep the fragment UVs for the
        // whole command.
        mUVIsValid = mUVIsValid || (!command.mBaseUseRealScaleU && !command.mBaseUseRealScaleV);
      }

      // Unique ids of ancestors already visited. Walks from later sub-nodes stop at the first
      // shared ancestor, so its parameters are gathered once.
      HashSet<int> instanceHashSet = new HashSet<int>();
      // Keyed by the property object. A property met again for another sub-node adds that
      // sub-node's index to the existing parameter's mCompositeId instead of creating a new
      // parameter.
      Dictionary<DataPropertyInfo, BIMParameter> propertyMap = new Dictionary<DataPropertyInfo, BIMParameter>();

      for (int i = 0; i < nodes.Count; i++)
      {
        DocumentNode node = nodes[i];
        // Only collect instance parameters when we exported an instance
        if (mIsInstance)
        {
          DocumentNode instanceNode = node;
          // Stops below documentNode itself, whose own categories were read earlier, or at null
          // when the node is not under it.
          for (; instanceNode != null && instanceNode.m_dwUniqueId != documentNode.m_dwUniqueId; instanceNode = instanceNode.m_Parent)
          {
            if (instanceHashSet.Contains(instanceNode.m_dwUniqueId))
            {
              break;
            }
            instanceHashSet.Add(instanceNode.m_dwUniqueId);

            string instanceGuid = instanceNode.FindGUID();
            if (instanceGuid != null)
            {
              string ifcGuid = IfcGuid.IfcGuid.ToIfcGuid(new System.Guid(instanceGuid));
              BIMParameter paramValue = new BIMParameter("GlobalId", ifcGuid, "Navisworks", (uint)i);
              if (!mBIMParamSet.Contains(paramValue))
              {
                mBIMParams.Add(paramValue);
                mBIMParamSet.Add(paramValue);
              }
            }

            string instanceLocalUserName = null;

            foreach (CategoryInfo category in instanceNode.GetUserCategories())
            {
              string catName = category.DisplayName;
              foreach (DataPropertyInfo p in category.Properties)
              {
                string p_name = p.Name;
                string p_value = p.Value;
                if (instanceLocalUserName == null && p_name.Equals("LcOaSceneBaseUserName"))
                {
                  instanceLocalUserName = p_value.ToLowerInvariant();
                }
                BIMParameter paramValue;
                if (!propertyMap.TryGetValue(p, out paramValue))
                {
                  // Numeric properties with a unit entry whose stored double matches this value
                  // are shown with that entry's display string instead of the raw value.
                  if (plugin != null && plugin.m_bProcessPropertiesDisplayUserUnit && p.Type == DataPropertyType.Number)
                  {
                    FuzorPlugin.BimParamUnitEntry unitEntry = null;
                    if (plugin.m_BimParamUnitLookup.TryGetValue(p.Name, out unitEntry))
                    {
                      if (unitEntry != null && unitEntry.IsSameDouble(p.DoubleValue))
                      {
                        p_value = unitEntry.DisplayUnitString;
                      }
                    }
                  }
                  paramValue = new BIMParameter(p.DisplayName, p_value, catName, (uint)i);
                  propertyMap.Add(p, paramValue);
                }
                else if (!paramValue.mCompositeId.Contains((uint)i))
                {
                  paramValue.mCompositeId.Add((uint)i);
                }

                if (p_name == "LcOaSceneBaseClassName")
                {
                  internalType = paramValue.mParamValue;
                }

                if (!mBIMParamSet.Contains(paramValue))
                {
                  mBIMParams.Add(paramValue);
                  mBIMParamSet.Add(paramValue);
                  uint hash = FuzorMath.ContinueByteHash32(UnicodeEncoding.Unicode.GetBytes(paramValue.mParamGroupName), paramValue.mParamNameHash);
                  componentParams.Add(hash);

                  if (p_name == "LcOaSceneBaseClassUserName")
                  {
                    string userClassName = p_value;
                    if (userClassName.Contains(':'))
                    {
                      userClassName = userClassName.Substring(0, userClassName.IndexOf(':'));
                    }
                    string userClassLower = userClassName.ToLowerInvariant();
                    if (userClassLower.Contains("wall"))
                    {
                      userClassName = "Walls";
                    }
                    else if (userClassLower.Contains("floor"))
                    {
                      userClassName = "Floors";
                    }
                    else if (userClassLower.Contains("roof"))
                    {
                      userClassName = "Roofs";
                    }
                    else if (userClassLower.Contains("ceiling"))
                    {
                      userClassName = "Ceilings";
                    }
                    else if (userClassLower.Contains("door"))
                    {
                      userClassName = "Doors";
                    }
                    else if (userClassLower.Contains("window"))
                    {
                      userClassName = "Windows";
                    }
                    else if (userClassLower.Contains("solid"))
                    {
                      userClassName = "Generic Models";
                    }
                    else if (instanceLocalUserName != null)
                    {
                      if (instanceLocalUserName.Contains("wall"))
                      {
                        userClassName = "Walls";
                      }
                      else if (instanceLocalUserName.Contains("floor"))
                      {
                        userClassName = "Floors";
                      }
                      else if (instanceLocalUserName.Contains("roof"))
                      {
                        userClassName = "Roofs";
                      }
                      else if (instanceLocalUserName.Contains("ceiling"))
                      {
                        userClassName = "Ceilings";
                      }
                      else if (instanceLocalUserName.Contains("door"))
                      {
                        userClassName = "Doors";
                      }
                      else if (instanceLocalUserName.Contains("window"))
                      {
                        userClassName = "Windows";
                      }
                      else if (instanceLocalUserName.Contains("solid"))
                      {
                        userClassName = "Generic Models";
                      }
                    }
                    mBIMParams.Add(new BIMParameter("Category", userClassName, "Revit Type", (uint)i));
                  }
                }
              }
            }
          }

          try
          {
            foreach (FragmentInfo f in node.GetFragments())
            {
              // Only the first fragment's transform is taken; mVertAdjust stays the identity
              // because no vertices are generated for instances.
              if (!mHaveOffset)
              {
                mOffset = GetLocalToWorld(f);
                mHaveOffset = true;
              }

              mValid = true;
              break;
            }

            // A found offset ends the whole node loop, not just this node.
            if (mHaveOffset)
            {
              break;
            }
          }
          catch (KeyNotFoundException)
          {
            continue;
          }
          // Instances skip geometry collection and per-node hashing entirely.
          continue;
        }

        FuzorMaterialCommand materialCommand = materialCommandList[i];
        uint materialId = uint.MaxValue;
        // An invalid material leaves the id at uint.MaxValue and adds nothing to the hash.
        if (materialCommand.mValid)
        {
          materialId = materialCommand.mMaterialId;
          hashCode = FuzorMath.ContinueByteHash64(materialId, hashCode);
        }

        // Dedicate either a point or geometry collector by the stream type
        bool doubleSided = internalType != null && internalType == "LcVRMLIndexedFaceSet";
        // A single callback or collector is reused for all nodes. Reinit sets composite index i
        // and the hash so far, so vertices from every node accumulate in one list and the hash
        // chains across nodes.
        if (m_bIsRCP)
        {
          if (pointCB == null)
          {
            pointCB = new PointCloudCB(this, (uint)i, hashCode, plugin, currProgressStart, nextProgress, (ulong)estVertCount);
          }
          else
          {
            pointCB.Reinit((uint)i, hashCode);
          }
        }
        else
        {
          if (collector == null)
          {
            collector = new GeometryCollector(this, materialId, (uint)i, doubleSided, hashCode, GetMaxScaleNavisMatrices());
          }
          else
          {
            collector.Reinit(materialId, (uint)i, doubleSided, hashCode, GetMaxScaleNavisMatrices());
          }
        }

        // Same ancestor walk as on the instance path, gathering GlobalId and category properties
        // with composite index i.
        for (DocumentNode parent = node; parent != null && parent.m_dwUniqueId != documentNode.m_dwUniqueId; parent = parent.m_Parent)
        {
          if (instanceHashSet.Contains(parent.m_dwUniqueId))
          {
            break;
          }

          instanceHashSet.Add(parent.m_dwUniqueId);

          string parentGuid = parent.FindGUID();
          if (parentGuid != null)
          {
            string ifcGuid = IfcGuid.IfcGuid.ToIfcGuid(new System.Guid(parentGuid));
            BIMParameter paramValue = new BIMParameter("GlobalId", ifcGuid, "Navisworks", (uint)i);
            if (!mBIMParamSet.Contains(paramValue))
            {
              mBIMParams.Add(paramValue);
              mBIMParamSet.Add(paramValue);
            }
          }

          string parentLocalUserName = null;

          foreach (CategoryInfo category in parent.GetUserCategories())
          {
            string catName = category.DisplayName;
            foreach (DataPropertyInfo p in category.Properties)
            {
              string p_name = p.Name;
              string p_value = p.Value;
              if (parentLocalUserName == null && p_name.Equals("LcOaSceneBaseUserName"))
              {
                parentLocalUserName = p_value.ToLowerInvariant();
              }
              BIMParameter paramValue;
              if (!propertyMap.TryGetValue(p, out paramValue))
              {
                if (plugin != null && plugin.m_bProcessPropertiesDisplayUserUnit && p.Type == DataPropertyType.Number)
                {
                  FuzorPlugin.BimParamUnitEntry unitEntry = null;
                  if (plugin.m_BimParamUnitLookup.TryGetValue(p.Name, out unitEntry))
                  {
                    if (unitEntry != null && unitEntry.IsSameDouble(p.DoubleValue))
                    {
                      p_value = unitEntry.DisplayUnitString;
                    }
                  }
                }
                paramValue = new BIMParameter(p.DisplayName, p_value, catName, (uint)i);
                propertyMap.Add(p, paramValue);
              }
              else if (!paramValue.mCompositeId.Contains((uint)i))
              {
                paramValue.mCompositeId.Add((uint)i);
              }

              if (p_name == "LcOaSceneBaseClassName")
              {
                internalType = paramValue.mParamValue;
              }

              if (!mBIMParamSet.Contains(paramValue))
              {
                mBIMParams.Add(paramValue);
                mBIMParamSet.Add(paramValue);
                uint hash = FuzorMath.ContinueByteHash32(UnicodeEncoding.Unicode.GetBytes(paramValue.mParamGroupName), paramValue.mParamNameHash);
                componentParams.Add(hash);

                if (p_name == "LcOaSceneBaseClassUserName")
                {
                  string userClassName = p_value;
                  if (userClassName.Contains(':'))
                  {
                    userClassName = userClassName.Substring(0, userClassName.IndexOf(':'));
                  }

                  string userClassLower = userClassName.ToLowerInvariant();
                  if (userClassLower.Contains("wall"))
                  {
                    userClassName = "Walls";
                  }
                  else if (userClassLower.Contains("floor"))
                  {
                    userClassName = "Floors";
                  }
                  else if (userClassLower.Contains("roof"))
                  {
                    userClassName = "Roofs";
                  }
                  else if (userClassLower.Contains("ceiling"))
                  {
                    userClassName = "Ceilings";
                  }
                  else if (userClassLower.Contains("door"))
                  {
                    userClassName = "Doors";
                  }
                  else if (userClassLower.Contains("window"))
                  {
                    userClassName = "Windows";
                  }
                  else if (userClassLower.Contains("solid"))
                  {
                    userClassName = "Generic Models";
                  }
                  else if (parentLocalUserName != null)
                  {
                    if (parentLocalUserName.Contains("wall"))
                    {
                      userClassName = "Walls";
                    }
                    else if (parentLocalUserName.Contains("floor"))
                    {
                      userClassName = "Floors";
                    }
                    else if (parentLocalUserName.Contains("roof"))
                    {
                      userClassName = "Roofs";
                    }
                    else if (parentLocalUserName.Contains("ceiling"))
                    {
                      userClassName = "Ceilings";
                    }
                    else if (parentLocalUserName.Contains("door"))
                    {
                      userClassName = "Doors";
                    }
                    else if (parentLocalUserName.Contains("window"))
                    {
                      userClassName = "Windows";
                    }
                    else if (parentLocalUserName.Contains("solid"))
                    {
                      userClassName = "Generic Models";
                    }
                  }
                  mBIMParams.Add(new BIMParameter("Category", userClassName, "Revit Type", (uint)i));
                }
              }
            }
          }
        }

        // Begin fuzor model creation
        try
        {
          // Point-cloud branch: fragments are handed to PointCloudCB one at a time.
          if (pointCB != null)
          {
            // Process any Point cloud primitives found in node.
            foreach (FragmentInfo f in node.GetFragments())
            {
              // Cancellation is checked before each fragment; a cancel discards the whole command.
              if (mProgress != null && mProgress.IsCanceled)
              {
                mValid = false;
                return;
              }
              FuzorPlugin.DoEvents();

              // The first fragment sets the offset. Later fragments get an adjustment relative to
              // it, so all points end up in the first fragment's space.
              if (!mHaveOffset)
              {
                mOffset = GetLocalToWorld(f);
                mOffsetInverse = mOffset.Inverse;
                mHaveOffset = true;
                mVertAdjust = Matrix.Identity;
              }
              else
              {
                // For example, if the first fragment is translated by (10, 0, 0) and this one by
                // (12, 0, 0) with no rotation, the adjustment is a translation by (2, 0, 0).
                mVertAdjust = GetLocalToWorld(f).Multiply(mOffsetInverse);
              }

              // Normals are always requested, texture coordinates only when fragment UVs are kept,
              // and colors only for point clouds.
              nwEVertexProperty vertexFlags = nwEVertexProperty.eNORMAL;
              if (mUVIsValid)
              {
                vertexFlags = vertexFlags | nwEVertexProperty.eTEX_COORD;
              }
              if (m_bIsRCP)
              {
                vertexFlags = vertexFlags | nwEVertexProperty.eCOLOR;
              }
              try
              {
                // COM failures from one fragment are swallowed, and the command is still marked
                // valid after the attempt.
                f.GetFragment().GenerateSimplePrimitives(vertexFlags, pointCB);
              }
              catch (System.Runtime.InteropServices.COMException)
              {
              }

              mValid = true;
            }
          }
          else
          {
            // Process any non-point cloud primitives found in this node.
            try
            {
              // Only the first fragment's transform sets mVertAdjust, and FragmentGeometry then
              // reads the whole node's geometry under that single adjustment.
              List<FragmentInfo> fragments = node.GetFragments();

              if (fragments.Count > 0)
              {
                if (!mHaveOffset)
                {
                  mOffset = GetLocalToWorld(fragments[0]);
                  mOffsetInverse = mOffset.Inverse;
                  mHaveOffset = true;
                  mVertAdjust = Matrix.Identity;
                }
                else
                {
                  // Later nodes are expressed relative to the first node's first fragment, the
                  // same way as point clouds above.
                  mVertAdjust = GetLocalToWorld(fragments[0]).Multiply(mOffsetInverse);
                }

                nwEVertexProperty vertexFlags = nwEVertexProperty.eNORMAL;
                if (mUVIsValid)
                {
                  vertexFlags |= nwEVertexProperty.eTEX_COORD;
                }
                if (m_bIsRCP)
                {
                  vertexFlags |= nwEVertexProperty.eCOLOR;
                }

                FragmentGeometry model = new FragmentGeometry(vertexFlags, node, doubleSided, syncLines, syncPoints);
                try
                {
                  FuzorPlugin.DoEvents();
                  // The line radius is recomputed because mVertAdjust has just changed, and with
                  // it the combined scale.
                  collector.SetLineScaling(GetMaxScaleNavisMatrices());
                  collector.ProcessRaw(model);
                }
                finally
                {
                  if (model != null)
                  {
                    ((IDisposable)model).Dispose();
                  }
                }

                mValid = true;
              }

              FuzorPlugin.DoEvents();
            }
            catch (System.Runtime.InteropServices.COMException)
            {
            }
          }
        }
        catch (KeyNotFoundException)
        {
          // A node without fragment data is skipped, and the hash is not read back from the
          // collector for it.
          continue;
        }

        // Final hashcode with no offset
        if (pointCB != null)
        {
          hashCode = pointCB.mGeometryHash;
        }
        else if (collector != null)
        {
          hashCode = collector.mGeometryHash;
        }
      }

      // Parameters from documentNode's parents are added only when neither the exact parameter nor
      // its group-and-name pair was taken already, so nearer values win.
      for (DocumentNode parent = documentNode.m_Parent; parent != null; parent = parent.m_Parent)
      {
        List<CategoryInfo> categories = parent.GetUserCategories();
        if (categories != null)
        {
          foreach (CategoryInfo category in categories)
          {
            foreach (DataPropertyInfo p in category.Properties)
            {
              BIMParameter paramValue = new BIMParameter(p.DisplayName, p.Value, category.DisplayName, uint.MaxValue);
              uint componentHash = FuzorMath.ContinueByteHash32(UnicodeEncoding.Unicode.GetBytes(paramValue.mParamGroupName), paramValue.mParamNameHash);
              if (!mBIMParamSet.Contains(paramValue) && !componentParams.Contains(componentHash))
              {
                mBIMParams.Add(paramValue);
                mBIMParamSet.Add(paramValue);
                componentParams.Add(componentHash);
              }
            }
          }
        }
      }

      // Invalid commands return without symbol ids, registration or a background task.
      if (!mValid)
      {
        return;
      }

      mWallOrientation[0] = default(Vector);

      if (!m_bIsRCP)
      {
        if (!mIsInstance)
        {
          // Meshes get a symbol id from the low 32 bits of the full geometry hash; instances keep
          // the id they inherited.
          mGeometrySymbolId = (((ulong)mDocumentId) << 32) | (uint)hashCode;
        }

        bool bIsShape = false;

        if (!mIsInstance)
        {
          // Nodes of class "shape" are neither turned into instances by geometry hash nor
          // registered for later matching.
          if (documentNode.ClassName != null && documentNode.ClassName == "shape")
          {
            bIsShape = true;
          }

          // Identical geometry seen earlier turns this command into an instance of it; a QR
          // marker is always sent as a marker.
          if (!bIsShape && !m_bIsQR && mGeometryHashToInstanceHash.Contains(hashCode))
          {
            mIsInstance = true;
            mHeaderName = "FUZORINSTANCE";
            mGeometrySymbolId = (((ulong)mDocumentId) << 32) | (uint)hashCode;
          }
        }

        // Only the first command for an instance key is recorded, together with its parameters.
        if (!mInstanceHashCodeInfo.ContainsKey(instanceHashCode))
        {
          mInstanceHashCodeInfo.Add(instanceHashCode, new InstanceInfo(mGeometrySymbolId, mBIMParams));
        }

        // Instances start no background task; their bytes are built when SerializeTo runs.
        if (mIsInstance)
        {
          return;
        }

        if (!bIsShape)
        {
          mGeometryHashToInstanceHash.Add(hashCode);
        }

        // Add throws on a duplicate key, and the exception is swallowed, so the first geometry
        // recorded for a heuristic hash stays.
        if (bIsHeuristic)
        {
          try
          {
            mHeuristicMap.Add(heuristicHashCode, hashCode);
          }
          catch (System.Exception)
          {
          }
        }

        // The collector's vertex list is handed to the background task, which empties it in
        // FinalizePrimitives.
        if (collector != null)
        {
          StartAsyncCalculations(collector.mVertices);
        }
      }
      else
      {
        if (pointCB != null)
        {
          // Point-cloud blocks keep the overrideGeometrySymbolId set earlier; other point clouds
          // use the geometry hash.
          if (blockId == 0)
          {
            mGeometrySymbolId = (((ulong)mDocumentId) << 32) | (uint)hashCode;
          }

          StartAsyncCalculations(pointCB.mVertices);
        }
      }
    }

    /// <summary>
    /// Runs on a thread-pool task in a fixed order: FinalizePrimitives, FinalizeUV, the eight
    /// bounding corners, index narrowing, then GenerateSerializeData. Narrowing has to come after
    /// FinalizeUV, because FinalizeUV can append vertices. mCanceled is checked between steps and
    /// inside loops, and a cancel ends the task by throwing OperationCanceledException.
    /// </summary>
    private void StartAsyncCalculations(List<VertexUVF32> vertices)
    {
      mAsyncTask = Task.Run(() =>
      {
        if (mCanceled)
        {
          throw new OperationCanceledException();
        }

        // 1st - Final Tasks
        FinalizePrimitives(vertices);
        if (mCanceled)
        {
          throw new OperationCanceledException();
        }
        // Point-cloud blocks get no generated UVs.
        if (!m_bIsRCPExtraROs)
        {
          FinalizeUV();
        }
        if (mCanceled)
        {
          throw new OperationCanceledException();
        }
        // Corner index bits choose min or max per axis: bit 0 picks x, bit 1 picks y, bit 2 picks
        // z. For example, corner = 5 (binary 101) gives (max x, min y, max z). FragmentData.vBounds
        // uses the opposite bit order.
        for (int corner = 0; corner < 8; corner++)
        {
          mOBB[corner] = default(Vector);
          mOBB[corner].x = ((corner % 2 == 0) ? mAABB[0].x : mAABB[1].x);
          mOBB[corner].y = ((corner / 2 % 2 == 0) ? mAABB[0].y : mAABB[1].y);
          mOBB[corner].z = ((corner / 4 == 0) ? mAABB[0].z : mAABB[1].z);
          mOBB[corner].w = 1.0;
        }

        if (!m_bIsRCPExtraROs)
        {
          // With fewer than 65536 vertices, every index fits in 16 bits. For example, 65535
          // vertices have a largest index of 65534, so the indices are copied to mIndices16 and
          // the 32-bit list is cleared.
          if (mVertexData.Count < 65536)
          {
            foreach (Index32 val in mIndices32)
            {
              mIndices16.Add(new Index16((ushort)val.index));
            }
            mIndices32.Clear();
          }
          else
          {
            // Larger meshes keep 32-bit indices, and the header name changes to RIPPMESHIDX32.
            mHeaderName = "RIPPMESHIDX32";
          }
        }

        // 2th - Generate Serialized Data
        GenerateSerializeData();
      });
    }

    /// <summary>
    /// Decides the type from the first vertex's material, so a list is handled entirely as points
    /// or entirely as triangles. Triangles are taken three vertices at a time and leftovers are
    /// dropped; 7 vertices give 2 triangles. The input list is cleared at the end.
    /// </summary>
    private void FinalizePrimitives(List<VertexUVF32> vertices)
    {
      bool processPointcloud = false;
      if (vertices.Count > 0)
        processPointcloud = vertices[0].materialId == MaterialId.c_dwPointCloudMaterial;

      if (processPointcloud)
      {
        for (int i = 0; i < vertices.Count; i++)
        {
          AddPointClouds(vertices[i]);
          if (mCanceled)
          {
            throw new OperationCanceledException();
          }
        }
      }
      else
      {
        for (int i = 0; i < vertices.Count / 3; i++)
        {
          VertexUVF32[] triangle = new VertexUVF32[]
          {
            vertices[i * 3 + 0],
            vertices[i * 3 + 1],
            vertices[i * 3 + 2],
          };
          AddTriangle(triangle);
          if (mCanceled)
          {
            throw new OperationCanceledException();
          }
        }
      }

      vertices.Clear();
    }

    /// <summary>
    /// Packs alpha into the top byte, then blue, green and red into the lowest. For example, (255,
    /// 128, 0, 255) gives 0xFF0080FF. Inputs above 255 spill into the next channel.
    /// </summary>
    private static uint RGBA255ToU32(uint a_dwR, uint a_dwG, uint a_dwB, uint a_dwA = 255)
    {
      uint color;

      color = a_dwA << 24;
      color |= a_dwB << 16;
      color |= a_dwG << 8;
      color |= a_dwR;

      return color;
    }

    /// <summary>
    /// Standard sRGB decoding: 0.04 goes through the linear segment to about 0.0031, while 0.5
    /// follows the power curve to about 0.214.
    /// </summary>
    private static float SRGBToLinear(double fSRGB)
    {
      if (fSRGB <= 0.04045)
      {
        return (float)(fSRGB / 12.92);
      }
      else
      {
        return (float)Math.Pow((fSRGB + 0.055) / 1.055, 2.4);
      }
    }

    /// <summary>
    /// Converts x, y and z and copies w unchanged.
    /// </summary>
    private static void SRGBToLinear(ref Vector vLinearOut, ref Vector vSRGB)
    {
      vLinearOut.x = SRGBToLinear(vSRGB.x);
      vLinearOut.y = SRGBToLinear(vSRGB.y);
      vLinearOut.z = SRGBToLinear(vSRGB.z);
      vLinearOut.w = vSRGB.w;
    }

    /// <summary>
    /// Each channel is scaled to 0–1, decoded to linear, multiplied by the intensity, scaled back
    /// and truncated. For example, grey (128, 128, 128) at intensity 1 gives about 0.2159 and thus
    /// 55 per channel, packed as 0xFF373737.
    /// </summary>
    public static uint ConvertSRGBToLinearU32(uint a_dwR, uint a_dwG, uint a_dwB, float a_fIntensity0to1)
    {
      // First convert sRGB to linear values
      Vector vSRGB = new Vector(a_dwR / 255.0, a_dwG / 255.0, a_dwB / 255.0, 1.0);
      Vector vLinearSpace;

      vLinearSpace = new Vector();
      SRGBToLinear(ref vLinearSpace, ref vSRGB);

      // Do our intensity adjustment
      return RGBA255ToU32((uint)(a_fIntensity0to1 * vLinearSpace.x * 255.0), (uint)(a_fIntensity0to1 * vLinearSpace.y * 255.0), (uint)(a_fIntensity0to1 * vLinearSpace.z * 255.0), 255);
    }

    /// <summary>
    /// PointCloudCB carries each point's color in the normal fields. It is moved into mVertexColors
    /// at full intensity, and the normal is reset to (0, 1, 0). Each point extends mAABB and adds
    /// one material id and one composite index; no triangle indices are produced.
    /// </summary>
    private void AddPointClouds(VertexUVF32 vert)
    {
      // A color component of 1.0 gives 255 and 0.5 gives 127, since the cast truncates.
      uint dwRed = (uint)(vert.nx * 255);
      uint dwGreen = (uint)(vert.ny * 255);
      uint dwBlue = (uint)(vert.nz * 255);
      uint dwAlpha = 255;
      uint lightLinear = ConvertSRGBToLinearU32(dwRed, dwGreen, dwBlue, (float)dwAlpha / 255.0f);
      mVertexColors.Add(lightLinear);
      vert.nx = 0.0f;
      vert.ny = 1.0f;
      vert.nz = 0.0f;
      mVertexData.Add(vert);

      // Min
      mAABB[0].x = Math.Min(mAABB[0].x, vert.x);
      mAABB[0].y = Math.Min(mAABB[0].y, vert.y);
      mAABB[0].z = Math.Min(mAABB[0].z, vert.z);

      // Max
      mAABB[1].x = Math.Max(mAABB[1].x, vert.x);
      mAABB[1].y = Math.Max(mAABB[1].y, vert.y);
      mAABB[1].z = Math.Max(mAABB[1].z, vert.z);

      // Material ids and composite indices stay aligned one-to-one with mVertexData.
      mMaterialIds.Add(new MaterialId(vert.materialId));
      mCompositeIndices.Add(new CompositeIndex(vert.compositeIndex));
    }

    /// <summary>
    /// Clear out the static rooms, prepare for another load.
    /// </summary>
    public static void Reset()
    {
      // Replaces the static collections outright. Until this runs, commands from a new load keep
      // matching against geometry, materials and instance keys from the previous one.
      mFamilySymbols = new Dictionary<ulong, uint>();
      mMaterialsSent = new HashSet<uint>();
      mGeometryHashToInstanceHash = new HashSet<ulong>();
      mInstanceHashCodeInfo = new Dictionary<ulong, InstanceInfo>();
      mHeuristicMap = new Dictionary<ulong, ulong>();
      mProgress = null;
      FuzorMaterialCommand.Reset();
    }

    /// <summary>
    /// Generate a buffer to use for serialization
    /// </summary>
    protected void GenerateSerializeData()
    {
      // Create writer
      using (MemoryStream stream = new MemoryStream())
      {
        // Four layouts are tried in order: point-cloud block, QR marker, full mesh, then instance
        // reference. Each writes the transform with the bookmark offset subtracted from
        // translation row m30–m32.
        using (BinaryWriter writer = new BinaryWriter(stream))
        {

          if (m_bIsRCP && m_bIsRCPExtraROs && mHeaderName == "FZPTCLOUDRO")
          {
            // Write instance data
            writer.Write(mGeometrySymbolId);
            writer.Write(mFamilySymbolId);
            Matrix mFuzorMatrix = mOffset;
            // Translation lives in m30–m32 because GetLocalToWorld places elements 12–14 there.
            mFuzorMatrix.m30 -= FuzorPlugin.mBookmarkOffset.x;
            mFuzorMatrix.m31 -= FuzorPlugin.mBookmarkOffset.y;
            mFuzorMatrix.m32 -= FuzorPlugin.mBookmarkOffset.z;

            mFuzorMatrix.SerializeTo(writer);

            writer.Write(m_dwBlockId);

            writer.Write(mMaterials.Count);
            foreach (uint material in mMaterials)
            {
              writer.Write(material);
            }
            // Point-cloud blocks send vertices, colors, corners and material bounds, with no index
            // or parameter sections.
            SerializeArray(mVertexData, writer, true);
            SerializeArray(mVertexColors, writer, true);
            SerializeArray(mOBB, writer, true);
            SerializeArray(mMaterialAABBs, writer, true);

            mVertexData.Clear();
            mVertexData = null;
            mVertexColors.Clear();
            mVertexData = null;
          }
          else if (m_bIsQR)
          {
            Matrix mFuzorMatrix = mOffset;
            mFuzorMatrix.m30 -= FuzorPlugin.mBookmarkOffset.x;
            mFuzorMatrix.m31 -= FuzorPlugin.mBookmarkOffset.y;
            mFuzorMatrix.m32 -= FuzorPlugin.mBookmarkOffset.z;

            // Position is converted to meters with axes reordered as (x, z, -y). For example, (1,
            // 2, 3) units become (1, 3, -2) times DOCUNIT2METER, followed by w = 1.
            writer.Write((float)(mFuzorMatrix.m30 * FuzorMath.DOCUNIT2METER));
            writer.Write((float)(mFuzorMatrix.m32 * FuzorMath.DOCUNIT2METER));
            writer.Write((float)(-mFuzorMatrix.m31 * FuzorMath.DOCUNIT2METER));
            writer.Write(1.0f);
            
            // The third matrix row, reordered the same way, normalized and negated, is written as
            // the up direction with w = 0.
            Vector up = Vector.Normalize(new Vector(mFuzorMatrix.m20, mFuzorMatrix.m22, -mFuzorMatrix.m21, 0.0));
            writer.Write((float)-up.x);
            writer.Write((float)-up.y);
            writer.Write((float)-up.z);
            writer.Write(0.0f);
            
            // The first matrix row, reordered and normalized, is written as the right direction.
            Vector right = Vector.Normalize(new Vector(mFuzorMatrix.m00, mFuzorMatrix.m02, -mFuzorMatrix.m01, 0.0));
            writer.Write((float)right.x);
            writer.Write((float)right.y);
            writer.Write((float)right.z);
            writer.Write(0.0f);

            // An unlabeled marker whose QR value was 7 is named "QR 7".
            if (m_QRLabel == "QR")
            {
              m_QRLabel = "QR " + (mObjectId & 0xFFFFFFFF);
            }
            SerializeString(m_QRLabel, UnicodeEncoding.Unicode, writer);
          }
          // If not an instance, serialize mesh data
          else if (!mIsInstance)
          {
            // Write instance data
            writer.Write(mGeometrySymbolId);
            writer.Write(mFamilySymbolId);

            Matrix mFuzorMatrix = mOffset;
            mFuzorMatrix.m30 -= FuzorPlugin.mBookmarkOffset.x;
            mFuzorMatrix.m31 -= FuzorPlugin.mBookmarkOffset.y;
            mFuzorMatrix.m32 -= FuzorPlugin.mBookmarkOffset.z;

            mFuzorMatrix.SerializeTo(writer);

            // A count followed by each id, in the order collected in mMaterials.
            writer.Write(mMaterials.Count);
            foreach (uint material in mMaterials)
            {
              writer.Write(material);
            }
            SerializeArray(mVertexData, writer, true);
            SerializeArray(mAuxUVArray1, writer, true);     // Revit Row,Col to UV1
            SerializeArray(mAuxUVArray2, writer, true);     // C++ Aux Data for filler
            SerializeArray(mTangents, writer, true);        // Revit Layout to Tangent
            SerializeArray(mVertexColors, writer, true);
            writer.Write(false);
            writer.Write(false);
            // The async step empties one of the two index lists, so exactly one is written. When
            // both are empty, the 32-bit list is written.
            if (mIndices16.Count > 0)
            {
              SerializeArray(mIndices16, writer, true);
            }
            else
            {
              SerializeArray(mIndices32, writer, true);
            }
            SerializeArray(mMaterialIds, writer, true);
            SerializeArray(new List<INetworkSerializable>(), writer, true); // Corner Attributes empty
            SerializeArray(mCompositeIndices, writer, true);

            SerializeArray(mOBB, writer, true);
            SerializeArray(mMaterialAABBs, writer, true);

            SerializeArray(mBIMParams, writer, true, false);

            // The wall-related sections that follow are written with fixed zero or placeholder
            // values; only the mirror flag comes from this command.
            SerializeArray(mWallOrientation, writer, true);

            // Ignored sections - Variant
            writer.Write(0U);

            // Wall Data - WallLocationLine
            {
              Vector offset = new Vector(0.0, 0.0, 0.0, 0.0);
              offset.SerializeTo(writer);
            }

            // Wall Data - Arrays of Vertical Profiles
            writer.Write(1U);
            {

              Vector wallMaterialLayer = new Vector(0.0, 0.0, 0.0, 0.0);
              wallMaterialLayer.SerializeTo(writer);
              wallMaterialLayer.SerializeTo(writer);
              writer.Write(false);
              writer.Write(false);
              writer.Write(false);
              // The mirror flag is the one per-command value in this block, letting the receiver
              // undo winding reversal for reflected meshes.
              writer.Write(mMirrored);
              writer.Write(0U);
              writer.Write(1396985413U);
            }
          }
          else // If instance, serialize only instance info
          {
            // Write instance data
            writer.Write(mGeometrySymbolId);
            // Instances write the symbol id and placed transform, two zero vectors, two false
            // flags and the parameters, but no geometry.
            Matrix mFuzorMatrix = mOffset;
            mFuzorMatrix.m30 -= FuzorPlugin.mBookmarkOffset.x;
            mFuzorMatrix.m31 -= FuzorPlugin.mBookmarkOffset.y;
            mFuzorMatrix.m32 -= FuzorPlugin.mBookmarkOffset.z;
            mFuzorMatrix.SerializeTo(writer);
            Vector wallMaterialLayer = new Vector(0.0, 0.0, 0.0, 0.0);
            wallMaterialLayer.SerializeTo(writer);
            wallMaterialLayer.SerializeTo(writer);
            writer.Write(false);
            writer.Write(false);
            SerializeArray(mBIMParams, writer, true, false);
            writer.Write(uint.MaxValue); // Wall height...
          }

          mSerializeData = stream.ToArray();
        }
      }
    }

    /// <summary>
    /// Serializes the _message objects to the provided BinaryWriter
    /// </summary>
    /// <param name="writer">The BinaryWriter to use.</param>
    protected override void SerializeTo(BinaryWriter writer)
    {
      // Instances and already-consumed buffers have no cached data, so it is built here on the
      // calling thread.
      if (mSerializeData == null)
      {
        GenerateSerializeData();
      }

      writer.Write(mSerializeData);
      // Dropped after writing so the buffer is not kept alive; a later call regenerates it.
      mSerializeData = null;
    }

    /// <summary>
    /// Turn the nwOpDocument into a list of DocumentNodes to process, count the vertices while we are it.
    /// </summary>
    /// <param name="oDocumentNodeList">Output - an enumerable of DocumentNodes to process.</param>
    /// <param name="documentNode">A nwOpDocument.</param>
    /// <returns>The vertex count of the primitives included in the oDocumentNodeList</returns>
    public static int ProcessCompositeDocumentNode(List<DocumentNode> oDocumentNodeList, DocumentNode documentNode)
    {
      int vertexCount = 0;
      // Appends each geometry descendant and returns three times the total primitive count. For
      // example, nodes with 10 and 4 primitives give 42. The constructor ignores the return value.
      foreach (DocumentNode runNode in documentNode.GetGeometryDescendents())
      {
        oDocumentNodeList.Add(runNode);
        vertexCount += runNode.GetPrimitiveCount() * 3;
      }
      return vertexCount;
    }

    /// <summary>
    /// A null path hashes to 0. Otherwise each id in the path is chained in order, so equal paths
    /// give equal hashes.
    /// </summary>
    private static ulong CalcPathHash(InwOaPath path)
    {
      if (path == null)
      {
        return 0;
      }
      Array objectPath = (Array)path.ArrayData;
      ulong ret = FuzorMath.StartByteHash64();
      foreach (var id in objectPath)
      {
        ret = FuzorMath.ContinueByteHash64((int)id, ret);
      }
      return ret;
    }

    /// <summary>
    /// Formats the path ids like "{1, 5, 9}" and a null path as "{null}".
    /// </summary>
    private string PathToString(InwOaPath3 path)
    {
      if (path == null)
      {
        return "{null}";
      }

      Array objectPath = (Array)path.ArrayData;
      String ret = "{";
      bool first = true;
      foreach (int id in objectPath)
      {
        if (!first)
        {
          ret += ", ";
        }
        ret += id;
        first = false;
      }
      ret += "}";
      return ret;
    }

    /// <summary>
    /// Builds UVs by planar projection when the fragment UVs are not kept. A vertex shared by
    /// triangles that need different UVs is duplicated and its index rewritten, so mVertexData can
    /// grow. The dictionary is local to each call because it runs on the background task.
    /// </summary>
    private void FinalizeUV()
    {
      if (mUVIsValid)
      {
        return;
      }

      Vector vRight = new Vector(1, 0, 0, 1);
      Vector vForward = new Vector(0, 1, 0, 1);
      Vector vUp = new Vector(0, 0, 1, 1);

      // Assumes mIndices32 holds whole triangles; a trailing one or two indices are ignored.
      int iTriCount = mIndices32.Count / 3;
      // HashMap local to each call of FinalizeUV: solves multithreading issues
      Dictionary<uint, List<Vector>> iHashToVertMap = new Dictionary<uint, List<Vector>>(iTriCount * 3);

      for (int i = 0; i < iTriCount; i++)
      {
        if (mCanceled)
        {
          throw new OperationCanceledException();
        }

        int iVertexIndex1 = (int)mIndices32[i * 3 + 0].index;
        int iVertexIndex2 = (int)mIndices32[i * 3 + 1].index;
        int iVertexIndex3 = (int)mIndices32[i * 3 + 2].index;
        VertexUVF32 v1 = mVertexData[iVertexIndex1];
        VertexUVF32 v2 = mVertexData[iVertexIndex2];
        VertexUVF32 v3 = mVertexData[iVertexIndex3];
        Vector vPos1 = new Vector(v1.x, v1.y, v1.z, 1);
        Vector vPos2 = new Vector(v2.x, v2.y, v2.z, 1);
        Vector vPos3 = new Vector(v3.x, v3.y, v3.z, 1);

        // Face normal from the cross product of the normalized edges v2→v3 and v1→v2; it sets both
        // the projection plane and the origin.
        Vector localNorm = Vector.Normalize(Vector.Cross(Vector.Normalize(Vector.Subtract(vPos2, vPos3)), Vector.Normalize(Vector.Subtract(vPos1, vPos2))));
        // Planar Map
        Vector n = default(Vector);
        // The first triangle uses the anchor itself as origin. Later triangles project the anchor
        // onto their own plane, so coplanar faces share one UV origin.
        if (!bHaveAnchorPt)
        {
          vAnchorPt = vPos1;
          bHaveAnchorPt = true;
          Vector.Set(ref n, vAnchorPt);
        }
        else
        {
          Vector point = vPos1;
          // Distance along the normal from the triangle's first vertex to the anchor; subtracting
          // that much of the normal lands the anchor on the triangle's plane.
          double t_loc = Vector.Dot(Vector.Subtract(vAnchorPt, point), localNorm);
          Vector U_loc = Vector.Subtract(vAnchorPt, Vector.Scale(localNorm, t_loc));
          Vector.Set(ref n, U_loc);
        }
        // Switch between vertices
        for (int indexInTri = 0; indexInTri < 3; indexInTri++)
        {
          // Determine Up
          Vector vUpLocal, vForwardLocal;
          // Determine which pane we are projecting vertex into
          if ((System.Math.Abs(localNorm.x) - System.Math.Abs(localNorm.y)) > -0.000001 &&
              (System.Math.Abs(localNorm.x) - System.Math.Abs(localNorm.z)) > -0.000001)
          {
            // When the normal is mostly along x, the projection axes are built from the world Y
            // axis; otherwise from the world X axis, since crossing with a nearly parallel axis
            // would collapse.
            vForwardLocal = Vector.Cross(localNorm, vForward);
            vUpLocal = Vector.Cross(localNorm, vForwardLocal);
          }
          else if ((System.Math.Abs(localNorm.y) - System.Math.Abs(localNorm.x)) > -0.001 &&
            (System.Math.Abs(localNorm.y) - System.Math.Abs(localNorm.z)) > -0.001)
          {
            // The y-dominant branch and the fallback build the same axes; only their tolerance
            // tests differ.
            vForwardLocal = Vector.Cross(localNorm, vRight);
            vUpLocal = Vector.Cross(localNorm, vForwardLocal);
          }
          else
          {
            vForwardLocal = Vector.Cross(localNorm, vRight);
            vUpLocal = Vector.Cross(localNorm, vForwardLocal);
          }

          // Tu = (v - anchorpt) dot vRight
          Vector vP0;
          switch (indexInTri)
          {
            case 0:
              vP0 = Vector.Subtract(vPos1, n);
              break;
            case 1:
              vP0 = Vector.Subtract(vPos2, n);
              break;
            default:
              vP0 = Vector.Subtract(vPos3, n);
              break;
          }

          // Offsets are scaled to meters before projection, so one UV unit equals one meter on the
          // surface.
          vP0.x *= FuzorMath.DOCUNIT2METER;
          vP0.y *= FuzorMath.DOCUNIT2METER;
          vP0.z *= FuzorMath.DOCUNIT2METER;
          // Tu, Tv
          double tu = Vector.Dot(vP0, vUpLocal);
          // For example, a vertex 2 meters along vForwardLocal and 0 along vUpLocal gets tu = 0
          // and tv = 2.
          double tv = Vector.Dot(vP0, vForwardLocal);

          VertexUVF32 vert;
          switch (indexInTri)
          {
            case 0:
              vert = v1;
              break;
            case 1:
              vert = v2;
              break;
            default:
              vert = v3;
              break;
          }

          // Calculate hash
          uint hash = FuzorMath.StartByteHash32();
          // Position bits plus normals quantized to 1/1024 form the key, so vertices at one spot
          // with nearly equal normals share a list of known UVs.
          hash = FuzorMath.ContinueByteHash32((uint)vert.x.GetHashCode(), hash);
          hash = FuzorMath.ContinueByteHash32((uint)vert.y.GetHashCode(), hash);
          hash = FuzorMath.ContinueByteHash32((uint)vert.z.GetHashCode(), hash);
          // For example, nx = 0.7071 contributes 724.
          hash = FuzorMath.ContinueByteHash32((uint)(int)(vert.nx * 1024), hash);
          hash = FuzorMath.ContinueByteHash32((uint)(int)(vert.ny * 1024), hash);
          hash = FuzorMath.ContinueByteHash32((uint)(int)(vert.nz * 1024), hash);

          int vertexIndex;
          switch (indexInTri)
          {
            case 0:
              vertexIndex = iVertexIndex1;
              break;
            case 1:
              vertexIndex = iVertexIndex2;
              break;
            default:
              vertexIndex = iVertexIndex3;
              break;
          }

          // The first vertex with a new key is rewritten in place with its UV and recorded
          // together with its index.
          if (!iHashToVertMap.ContainsKey(hash))
          {
            // Create new mVertexData object
            vert.tu = (float)tu;
            vert.tv = (float)tv;
            mVertexData[vertexIndex] = vert;
            List<Vector> newList = new List<Vector>(16);
            newList.Add(new Vector(tu, tv, 0, vertexIndex));
            iHashToVertMap.Add(hash, newList);
          }
          else
          {
            List<Vector> iSameList = iHashToVertMap[hash];
            bool bUVExists = false;
            foreach (Vector pair in iSameList)
            {
              // A stored UV within 1e-6 of the new one is reused; when several match, the last one
              // wins.
              if ((System.Math.Abs(pair.x - tu) < 0.000001) && (System.Math.Abs(pair.y - tv) < 0.000001))
              {
                // This UV exists!
                bUVExists = true;
                // w of the stored vector carries the vertex index, not a coordinate.
                mIndices32[i * 3 + indexInTri] = new Index32((uint)pair.w);
              }
            }
            if (!bUVExists)
            {
              // No stored UV matches, so the vertex now in the index buffer is copied with the new
              // UV and appended, and the index points to the copy.
              VertexUVF32 newVert = new VertexUVF32(mVertexData[(int)mIndices32[i * 3 + indexInTri].index]);
              newVert.tu = (float)tu;
              newVert.tv = (float)tv;
              mVertexData.Add(newVert);
              mIndices32[i * 3 + indexInTri] = new Index32((uint)(mVertexData.Count - 1));
              iSameList.Add(new Vector(tu, tv, 0, mIndices32[i * 3 + indexInTri].index));
            }
          }
        }
      }
    }

    /// <summary>
    /// Reads the 16 doubles row by row, so elements 12–14 become m30–m32, the translation row used
    /// elsewhere.
    /// </summary>
    private static Matrix GetLocalToWorld(FragmentInfo fragmentInfo)
    {
      double[] l2w = fragmentInfo.mLocalToWorld;
      return new Matrix(
        l2w[0], l2w[1], l2w[2], l2w[3],
        l2w[4], l2w[5], l2w[6], l2w[7],
        l2w[8], l2w[9], l2w[10], l2w[11],
        l2w[12], l2w[13], l2w[14], l2w[15]
        );
    }

    /// <summary>
    /// Class for listening to Point Clouds
    /// </summary>
    private class PointCloudCB : InwSimplePrimitivesCB
    {
      /// <summary>
      /// Collects points for the host command. It keeps one growing vertex list and a running hash
      /// that the constructor reads back after each node.
      /// </summary>
      private FuzorModelCommand mHostCommand;
      private uint mCompositeIndex;
      public ulong mGeometryHash;
      public List<VertexUVF32> mVertices = new List<VertexUVF32>();
      /// <summary>
      /// Room for three coordinates followed by up to four color components.
      /// </summary>
      private float[] mValues = new float[7];
      public PointCloudCB(FuzorModelCommand hostCommand, uint compositeIndex, ulong geometryHash, FuzorPlugin plugin, double currProgressStart, double nextProgress, ulong totalPrimCount)
        : base()
      {
        mHostCommand = hostCommand;
        mCompositeIndex = compositeIndex;
        mGeometryHash = geometryHash;
      }

      public void Reinit(uint compositeIndex, ulong geometryHash)
      {
        this.mCompositeIndex = compositeIndex;
        this.mGeometryHash = geometryHash;
      }

      /// <summary>
      /// Ignored unless the host is a point cloud, so the same callback cannot add points to a
      /// mesh.
      /// </summary>
      public void Point(InwSimpleVertex v1)
      {
        if (mHostCommand.IsPointCloud() == false)
        {
          return;
        }

        // The cap counts points accumulated over all nodes, because the callback is reused; points
        // past it are dropped without notice.
        if (mVertices.Count >= 16777215)
        {
          return;
        }

        Array vpos = (System.Array)v1.coord;
        Array vcolor = (System.Array)v1.color;
        vpos.CopyTo(mValues, 0);
        vcolor.CopyTo(mValues, 3);

        // Colors are clamped to 0–1 and stored in the normal fields after the position transform,
        // so mVertAdjust does not rotate them.
        double vColorR = Clamp(mValues[3], 0.0, 1.0);
        double vColorG = Clamp(mValues[4], 0.0, 1.0);
        double vColorB = Clamp(mValues[5], 0.0, 1.0);

        VertexUVF32 vert = new VertexUVF32(mValues[0], mValues[1], mValues[2], 0, 1, 0, 0, 0, MaterialId.c_dwPointCloudMaterial, mCompositeIndex);

        vert.TransformBy(mHostCommand.mVertAdjust);
        vert.nx = (float)vColorR;
        vert.ny = (float)vColorG;
        vert.nz = (float)vColorB;
        // Each point updates the hash in arrival order, so the same points in a different order
        // give a different geometry hash.
        mGeometryHash = vert.ContinueHash64(mGeometryHash);

        mVertices.Add(vert);
      }
      public void Line(InwSimpleVertex v1, InwSimpleVertex v2)
      { }
      public void SnapPoint(InwSimpleVertex v1)
      { }
      public void Triangle(InwSimpleVertex v1, InwSimpleVertex v2, InwSimpleVertex v3)
      { }
    }

    /// <summary>
    /// Turns node geometry into a flat triangle list for the host command: three vertices per
    /// triangle, lines expanded into flat quads, each vertex moved by the host's mVertAdjust and
    /// chained into the geometry hash.
    /// </summary>
    private class GeometryCollector
    {
      private FuzorModelCommand mHostCommand;
      private uint mMaterialId;
      private uint mCompositeIndex;
      private bool mDoubleSided;
      public ulong mGeometryHash;
      public List<VertexUVF32> mVertices = new List<VertexUVF32>();
      private double m_dfLineRadius; // The radius of the tube to produce for each line, given whatever units are in the _instance_

      public GeometryCollector(FuzorModelCommand hostCommand, uint materialId, uint compositeIndex, bool doubleSided, ulong geometryHash, double dfScaling)
        : base()
      {
        mHostCommand = hostCommand;
        mMaterialId = materialId;
        mCompositeIndex = compositeIndex;
        mDoubleSided = doubleSided;
        mGeometryHash = geometryHash;
        SetLineScaling(dfScaling);
      }

      /// <summary>
      /// Lets one collector serve several nodes: vertices are kept, while material, composite
      /// index, sidedness, hash and line radius are replaced.
      /// </summary>
      public void Reinit(uint materialId, uint compositeIndex, bool doubleSided, ulong geometryHash, double dfScaling)
      {
        this.mMaterialId = materialId;
        this.mCompositeIndex = compositeIndex;
        this.mDoubleSided = doubleSided;
        this.mGeometryHash = geometryHash;
        SetLineScaling(dfScaling);
      }

      /// <summary>
      /// The radius is divided by the combined transform scale and the unit factor, so a larger
      /// scale gives a smaller local radius; scale 2 halves it compared with scale 1. Scales below
      /// 0.0001 give a radius of 0.
      /// </summary>
      public void SetLineScaling(double dfScaling)
      {
        if (dfScaling < 0.0001)
        {
          // A little check to make sure it isn't near zero.
          m_dfLineRadius = 0.0;
        }
        else
        {
          m_dfLineRadius = 1.9050000000000002e-05 / (dfScaling * FuzorMath.DOCUNIT2METER);
        }
      }

      /// <summary>
      /// Points, lines and triangles are handled in this order, which fixes both vertex order and
      /// hash order.
      /// </summary>
      public void ProcessRaw(FragmentGeometry model)
      {
        ProcessPoints(model.m_Points);
        ProcessLines(model.m_Lines);
        ProcessTriangles(model.m_Triangles);
      }

      /// <summary>
      /// Grows capacity by doubling from at least 1024 until it covers the existing vertices plus
      /// count. For example, capacity 0 and count 3000 goes 1024, 2048, 4096.
      /// </summary>
      private void ReserveVertices(int count)
      {
        count += this.mVertices.Count;
        var ratio = Math.Max(mVertices.Capacity, 1024);
        while (ratio < count)
        {
          ratio *= 2;
        }

        if (ratio > mVertices.Capacity)
        {
          mVertices.Capacity = ratio;
        }
      }

      private void ProcessPoints(double[] points)
      { }

      private void ProcessLines(double[] lines)
      {
        if (lines == null)
        {
          return;
        }

        // Each line becomes two triangles, six vertices, or twelve with the reversed copies. Lines
        // skipped as too short still count toward the reservation.
        int mult = mDoubleSided ? 12 : 6;

        // Each line is six doubles: start x, y, z and end x, y, z.
        int numLines = lines.Length / 6;
        int sizeNeeded = mult * numLines;

        ReserveVertices(sizeNeeded);

        for (int i = 0; i < numLines; ++i)
        {
          Vector t1 = new Vector(lines[i * 6 + 0], lines[i * 6 + 1], lines[i * 6 + 2], 1.0);
          Vector t2 = new Vector(lines[i * 6 + 3], lines[i * 6 + 4], lines[i * 6 + 5], 1.0);

          Vector lineDir = Vector.Subtract(t2, t1);
          // Lines shorter than 1e-8 units are dropped entirely, so they add nothing to the hash.
          if (lineDir.Length < 1e-08)
          {
            // Handle line lengths less than a human hair thick - not considering them as lines
            continue;
          }

          lineDir = Vector.Normalize(lineDir);
          lineDir.w = 0.0;

          Vector v1 = new Vector(0.0, 0.0, 1.0, 0.0);
          Vector v2 = new Vector(1.0, 0.0, 0.0, 0.0);
          Vector faceDir;
          // The quad's side direction is perpendicular to the line and to world Z, switching to
          // world X when the line is within about 8 degrees of Z, where the cross product would
          // vanish.
          if (System.Math.Abs(Vector.Dot(lineDir, v1)) > 0.99)
          {
            faceDir = Vector.Cross(lineDir, v2);
          }
          else
          {
            faceDir = Vector.Cross(lineDir, v1);
          }
          faceDir = Vector.Normalize(faceDir);
          faceDir.w = 0.0;
          // The normal is perpendicular to both the line and the side direction, so the quad faces
          // along it.
          v1 = Vector.Cross(faceDir, lineDir);

          Vector objFaceDir = mHostCommand.mVertAdjust.MultiplyRotation(faceDir);
          Vector fuzorFaceDir = mHostCommand.mOffset.MultiplyRotation(objFaceDir);
          uint fuzorMaterial = mMaterialId;
          double dLength = fuzorFaceDir.Length;

          // Definition of the world-space Cam Rotation extents and all the verticies
          Vector camRightDirScaled = Vector.Scale(faceDir, m_dfLineRadius);

          // Corners are the start and end points pushed out by the radius on either side; all four
          // lie in one plane.
          Vector ptFront = Vector.Add(t1, camRightDirScaled);
          Vector ptRight = Vector.Subtract(t1, camRightDirScaled);
          Vector ptLeft = Vector.Add(t2, camRightDirScaled);
          Vector ptBack = Vector.Subtract(t2, camRightDirScaled);

          // First triangle is front, back, right, all with the quad normal and zero UVs, each
          // moved by mVertAdjust.
          VertexUVF32 tri1Front = new VertexUVF32(ptFront.x, ptFront.y, ptFront.z, v1.x, v1.y, v1.z, 0, 0, fuzorMaterial, mCompositeIndex);
          tri1Front.TransformBy(mHostCommand.mVertAdjust);
          VertexUVF32 tri1Back = new VertexUVF32(ptBack.x, ptBack.y, ptBack.z, v1.x, v1.y, v1.z, 0, 0, fuzorMaterial, mCompositeIndex);
          tri1Back.TransformBy(mHostCommand.mVertAdjust);
          VertexUVF32 tri1Right = new VertexUVF32(ptRight.x, ptRight.y, ptRight.z, v1.x, v1.y, v1.z, 0, 0, fuzorMaterial, mCompositeIndex);
          tri1Right.TransformBy(mHostCommand.mVertAdjust);

          mGeometryHash = tri1Front.ContinueHash64(mGeometryHash);
          mGeometryHash = tri1Back.ContinueHash64(mGeometryHash);
          mGeometryHash = tri1Right.ContinueHash64(mGeometryHash);

          mVertices.Add(tri1Front);
          mVertices.Add(tri1Back);
          mVertices.Add(tri1Right);

          // Second triangle is front, left, back, completing the quad between the two endpoints.
          VertexUVF32 tri2Front = new VertexUVF32(ptFront.x, ptFront.y, ptFront.z, v1.x, v1.y, v1.z, 0, 0, fuzorMaterial, mCompositeIndex);
          tri2Front.TransformBy(mHostCommand.mVertAdjust);
          VertexUVF32 tri2Left = new VertexUVF32(ptLeft.x, ptLeft.y, ptLeft.z, v1.x, v1.y, v1.z, 0, 0, fuzorMaterial, mCompositeIndex);
          tri2Left.TransformBy(mHostCommand.mVertAdjust);
          VertexUVF32 tri2Back = new VertexUVF32(ptBack.x, ptBack.y, ptBack.z, v1.x, v1.y, v1.z, 0, 0, fuzorMaterial, mCompositeIndex);
          tri2Back.TransformBy(mHostCommand.mVertAdjust);

          mGeometryHash = tri2Front.ContinueHash64(mGeometryHash);
          mGeometryHash = tri2Left.ContinueHash64(mGeometryHash);
          mGeometryHash = tri2Back.ContinueHash64(mGeometryHash);

          mVertices.Add(tri2Front);
          mVertices.Add(tri2Left);
          mVertices.Add(tri2Back);

          // Double-sided lines add copies with negated normals and reversed vertex order, so each
          // face shows from both sides.
          if (mDoubleSided)
          {
            VertexUVF32 tri1FrontFlipped = new VertexUVF32(tri1Front.x, tri1Front.y, tri1Front.z, -tri1Front.nx, -tri1Front.ny, -tri1Front.nz, tri1Front.tu, tri1Front.tv, tri1Front.materialId, tri1Front.compositeIndex);
            VertexUVF32 tri1RightFlipped = new VertexUVF32(tri1Right.x, tri1Right.y, tri1Right.z, -tri1Right.nx, -tri1Right.ny, -tri1Right.nz, tri1Right.tu, tri1Right.tv, tri1Right.materialId, tri1Front.compositeIndex);
            VertexUVF32 tri1BackFlipped = new VertexUVF32(tri1Back.x, tri1Back.y, tri1Back.z, -tri1Back.nx, -tri1Back.ny, -tri1Back.nz, tri1Back.tu, tri1Back.tv, tri1Back.materialId, tri1Front.compositeIndex);

            mGeometryHash = tri1FrontFlipped.ContinueHash64(mGeometryHash);
            mGeometryHash = tri1RightFlipped.ContinueHash64(mGeometryHash);
            mGeometryHash = tri1BackFlipped.ContinueHash64(mGeometryHash);

            mVertices.Add(tri1FrontFlipped);
            mVertices.Add(tri1RightFlipped);
            mVertices.Add(tri1BackFlipped);

            VertexUVF32 tri2BackFlipped = new VertexUVF32(tri2Back.x, tri2Back.y, tri2Back.z, -tri2Back.nx, -tri2Back.ny, -tri2Back.nz, tri2Back.tu, tri2Back.tv, tri2Back.materialId, tri2Back.compositeIndex);
            VertexUVF32 tri2LeftFlipped = new VertexUVF32(tri2Left.x, tri2Left.y, tri2Left.z, -tri2Left.nx, -tri2Left.ny, -tri2Left.nz, tri2Left.tu, tri2Left.tv, tri2Left.materialId, tri2Left.compositeIndex);
            VertexUVF32 tri2FrontFlipped = new VertexUVF32(tri2Front.x, tri2Front.y, tri2Front.z, -tri2Front.nx, -tri2Front.ny, -tri2Front.nz, tri2Front.tu, tri2Front.tv, tri2Front.materialId, tri2Front.compositeIndex);

            mGeometryHash = tri2BackFlipped.ContinueHash64(mGeometryHash);
            mGeometryHash = tri2LeftFlipped.ContinueHash64(mGeometryHash);
            mGeometryHash = tri2FrontFlipped.ContinueHash64(mGeometryHash);

            mVertices.Add(tri2BackFlipped);
            mVertices.Add(tri2LeftFlipped);
            mVertices.Add(tri2FrontFlipped);
          }
        }
      }

      /// <summary>
      /// Each vertex is eight doubles: position x, y, z, normal x, y, z, then u and v. For example,
      /// 48 doubles give 6 vertices, two triangles.
      /// </summary>
      private void ProcessTriangles(double[] triangles)
      {
        if (triangles == null)
        {
          return;
        }

        int numVertices = triangles.Length / 8;

        ReserveVertices(numVertices);

        for (int i = 0; i < numVertices; ++i)
        {
          VertexUVF32 vert = new VertexUVF32(triangles[i * 8], triangles[i * 8 + 1], triangles[i * 8 + 2], triangles[i * 8 + 3], triangles[i * 8 + 4], triangles[i * 8 + 5], triangles[i * 8 + 6], triangles[i * 8 + 7], mMaterialId, mCompositeIndex);

          // Moved into the first fragment's space before hashing, so the hash matches what is
          // sent.
          vert.TransformBy(mHostCommand.mVertAdjust);
          mGeometryHash = vert.ContinueHash64(mGeometryHash);

          mVertices.Add(vert);
        }
      }
    }

    private partial class FragmentData
    {
      /// <summary>
      /// Caches a fragment's transform, its inverse and its eight bound corners for heuristic
      /// hashing.
      /// </summary>
      public FragmentData(FragmentInfo fragmentInfo)
      {
        this.fragmentInfo = fragmentInfo;
        this.mLocalToWorld = GetLocalToWorld(fragmentInfo);
        this.mLocalToWorldInverse = this.mLocalToWorld.Inverse;
        double[] minPos = fragmentInfo.vMinPos;
        double[] maxPos = fragmentInfo.vMaxPos;
        // Corner bits run opposite to mOBB: bit 2 picks x, bit 1 picks y and bit 0 picks z. For
        // example, index 1 is (min x, min y, max z).
        this.vBounds = new Vector[]
        {
          new Vector( minPos[0], minPos[1], minPos[2], 1 ),
          new Vector( minPos[0], minPos[1], maxPos[2], 1 ),
          new Vector( minPos[0], maxPos[1], minPos[2], 1 ),
          new Vector( minPos[0], maxPos[1], maxPos[2], 1 ),
          new Vector( maxPos[0], minPos[1], minPos[2], 1 ),
          new Vector( maxPos[0], minPos[1], maxPos[2], 1 ),
          new Vector( maxPos[0], maxPos[1], minPos[2], 1 ),
          new Vector( maxPos[0], maxPos[1], maxPos[2], 1 ),
        };
      }

      /// <summary>
      /// Gets or sets the matrix that takes points from local space to world space
      /// </summary>
      public Matrix mLocalToWorld
      {
        get;
        private set;
      }

      /// <summary>
      /// Gets or sets the matrix that takes points from world space to local space.
      /// </summary>
      public Matrix mLocalToWorldInverse
      {
        get;
        private set;
      }

      /// <summary>
      /// Gets or sets an array of vectors that represent the bounds of this
      /// fragment.
      /// </summary>
      public Vector[] vBounds
      {
        get;
        private set;
      }
    }
  }
}
