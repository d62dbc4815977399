// Stand-in for the host's API (the COM side: Autodesk.Navisworks.Api.ComApi and .Interop.ComApi). Paths,
// fragments and vertices are views of the stand-in's document data; arrays are 1-based like the host's
// SAFEARRAYs. A user-defined tab set through a GUI property node shows in the item's PropertyCategories
// under the internal name "LcOaPropOverrideCat".
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api.Interop.ComApi;

namespace Autodesk.Navisworks.Api.ComApi
{
    public static class ComApiBridge
    {
        private static readonly InwOpState10 s_State = new ComState();

        public static InwOpState10 State
        {
            get { return s_State; }
        }

        public static InwOaPath ToInwOaPath(ModelItem item)
        {
            return new ComPath(item);
        }
    }
}

namespace Autodesk.Navisworks.Api.Interop.ComApi
{
    [Flags]
    public enum nwEVertexProperty
    {
        eNONE = 0,
        eNORMAL = 1,
        eCOLOR = 2,
        eTEX_COORD = 4
    }

    public enum nwEObjectType
    {
        eObjectType_nwOaPropertyVec,
        eObjectType_nwOaProperty
    }

    public interface InwSimplePrimitivesCB
    {
        void Triangle(InwSimpleVertex v1, InwSimpleVertex v2, InwSimpleVertex v3);
        void Line(InwSimpleVertex v1, InwSimpleVertex v2);
        void Point(InwSimpleVertex v1);
        void SnapPoint(InwSimpleVertex v1);
    }

    /// <summary>
    /// Each member is a 1-based float array (coord 3, normal 3, tex_coord 2, color 4), or null when
    /// the vertex property was not asked for.
    /// </summary>
    public interface InwSimpleVertex
    {
        object coord { get; }
        object normal { get; }
        object tex_coord { get; }
        object color { get; }
    }

    public interface InwOaPath
    {
        /// <summary>
        /// 1-based int array: the model's index, then the child index at each level.
        /// </summary>
        object ArrayData { get; }

        /// <summary>
        /// The fragments (InwOaFragment3) of the item and of all items below it.
        /// </summary>
        IEnumerable Fragments();
    }

    public interface InwOaPath3 : InwOaPath
    {
    }

    public interface InwOaFragment3
    {
        InwOaPath path { get; }
        InwLTransform3f GetLocalToWorldMatrix();
        void GenerateSimplePrimitives(nwEVertexProperty vertexProperties, InwSimplePrimitivesCB callback);
    }

    public interface InwLTransform3f
    {
        /// <summary>
        /// 1-based array of 16 doubles, row-major, translation at 13..15.
        /// </summary>
        object Matrix { get; }
    }

    public interface InwOpState10
    {
        InwGUIPropertyNode GetGUIPropertyNode(InwOaPath path, bool create);
        object ObjectFactory(nwEObjectType objectType, object iid, object reserved);
    }

    public interface InwGUIPropertyNode
    {
    }

    public interface InwGUIPropertyNode2 : InwGUIPropertyNode
    {
        void SetUserDefined(int ndx, string user_name, string internal_name, InwOaPropertyVec propvec);
    }

    public interface InwOaPropertyVec
    {
        InwOaPropertyColl Properties();
    }

    public interface InwOaPropertyColl : IEnumerable
    {
        void Add(object property);
    }

    public interface InwOaProperty
    {
        string name { get; set; }
        string UserName { get; set; }
        object value { get; set; }
    }

    internal static class ComArray
    {
        internal static Array OneBased<T>(IList<T> values)
        {
            Array array = Array.CreateInstance(typeof(T), new int[] { values.Count }, new int[] { 1 });
            for (int i = 0; i < values.Count; i++)
            {
                array.SetValue(values[i], i + 1);
            }
            return array;
        }

        internal static Array OneBasedFloats(double[] values)
        {
            return values == null ? null : OneBased(values.Select(v => (float)v).ToArray());
        }
    }

