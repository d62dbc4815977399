/*
 * Holds BIM parameters and the geometry instances they belong to, ready for network serialization.
 * Each BIMParameter hashes its name and value once, at construction. Those hashes drive equality
 * and GetHashCode. They also key a static set, shared by every instance, so the text of each
 * string is sent only the first time its hash is written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Fuzor_Navisworks
{
    /// <summary>
    /// Equality and hashing use only the name and value hashes, so two parameters with the same
    /// name and value but a different group name or different composite ids compare equal.
    /// </summary>
    class BIMParameter : INetworkSerializable
    {
        /// <summary>
        /// Holds the hashes whose strings have already been written; it is read and updated only
        /// under stringHashesLock.
        /// </summary>
        public static HashSet<UInt32> sStringHashes = new HashSet<uint>();
        private static readonly object stringHashesLock = new Object();

        public readonly String mParamName;
        public readonly UInt32 mParamNameHash;
        public readonly String mParamValue;
        public readonly UInt32 mParamValueHash;
        public readonly String mParamGroupName;

        public readonly SortedSet<UInt32> mCompositeId;
        public readonly int mHashCode;

        public BIMParameter(String name, String value, String groupname, UInt32 compositeId)
        {
            mParamName = name;
            // The name and value are hashed as UTF-16 bytes through ByteHash32; a null name or
            // value makes GetBytes throw.
            mParamNameHash = FuzorMath.ByteHash32(System.Text.Encoding.Unicode.GetBytes(name));
            mParamValue = value;
            mParamValueHash = FuzorMath.ByteHash32(System.Text.Encoding.Unicode.GetBytes(value));
            mParamGroupName = groupname;
            mCompositeId = new System.Collections.Generic.SortedSet<uint>();
            mCompositeId.Add(compositeId);

            // mHashCode chains the two 32-bit hashes, eight bytes in all, so swapping the name and
            // value gives a different hash.
            var uiValue = FuzorMath.StartByteHash32();
            uiValue = FuzorMath.ContinueByteHash32(mParamNameHash, uiValue);
            uiValue = FuzorMath.ContinueByteHash32(mParamValueHash, uiValue);
            mHashCode = (int)uiValue;
        }

        public void SerializeTo(System.IO.BinaryWriter writer)
        {
            lock (stringHashesLock)
            {
                bool hasWrittenHash = sStringHashes.Contains(mParamNameHash);
                // Each string is written as a bool saying whether its text was sent earlier, then
                // the hash, then the text only when the bool is false. A reader therefore needs
                // the earlier writes to resolve an entry that carries only a hash.
                writer.Write(hasWrittenHash);
                writer.Write(mParamNameHash);
                if (hasWrittenHash == false)
                {
                    sStringHashes.Add(mParamNameHash);
                    VelneTo.FuzorCommand.SerializeString(mParamName, System.Text.Encoding.Unicode, writer);
                }

                hasWrittenHash = sStringHashes.Contains(mParamValueHash);
                writer.Write(hasWrittenHash);
                writer.Write(mParamValueHash);
                if (hasWrittenHash == false)
                {
                    sStringHashes.Add(mParamValueHash);
                    VelneTo.FuzorCommand.SerializeString(mParamValue, System.Text.Encoding.Unicode, writer);
                }
            }
            // The group name is always sent in full. It is followed by the count, each composite
            // id in ascending order, and a trailing false.
            VelneTo.FuzorCommand.SerializeString(mParamGroupName, System.Text.Encoding.Unicode, writer);
            writer.Write(mCompositeId.Count);
            for (int i = 0; i < mCompositeId.Count; i++)
            {
                writer.Write(mCompositeId.ElementAt(i));
            }
            writer.Write(false);
        }

        public override int GetHashCode()
        {
            return mHashCode;
        }
        public override bool Equals(Object obj)
        {
            if (obj == null || !(obj is BIMParameter))
            {
                return false;
            }
            else
            {
                BIMParameter rhs = (BIMParameter)obj;
                return rhs.mParamNameHash == mParamNameHash && rhs.mParamValueHash == mParamValueHash;
            }
        }
    }
    /// <summary>
    /// Pairs a geometry symbol id with one instance's parameters; the list is stored by reference,
    /// not copied.
    /// </summary>
    class InstanceInfo
    {
        public UInt64 mGeometrySymbolId;
        public List<BIMParameter> mBIMParams;

        public InstanceInfo(UInt64 geometrySymbolId, List<BIMParameter> bimParams)
        {
            mGeometrySymbolId = geometrySymbolId;
            mBIMParams = bimParams;
        }
    }
}
