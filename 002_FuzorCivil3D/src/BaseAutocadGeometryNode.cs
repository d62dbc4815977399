/*
 * Adapts AutoCAD entities to the geometry node model. Each GeometryData fragment pairs one Entity
 * with a Matrix3d transform and answers colour, material and style queries from that entity, with
 * fixed defaults when none is attached. The node-level members read the fragment list: the hash
 * folds in every fragment's entity hash, while layer and BIM name come from the first fragment
 * only. Concrete subclasses add fragments through AddGeometry.
 */
using System;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using System.Security.Cryptography;


namespace Fuzor_Civil3D
{
  public abstract class BaseAutocadGeometryNode : GeometryNode
  {
    public abstract class GeometryData : MaterialState
    {
      public Matrix3d m_Transform = Matrix3d.Identity;
      public Entity m_Entity;

      public override Autodesk.AutoCAD.Colors.Color Color
      {
        get
        {
          if (m_Entity != null)
          {
            return m_Entity.Color;
          }
          return Autodesk.AutoCAD.Colors.Color.FromColor(System.Drawing.Color.White);
        }
      }

      /// <summary>
      /// Returns false and leaves a_trans untouched when no entity is attached, so the caller keeps
      /// whatever value it passed in.
      /// </summary>
      public override bool GetTransparency(ref Autodesk.AutoCAD.Colors.Transparency a_trans)
      {
        if (m_Entity != null)
        {
          a_trans = m_Entity.Transparency;

          return true;
        }
        return false;
      }

      public override ObjectId StyleId
      {
        get
        {
          // Always null whatever the entity is, unlike FaceStyleId, which is read from it.
          return ObjectId.Null;
        }
      }

      public override string MaterialName
      {
        get
        {
          if (m_Entity != null)
          {
            return m_Entity.Material;
          }
          return "";
        }
      }



      public override ObjectId MaterialId
      {
        get
        {
          if (m_Entity != null)
          {
            return m_Entity.MaterialId;
          }
          return ObjectId.Null;
        }
      }

      public override ObjectId FaceStyleId
      {
        get
        {
          if (m_Entity != null)
          {
            return m_Entity.FaceStyleId;
          }
          return ObjectId.Null;
        }
      }

      public override string StyleName
      {
        get
        {
          return m_sStyleName;
        }
        set
        {
          m_sStyleName = value;
        }
      }

      public override Extents3d GeometricExtents
      {
        get
        {
          return m_Entity.GeometricExtents;
        }
      }

    }

    public override Int32 GetHashCode
    {
      get
      {
        // Seeds the hash, then feeds each fragment's entity hash into it in list order; every
        // fragment is cast to GeometryData, so the list must hold only that type.
        UInt32 iHash = FuzorMath.StartByteHash32();

        foreach (MaterialState frag in m_Fragments)
        {
          iHash = FuzorMath.ContinueByteHash32((UInt32)((GeometryData)frag).m_Entity.GetHashCode(), iHash);
        }

        return (Int32)iHash;
      }
    }

    public override ObjectId LayerId
    {
      get
      {
        // Only the first fragment is consulted; an empty list yields ObjectId.Null.
        if (m_Fragments.Count > 0)
        {
          return ((GeometryData)m_Fragments[0]).m_Entity.LayerId;
        }
        return ObjectId.Null;
      }
    }


    public override string BimName
    {
      get
      {
        if (m_Fragments.Count > 0)
        {
          // Uses the entity's runtime class name, so a Polyline entity gives "Polyline".
          return ((GeometryData)m_Fragments[0]).m_Entity.GetType().Name;
        }
        return "";
      }
    }

    public override string Name
    {
      get
      {
        return "";
      }
    }


    /// <summary>
    /// Implemented by subclasses to record an entity together with the transform that goes with it.
    /// </summary>
    public abstract void AddGeometry(Entity a_Entity, Matrix3d a_mTransform);
  }
}
