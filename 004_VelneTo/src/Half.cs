namespace System
{
    /// <summary>
    /// IEEE 754 binary16 bits of a float, for the vertex normals of the mesh messages. The target
    /// framework has no System.Half, so this one is declared here with only what callers use.
    /// </summary>
    public struct Half
    {
        /// <summary>
        /// The binary16 bits: 1 sign bit, 5 exponent bits (bias 15) and 10 mantissa bits.
        /// </summary>
        public ushort value;

        /// <summary>
        /// Rounds to the nearest binary16 value, ties to even. Magnitudes above 65504 (after
        /// rounding) become infinity; magnitudes below 2^-14 become subnormals, and below 2^-25
        /// signed zero. NaN stays NaN.
        /// </summary>
        public Half(float f)
        {
            uint bits = (uint)BitConverter.ToInt32(BitConverter.GetBytes(f), 0);
            uint sign = (bits >> 16) & 0x8000;
            int exponent = (int)((bits >> 23) & 0xFF);
            uint mantissa = bits & 0x7FFFFF;

            if (exponent == 0xFF)
            {
                // Infinity keeps a zero mantissa; NaN keeps its top mantissa bits and the quiet bit.
                value = (ushort)(sign | 0x7C00 | (mantissa != 0 ? 0x200 | (mantissa >> 13) : 0));
                return;
            }

            int halfExponent = exponent - 127 + 15;
            if (halfExponent >= 0x1F)
            {
                value = (ushort)(sign | 0x7C00);
                return;
            }

            uint half;
            uint remainder;
            uint halfway;
            if (halfExponent <= 0)
            {
                // Subnormal: the value is m * 2^-24, so the mantissa with its implicit bit is shifted
                // right by 14 - halfExponent. Below 2^-25 even rounding cannot reach the smallest
                // subnormal.
                if (halfExponent < -10)
                {
                    value = (ushort)sign;
                    return;
                }
                mantissa |= 0x800000;
                int shift = 14 - halfExponent;
                half = mantissa >> shift;
                remainder = mantissa & ((1u << shift) - 1);
                halfway = 1u << (shift - 1);
            }
            else
            {
                half = ((uint)halfExponent << 10) | (mantissa >> 13);
                remainder = mantissa & 0x1FFF;
                halfway = 0x1000;
            }

            // A carry out of the mantissa moves into the exponent, which gives the next binade, the
            // smallest normal from the largest subnormal, or infinity from 65504.
            if (remainder > halfway || (remainder == halfway && (half & 1) != 0))
            {
                half++;
            }
            value = (ushort)(sign | half);
        }
    }
}
