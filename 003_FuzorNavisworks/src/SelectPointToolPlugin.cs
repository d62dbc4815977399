using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.ComApi;
using Autodesk.Navisworks.Api.Plugins;
using ComApi = Autodesk.Navisworks.Api.Interop.ComApi;
using VelneTo;

namespace Fuzor_Navisworks
{
    // This plugin picks a point on a face and adds a QR model to the scene
    // at that point
    [Plugin("Fuzor_Navisworks.SelectPointToolPlugin", "DALNEVO")]
    internal class SelectPointToolPlugin : ToolPlugin
    {
        /// <summary>
        /// Null when the cursor is off triangle geometry; Render draws nothing then.
        /// </summary>
        private Point3D hoverPoint;

        public override bool MouseMove(Autodesk.Navisworks.Api.View view,
            KeyModifiers modifiers, int x, int y, double timeOffset)
        {
            // Returning false leaves the event to the application, so navigation still works while
            // the tool is active.
            PickItemResult selection = view.PickItemFromPoint(x, y);
            // Can only select point on a face
            if (selection == null || selection.ModelItem == null
                || !selection.ModelItem.HasGeometry
                || selection.ModelItem.Geometry.PrimitiveTypes
                != PrimitiveTypes.Triangles)
            {
                hoverPoint = null;
                return false;
            }
            // highlight the point
            hoverPoint = selection.Point;
            // Render only runs on redraw, so the hover marker needs one each move.
            Autodesk.Navisworks.Api.Application.ActiveDocument.ActiveView.RequestDelayedRedraw(ViewRedrawRequests.Render);
            return false;
        }

