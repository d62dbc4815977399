/*
 * Builds one mesh message from a Civil 3D geometry node and sends the node's materials ahead of
 * it. The constructor assigns the mesh an id and gathers its BIM parameters. It sends each new
 * material command once per session, then passes every fragment's lines and triangles through one
 * nested GeometryCollector, which turns them into flat vertex triples and widens the host's
 * bounding box. A background task then merges equal vertices into indexed triangles and projects
 * planar UVs, which can split vertices again. It then fills the eight box corners and switches to
 * 16-bit indices when the mesh is small enough. SerializeTo writes all of these lists in a fixed
 * order. The materials-sent set and the id table are static, shared by every command until Reset
 * clears them.
 */
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Fuzor_Navisworks;
using VelneTo;


namespace Fuzor_Civil3D
{
    class FuzorModelCommand : FuzorCommand
    {

        /// <summary>
        /// Ids of materials whose command has already been sent in this session, shared by all
        /// instances, so a material used by many nodes is sent only once until Reset.
        /// </summary>
        private static HashSet<uint> mMaterialsSent = new HashSet<uint>();

        /// <summary>
        /// When false, the constructor collects BIM parameters and geometry, and the payload is
        /// written in full; when true, both are skipped and the payload is empty.
        /// </summary>
        private bool mIsInstance;
        private uint mDocumentId;
        private ulong mGeometrySymbolId;
        /// <summary>
        /// Applied to every vertex by GeometryCollector before hashing; it stays Identity unless
        /// something reassigns it.
        /// </summary>
        private Matrix mVertAdjust = Matrix.Identity;
        /// <summary>
        /// Set from the node's LocalToWorld while the first fragment is processed, and written into
        /// the payload after the two symbol ids.
        /// </summary>
        private Matrix mOffset = Matrix.Identity;
        private Matrix mOffsetInverse = Matrix.Identity;
        private uint mFamilySymbolId;
        /// <summary>
        /// Guards the offset so it is taken from the first fragment only.
        /// </summary>
        private bool mHaveOffset;
        private bool mMirrored;
        /// <summary>
        /// Maps a vertex hash code to every index in mVertexData with that code; AddTriangle
        /// compares the vertices with Equals, so two different vertices that share a hash code
        /// still stay separate.
        /// </summary>
        private Dictionary<int, List<int>> mVertMapping = new Dictionary<int, List<int>>();
        private List<uint> mMaterials = new List<uint>();
        /// <summary>
        /// Unique vertices after merging; FinalizeUV may append copies that differ only in UV.
        /// </summary>
        private List<VertexUVF32> mVertexData = new List<VertexUVF32>();
        private List<UVF32> mAuxUVArray1 = new List<UVF32>();
        private List<UVF32> mAuxUVArray2 = new List<UVF32>();
        private List<TangentU8> mTangents = new List<TangentU8>();
        private List<uint> mVertexColors = new List<uint>();
        /// <summary>
        /// One entry per triangle, taken from the triangle's first vertex, parallel to every third
        /// entry of the index list.
        /// </summary>
        private List<MaterialId> mMaterialIds = new List<MaterialId>();
        private List<CompositeIndex> mCompositeIndices = new List<CompositeIndex>();
        /// <summary>
        /// Filled by AddTriangle and rewritten by FinalizeUV; moved into mIndices16 when fewer than
        /// 65536 vertices remain.
        /// </summary>
        private List<Index32> mIndices32 = new List<Index32>();
        private List<Index16> mIndices16 = new List<Index16>();
        /// <summary>
        /// Index 0 holds the minimum corner and index 1 the maximum; the constructor starts them at
        /// opposite extremes, so the first vertex sets both.
        /// </summary>
        private Vector[] mAABB = new Vector[2];
        /// <summary>
        /// Eight box corners built from mAABB once merging is done.
        /// </summary>
        private Vector[] mOBB = new Vector[8];
        private List<MaterialAABB> mMaterialAABBs = new List<MaterialAABB>();
        private List<BIMParameter> mBIMParams = new List<BIMParameter>();
        private HashSet<BIMParameter> mBIMParamSet = new HashSet<BIMParameter>();
        private Vector[] mWallOrientation = new Vector[1];
        /// <summary>
        /// Low 32-bit ids already handed out in this session, so that NewIds never returns the same
        /// id twice.
        /// </summary>
        private static IDictionary<ulong, bool> objectIdsLookup = new Dictionary<ulong, bool>();
        private static Random random = new Random();

        /// <summary>
        /// The anchor is the first vertex of the first non-degenerate triangle FinalizeUV sees;
        /// every later triangle's UV origin is this point projected onto that triangle's plane.
        /// </summary>
        private bool bHaveAnchorPt;
        Vector vAnchorPt; //world
        /// <summary>
        /// When true, the background task skips FinalizeUV and the 16-bit index conversion.
        /// </summary>
        bool m_bIsRCPExtraROs;
        /// <summary>
        /// Payload cache built lazily by SerializeTo and dropped after each write.
        /// </summary>
        private byte[] mSerializeData;
        /// <summary>
        /// When true, FinalizeUV returns at once and keeps the existing UVs.
        /// </summary>
        private bool mUVIsValid;

