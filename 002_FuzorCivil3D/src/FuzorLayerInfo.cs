/*
 * Keeps a layer's name and its color as four components in the range 0 to 1, starting at opaque
 * white with no color flagged.
 */
using System.Windows.Forms;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using VelneTo;

namespace Fuzor_Civil3D
{
    public class FuzorLayerInfo
    {
        public string mLayerName;
        private Vector mLayerColorNorm;
        private bool mHasLayerColor;

        /// <summary>
        /// Every component defaults to 1.0, so a layer without a set color reads as white at full
        /// alpha while HasLayerColor stays false.
        /// </summary>
        public FuzorLayerInfo()
        {
            mLayerColorNorm.x = 1.0;
            mLayerColorNorm.y = 1.0;
            mLayerColorNorm.z = 1.0;
            mLayerColorNorm.w = 1.0;
        }

        public void SetLayerColor(System.Drawing.Color aColor)
        {
            // Each 8-bit channel is divided by 255: R=128 gives about 0.502, and A maps to w.
            mLayerColorNorm.x = aColor.R / 255.0;
            mLayerColorNorm.y = aColor.G / 255.0;
            mLayerColorNorm.z = aColor.B / 255.0;
            mLayerColorNorm.w = aColor.A / 255.0;
            HasLayerColor = true;
        }

        public Vector LayerColorNorm
        {
            get
            {
                return mLayerColorNorm;
            }
        }

        public bool HasLayerColor
        {
            get
            {
                return mHasLayerColor;
            }
            set
            {
                mHasLayerColor = value;
            }
        }
    }
}
