/*
 * Checks the math helpers against hand-worked results: 4x4 matrix products and inverses,
 * float-to-half rounding, the 22-digit IFC GUID encoding, the byte layout of both tangent writers,
 * and the document-unit factors. The small helpers turn results into plain arrays or bytes so they
 * can be compared with a fixed tolerance or exactly. The unit test changes the process-wide unit,
 * so it sets meters again once it finishes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Navisworks.Api;
using Fuzor_Navisworks;
using VelneTo;
using Xunit;

namespace Fuzor.Tests
{
    public class MathTests
    {
        [Fact]
        public void MatrixMultiplyAppliesTheLeftFirstAndInverseUndoesIt()
        {
            Matrix move = new Matrix(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 1, 2, 3, 1);
            // 90 degrees about z: the x axis goes to y.
            Matrix turn = new Matrix(0, 1, 0, 0, -1, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1);
            Vector x = new Vector(1, 0, 0, 1);
            // (1, 0, 0) is first turned to (0, 1, 0) and then moved by (1, 2, 3), giving (1, 3,
            // 3), so the left operand acts first.
            AssertNear(new[] { 1.0, 3, 3, 1 }, turn.Multiply(move).MultiplyPosition(x));
            // Swapped order: the move gives (2, 2, 3), then the turn sends y to -x, giving (-2, 2,
            // 3).
            AssertNear(new[] { -2.0, 2, 3, 1 }, move.Multiply(turn).MultiplyPosition(x));
            // A direction with w = 0 takes only the turn and ignores the move's translation.
            AssertNear(new[] { 0.0, 1, 0, 0 }, turn.Multiply(move).MultiplyRotation(new Vector(1, 0, 0, 0)));
            // The inverse maps the combined result (1, 3, 3) back to the starting point.
            AssertNear(new[] { 1.0, 0, 0, 1 }, turn.Multiply(move).Inverse.MultiplyPosition(new Vector(1, 3, 3, 1)));

            // A general matrix: every cofactor of the inverse counts.
            Matrix m = new Matrix(2, 0, 1, 0.5, 1, 3, 0, 0.25, 0, 1, 4, 0, 5, 6, 7, 1);
            Matrix product = m.Multiply(m.Inverse);
            // Both orders are checked, because a right inverse alone would not show a wrong
            // cofactor on the other side.
            Matrix back = m.Inverse.Multiply(m);
            double[] identity = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
            AssertNear(identity, Elements(product));
            AssertNear(identity, Elements(back));
        }

        [Fact]
        public void HalfRoundsToNearestEvenAndOverflowsToInfinity()
        {
            Assert.Equal(0x3C00, H(1f));
            Assert.Equal(0xC000, H(-2f));
            Assert.Equal(0x2E66, H(0.1f));
            // 65504 is the largest finite half, and 65519 is still below the midpoint toward
            // 65536, so it rounds down to it.
            Assert.Equal(0x7BFF, H(65504f));
            Assert.Equal(0x7BFF, H(65519f));
            // 65520 lies halfway between 65504 and 65536: the even side is past the largest half.
            Assert.Equal(0x7C00, H(65520f));
            Assert.Equal(0x7C00, H(1e6f));
            Assert.Equal(0xFC00, H(-1e6f));
            Assert.Equal(0x7C00, H(float.PositiveInfinity));
            // NaN keeps all exponent bits set and a nonzero mantissa, and the exact payload is not
            // checked.
            int nan = H(float.NaN);
            Assert.True((nan & 0x7C00) == 0x7C00 && (nan & 0x3FF) != 0);
            // Ties: 1 + 2^-11 goes down to 1, 1 + 3 * 2^-11 up to 1 + 2^-9.
            Assert.Equal(0x3C00, H(1f + P(-11)));
            Assert.Equal(0x3C02, H(1f + 3 * P(-11)));
            // Subnormals: m * 2^-24.
            Assert.Equal(0x0400, H(P(-14)));
            Assert.Equal(0x0001, H(P(-24)));
            Assert.Equal(0x8001, H(-P(-24)));
            Assert.Equal(0x0003, H(3 * P(-24)));
            // 3 * 2^-25 is 1.5 subnormal steps, a tie that goes to the even step 2.
            Assert.Equal(0x0002, H(3 * P(-25)));
            // Exactly half of the smallest subnormal ties down to the even value zero.
            Assert.Equal(0x0000, H(P(-25)));
            // 0.75 of a step is past the midpoint, so it rounds up to 1.
            Assert.Equal(0x0001, H(1.5f * P(-25)));
            Assert.Equal(0x0000, H(P(-26)));
            // The largest subnormal rounds up into the smallest normal.
            Assert.Equal(0x0400, H(P(-14) - P(-25)));
        }

        [Fact]
        public void IfcGuidIsTheGuidNumberInTwentyTwoBase64Digits()
        {
            Assert.Equal("0$9GJWJuaHqveC0mNeB3C1", IfcGuid.IfcGuid.ToIfcGuid(new Guid("3f2504e0-4f89-11d3-9a0c-0305e82c3301")));
            Assert.Equal("0000000000000000000001", IfcGuid.IfcGuid.ToIfcGuid(new Guid("00000000-0000-0000-0000-000000000001")));
            // 22 six-bit digits hold 132 bits, so the first digit carries only the top 2 of the
            // 128 bits and can reach only 3.
            Assert.Equal("3$$$$$$$$$$$$$$$$$$$$$", IfcGuid.IfcGuid.ToIfcGuid(new Guid("ffffffff-ffff-ffff-ffff-ffffffffffff")));
        }

        [Fact]
        public void TangentsSwapAxesWithinTheZeroToOneRange()
        {
            // Components mapped into 0..1, written as (x, z, -y, w): y = 0.4 stands for -0.2, so -y is 0.6.
            byte[] expected = { 51, 204, 153, 255 };
            // Each value becomes round(v * 255): 0.2 gives 51, 0.8 gives 204, the flipped y of 0.6
            // gives 153 and w gives 255. The Civil 3D writer must produce the same bytes.
            Assert.Equal(expected, Bytes(new TangentU8(0.2, 0.4, 0.8, 1).SerializeTo));
            Assert.Equal(expected, Bytes(new Fuzor_Civil3D.TangentU8(0.2, 0.4, 0.8, 1).SerializeTo));
        }

        private static byte[] Bytes(Action<BinaryWriter> write)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // Disposing the writer flushes it before ToArray, which still reads a closed
                // MemoryStream.
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    write(writer);
                }
                return stream.ToArray();
            }
        }

        private static int H(float f)
        {
            // The raw 16-bit pattern, so the asserts compare exact bits and not rounded floats.
            return new Half(f).value;
        }

        private static float P(int exponent)
        {
            // Powers of two in this range are exact in float, so the tie cases land on true
            // midpoints.
            return (float)Math.Pow(2, exponent);
        }

        private static double[] Elements(Matrix m)
        {
            // Row by row, in the same order as the Matrix constructor's arguments.
            return new[] { m.m00, m.m01, m.m02, m.m03, m.m10, m.m11, m.m12, m.m13, m.m20, m.m21, m.m22, m.m23, m.m30, m.m31, m.m32, m.m33 };
        }

        private static void AssertNear(double[] expected, Vector v)
        {
            AssertNear(expected, new[] { v.x, v.y, v.z, v.w });
        }

        internal static void AssertNear(double[] expected, double[] actual)
        {
            Assert.Equal(expected.Length, actual.Length);
            for (int i = 0; i < expected.Length; i++)
            {
                Assert.True(Math.Abs(expected[i] - actual[i]) < 1e-9, "element " + i + ": expected " + expected[i] + ", got " + actual[i]);
            }
        }
    }

    /// <summary>
    /// The unit factors are process-wide and a sync sets them, so these run beside the link tests.
    /// </summary>
    [Collection("Link")]
    public class UnitTests
    {
        [Fact]
        public void DocumentUnitsConvertToMeters()
        {
            Dictionary<Units, double> meters = new Dictionary<Units, double>
            {
                { Units.Meters, 1 }, { Units.Centimeters, 0.01 }, { Units.Millimeters, 0.001 }, { Units.Micrometers, 1e-6 },
                { Units.Kilometers, 1000 }, { Units.Inches, 0.0254 }, { Units.Feet, 0.3048 }, { Units.Yards, 0.9144 },
                { Units.Miles, 1609.344 }, { Units.Mils, 2.54e-5 }, { Units.Microinches, 2.54e-8 }
            };
            // Fails when Units gains a member that has no expected factor here.
            Assert.Equal(Enum.GetValues(typeof(Units)).Length, meters.Count);
            foreach (KeyValuePair<Units, double> unit in meters)
            {
                Fuzor_Navisworks.FuzorMath.SetUnit(unit.Key);
                Assert.Equal(unit.Key, Fuzor_Navisworks.FuzorMath.documentUnits);
                // Relative check, since the factors range from 2.54e-8 to 1609.344.
                Assert.True(Math.Abs(Fuzor_Navisworks.FuzorMath.DOCUNIT2METER / unit.Value - 1) < 1e-12, unit.Key + ": " + Fuzor_Navisworks.FuzorMath.DOCUNIT2METER);
            }
            // The factor is shared by the whole process, so later link tests must see meters
            // again.
            Fuzor_Navisworks.FuzorMath.SetUnit(Units.Meters);
        }
    }
}