        /// <summary>
        /// Returns the key unchanged if it has not been handed out yet; otherwise it draws random
        /// values in [1, Int32.MaxValue) until it finds a free one. Either way the result is
        /// recorded. For example, two entities that both ask for key 42 get 42 and then some random
        /// unused value.
        /// </summary>
        public static ulong NewIds(ulong dwKey)
        {
            ulong dwTryKey = dwKey;
            while (objectIdsLookup.ContainsKey(dwTryKey))
            {
                dwTryKey = (ulong)random.Next(1, Int32.MaxValue);
            }
            objectIdsLookup.Add(dwTryKey, true);

            return dwTryKey;
        }

        /// <summary>
        /// Puts the document id in the upper 32 bits and the deduplicated handle in the lower bits,
        /// and returns the handle through modelId. For example, document 3 with handle 0x1F gives
        /// 0x000000030000001F.
        /// </summary>
        public static ulong GenerateObjectId(ref UInt64 modelId, Autodesk.AutoCAD.DatabaseServices.ObjectId AcObjectId, UInt32 a_DocumentId)
        {
            modelId = (ulong)AcObjectId.Handle.Value;
            modelId = NewIds(modelId);
            return ((ulong)a_DocumentId << 32) | modelId;
        }

        /// <summary>
        /// Same composition as the overload above, but a node whose ObjectId is Null raises an
        /// error box. When an owner is given, a BAD_ID parameter holding the handle value is also
        /// attached to it, so the bad id shows up in the exported BIM data.
        /// </summary>
        public static ulong GenerateObjectId(ref UInt64 modelId, GeometryNode documentNode, UInt32 a_DocumentId, FuzorModelCommand a_pOwner)
        {
            modelId = (ulong)documentNode.m_ObjectId.Handle.Value;
            bool bBad = false;
            if (documentNode.m_ObjectId == Autodesk.AutoCAD.DatabaseServices.ObjectId.Null)
            {
                System.Windows.Forms.MessageBox.Show("NullIds", "NullIds", MessageBoxButtons.OK, MessageBoxIcon.Error);
                bBad = true;
            }
            if (a_pOwner != null && bBad)
            {
                a_pOwner.mBIMParams.Add(new BIMParameter("BAD_ID", "" + modelId, "BAD_IDS"));
            }
            modelId = NewIds(modelId);
            return ((ulong)a_DocumentId << 32) | modelId;
        }

