/*
 * Concrete geometry nodes for three kinds of source object: polyface meshes, Civil 3D surfaces and
 * AEC entities. Each node collects fragments through its Add method. Identity data such as layer,
 * display name and hash is read from the first fragment or folded over all of them. Each fragment
 * type reports color, transparency, material and style from its wrapped object. Its Process method
 * writes geometry into a FragmentGeometry: meshes through FuzorPlugin.ProcessPolyFaceMesh inside a
 * transaction, walls, slabs and railings as modeler bodies, and layout tools as sampled curve
 * points.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.Aec.DatabaseServices;
using int32 = System.Int32;
using uint32 = System.UInt32;
using Autodesk.Aec.Arch.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Transaction = Autodesk.AutoCAD.DatabaseServices.Transaction;
using Entity = Autodesk.Aec.DatabaseServices.Entity;
using Surface = Autodesk.Civil.DatabaseServices.Surface;
using Color = Autodesk.AutoCAD.Colors.Color;
using Modeler = Autodesk.Aec.Modeler;

namespace Fuzor_Civil3D
{
    public class PolyFaceGeometryNode : GeometryNode
    {
        public override void CleanUp()
        {
            return;
        }

        /// <summary>
        /// A null mesh is ignored. Each call stores its transform both in the new fragment and in
        /// m_mOffset, so after several calls LocalToWorld reflects only the last mesh's transform.
        /// </summary>
        public void AddPolyFaceMesh(PolyFaceMesh polyFaceMesh, Matrix3d mTransform)
        {
            if (polyFaceMesh == null)
            {
                return;
            }

            PolyFaceGeomData geomData = new PolyFaceGeomData();
            geomData.m_PolyFaceMesh = polyFaceMesh;
            geomData.m_Transform = mTransform;
            m_mOffset = mTransform;
            m_Fragments.Add(geomData);
        }

        /// <summary>
        /// Always empty for polyface nodes.
        /// </summary>
        public override string Name
        {
            get
            {
                return "";
            }
        }

        /// <summary>
        /// Seeds a 32-bit hash and folds in each fragment wrapper's own hash code in list order.
        /// The result therefore depends on the fragment objects and their order, not on the mesh
        /// geometry. The uint casts keep the same bits, so negative hash codes become large
        /// unsigned values.
        /// </summary>
        public override int GetHashCode
        {
            get
            {
                uint32 hash = FuzorMath.StartByteHash32();
                foreach (PolyFaceGeomData frag in m_Fragments)
                {
                    hash = FuzorMath.ContinueByteHash32((uint32)frag.GetHashCode(), hash);
                }
                return (int32)hash;
            }
        }

        public override ObjectId LayerId
        {
            get
            {
                // Layer and BimName come from the first mesh only. An empty node gives
                // ObjectId.Null and an empty string.
                if (m_Fragments.Count > 0)
                {
                    PolyFaceGeomData frags = (PolyFaceGeomData)m_Fragments[0];
                    return frags.m_PolyFaceMesh.LayerId;
                }
                return ObjectId.Null;
            }
        }

        public override string BimName
        {
            get
            {
                if (m_Fragments.Count > 0)
                {
                    PolyFaceGeomData frags = (PolyFaceGeomData)m_Fragments[0];
                    // Runtime class name of the mesh object, for example "PolyFaceMesh" for the
                    // base type.
                    return frags.m_PolyFaceMesh.GetType().Name;
                }
                return "";
            }
        }

        /// <summary>
        /// Fragment wrapping one polyface mesh together with the transform it was added with. The
        /// color, transparency, style and material members fall back to defaults when no mesh is
        /// set.
        /// </summary>
        public class PolyFaceGeomData : MaterialState
        {
            public PolyFaceMesh m_PolyFaceMesh;
            /// <summary>
            /// Stays the identity until AddPolyFaceMesh assigns the caller's transform.
            /// </summary>
            public Matrix3d m_Transform = Matrix3d.Identity;

            public override Autodesk.AutoCAD.Colors.Color Color
            {
                get
                {
                    if (m_PolyFaceMesh != null)
                        return m_PolyFaceMesh.Color;
                    // A fragment without a mesh reports white.
                    return Autodesk.AutoCAD.Colors.Color.FromColor(System.Drawing.Color.White);
                }
            }

            public override bool GetTransparency(ref Transparency a_trans)
            {
                if (m_PolyFaceMesh != null)
                {
                    a_trans = m_PolyFaceMesh.Transparency;
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Returns the face style id, the same value as FaceStyleId, so GenerateStyleName
            /// resolves the mesh's face style.
            /// </summary>
            public override ObjectId StyleId
            {
                get
                {
                    if (m_PolyFaceMesh != null)
                        return m_PolyFaceMesh.FaceStyleId;
                    return ObjectId.Null;
                }
            }
            public override string MaterialName
            {
                get
                {
                    if (m_PolyFaceMesh != null)
                        return m_PolyFaceMesh.Material;
                    return "";
                }
            }

            public override ObjectId MaterialId
            {
                get
                {
                    if (m_PolyFaceMesh != null)
                        return m_PolyFaceMesh.MaterialId;
                    return ObjectId.Null;
                }
            }

            public override ObjectId FaceStyleId
            {
                get
                {
                    if (m_PolyFaceMesh != null)
                        return m_PolyFaceMesh.FaceStyleId;
                    return ObjectId.Null;
                }
            }

            public override string StyleName
            {
                get
                {
                    return m_sStyleName;
                }
                // The setter stores nothing. The name resolved by GenerateStyleName stays only in
                // m_MatStyleProps, and StyleName keeps returning m_sStyleName, which starts empty.
                set
                {

                }
            }


            public override Extents3d GeometricExtents
            {
                get
                {
                    return m_PolyFaceMesh.GeometricExtents;
                }
            }

            /// <summary>
            /// Opens a transaction on the given document for the whole conversion. It commits after
            /// FuzorPlugin.ProcessPolyFaceMesh has filled frag with the mesh placed by m_Transform.
            /// </summary>
            public override void Process(FragmentGeometry frag, Document activeDoc)
            {
                using (Transaction tr = activeDoc.TransactionManager.StartTransaction())
                {
                    FuzorPlugin.ProcessPolyFaceMesh(m_PolyFaceMesh, m_Transform, tr, null, 0, frag);
                    tr.Commit();
                }
            }
        }
    }

    public partial class CivSurfaceGeometryNode : GeometryNode
    {
        /// <summary>
        /// Adding a surface does not touch m_mOffset, so LocalToWorld stays the identity for
        /// surface nodes. The identity members below index m_Fragments[0] without a count check, so
        /// at least one surface must be added before they are read.
        /// </summary>
        public void AddSurface(Surface oSurface)
        {
            CivSurfaceGeomData geomData = new CivSurfaceGeomData();
            geomData.oSurface = oSurface;
            m_Fragments.Add(geomData);
        }

        public override void CleanUp()
        {
            return;
        }

        public override ObjectId LayerId
        {
            get
            {
                CivSurfaceGeomData frag = (CivSurfaceGeomData)m_Fragments[0];
                return frag.oSurface.LayerId;
            }
        }

        /// <summary>
        /// BimName is the first surface's DisplayName, and Name is its Name.
        /// </summary>
        public override string BimName
        {
            get
            {
                CivSurfaceGeomData frag = (CivSurfaceGeomData)m_Fragments[0];
                return frag.oSurface.DisplayName;
            }
        }

        public override string Name
        {
            get
            {
                CivSurfaceGeomData frag = (CivSurfaceGeomData)m_Fragments[0];
                return frag.oSurface.Name;
            }
        }

        /// <summary>
        /// Hash of the first fragment wrapper object only; surfaces added later do not change it.
        /// </summary>
        public override int GetHashCode
        {
            get
            {
                CivSurfaceGeomData frag = (CivSurfaceGeomData)m_Fragments[0];
                return frag.GetHashCode();
            }
        }

        /// <summary>
        /// Lowest and highest Z of the node's extents, meaningful only after Build has filled
        /// m_Extents3D. For example, extents from (0, 0, 12.5) to (100, 80, 47) give 12.5 and 47.
        /// </summary>
        public double MinElevation
        {
            get
            {
                return m_Extents3D.MinPoint.Z;
            }
        }

        public double MaxElevation
        {
            get
            {
                return m_Extents3D.MaxPoint.Z;
            }
        }

        public partial class CivSurfaceGeomData : MaterialState
        {
            /// <summary>
            /// Fragment wrapping one Civil surface. Unlike the other fragment types, it reads
            /// straight from oSurface without null checks.
            /// </summary>
            public Surface oSurface;
            public override Autodesk.AutoCAD.Colors.Color Color
            {
                get
                {
                    return oSurface.Color;
                }
            }

            /// <summary>
            /// Always reports a transparency, taken from the surface itself.
            /// </summary>
            public override bool GetTransparency(ref Transparency a_trans)
            {
                a_trans = oSurface.Transparency;
                return true;
            }

            public override string MaterialName
            {
                get
                {
                    return oSurface.Material;
                }
            }

            public override ObjectId MaterialId
            {
                get
                {
                    return oSurface.MaterialId;
                }
            }

            public override ObjectId FaceStyleId
            {
                get
                {
                    return oSurface.FaceStyleId;
                }
            }

            /// <summary>
            /// Surface style id. GenerateStyleName uses it first and falls back to FaceStyleId only
            /// when this is null.
            /// </summary>
            public override ObjectId StyleId
            {
                get
                {
                    return oSurface.StyleId;
                }
            }

            /// <summary>
            /// Unlike in the polyface fragment, this setter keeps the resolved name.
            /// </summary>
            public override string StyleName
            {
                get
                {
                    return m_sStyleName;
                }
                set
                {
                    m_sStyleName = value;
                }
            }

            public override Extents3d GeometricExtents
            {
                get
                {
                    return oSurface.GeometricExtents;
                }
            }
        }
    }
    public partial class AECBaseGeometryNode : GeometryNode
    {
        /// <summary>
        /// Only entities accepted by HasFuzorImplementation are added; any other entity is dropped
        /// without notice. As with meshes, each add overwrites m_mOffset with the latest transform.
        /// </summary>
        public void AddGeometry(Entity a_Entity, Matrix3d a_mTransform)
        {
            if (!HasFuzorImplementation(a_Entity))
            {
                return;
            }

            GeometryData geomData = new GeometryData();
            geomData.m_AecEntity = a_Entity;
            geomData.m_Transform = a_mTransform;
            m_mOffset = a_mTransform;
            m_Fragments.Add(geomData);
        }

        /// <summary>
        /// Folds the hash codes of the wrapped AEC entities, in insertion order, into one 32-bit
        /// value. Every fragment is cast to GeometryData, which holds because AddGeometry only adds
        /// that type.
        /// </summary>
        public override int GetHashCode
        {
            get
            {
                uint32 hash = FuzorMath.StartByteHash32();
                foreach (GeometryData frag in m_Fragments)
                {
                    hash = FuzorMath.ContinueByteHash32((uint32)frag.m_AecEntity.GetHashCode(), hash);
                }
                return (int32)hash;
            }
        }

        public override ObjectId LayerId
        {
            get
            {
                // Read from the first entity. An empty node gives ObjectId.Null here and an empty
                // string for BimName.
                if (m_Fragments.Count > 0)
                {
                    GeometryData frags = (GeometryData)m_Fragments[0];
                    return frags.m_AecEntity.LayerId;
                }
                return ObjectId.Null;
            }
        }

        public override string BimName
        {
            get
            {

                if (m_Fragments.Count > 0)
                {
                    GeometryData frags = (GeometryData)m_Fragments[0];
                    return frags.m_AecEntity.GetType().Name;
                }
                return "";

            }
        }


        public override string Name
        {
            get
            {
                return "";
            }
        }

        /// <summary>
        /// Accepts walls, slabs, railings and layout tools, the same four types that
        /// GeometryData.Process dispatches on. The method is virtual, so a derived node can change
        /// the set.
        /// </summary>
        public virtual bool HasFuzorImplementation(Entity a_Ent)
        {
            if (a_Ent is Wall || a_Ent is Slab || a_Ent is Railing || a_Ent is LayoutTool)
            {
                return true;
            }
            return false;
        }

        public partial class GeometryData : MaterialState
        {
            /// <summary>
            /// Fragment wrapping one AEC entity together with the transform it was added with.
            /// </summary>
            public Entity m_AecEntity;
            /// <summary>
            /// Stays the identity until AddGeometry assigns the caller's transform.
            /// </summary>
            public Matrix3d m_Transform = Matrix3d.Identity;
            public override Autodesk.AutoCAD.Colors.Color Color
            {
                get
                {
                    if (m_AecEntity != null)
                        return m_AecEntity.Color;
                    return Autodesk.AutoCAD.Colors.Color.FromColor(System.Drawing.Color.White);
                }
            }

            public override bool GetTransparency(ref Transparency a_trans)
            {
                if (m_AecEntity != null)
                {
                    a_trans = m_AecEntity.Transparency;
                    return true;
                }
                return false;
            }

            public override ObjectId StyleId
            {
                get
                {
                    if (m_AecEntity != null)
                        return m_AecEntity.StyleId;
                    return ObjectId.Null;
                }
            }

            public override string MaterialName
            {
                get
                {
                    if (m_AecEntity != null)
                        return m_AecEntity.Material;
                    return "";
                }
            }

            public override ObjectId MaterialId
            {
                get
                {
                    if (m_AecEntity != null)
                        return m_AecEntity.MaterialId;
                    return ObjectId.Null;
                }
            }

            public override ObjectId FaceStyleId
            {
                get
                {
                    if (m_AecEntity != null)
                        return m_AecEntity.FaceStyleId;
                    return ObjectId.Null;
                }
            }
            public override string StyleName
            {
                get
                {
                    return m_sStyleName;
                }
                set
                {
                    m_sStyleName = value;
                }
            }

            public override Extents3d GeometricExtents
            {
                get
                {
                    return m_AecEntity.GeometricExtents;
                }
            }

            /// <summary>
            /// Sends every body in the collection to ProcessBody with the same transform. A null
            /// collection adds nothing.
            /// </summary>
            protected void ProcessBodyCollection(Modeler.BodyCollection bodyColl, FragmentGeometry frag, Matrix3d transform)
            {
                if (bodyColl == null)
                    return;

                foreach (Modeler.Body body in bodyColl)
                {
                    ProcessBody(body, frag, transform);
                }
            }

            public void ProcessWall(Wall a_Ent, Matrix3d parentXForm, FragmentGeometry frag)
            {
                Modeler.BodyCollection bodyColl = new Modeler.BodyCollection();
                // Walls fill a collection the caller creates and passes by reference, while slabs
                // return a new collection.
                a_Ent.GetComponentBodies(ref bodyColl, true, false, true, true, true, true, true);
                ProcessBodyCollection(bodyColl, frag, parentXForm);
            }

            public void ProcessSlab(Slab a_Ent, Matrix3d parentXForm, FragmentGeometry frag)
            {
                Modeler.BodyCollection bodyColl = a_Ent.GetComponentBodies(true, true, true, true);
                ProcessBodyCollection(bodyColl, frag, parentXForm);
            }

            /// <summary>
            /// Balusters and all three kinds of post are sent one body at a time. Each body is
            /// placed by its own Ecs combined with parentXForm through PreMultiplyBy, and null
            /// entries are skipped.
            /// </summary>
            public void ProcessRailing(Railing a_Ent, Matrix3d parentXForm, FragmentGeometry frag)
            {
                if (a_Ent.BalusterCount > 0)
                {
                    for (int i = 0; i < a_Ent.BalusterCount; i++)
                    {
                        Baluster balustor = a_Ent.BalusterAt(i);
                        if (balustor != null)
                            ProcessBody(balustor.Body, frag, balustor.Ecs.PreMultiplyBy(parentXForm));
                    }
                }
                if (a_Ent.PostCount > 0)
                {
                    for (int i = 0; i < a_Ent.PostCount; i++)
                    {
                        RailingPost post = a_Ent.PostAt(i);
                        if (post != null)
                            ProcessBody(post.Body, frag, post.Ecs.PreMultiplyBy(parentXForm));
                    }
                }
                if (a_Ent.SubPostCount > 0)
                {
                    for (int i = 0; i < a_Ent.SubPostCount; i++)
                    {
                        RailingPost post = a_Ent.SubPostAt(i);
                        if (post != null)
                            ProcessBody(post.Body, frag, post.Ecs.PreMultiplyBy(parentXForm));
                    }
                }
                if (a_Ent.MainPostCount > 0)
                {
                    for (int i = 0; i < a_Ent.MainPostCount; i++)
                    {
                        RailingPost post = a_Ent.MainPostAt(i);
                        if (post != null)
                            ProcessBody(post.Body, frag, post.Ecs.PreMultiplyBy(parentXForm));
                    }
                }
                // Lower rails, guardrails and handrails are gathered first. Every segment body of
                // every non-null rail then goes into one collection, which is processed with
                // parentXForm alone and no per-component Ecs.
                Modeler.BodyCollection bodyColl = new Modeler.BodyCollection();
                System.Collections.Generic.List<RailingComponent> railComps = new System.Collections.Generic.List<RailingComponent>();
                if (a_Ent.LowerRailCount > 0)
                {
                    for (int i = 0; i < a_Ent.LowerRailCount; i++)
                    {
                        railComps.Add(a_Ent.LowerRailAt(i));
                    }
                }
                if (a_Ent.GuardrailCount > 0)
                {
                    for (int i = 0; i < a_Ent.GuardrailCount; i++)
                    {
                        railComps.Add(a_Ent.GuardrailAt(i));
                    }
                }
                if (a_Ent.HandrailCount > 0)
                {
                    for (int i = 0; i < a_Ent.HandrailCount; i++)
                    {
                        railComps.Add(a_Ent.HandrailAt(i));
                    }
                }
                for (int i = 0; i < railComps.Count; i++)
                {
                    RailingComponent railComp = railComps[i];
                    if (railComp != null)
                    {
                        for (int j = 0; j < railComp.SegmentsCount; j++)
                        {
                            bodyColl.Add(railComp.BodySegment(j));
                        }
                    }
                }
                ProcessBodyCollection(bodyColl, frag, parentXForm);
            }

            public void ProcessLayoutTool(LayoutTool a_Ent, Matrix3d parentXForm, FragmentGeometry frag)
            {
                // An AutoCAD runtime exception is swallowed here, and any points appended before
                // it stay in frag.
                try
                {
                    // Samples the tool's curve at 36 points and appends eight values per point to
                    // m_Triangles: X, Y, Z, then 0, 0, 1, then 0, 0. With 36 points that is 288
                    // values. Points are written in the curve's own coordinates; parentXForm is
                    // not applied.
                    var ptOnCurve3dColl = a_Ent.GetGeCurve().GetSamplePoints(36);
                    foreach (PointOnCurve3d pnt in ptOnCurve3dColl)
                    {
                        Point3d pntTr = pnt.Point;
                        frag.m_Triangles.Add(pntTr.X);
                        frag.m_Triangles.Add(pntTr.Y);
                        frag.m_Triangles.Add(pntTr.Z);
                        frag.m_Triangles.Add(0.0);
                        frag.m_Triangles.Add(0.0);
                        frag.m_Triangles.Add(1.0);
                        frag.m_Triangles.Add(0.0);
                        frag.m_Triangles.Add(0.0);
                    }
                }
                catch (Autodesk.AutoCAD.Runtime.Exception)
                {

                }
            }

            /// <summary>
            /// Dispatches on the entity's runtime type and passes Matrix3d.Identity as the parent
            /// transform, so m_Transform is not used here. A null entity or any other entity type
            /// adds nothing to frag.
            /// </summary>
            public override void Process(FragmentGeometry frag, Document activeDoc)
            {
                if (m_AecEntity != null)
                {
                    if (m_AecEntity is Wall)
                    {
                        ProcessWall((Wall)m_AecEntity, Matrix3d.Identity, frag);
                    }
                    else if (m_AecEntity is Slab)
                    {
                        ProcessSlab((Slab)m_AecEntity, Matrix3d.Identity, frag);
                    }
                    else if (m_AecEntity is Railing)
                    {
                        ProcessRailing((Railing)m_AecEntity, Matrix3d.Identity, frag);
                    }
                    else if (m_AecEntity is LayoutTool)
                    {
                        ProcessLayoutTool((LayoutTool)m_AecEntity, Matrix3d.Identity, frag);
                    }
                }
            }
        }
    }
}
