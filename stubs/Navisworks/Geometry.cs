// Stand-in for the host's API (Autodesk.Navisworks.Api geometry values): points, vectors, rotations,
// transforms and boxes with the members the plug-in and the document tree use. Boxes are computed from
// their corners; an empty box has no extent.
using System;

namespace Autodesk.Navisworks.Api
{
    public class Point3D
    {
        public Point3D()
        {
        }

        public Point3D(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; private set; }
        public double Y { get; private set; }
        public double Z { get; private set; }

        public double this[int index]
        {
            get { return index == 0 ? X : index == 1 ? Y : Z; }
        }
    }

    public class Vector3D
    {
        public Vector3D(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; private set; }
        public double Y { get; private set; }
        public double Z { get; private set; }

        public double Length
        {
            get { return Math.Sqrt(X * X + Y * Y + Z * Z); }
        }
    }

    /// <summary>
    /// Normalised on construction.
    /// </summary>
    public class UnitVector3D
    {
        public UnitVector3D(double x, double y, double z)
        {
            double length = Math.Sqrt(x * x + y * y + z * z);
            X = x / length;
            Y = y / length;
            Z = z / length;
        }

        public double X { get; private set; }
        public double Y { get; private set; }
        public double Z { get; private set; }

        public static UnitVector3D UnitX { get { return new UnitVector3D(1, 0, 0); } }
        public static UnitVector3D UnitY { get { return new UnitVector3D(0, 1, 0); } }
        public static UnitVector3D UnitZ { get { return new UnitVector3D(0, 0, 1); } }
    }

    /// <summary>
    /// A quaternion: A, B, C are x, y, z and D is w.
    /// </summary>
    public class Rotation3D
    {
        public Rotation3D(UnitVector3D axis, double angle)
        {
            double s = Math.Sin(angle / 2);
            A = axis.X * s;
            B = axis.Y * s;
            C = axis.Z * s;
            D = Math.Cos(angle / 2);
        }

        public Rotation3D(double a, double b, double c, double d)
        {
            A = a;
            B = b;
            C = c;
            D = d;
        }

        public double A { get; private set; }
        public double B { get; private set; }
        public double C { get; private set; }
        public double D { get; private set; }
    }

    public class Transform3D
    {
        public Transform3D(Rotation3D rotation, Vector3D translation)
        {
            Rotation = rotation;
            Translation = translation;
        }

        public Rotation3D Rotation { get; private set; }
        public Vector3D Translation { get; private set; }

        /// <summary>
        /// 16 values, row-major, for row vectors (p' = p · M): the rotation transposed in the upper
        /// 3x3 and the translation in 12..14, the layout fragments use.
        /// </summary>
        internal double[] ToMatrix()
        {
            double x = Rotation.A, y = Rotation.B, z = Rotation.C, w = Rotation.D;
            double n = Math.Sqrt(x * x + y * y + z * z + w * w);
            x /= n; y /= n; z /= n; w /= n;
            return new double[]
            {
                1 - 2 * (y * y + z * z), 2 * (x * y + z * w),     2 * (x * z - y * w),     0,
                2 * (x * y - z * w),     1 - 2 * (x * x + z * z), 2 * (y * z + x * w),     0,
                2 * (x * z + y * w),     2 * (y * z - x * w),     1 - 2 * (x * x + y * y), 0,
                Translation.X,           Translation.Y,           Translation.Z,           1
            };
        }
    }

    /// <summary>
    /// Axis-aligned box. new BoundingBox3D() is empty; Extend returns a new box.
    /// </summary>
    public class BoundingBox3D
    {
        public BoundingBox3D()
        {
            IsEmpty = true;
            Min = new Point3D(0, 0, 0);
            Max = new Point3D(0, 0, 0);
        }

        public BoundingBox3D(Point3D min, Point3D max)
        {
            Min = min;
            Max = max;
        }

        public bool IsEmpty { get; private set; }
        public Point3D Min { get; private set; }
        public Point3D Max { get; private set; }

        public Point3D Center
        {
            get { return new Point3D((Min.X + Max.X) / 2, (Min.Y + Max.Y) / 2, (Min.Z + Max.Z) / 2); }
        }

        public Vector3D Size
        {
            get { return new Vector3D(Max.X - Min.X, Max.Y - Min.Y, Max.Z - Min.Z); }
        }

        public double SurfaceArea
        {
            get
            {
                Vector3D s = Size;
                return 2 * (s.X * s.Y + s.Y * s.Z + s.Z * s.X);
            }
        }

        public bool HasSurfaceArea
        {
            get { return !IsEmpty && SurfaceArea > 0; }
        }

        public double Volume
        {
            get
            {
                Vector3D s = Size;
                return s.X * s.Y * s.Z;
            }
        }

        public bool Intersects(BoundingBox3D other)
        {
            return !IsEmpty && !other.IsEmpty
                && Min.X <= other.Max.X && other.Min.X <= Max.X
                && Min.Y <= other.Max.Y && other.Min.Y <= Max.Y
                && Min.Z <= other.Max.Z && other.Min.Z <= Max.Z;
        }

        public BoundingBox3D Extend(BoundingBox3D other)
        {
            if (other.IsEmpty)
            {
                return this;
            }
            if (IsEmpty)
            {
                return other;
            }
            return new BoundingBox3D(
                new Point3D(Math.Min(Min.X, other.Min.X), Math.Min(Min.Y, other.Min.Y), Math.Min(Min.Z, other.Min.Z)),
                new Point3D(Math.Max(Max.X, other.Max.X), Math.Max(Max.Y, other.Max.Y), Math.Max(Max.Z, other.Max.Z)));
        }
    }
}
