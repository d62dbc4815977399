using System.Text;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using VelneTo;

namespace Fuzor_Civil3D
{
    /// <summary>
    /// The material of one fragment, sent as the Navisworks plug-in's material record: the
    /// fragment's colour (a ByLayer colour through the layer table), its opacity from its
    /// transparency, and a name from its material, else its style, else its colour. Everything the
    /// drawing does not give keeps that record's defaults.
    /// </summary>
    class FuzorMaterialCommand : Fuzor_Navisworks.FuzorMaterialCommand
    {
        public FuzorMaterialCommand(GeometryNode node, MaterialState frag)
            : this(frag, GetColor(node, frag))
        {
        }

        private FuzorMaterialCommand(MaterialState frag, Color color)
            : this(GetName(frag, color), color, frag.m_bHasLines && !frag.m_bHasTriangles && !frag.m_bHasPoints)
        {
        }

        private FuzorMaterialCommand(string name, Color color, bool isLine)
            : base(FuzorPlugin.mDocumentId, GetId(name, color, isLine), name, color, isLine, true)
        {
        }

        private static Color GetColor(GeometryNode node, MaterialState frag)
        {
            Color renderColor;
            Autodesk.AutoCAD.Colors.Color color = frag.Color;
            ObjectId layerId = node.LayerId;
            if (color.IsByLayer && FuzorPlugin.mLayerTableLookup.ContainsKey(layerId) && FuzorPlugin.mLayerTableLookup[layerId].HasLayerColor)
            {
                Vector layerColor = FuzorPlugin.mLayerTableLookup[layerId].LayerColorNorm;
                renderColor = new Color(layerColor.x, layerColor.y, layerColor.z, 1);
            }
            else
            {
                renderColor = new Color(color.Red / 255.0, color.Green / 255.0, color.Blue / 255.0, 1);
            }

            Transparency transparency = new Transparency();
            if (frag.GetTransparency(ref transparency) && transparency.IsByAlpha)
            {
                renderColor.a = transparency.Alpha / 255.0;
            }
            return renderColor;
        }

        /// <summary>
        /// "ByLayer", "ByBlock" and "Global" name no material of the fragment's own.
        /// </summary>
        private static string GetName(MaterialState frag, Color color)
        {
            string name = frag.MaterialName;
            if (name == "ByLayer" || name == "ByBlock" || name == "Global")
            {
                name = "";
            }
            if (name == "")
            {
                name = frag.StyleName;
            }
            if (name == "")
            {
                name = string.Format("Color ({0}, {1}, {2})", (int)(color.r * 255), (int)(color.g * 255), (int)(color.b * 255));
            }
            return name;
        }

        private static uint GetId(string name, Color color, bool isLine)
        {
            uint hash = FuzorMath.StartByteHash32();
            hash = FuzorMath.ContinueByteHash32(FuzorPlugin.mDocumentId, hash);
            hash = FuzorMath.ContinueByteHash32(Encoding.UTF8.GetBytes(name), hash);
            hash = FuzorMath.ContinueByteHash32((uint)(color.r * 255), hash);
            hash = FuzorMath.ContinueByteHash32((uint)(color.g * 255), hash);
            hash = FuzorMath.ContinueByteHash32((uint)(color.b * 255), hash);
            hash = FuzorMath.ContinueByteHash32((uint)(color.a * 255), hash);
            hash = FuzorMath.ContinueByteHash32((uint)(isLine ? 1 : 0), hash);
            return hash & 0x7fffffff;
        }

        /// <summary>
        /// Reads the style's name into props: an architectural object's style or a civil object's
        /// style. Any other object leaves props as it is.
        /// </summary>
        public static void GetStyle(ObjectId styleId, ref StyleFzProp props)
        {
            DBObject style = styleId.GetObject(OpenMode.ForRead);
            if (style is Autodesk.Aec.DatabaseServices.DictionaryRecord)
            {
                props.m_sStyleName = ((Autodesk.Aec.DatabaseServices.DictionaryRecord)style).Name;
            }
            else if (style is Autodesk.Civil.DatabaseServices.Styles.StyleBase)
            {
                props.m_sStyleName = ((Autodesk.Civil.DatabaseServices.Styles.StyleBase)style).Name;
            }
        }
    }
}