        /// <summary>
        /// Work runs in this order: ids, BIM parameters, materials, geometry collection, then the
        /// background task. The header name may later change to the 32-bit variant.
        /// </summary>
        public FuzorModelCommand(GeometryNode documentNode, FuzorPlugin plugin, bool bSyncLines)
             : base("SHADOWCACHEMESH", 0)
        {
            FuzorPlugin.DoEvents();
            GeometryCollector geometryCollector = null;

            mDocumentId = FuzorPlugin.mDocumentId;

            // After the call, modelId holds the possibly replaced low id, and mObjectId holds the
            // combined document and model id.
            ulong modelId = 0; // now globally unique
            mObjectId = FuzorModelCommand.GenerateObjectId(ref modelId, documentNode, mDocumentId, this);

            // The symbol id pairs the document id in the upper 32 bits with the node's GetHashCode
            // value in the lower 32.
            mGeometrySymbolId = ((ulong)mDocumentId << 32) | (uint)documentNode.GetHashCode;

            if (!mIsInstance)
            {
                // Every node gets GeomType; civil surfaces also get Name and their min and max
                // elevation. A layer name is added only when the layer id is non-null and present
                // in the plugin's layer table.
                mBIMParams.Add(new BIMParameter("GeomType", documentNode.BimName, "Base"));
                if (documentNode is CivSurfaceGeometryNode)
                {
                    mBIMParams.Add(new BIMParameter("Name", documentNode.Name, "Civil3D"));
                    mBIMParams.Add(new BIMParameter("Elevation Min", "" + ((CivSurfaceGeometryNode)documentNode).MinElevation, "Civil3D"));
                    mBIMParams.Add(new BIMParameter("Elevation Max", "" + ((CivSurfaceGeometryNode)documentNode).MaxElevation, "Civil3D"));
                }

                Autodesk.AutoCAD.DatabaseServices.ObjectId layerId = documentNode.LayerId;
                if (layerId != Autodesk.AutoCAD.DatabaseServices.ObjectId.Null)
                {
                    if (FuzorPlugin.mLayerTableLookup.ContainsKey(layerId))
                    {
                        mBIMParams.Add(new BIMParameter("Layer", FuzorPlugin.mLayerTableLookup[layerId].mLayerName, "Base"));
                    }
                }
            }

            ulong geometryHash = FuzorMath.StartByteHash64();

            List<FuzorMaterialCommand> materialCommands = new List<FuzorMaterialCommand>();


            if (!mIsInstance)
            {
                

                            // Handle the material state per geometry fragment
                            for (int iFrag = 0; iFrag < documentNode.m_Fragments.Count; iFrag++)
                            {
                                MaterialState materialState = documentNode.m_Fragments[iFrag];
                                // Every fragment gets a command, valid or not, so materialCommands
                                // stays index-aligned with m_Fragments; the geometry loop below
                                // reads materialCommands[iFrag] and depends on this.
                                FuzorMaterialCommand materialCommand = new FuzorMaterialCommand(documentNode, materialState);
                                
                                if (materialCommand.mValid)
                                {
                                    geometryHash = FuzorMath.ContinueByteHash64(materialCommand.mMaterialId, geometryHash);

                                    // The static set makes the send happen once per session;
                                    // mMaterials then lists each material of this mesh once, in
                                    // first-seen order.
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
                                materialCommands.Add(materialCommand);
                            }
            }

            // Starting the minimum at MaxValue and the maximum at MinValue lets every Min and Max
            // call in AddTriangle and AppendAABB pull the box in from the first vertex.
            mAABB[0] = new Vector(Double.MaxValue, Double.MaxValue, Double.MaxValue, 1);
            mAABB[1] = new Vector(Double.MinValue, Double.MinValue, Double.MinValue, 1);
            // The hash is chained across fragments, so the value handed to the collector for
            // fragment iFrag covers the material ids of all valid fragments up to it.
            ulong geomHash = FuzorMath.StartByteHash64();

            if (!mIsInstance)
            {
                for (int iFrag = 0; iFrag < documentNode.m_Fragments.Count; iFrag++)
                {
                    // UInt32.MaxValue stands for "no valid material" in the vertices of this
                    // fragment.
                    uint materialId = UInt32.MaxValue;
                    if (materialCommands.Count > 0)
                    {
                        FuzorMaterialCommand materialCommand = materialCommands[iFrag];
                        if (materialCommand.mValid)
                        {
                            materialId = materialCommand.mMaterialId;
                            geomHash = FuzorMath.ContinueByteHash64(materialId, geomHash);
                        }
                    }

                    bool bDoubleSided = false;
                       
                    // A single collector is reused, and Reinit only swaps material, flags and
                    // hash, so mVertices keeps growing and ends up holding every fragment's
                    // geometry in one list.
                    if (geometryCollector == null)
                    {
                        geometryCollector = new GeometryCollector(this, documentNode, materialId, 0, bDoubleSided, geomHash, 1.0);
                    }
                    else
                    {
                        geometryCollector.Reinit(materialId, 0, false, geomHash, 1.0);
                    }

                    if (!mHaveOffset)
                    {
                        mOffset = documentNode.LocalToWorld;
                        mOffsetInverse = mOffset.Inverse;
                        mHaveOffset = true;
                    }

                    // The fragment object is disposed as soon as ProcessRaw has copied and cleared
                    // its lines and triangles.
                    using (FragmentGeometry model = new FragmentGeometry(documentNode.m_Fragments[iFrag], documentNode.mActiveDoc, bDoubleSided, bSyncLines))
                    { geometryCollector.ProcessRaw(model); }

                }
                // With no fragments no collector exists, so no background task is started and the
                // vertex lists stay empty.
                if (geometryCollector != null)
                {
                    StartAsyncCalculations(geometryCollector.mVertices);
                }
            }
        }

        /// <summary>
        /// Clears the session-wide state: the material command cache, the sent-materials set and
        /// the used ids. After this, materials are sent again and ids can repeat.
        /// </summary>
        public static void Reset()
        {
            FuzorMaterialCommand.Reset();
            mMaterialsSent = new HashSet<uint>();
            FuzorModelCommand.objectIdsLookup.Clear();
        }

        /// <summary>
        /// Writes the sixteen matrix fields, one per line, row by row, under a banner holding the
        /// message.
        /// </summary>
        public static void PrintMatrixHelper(StreamWriter fo, Matrix m, string sMsg)
        {
            fo.WriteLine("====== {0} =======", sMsg);
            fo.WriteLine("m00 {0}", m.m00);
            fo.WriteLine("m01 {0}", m.m01);
            fo.WriteLine("m02 {0}", m.m02);
            fo.WriteLine("m03 {0}", m.m03);
            fo.WriteLine("m10 {0}", m.m10);
            fo.WriteLine("m11 {0}", m.m11);
            fo.WriteLine("m12 {0}", m.m12);
            fo.WriteLine("m13 {0}", m.m13);
            fo.WriteLine("m20 {0}", m.m20);
            fo.WriteLine("m21 {0}", m.m21);
            fo.WriteLine("m22 {0}", m.m22);
            fo.WriteLine("m23 {0}", m.m23);
            fo.WriteLine("m30 {0}", m.m30);
            fo.WriteLine("m31 {0}", m.m31);
            fo.WriteLine("m32 {0}", m.m32);
            fo.WriteLine("m33 {0}", m.m33);
        }

        public static void PrintVertexUVF32(StreamWriter fo, VertexUVF32 v)
        {
            fo.WriteLine("{0}, {1}, {2}", v.x, v.y, v.z);
        }

        /// <summary>
        /// The write order here is the wire format, so fields cannot be reordered or dropped
        /// without changing the reader to match. When mIsInstance is set, nothing is written and
        /// the cached payload is an empty array.
        /// </summary>
        protected void GenerateSerializeData()
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(ms))
            {
                if (!mIsInstance)
                {
                    writer.Write(mGeometrySymbolId);
                    writer.Write(mFamilySymbolId);
                    mOffset.SerializeTo(writer);

                    // The material count goes first as an int, followed by each id, so the reader
                    // knows how many ids to read.
                    writer.Write(mMaterials.Count);
                    foreach (uint mtlId in mMaterials)
                    {
                        writer.Write(mtlId);
                    }

                    SerializeArray(mVertexData, writer, true, true);
                    SerializeArray(mAuxUVArray1, writer, true, true);
                    SerializeArray(mAuxUVArray2, writer, true, true);
                    SerializeArray(mTangents, writer, true, true);
                    SerializeArray(mVertexColors, writer, true, true);

                    writer.Write(false);
                    writer.Write(false);
                    // Only one index array is written: 16-bit when the background task converted
                    // them, otherwise 32-bit, which matches the RIPPMESHIDX32 header set in that
                    // case.
                    if (mIndices16.Count > 0)
                    {
                        SerializeArray(mIndices16, writer, true, true);
                    }
                    else
                    {
                        SerializeArray(mIndices32, writer, true, true);
                    }
                    SerializeArray(mMaterialIds, writer, true, true);
                    // An empty array is written to fill a slot in the format for which this mesh
                    // has no data.
                    SerializeArray(new List<INetworkSerializable>(), writer, true, true);
                    SerializeArray(mCompositeIndices, writer, true, true);

                    SerializeArray(mOBB, writer, true, true);
                    SerializeArray(mMaterialAABBs, writer, true, true);
                    // BIM parameters are the only array written with false as the last flag.
                    SerializeArray(mBIMParams, writer, true, false);
                    SerializeArray(mWallOrientation, writer, true, true);
                    writer.Write((uint)0);//built in parameters size
                    Vector rotationCenter = new Vector(0, 0, 0, 0);
                    rotationCenter.SerializeTo(writer);//RotationCenter
                    writer.Write((uint)1);//custom parameters size

                    Vector Size = new Vector(0, 0, 0, 0);
                    Size.SerializeTo(writer);
                    Size.SerializeTo(writer);
                    writer.Write(false);
                    writer.Write(false); //IsInstance
                    writer.Write(false); //hasOST_Instance
                    writer.Write(mMirrored);
                    writer.Write((uint)0);//NumberOfTargetParams

                    writer.Write((UInt32)0x53444E45);
                }

                // ToArray copies the finished buffer before the using blocks dispose the writer
                // and stream.
                mSerializeData = ms.ToArray();
            }
        }
        /// <summary>
        /// Builds the payload now, when the command is sent, so that the BIM parameters' strings go
        /// in full in the first message that is sent with them (the tasks finish in any order). The
        /// cache is dropped after writing, so a second call rebuilds it.
        /// </summary>
        protected override void SerializeTo(BinaryWriter writer)
        {
            if (mSerializeData == null)
            {
                GenerateSerializeData();
            }
            // BinaryWriter.Write(byte[]) writes the raw bytes with no length prefix, so the
            // payload follows the base class's header data directly.
            writer.Write(mSerializeData);

            mSerializeData = null;
        }

 

