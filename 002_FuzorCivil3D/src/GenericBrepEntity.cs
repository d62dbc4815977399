/*
 * Meshes any entity that can be opened as a boundary representation. AddGeometry records the
 * entity and transform as a pending fragment. Process builds a Brep inside a transaction and hands
 * it to the solid node's shared mesher.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.BoundaryRepresentation;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Diagnostics;
using System.Xml.Serialization;
using Autodesk.AutoCAD.Runtime;


namespace Fuzor_Civil3D 
{
    public class GenericBrepEntity : BaseAutocadGeometryNode
    {
        public override void AddGeometry(Entity a_Entity, Matrix3d a_mTransform)
        {
            GenericGeometryData geomData = new GenericGeometryData();
            geomData.m_Entity = a_Entity;
            geomData.m_Transform = a_mTransform;
            this.m_mOffset = a_mTransform;
            m_Fragments.Add(geomData);
        }

        public class GenericGeometryData : BaseAutocadGeometryNode.GeometryData
        {
            public override void Process(FragmentGeometry frag, Document activeDoc)
            {
                try
                {
                    // The Brep is built and meshed while a transaction is open, and the
                    // transaction is committed even when meshing failed with an AutoCAD runtime
                    // error.
                    using (Transaction trans = activeDoc.TransactionManager.StartTransaction())
                    {
                        // AutoCAD runtime errors from building or meshing are caught here so the
                        // commit still runs. Other exceptions leave the using block, which
                        // disposes the transaction uncommitted, and the outer catch swallows them.
                        try
                        {
                            // The using block disposes the Brep once meshing ends, including when
                            // it throws.
                            using (Brep brp = new Brep(m_Entity))
                            {
                                Solid3dGeometryNode.Solid3DGeometryData.DecodeUsingBrep(brp, m_Transform, frag, activeDoc);
                            }
                        }
                        catch (Autodesk.AutoCAD.Runtime.Exception)
                        {

                        }
                        trans.Commit();
                    }
                }
                catch (System.Exception)
                {
                }
            }
        }
    }
}
