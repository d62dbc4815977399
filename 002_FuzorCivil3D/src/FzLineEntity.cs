/*
 * Exports an AutoCAD line as one segment. AddGeometry stores the entity and transform and marks
 * the fragment as holding lines. Process then appends the start and end points to the fragment's
 * flat line list.
 */
using Autodesk.Aec.Geometry;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.BoundaryRepresentation;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Diagnostics;
using System.Xml.Serialization;


namespace Fuzor_Civil3D 
{
    public class FzLineEntity : BaseAutocadGeometryNode
    {

        public override void AddGeometry(Entity a_Entity, Matrix3d a_mTransform)
        {
            FzLineGeometryData geomData = new FzLineGeometryData();
            geomData.m_Entity = a_Entity;
            geomData.m_Transform = a_mTransform;
            this.m_mOffset = a_mTransform;
            // The mesh-producing nodes in this document never set this flag; only the line and
            // polyline nodes do.
            geomData.m_bHasLines = true;
            m_Fragments.Add(geomData);
        }

        public class FzLineGeometryData : BaseAutocadGeometryNode.GeometryData
        {
            public override void Process(FragmentGeometry frag, Document activeDoc)
            {
                // If m_Entity is not a Line, the cast throws before anything is appended, and the
                // swallowed error leaves the fragment without a segment.
                try
                {
                    Autodesk.AutoCAD.DatabaseServices.Line lineEntity = (Autodesk.AutoCAD.DatabaseServices.Line)m_Entity;
                    Point3d pt1 = lineEntity.StartPoint;
                    Point3d pt2 = lineEntity.EndPoint;

                    // Coordinates go in flat, X Y Z of start then end, so each segment takes six
                    // entries: a line from (0,0,0) to (1,2,3) adds 0,0,0,1,2,3. The points are the
                    // entity's own; m_Transform is not applied here.
                    frag.m_Lines.Add(pt1.X);
                    frag.m_Lines.Add(pt1.Y);
                    frag.m_Lines.Add(pt1.Z);
                    frag.m_Lines.Add(pt2.X);
                    frag.m_Lines.Add(pt2.Y);
                    frag.m_Lines.Add(pt2.Z);
                }
                catch (System.Exception)
                {
                }
            }
        }
    }
}
