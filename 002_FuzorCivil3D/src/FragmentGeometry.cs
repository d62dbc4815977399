using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;

namespace Fuzor_Civil3D
{
    /// <summary>
    /// The raw geometry of one fragment: m_Triangles holds 8 doubles a vertex (x, y, z, nx, ny, nz,
    /// u, v) as a flat triangle list, m_Lines 6 doubles a segment (start, end).
    /// </summary>
    public class FragmentGeometry : IDisposable
    {
        public List<double> m_Triangles = new List<double>();
        public List<double> m_Lines = new List<double>();

        /// <summary>
        /// Lets the fragment add its geometry. doubleSided adds each triangle again reversed with
        /// negated normals; without syncLines the lines are dropped.
        /// </summary>
        public FragmentGeometry(MaterialState frag, Document doc, bool doubleSided, bool syncLines)
        {
            frag.Process(this, doc);
            if (!syncLines)
            {
                m_Lines.Clear();
            }
            if (doubleSided)
            {
                int count = m_Triangles.Count;
                for (int i = 0; i < count; i += 24)
                {
                    foreach (int corner in new[] { 0, 2, 1 })
                    {
                        int v = i + corner * 8;
                        m_Triangles.AddRange(new double[] { m_Triangles[v], m_Triangles[v + 1], m_Triangles[v + 2], -m_Triangles[v + 3], -m_Triangles[v + 4], -m_Triangles[v + 5], m_Triangles[v + 6], m_Triangles[v + 7] });
                    }
                }
            }
        }

        public void Dispose()
        {
            m_Triangles.Clear();
            m_Lines.Clear();
        }
    }
}
