using System;
using System.Collections.Generic;
using System.Diagnostics;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Fuzor_Civil3D
{
    /// <summary>
    /// The export's shared state and the mesh helpers the geometry nodes call.
    /// </summary>
    public partial class FuzorPlugin
    {
        /// <summary>
        /// The exported document's id, the high 32 bits of every object id.
        /// </summary>
        public static uint mDocumentId;

        /// <summary>
        /// The drawing's layers by id, for the layer parameter and ByLayer colours.
        /// </summary>
        public static Dictionary<ObjectId, FuzorLayerInfo> mLayerTableLookup = new Dictionary<ObjectId, FuzorLayerInfo>();

        private static Stopwatch mTimeSinceLastDoEvents = null;

        /// <summary>
        /// Lets the host's window handle its messages, at most once every 100 ms.
        /// </summary>
        public static void DoEvents()
        {
            if (mTimeSinceLastDoEvents == null)
            {
                mTimeSinceLastDoEvents = new Stopwatch();
                mTimeSinceLastDoEvents.Start();
            }

            if (mTimeSinceLastDoEvents.ElapsedMilliseconds > 100)
            {
                System.Windows.Forms.Application.DoEvents();
                mTimeSinceLastDoEvents.Reset();
                mTimeSinceLastDoEvents.Start();
            }
        }

        /// <summary>
        /// Adds one planar polygon to frag.m_Triangles as a fan of triangles from its first corner,
        /// 8 doubles a vertex (position, face normal, UV 0 0). Repeated corners (a three-sided face
        /// repeats one) are dropped; fewer than 3 distinct corners, or no area, add nothing. bFlip
        /// reverses the winding and the normal. The points stay in the entity's own space and xform
        /// is not applied: the node sends that transform as the mesh's offset (LocalToWorld), as the
        /// line paths rely on.
        /// </summary>
        public static void BuildPolyMeshPrimitiveHelper(Point3dCollection pts, Matrix3d xform, FragmentGeometry frag, bool bFlip)
        {
            List<Point3d> corners = new List<Point3d>();
            foreach (Point3d p in pts)
            {
                if (corners.Count == 0 || (p.GetVectorTo(corners[corners.Count - 1]).Length > 0 && p.GetVectorTo(corners[0]).Length > 0))
                {
                    corners.Add(p);
                }
            }
            if (bFlip)
            {
                corners.Reverse();
            }

            // Newell's normal: the sum over the edges, so it follows the winding of the whole polygon.
            double nx = 0, ny = 0, nz = 0;
            for (int i = 0; i < corners.Count; i++)
            {
                Point3d a = corners[i];
                Point3d b = corners[(i + 1) % corners.Count];
                nx += (a.Y - b.Y) * (a.Z + b.Z);
                ny += (a.Z - b.Z) * (a.X + b.X);
                nz += (a.X - b.X) * (a.Y + b.Y);
            }
            double length = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            if (corners.Count < 3 || length == 0)
            {
                return;
            }
            nx /= length;
            ny /= length;
            nz /= length;

            for (int i = 1; i + 1 < corners.Count; i++)
            {
                foreach (Point3d p in new[] { corners[0], corners[i], corners[i + 1] })
                {
                    frag.m_Triangles.AddRange(new double[] { p.X, p.Y, p.Z, nx, ny, nz, 0.0, 0.0 });
                }
            }
        }

        /// <summary>
        /// Opens the mesh's vertices and face records through tr (the vertices come first) and adds
        /// each face as a polygon. A face record holds four 1-based vertex indices: a negative one
        /// marks an invisible edge and still names its vertex, 0 marks an unused corner. The caller
        /// passes null and 0 for a_Unused and a_nUnused; nothing here reads them.
        /// </summary>
        public static void ProcessPolyFaceMesh(PolyFaceMesh mesh, Matrix3d xform, Transaction tr, object a_Unused, int a_nUnused, FragmentGeometry frag)
        {
            List<Point3d> vertices = new List<Point3d>();
            foreach (ObjectId id in mesh)
            {
                DBObject obj = tr.GetObject(id, OpenMode.ForRead);
                if (obj is PolyFaceMeshVertex)
                {
                    vertices.Add(((PolyFaceMeshVertex)obj).Position);
                }
                else if (obj is FaceRecord)
                {
                    FaceRecord face = (FaceRecord)obj;
                    Point3dCollection pc = new Point3dCollection();
                    for (short i = 0; i < 4; i++)
                    {
                        int index = Math.Abs((int)face.GetVertexAt(i));
                        if (index > 0 && index <= vertices.Count)
                        {
                            pc.Add(vertices[index - 1]);
                        }
                    }
                    BuildPolyMeshPrimitiveHelper(pc, xform, frag, false);
                }
            }
        }
    }
}