        public override bool MouseDown(Autodesk.Navisworks.Api.View view,
            KeyModifiers modifiers, ushort button, int x, int y, double timeOffset)
        {
            // Select the current point
            PickItemResult selection = view.PickItemFromPoint(x, y);
            // Can only select point on a face
            if (selection == null || selection.ModelItem == null
                || !selection.ModelItem.HasGeometry
                || selection.ModelItem.Geometry.PrimitiveTypes
                != PrimitiveTypes.Triangles)
            {
                return false;
            }

            // get the comApi path of the model item
            ComApi.InwOaPath path = ComApiBridge.ToInwOaPath(selection.ModelItem);

            // get all fragments
            List<ComApi.InwOaFragment3> fragments = GetFragments(path);

            // save off the picked point in world space
            Point3D worldPoint = selection.Point;

            // used to calculate normal of face
            UnitVector3D foundNormal = null;
            // The first fragment containing the point supplies the normal; the rest are skipped.
            foreach (ComApi.InwOaFragment3 frag in fragments)
            {
                // construct local to world transform using local 2 world
                System.Array matrixSA = (System.Array)frag
                    .GetLocalToWorldMatrix().Matrix;
                // The COM matrix is a one-based array of 16 values, so indices run 1 to 16.
                Matrix localToWorld = new Matrix((double)matrixSA.GetValue(1),
                    (double)matrixSA.GetValue(2), (double)matrixSA.GetValue(3),
                    (double)matrixSA.GetValue(4), (double)matrixSA.GetValue(5),
                    (double)matrixSA.GetValue(6), (double)matrixSA.GetValue(7),
                    (double)matrixSA.GetValue(8), (double)matrixSA.GetValue(9),
                    (double)matrixSA.GetValue(10), (double)matrixSA.GetValue(11),
                    (double)matrixSA.GetValue(12), (double)matrixSA.GetValue(13),
                    (double)matrixSA.GetValue(14), (double)matrixSA.GetValue(15),
                    (double)matrixSA.GetValue(16));

                // transform point into local space
                Matrix toLocal = localToWorld.Inverse;
                // w = 1 so the translation part of the inverse applies.
                Vector point = new Vector(worldPoint.X, worldPoint.Y,
                    worldPoint.Z, 1.0f);
                Vector localPoint = toLocal.MultiplyPosition(point);

                // Triangles are given in fragment-local coordinates, so the search point is moved
                // into that space first.
                FindNormalCB cb = new FindNormalCB();
                cb.searchPoint = localPoint;
                frag.GenerateSimplePrimitives(ComApi.nwEVertexProperty.eNONE, cb);

                if (cb.isNormalFound)
                {
                    // get rotation from local space to world space
                    Matrix toWorld = new Matrix(toLocal.m00, toLocal.m10, toLocal.m20, 0,
                        toLocal.m01, toLocal.m11, toLocal.m21, 0,
                        toLocal.m02, toLocal.m12, toLocal.m22, 0,
                        0,           0,           0,           1);
                    Vector finalNormal = toWorld.MultiplyRotation(cb.foundNormal);
                    foundNormal = new UnitVector3D(finalNormal.x, finalNormal.y,
                        finalNormal.z);
                    break;
                }
            }
            // Not setting the normal of the points we select or undo
            // the rest of action silently fails
            if (foundNormal != null)
            {
                // add fuzor qr fbx to the document
                Document document = Autodesk.Navisworks.Api.Application.ActiveDocument;
                // The marker model must sit next to the add-in assembly.
                string fuzorQrFile = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\FuzorQR.fbx";
                if (document.TryAppendFile(fuzorQrFile))
                {
                    // The appended file becomes the last model, so its root is the new marker.
                    ModelItemEnumerableCollection newQRItem = document.Models.Last().RootItem.Self;

                    // construct rotation to direct 'up' vector to
                    // match the plane normal (this avoids gimbal lock)
                    Rotation3D rotation;
                    // Near-vertical normals would make the cross product with Z nearly zero, so a
                    // quarter turn about X, signed as the normal, points the Y axis out of the face.
                    if (Math.Abs(foundNormal.Z) > .99)
                        rotation = new Rotation3D(UnitVector3D.UnitX, Math.Sign(foundNormal.Z) * Math.PI / 2);
                    else
                    {
                        // construct view matrix in same way a camera
                        // would create it
                        Vector a = new Vector(foundNormal.X, foundNormal.Y,
                            foundNormal.Z, 0);

                        // c is horizontal and perpendicular to the normal; b completes a
                        // right-handed basis with c and a.
                        Vector c = Vector.Normalize(Vector.Cross(a,
                            new Vector(0, 0, 1, 0)));

                        Vector b = Vector.Normalize(Vector.Cross(c, a));
                        // convert rotation matrix to quaternion
                        double[,] m = new double[3, 3];
                        // Rows map the marker axes: negated c as X, the normal as Y, negated b as
                        // Z, so the model's Y axis faces out of the surface.
                        m[0, 0] = -c.x;
                        m[0, 1] = -c.y;
                        m[0, 2] = -c.z;
                        m[1, 0] = a.x;
                        m[1, 1] = a.y;
                        m[1, 2] = a.z;
                        m[2, 0] = -b.x;
                        m[2, 1] = -b.y;
                        m[2, 2] = -b.z;

                        double qx;
                        double qy;
                        double qz;
                        double qw;
                        double trace = m[0, 0] + m[1, 1] + m[2, 2];

                        // Standard matrix-to-quaternion conversion; the positive-trace branch
                        // avoids dividing by a small value.
                        if (trace > 0.0)
                        {
                            double s = Math.Sqrt(trace + 1);
                            qw = s * 0.5f;
                            s = 0.5f / s;
                            qx = (m[1, 2] - m[2, 1]) * s;
                            qy = (m[2, 0] - m[0, 2]) * s;
                            qz = (m[0, 1] - m[1, 0]) * s;
                        }
                        else
                        {
                            // Otherwise the largest diagonal element is used as the pivot to keep
                            // the square root well away from zero.
                            int i = 0;
                            if (m[1, 1] > m[0, 0]) i = 1; // 11 is greater than 00
                            if (m[2, 2] > m[i, i]) i = 2; // 22 is greater than 00 or 11
                            int j = (i + 1) % 3;
                            int k = (j + 1) % 3;
                            double s = Math.Sqrt(m[i, i] - (m[j, j] + m[k, k])
                                + 1.0f);
                            double[] tempArray = new double[4];
                            tempArray[i] = s * 0.5f;
                            // Guards the division when the pivot square root is zero.
                            if (s != 0.0f) s = 0.5f / s;
                            tempArray[3] = (m[j, k] - m[k, j]) * s;
                            tempArray[j] = (m[i, j] + m[j, i]) * s;
                            tempArray[k] = (m[i, k] + m[k, i]) * s;
                            qx = tempArray[0];
                            qy = tempArray[1];
                            qz = tempArray[2];
                            qw = tempArray[3];
                        }

                        rotation = new Rotation3D(qx, qy, qz, qw);
                    }

                    Vector3D translation = new Vector3D(worldPoint.X,
                        worldPoint.Y, worldPoint.Z);

                    Transform3D transform = new Transform3D(rotation, translation);

                    // The transform is applied permanently to the appended model's root.
                    document.Models.OverridePermanentTransform(newQRItem,
                        transform, true);

                    ComApi.InwOaPath comApiItem = ComApiBridge.ToInwOaPath(newQRItem.First());
                    var comState = ComApiBridge.State;

                    // Passing true creates the GUI property node if the item has none yet.
                    var guiNode =
                        (ComApi.InwGUIPropertyNode2)comState.GetGUIPropertyNode(comApiItem, true);

                    ComApi.InwOaPropertyVec attribute =
                        (ComApi.InwOaPropertyVec)comState.ObjectFactory(
                        ComApi.nwEObjectType.eObjectType_nwOaPropertyVec, null, null);

                    ComApi.InwOaProperty qrValue = (ComApi.InwOaProperty)comState.ObjectFactory(
                    ComApi.nwEObjectType.eObjectType_nwOaProperty, null, null);
                    qrValue.name = "FuzorQR_Value";
                    qrValue.UserName = "QR Value";
					// Gives a nine-digit value from 100000000 to 199999999, so the label always
					// has the same width.
					qrValue.value = new Random().Next(100000000) + 100000000;
					attribute.Properties().Add(qrValue);

                    ComApi.InwOaProperty qrLabel = (ComApi.InwOaProperty)comState.ObjectFactory(
                    ComApi.nwEObjectType.eObjectType_nwOaProperty, null, null);
                    qrLabel.name = "FuzorQR_Label";
                    qrLabel.UserName = "QR Label";
                    qrLabel.value = "QR " + qrValue.value;
                    attribute.Properties().Add(qrLabel);

                    // Index 0 adds a new user-defined tab rather than replacing an existing one.
                    guiNode.SetUserDefined(0, "Fuzor QR", "FuzorQR_Category",
                        attribute);
                }

                //reset select tool
                Autodesk.Navisworks.Api.Application.MainDocument.Tool.Value = Tool.Select;
                // Resets the toggle flag to match the Select tool set just above.
                EnableToolPluginExample.Disable();
            }

            return false;
        }

