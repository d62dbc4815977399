/*
 * Defines the abstract pair used to export geometry. A GeometryNode owns a list of MaterialState
 * fragments, and each fragment wraps one source object and reports its color, transparency,
 * material and style. Build walks the fragments, resolves each one's style name and unions their
 * extents into the node's bounding box. Process on a fragment writes its geometry into a
 * FragmentGeometry, and LocalToWorld turns the node's offset transform into the exporter's Matrix
 * type.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using VelneTo;

namespace Fuzor_Civil3D
{
    public abstract class MaterialState
    {
        public StyleFzProp m_MatStyleProps = new StyleFzProp();
        public bool m_bHasLines;
        public bool m_bHasPoints;
        public bool m_bHasTriangles;
        protected string m_sStyleName = "";
        public abstract Autodesk.AutoCAD.Colors.Color Color { get; }
        public abstract bool GetTransparency(ref Transparency a_trans);
        public abstract ObjectId StyleId { get; }
        public abstract string MaterialName { get; }
        public abstract ObjectId MaterialId { get; }
        public abstract ObjectId FaceStyleId { get; }
        public abstract string StyleName { get; set; }
        public abstract Extents3d GeometricExtents { get; }

        /// <summary>
        /// Uses StyleId first and falls back to FaceStyleId when it is null. When both are null,
        /// the style props and the name are left untouched.
        /// </summary>
        public virtual void GenerateStyleName()
        {
            var styleId = StyleId;
            if (styleId.IsNull)
                styleId = FaceStyleId;
            if (!styleId.IsNull)
            {
                FuzorMaterialCommand.GetStyle(styleId, ref m_MatStyleProps);
                StyleName = m_MatStyleProps.m_sStyleName;
            }
        }

        public abstract void Process(FragmentGeometry frag, Document activeDoc);
    }

    public abstract class GeometryNode : EntityNode
    {
        public Extents3d m_Extents3D;

        protected Matrix3d m_mOffset = Matrix3d.Identity;
        public List<MaterialState> m_Fragments = new List<MaterialState>();
        public abstract int GetHashCode { get; }

        public abstract string BimName { get; }

        public abstract ObjectId LayerId { get; }

        public abstract string Name { get; }


        /// <summary>
        /// The first fragment's extents replace whatever m_Extents3D held, and later ones are added
        /// in. With no fragments, the extents keep their earlier value.
        /// </summary>
        public virtual void Build()
        {
            if (m_Fragments.Count > 0)
            {
                for (int i = 0; i < m_Fragments.Count; i++)
                {
                    m_Fragments[i].GenerateStyleName();
                    if (i == 0)
                    {
                        m_Extents3D = m_Fragments[i].GeometricExtents;
                    }
                    else
                    {
                        m_Extents3D.AddExtents(m_Fragments[i].GeometricExtents);
                    }
                }
            }
        }

        public virtual Matrix LocalToWorld
        {
            get
            {
                // The array entries are passed in transposed order. Indices 0, 4, 8 and 12 form
                // the first four arguments, and indices 3, 7, 11 and 15 form the last four.
                double[] mx = m_mOffset.ToArray();
                return new Matrix(mx[0], mx[4], mx[8], mx[12],
                    mx[1], mx[5], mx[9], mx[13],
                    mx[2], mx[6], mx[10], mx[14],
                    mx[3], mx[7], mx[11], mx[15]);
            }
        }

        public virtual void CleanUp()
        {
        }
    }

}