    internal class ComVertex : InwSimpleVertex
    {
        internal ComVertex(PrimitiveVertex vertex, double[] faceNormal, nwEVertexProperty properties)
        {
            coord = ComArray.OneBasedFloats(vertex.Coord);
            if ((properties & nwEVertexProperty.eNORMAL) != 0)
            {
                normal = ComArray.OneBasedFloats(vertex.Normal ?? faceNormal);
            }
            if ((properties & nwEVertexProperty.eTEX_COORD) != 0)
            {
                tex_coord = ComArray.OneBasedFloats(vertex.TexCoord);
            }
            if ((properties & nwEVertexProperty.eCOLOR) != 0)
            {
                color = ComArray.OneBasedFloats(vertex.Color);
            }
        }

        public object coord { get; private set; }
        public object normal { get; private set; }
        public object tex_coord { get; private set; }
        public object color { get; private set; }
    }

    internal class ComTransform : InwLTransform3f
    {
        internal ComTransform(double[] matrix)
        {
            Matrix = ComArray.OneBased(matrix);
        }

        public object Matrix { get; private set; }
    }

    internal class ComPath : InwOaPath3
    {
        internal readonly ModelItem m_Item;

        internal ComPath(ModelItem item)
        {
            m_Item = item;
        }

        public object ArrayData
        {
            get { return ComArray.OneBased(m_Item.GetPathIndices()); }
        }

        public IEnumerable Fragments()
        {
            return m_Item.SelfAndDescendants().SelectMany(item => item.Fragments).ToList();
        }
    }

    internal class ComState : InwOpState10
    {
        public InwGUIPropertyNode GetGUIPropertyNode(InwOaPath path, bool create)
        {
            return new ComGuiPropertyNode(((ComPath)path).m_Item);
        }

        public object ObjectFactory(nwEObjectType objectType, object iid, object reserved)
        {
            if (objectType == nwEObjectType.eObjectType_nwOaPropertyVec)
            {
                return new ComPropertyVec();
            }
            return new ComProperty();
        }
    }

    internal class ComGuiPropertyNode : InwGUIPropertyNode2
    {
        internal const string UserCategoryName = "LcOaPropOverrideCat";
        private readonly ModelItem m_Item;

        internal ComGuiPropertyNode(ModelItem item)
        {
            m_Item = item;
        }

        /// <summary>
        /// ndx 0 adds a user tab; ndx n replaces the n-th one. The tab is filed under the host's own
        /// internal name, so internal_name is not kept.
        /// </summary>
        public void SetUserDefined(int ndx, string user_name, string internal_name, InwOaPropertyVec propvec)
        {
            PropertyCategory category = new PropertyCategory(UserCategoryName, user_name);
            foreach (InwOaProperty property in propvec.Properties())
            {
                category.Properties.Add(new DataProperty(property.name, property.UserName, ToVariant(property.value)));
            }
            List<PropertyCategory> categories = m_Item.PropertyCategories;
            if (ndx == 0)
            {
                categories.Add(category);
            }
            else
            {
                PropertyCategory old = categories.Where(c => c.Name == UserCategoryName).ElementAt(ndx - 1);
                categories[categories.IndexOf(old)] = category;
            }
        }

        private static VariantData ToVariant(object value)
        {
            if (value is int)
            {
                return VariantData.FromInt32((int)value);
            }
            if (value is double)
            {
                return VariantData.FromDouble((double)value);
            }
            if (value is bool)
            {
                return VariantData.FromBoolean((bool)value);
            }
            return VariantData.FromDisplayString(Convert.ToString(value));
        }
    }

    internal class ComPropertyVec : InwOaPropertyVec
    {
        private readonly ComPropertyColl m_Properties = new ComPropertyColl();

        public InwOaPropertyColl Properties()
        {
            return m_Properties;
        }
    }

    internal class ComPropertyColl : InwOaPropertyColl
    {
        private readonly List<object> m_Items = new List<object>();

        public void Add(object property)
        {
            m_Items.Add(property);
        }

        public IEnumerator GetEnumerator()
        {
            return m_Items.GetEnumerator();
        }
    }

    internal class ComProperty : InwOaProperty
    {
        public string name { get; set; }
        public string UserName { get; set; }
        public object value { get; set; }
    }
}