        /// <summary>
        /// Runs on the thread pool and stores the task in mAsyncTask. Each mCanceled check throws
        /// OperationCanceledException, which ends the task early. Primitives must come first
        /// because FinalizeUV reads mIndices32. The 16-bit conversion must come last because
        /// FinalizeUV can append vertices and raise the count past 65535.
        /// </summary>
        private void StartAsyncCalculations(List<VertexUVF32> vertices)
        {
            mAsyncTask = Task.Run(() =>
            {

                if (mCanceled) throw new OperationCanceledException();

                FinalizePrimitives(vertices);

                if (mCanceled) throw new OperationCanceledException();

                if (!m_bIsRCPExtraROs) FinalizeUV();

                if (mCanceled) throw new OperationCanceledException();

                // Bits of i pick each corner coordinate: bit 0 chooses max x, bit 1 max y and bit
                // 2 max z. For example, i = 5 (binary 101) gives (max x, min y, max z).
                for (int i = 0; i < 8; ++i)
                {
                    mOBB[i] = new Vector();
                    mOBB[i].x = (((i % 2) == 0) ? mAABB[0].x : mAABB[1].x);
                    mOBB[i].y = ((((i / 2) % 2) == 0) ? mAABB[0].y : mAABB[1].y);
                    mOBB[i].z = (((i / 4) == 0) ? mAABB[0].z : mAABB[1].z);
                    mOBB[i].w = 1;
                }

                if (!m_bIsRCPExtraROs)
                {
                    // 16-bit indices can address vertices 0 to 65535, so a mesh with exactly 65536
                    // vertices or more keeps 32-bit indices and gets the 32-bit header instead.
                    if (mVertexData.Count < 65536)
                    {
                        foreach (var i32 in mIndices32)
                        {
                            mIndices16.Add(new Index16((ushort)i32.index));
                        }
                        mIndices32.Clear();
                    }
                    else
                    {
                        mHeaderName = "RIPPMESHIDX32";
                    }
                }
            });
        }

