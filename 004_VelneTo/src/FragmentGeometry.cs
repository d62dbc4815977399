using System;
using System.Collections.Generic;
using Autodesk.Navisworks.Api.Interop.ComApi;

namespace VelneTo
{
    public partial class FragmentGeometry
    {
        /// <summary>
        /// Reads every fragment of the node from the host. All output is in the first fragment's
        /// local space (the others go through L2W(f) · L2W(f0)^-1, row vectors):
        /// m_Triangles 8 doubles a vertex (x, y, z, nx, ny, nz, u, v) as a flat triangle list, each
        /// triangle also reversed with negated normals when double-sided; m_Lines 6 doubles a
        /// segment when syncLines; m_Points 3 doubles a point when syncPoints (otherwise null).
        /// </summary>
        public FragmentGeometry(nwEVertexProperty vertexProperties, DocumentNode node, bool bDoubleSided, bool bSyncLines, bool bSyncPoints)
        {
            PrimitiveCollector collector = new PrimitiveCollector(bDoubleSided);
            List<FragmentInfo> fragments = node.GetFragments();
            Matrix firstWorldToLocal = fragments.Count > 0 ? ToMatrix(fragments[0].mLocalToWorld).Inverse : Matrix.Identity;
            for (int i = 0; i < fragments.Count; i++)
            {
                collector.SetTransform(i == 0 ? (Matrix?)null : ToMatrix(fragments[i].mLocalToWorld).Multiply(firstWorldToLocal));
                fragments[i].GetFragment().GenerateSimplePrimitives(vertexProperties, collector);
            }
            this.m_Triangles = collector.m_Triangles.ToArray();
            this.m_Lines = bSyncLines ? collector.m_Lines.ToArray() : null;
            this.m_Points = bSyncPoints ? collector.m_Points.ToArray() : null;
        }

        /// <summary>
        /// The host's 16 values in row order.
        /// </summary>
        private static Matrix ToMatrix(double[] m)
        {
            return new Matrix(m[0], m[1], m[2], m[3], m[4], m[5], m[6], m[7], m[8], m[9], m[10], m[11], m[12], m[13], m[14], m[15]);
        }

        private class PrimitiveCollector : InwSimplePrimitivesCB
        {
            public List<double> m_Triangles = new List<double>();
            public List<double> m_Lines = new List<double>();
            public List<double> m_Points = new List<double>();
            private readonly bool m_bDoubleSided;
            private Matrix? m_Transform = null;
            private Matrix m_NormalTransform;

            public PrimitiveCollector(bool bDoubleSided)
            {
                this.m_bDoubleSided = bDoubleSided;
            }

            /// <summary>
            /// Null for none. Normals use the inverse transpose of the upper 3x3.
            /// </summary>
            public void SetTransform(Matrix? transform)
            {
                this.m_Transform = transform;
                this.m_NormalTransform = transform == null ? Matrix.Identity : transform.Value.Inverse;
            }

            public void Triangle(InwSimpleVertex v1, InwSimpleVertex v2, InwSimpleVertex v3)
            {
                double[][] vertices = { this.ReadVertex(v1), this.ReadVertex(v2), this.ReadVertex(v3) };
                for (int i = 0; i < 3; i++)
                {
                    this.m_Triangles.AddRange(vertices[i]);
                }
                if (this.m_bDoubleSided)
                {
                    foreach (int i in new int[] { 0, 2, 1 })
                    {
                        double[] v = vertices[i];
                        this.m_Triangles.AddRange(new double[] { v[0], v[1], v[2], -v[3], -v[4], -v[5], v[6], v[7] });
                    }
                }
            }

            public void Line(InwSimpleVertex v1, InwSimpleVertex v2)
            {
                this.m_Lines.AddRange(this.ReadPosition(v1));
                this.m_Lines.AddRange(this.ReadPosition(v2));
            }

            public void Point(InwSimpleVertex v1)
            {
                this.m_Points.AddRange(this.ReadPosition(v1));
            }

            public void SnapPoint(InwSimpleVertex v1)
            {
            }

            private double[] ReadPosition(InwSimpleVertex vertex)
            {
                double[] p = ReadArray(vertex.coord, 3);
                if (this.m_Transform != null)
                {
                    this.m_Transform.Value.MultiplyPosition(ref p[0], ref p[1], ref p[2]);
                }
                return p;
            }

            /// <summary>
            /// Position, normal (0 when not given) and texture coordinate (0 when not given).
            /// </summary>
            private double[] ReadVertex(InwSimpleVertex vertex)
            {
                double[] p = this.ReadPosition(vertex);
                double[] n = ReadArray(vertex.normal, 3);
                double[] uv = ReadArray(vertex.tex_coord, 2);
                if (this.m_Transform != null)
                {
                    Matrix inv = this.m_NormalTransform;
                    double[] t =
                    {
                        n[0] * inv.m00 + n[1] * inv.m01 + n[2] * inv.m02,
                        n[0] * inv.m10 + n[1] * inv.m11 + n[2] * inv.m12,
                        n[0] * inv.m20 + n[1] * inv.m21 + n[2] * inv.m22
                    };
                    double length = Math.Sqrt(t[0] * t[0] + t[1] * t[1] + t[2] * t[2]);
                    n = length > 0 ? new double[] { t[0] / length, t[1] / length, t[2] / length } : t;
                }
                return new double[] { p[0], p[1], p[2], n[0], n[1], n[2], uv[0], uv[1] };
            }

            /// <summary>
            /// Reads a host array whatever its lower bound; a missing array reads as zeros.
            /// </summary>
            private static double[] ReadArray(object value, int count)
            {
                double[] result = new double[count];
                Array array = value as Array;
                if (array != null)
                {
                    int lower = array.GetLowerBound(0);
                    for (int i = 0; i < count && i < array.Length; i++)
                    {
                        result[i] = Convert.ToDouble(array.GetValue(lower + i));
                    }
                }
                return result;
            }
        }
    }
}
