using System;
using System.IO;

namespace VelneTo
{
    /// <summary>
    /// 4x4 doubles, row-major, row-vector convention: a point p maps to p * M, so rows 0-2 are the
    /// images of the x, y and z axes and row 3 (m30, m31, m32) is the translation. A.Multiply(B)
    /// applies A first, then B. A value type: copies are independent.
    /// </summary>
    public struct Matrix
    {
        public double m00, m01, m02, m03;
        public double m10, m11, m12, m13;
        public double m20, m21, m22, m23;
        public double m30, m31, m32, m33;

        public Matrix(double m00, double m01, double m02, double m03,
                      double m10, double m11, double m12, double m13,
                      double m20, double m21, double m22, double m23,
                      double m30, double m31, double m32, double m33)
        {
            this.m00 = m00; this.m01 = m01; this.m02 = m02; this.m03 = m03;
            this.m10 = m10; this.m11 = m11; this.m12 = m12; this.m13 = m13;
            this.m20 = m20; this.m21 = m21; this.m22 = m22; this.m23 = m23;
            this.m30 = m30; this.m31 = m31; this.m32 = m32; this.m33 = m33;
        }

        public static Matrix Identity
        {
            get
            {
                return new Matrix(1, 0, 0, 0,
                                  0, 1, 0, 0,
                                  0, 0, 1, 0,
                                  0, 0, 0, 1);
            }
        }

        /// <summary>
        /// Row 0: the image of the x axis.
        /// </summary>
        public Vector XAxis
        {
            get { return new Vector(m00, m01, m02, m03); }
        }

        public Vector YAxis
        {
            get { return new Vector(m10, m11, m12, m13); }
        }

        public Vector ZAxis
        {
            get { return new Vector(m20, m21, m22, m23); }
        }

        /// <summary>
        /// Determinant of the 3x3 matrix given row by row.
        /// </summary>
        public static double Determinant(double a00, double a01, double a02,
                                         double a10, double a11, double a12,
                                         double a20, double a21, double a22)
        {
            return a00 * (a11 * a22 - a12 * a21)
                 - a01 * (a10 * a22 - a12 * a20)
                 + a02 * (a10 * a21 - a11 * a20);
        }

        /// <summary>
        /// The general 4x4 inverse (adjugate over determinant). A singular matrix gives infinite or
        /// NaN elements.
        /// </summary>
        public Matrix Inverse
        {
            get
            {
                // 2x2 minors of the lower two rows (s) and of the upper two rows (c).
                double s0 = m20 * m31 - m21 * m30;
                double s1 = m20 * m32 - m22 * m30;
                double s2 = m20 * m33 - m23 * m30;
                double s3 = m21 * m32 - m22 * m31;
                double s4 = m21 * m33 - m23 * m31;
                double s5 = m22 * m33 - m23 * m32;

                double c0 = m00 * m11 - m01 * m10;
                double c1 = m00 * m12 - m02 * m10;
                double c2 = m00 * m13 - m03 * m10;
                double c3 = m01 * m12 - m02 * m11;
                double c4 = m01 * m13 - m03 * m11;
                double c5 = m02 * m13 - m03 * m12;

                double det = c0 * s5 - c1 * s4 + c2 * s3 + c3 * s2 - c4 * s1 + c5 * s0;
                double inv = 1.0 / det;

                return new Matrix(
                    ( m11 * s5 - m12 * s4 + m13 * s3) * inv,
                    (-m01 * s5 + m02 * s4 - m03 * s3) * inv,
                    ( m31 * c5 - m32 * c4 + m33 * c3) * inv,
                    (-m21 * c5 + m22 * c4 - m23 * c3) * inv,

                    (-m10 * s5 + m12 * s2 - m13 * s1) * inv,
                    ( m00 * s5 - m02 * s2 + m03 * s1) * inv,
                    (-m30 * c5 + m32 * c2 - m33 * c1) * inv,
                    ( m20 * c5 - m22 * c2 + m23 * c1) * inv,

                    ( m10 * s4 - m11 * s2 + m13 * s0) * inv,
                    (-m00 * s4 + m01 * s2 - m03 * s0) * inv,
                    ( m30 * c4 - m31 * c2 + m33 * c0) * inv,
                    (-m20 * c4 + m21 * c2 - m23 * c0) * inv,

                    (-m10 * s3 + m11 * s1 - m12 * s0) * inv,
                    ( m00 * s3 - m01 * s1 + m02 * s0) * inv,
                    (-m30 * c3 + m31 * c1 - m32 * c0) * inv,
                    ( m20 * c3 - m21 * c1 + m22 * c0) * inv);
            }
        }

