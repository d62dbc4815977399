/*
 * Turns an AutoCAD 3D face into mesh data. AddGeometry records the entity and its transform as one
 * pending fragment. Process later reads the face's four corners and passes them to the shared
 * polygon builder, unflipped.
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
    public class FaceEntity : BaseAutocadGeometryNode
    {
        public override void AddGeometry(Entity a_Entity, Matrix3d a_mTransform)
        {
            FaceGeometryData geomData = new FaceGeometryData();
            geomData.m_Entity = a_Entity;
            geomData.m_Transform = a_mTransform;
            // The node's offset is overwritten on every call, so after several calls it holds the
            // last transform given.
            this.m_mOffset = a_mTransform;
            m_Fragments.Add(geomData);
        }

        public class FaceGeometryData : BaseAutocadGeometryNode.GeometryData
        {
            public override void Process(FragmentGeometry frag, Document activeDoc)
            {

                // Any failure, such as an entity that is not a Face, is swallowed, and the
                // fragment gets nothing from this face.
                try
                {
                    Autodesk.AutoCAD.DatabaseServices.Face surface3D = (Autodesk.AutoCAD.DatabaseServices.Face)m_Entity;
                    Autodesk.AutoCAD.Geometry.Point3dCollection pc = new Autodesk.AutoCAD.Geometry.Point3dCollection();
                    // Corner indices run 0 to 3, and the loop counter is a short to match the
                    // index type GetVertexAt takes.
                    for (short i = 0; i < 4; i++)
                    {
                        pc.Add(surface3D.GetVertexAt(i));
                    }
                    FuzorPlugin.BuildPolyMeshPrimitiveHelper(pc, m_Transform, frag, bFlip: false);
                }
                catch (System.Exception)
                {
                }

            }
        }
    }
}
