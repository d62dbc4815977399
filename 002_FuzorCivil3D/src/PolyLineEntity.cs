/*
 * Exports a lightweight polyline as straight line segments. AddGeometry stores the entity and
 * transform and flags the fragment as holding lines. Process walks consecutive vertices, appending
 * each segment as six coordinates, plus a closing segment when the polyline is closed. Only vertex
 * positions are read, so any arc segment is sent as a straight chord between its vertices.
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
    public class PolyLineEntity : BaseAutocadGeometryNode
    {

        public override void AddGeometry(Entity a_Entity, Matrix3d a_mTransform)
        {
            PolyLineGeometryData geomData = new PolyLineGeometryData();
            geomData.m_Entity = a_Entity;
            geomData.m_Transform = a_mTransform;
            this.m_mOffset = a_mTransform;
            geomData.m_bHasLines = true;
            m_Fragments.Add(geomData);
        }

        public class PolyLineGeometryData : BaseAutocadGeometryNode.GeometryData
        {
            public override void Process(FragmentGeometry frag, Document activeDoc)
            {
                try
                {
                    Autodesk.AutoCAD.DatabaseServices.Polyline poly = (Autodesk.AutoCAD.DatabaseServices.Polyline)m_Entity;
                    // Fewer than two vertices cannot form a segment, so nothing is appended.
                    if (poly.NumberOfVertices < 2)
                    {
                        return;
                    }
                    Point3d startPt = poly.GetPoint3dAt(0);
                    Point3d pt1 = startPt;
                    // Each pass emits the segment from the previous vertex to vertex i, so n
                    // vertices give n − 1 segments. For vertices A, B and C that is A–B and B–C,
                    // 12 values.
                    for (int i = 1; i < poly.NumberOfVertices; i++)
                    {
                        frag.m_Lines.Add(pt1.X);
                        frag.m_Lines.Add(pt1.Y);
                        frag.m_Lines.Add(pt1.Z);

                        Point3d pt2 = poly.GetPoint3dAt(i);
                        frag.m_Lines.Add(pt2.X);
                        frag.m_Lines.Add(pt2.Y);
                        frag.m_Lines.Add(pt2.Z);
                        pt1 = pt2;
                    }
                    // After the loop pt1 holds the last vertex, so a closed polyline adds one more
                    // segment back to the first. Closed A, B, C therefore also adds C–A, for 18
                    // values in all.
                    if (poly.Closed)
                    {
                        frag.m_Lines.Add(pt1.X);
                        frag.m_Lines.Add(pt1.Y);
                        frag.m_Lines.Add(pt1.Z);
                        frag.m_Lines.Add(startPt.X);
                        frag.m_Lines.Add(startPt.Y);
                        frag.m_Lines.Add(startPt.Z);
                    }
                }
                catch (System.Exception)
                {
                }
            }
        }
    }
}