        /// <summary>
        /// For each corner, looks in the hash bucket for an equal vertex and reuses its index, or
        /// else appends the vertex and records its index in the bucket. It widens the bounding box,
        /// then appends the three indices and one material and composite entry taken from the first
        /// corner. For example, two triangles sharing an edge produce 4 vertices and 6 indices.
        /// </summary>
        private unsafe void AddTriangle(VertexUVF32[] verts)
        {
            uint *pIndices = stackalloc uint[3];
            for (int i = 0; i < 3; ++i)
            {
                bool bAdded = false;

                int dwKey = verts[i].GetHashCode();

                List<int> dataList;
                if (mVertMapping.TryGetValue(dwKey, out dataList))
                {
                    foreach (int dwIndex in dataList)
                    {
                        if (mVertexData[dwIndex].Equals(verts[i]))
                        {
                            pIndices[i] = (uint)dwIndex;
                            bAdded = true;
                            break;
                        }
                    }
                }

                if (!bAdded)
                {
                    mVertexData.Add(verts[i]);
                    pIndices[i] = (uint)(mVertexData.Count - 1);

                    if (dataList != null)
                    {
                        dataList.Add(mVertexData.Count - 1);
                    }
                    else
                    {
                        dataList = new List<int>(16);
                        dataList.Add(mVertexData.Count - 1);
                        mVertMapping.Add(dwKey, dataList);
                    }
                }

                mAABB[0] = new Vector(Math.Min(mAABB[0].x, verts[i].x), Math.Min(mAABB[0].y, verts[i].y), Math.Min(mAABB[0].z, verts[i].z), 1);
                mAABB[1] = new Vector(Math.Max(mAABB[1].x, verts[i].x), Math.Max(mAABB[1].y, verts[i].y), Math.Max(mAABB[1].z, verts[i].z), 1);
            }

            mIndices32.Add(new Index32(pIndices[0]));
            mIndices32.Add(new Index32(pIndices[1]));
            mIndices32.Add(new Index32(pIndices[2]));
            mMaterialIds.Add(new MaterialId(verts[0].materialId));
            mCompositeIndices.Add(new CompositeIndex(verts[0].compositeIndex));
        }

        /// <summary>
        /// Point clouds are detected from the first vertex's material only; for them the loop only
        /// checks for cancellation and adds no triangles. Otherwise the vertices are read as
        /// consecutive triples, so with 7 vertices only 2 triangles are added and the last vertex
        /// is ignored. The input list is the collector's and is emptied at the end.
        /// </summary>
        private void FinalizePrimitives(List<VertexUVF32> vertices)
        {
            bool isPointCloud = false;
            if (vertices.Count > 0)
            {
                isPointCloud = vertices[0].materialId == MaterialId.c_dwPointCloudMaterial;
            }
            if (isPointCloud)
            {
                for (int i = 0; i < vertices.Count; ++i)
                {
                    if (mCanceled) throw new OperationCanceledException();
                }
            }
            else
            {
                for (int i = 0; i < vertices.Count / 3; ++i)
                {
                    VertexUVF32[] tri = { vertices[i * 3], vertices[i * 3 + 1], vertices[i * 3 + 2] };
                    AddTriangle(tri);

                    if (mCanceled) throw new OperationCanceledException();
                }


            }
            vertices.Clear();
        }

