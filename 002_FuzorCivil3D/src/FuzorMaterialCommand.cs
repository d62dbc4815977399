using System.Collections.Generic;
using System.IO;
using System.Text;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using VelneTo;

namespace Fuzor_Civil3D
{
    /// <summary>
    /// The material of one fragment, in the record layout of the Navisworks plug-in's material
    /// command ("FuzorMaterial"): the fragment's colour (a ByLayer colour through the layer table),
    /// its opacity from its transparency, and a name from its material, else its style, else its
    /// colour. Everything the drawing does not give keeps that record's plain defaults.
    /// </summary>
    class FuzorMaterialCommand : FuzorCommand
    {
        private static Dictionary<string, uint> seenMaterialNames = new Dictionary<string, uint>();

        public uint mMaterialId { get; private set; }

        private uint mDocumentId;
        private string mNameForUser;
        private Color mRenderColor = new Color(1, 1, 1, 1);
        private bool mIsLine;

        public FuzorMaterialCommand(GeometryNode node, MaterialState frag)
            : base("FuzorMaterial", 0)
        {
            mDocumentId = FuzorPlugin.mDocumentId;
            mIsLine = frag.m_bHasLines && !frag.m_bHasTriangles && !frag.m_bHasPoints;

            Autodesk.AutoCAD.Colors.Color color = frag.Color;
            ObjectId layerId = node.LayerId;
            if (color.IsByLayer && FuzorPlugin.mLayerTableLookup.ContainsKey(layerId) && FuzorPlugin.mLayerTableLookup[layerId].HasLayerColor)
            {
                Vector layerColor = FuzorPlugin.mLayerTableLookup[layerId].LayerColorNorm;
                mRenderColor = new Color(layerColor.x, layerColor.y, layerColor.z, 1);
            }
            else
            {
                mRenderColor = new Color(color.Red / 255.0, color.Green / 255.0, color.Blue / 255.0, 1);
            }

            Transparency transparency = new Transparency();
            if (frag.GetTransparency(ref transparency) && transparency.IsByAlpha)
            {
                mRenderColor.a = transparency.Alpha / 255.0;
            }

            // "ByLayer", "ByBlock" and "Global" name no material of the fragment's own.
            mNameForUser = frag.MaterialName;
            if (mNameForUser == "ByLayer" || mNameForUser == "ByBlock" || mNameForUser == "Global")
            {
                mNameForUser = "";
            }
            if (mNameForUser == "")
            {
                mNameForUser = frag.StyleName;
            }
            if (mNameForUser == "")
            {
                mNameForUser = string.Format("Color ({0}, {1}, {2})", (int)(mRenderColor.r * 255), (int)(mRenderColor.g * 255), (int)(mRenderColor.b * 255));
            }

            uint hash = FuzorMath.StartByteHash32();
            hash = FuzorMath.ContinueByteHash32(mDocumentId, hash);
            hash = FuzorMath.ContinueByteHash32(Encoding.UTF8.GetBytes(mNameForUser), hash);
            hash = FuzorMath.ContinueByteHash32((uint)(mRenderColor.r * 255), hash);
            hash = FuzorMath.ContinueByteHash32((uint)(mRenderColor.g * 255), hash);
            hash = FuzorMath.ContinueByteHash32((uint)(mRenderColor.b * 255), hash);
            hash = FuzorMath.ContinueByteHash32((uint)(mRenderColor.a * 255), hash);
            hash = FuzorMath.ContinueByteHash32((uint)(mIsLine ? 1 : 0), hash);
            mMaterialId = hash & 0x7fffffff;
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

        /// <summary>
        /// Forgets the names sent, so the next export numbers repeated names from the start again.
        /// </summary>
        public static void Reset()
        {
            seenMaterialNames = new Dictionary<string, uint>();
        }

        /// <summary>
        /// The record: ids, name, colours, the flags, then every texture slot (offset U, offset V,
        /// scale U, scale V, rotation, inverted) at its plain default. A repeated name gets a count,
        /// "Brick", then "Brick (1)".
        /// </summary>
        protected override void SerializeTo(BinaryWriter writer)
        {
            lock (seenMaterialNames)
            {
                uint count;
                if (!seenMaterialNames.TryGetValue(mNameForUser, out count))
                {
                    seenMaterialNames[mNameForUser] = 0;
                }
                else
                {
                    ++count;
                    seenMaterialNames[mNameForUser] = count;
                    mNameForUser = string.Format("{0} ({1})", mNameForUser, count);
                }
            }

            Color white = new Color(1, 1, 1, 1);
            writer.Write(mDocumentId);
            writer.Write(mMaterialId);
            SerializeString(mNameForUser, Encoding.UTF8, writer);
            mRenderColor.SerializeTo(writer);
            writer.Write(0f); // shininess
            writer.Write(0.64f);
            writer.Write(0f); // smoothness
            SerializeString("", Encoding.UTF8, writer); // thumbnail
            SerializeString("", Encoding.UTF8, writer); // base texture
            SerializeString("", Encoding.UTF8, writer); // bump texture
            SerializeString("", Encoding.UTF8, writer); // cutout texture
            writer.Write(0f); // second shininess
            writer.Write(0u); // options
            writer.Write(0f); // diffuse usage
            writer.Write(2u); // type: generic
            writer.Write(0u); // shared asset
            writer.Write(0f); // bump scale
            mRenderColor.SerializeTo(writer); // the source colour
            writer.Write(false);
            writer.Write(false); // light source
            writer.Write(mIsLine);
            SerializeString("", Encoding.UTF8, writer); // backup thumbnail
            white.SerializeTo(writer); // tint
            SerializeString("", Encoding.UTF8, writer);
            SerializeString("", Encoding.UTF8, writer);
            WriteDefaultSlot(writer); // base
            WriteDefaultSlot(writer); // bump
            WriteDefaultSlot(writer); // cutout
            writer.Write(0u); // metal cutout type
            writer.Write(0f);
            writer.Write(1f);
            writer.Write(0.2f);
            white.SerializeTo(writer); // self-illumination
            writer.Write(0f);
            writer.Write(0f);
            SerializeString("", Encoding.UTF8, writer); // transparency texture
            WriteDefaultSlot(writer);
            writer.Write(0u); // water type
            writer.Write(1f); // wave height
            writer.Write(0); // water tint
            writer.Write(0.1f); // bump scale modifier
            writer.Write(false);
            writer.Write(false);
            writer.Write(false);
            writer.Write(false);
            writer.Write(0);
            writer.Write(false);
        }

        /// <summary>
        /// A texture slot with no texture at real-world scale: V offset 1 (the flipped 0), scale 1.
        /// </summary>
        private static void WriteDefaultSlot(BinaryWriter writer)
        {
            writer.Write(0f);
            writer.Write(1f);
            writer.Write(1f);
            writer.Write(1f);
            writer.Write(0f);
            writer.Write(false);
        }
    }
}
