/*
 * Holds an RGBA color as doubles and writes it to a binary stream as four 32-bit floats in r, g,
 * b, a order.
 */
using System.IO;

namespace Fuzor_Civil3D
{
    public struct Color
    {
        public double r, g, b, a;

        public Color(double r, double g, double b, double a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
        public Color(Color o)
        {
            r = o.r;
            g = o.g;
            b = o.b;
            a = o.a;
        }

        public void SerializeTo(BinaryWriter writer)
        {
            // Each component is narrowed to float, so any precision beyond single precision is
            // lost in the output.
            writer.Write((float)r);
            writer.Write((float)g);
            writer.Write((float)b);
            writer.Write((float)a);
        }
    }
}
