/*
 * Holds a material slot's texture mapper, null by default, and its texture name.
 */
namespace Fuzor_Civil3D
{
    public class MaterialSlotState
    {
        public Autodesk.AutoCAD.GraphicsInterface.Mapper m_Mapper = null;
        public string m_sTextureName = "";
    }
}
