using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Modeler = Autodesk.Aec.Modeler;

namespace Fuzor_Civil3D
{
    public partial class CivSurfaceGeometryNode
    {
        public partial class CivSurfaceGeomData
        {
            /// <summary>
            /// A TIN surface's visible triangles, each facing up: a triangle wound clockwise seen
            /// from above is flipped. Other surfaces add nothing.
            /// </summary>
            public override void Process(FragmentGeometry frag, Document activeDoc)
            {
                TinSurface tin = oSurface as TinSurface;
                if (tin == null)
                {
                    return;
                }
                foreach (TinSurfaceTriangle triangle in tin.GetTriangles(false))
                {
                    Point3d a = triangle.Vertex1.Location;
                    Point3d b = triangle.Vertex2.Location;
                    Point3d c = triangle.Vertex3.Location;
                    Point3dCollection pc = new Point3dCollection();
                    pc.Add(a);
                    pc.Add(b);
                    pc.Add(c);
                    bool clockwise = (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X) < 0;
                    FuzorPlugin.BuildPolyMeshPrimitiveHelper(pc, Matrix3d.Identity, frag, clockwise);
                }
            }
        }
    }

    public partial class AECBaseGeometryNode
    {
        public partial class GeometryData
        {
            /// <summary>
            /// Each face of the body as one polygon, its corners placed by transform (a part's own
            /// coordinate system within the object, such as a baluster's).
            /// </summary>
            protected void ProcessBody(Modeler.Body body, FragmentGeometry frag, Matrix3d transform)
            {
                if (body == null)
                {
                    return;
                }
                foreach (Point3d[] face in body.Faces)
                {
                    Point3dCollection pc = new Point3dCollection();
                    foreach (Point3d p in face)
                    {
                        pc.Add(p.TransformBy(transform));
                    }
                    FuzorPlugin.BuildPolyMeshPrimitiveHelper(pc, Matrix3d.Identity, frag, false);
                }
            }
        }
    }
}
