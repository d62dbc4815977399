/*
 * Defines plain data holders: a tree node with element and composite ids, per-face geometry and
 * bounds, and tuples for doors, vertices, particles, QR labels, cameras, view arrows and named
 * parameters, plus a 64-bit FNV-1a byte hasher. A recursive helper flattens the tree into a
 * pre-order list with end-of-children markers and counts the real nodes through a pointer. Most
 * other types are field bags whose constructors only set defaults.
 */
using System.Collections.Generic;
using System.Text;
using Fuzor;

namespace Fuzor
{
    /// <summary>
    /// Node of an id tree. Each node owns its child list, which the constructor creates empty, so
    /// recursion can read Count on any non-null node.
    /// </summary>
    public class HierarchicalNode
    {
        public static int c_dwVersion = 1;
        /// <summary>
        /// Set by PrepForSerialization to the element id for data nodes and to -1000 for end
        /// markers; it stays 0 until then.
        /// </summary>
        public int m_dwSerialToken;
        public int m_dwElementId;
        public System.Collections.Generic.HashSet<int> m_pCompositeIds;
        public System.Collections.Generic.List<HierarchicalNode> m_pChildren;

        // this function converts the tree data structure into a flat list for serialization purposes. 
        // each data node gets its element id as serialization token; after the children of a node
        // a marker node with token -1000 is added to delimit them
        static unsafe private void PrepForSerialization(System.Collections.ArrayList pFlattenList, HierarchicalNode a_pNode, int* a_dwNumDataNodes)
        {
            // A null node adds nothing, not even a marker. Example: root A with children B and C
            // flattens to A, B, -1000, C, -1000, -1000, and the count rises by 3. Markers are
            // fresh nodes with element id -1 and are not counted.
            if (a_pNode != null)
            {
                a_pNode.m_dwSerialToken = a_pNode.m_dwElementId;
                pFlattenList.Add(a_pNode);

                (*a_dwNumDataNodes)++;

                // Children are visited in list order, so the flat list is pre-order. A reader can
                // rebuild the tree by descending on each data node and going back up on each
                // marker.
                for (int dwIdx = 0; dwIdx < a_pNode.m_pChildren.Count; ++dwIdx)
                {
                    PrepForSerialization(pFlattenList, a_pNode.m_pChildren[dwIdx], a_dwNumDataNodes);
                }

                HierarchicalNode pNull = new HierarchicalNode();
                pNull.m_dwSerialToken = -1000;
                pFlattenList.Add(pNull);
            }
        }

        /// <summary>
        /// Writes each node's serial token to debug output in pre-order. Markers are not part of
        /// the tree, so only data tokens appear, and they are 0 unless PrepForSerialization ran
        /// first.
        /// </summary>
        static private void Traverse(HierarchicalNode a_pNode)
        {
            if (a_pNode != null)
            {
                System.Diagnostics.Debug.Print("{0}", a_pNode.m_dwSerialToken);
                for (int dwIdx = 0; dwIdx < a_pNode.m_pChildren.Count; ++dwIdx)
                {
                    Traverse(a_pNode.m_pChildren[dwIdx]);
                }
            }
        }

        public HierarchicalNode()
        {
            m_dwElementId = -1;
            m_pChildren = null;
            m_pCompositeIds = new System.Collections.Generic.HashSet<int>();
            m_pChildren = new System.Collections.Generic.List<HierarchicalNode>();
            m_dwSerialToken = 0;
        }
    };
}

public struct FaceInfo
{
    public List<Vector4fv> m_Positions;
    public List<Vector4fv> m_Normals;
    public List<UVv> m_TexCoords;
    public List<uint> m_VertexColors;

    public double halfAngle;
    public Vector4fv Normal;
    public Vector4fv Vector0;
    public Vector4fv Vector1;
    public Vector4fv Origin;
    public Vector4fv RadiusX;
    public Vector4fv RadiusY;
    public Vector4fv Axis;

    public enum FaceType
    {
        Planar,
        Cylindrical,
        Conical,
        Revolved,
        Hermite,
        Ruled,
        Else
    }
    public FaceType facetype;

    public int m_dwMaterialId;
    public int m_dwDoorPartitionId;
    public int m_dwCompositeId;

    public Vector4fv m_vOBBMin_PtCloud;
    public Vector4fv m_vOBBMax_PtCloud;

    public bool m_bHasColor;

    /// <summary>
    /// Sets the point-cloud box to an inverted empty box, with min at float.MaxValue and max at
    /// float.MinValue, so folding in the first point with Vector4fv.Min and Max yields that point
    /// for both corners. No other field is touched.
    /// </summary>
    public void Reset()
    {
        m_vOBBMin_PtCloud = Vector4fv.MaxValue;
        m_vOBBMax_PtCloud = Vector4fv.MinValue;
    }
}
public class DoorTuple
{
    public Vector4fv m_vClosedDir;
    public Vector4fv m_vOpenDir;
    public bool m_bUseRightPivot;
    public bool m_bUseTurnIn;
    public bool m_bValid;

}

public class vertTuple
{
    public Vector4fv normal;
    public float fu;
    public float fv;
    public Queue<uint> m_pIndexQueue;
}
public class ParticleTuple
{
    public uint m_dwParticleType;
    public float m_fParticleScale;
    public float m_fParticleScaleY;
    public float m_fParticleScaleZ;

    public uint m_dwParticleColor;      