        /// <summary>
        /// Draws the hover point as a sphere so the user can see where the marker will land.
        /// </summary>
        public override void Render(Autodesk.Navisworks.Api.View view, Graphics graphics)
        {
            // Need to render the selected point because of the complexities of
            // the NavisWork camera, but only do this if a point is hovered
            if (hoverPoint == null)
                return;

            Document doc = Autodesk.Navisworks.Api.Application.ActiveDocument;

            if (doc == null || doc.Models.Count == 0)
                return;

            // Sets the document-to-metre factor so the sphere size is right in any unit.
            FuzorMath.SetUnit(doc.Units);

            // draw blue sphere at traditional Fuzor Qr size
            graphics.Color(Color.Blue, 1.0);
            // 0.01905 metres converted into document units; in millimetres this gives 19.05.
            graphics.Sphere(hoverPoint,
                0.01905 / FuzorMath.DOCUNIT2METER);
        }

        /// <summary>
        /// Keeps only fragments whose path matches the picked item exactly, so child items'
        /// geometry is excluded.
        /// </summary>
        private List<ComApi.InwOaFragment3> GetFragments(ComApi.InwOaPath oPath)
        {
            List<ComApi.InwOaFragment3> fragments =
                new List<ComApi.InwOaFragment3>();
            foreach (ComApi.InwOaFragment3 frag in oPath.Fragments())
            {
                System.Array pathArray = (System.Array)
                    frag.path.ArrayData;
                System.Array selectedPathArray = (System.Array)
                    oPath.ArrayData;

                bool equal = false;

                // Compare the 2 item paths so we only grab fragments for the
                // selected item, not sub items
                if (pathArray.GetLength(0) == selectedPathArray
                    .GetLength(0)
                    && pathArray.GetLowerBound(0) ==
                    selectedPathArray.GetLowerBound(0)
                    && pathArray.GetUpperBound(0) ==
                    selectedPathArray.GetUpperBound(0))
                {
                    equal = true;
                    // Path arrays are one-based, so the loop runs from the lower bound up to the
                    // length.
                    for (int i = pathArray.GetLowerBound(0);
                        i <= pathArray.GetLength(0); ++i)
                    {
                        int valueOne = (int)pathArray.GetValue(i);
                        int valueTwo = (int)selectedPathArray
                            .GetValue(i);

                        if (valueOne != valueTwo)
                        {
                            equal = false;
                            break;
                        }
                    }
                }

                if (equal)
                {
                    fragments.Add(frag);
                }
            }
            return fragments;
        }

