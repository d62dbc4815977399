/*
 * Data holders that pair AutoCAD material and material-definition ids with a diffuse slot, and
 * group such entries under a style name and a display representation index that starts at -1.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace Fuzor_Civil3D
{
    public class MaterialDefinitionData
    {
        public ObjectId m_MaterialId = ObjectId.Null;
        public ObjectId m_MaterialDefinitionId = ObjectId.Null;
        public MaterialSlotState m_DiffuseMaterialSlot = new MaterialSlotState();
    }

    public class StyleFzProp
    {
        public string m_sStyleName = "";
        public int m_dwDisplayRepresentationIndex = -1;
        public List<MaterialDefinitionData> m_MaterialDefinitionDatas = new List<MaterialDefinitionData>();
    }
}
