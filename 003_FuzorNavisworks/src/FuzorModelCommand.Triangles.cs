using System;
using System.Collections.Generic;
using VelneTo;

namespace Fuzor_Navisworks
{
  partial class FuzorModelCommand
  {
    /// <summary>
    /// Welds each corner against existing vertices by hash bucket plus exact Equals, appending
    /// only unseen vertices. It grows the bounds and adds one material id and one composite
    /// index per triangle, both taken from the first corner.
    /// </summary>
    private void AddTriangle(VertexUVF32[] verts)
    {
      uint[] indices = new uint[3];
      for (int i = 0; i < 3; ++i)
      {
        bool bAdded = false;
        int dwKey = verts[i].GetHashCode();

        List<int> dataList;
        if (mVertMapping.TryGetValue(dwKey, out dataList))
        {
          foreach (int dwIndex in dataList)
          {
            if (mVertexData[dwIndex].Equals(verts[i]))
            {
              indices[i] = (uint)dwIndex;
              bAdded = true;
              break;
            }
          }
        }

        if (!bAdded)
        {
          mVertexData.Add(verts[i]);
          indices[i] = (uint)(mVertexData.Count - 1);
          if (dataList == null)
          {
            dataList = new List<int>(16);
            mVertMapping.Add(dwKey, dataList);
          }
          dataList.Add(mVertexData.Count - 1);
        }

        mAABB[0] = new Vector(Math.Min(mAABB[0].x, verts[i].x), Math.Min(mAABB[0].y, verts[i].y), Math.Min(mAABB[0].z, verts[i].z), 1);
        mAABB[1] = new Vector(Math.Max(mAABB[1].x, verts[i].x), Math.Max(mAABB[1].y, verts[i].y), Math.Max(mAABB[1].z, verts[i].z), 1);
      }

      mIndices32.Add(new Index32(indices[0]));
      mIndices32.Add(new Index32(indices[1]));
      mIndices32.Add(new Index32(indices[2]));
      mMaterialIds.Add(new MaterialId(verts[0].materialId));
      mCompositeIndices.Add(new CompositeIndex(verts[0].compositeIndex));
    }

    private partial class FragmentData
    {
      public FragmentInfo fragmentInfo;
    }
  }
}
