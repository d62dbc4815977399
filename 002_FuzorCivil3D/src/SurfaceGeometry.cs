/*
 * Meshes an AutoCAD surface entity. AddGeometry records the entity and transform as a pending
 * fragment. Process opens a transaction, builds a Brep from the surface and passes it to the
 * shared solid mesher.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Diagnostics;
using System.Xml.Serialization;
using Autodesk.AutoCAD.Runtime;


namespace Fuzor_Civil3D 
{
    public class SurfaceGeometry : BaseAutocadGeometryNode
    {
      
        public override void AddGeometry(Entity a_Entity, Matrix3d a_mTransform)
        {
            SurfaceGeometry.SurfaceGeometryData geomData = new SurfaceGeometryData();
            geomData.m_Entity = a_Entity;
            geomData.m_Transform = a_mTransform;
            this.m_mOffset = a_mTransform;
            m_Fragments.Add(geomData);
        }


        public class SurfaceGeometryData : BaseAutocadGeometryNode.GeometryData
        {
            public override void Process(FragmentGeometry frag, Document activeDoc)
            {
                // An as-cast never throws, so this line can sit outside the try. Entities of other
                // types reach the Brep constructor as null.
                Autodesk.AutoCAD.DatabaseServices.Surface a_Surface = base.m_Entity as Autodesk.AutoCAD.DatabaseServices.Surface;

                try
                {
                    using (Transaction trans = activeDoc.TransactionManager.StartTransaction())
                    {
                        // AutoCAD runtime errors while building or meshing are caught here so the
                        // transaction is still committed. Any other exception abandons the
                        // transaction uncommitted and is swallowed by the outer catch.
                        try
                        {
                            // The Brep is disposed at the end of this using block, before the
                            // commit.
                            using (Autodesk.AutoCAD.BoundaryRepresentation.Brep brp = new Autodesk.AutoCAD.BoundaryRepresentation.Brep(a_Surface))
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