        // Small helper class used to find the normal of the face that
        // contains the search point
        private class FindNormalCB : ComApi.InwSimplePrimitivesCB
        {
            public Vector searchPoint;
            public Vector foundNormal;
            public bool isNormalFound;

            public void Line(ComApi.InwSimpleVertex v1, ComApi.InwSimpleVertex v2)
            {
            }

            public void Point(ComApi.InwSimpleVertex v1)
            {
            }

            public void SnapPoint(ComApi.InwSimpleVertex v1)
            {
            }

            public void Triangle(ComApi.InwSimpleVertex v1, ComApi.InwSimpleVertex v2,
                ComApi.InwSimpleVertex v3)
            {
                // Only the first matching triangle counts; later calls return at once.
                if (isNormalFound)
                    return;

                // construct vertices
                System.Array vertexS1 = (System.Array)v1.coord;
                System.Array vertexS2 = (System.Array)v2.coord;
                System.Array vertexS3 = (System.Array)v3.coord;
                // Vertex coordinates come as a one-based array of floats.
                Vector vertex1 = new Vector((float)vertexS1.GetValue(1),
                    (float)vertexS1.GetValue(2), (float)vertexS1.GetValue(3), 1.0);
                Vector vertex2 = new Vector((float)vertexS2.GetValue(1),
                    (float)vertexS2.GetValue(2), (float)vertexS2.GetValue(3), 1.0);
                Vector vertex3 = new Vector((float)vertexS3.GetValue(1),
                    (float)vertexS3.GetValue(2), (float)vertexS3.GetValue(3), 1.0);

                // construct vectors for the 3 sides
                Vector edge1 = Vector.Subtract(vertex2, vertex1);
                Vector edge2 = Vector.Subtract(vertex3, vertex1);
                Vector edge3 = Vector.Subtract(vertex3, vertex2);

                // skip if traingle has no area
                if (Math.Abs(edge1.Length) < .0001 || Math.Abs(edge2.Length) < .0001
                    || Math.Abs(edge3.Length) < .0001)
                    return;

                // Traingle normal
                Vector normal = Vector.Normalize(Vector.Cross(edge1, edge2));

                // vector from vertex to point
                Vector searchDirection = Vector.Subtract(searchPoint, vertex1);

                // skip if the tri is not parallel with search direction
                if (Math.Abs(Vector.Dot(Vector.Normalize(searchDirection), normal)) > .001)
                    return;

                // check if the search point is in the traingle
                // formula used
                //  Px = Ax + B*(Cx-Ax) + C*(Bx-Ax)
                //  Py = Ay + B*(Cy-Ay) + C*(By-Ay)
                //  Pz = Az + B*(Cz-Az) + C*(Bz-Az)
                //    P = A + B*(C-A) + C*(B-A)
                //    P = A +  B*u   +  C*v
                //    P-A = B*u + C*v
                //    B*u + C*v = P-A

                //  uDotu*B + u_dot_v*C = u_dot_P-A
                // u_dot_v*B + vDotv*C  = v_dot_P-A

                //  uDotu * vDotv  -  u_dot_v * u_dot_v

                Vector u = edge1;
                Vector v = edge2;

                double uDotu = Vector.Dot(u, u);
                double uDotv = Vector.Dot(u, v);
                double uDotP = Vector.Dot(u, searchDirection);

                double vDotv = Vector.Dot(v, v);
                double vDotP = Vector.Dot(v, searchDirection);

                // Zero for a degenerate triangle; below 0.001 is rejected to avoid dividing by a
                // tiny value.
                double determinant = uDotu * vDotv - uDotv * uDotv;

                if (Math.Abs(determinant) < .001)
                    return;

                double oneOverDeterminant = 1.0 / determinant;

                // components of barycenter
                double b = (vDotv * uDotP - uDotv * vDotP)
                    * oneOverDeterminant; // vert 2
                double c = (uDotu * vDotP - uDotv * uDotP)
                    * oneOverDeterminant; // vert 3
                // point is in tri if components of other verts add to less than 1
                if (b >= -.001 && c >= -.001 && b + c <= 1.001)
                {
                    foundNormal = normal;
                    isNormalFound = true;
                }
            }
        }
    }
}
