// Stand-in for the host's geometry API (Autodesk.AutoCAD.Geometry) and its boundary representation
// (Autodesk.AutoCAD.BoundaryRepresentation): points, vectors, 4x4 matrices, sampled curves, and a Brep
// whose Mesh2d hands out the triangles of the entity's own faces.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point3d
    {
        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; private set; }
        public double Y { get; private set; }
        public double Z { get; private set; }

        public Vector3d GetVectorTo(Point3d p)
        {
            return new Vector3d(p.X - X, p.Y - Y, p.Z - Z);
        }

        /// <summary>
        /// m * p, the point as a column vector.
        /// </summary>
        public Point3d TransformBy(Matrix3d m)
        {
            double[] a = m.ToArray();
            return new Point3d(a[0] * X + a[1] * Y + a[2] * Z + a[3], a[4] * X + a[5] * Y + a[6] * Z + a[7], a[8] * X + a[9] * Y + a[10] * Z + a[11]);
        }
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z)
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
    /// Column-vector convention: ToArray is row-major with the translation in elements 3, 7 and 11;
    /// a.PreMultiplyBy(b) is b * a (a first, then b).
    /// </summary>
    public struct Matrix3d
    {
        private readonly double[] m_Data;

        public Matrix3d(double[] data)
        {
            m_Data = (double[])data.Clone();
        }

        public static Matrix3d Identity
        {
            get { return new Matrix3d(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 }); }
        }

        public static Matrix3d Displacement(Vector3d v)
        {
            return new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });
        }

        public double[] ToArray()
        {
            return m_Data == null ? Identity.ToArray() : (double[])m_Data.Clone();
        }

        public Matrix3d PreMultiplyBy(Matrix3d left)
        {
            return left * this;
        }

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            double[] x = a.ToArray();
            double[] y = b.ToArray();
            double[] r = new double[16];
            for (int i = 0; i < 16; i++)
            {
                for (int k = 0; k < 4; k++)
                {
                    r[i] += x[i / 4 * 4 + k] * y[k * 4 + i % 4];
                }
            }
            return new Matrix3d(r);
        }
    }

    public class Point3dCollection : IEnumerable<Point3d>
    {
        private readonly List<Point3d> m_Points = new List<Point3d>();

        public int Add(Point3d p)
        {
            m_Points.Add(p);
            return m_Points.Count - 1;
        }

        public IEnumerator<Point3d> GetEnumerator()
        {
            return m_Points.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class PointOnCurve3d
    {
        public PointOnCurve3d(Point3d point)
        {
            Point = point;
        }

        public Point3d Point { get; private set; }
    }

    public abstract class Curve3d
    {
        public abstract PointOnCurve3d[] GetSamplePoints(int numSample);
    }

    /// <summary>
    /// The polyline through the given points.
    /// </summary>
    public class PolylineCurve3d : Curve3d
    {
        private readonly List<Point3d> m_Points;

        public PolylineCurve3d(Point3dCollection points)
        {
            m_Points = new List<Point3d>(points);
        }

        /// <summary>
        /// numSample points from start to end, evenly spaced along the length.
        /// </summary>
        public override PointOnCurve3d[] GetSamplePoints(int numSample)
        {
            // The length along the polyline at each of its points.
            List<double> at = new List<double> { 0 };
            for (int i = 1; i < m_Points.Count; i++)
            {
                at.Add(at[i - 1] + m_Points[i - 1].GetVectorTo(m_Points[i]).Length);
            }
            PointOnCurve3d[] samples = new PointOnCurve3d[numSample];
            int segment = 1;
            for (int s = 0; s < numSample; s++)
            {
                double length = numSample > 1 ? at[at.Count - 1] * s / (numSample - 1) : 0;
                while (segment < m_Points.Count - 1 && length > at[segment])
                {
                    segment++;
                }
                double t = at[segment] > at[segment - 1] ? (length - at[segment - 1]) / (at[segment] - at[segment - 1]) : 0;
                Point3d a = m_Points[segment - 1];
                Vector3d d = a.GetVectorTo(m_Points[segment]);
                samples[s] = new PointOnCurve3d(new Point3d(a.X + d.X * t, a.Y + d.Y * t, a.Z + d.Z * t));
            }
            return samples;
        }
    }
}

namespace Autodesk.AutoCAD.BoundaryRepresentation
{
    using Autodesk.AutoCAD.Geometry;

    /// <summary>
    /// The entity's faces; an entity without faces cannot be represented and throws.
    /// </summary>
    public class Brep : IDisposable
    {
        internal readonly List<Point3d[]> m_Faces;

        public Brep(Entity entity)
        {
            if (entity == null || entity.m_Faces.Count == 0)
            {
                throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.NotApplicable);
            }
            m_Faces = entity.m_Faces;
        }

        /// <summary>
        /// There is nothing to release here. The library's Brep wraps native
        /// boundary-representation data, which Dispose frees.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class Mesh2dControl : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class Mesh2dFilter : IDisposable
    {
        internal readonly List<Brep> m_Breps = new List<Brep>();

        /// <summary>
        /// The control argument is ignored here, and Mesh2dControl holds no settings: each face
        /// always becomes a fixed fan of triangles. The library's mesher instead refines its
        /// elements to the limits set on the Mesh2dControl.
        /// </summary>
        public void Insert(Brep brep, Mesh2dControl control)
        {
            m_Breps.Add(brep);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Each face of every inserted Brep, as a fan of triangles from its first corner, in face order.
    /// </summary>
    public class Mesh2d : IDisposable
    {
        private readonly List<Element2d> m_Elements = new List<Element2d>();

        public Mesh2d(Mesh2dFilter filter)
        {
            foreach (Brep brep in filter.m_Breps)
            {
                foreach (Point3d[] face in brep.m_Faces)
                {
                    for (int i = 1; i + 1 < face.Length; i++)
                    {
                        m_Elements.Add(new Element2d(face[0], face[i], face[i + 1]));
                    }
                }
            }
        }

        public Mesh2dElement2dCollection Element2ds
        {
            get { return new Mesh2dElement2dCollection(m_Elements); }
        }

        public void Dispose()
        {
        }
    }

    public class Mesh2dElement2dCollection
    {
        private readonly List<Element2d> m_Elements;

        internal Mesh2dElement2dCollection(List<Element2d> elements)
        {
            m_Elements = elements;
        }

        public Mesh2dElement2dEnumerator GetEnumerator()
        {
            return new Mesh2dElement2dEnumerator(m_Elements);
        }
    }

    public class Element2d : IDisposable
    {
        private readonly List<Node> m_Nodes = new List<Node>();

        internal Element2d(params Point3d[] points)
        {
            foreach (Point3d p in points)
            {
                m_Nodes.Add(new Node(p));
            }
        }

        public Element2dNodeCollection Nodes
        {
            get { return new Element2dNodeCollection(m_Nodes); }
        }

        public void Dispose()
        {
        }
    }

    public class Element2dNodeCollection
    {
        private readonly List<Node> m_Nodes;

        internal Element2dNodeCollection(List<Node> nodes)
        {
            m_Nodes = nodes;
        }

        public Element2dNodeEnumerator GetEnumerator()
        {
            return new Element2dNodeEnumerator(m_Nodes);
        }
    }

    public class Node : IDisposable
    {
        internal Node(Point3d point)
        {
            Point = point;
        }

        public Point3d Point { get; private set; }

        public void Dispose()
        {
        }
    }

    public class ListEnumerator<T> : IDisposable
    {
        private readonly List<T> m_Items;
        private int m_Index = -1;

        internal ListEnumerator(List<T> items)
        {
            m_Items = items;
        }

        public T Current
        {
            get { return m_Items[m_Index]; }
        }

        public bool MoveNext()
        {
            return ++m_Index < m_Items.Count;
        }

        public void Dispose()
        {
        }
    }

    public class Mesh2dElement2dEnumerator : ListEnumerator<Element2d>
    {
        internal Mesh2dElement2dEnumerator(List<Element2d> items) : base(items)
        {
        }
    }

    public class Element2dNodeEnumerator : ListEnumerator<Node>
    {
        internal Element2dNodeEnumerator(List<Node> items) : base(items)
        {
        }
    }
}
