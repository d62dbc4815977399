using System;
using System.Collections.Generic;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Interop.ComApi;

namespace VelneTo
{
    /// <summary>
    /// Geometry and DocumentNodeTypePart are the same kind: a node that owns fragments.
    /// </summary>
    public enum DocumentNodeType
    {
        Group,
        Geometry,
        DocumentNodeTypePart = Geometry
    }

    /// <summary>
    /// Number and DataPropertyTypeFloat are the same kind; every double-valued host property is
    /// one.
    /// </summary>
    public enum DataPropertyType
    {
        DataPropertyTypeString,
        DataPropertyTypeFloat,
        DataPropertyTypeInteger,
        DataPropertyTypeBoolean,
        Number = DataPropertyTypeFloat
    }

    public class Appearance
    {
        public double DiffuseColorR;
        public double DiffuseColorG;
        public double DiffuseColorB;
        public double Transparency;
    }

    public class SubListSelTree
    {
        public ulong m_qwFuzorObjectId = 0;
        public string SubListDisplayName = null;
        public List<DocumentNode> m_NodesBetweenSubNodeAndParent = new List<DocumentNode>();
    }

    /// <summary>
    /// One host fragment of a node: its local-to-world matrix (16 values, row-major, translation at
    /// 12..14) and its box in fragment-local coordinates.
    /// </summary>
    public class FragmentInfo : IDisposable
    {
        public double[] mLocalToWorld;
        public double[] vMinPos;
        public double[] vMaxPos;
        internal int m_dwPrimitiveCount = 0;
        private InwOaFragment3 m_Fragment;

        internal FragmentInfo(InwOaFragment3 fragment)
        {
            this.m_Fragment = fragment;
        }

        /// <summary>
        /// Throws KeyNotFoundException once the fragment has been disposed.
        /// </summary>
        public InwOaFragment3 GetFragment()
        {
            if (this.m_Fragment == null)
            {
                throw new KeyNotFoundException();
            }
            return this.m_Fragment;
        }

        public void Dispose()
        {
            this.m_Fragment = null;
        }
    }

    public class DataPropertyInfo
    {
        public string Name;
        public string DisplayName;
        public string Value;
        public DataPropertyType Type;
        public double DoubleValue = 0;
        public int IntegerValue = 0;
        public bool BooleanValue = false;

        /// <summary>
        /// Value is the display text and never null: strings as given, doubles through
        /// VelneToMath.GetPreciseString, integers and booleans through ToString.
        /// </summary>
        internal DataPropertyInfo(DataProperty property)
        {
            this.Name = property.Name;
            this.DisplayName = property.DisplayName;
            VariantData data = property.Value;
            switch (data == null ? VariantDataType.None : data.DataType)
            {
                case VariantDataType.Int32:
                    this.Type = DataPropertyType.DataPropertyTypeInteger;
                    this.IntegerValue = data.ToInt32();
                    this.Value = this.IntegerValue.ToString();
                    break;
                case VariantDataType.Boolean:
                    this.Type = DataPropertyType.DataPropertyTypeBoolean;
                    this.BooleanValue = data.ToBoolean();
                    this.Value = this.BooleanValue.ToString();
                    break;
                case VariantDataType.Double:
                case VariantDataType.DoubleLength:
                case VariantDataType.DoubleArea:
                case VariantDataType.DoubleVolume:
                case VariantDataType.DoubleAngle:
                    this.Type = DataPropertyType.DataPropertyTypeFloat;
                    this.DoubleValue = data.ToAnyDouble();
                    this.Value = VelneToMath.GetPreciseString(this.DoubleValue);
                    break;
                case VariantDataType.DisplayString:
                    this.Type = DataPropertyType.DataPropertyTypeString;
                    this.Value = data.ToDisplayString() ?? "";
                    break;
                default:
                    this.Type = DataPropertyType.DataPropertyTypeString;
                    this.Value = "";
                    break;
            }
        }
    }

    public class CategoryInfo
    {
        public string Name;
        public string DisplayName;
        public List<DataPropertyInfo> Properties = new List<DataPropertyInfo>();

        internal CategoryInfo(PropertyCategory category)
        {
            this.Name = category.Name;
            this.DisplayName = category.DisplayName;
            foreach (DataProperty property in category.Properties)
            {
                if (property != null)
                {
                    this.Properties.Add(new DataPropertyInfo(property));
                }
            }
        }

        /// <summary>
        /// Matches the internal name; null if the category has no such property.
        /// </summary>
        public DataPropertyInfo FindPropertyByName(string name)
        {
            foreach (DataPropertyInfo property in this.Properties)
            {
                if (property.Name == name)
                {
                    return property;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Kept so the release code of DocumentNode compiles: per-node host state is the ordinary
    /// reference m_HostItem, so m_pInternal stays null and these are never reached.
    /// </summary>
    internal struct DocumentNodeInternal
    {
        internal static unsafe void DisposeCppObject(DocumentNodeInternal* pInternal)
        {
        }

        internal static unsafe void delete(void* pInternal)
        {
        }
    }

    /// <summary>
    /// Kept so FindGUID(StateWrapper*, bool) compiles; GUIDs come from the host item, so no state is
    /// passed (null).
    /// </summary>
    internal struct StateWrapper
    {
    }
}