        /// <summary>
        /// Gives each triangle a planar projection. The triangle's normal picks a reference axis,
        /// the anchor projected onto the triangle's plane is the origin, and the offsets are
        /// converted to meters before projecting.
        /// </summary>
        private void FinalizeUV()
        {
            if (mUVIsValid) { return; }

            Vector xAxis = new Vector(1.0, 0.0, 0.0, 1.0);
            Vector yAxis = new Vector(0.0, 1.0, 0.0, 1.0);
            Vector zAxis = new Vector(0.0, 0.0, 1.0, 1.0);

            // Reads mIndices32, so it must run before the indices are copied into mIndices16.
            int iTriangleCount = mIndices32.Count / 3;

            Dictionary<uint, List<Vector>> visited = new Dictionary<uint, List<Vector>>(iTriangleCount * 3);

            for (int i = 0; i < iTriangleCount; i++)
            {
                if (mCanceled) throw new OperationCanceledException();

                int index1 = (int)mIndices32[i * 3 + 0].index;
                int index2 = (int)mIndices32[i * 3 + 1].index;
                int index3 = (int)mIndices32[i * 3 + 2].index;

                VertexUVF32 v1 = mVertexData[index1];
                VertexUVF32 v2 = mVertexData[index2];
                VertexUVF32 v3 = mVertexData[index3];

                Vector p1 = new Vector(v1.x, v1.y, v1.z, 1.0);
                Vector p2 = new Vector(v2.x, v2.y, v2.z, 1.0);
                Vector p3 = new Vector(v3.x, v3.y, v3.z, 1.0);

                Vector normal = Vector.Normalize(Vector.Cross(Vector.Normalize(Vector.Subtract(p2, p3)), Vector.Normalize(Vector.Subtract(p1, p2))));
                // A zero-area triangle (a line's) has no plane to project on: it keeps UV (0, 0).
                if (double.IsNaN(normal.x)) continue;

                Vector anchor = new Vector();
                if (!bHaveAnchorPt)
                {
                    vAnchorPt = p1;
                    bHaveAnchorPt = true;
                    Vector.Set(ref anchor, vAnchorPt);
                }
                else
                {
                    // Moves the anchor along the normal onto this triangle's plane: anchor minus
                    // normal times the signed distance of the anchor from the plane through p1.
                    double ptOffset = Vector.Dot(Vector.Subtract(vAnchorPt, p1), normal);
                    Vector.Set(ref anchor, Vector.Subtract(vAnchorPt, Vector.Scale(normal, ptOffset)));
                }

                for (int j = 0; j < 3; j++)
                {
                    double projU, projV;
                    Vector uvd, uvt;

                    // The dominant normal component picks the reference axis: Y for X-facing
                    // triangles, X otherwise. The X test allows 1e-6 of slack and the Y test
                    // allows 0.001, so near-ties between components resolve toward X first, then
                    // Y.
                    if (Math.Abs(normal.x) - Math.Abs(normal.y) > -1e-6 && Math.Abs(normal.x) - Math.Abs(normal.z) > -1e-6)
                    {     //x is largest
                        uvd = Vector.Cross(normal, yAxis);//uvd
                        // uvd lies in the plane and is perpendicular to the reference axis; uvt is
                        // perpendicular to both the normal and uvd, giving two in-plane axes for V
                        // and U.
                        uvt = Vector.Cross(normal, uvd);//uvt
                    }
                    else if (Math.Abs(normal.y) - Math.Abs(normal.x) > -0.001 && Math.Abs(normal.y) - Math.Abs(normal.z) > -0.001)
                    {     //y is largest
                        uvd = Vector.Cross(normal, xAxis);//uvd
                        uvt = Vector.Cross(normal, uvd);//uvt
                    }
                    else
                    {                             //z is largest
                        uvd = Vector.Cross(normal, xAxis);//uvd
                        uvt = Vector.Cross(normal, uvd);//uvt
                    }

                    Vector pt = (j == 1) ? p2 : (j == 0 ? p1 : p3);
                    Vector tempv = Vector.Subtract(pt, anchor);
                    tempv.x *= FuzorMath.DOCUNIT2METER;
                    tempv.y *= FuzorMath.DOCUNIT2METER;
                    tempv.z *= FuzorMath.DOCUNIT2METER;

                    projU = Vector.Dot(tempv, uvt);
                    projV = Vector.Dot(tempv, uvd);

                    VertexUVF32 v = j == 1 ? v2 : (j == 0 ? v1 : v3);
                    // Identifies a vertex by the hash codes of its position and its normal
                    // quantized to 1/1024. For example, nx = 0.7071 contributes (int)724.07 = 724,
                    // so nearly equal normals hash alike.
                    uint geometryHash = FuzorMath.StartByteHash32();
                    geometryHash = FuzorMath.ContinueByteHash32((uint)v.x.GetHashCode(), geometryHash);
                    geometryHash = FuzorMath.ContinueByteHash32((uint)v.y.GetHashCode(), geometryHash);
                    geometryHash = FuzorMath.ContinueByteHash32((uint)v.z.GetHashCode(), geometryHash);
                    geometryHash = FuzorMath.ContinueByteHash32((uint)(int)(v.nx * 1024d), geometryHash);
                    geometryHash = FuzorMath.ContinueByteHash32((uint)(int)(v.ny * 1024d), geometryHash);
                    geometryHash = FuzorMath.ContinueByteHash32((uint)(int)(v.nz * 1024d), geometryHash);

                    int indexNew = j == 1 ? index2 : (j == 0 ? index1 : index3);

                    // The first time a vertex is seen, its UV is written in place. Later triangles
                    // reuse any stored copy whose UV matches within 1e-6, or otherwise append a
                    // copy with the new UV. For example, a corner shared by a floor and a wall
                    // triangle ends up as two vertices.
                    if (!visited.ContainsKey(geometryHash))
                    {
                        v.tu = (float)projU;
                        v.tv = (float)projV;
                        mVertexData[indexNew] = v;
                        List<Vector> dataList = new List<Vector>(16);
                        // The vertex index is stored in w, so a later match can point the triangle
                        // at it.
                        dataList.Add(new Vector(projU, projV, 0, indexNew));
                        visited.Add(geometryHash, dataList);
                    }
                    else
                    {
                        List<Vector> dataList = visited[geometryHash];
                        bool coincidentUV = false;
                        foreach (Vector uv in dataList)
                        {
                            if (Math.Abs(uv.x - projU) < 1e-6 && Math.Abs(uv.y - projV) < 1e-6)
                            {
                                coincidentUV = true;
                                mIndices32[i * 3 + j] = new Index32((uint)uv.w);
                            }
                        }
                        if (!coincidentUV)
                        {
                            // The copy is taken from the vertex the index currently points to, so
                            // it keeps position, normal and material, and only its UV changes.
                            VertexUVF32 vToEdit = new VertexUVF32(mVertexData[(int)mIndices32[i * 3 + j].index]);
                            vToEdit.tu = (float)projU;
                            vToEdit.tv = (float)projV;
                            mVertexData.Add(vToEdit);
                            mIndices32[i * 3 + j] = new Index32((uint)(mVertexData.Count - 1));
                            dataList.Add(new Vector(projU, projV, 0, (double)mIndices32[i * 3 + j].index));
                        }
                    }
                }
            }
        }