        /// <summary>
        /// this * b: a point transformed by the result is transformed by this, then by b.
        /// </summary>
        public Matrix Multiply(Matrix b)
        {
            return new Matrix(
                m00 * b.m00 + m01 * b.m10 + m02 * b.m20 + m03 * b.m30,
                m00 * b.m01 + m01 * b.m11 + m02 * b.m21 + m03 * b.m31,
                m00 * b.m02 + m01 * b.m12 + m02 * b.m22 + m03 * b.m32,
                m00 * b.m03 + m01 * b.m13 + m02 * b.m23 + m03 * b.m33,

                m10 * b.m00 + m11 * b.m10 + m12 * b.m20 + m13 * b.m30,
                m10 * b.m01 + m11 * b.m11 + m12 * b.m21 + m13 * b.m31,
                m10 * b.m02 + m11 * b.m12 + m12 * b.m22 + m13 * b.m32,
                m10 * b.m03 + m11 * b.m13 + m12 * b.m23 + m13 * b.m33,

                m20 * b.m00 + m21 * b.m10 + m22 * b.m20 + m23 * b.m30,
                m20 * b.m01 + m21 * b.m11 + m22 * b.m21 + m23 * b.m31,
                m20 * b.m02 + m21 * b.m12 + m22 * b.m22 + m23 * b.m32,
                m20 * b.m03 + m21 * b.m13 + m22 * b.m23 + m23 * b.m33,

                m30 * b.m00 + m31 * b.m10 + m32 * b.m20 + m33 * b.m30,
                m30 * b.m01 + m31 * b.m11 + m32 * b.m21 + m33 * b.m31,
                m30 * b.m02 + m31 * b.m12 + m32 * b.m22 + m33 * b.m32,
                m30 * b.m03 + m31 * b.m13 + m32 * b.m23 + m33 * b.m33);
        }

        /// <summary>
        /// (v.x, v.y, v.z, 1) * this: the point moved by the full transform, translation included.
        /// </summary>
        public Vector MultiplyPosition(Vector v)
        {
            return new Vector(
                v.x * m00 + v.y * m10 + v.z * m20 + m30,
                v.x * m01 + v.y * m11 + v.z * m21 + m31,
                v.x * m02 + v.y * m12 + v.z * m22 + m32,
                v.x * m03 + v.y * m13 + v.z * m23 + m33);
        }

        /// <summary>
        /// (v.x, v.y, v.z, 0) * this: the direction turned and scaled, without the translation.
        /// </summary>
        public Vector MultiplyRotation(Vector v)
        {
            return new Vector(
                v.x * m00 + v.y * m10 + v.z * m20,
                v.x * m01 + v.y * m11 + v.z * m21,
                v.x * m02 + v.y * m12 + v.z * m22,
                v.x * m03 + v.y * m13 + v.z * m23);
        }

        /// <summary>
        /// The point (x, y, z) transformed in place, as MultiplyPosition(Vector).
        /// </summary>
        public void MultiplyPosition(ref double x, ref double y, ref double z)
        {
            double px = x, py = y, pz = z;
            x = px * m00 + py * m10 + pz * m20 + m30;
            y = px * m01 + py * m11 + pz * m21 + m31;
            z = px * m02 + py * m12 + pz * m22 + m32;
        }

        /// <summary>
        /// The direction (x, y, z) transformed in place, as MultiplyRotation(Vector). The result is
        /// not renormalised.
        /// </summary>
        public void MultiplyRotation(ref float x, ref float y, ref float z)
        {
            double dx = x, dy = y, dz = z;
            x = (float)(dx * m00 + dy * m10 + dz * m20);
            y = (float)(dx * m01 + dy * m11 + dz * m21);
            z = (float)(dx * m02 + dy * m12 + dz * m22);
        }

        /// <summary>
        /// Writes 16 x float64 in row order: m00 m01 m02 m03 m10 ... m33.
        /// </summary>
        public void SerializeTo(BinaryWriter writer)
        {
            writer.Write(m00); writer.Write(m01); writer.Write(m02); writer.Write(m03);
            writer.Write(m10); writer.Write(m11); writer.Write(m12); writer.Write(m13);
            writer.Write(m20); writer.Write(m21); writer.Write(m22); writer.Write(m23);
            writer.Write(m30); writer.Write(m31); writer.Write(m32); writer.Write(m33);
        }
    }
}
