/*
 * Reads a Revit point cloud region by region and passes its points to
 * Fuzor.MeshData.PointCloudExtractPointsHelper, splitting a box whose query came back near the
 * point cap into octants and querying each again. ExtractPointCloudPoints calls itself one depth
 * lower each time, and faceInfo, curBBox and mTransform pass by reference through every level to
 * the helper. Defining DEBUG keeps this file's Debug.Print calls compiled.
 */
#define DEBUG

internal partial class Module1
{
    // ------------------------------------------------------------------------------------------------------------------
    internal static void ExtractPointCloudPoints (Autodesk.Revit.DB.BoundingBoxXYZ boundsOrg, Autodesk.Revit.DB.PointCloudInstance pPointCloudInstance, int dwCount, int depth, ref FaceInfo faceInfo, ref MaterialBasedBBox curBBox, Autodesk.Revit.DB.PointClouds.PointCollection pPts, ref Fuzor.Matrix4x4v mTransform, Fuzor.HierarchicalNode a_pTreeNode, MeshTuple pMeshTuple)
    {
        if (cpc (pPointCloudInstance))
            return;

        // Splitting happens only while the count is at least 989999 and depth is at most 10, so
        // 1,000,000 points at depth 0 splits; otherwise only the points given in pPts reach the
        // helper below.
        if (dwCount >= 989999f && depth <= 10)
        {
            Autodesk.Revit.DB.BoundingBoxXYZ testBounds; System.Collections.Generic.List<Autodesk.Revit.DB.Plane> planes; Autodesk.Revit.DB.PointClouds.PointCollection testPoints; int pointCount;
            System.Collections.Generic.List <Autodesk.Revit.DB.BoundingBoxXYZ> largePointBounds = new System.Collections.Generic.List<Autodesk.Revit.DB.BoundingBoxXYZ>();
            SplitIntoOctants (boundsOrg, largePointBounds);
            for (int d = 0; d < largePointBounds.Count; d ++)
            {
                testBounds = largePointBounds[d];
                planes = new System.Collections.Generic.List<Autodesk.Revit.DB.Plane> ();
                // The six planes face inward from the box's faces, so the multi-plane filter keeps
                // only points inside this octant.
                planes.Add(new Autodesk.Revit.DB.Plane (Autodesk.Revit.DB.XYZ.BasisX, testBounds.Min));
                planes.Add(new Autodesk.Revit.DB.Plane (-Autodesk.Revit.DB.XYZ.BasisX, testBounds.Max));
                planes.Add(new Autodesk.Revit.DB.Plane (Autodesk.Revit.DB.XYZ.BasisY, testBounds.Min));
                planes.Add(new Autodesk.Revit.DB.Plane (-Autodesk.Revit.DB.XYZ.BasisY, testBounds.Max));
                planes.Add(new Autodesk.Revit.DB.Plane (Autodesk.Revit.DB.XYZ.BasisZ, testBounds.Min));
                planes.Add(new Autodesk.Revit.DB.Plane (-Autodesk.Revit.DB.XYZ.BasisZ, testBounds.Max));
                Autodesk.Revit.DB.PointClouds.PointCloudFilter filter = Autodesk.Revit.DB.PointClouds.PointCloudFilterFactory.CreateMultiPlaneFilter(planes, planes.Count);
                try
                {
                    Sleep(100);
                    // At most 999999 points are asked for; since that cap is above 989999, an
                    // octant that fills it is split again one depth lower.
                    testPoints = pPointCloudInstance.GetPoints(filter, 0.001f, 999999);
                    if (testPoints == null) continue;
                    pointCount = testPoints.Count;
                    if (pointCount == 0) continue;
                    pPts = null;
                    faceInfo.m_bHasColor = pPointCloudInstance.HasColor();
                    if (pointCount >= 989999)
                    {
                        // The nested call gets the box's points, so a box still this full once
                        // depth passes 10 exports those it read.
                        ExtractPointCloudPoints (testBounds, pPointCloudInstance, pointCount, depth + 1, ref faceInfo, ref curBBox, testPoints, ref mTransform, a_pTreeNode, pMeshTuple);
                    }
                    else
                        Fuzor.MeshData.PointCloudExtractPointsHelper(ref faceInfo, ref curBBox, testPoints, ref mTransform, a_pTreeNode, pMeshTuple);
                }
                catch (System.Exception e)
                {
                    // A failing octant is only logged, and the loop goes on to the next one.
                    System.Diagnostics.Debug.Print("{0}", e.ToString());
                }
            }
            // Returning here keeps the points passed in for the whole box from also being
            // exported, as its octants were queried instead.
            return;
        }

        if (pPts != null)
            Fuzor.MeshData.PointCloudExtractPointsHelper(ref faceInfo, ref curBBox, pPts, ref mTransform, a_pTreeNode, pMeshTuple);
    }
}