        /////////////////////////////////////////////////////////////////////
        ////// GeometryCollector IMPLEMENTATION
        /////////////////////////////////////////////////////////////////////

        public class GeometryCollector
        {
            /// <summary>
            /// The collector writes into its host's bounding box and reads its vertex transform, so
            /// it must be used with the command that created it.
            /// </summary>
            private FuzorModelCommand mHostCommand;

            private GeometryNode mGeomNode;
            private uint mMaterialId = UInt32.MaxValue;
            private uint mCompositeIndex;
            private bool mDoubleSided;
            /// <summary>
            /// Running 64-bit hash over every vertex added since the last Reinit, seeded with the
            /// value the host passed in.
            /// </summary>
            public ulong mGeometryHash;
            /// <summary>
            /// Flat list of vertices, three per triangle, handed to the host's background task and
            /// emptied there.
            /// </summary>
            public List<VertexUVF32> mVertices = new List<VertexUVF32>();

            private double m_dfLineRadius;

            public GeometryCollector(FuzorModelCommand hostCommand, GeometryNode geomNode, uint materialId, uint compositeIndex, bool doubleSided, ulong geometryHash, double dfScaling)
            {
                mHostCommand = hostCommand;
                mGeomNode = geomNode;
                mMaterialId = materialId;
                mCompositeIndex = compositeIndex;
                mDoubleSided = doubleSided;
                mGeometryHash = geometryHash;

                SetLineScaling(dfScaling);
            }

            public void Reinit(uint materialId, uint compositeIndex, bool doubleSided, ulong geometryHash, double dfScaling)
            {
                mMaterialId = materialId;
                mCompositeIndex = compositeIndex;
                mDoubleSided = doubleSided;
                mGeometryHash = geometryHash;
                SetLineScaling(dfScaling);
            }

            /// <summary>
            /// Scales below 0.0001 give radius 0; otherwise the fixed constant is divided by the
            /// scale converted to meters, so doubling the scale halves the radius.
            /// </summary>
            public void SetLineScaling(double dfScaling)
            {
                if (dfScaling < 0.0001) m_dfLineRadius = 0;
                else m_dfLineRadius = 1.9050000000000002e-05 / (dfScaling * FuzorMath.DOCUNIT2METER);
            }

            /// <summary>
            /// Copies the arrays, then clears the fragment's lists. Lines are processed first, so
            /// their vertices come before the fragment's triangles in mVertices.
            /// </summary>
            public void ProcessRaw(FragmentGeometry model)
            {
                ProcessLines(model.m_Lines.ToArray());
                ProcessTriangles(model.m_Triangles.ToArray());

                model.m_Lines.Clear();
                model.m_Triangles.Clear();
            }

            /// <summary>
            /// Uses the same corner numbering as the background task: bit 0 of i selects x, bit 1
            /// selects y and bit 2 selects z.
            /// </summary>
            private void CalculateOBB()
            {
                for (uint i = 0; i < 8; ++i)
                {
                    mHostCommand.mOBB[i] = new Vector();
                    mHostCommand.mOBB[i].x = (((i % 2) == 0) ? mHostCommand.mAABB[0].x : mHostCommand.mAABB[1].x);
                    mHostCommand.mOBB[i].y = ((((i / 2) % 2) == 0) ? mHostCommand.mAABB[0].y : mHostCommand.mAABB[1].y);
                    mHostCommand.mOBB[i].z = (((i / 4) == 0) ? mHostCommand.mAABB[0].z : mHostCommand.mAABB[1].z);
                    mHostCommand.mOBB[i].w = 1;
                }
            }
            /// <summary>
            /// Only widens the host box; it starts from the extremes the host constructor set.
            /// </summary>
            private void AppendAABB(VertexUVF32 vert)
            {
                mHostCommand.mAABB[0].x = Math.Min(mHostCommand.mAABB[0].x, vert.x);
                mHostCommand.mAABB[0].y = Math.Min(mHostCommand.mAABB[0].y, vert.y);
                mHostCommand.mAABB[0].z = Math.Min(mHostCommand.mAABB[0].z, vert.z);
                mHostCommand.mAABB[1].x = Math.Max(mHostCommand.mAABB[1].x, vert.x);
                mHostCommand.mAABB[1].y = Math.Max(mHostCommand.mAABB[1].y, vert.y);
                mHostCommand.mAABB[1].z = Math.Max(mHostCommand.mAABB[1].z, vert.z);
            }

            private void AddVertex(VertexUVF32 vert)
            {
                mVertices.Add(vert);
                AppendAABB(vert);
            }

