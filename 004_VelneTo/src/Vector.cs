using System;
using System.IO;

namespace VelneTo
{
    /// <summary>
    /// Four doubles: a point when w is 1, a direction when w is 0. Length, Dot, Cross and
    /// Normalize use x, y and z only; Add, Subtract and Scale work on all four components, so a
    /// point minus a point is a direction. A value type: copies are independent.
    /// </summary>
    public struct Vector
    {
        public double x;
        public double y;
        public double z;
        public double w;

        public Vector(double x, double y, double z, double w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public double Length
        {
            get { return Math.Sqrt(x * x + y * y + z * z); }
        }

        public static double Dot(Vector a, Vector b)
        {
            return a.x * b.x + a.y * b.y + a.z * b.z;
        }

        /// <summary>
        /// a × b of the x, y, z parts; w is 0.
        /// </summary>
        public static Vector Cross(Vector a, Vector b)
        {
            return new Vector(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x, 0.0);
        }

        /// <summary>
        /// Scales x, y, z to length 1 and keeps w. A zero-length vector gives NaN components.
        /// </summary>
        public static Vector Normalize(Vector v)
        {
            double length = v.Length;
            return new Vector(v.x / length, v.y / length, v.z / length, v.w);
        }

        public static Vector Add(Vector a, Vector b)
        {
            return new Vector(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w);
        }

        public static Vector Subtract(Vector a, Vector b)
        {
            return new Vector(a.x - b.x, a.y - b.y, a.z - b.z, a.w - b.w);
        }

        public static Vector Scale(Vector v, double s)
        {
            return new Vector(v.x * s, v.y * s, v.z * s, v.w * s);
        }

        /// <summary>
        /// Copies source into target.
        /// </summary>
        public static void Set(ref Vector target, Vector source)
        {
            target.x = source.x;
            target.y = source.y;
            target.z = source.z;
            target.w = source.w;
        }

        /// <summary>
        /// Writes 4 x float64: x, y, z, w.
        /// </summary>
        public void SerializeTo(BinaryWriter writer)
        {
            writer.Write(x);
            writer.Write(y);
            writer.Write(z);
            writer.Write(w);
        }
    }
}
