/*
 * Provides small float value types for geometry: a four-component vector built from Revit XYZ, a
 * UV pair built from Revit UV, and a 4x4 matrix. Most vector math uses X, Y and Z only, and each
 * operator either keeps, adds or subtracts W. The matrix follows a row-vector convention: its rows
 * hold right, up, forward and translation. Multiplying a vector sums those rows weighted by X, Y,
 * Z and W, so W 1 picks up the translation and W 0 does not.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;

namespace Fuzor
{
    public struct Vector4fv
    {
        /// <summary>
        /// Starting corners for an empty bounding box, as used by FaceInfo.Reset: any finite point
        /// lies below MaxValue and above MinValue on every axis.
        /// </summary>
        public static Vector4fv MaxValue = new Vector4fv(float.MaxValue, float.MaxValue, float.MaxValue, 1f);

        public static Vector4fv MinValue = new Vector4fv(float.MinValue, float.MinValue, float.MinValue, 1f);

        public float X;
        public float Y;
        public float Z;
        public float W;

        /// <summary>
        /// Revit's double coordinates are narrowed to float, keeping about seven significant
        /// digits.
        /// </summary>
        public Vector4fv(XYZ xyz, float fW)
        {
            X = (float)xyz.X;
            Y = (float)xyz.Y;
            Z = (float)xyz.Z;
            W = fW;
        }
        /// <summary>
        /// W is 0 here, as in the three-float overload, so under matrix multiplication the result
        /// is not translated.
        /// </summary>
        public Vector4fv(XYZ xyz)
        {
            X = (float)xyz.X;
            Y = (float)xyz.Y;
            Z = (float)xyz.Z;
            W = 0f;
        }
        public Vector4fv(float x, float y, float z, float w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }
        public Vector4fv(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
            W = 0f;
        }

        // Operators
        public static Vector4fv operator +(Vector4fv lhs, Vector4fv rhs)
        {
            // W is added as well, so a point (W 1) plus a direction (W 0) stays W 1, while two
            // points give W 2.
            Vector4fv retVal = new Vector4fv();
            retVal.X = lhs.X + rhs.X;
            retVal.Y = lhs.Y + rhs.Y;
            retVal.Z = lhs.Z + rhs.Z;
            retVal.W = lhs.W + rhs.W;

            return retVal;
        }

        public static Vector4fv operator -(Vector4fv lhs)
        {
            Vector4fv retVal = new Vector4fv();

            retVal.X = -lhs.X;
            retVal.Y = -lhs.Y;
            retVal.Z = -lhs.Z;
            // Only X, Y and Z are negated; W is kept as it was.
            retVal.W = lhs.W;

            return retVal;
        }

        public static Vector4fv operator -(Vector4fv lhs, Vector4fv rhs)
        {
            Vector4fv retVal = new Vector4fv();

            retVal.X = lhs.X - rhs.X;
            retVal.Y = lhs.Y - rhs.Y;
            retVal.Z = lhs.Z - rhs.Z;
            // Subtracting W means point minus point gives W 0.
            retVal.W = lhs.W - rhs.W;

            return retVal;
        }

        /// <summary>
        /// Cross product lhs × rhs, returned normalised with W 0. Example: (1,0,0) &amp; (0,1,0)
        /// gives (0,0,1). Parallel or zero inputs give the zero vector, because GetNormal returns
        /// it for near-zero length.
        /// </summary>
        public static Vector4fv operator &(Vector4fv lhs, Vector4fv rhs)
        {
            Vector4fv temp = lhs;
            Vector4fv retVal = new Vector4fv();
            retVal.X = (rhs.Z * temp.Y) - (rhs.Y * temp.Z);
            retVal.Y = (rhs.X * temp.Z) - (rhs.Z * temp.X);
            retVal.Z = (rhs.Y * temp.X) - (rhs.X * temp.Y);
            retVal.W = 0f;
            return retVal.GetNormal();
        }

        public static Vector4fv operator *(float f, Vector4fv v)
        {
            Vector4fv retVal = new Vector4fv();

            retVal.X = v.X * f;
            retVal.Y = v.Y * f;
            retVal.Z = v.Z * f;
            // Scaling leaves W alone, so a point scaled by 2 keeps W 1.
            retVal.W = v.W;

            return retVal;

        }
        public static Vector4fv operator *(Vector4fv v, float f)
        {
            return f * v;
        }

        public static float operator *(Vector4fv lhs, Vector4fv rhs)
        {
            float retVal = 0f;

            // Dot product over X, Y and Z; W is ignored.
            retVal = (lhs.Y * rhs.Y) + (lhs.X * rhs.X) + (lhs.Z * rhs.Z);

            return retVal;
        }
        public static bool operator !=(Vector4fv lhs, Vector4fv rhs)
        {
            return !isEqual(ref lhs, ref rhs);
        }

        public static bool operator ==(Vector4fv lhs, Vector4fv rhs)
        {
            return isEqual(ref lhs, ref rhs);
        }

        public static float operator ~(Vector4fv lhs)
        {
            return lhs.GetLength();
        }

        public static Vector4fv operator /(Vector4fv v, float f)
        {
            Vector4fv retVal = new Vector4fv();

            // A divisor of 0 follows IEEE float rules and gives infinities or NaN rather than
            // throwing.
            retVal.X = v.X / f;
            retVal.Y = v.Y / f;
            retVal.Z = v.Z / f;
            retVal.W = v.W;

            return retVal;
        }




        // 3d vector functions
        public Vector4fv GetNormal()
        {
            float fLength;
            Vector4fv retVal = new Vector4fv(0f, 0f, 0f, 0f);

            fLength = GetLength();

            // Lengths below float.Epsilon, the smallest positive float, return the zero vector
            // instead of dividing. W of the result is always 0.
            if (fLength < float.Epsilon)
            {
                return retVal;
            }

            retVal.X = X / fLength;
            retVal.Y = Y / fLength;
            retVal.Z = Z / fLength;

            return retVal;
        }

        public static float GetAngleOf2Vectors(ref Vector4fv lhs, ref Vector4fv rhs, bool acuteAngleDesired)
        {
            // safe dot product guarantee bounded by [-1.0f, 1.0f]
            float fDotProduct;
            Vector4fv temp;

            // Both inputs are normalised so the dot product is the cosine. A zero input gives a
            // zero normal, a dot of 0 and an angle of pi/2.
            Vector4fv rhsNormal = rhs.GetNormal();
            temp = lhs.GetNormal();

            fDotProduct = (temp * rhsNormal);

            // Rounding can push the cosine slightly past ±1, where Math.Acos would return NaN.
            if (fDotProduct < -1.0f)
            {
                fDotProduct = -1.0f;
            }
            else if (fDotProduct > 1.0f)
            {
                fDotProduct = 1.0f;
            }

            float fAngle = (float)Math.Acos(fDotProduct);

            // Folds an obtuse angle onto its supplement, e.g. 2.09 rad (120°) becomes 1.05 rad
            // (60°), so opposite directions count as parallel.
            if (acuteAngleDesired)
            {
                if (fAngle > (float)Math.PI / 2.0f)
                {
                    fAngle = (float)Math.PI - fAngle;
                }
            }
            return fAngle;
        }

        public float GetLength()
        {
            // Length of X, Y and Z only; W never contributes.
            return (float)Math.Sqrt(X * X + Y * Y + Z * Z);
        }

        public static bool isEqual(ref Vector4fv lhs, ref Vector4fv rhs)
        {
            // The tolerance is float.Epsilon, so components must differ by less than the smallest
            // positive float to match. W is ignored, so a point and a direction with the same X, Y
            // and Z compare equal.
            if (Math.Abs(lhs.X - rhs.X) < float.Epsilon && Math.Abs(lhs.Y - rhs.Y) < float.Epsilon && Math.Abs(lhs.Z - rhs.Z) < float.Epsilon)
                return true;

            return false;
        }
        // Min/Max functions


        public Vector4fv Min(ref Vector4fv o)
        {
            // Component-wise minimum including W, so the result's W is the smaller of the two.
            Vector4fv retVal = new Vector4fv();

            retVal.X = Math.Min(X, o.X);
            retVal.Y = Math.Min(Y, o.Y);
            retVal.Z = Math.Min(Z, o.Z);
            retVal.W = Math.Min(W, o.W);

            return retVal;
        }

        public Vector4fv Max(ref Vector4fv o)
        {
            // Component-wise maximum including W, mirroring Min.
            Vector4fv retVal = new Vector4fv();

            retVal.X = Math.Max(X, o.X);
            retVal.Y = Math.Max(Y, o.Y);
            retVal.Z = Math.Max(Z, o.Z);
            retVal.W = Math.Max(W, o.W);

            return retVal;
        }

    };



    public struct UVv
    {
        public UVv(UV uv)
        {
            U = (float)uv.U;
            V = (float)uv.V;
        }

        public UVv(float u, float v)
        {
            U = u;
            V = v;
        }
        public float U;
        public float V;

        public static UVv operator +(UVv lhs, UVv rhs)
        {
            UVv retVal = new UVv();
            retVal.U = lhs.U + rhs.U;
            retVal.V = lhs.V + rhs.V;
            return retVal;
        }

        public static UVv operator *(float f, UVv v)
        {
            UVv retVal = new UVv();

            retVal.U = v.U * f;
            retVal.V = v.V * f;

            return retVal;

        }
        public static UVv operator *(UVv v, float f)
        {
            return f * v;
        }


    };



    public struct Matrix4x4v
    {
        /// <summary>
        /// Rows are the unit axes, and the translation row is (0,0,0,1).
        /// </summary>
        public static Matrix4x4v Identity = new Matrix4x4v(1f,0f,0f,0f,0f,1f,0f,0f,0f,0f,1f,0f,0f,0f,0f,1f);
        public float m00, m01, m02, m03;
        public float m10, m11, m12, m13;
        public float m20, m21, m22, m23;
        public float m30, m31, m32, m33;

        /// <summary>
        /// The fourth column is fixed at 0, 0, 0, 1, so only the translation row carries offset.
        /// </summary>
        public Matrix4x4v(ref Vector4fv vRight, ref Vector4fv vUp, ref Vector4fv vFwd, ref Vector4fv vTrans)
        {
            // first row
            this.m00 = vRight.X;
            this.m01 = vRight.Y;
            this.m02 = vRight.Z;
            this.m03 = 0f;

            // second row
            this.m10 = vUp.X;
            this.m11 = vUp.Y;
            this.m12 = vUp.Z;
            this.m13 = 0f;

            // third row
            this.m20 = vFwd.X;
            this.m21 = vFwd.Y;
            this.m22 = vFwd.Z;
            this.m23 = 0f;

            // fourth row
            this.m30 = vTrans.X;
            this.m31 = vTrans.Y;
            this.m32 = vTrans.Z;
            this.m33 = 1f;
        }

        public Matrix4x4v(float m00, float m01, float m02, float m03, float m10, float m11, float m12, float m13, float m20, float m21, float m22, float m23, float m30, float m31, float m32, float m33)
        {
            this.m00 = m00;
            this.m01 = m01;
            this.m02 = m02;
            this.m03 = m03;
            this.m10 = m10;
            this.m11 = m11;
            this.m12 = m12;
            this.m13 = m13;
            this.m20 = m20;
            this.m21 = m21;
            this.m22 = m22;
            this.m23 = m23;
            this.m30 = m30;
            this.m31 = m31;
            this.m32 = m32;
            this.m33 = m33;
        }

        public static Vector4fv operator *(Matrix4x4v m, Vector4fv v)
        {
            float x = v.X;
            float y = v.Y;
            float z = v.Z;
            float w = v.W;

            // Row vector times matrix: result = x·row0 + y·row1 + z·row2 + w·row3. Example: the
            // identity rows with translation (5,0,0) map point (1,2,3,1) to (6,2,3,1), but map
            // direction (1,2,3,0) to (1,2,3,0).
            return new Vector4fv(
                          m.m00 * x + m.m10 * y + m.m20 * z + m.m30 * w,
                          m.m01 * x + m.m11 * y + m.m21 * z + m.m31 * w,
                          m.m02 * x + m.m12 * y + m.m22 * z + m.m32 * w,
                          m.m03 * x + m.m13 * y + m.m23 * z + m.m33 * w);
        }

        public static Matrix4x4v operator *(Matrix4x4v m1, Matrix4x4v m2)
        {
            // Standard product m1·m2. Because vectors multiply as rows, (m1 * m2) * v equals
            // applying m1 first and then m2.
            Matrix4x4v rm = new Matrix4x4v();

            rm.m00 = (m1.m00 * m2.m00) + (m1.m01 * m2.m10) + (m1.m02 * m2.m20) + (m1.m03 * m2.m30);
            rm.m01 = (m1.m00 * m2.m01) + (m1.m01 * m2.m11) + (m1.m02 * m2.m21) + (m1.m03 * m2.m31);
            rm.m02 = (m1.m00 * m2.m02) + (m1.m01 * m2.m12) + (m1.m02 * m2.m22) + (m1.m03 * m2.m32);
            rm.m03 = (m1.m00 * m2.m03) + (m1.m01 * m2.m13) + (m1.m02 * m2.m23) + (m1.m03 * m2.m33);

            rm.m10 = (m1.m10 * m2.m00) + (m1.m11 * m2.m10) + (m1.m12 * m2.m20) + (m1.m13 * m2.m30);
            rm.m11 = (m1.m10 * m2.m01) + (m1.m11 * m2.m11) + (m1.m12 * m2.m21) + (m1.m13 * m2.m31);
            rm.m12 = (m1.m10 * m2.m02) + (m1.m11 * m2.m12) + (m1.m12 * m2.m22) + (m1.m13 * m2.m32);
            rm.m13 = (m1.m10 * m2.m03) + (m1.m11 * m2.m13) + (m1.m12 * m2.m23) + (m1.m13 * m2.m33);

            rm.m20 = (m1.m20 * m2.m00) + (m1.m21 * m2.m10) + (m1.m22 * m2.m20) + (m1.m23 * m2.m30);
            rm.m21 = (m1.m20 * m2.m01) + (m1.m21 * m2.m11) + (m1.m22 * m2.m21) + (m1.m23 * m2.m31);
            rm.m22 = (m1.m20 * m2.m02) + (m1.m21 * m2.m12) + (m1.m22 * m2.m22) + (m1.m23 * m2.m32);
            rm.m23 = (m1.m20 * m2.m03) + (m1.m21 * m2.m13) + (m1.m22 * m2.m23) + (m1.m23 * m2.m33);

            rm.m30 = (m1.m30 * m2.m00) + (m1.m31 * m2.m10) + (m1.m32 * m2.m20) + (m1.m33 * m2.m30);
            rm.m31 = (m1.m30 * m2.m01) + (m1.m31 * m2.m11) + (m1.m32 * m2.m21) + (m1.m33 * m2.m31);
            rm.m32 = (m1.m30 * m2.m02) + (m1.m31 * m2.m12) + (m1.m32 * m2.m22) + (m1.m33 * m2.m32);
            rm.m33 = (m1.m30 * m2.m03) + (m1.m31 * m2.m13) + (m1.m32 * m2.m23) + (m1.m33 * m2.m33);

            return rm;
        }
        // right vector = first row
        public Vector4fv Right()
        {
            // Returns the row including its fourth entry, which is 0 for matrices built from the
            // four-vector constructor.
            Vector4fv right = new Vector4fv(m00, m01, m02, m03);
            return right;
        }


        // up vector = second row
        public Vector4fv Up()
        {
            Vector4fv up = new Vector4fv(m10, m11, m12, m13);
            return up;
        }
        // fwd vector = third row
        public Vector4fv Fwd()
        {
            Vector4fv fwd = new Vector4fv(m20, m21, m22, m23);
            return fwd;
        }
        // trans vector = fourth row
        public Vector4fv Trans()
        {
            // The fourth entry is m33, which is 1 for the vector-built constructor and for
            // Identity.
            Vector4fv trans = new Vector4fv(m30, m31, m32, m33);
            return trans;

        }

        
    }
};
