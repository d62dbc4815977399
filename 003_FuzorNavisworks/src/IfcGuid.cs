using System;

namespace IfcGuid
{
    /// <summary>
    /// The 22-character IFC GlobalId form of a Guid.
    /// </summary>
    class IfcGuid
    {
        private const string Base64Chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";

        /// <summary>
        /// The 128 bits of the Guid, most significant first in its canonical (textual) byte order,
        /// written as 22 digits of 6 bits each; the first digit holds only the top 2 bits.
        /// </summary>
        public static string ToIfcGuid(Guid guid)
        {
            // ToByteArray stores the first three fields little-endian; reorder them to text order.
            byte[] raw = guid.ToByteArray();
            byte[] bytes = new byte[]
            {
                raw[3], raw[2], raw[1], raw[0],
                raw[5], raw[4],
                raw[7], raw[6],
                raw[8], raw[9], raw[10], raw[11], raw[12], raw[13], raw[14], raw[15]
            };

            char[] result = new char[22];
            // The first byte gives 2 digits (2 + 6 bits), each following group of 3 bytes 4 digits.
            result[0] = Base64Chars[bytes[0] >> 6];
            result[1] = Base64Chars[bytes[0] & 0x3F];
            for (int group = 0; group < 5; group++)
            {
                int value = (bytes[1 + group * 3] << 16) | (bytes[2 + group * 3] << 8) | bytes[3 + group * 3];
                for (int digit = 0; digit < 4; digit++)
                {
                    result[2 + group * 4 + digit] = Base64Chars[(value >> (18 - digit * 6)) & 0x3F];
                }
            }

            return new string(result);
        }
    }
}
