using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.PointClouds;

namespace Fuzor
{
    /// <summary>
    /// Turns an element's geometry into a MeshTuple: solids by their triangulated faces, meshes as
    /// they are, instances by their geometry placed in the document.
    /// </summary>
    public static class MeshData
    {
        /// <summary>
        /// The point (W = 1) or direction (W = 0) p under the row-vector matrix m.
        /// </summary>
        public static Vector4fv GetBasis(ref Vector4fv p, ref Matrix4x4v m)
        {
            return m * p;
        }

        public static void AddGeometry(GeometryElement pGeometry, MeshTuple pMesh)
        {
            if (pGeometry == null)
            {
                return;
            }
            foreach (GeometryObject pObject in pGeometry)
            {
                Solid pSolid = pObject as Solid;
                Mesh pRevitMesh = pObject as Mesh;
                GeometryInstance pInstance = pObject as GeometryInstance;
                GeometryElement pElement = pObject as GeometryElement;
                if (pSolid != null)
                {
                    foreach (Face pFace in pSolid.Faces)
                    {
                        AddMesh(pFace.Triangulate(), pMesh);
                    }
                }
                else if (pRevitMesh != null)
                {
                    AddMesh(pRevitMesh, pMesh);
                }
                else if (pInstance != null)
                {
                    AddGeometry(pInstance.GetInstanceGeometry(), pMesh);
                }
                else if (pElement != null)
                {
                    AddGeometry(pElement, pMesh);
                }
            }
        }

        /// <summary>
        /// Adds the triangles of one face or mesh with the normal of its first triangle and texture
        /// coordinates projected on the plane the normal is most nearly square to (real-world feet).
        /// </summary>
        private static void AddMesh(Mesh pRevitMesh, MeshTuple pMesh)
        {
            if (pRevitMesh.NumTriangles == 0)
            {
                return;
            }
            FaceInfo faceInfo = new FaceInfo();
            faceInfo.m_Positions = new List<Vector4fv>();
            faceInfo.m_Normals = new List<Vector4fv>();
            faceInfo.m_TexCoords = new List<UVv>();
            faceInfo.m_dwMaterialId = pRevitMesh.MaterialElementId.IntegerValue;

            MeshTriangle pFirst = pRevitMesh.get_Triangle(0);
            Vector4fv v0 = new Vector4fv(pRevitMesh.Vertices[(int)pFirst.get_Index(0)]);
            Vector4fv v1 = new Vector4fv(pRevitMesh.Vertices[(int)pFirst.get_Index(1)]);
            Vector4fv v2 = new Vector4fv(pRevitMesh.Vertices[(int)pFirst.get_Index(2)]);
            faceInfo.Normal = (v1 - v0) & (v2 - v0);
            foreach (XYZ pVertex in pRevitMesh.Vertices)
            {
                Vector4fv p = new Vector4fv(pVertex, 1.0f);
                faceInfo.m_Positions.Add(p);
                faceInfo.m_Normals.Add(faceInfo.Normal);
                float nx = Math.Abs(faceInfo.Normal.X), ny = Math.Abs(faceInfo.Normal.Y), nz = Math.Abs(faceInfo.Normal.Z);
                faceInfo.m_TexCoords.Add(nz >= nx && nz >= ny ? new UVv(p.X, p.Y) : (nx >= ny ? new UVv(p.Y, p.Z) : new UVv(p.X, p.Z)));
            }

            uint dwBase = (uint)pMesh.m_Positions.Count;
            pMesh.m_Positions.AddRange(faceInfo.m_Positions);
            pMesh.m_Normals.AddRange(faceInfo.m_Normals);
            pMesh.m_TexCoords.AddRange(faceInfo.m_TexCoords);
            for (int i = 0; i < pRevitMesh.NumTriangles; ++i)
            {
                MeshTriangle pTriangle = pRevitMesh.get_Triangle(i);
                for (int dwCorner = 0; dwCorner < 3; ++dwCorner)
                {
                    pMesh.m_Indices.Add(dwBase + pTriangle.get_Index(dwCorner));
                }
                pMesh.m_TriangleMaterialIds.Add((uint)faceInfo.m_dwMaterialId);
            }
            foreach (Vector4fv p in faceInfo.m_Positions)
            {
                Vector4fv pos = p;
                Grow(pMesh, (uint)faceInfo.m_dwMaterialId, ref pos);
            }
        }

        private static void Grow(MeshTuple pMesh, uint dwMaterialId, ref Vector4fv p)
        {
            int idx = pMesh.m_MaterialBBoxes.FindIndex(b => b.m_dwMaterialId == dwMaterialId);
            MaterialBasedBBox box = idx >= 0 ? pMesh.m_MaterialBBoxes[idx] : new MaterialBasedBBox(dwMaterialId);
            box.m_vMin = box.m_vMin.Min(ref p);
            box.m_vMax = box.m_vMax.Max(ref p);
            if (idx >= 0)
            {
                pMesh.m_MaterialBBoxes[idx] = box;
            }
            else
            {
                pMesh.m_MaterialBBoxes.Add(box);
            }
        }

        /// <summary>
        /// Six planes facing into the box, which keep the points inside it.
        /// </summary>
        public static PointCloudFilter CreateBoxFilter(BoundingBoxXYZ pBounds)
        {
            List<Plane> planes = new List<Plane>();
            planes.Add(new Plane(XYZ.BasisX, pBounds.Min));
            planes.Add(new Plane(-XYZ.BasisX, pBounds.Max));
            planes.Add(new Plane(XYZ.BasisY, pBounds.Min));
            planes.Add(new Plane(-XYZ.BasisY, pBounds.Max));
            planes.Add(new Plane(XYZ.BasisZ, pBounds.Min));
            planes.Add(new Plane(-XYZ.BasisZ, pBounds.Max));
            return PointCloudFilterFactory.CreateMultiPlaneFilter(planes, planes.Count);
        }

        /// <summary>
        /// Appends the points, placed by mTransform, as vertices of pMesh, with their colour when the
        /// cloud has colour and white otherwise, and grows both the face's and the material's bounds.
        /// </summary>
        public static void PointCloudExtractPointsHelper(ref FaceInfo faceInfo, ref MaterialBasedBBox curBBox, PointCollection pPts, ref Matrix4x4v mTransform, HierarchicalNode a_pTreeNode, MeshTuple pMesh)
        {
            foreach (CloudPoint pPoint in pPts)
            {
                Vector4fv p = mTransform * new Vector4fv(pPoint.X, pPoint.Y, pPoint.Z, 1.0f);
                pMesh.m_Positions.Add(p);
                pMesh.m_VertexColors.Add(faceInfo.m_bHasColor ? (uint)pPoint.Color : 0xFFFFFFFF);
                faceInfo.m_vOBBMin_PtCloud = faceInfo.m_vOBBMin_PtCloud.Min(ref p);
                faceInfo.m_vOBBMax_PtCloud = faceInfo.m_vOBBMax_PtCloud.Max(ref p);
                curBBox.m_vMin = curBBox.m_vMin.Min(ref p);
                curBBox.m_vMax = curBBox.m_vMax.Max(ref p);
            }
        }
    }
}
