/*
 * Checks how the Civil 3D export turns entities into triangle and line buffers, how it picks a
 * material id per fragment, and how it converts drawing units to metres. Each test builds an
 * entity, passes it through the geometry node type that handles that entity, and reads the first
 * fragment back through FragmentGeometry. The material and unit tests change static state in
 * FuzorPlugin and FuzorMath and restore it in finally blocks. The "Link" collection makes xUnit
 * run these tests one at a time alongside the other files in that collection, so the shared
 * statics do not collide.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Fuzor_Civil3D;
using Xunit;
using AcColor = Autodesk.AutoCAD.Colors.Color;

namespace Fuzor.Tests
{
    /// <summary>
    /// The rules the Civil 3D export rests on: how each kind of entity becomes triangles and lines,
    /// which material a fragment gets, and the unit factors.
    /// </summary>
    [Collection("Link")]
    public class Civil3DTests
    {
        /// <summary>
        /// One document shared by every FragmentGeometry built in this class; the fragments under
        /// test do not depend on its contents.
        /// </summary>
        private static readonly Document sDocument = new Document("Site.dwg", new Database());

        /// <summary>
        /// The fragment's geometry as the export builds it: one vertex (x, y, z, nx, ny, nz) a row.
        /// </summary>
        private static double[][] Triangles(GeometryNode node, bool doubleSided = false)
        {
            // The last argument true keeps lines, and doubleSided comes from the caller; the using
            // disposes the geometry once the rows have been copied out.
            using (FragmentGeometry geometry = new FragmentGeometry(node.m_Fragments[0], sDocument, doubleSided, true))
            {
                // m_Triangles holds 8 doubles per vertex, and only the first six (position and
                // normal) are compared. Rounding to 6 places lets exact Assert.Equal match derived
                // values such as sqrt(0.5). Integer division by 8 yields only whole vertices.
                return Enumerable.Range(0, geometry.m_Triangles.Count / 8).Select(i => geometry.m_Triangles.Skip(i * 8).Take(6).Select(v => Math.Round(v, 6)).ToArray()).ToArray();
            }
        }

        private static double[] V(double x, double y, double z, double nx, double ny, double nz)
        {
            return new[] { x, y, z, nx, ny, nz };
        }

        private static Point3d P(double x, double y, double z)
        {
            return new Point3d(x, y, z);
        }

        [Fact]
        public void PolyFaceRecordsNameTheirVerticesByAbsoluteOneBasedIndex()
        {
            PolyFaceMesh mesh = new PolyFaceMesh();
            foreach (Point3d p in new[] { P(0, 0, 0), P(1, 0, 0), P(1, 1, 0), P(0, 1, 0), P(2, 0, 0) })
            {
                mesh.AppendVertex(new PolyFaceMeshVertex(p));
            }
            // A quad with two invisible edges, a triangle (the fourth index 0), and a record naming a
            // vertex the mesh lacks, which drops that corner.
            mesh.AppendFaceRecord(new FaceRecord(1, -2, 3, -4));
            // Corners 2, 5 and 3 come out as one triangle (1,0,0) (2,0,0) (1,1,0); the minus sign
            // hides only the edge and does not change which vertex is used.
            mesh.AppendFaceRecord(new FaceRecord(2, 5, -3, 0));
            // Index 9 is past the five vertices, so only two corners remain and the record makes
            // no triangle.
            mesh.AppendFaceRecord(new FaceRecord(1, 2, 9, 0));
            PolyFaceGeometryNode node = new PolyFaceGeometryNode();
            node.AddPolyFaceMesh(mesh, Matrix3d.Identity);

            // The quad 1,2,3,4 is fanned from its first corner into (1,2,3) and (1,3,4). Every
            // corner lies at z = 0 in counter-clockwise order, so each normal is (0,0,1).
            Assert.Equal(new[] {
                V(0, 0, 0, 0, 0, 1), V(1, 0, 0, 0, 0, 1), V(1, 1, 0, 0, 0, 1),
                V(0, 0, 0, 0, 0, 1), V(1, 1, 0, 0, 0, 1), V(0, 1, 0, 0, 0, 1),
                V(1, 0, 0, 0, 0, 1), V(2, 0, 0, 0, 0, 1), V(1, 1, 0, 0, 0, 1) }, Triangles(node));
        }

        [Fact]
        public void TinSurfaceGivesItsVisibleTrianglesFacingUp()
        {
            Autodesk.Civil.DatabaseServices.TinSurface tin = new Autodesk.Civil.DatabaseServices.TinSurface();
            // The normal traced here is (10,0,0) x (0,10,10) = (0,-100,100), which normalises to
            // (0,-0.707107,0.707107) and faces up.
            tin.AddTriangle(P(0, 0, 0), P(10, 0, 0), P(0, 10, 10), false);
            // Stored clockwise seen from above, then one outside the boundary.
            tin.AddTriangle(P(10, 0, 0), P(0, 10, 10), P(10, 10, 10), false);
            tin.AddTriangle(P(0, 0, 0), P(-10, 0, 0), P(0, -10, 0), true);
            CivSurfaceGeometryNode node = new CivSurfaceGeometryNode();
            node.AddSurface(tin);

            // Rounded the same way Triangles rounds, so the comparison is exact.
            double n = Math.Round(Math.Sqrt(0.5), 6);
            // The second triangle's cross product (-10,10,10) x (0,10,10) = (0,100,-100) points
            // down, so it is written in reverse order (10,10,10) (0,10,10) (10,0,0) and gets the
            // same upward normal. The third triangle, flagged true, is absent.
            Assert.Equal(new[] {
                V(0, 0, 0, 0, -n, n), V(10, 0, 0, 0, -n, n), V(0, 10, 10, 0, -n, n),
                V(10, 10, 10, 0, -n, n), V(0, 10, 10, 0, -n, n), V(10, 0, 0, 0, -n, n) }, Triangles(node));
        }

        [Fact]
        public void FacesBecomeFansWithTheirNormalAndOnlyEntitiesWithFacesAreMeshed()
        {
            Solid3d solid = new Solid3d();
            // (0,1,0) x (1,1,0) = (0,0,-1), so this face points down. Its four corners are fanned
            // from the first into (0,1,2) and (0,2,3).
            solid.AddFace(P(0, 0, 0), P(0, 1, 0), P(1, 1, 0), P(1, 0, 0));
            Solid3dGeometryNode solidNode = new Solid3dGeometryNode();
            solidNode.AddGeometry(solid, Matrix3d.Identity);
            Assert.Equal(new[] {
                V(0, 0, 0, 0, 0, -1), V(0, 1, 0, 0, 0, -1), V(1, 1, 0, 0, 0, -1),
                V(0, 0, 0, 0, 0, -1), V(1, 1, 0, 0, 0, -1), V(1, 0, 0, 0, 0, -1) }, Triangles(solidNode));

            // A three-sided 3DFACE repeats its third corner; a face with its corners on one line has
            // no area.
            FaceEntity triangle = new FaceEntity();
            // The duplicated fourth corner gives a single triangle, and (2,0,0) x (0,2,0) =
            // (0,0,4) gives the normal (0,0,1).
            triangle.AddGeometry(new Face(P(0, 0, 5), P(2, 0, 5), P(0, 2, 5), P(0, 2, 5)), Matrix3d.Identity);
            Assert.Equal(new[] { V(0, 0, 5, 0, 0, 1), V(2, 0, 5, 0, 0, 1), V(0, 2, 5, 0, 0, 1) }, Triangles(triangle));
            FaceEntity flat = new FaceEntity();
            // (1,0,0) x (2,0,0) is the zero vector, so no triangle is produced.
            flat.AddGeometry(new Face(P(0, 0, 0), P(1, 0, 0), P(2, 0, 0), P(2, 0, 0)), Matrix3d.Identity);
            Assert.Empty(Triangles(flat));

            GenericBrepEntity line = new GenericBrepEntity();
            // A Line has no faces, so this node meshes nothing.
            line.AddGeometry(new Line(P(0, 0, 0), P(1, 0, 0)), Matrix3d.Identity);
            Assert.Empty(Triangles(line));
        }

        [Fact]
        public void RailingPartsArePlacedByTheirOwnCoordinateSystem()
        {
            Autodesk.Aec.Modeler.Body post = new Autodesk.Aec.Modeler.Body();
            post.Faces.Add(new[] { P(0, 0, 0), P(1, 0, 0), P(0, 1, 0) });
            Autodesk.Aec.Modeler.Body rail = new Autodesk.Aec.Modeler.Body();
            rail.Faces.Add(new[] { P(0, 0, 1), P(4, 0, 1), P(0, 1, 1) });
            Autodesk.Aec.Arch.DatabaseServices.Railing railing = new Autodesk.Aec.Arch.DatabaseServices.Railing();
            // The post's own matrix moves it by (5,0,0), so (0,0,0) lands at (5,0,0). The handrail
            // has no matrix and keeps its coordinates. Balusters appear before handrails in the
            // output.
            railing.Balusters.Add(new Autodesk.Aec.Arch.DatabaseServices.Baluster(post, Matrix3d.Displacement(new Vector3d(5, 0, 0))));
            railing.Handrails.Add(new Autodesk.Aec.Arch.DatabaseServices.RailingComponent(rail));
            AECBaseGeometryNode node = new AECBaseGeometryNode();
            node.AddGeometry(railing, Matrix3d.Identity);

            Assert.Equal(new[] {
                V(5, 0, 0, 0, 0, 1), V(6, 0, 0, 0, 0, 1), V(5, 1, 0, 0, 0, 1),
                V(0, 0, 1, 0, 0, 1), V(4, 0, 1, 0, 0, 1), V(0, 1, 1, 0, 0, 1) }, Triangles(node));
        }

        [Fact]
        public void FragmentKeepsLinesOnlyWhenSyncingLinesAndDoublesTrianglesWhenDoubleSided()
        {
            Polyline polyline = new Polyline { Closed = true };
            polyline.AddVertex(P(0, 0, 0));
            polyline.AddVertex(P(3, 0, 0));
            polyline.AddVertex(P(3, 4, 0));
            PolyLineEntity node = new PolyLineEntity();
            node.AddGeometry(polyline, Matrix3d.Identity);
            // The last argument true keeps lines. The closed three-vertex polyline gives three
            // segments as endpoint pairs, the last one closing (3,4,0) back to (0,0,0).
            using (FragmentGeometry lines = new FragmentGeometry(node.m_Fragments[0], sDocument, false, true))
            {
                Assert.Equal(new double[] { 0, 0, 0, 3, 0, 0, 3, 0, 0, 3, 4, 0, 3, 4, 0, 0, 0, 0 }, lines.m_Lines);
            }
            // With the last argument false, no line data is kept at all.
            using (FragmentGeometry noLines = new FragmentGeometry(node.m_Fragments[0], sDocument, false, false))
            {
                Assert.Empty(noLines.m_Lines);
            }

            FaceEntity face = new FaceEntity();
            face.AddGeometry(new Face(P(0, 0, 0), P(1, 0, 0), P(0, 1, 0), P(0, 1, 0)), Matrix3d.Identity);
            // Double-sided output appends a back copy of each triangle with corners in order 0, 2,
            // 1 and the normal negated.
            Assert.Equal(new[] {
                V(0, 0, 0, 0, 0, 1), V(1, 0, 0, 0, 0, 1), V(0, 1, 0, 0, 0, 1),
                V(0, 0, 0, 0, 0, -1), V(0, 1, 0, 0, 0, -1), V(1, 0, 0, 0, 0, -1) }, Triangles(face, true));
        }

        [Fact]
        public void MaterialFollowsColourThroughTheLayerOpacityAndName()
        {
            LayerTableRecord layer = new LayerTableRecord { Name = "Red" };
            FuzorLayerInfo info = new FuzorLayerInfo { mLayerName = "Red" };
            info.SetLayerColor(System.Drawing.Color.Red);
            // Registers the layer's colour in the static lookup keyed by the layer's ObjectId,
            // which is where a ByLayer colour is resolved; the finally block clears the lookup so
            // later tests start empty.
            FuzorPlugin.mLayerTableLookup[layer.ObjectId] = info;
            AcColor red = AcColor.FromRgb(255, 0, 0);
            try
            {
                Solid3d byLayer = Solid();
                byLayer.LayerId = layer.ObjectId;
                Solid3d rgb = Solid();
                rgb.Color = red;
                Solid3d seeThrough = Solid();
                seeThrough.Color = red;
                // Any transparency differs from the fully opaque default, so this fragment must
                // get its own material.
                seeThrough.Transparency = new Autodesk.AutoCAD.Colors.Transparency(128);
                Solid3d concrete = Solid();
                concrete.Color = red;
                concrete.MaterialId = new Material { Name = "Concrete" }.ObjectId;
                Autodesk.Aec.Arch.DatabaseServices.Wall wall = new Autodesk.Aec.Arch.DatabaseServices.Wall { Color = red };
                wall.StyleId = new Autodesk.Aec.DatabaseServices.DictionaryRecord { Name = "Basic Wall" }.ObjectId;
                wall.Bodies.Add(new Autodesk.Aec.Modeler.Body());
                wall.Bodies[0].Faces.Add(new[] { P(0, 0, 0), P(1, 0, 0), P(0, 1, 0) });
                AECBaseGeometryNode wallNode = new AECBaseGeometryNode();
                wallNode.AddGeometry(wall, Matrix3d.Identity);
                FzLineEntity lineNode = new FzLineEntity();
                lineNode.AddGeometry(new Line(P(0, 0, 0), P(1, 0, 0)) { Color = red }, Matrix3d.Identity);

                // ByLayer on a red layer is the same material as red itself; opacity, a material, a
                // style and being a line each make another.
                Assert.Equal(MaterialId(Node(rgb)), MaterialId(Node(byLayer)));
                // Five ids that must be pairwise distinct; the Distinct count equals the array
                // length only when no two are equal.
                uint[] others = { MaterialId(Node(rgb)), MaterialId(Node(seeThrough)), MaterialId(Node(concrete)), MaterialId(wallNode), MaterialId(lineNode) };
                Assert.Equal(others.Length, others.Distinct().Count());
                // The wall's style name travels on its fragment.
                Assert.Equal("Basic Wall", wallNode.m_Fragments[0].StyleName);
            }
            finally
            {
                FuzorPlugin.mLayerTableLookup.Clear();
            }
        }

        private static Solid3d Solid()
        {
            Solid3d solid = new Solid3d();
            solid.AddFace(P(0, 0, 0), P(1, 0, 0), P(0, 1, 0));
            return solid;
        }

        private static GeometryNode Node(Solid3d solid)
        {
            Solid3dGeometryNode node = new Solid3dGeometryNode();
            node.AddGeometry(solid, Matrix3d.Identity);
            return node;
        }

        private static uint MaterialId(GeometryNode node)
        {
            // Build runs before the command reads the fragment, so the material is taken from the
            // node in its built state.
            node.Build();
            return new FuzorMaterialCommand(node, node.m_Fragments[0]).mMaterialId;
        }

        [Fact]
        public void UnitFactorsTurnDrawingUnitsIntoMetres()
        {
            // Expected metres per drawing unit. For example, 1 ft is 0.3048 m. Undefined is
            // treated as metres.
            Dictionary<UnitsValue, double> factors = new Dictionary<UnitsValue, double> {
                { UnitsValue.Meters, 1 }, { UnitsValue.Millimeters, 0.001 }, { UnitsValue.Centimeters, 0.01 }, { UnitsValue.Kilometers, 1000 },
                { UnitsValue.Inches, 0.0254 }, { UnitsValue.Feet, 0.3048 }, { UnitsValue.Yards, 0.9144 }, { UnitsValue.Miles, 1609.344 },
                { UnitsValue.Mils, 0.0000254 }, { UnitsValue.MicroInches, 0.0000000254 }, { UnitsValue.Undefined, 1 } };
            try
            {
                foreach (KeyValuePair<UnitsValue, double> unit in factors)
                {
                    FuzorMath.SetUnit(FuzorMath.ToUnits(unit.Key));
                    // A relative error check, so factors ranging from 1e-8 to 1609 are held to the
                    // same tolerance.
                    Assert.True(Math.Abs(FuzorMath.DOCUNIT2METER / unit.Value - 1) < 1e-12, unit.Key + ": " + FuzorMath.DOCUNIT2METER);
                }

                // A vertex goes out in metres with the drawing's Z up turned into Y up: (x, z, -y).
                FuzorMath.SetUnit(FuzorMath.ToUnits(UnitsValue.Feet));
                using (MemoryStream stream = new MemoryStream())
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    new VertexUVF32(10, 20, 5, 0, 0, 1, 0, 0, 0, 0).SerializeTo(writer);
                    BinaryReader reader = new BinaryReader(new MemoryStream(stream.ToArray()));
                    // In feet: x 10 → 3.048, z 5 → 1.524 as Y, and y 20 → -6.096 as Z, written as
                    // three floats.
                    Assert.Equal(new[] { 3.048f, 1.524f, -6.096f }, new[] { reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle() });
                }
                // An area takes the factor squared and a volume cubed: 100 ft² is 9.290 m², 1000 ft³
                // is 28.317 m³.
                Assert.Equal(new[] { "9.290m²", "28.317m³" }, new[] { FuzorMath.GetAreaString(100), FuzorMath.GetVolumeString(1000) });
            }
            finally
            {
                // The unit is static in FuzorMath, so it goes back to metres for the next test.
                FuzorMath.SetUnit(Units.Meters);
            }
        }
    }
}
