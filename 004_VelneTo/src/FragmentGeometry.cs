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
            double[] firstWorldToLocal = fragments.Count > 0 ? Invert(fragments[0].mLocalToWorld) : null;
            for (int i = 0; i < fragments.Count; i++)
            {
                collector.SetTransform(i == 0 ? null : Multiply(fragments[i].mLocalToWorld, firstWorldToLocal));
                fragments[i].GetFragment().GenerateSimplePrimitives(vertexProperties, collector);
            }
            this.m_Triangles = collector.m_Triangles.ToArray();
            this.m_Lines = bSyncLines ? collector.m_Lines.ToArray() : null;
            this.m_Points = bSyncPoints ? collector.m_Points.ToArray() : null;
        }

        private static double[] Multiply(double[] a, double[] b)
        {
            double[] r = new double[16];
            for (int row = 0; row < 4; row++)
            {
                for (int col = 0; col < 4; col++)
                {
                    for (int k = 0; k < 4; k++)
                    {
                        r[row * 4 + col] += a[row * 4 + k] * b[k * 4 + col];
                    }
                }
            }
            return r;
        }

        /// <summary>
        /// General 4x4 inverse by Gauss-Jordan elimination with partial pivoting.
        /// </summary>
        private static double[] Invert(double[] m)
        {
            double[] a = (double[])m.Clone();
            double[] r = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
            for (int col = 0; col < 4; col++)
            {
                int pivot = col;
                for (int row = col + 1; row < 4; row++)
                {
                    if (Math.Abs(a[row * 4 + col]) > Math.Abs(a[pivot * 4 + col]))
                    {
                        pivot = row;
                    }
                }
                for (int k = 0; k < 4; k++)
                {
                    double t = a[col * 4 + k]; a[col * 4 + k] = a[pivot * 4 + k]; a[pivot * 4 + k] = t;
                    t = r[col * 4 + k]; r[col * 4 + k] = r[pivot * 4 + k]; r[pivot * 4 + k] = t;
                }
                double scale = 1.0 / a[col * 4 + col];
                for (int k = 0; k < 4; k++)
                {
                    a[col * 4 + k] *= scale;
                    r[col * 4 + k] *= scale;
                }
                for (int row = 0; row < 4; row++)
                {
                    double factor = a[row * 4 + col];
                    if (row == col || factor == 0)
                    {
                        continue;
                    }
                    for (int k = 0; k < 4; k++)
                    {
                        a[row * 4 + k] -= factor * a[col * 4 + k];
                        r[row * 4 + k] -= factor * r[col * 4 + k];
                    }
                }
            }
            return r;
        }

        private class PrimitiveCollector : InwSimplePrimitivesCB
        {
            public List<double> m_Triangles = new List<double>();
            public List<double> m_Lines = new List<double>();
            public List<double> m_Points = new List<double>();
            private readonly bool m_bDoubleSided;
            private double[] m_Transform = null;
            private double[] m_NormalTransform = null;

            public PrimitiveCollector(bool bDoubleSided)
            {
                this.m_bDoubleSided = bDoubleSided;
            }

            /// <summary>
            /// Null for none. Normals use the inverse transpose of the upper 3x3.
            /// </summary>
            public void SetTransform(double[] transform)
            {
                this.m_Transform = transform;
                this.m_NormalTransform = transform == null ? null : Invert(transform);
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
                double[] m = this.m_Transform;
                if (m == null)
                {
                    return p;
                }
                return new double[]
                {
                    p[0] * m[0] + p[1] * m[4] + p[2] * m[8] + m[12],
                    p[0] * m[1] + p[1] * m[5] + p[2] * m[9] + m[13],
                    p[0] * m[2] + p[1] * m[6] + p[2] * m[10] + m[14]
                };
            }

            /// <summary>
            /// Position, normal (0 when not given) and texture coordinate (0 when not given).
            /// </summary>
            private double[] ReadVertex(InwSimpleVertex vertex)
            {
                double[] p = this.ReadPosition(vertex);
                double[] n = ReadArray(vertex.normal, 3);
                double[] uv = ReadArray(vertex.tex_coord, 2);
                double[] inv = this.m_NormalTransform;
                if (inv != null)
                {
                    double[] t = new double[3];
                    for (int j = 0; j < 3; j++)
                    {
                        t[j] = n[0] * inv[j * 4] + n[1] * inv[j * 4 + 1] + n[2] * inv[j * 4 + 2];
                    }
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