            /*Reserves place in mVertices list for count additional elements. It allocates
            new memory for the whole list. Subsequent calls of AddVertex will not allocate
            any new memory until count+1 elements are added*/
            private void ReserveVertices(int count)
            {
                // For example, with 0 stored vertices and a request for 3000, the size doubles
                // from 1024 to 2048 to 4096, and capacity is set to 4096.
                count += mVertices.Count;
                int newSize = Math.Max(mVertices.Capacity, 1024);
                while (newSize < count) { newSize *= 2; }
                if (newSize > mVertices.Capacity)
                    mVertices.Capacity = newSize;
            }


            private void ProcessPoints(double[] points)
            {
            }


            /// <summary>
            /// Reads six doubles per line: begin x, y, z and then end x, y, z; leftover doubles are
            /// ignored. Each line becomes a zero-area triangle (begin, end, begin) with normal +Z
            /// and UV 0, and a double-sided line adds a reversed copy with flipped normals. For
            /// example, 13 doubles give 2 lines and 6 vertices, or 12 when double-sided. FinalizeUV
            /// skips these triangles because their normal is NaN.
            /// </summary>
            private void ProcessLines(double[] lines)
            {
                if (lines == null) return;

                int nVertexCountPerLine = mDoubleSided ? 6 : 3;
                int nNumLines = lines.Length / 6;
                int nVerticesCount = nVertexCountPerLine * nNumLines;
                ReserveVertices(nVerticesCount);
                for (int i = 0; i < nNumLines; ++i)
                {
                    Vector begin = new Vector(lines[i * 6 + 0], lines[i * 6 + 1], lines[i * 6 + 2], 1);
                    Vector end = new Vector(lines[i * 6 + 3], lines[i * 6 + 4], lines[i * 6 + 5], 1);

                    Vector center1 = begin, center2 = begin, center3 = end;
                    Vector n1 = new Vector(0, 0, 1, 0);
                    uint materialId = mMaterialId;

                    VertexUVF32 v1 = new VertexUVF32(center1.x, center1.y, center1.z, n1.x, n1.y, n1.z, 0, 0, materialId, mCompositeIndex);
                    v1.TransformBy(mHostCommand.mVertAdjust);

                    VertexUVF32 v2 = new VertexUVF32(center3.x, center3.y, center3.z, n1.x, n1.y, n1.z, 0, 0, materialId, mCompositeIndex);
                    v2.TransformBy(mHostCommand.mVertAdjust);

                    VertexUVF32 v3 = new VertexUVF32(center2.x, center2.y, center2.z, n1.x, n1.y, n1.z, 0, 0, materialId, mCompositeIndex);
                    v3.TransformBy(mHostCommand.mVertAdjust);

                    mGeometryHash = v1.ContinueHash64(mGeometryHash);
                    mGeometryHash = v2.ContinueHash64(mGeometryHash);
                    mGeometryHash = v3.ContinueHash64(mGeometryHash);
                    AddVertex(v1);
                    AddVertex(v2);
                    AddVertex(v3);
                    if (mDoubleSided)
                    {
                        VertexUVF32 v4 = new VertexUVF32(v1.x, v1.y, v1.z, -v1.nx, -v1.ny, -v1.nz, v1.tu, v1.tv, v1.materialId, v1.compositeIndex);
                        // The reversed copy lists v3 before v2, which flips the winding to match
                        // the flipped normals.
                        VertexUVF32 v5 = new VertexUVF32(v3.x, v3.y, v3.z, -v3.nx, -v3.ny, -v3.nz, v3.tu, v3.tv, v3.materialId, v1.compositeIndex);
                        VertexUVF32 v6 = new VertexUVF32(v2.x, v2.y, v2.z, -v2.nx, -v2.ny, -v2.nz, v2.tu, v2.tv, v2.materialId, v1.compositeIndex);
                        AddVertex(v4);
                        AddVertex(v5);
                        AddVertex(v6);

                        mGeometryHash = v4.ContinueHash64(mGeometryHash);
                        mGeometryHash = v5.ContinueHash64(mGeometryHash);
                        mGeometryHash = v6.ContinueHash64(mGeometryHash);
                    }
                }
            }

            /// <summary>
            /// The vertex count is the array length divided by 8, and a partial record at the end
            /// is ignored. Every three consecutive vertices form one triangle for
            /// FinalizePrimitives, so the source must supply complete triples.
            /// </summary>
            private void ProcessTriangles(double[] triangles)
            {
                if (triangles == null) return;
                int nNumVertices = triangles.Length / 8; //px, py, pz, nx, ny, nz, tu, tv
                ReserveVertices(nNumVertices);
                for (int i = 0; i < nNumVertices; ++i)
                {
                    VertexUVF32 vert = new VertexUVF32(triangles[i * 8], triangles[i * 8 + 1], triangles[i * 8 + 2]
                                                      , triangles[i * 8 + 3], triangles[i * 8 + 4], triangles[i * 8 + 5]
                                                      , triangles[i * 8 + 6], triangles[i * 8 + 7]
                                                      , mMaterialId, mCompositeIndex);
                    // The transform is applied before hashing and before the bounding box update,
                    // so both see the adjusted position.
                    vert.TransformBy(mHostCommand.mVertAdjust);

                    mGeometryHash = vert.ContinueHash64(mGeometryHash);
                    AddVertex(vert);
                }
            }
        }
    }
}