    /// <summary>
    /// Defaults are type 0, unit scale on every axis, and colour 0xffffffff with all bits set.
    /// </summary>
    public ParticleTuple()
    {
        m_dwParticleType = 0;
        m_fParticleScale = 1f;
        m_fParticleScaleY = 1f;
        m_fParticleScaleZ = 1f;
        m_dwParticleColor = 0xffffffff;
    }
}


public class QRTuple
{
    public string m_sLabel;
    public Vector4fv m_vCenter;
    public Vector4fv m_vUp;
    public Vector4fv m_vRight;
}

public class CCTVTuple
{
    public uint m_dwCCTVType;
    public Vector4fv m_vOrigin;
    public Vector4fv m_vFwd;
    public float m_fTilt;
    public float m_fTiltActual;
    public float m_fPan;
    public float m_fPanActual;
    public float m_fRotate;
    public float m_fRotateActual;
    public bool m_bHasTiltActual;
    public bool m_bHasPanActual;
    public bool m_bHasRotateActual;
    public bool m_bUseTiltActual;
    public bool m_bUsePanActual;
    public bool m_bUseRotateActual;
    public float m_fFocalLength;
    public string m_sCCTVName;
    public uint m_dwFamilyId;
    public string m_sFamilyName;
    public float m_fFOVTargetLength;
    public bool m_bHasFOV;
    public float m_fFOVHorizontal;
    public float m_fFOVVertical;
    public bool m_bHasHorizVertResolution;

    public uint m_dwVerticalResolution;
    public uint m_dwHorizontalResolution;

    public float m_fAspectRatio;

    public float m_fFOVVerticalMin;
    public float m_fFOVVerticalMax;
    public float m_fFOVHorizontalMin;
    public float m_fFOVHorizontalMax;

    public bool m_bHasFocalLength;
    public float m_fFocalLengthMin;
    public float m_fFocalLengthMax;

    public uint m_dwPanTiltType;
    public uint m_dwFrustumType;

    /// <summary>
    /// The name strings start empty rather than null, and every Has and Use flag starts false.
    /// </summary>
    public CCTVTuple()
    {
        m_dwCCTVType = 0;
        m_fTilt = 0f;
        m_fPan = 0f;
        m_fRotate = 0f;

        m_fTiltActual = 0f;
        m_fPanActual = 0f;
        m_fRotateActual = 0f;

        m_bHasTiltActual = false;
        m_bHasPanActual = false;
        m_bHasRotateActual = false;

        m_bUseTiltActual = false;
        m_bUsePanActual = false;
        m_bUseRotateActual = false;

        m_fFocalLength = 0f;
        m_sCCTVName = "";
        m_dwFamilyId = 0;
        m_fFOVTargetLength = -1f;
        m_fFOVHorizontal = 22.5f;
        m_fFOVVertical = 22.5f;
        m_bHasFOV = false;

        m_fFOVVerticalMin = 0f;
        m_fFOVVerticalMax = 180f;
        m_fFOVHorizontalMin = 0f;
        m_fFOVHorizontalMax = 180f;

        m_dwVerticalResolution = 0;
        m_dwHorizontalResolution = 0;
        m_fAspectRatio = 1f;
        
        m_bHasHorizVertResolution = false;

        m_bHasFocalLength = false;
        m_fFocalLengthMin = 1f;
        m_fFocalLengthMax = 100f;
        m_sFamilyName = "";

        m_dwPanTiltType = 0;
        m_dwFrustumType = 0;
    }

}
public class ViewArrowTuple
{
    public Vector4fv m_vOrigin;
    public Vector4fv m_vFwd;
}

public class BIMParameter
{
    public string m_sParamName;
    public string m_sParamValueAsString;
    public string m_sParamGroupAsString;

    public System.Text.StringBuilder m_sParamBuilder;

    /// <summary>
    /// All three strings and the builder start empty rather than null.
    /// </summary>
    public BIMParameter()
    {
        m_sParamName = "";
        m_sParamValueAsString = "";
        m_sParamGroupAsString = "";

        m_sParamBuilder = new System.Text.StringBuilder("");
    }
}



/// <summary>
/// Provide Hash functions
/// </summary>
public class ManagedHasher
{
    /// <summary>
    /// Applies the same per-byte step as GetHashCode but from a caller-supplied state, so
    /// ContinueHash(b, GetHashCode(a)) equals GetHashCode of a followed by b. Empty data returns
    /// uiValue unchanged, and null data throws when Length is read.
    /// </summary>
    public static ulong ContinueHash(byte[] data, ulong uiValue)
    {
        for (int dwByteIdx = 0, count = data.Length; dwByteIdx < count; ++dwByteIdx)
        {
            // Each byte is XORed into the low bits and the result is multiplied by the FNV prime.
            // In the default unchecked context the product wraps modulo 2^64.
            uiValue = (data[dwByteIdx] ^ uiValue) * 1099511628211UL;
        }

        return uiValue;
    }

    public static ulong GetHashCode(byte[] data)
    {
        // FNV-1a 64-bit offset basis; an empty array hashes to exactly this value.
        ulong hashed = 14695981039346656037u;

        for (int dwByteIdx = 0, count = data.Length; dwByteIdx < count; ++dwByteIdx)
        {
            hashed = (data[dwByteIdx] ^ hashed) * 1099511628211UL;
        }

        return hashed;
    }
}
