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
        /// Adds the triangles of one face or mesh. Each vertex gets the unit normal of the surface
        /// there: the normalised sum of the normals of the triangles that share it, each weighted by
        /// its angle at the vertex so that how the surface is split into triangles does not tilt it;
        /// a planar face keeps its one normal. Texture coordinates are projected on the plane the
        /// first triangle's normal is most nearly square to (real-world feet).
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

            uint dwBase = (uint)pMesh.m_Positions.Count;
            Vector4fv[] normals = new Vector4fv[pRevitMesh.Vertices.Count];
            for (int i = 0; i < pRevitMesh.NumTriangles; ++i)
            {
                MeshTriangle pTriangle = pRevitMesh.get_Triangle(i);
                Vector4fv[] v = new Vector4fv[3];
                for (int dwCorner = 0; dwCorner < 3; ++dwCorner)
                {
                    v[dwCorner] = new Vector4fv(pRevitMesh.Vertices[(int)pTriangle.get_Index(dwCorner)]);
                }
                Vector4fv n = (v[1] - v[0]) & (v[2] - v[0]);
                if (i == 0)
                {
                    faceInfo.Normal = n;
                }
                for (int dwCorner = 0; dwCorner < 3; ++dwCorner)
                {
                    Vector4fv a = v[(dwCorner + 1) % 3] - v[dwCorner], b = v[(dwCorner + 2) % 3] - v[dwCorner];
                    pMesh.m_Indices.Add(dwBase + pTriangle.get_Index(dwCorner));
                    normals[pTriangle.get_Index(dwCorner)] += Vector4fv.GetAngleOf2Vectors(ref a, ref b, false) * n;
                }
                pMesh.m_TriangleMaterialIds.Add((uint)faceInfo.m_dwMaterialId);
            }
            float nx = Math.Abs(faceInfo.Normal.X), ny = Math.Abs(faceInfo.Normal.Y), nz = Math.Abs(faceInfo.Normal.Z);
            for (int i = 0; i < normals.Length; ++i)
            {
                Vector4fv p = new Vector4fv(pRevitMesh.Vertices[i], 1.0f);
                faceInfo.m_Positions.Add(p);
                faceInfo.m_Normals.Add(normals[i].GetNormal());
                faceInfo.m_TexCoords.Add(nz >= nx && nz >= ny ? new UVv(p.X, p.Y) : (nx >= ny ? new UVv(p.Y, p.Z) : new UVv(p.X, p.Z)));
            }
            pMesh.m_Positions.AddRange(faceInfo.m_Positions);
            pMesh.m_Normals.AddRange(faceInfo.m_Normals);
            pMesh.m_TexCoords.AddRange(faceInfo.m_TexCoords);
            Grow(pMesh, (uint)faceInfo.m_dwMaterialId, faceInfo.m_Positions);
        }

        /// <summary>
        /// Grows the bounds of the material by the points.
        /// </summary>
        private static void Grow(MeshTuple pMesh, uint dwMaterialId, List<Vector4fv> points)
        {
            int idx = pMesh.m_MaterialBBoxes.FindIndex(b => b.m_dwMaterialId == dwMaterialId);
            MaterialBasedBBox box = idx >= 0 ? pMesh.m_MaterialBBoxes[idx] : new MaterialBasedBBox(dwMaterialId);
            foreach (Vector4fv point in points)
            {
                Vector4fv p = point;
                box.m_vMin = box.m_vMin.Min(ref p);
                box.m_vMax = box.m_vMax.Max(ref p);
            }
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
        /// Reads the points of pMesh's cloud within its bounds, at most dwMaxPoints a read at the
        /// spacing given (a full read splits the box), into pMesh under the point-cloud material.
        /// </summary>
        public static void ReadPointCloud(MeshTuple pMesh, double dSpacing, int dwMaxPoints)
        {
            FaceInfo faceInfo = new FaceInfo();
            faceInfo.Reset();
            faceInfo.m_bHasColor = pMesh.m_pPointCloud.HasColor();
            MaterialBasedBBox curBBox = new MaterialBasedBBox(Fuzor_Navisworks.MaterialId.c_dwPointCloudMaterial);
            PointCollection pPts = pMesh.m_pPointCloud.GetPoints(CreateBoxFilter(pMesh.m_pPointCloudBounds), dSpacing, dwMaxPoints);
            Module1.ExtractPointCloudPoints(pMesh.m_pPointCloudBounds, pMesh.m_pPointCloud, pPts.Count, 0, ref faceInfo, ref curBBox, pPts, ref pMesh.m_mTransform, null, pMesh);
            pMesh.m_MaterialBBoxes.Add(curBBox);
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
