/*
 * Meshes 3D solids and supplies the Brep mesher that other nodes reuse. AddGeometry records a
 * solid and its transform as a pending fragment. Process calls ProcessSolid3D, which opens a
 * transaction, builds a Brep from the solid and passes it to DecodeUsingBrep. DecodeUsingBrep is
 * also called by the generic Brep and surface nodes, so any change to it affects all three.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.BoundaryRepresentation;
using System;
using System.Diagnostics;
using System.Xml.Serialization;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.PlottingServices;
using System.Windows.Media.Media3D;

namespace Fuzor_Civil3D
{
    public class Solid3dGeometryNode : BaseAutocadGeometryNode
    {
        public override void AddGeometry(Entity a_Entity, Matrix3d a_mTransform)
        {
            Solid3DGeometryData geomData = new Solid3DGeometryData();
            geomData.m_Entity = a_Entity;
            geomData.m_Transform = a_mTransform;
            this.m_mOffset = a_mTransform;
            m_Fragments.Add(geomData);
        }

        public class Solid3DGeometryData : BaseAutocadGeometryNode.GeometryData
        {
            /// <summary>
            /// Meshes a boundary representation with the default mesh control and hands every
            /// element's node points to the shared polygon builder with the given matrix (the points
            /// stay in the entity's space; the node sends the matrix as its offset), never flipped.
            /// </summary>
            public static void DecodeUsingBrep(Brep brp, Matrix3d transform, FragmentGeometry frag, Document activeDoc)
            {
                using (Mesh2dControl ctrl = new Mesh2dControl())
                {
                    using (Mesh2dFilter filter = new Mesh2dFilter())
                    {
                        // The filter pairs the Brep with its mesh control, and Mesh2d then meshes
                        // from that filter.
                        filter.Insert(brp, ctrl);
                        using (Mesh2d m2d = new Mesh2d(filter))
                        {
                            using (Mesh2dElement2dEnumerator it = m2d.Element2ds.GetEnumerator())
                            {
                                while (it.MoveNext())
                                {
                                    Element2d elem = it.Current;
                                    // Each element gets its own point collection, so every mesh
                                    // element becomes a separate polygon with however many nodes
                                    // it has.
                                    Point3dCollection pc = new Point3dCollection();
                                    using (Element2dNodeEnumerator ite = elem.Nodes.GetEnumerator())
                                    {
                                        while (ite.MoveNext())
                                        {
                                            Node n = ite.Current;
                                            pc.Add(n.Point);
                                            // Nodes and elements are disposed as soon as their
                                            // points are copied out. The points are value types,
                                            // so pc keeps them.
                                            n.Dispose();
                                        }
                                    }
                                    elem.Dispose();
                                    // The builder runs after elem is disposed, because it needs
                                    // only the collected points.
                                    FuzorPlugin.BuildPolyMeshPrimitiveHelper(pc, transform, frag, bFlip: false);
                                }
                            }
                        }
                    }
                }
            }

            public static void ProcessSolid3D(Solid3d sol, Matrix3d transform, FragmentGeometry frag, Document activeDoc)
            {
                try
                {
                    Extents3d ext = sol.GeometricExtents;
                    double length = ext.MinPoint.GetVectorTo(sol.GeometricExtents.MaxPoint).Length;

                    // Unlike the generic and surface nodes, there is no inner catch here. Any
                    // error while building or meshing skips the commit and is swallowed by the
                    // outer catch, and polygons already added for earlier elements stay in the
                    // fragment.
                    using (Transaction trans = activeDoc.TransactionManager.StartTransaction())
                    {
                        using (Brep brp = new Brep(sol))
                        {
                            Solid3DGeometryData.DecodeUsingBrep(brp, transform, frag, activeDoc);
                        }

                        trans.Commit();
                    }
                }
                catch (System.Exception)
                {
                }
            }

            public override void Process(FragmentGeometry frag, Document activeDoc)
            {
                // For an entity that is not a Solid3d the as-cast yields null. Reading its extents
                // then throws, and ProcessSolid3D's outer catch swallows the error, so nothing is
                // added.
                ProcessSolid3D(base.m_Entity as Solid3d, base.m_Transform, frag, activeDoc);
            }
        }
    }
}
