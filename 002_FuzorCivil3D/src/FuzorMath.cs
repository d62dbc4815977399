/*
 * Converts drawing lengths, areas, volumes and angles into display strings, hashes bytes, numbers
 * and strings with 32- and 64-bit FNV-1a, and defines small structs that write mesh vertices, UVs,
 * tangents, indices, material data and BIM parameters to a BinaryWriter. SetUnit stores the
 * document unit and its meters-per-unit factor in static state. The string formatters and
 * VertexUVF32.SerializeTo read that factor at the moment they run, so SetUnit must be called for
 * the active drawing before them. Every formatter sends its numbers through GetPreciseString.
 * BIMParameter shares one static set of already-written string hashes across all instances it
 * serializes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using Fuzor_Navisworks;
using VelneTo;

namespace Fuzor_Civil3D
{
    /// <summary>
    /// The unit systems FuzorMath converts from; Undefined stands for any drawing unit without one.
    /// </summary>
    enum Units {
        Undefined,
        Inches,
        Feet,
        Miles,
        Millimeters,
        Centimeters,
        Meters,
        Kilometers,
        Microinches,
        Mils,
        Yards,
        Micrometers,
        /// <summary>
        /// Kept apart from Feet because SetUnit gives it the survey ratio 1200/3937 m, about
        /// 0.30480061, rather than 0.3048.
        /// </summary>
        USSurveyFeet
    }

    /// Math Tools for Fuzor
    static class FuzorMath
    {
        // Distance unit conversion constants
        public static double DOCUNIT2METER = 1.0; // this is always set based on the active doc

        /// The current document units
        public static Units documentUnits = Units.Feet;

        // A list of available unit systems and their index positions
        public static string[] linearUnitNames = new string[] {
            "Kilometers",
            "Meters",
            "Centimeters",
            "Millimeters",
            "Micrometers",
            "Miles",
            "Miles, Yards, Feet, Inches Fractions",
            "Yards",
            "Yards, Feet, Inches, Fractions",
            "Feet",
            "Feet and Inches",
            "Feet and Inches Fractions",
            "Inches",
            "Inches Fractions",
            "Mils",
            "MicroInches"
        };

        /// Enums of unit systems to make switches easier to read
        public enum LinearUnits {
            /// <summary>
            /// Members follow the same order as linearUnitNames, so the member's integer value
            /// indexes its display name. For example, (int)Feet is 9 and linearUnitNames[9] is
            /// "Feet".
            /// </summary>
            Kilometers,
            Meters,
            Centimeters,
            Millimeters,
            Micrometers,
            Miles,
            MilesYardsFeetInchesFractions,
            Yards,
            YardsFeetInchesFractions,
            Feet,
            FeetInches,
            FeetInchesFractions,
            Inches,
            InchesFractions,
            Mils,
            MicroInches
        }

        public enum AngularUnits {
            Degrees,
            DegreesMinutesSeconds,
            Radians
        }

        /// The current user unit preference
        public static LinearUnits userPrefLinearUnits = LinearUnits.Meters;

        /// <summary>
        /// The index order matches AngularUnits, so (int)DegreesMinutesSeconds is 1 and names the
        /// second entry.
        /// </summary>
        public static string[] angularUnitNames = new string[] {
            "Degrees",
            "Degrees, Minutes and Seconds",
            "Radians"
        };

        // The index value of the currently active unit
        public static AngularUnits userPrefAngularUnits = AngularUnits.Degrees;
        public static int userPrefDecimalPlaces = 3;
        /// <summary>
        /// This is the custom .NET numeric format used by GetPreciseString. The zeros after the
        /// point set the minimum number of decimals, so "0.000" prints 2.5 as 2.500 with the
        /// current culture's decimal separator.
        /// </summary>
        public static string userPrefDecimalPaceZeros = "0.000";
        /// <summary>
        /// This is the denominator every fraction style in GetLengthString starts from before
        /// reduction. With 256, the smallest step is 1/256 inch.
        /// </summary>
        public static int userPrefFractionalPrecision = 256;

        /// <summary>
        /// Returns false only for the inch, foot, yard and mile family, both standard and US
        /// survey. Every other value reaches the default and returns true, including Undefined,
        /// Centimeters and any value not named here.
        /// </summary>
        public static bool IsMetricUnit(Autodesk.AutoCAD.DatabaseServices.UnitsValue a_Value) {
            switch (a_Value) {
                case Autodesk.AutoCAD.DatabaseServices.UnitsValue.Inches:
                case Autodesk.AutoCAD.DatabaseServices.UnitsValue.Feet:
                case Autodesk.AutoCAD.DatabaseServices.UnitsValue.Miles:
                case Autodesk.AutoCAD.DatabaseServices.UnitsValue.MicroInches:
                case Autodesk.AutoCAD.DatabaseServices.UnitsValue.Mils:
                case Autodesk.AutoCAD.DatabaseServices.UnitsValue.Yards:
                case Autodesk.AutoCAD.DatabaseServices.UnitsValue.USSurveyFeet:
                case Autodesk.AutoCAD.DatabaseServices.UnitsValue.USSurveyInch:
                case Autodesk.AutoCAD.DatabaseServices.UnitsValue.USSurveyYard:
                case Autodesk.AutoCAD.DatabaseServices.UnitsValue.USSurveyMile:
                    return false;
                //metric units
                case Autodesk.AutoCAD.DatabaseServices.UnitsValue.Undefined:
                case Autodesk.AutoCAD.DatabaseServices.UnitsValue.Millimeters:
                case Autodesk.AutoCAD.DatabaseServices.UnitsValue.Meters:
                case Autodesk.AutoCAD.DatabaseServices.UnitsValue.Kilometers:
                case Autodesk.AutoCAD.DatabaseServices.UnitsValue.Angstroms:
                case Autodesk.AutoCAD.DatabaseServices.UnitsValue.Microns:
                case Autodesk.AutoCAD.DatabaseServices.UnitsValue.Decimeters:
                case Autodesk.AutoCAD.DatabaseServices.UnitsValue.Dekameters:
                case Autodesk.AutoCAD.DatabaseServices.UnitsValue.Hectometers:
                case Autodesk.AutoCAD.DatabaseServices.UnitsValue.Gigameters:
                case Autodesk.AutoCAD.DatabaseServices.UnitsValue.Astronomical:
                case Autodesk.AutoCAD.DatabaseServices.UnitsValue.LightYears:
                case Autodesk.AutoCAD.DatabaseServices.UnitsValue.Parsecs:
                default:
                    return true;
            }
        }

        // here we turn AutoCAD's units into Fuzor's unit enum
        // undefined is returned for unsupported value
        public static Units ToUnits(Autodesk.AutoCAD.DatabaseServices.UnitsValue a_UnitVal) {
            // The survey inch, yard and mile map to their international units (2 ppm apart). Units
            // with no case here, such as decimeters, map to Undefined, which SetUnit then treats as
            // meters.
            switch (a_UnitVal) {
                case Autodesk.AutoCAD.DatabaseServices.UnitsValue.Inches:
                case Autodesk.AutoCAD.DatabaseServices.UnitsValue.USSurveyInch:
                    return Units.Inches;
                case Autodesk.AutoCAD.DatabaseServices.UnitsValue.Feet:
                    return Units.Feet;
                // Unlike the survey inch, yard and mile, survey feet keep their own value, so
                // SetUnit applies the survey ratio to them.
                case Autodesk.AutoCAD.DatabaseServices.UnitsValue.USSurveyFeet:
                    return Units.USSurveyFeet;
                case Autodesk.AutoCAD.DatabaseServices.UnitsValue.Miles:
                case Autodesk.AutoCAD.DatabaseServices.UnitsValue.USSurveyMile:
                    return Units.Miles;
                case Autodesk.AutoCAD.DatabaseServices.UnitsValue.Millimeters:
                    return Units.Millimeters;
                case Autodesk.AutoCAD.DatabaseServices.UnitsValue.Centimeters:
                    return Units.Centimeters;
                case Autodesk.AutoCAD.DatabaseServices.UnitsValue.Meters:
                    return Units.Meters;
                case Autodesk.AutoCAD.DatabaseServices.UnitsValue.Kilometers:
                    return Units.Kilometers;
                case Autodesk.AutoCAD.DatabaseServices.UnitsValue.MicroInches:
                    return Units.Microinches;
                case Autodesk.AutoCAD.DatabaseServices.UnitsValue.Mils:
                    return Units.Mils;
                case Autodesk.AutoCAD.DatabaseServices.UnitsValue.Yards:
                case Autodesk.AutoCAD.DatabaseServices.UnitsValue.USSurveyYard:
                    return Units.Yards;
                case Autodesk.AutoCAD.DatabaseServices.UnitsValue.Microns:
                    return Units.Micrometers;
                default:
                    return Units.Undefined;
            }
        }

        public static void ReadUnitPreferences() {
        }

        /// Given fuzor's unit system enum, calculate the unit ratios.  
        /// 
        /// The ratio of a fuzor unit from docunit must be multiplied by DOCUNIT2METER to get the number of meters.
        public static void SetUnit(Units units) {
            
            // documentUnits and DOCUNIT2METER are shared statics, so every later length conversion
            // and vertex write uses whatever the last call set.
            documentUnits = units;

            // The reset means Undefined, and any value without a case below, leaves the document
            // treated as meters.
            DOCUNIT2METER = 1.0;

            switch (units) {
                case Units.Meters:
                    DOCUNIT2METER = 1.0;
                    break;
                case Units.Centimeters:
                    DOCUNIT2METER = 0.01;
                    break;
                case Units.Millimeters:
                    DOCUNIT2METER = 0.001;
                    break;
                case Units.Feet:
                    // 12 × 0.0254 gives 0.3048 m per foot. A 10-unit line in a feet drawing
                    // therefore becomes 3.048 m.
                    DOCUNIT2METER = 12f * 0.0254;
                    break;
                case Units.USSurveyFeet:
                    // The survey foot is 1200/3937 ≈ 0.30480061 m, about 2 ppm longer than the
                    // international foot.
                    DOCUNIT2METER = 1200.0 / 3937.0;
                    break;
                case Units.Inches:
                    DOCUNIT2METER = 0.0254;
                    break;
                case Units.Yards:
                    DOCUNIT2METER = 3.0f * 12.0f * 0.0254;
                    break;
                case Units.Kilometers:
                    DOCUNIT2METER = 1000.0;
                    break;
                case Units.Miles:
                    // 5280 × 12 is computed in integer math as 63360 before the double multiply,
                    // giving 1609.344 m per mile.
                    DOCUNIT2METER = 5280 * 12 * 0.0254;
                    break;
                case Units.Micrometers:
                    DOCUNIT2METER = 1.0 / 1000000.0;
                    break;
                case Units.Mils:
                    DOCUNIT2METER = 0.0254 / 1000.0;
                    break;
                case Units.Microinches:
                    DOCUNIT2METER = 0.0254 / 1000000.0;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Formats value with userPrefDecimalPaceZeros and adds one extra decimal for each whole
        /// decade below 1, so small values keep significant digits. Zero returns the pattern string
        /// itself, and infinity or NaN use the default ToString.
        /// </summary>
        public static string GetPreciseString(double value) {
            if (value == 0)
                return userPrefDecimalPaceZeros;
            else if (double.IsInfinity(value) || double.IsNaN(value))
                return "" + value;
            var exampleString = userPrefDecimalPaceZeros;
            // The cast truncates toward zero. 0.5 gives log10 of -0.30, which becomes 0 with no
            // extra digits. 0.05 gives -1.30, which becomes -1. 0.0005 gives -3.30, which becomes
            // -3.
            int precision = (int)Math.Log10(Math.Abs(value));

            if (precision < 0) {
                // For 0.0005 with "0.000", the pattern becomes "0.000000" and prints 0.000500.
                // Values at or above 1 keep the base pattern.
                exampleString += new string('0', -precision);
                return value.ToString(exampleString);
            }

            return value.ToString(exampleString);
        }

        /// <summary>
        /// Converts a length in document units to meters with DOCUNIT2METER, then into
        /// userPrefLinearUnits. The compound styles peel off whole units with truncating casts.
        /// They end with an inch fraction over userPrefFractionalPrecision, reduced by repeated
        /// halving.
        /// </summary>
        public static string GetLengthString(double length) {
            string str;

            double val = length * DOCUNIT2METER;

            switch (userPrefLinearUnits) {
                case LinearUnits.Kilometers:
                    str = GetPreciseString(val / 1000.0) + " km";
                    break;
                case LinearUnits.Meters:
                    str = GetPreciseString(val) + "m";

                    break;
                case LinearUnits.Centimeters:
                    str = GetPreciseString(val * 100) + " cm";
                    break;

                case LinearUnits.Millimeters:
                    str = GetPreciseString(val * 1000.0f) + " mm";
                    break;

                case LinearUnits.Micrometers:
                    str = GetPreciseString(val * 1000000.0f) + " µm";
                    break;

                case LinearUnits.Miles:
                    // 0.000621371 miles per meter.
                    str = GetPreciseString(val * 0.000621371) + " mi";
                    break;

                case LinearUnits.MilesYardsFeetInchesFractions:
                    // Despite its name, this variable first holds miles. Each step keeps the whole
                    // part and scales the remainder to the next unit: 1760 yd per mile, 3 ft per
                    // yard, 12 in per foot.
                    double fInches = val * 0.000621371;
                    long miles, yards, feet, inches;

                    miles = (long)fInches;
                    fInches -= (double)miles;
                    fInches *= 1760.0;

                    yards = (long)fInches;
                    fInches -= (double)yards;
                    fInches *= 3.0;

                    feet = (long)fInches;
                    fInches -= (double)feet;
                    fInches *= 12.0;

                    inches = (long)fInches;
                    fInches -= (double)inches;
                    fInches *= userPrefFractionalPrecision;
                    // The value is truncated, not rounded. A remainder of 0.74 inch with precision
                    // 256 gives 189.44, which becomes 189.
                    long numerator = (long)fInches;
                    long denominator = userPrefFractionalPrecision;

                    //do crude fraction simplification
                    while (numerator % 2 == 0 && denominator > 1) {
                        numerator = numerator / 2;
                        denominator = denominator / 2;
                    }

                    str = String.Format("{0}mi {1}yd {2}ft {3}in {4}/{5}", miles, yards, feet, inches, numerator, denominator);


                    break;

                case LinearUnits.Yards:

                    str = GetPreciseString(val * 1.09361) + " yd";
                    break;
                case LinearUnits.YardsFeetInchesFractions:
                    // 0.9144 m per yard. From here the remainder chain matches the miles case from
                    // yards down.
                    double fInches2 = val / 0.9144;
                    long yards2, feet2, inches2;

                    yards2 = (long)fInches2;
                    fInches2 -= (double)yards2;
                    fInches2 *= 3.0;

                    feet2 = (long)fInches2;
                    fInches2 -= (double)feet2;
                    fInches2 *= 12.0;

                    inches2 = (long)fInches2;
                    fInches2 -= (double)inches2;
                    fInches2 *= userPrefFractionalPrecision;
                    long numerator2 = (long)fInches2;
                    long denominator2 = userPrefFractionalPrecision;

                    //do crude fraction simplification
                    while (numerator2 % 2 == 0 && denominator2 > 1) {
                        numerator2 = numerator2 / 2;
                        denominator2 = denominator2 / 2;
                    }

                    str = String.Format("{0}yd {1}ft {2}in {3}/{4}", yards2, feet2, inches2, numerator2, denominator2);

                    break;

                case LinearUnits.Feet:

                    // Uses the rounded factor of 3.28084 ft per meter.
                    str = GetPreciseString(val * 3.28084) + " ft";
                    break;

                case LinearUnits.FeetInches:
                    // Gives whole feet, then decimal inches. For example, 1 m becomes 3.28084 ft,
                    // so 3ft, and 0.28084 × 12 = 3.370 in.
                    double fInches3 = val * 3.28084;

                    long iFeet = (long)fInches3;
                    fInches3 -= (double)iFeet;
                    fInches3 *= 12.0;
                    str = String.Format("{0}ft {1}in", iFeet, GetPreciseString(fInches3));
                    break;

                case LinearUnits.FeetInchesFractions:
                    // For 1 m: 3.28084 ft gives 3 ft. The remainder × 12 = 3.37008 gives 3 in.
                    // Then 0.37008 × 256 = 94.74 gives 94, reduced to 47/128, producing "3ft 3in
                    // 47/128".
                    double fInches4 = val * 3.28084;

                    long iFeet2 = (long)fInches4;
                    fInches4 -= (double)iFeet2;
                    fInches4 *= 12.0;

                    long iInches = (long)fInches4;
                    fInches4 -= (double)iInches;
                    fInches4 *= userPrefFractionalPrecision;
                    long numerator3 = (long)fInches4;
                    long denominator3 = userPrefFractionalPrecision;
                    while (numerator3 % 2 == 0 && denominator3 > 1) {
                        numerator3 = numerator3 / 2;
                        denominator3 = denominator3 / 2;
                    }


                    str = string.Format("{0}ft {1}in {2}/{3}", iFeet2, iInches, numerator3, denominator3);

                    break;

                case LinearUnits.Inches:

                    str = GetPreciseString(val * 39.3701) + " in";
                    break;

                case LinearUnits.InchesFractions:
                    // 39.3701 inches per meter, giving whole inches followed by the reduced
                    // fraction.
                    double fInch = val * 39.370100;
                    long iInch = (long)fInch;
                    fInch -= (double)iInch;
                    fInch *= userPrefFractionalPrecision;
                    long numerator4 = (long)fInch;
                    long denominator4 = userPrefFractionalPrecision;
                    while (numerator4 % 2 == 0 && denominator4 > 1) {
                        numerator4 = numerator4 / 2;
                        denominator4 = denominator4 / 2;
                    }
                    str = string.Format("{0}in {1}/{2}", iInch, numerator4, denominator4);
                    break;

                case LinearUnits.Mils:

                    // 39370.1 mils per meter, which is 1000 per inch.
                    str = GetPreciseString(val * 39370.1) + " mil";

                    break;

                case LinearUnits.MicroInches:
                    str = GetPreciseString(val * 39370100.0) + " µi";
                    break;
                default:
                    // Preference values with no case fall back to meters.
                    str = GetPreciseString(val) + " m";
                    break;
            }

            return str;
        }

        /// <summary>
        /// Same flow as GetLengthString, but length here holds squared document units, so the
        /// factor is applied twice. There are no compound area styles; each compound linear
        /// preference prints a decimal area in its largest unit.
        /// </summary>
        public static string GetAreaString(double length) {
            string str;
            double val = length * DOCUNIT2METER * DOCUNIT2METER;

            switch (userPrefLinearUnits) {
                case LinearUnits.Kilometers:
                    str = GetPreciseString(val / 1000000.0) + " km²";

                    break;

                case LinearUnits.Meters:
                    str = GetPreciseString(val) + "m²";

                    break;

                case LinearUnits.Centimeters:
                    str = GetPreciseString(val * 10000) + " cm²";
                    break;

                case LinearUnits.Millimeters:
                    str = GetPreciseString(val * 1000000.0) + " mm²";
                    break;

                case LinearUnits.Micrometers:
                    str = GetPreciseString(val * 1000000000000.0) + " µm²";
                    break;

                case LinearUnits.Miles:
                case LinearUnits.MilesYardsFeetInchesFractions:
                    // About 3.861e-7 square miles per square meter. The compound miles style
                    // shares this case.
                    str = GetPreciseString(val * 3.86101919641e-7) + " mi²";
                    break;

                case LinearUnits.Yards:
                case LinearUnits.YardsFeetInchesFractions:
                    str = GetPreciseString(val * 1.1959828321) + " yd²";
                    break;

                case LinearUnits.Feet:
                case LinearUnits.FeetInches:
                case LinearUnits.FeetInchesFractions:
                    // 10.7639 ft² per m², which is 3.28084 squared.
                    str = GetPreciseString(val * 10.7639111056) + " ft²";
                    break;

                case LinearUnits.Inches:
                case LinearUnits.InchesFractions:
                    str = GetPreciseString(val * 1550.00477401) + " in²";
                    break;

                case LinearUnits.Mils:
                    str = GetPreciseString(val * 1550004774.01) + " mil²";
                    break;

                case LinearUnits.MicroInches:
                    str = GetPreciseString(val * 1550004774010000.0) + " µi²";
                    break;
                default:
                    str = GetPreciseString(val) + " m²";
                    break;
            }
            return str;
        }

        /// <summary>
        /// Cubes the factor for a volume in document units. Compound preferences again print a
        /// plain decimal in their largest unit.
        /// </summary>
        public static string GetVolumeString(double length) {
            string str;
            double val = length * DOCUNIT2METER * DOCUNIT2METER * DOCUNIT2METER;

            switch (userPrefLinearUnits) {
                case LinearUnits.Kilometers:
                    str = GetPreciseString(val / 1000000000.0) + " km³";
                    break;

                case LinearUnits.Meters:
                    str = GetPreciseString(val) + "m³";
                    break;

                case LinearUnits.Centimeters:
                    str = GetPreciseString(val * 1000000.0f) + " cm³";
                    break;

                case LinearUnits.Millimeters:
                    str = GetPreciseString(val * 1000000000.0) + " mm³";
                    break;

                case LinearUnits.Micrometers:
                    str = GetPreciseString(val * 1e18) + " µm³";
                    break;

                case LinearUnits.Miles:
                case LinearUnits.MilesYardsFeetInchesFractions:
                    str = GetPreciseString(val * 2.399125359092478e-10) + " mi³";
                    break;

                case LinearUnits.Yards:
                case LinearUnits.YardsFeetInchesFractions:
                    str = GetPreciseString(val * 1.3079387850128807) + " yd³";
                    break;

                case LinearUnits.Feet:
                case LinearUnits.FeetInches:
                case LinearUnits.FeetInchesFractions:
                    // 35.3147 ft³ per m³, which is 3.28084 cubed.
                    str = GetPreciseString(val * 35.31467011169671) + " ft³";
                    break;

                case LinearUnits.Inches:
                case LinearUnits.InchesFractions:
                    str = GetPreciseString(val * 61023.84295325111) + " in³";
                    break;

                case LinearUnits.Mils:
                    str = GetPreciseString(val * 6.10238429532511e13) + " mil³";
                    break;

                case LinearUnits.MicroInches:
                    str = GetPreciseString(val * 6.10238429532511e22) + " µi³";
                    break;
                default:
                    str = GetPreciseString(val) + " m³";
                    break;
            }

            return str;
        }

        /// <summary>
        /// Takes an angle in degrees: the Degrees case prints it unchanged, and Radians multiplies
        /// by 0.0174533, which is π/180. The angle is not scaled by DOCUNIT2METER.
        /// </summary>
        public static string GetAngleString(double angle) {
            string str;
            switch (userPrefAngularUnits) {
                case AngularUnits.Degrees:
                    str = GetPreciseString(angle) + "°";
                    break;
                case AngularUnits.DegreesMinutesSeconds:

                    double r = angle;
                    // For 30.5125: the whole part gives 30°. The remainder × 60 = 30.75 gives 30'.
                    // Then 0.75 × 60 = 45 seconds, printed through GetPreciseString as 45.000.
                    long degrees = (long)r;
                    r -= (double)degrees;
                    r *= 60.0;
                    long minutes = (long)r;
                    r -= (double)minutes;
                    r *= 60.0;
                    str = string.Format("{0}° {1}' {2}", degrees, minutes, GetPreciseString(r));

                    break;
                case AngularUnits.Radians:
                    str = GetPreciseString(angle * 0.0174533) + "㎭";

                    break;
                default:
                    str = GetPreciseString(angle) + "°";

                    break;
            }
            return str;
        }

        /// Converts an unsigned value to an unsigned byte.  The value must be between [0, 1]
        public static byte CompressToU8(double val) {
            // Scales 0..1 to 0..255 and rounds with Math.Round's default to-even rule, so 0.5
            // becomes 127.5 and then 128. Results outside the byte range clamp to 0 or 255.
            val = Math.Round(val * 255);
            if (val > 255)
                return 255;
            else if (val < 0)
                return 0;
            else
                return (byte)val;
        }

        /// Hashes a given set of bytes
        public static UInt32 ByteHash32(byte[] data) {
            // 32-bit FNV-1a: start from the offset basis, then XOR each byte and multiply by the
            // FNV prime, wrapping modulo 2^32. An empty array returns 2166136261.
            UInt32 hash = 2166136261;
            for (int i = 0; i < data.Length; ++i) {
                hash = hash ^ data[i];
                hash = hash * 16777619;
            }

            return hash;
        }

        //Similar to above but is it's own function for code readability
        public static UInt32 StartByteHash32() {
            // Returns the same basis as ByteHash32. Calling this and then ContinueByteHash32 over
            // the same bytes equals ByteHash32, and chaining over several arrays hashes their
            // concatenation.
            return 2166136261;
        }

        //Similar to above but is it's own function for code readability
        public static UInt32 ContinueByteHash32(byte[] data, UInt32 uiValue) {
            // The same FNV-1a step as ByteHash32, applied to a running hash the caller passes in.
            for (int i = 0; i < data.Length; ++i) {
                uiValue = uiValue ^ data[i];
                uiValue = uiValue * 16777619;
            }

            return uiValue;
        }

        //Similar to above but is it's own function for code readability
        public static UInt32 ContinueByteHash32(UInt32 data, UInt32 uiValue) {
            // Feeds the four bytes of data low byte first, the same as hashing its little-endian
            // byte array. For example, 0x11223344 is folded as 0x44, 0x33, 0x22, then 0x11.
            for (int i = 0; i < 4; ++i) {
                int shift = i * 8;
                UInt32 mask = 0xffu << shift;

                uiValue = uiValue ^ ((data & mask) >> shift);
                uiValue = uiValue * 16777619;
            }

            return uiValue;
        }

        /// Hashes a given set of bytes
        public static UInt64 ByteHash64(byte[] data) {
            // 64-bit FNV-1a with its offset basis and prime. An empty array returns the basis.
            UInt64 hash = 14695981039346656037;
            for (int i = 0; i < data.Length; ++i) {
                hash = hash ^ data[i];
                hash = hash * 1099511628211;
            }

            return hash;
        }

        //Similar to above but is it's own function for code readability
        public static UInt64 StartByteHash64() {
            // Returns the same basis as ByteHash64, so chained ContinueByteHash64 calls over byte
            // arrays equal one ByteHash64 over their concatenation.
            return 14695981039346656037;
        }

        //Similar to above but is it's own function for code readability
        public static UInt64 ContinueByteHash64(byte[] data, UInt64 uiValue) {
            for (int i = 0; i < data.Length; ++i) {
                uiValue = uiValue ^ data[i];
                uiValue = uiValue * 1099511628211;
            }

            return uiValue;
        }

        //Similar to above but is it's own function for code readability
        public static UInt64 ContinueByteHash64(UInt64 data, UInt64 uiValue) {
            // Folds eight bytes, least significant first.
            for (int i = 0; i < 8; ++i) {
                UInt64 mask = 0xfful << (i * 8);

                UInt64 val = (data & mask) >> (i * 8);
                uiValue = uiValue ^ val;
                uiValue = uiValue * 1099511628211;
            }

            return uiValue;
        }

        //Similar to above but is it's own function for code readability
        public static UInt64 ContinueByteHash64(Int64 data, UInt64 uiValue) {
            for (int i = 0; i < 8; ++i) {
                UInt64 mask = 0xfful << (i * 8);
                // The cast keeps the two's-complement bits, so -1 is folded as eight 0xFF bytes.
                // VertexUVF32.ContinueHash64 feeds negative coordinates through this overload.
                UInt64 val = (((UInt64)data) & mask) >> (i * 8);
                uiValue = uiValue ^ val;
                uiValue = uiValue * 1099511628211;
            }

            return uiValue;
        }

        //Similar to above but is it's own function for code readability
        public static UInt64 ContinueByteHash64(UInt32 data, UInt64 uiValue) {
            // Only four bytes are folded, so a value passed here hashes differently from the same
            // value passed to the UInt64 overload.
            for (int i = 0; i < 4; ++i) {
                UInt32 mask = 0xffu << (i * 8);

                UInt64 val = (data & mask) >> (i * 8);
                uiValue = uiValue ^ val;
                uiValue = uiValue * 1099511628211;
            }

            return uiValue;
        }

        //Similar to above but is it's own function for code readability
        public static UInt64 ContinueByteHash64(Int32 data, UInt64 uiValue) {
            // The int is reinterpreted as UInt32 and widened with zero upper bits, so eight bytes
            // are folded and the last four are always zero. The result equals the UInt64 overload
            // applied to (UInt64)(UInt32)data, not the UInt32 overload.
            for (int i = 0; i < 8; ++i) {
                UInt64 mask = 0xfful << (i * 8);

                UInt64 val = ((UInt32)data & mask) >> (i * 8);
                uiValue = uiValue ^ val;
                uiValue = uiValue * 1099511628211;
            }

            return uiValue;
        }

        /// Hashes a given  utf-8 string to a 32 bit value.  This should be cast-compatible with Unreal
        public static UInt32 UTF8StringHash32(string str) {
            // UTF-8 encodes the string, then runs 32-bit FNV-1a with a case fold.
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(str);

            UInt32 hash = 2166136261;
            for (int i = 0; i < bytes.Length; ++i) {
                uint wc = bytes[i];
                // Bytes up to 127 get bit 0x20 set, which maps A–Z onto a–z. ASCII characters
                // without that bit change too, so '@' (0x40) hashes as '`' (0x60). Multi-byte
                // UTF-8 sequences, whose bytes are all above 127, hash as written.
                if (wc <= 127)
                    wc |= 0x20; //tolower

                hash = hash ^ wc;
                hash = hash * 16777619;
            }

            return hash;
        }


        /// Hashes a given string to a 32 bit value
        public static UInt32 UTF8StringHash32NoLowercase(string str) {
            // Plain FNV-1a over the UTF-8 bytes, so case matters.
            return ByteHash32(System.Text.Encoding.UTF8.GetBytes(str));
        }

        /// Hashes a given  utf-8 string to a 64 bit value.  This should be cast-compatible with Unreal
        public static UInt64 UTF8StringHash64(string str) {
            // The 64-bit counterpart of UTF8StringHash32, with the same bit-0x20 fold.
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(str);

            UInt64 hash = 14695981039346656037;
            for (int i = 0; i < bytes.Length; ++i) {
                ulong wc = bytes[i];
                if (wc <= 127)
                    wc |= 0x20; //tolower

                hash = hash ^ wc;
                hash = hash * 1099511628211;
            }

            return hash;
        }

        /// Hashes a given string to a 64 bit value
        public static UInt64 UTF8StringHash64NoLowercase(string str) {
            return ByteHash64(System.Text.Encoding.UTF8.GetBytes(str));
        }

        /// Hashes a given UTF-16 string to a 32 bit value.
        public static UInt32 UTF16StringHash32(string str) {
            // Folds each UTF-16 code unit as one 16-bit value, not as two bytes. For pure ASCII
            // text this gives the same hash as UTF8StringHash32NoLowercase, because each char
            // equals its UTF-8 byte.
            char[] bytes = str.ToCharArray();

            UInt32 hash = 2166136261;
            for (int i = 0; i < bytes.Length; ++i) {
                hash = hash ^ bytes[i];
                hash = hash * 16777619;
            }

            return hash;
        }

        /// Hashes a given utf-16 string to a 64 bit value.
        public static UInt64 UTF16StringHash64(string str) {
            // The 64-bit counterpart, which likewise matches UTF8StringHash64NoLowercase for pure
            // ASCII text.
            char[] bytes = str.ToCharArray();

            UInt64 hash = 14695981039346656037;
            for (int i = 0; i < bytes.Length; ++i) {
                hash = hash ^ bytes[i];
                hash = hash * 1099511628211;
            }

            return hash;
        }

        // tests a and b for approximate equality within epsilon
        public static bool Similar(float a, float b, float epsilon) {
            // The comparison is strict, so a difference exactly equal to epsilon does not count as
            // similar. For example, 1.0 and 1.0078125 with epsilon 1/128 return false.
            return Math.Abs(a - b) < epsilon;
        }

        // tests a and b for approximate equality within epsilon
        public static bool Similar(double a, double b, double epsilon) {
            return Math.Abs(a - b) < epsilon;
        }

        // tests a and b for approximate equality within epsilon
        public static bool Similar(decimal a, decimal b, decimal epsilon) {
            return Math.Abs(a - b) < epsilon;
        }
    }

    /// <summary>
    /// Stores the vertex attributes of a vertex.
    /// </summary>
    struct VertexUVF32 {
        /// <summary>
        /// Position stays double in document units; the normal and UVs are narrowed to float here.
        /// </summary>
        public VertexUVF32(double x, double y, double z, double nx, double ny, double nz, double tu, double tv, uint materialId, uint compositeIndex) {
            this.x = x;
            this.y = y;
            this.z = z;
            this.nx = (float)nx;
            this.ny = (float)ny;
            this.nz = (float)nz;
            this.tu = (float)tu;
            this.tv = (float)tv;
            this.materialId = materialId;
            this.compositeIndex = compositeIndex;
        }

        public VertexUVF32(VertexUVF32 rhs) {
            this.x = rhs.x;
            this.y = rhs.y;
            this.z = rhs.z;
            this.nx = rhs.nx;
            this.ny = rhs.ny;
            this.nz = rhs.nz;
            this.tu = rhs.tu;
            this.tv = rhs.tv;
            this.materialId = rhs.materialId;
            this.compositeIndex = rhs.compositeIndex;
        }

        public double x;
        public double y;
        public double z;
        public float nx;
        public float ny;
        public float nz;
        public float tu;
        public float tv;
        public UInt32 materialId;
        public UInt32 compositeIndex;

        public void SerializeTo(BinaryWriter writer) {
            // Position is scaled to meters with the current DOCUNIT2METER and written as (x, z,
            // -y), so the drawing's Z axis becomes the second output axis. The normal below uses
            // the same swap and is written through Half.
            writer.Write((float)((x) * FuzorMath.DOCUNIT2METER)); //write x
            writer.Write((float)((z) * FuzorMath.DOCUNIT2METER)); //write y
            writer.Write((float)((-y) * FuzorMath.DOCUNIT2METER)); //write z
            writer.Write(new Half(nx).value); //write normal
            writer.Write(new Half(nz).value);
            writer.Write(new Half(-ny).value);
            writer.Write(new Half(0).value); //write tangent

            writer.Write(tu);
            writer.Write(tv);
        }

        /// <summary>
        /// Position goes through MultiplyPosition and the normal through MultiplyRotation, both
        /// still in document units. Call this before SerializeTo, which does the scaling to meters.
        /// </summary>
        public void TransformBy(Matrix m) {
            m.MultiplyPosition(ref x, ref y, ref z);
            m.MultiplyRotation(ref nx, ref ny, ref nz);
        }

        //checks equality on everything including composite index
        public bool Equals(VertexUVF32 o) {
            // Position must match exactly. Each normal and UV component may differ by less than
            // 1/128. Material and composite ids must match exactly.
            if (x != o.x || y != o.y || z != o.z)
                return false;
            if (!FuzorMath.Similar((double)nx, (double)o.nx, 1.0 / 128.0) || !FuzorMath.Similar((double)ny, (double)o.ny, 1.0 / 128.0) || !FuzorMath.Similar((double)nz, (double)o.nz, 1.0 / 128.0))
                return false;
            ;

            if (!FuzorMath.Similar((double)tu, (double)o.tu, 1.0 / 128.0) || !FuzorMath.Similar((double)tv, (double)o.tv, 1.0 / 128.0))
                return false;

            if (materialId != o.materialId || compositeIndex != o.compositeIndex)
                return false;

            return true;
        }

        public override int GetHashCode() {
            // Combines only the position's hashes; normals, UVs and ids do not affect it.
            return (x.GetHashCode() * 13 + y.GetHashCode()) * 13 + z.GetHashCode();
        }

        public UInt64 ContinueHash64(UInt64 curHash) {
            // Quantizes by truncating toward zero at 0.001, so x = 1.23456 gives 1234 and -0.0009
            // gives 0. Only position and normal feed this hash; UVs, material and composite ids do
            // not.
            curHash = FuzorMath.ContinueByteHash64((Int64)(x * 1000.0), curHash);
            curHash = FuzorMath.ContinueByteHash64((Int64)(y * 1000.0), curHash);
            curHash = FuzorMath.ContinueByteHash64((Int64)(z * 1000.0), curHash);
            curHash = FuzorMath.ContinueByteHash64((Int64)(nx * 1000.0), curHash);
            curHash = FuzorMath.ContinueByteHash64((Int64)(ny * 1000.0), curHash);
            curHash = FuzorMath.ContinueByteHash64((Int64)(nz * 1000.0), curHash);

            return curHash;
        }
    }

    /// <summary>
    /// Stores UVs in a 32 bit float format.  Each coordinate is one 32 bit floating point value.
    /// </summary>
    struct UVF32 {
        /// <summary>
        /// Stored as double and narrowed to float on write.
        /// </summary>
        public UVF32(double tu, double tv) {
            this.tu = tu;
            this.tv = tv;
        }
        public double tu;
        public double tv;

        public void SerializeTo(BinaryWriter writer) {
            writer.Write((float)tu);
            writer.Write((float)tv);
        }
    }

    /// Tangent vector where each coordinate is compressed to an unsigned byte
    struct TangentU8 {
        public TangentU8(double x, double y, double z, double w) {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public double x;
        public double y;
        public double z;
        public double w; //w is used for detecting mirrors

        /// <summary>
        /// Uses the same axis swap as the vertex position, (x, z, -y), then w; each component goes
        /// through CompressToU8 and is clamped to one byte, so it is mapped into 0..1, where -y is
        /// 1 - y.
        /// </summary>
        public void SerializeTo(BinaryWriter writer) {
            writer.Write(FuzorMath.CompressToU8(this.x));
            writer.Write(FuzorMath.CompressToU8(this.z));
            writer.Write(FuzorMath.CompressToU8(1 - this.y));
            writer.Write(FuzorMath.CompressToU8(this.w));
        }
    }

    /// <summary>
    /// For indexed mesh, stores the index numbers in a 32bit integer format
    /// </summary>
    struct Index32 {
        public Index32(UInt32 index) {
            this.index = index;
        }

        public UInt32 index;
        public void SerializeTo(BinaryWriter writer) {
            // BinaryWriter writes this as four little-endian bytes.
            writer.Write(index);
        }
    }

    struct Index16
    {
        public Index16(UInt16 index)
        {
            this.index = index;
        }

        public UInt16 index;

        public void SerializeTo(BinaryWriter writer)
        {
            // BinaryWriter writes this as two little-endian bytes.
            writer.Write(index);
        }
    }

    /// Informs which material a triangle is rendered with
    struct MaterialId {
        public MaterialId(UInt32 id) {
            this.id = id;
        }

        public UInt32 id;

        public static UInt32 c_dwPointCloudMaterial = 0xfffffffdu;

        public void SerializeTo(BinaryWriter writer) {
            writer.Write(id);
        }
    }

    struct CompositeIndex {
        public CompositeIndex(UInt32 index) {
            this.index = index;
        }

        public UInt32 index;

        public void SerializeTo(BinaryWriter writer) {
            writer.Write(index);
        }
    }

    struct MaterialAABB {
        public MaterialAABB(int id, Vector min, Vector max) {
            this.id = id;
            this.min = min;
            this.max = max;
        }

        public Vector min;
        public Vector max;
        public int id;

        /// <summary>
        /// The write order is min, max, then id, which differs from the field declaration order.
        /// </summary>
        public void SerializeTo(BinaryWriter writer) {
            min.SerializeTo(writer);
            max.SerializeTo(writer);
            writer.Write(id);
        }
    }

    /// <summary>
    /// A parameter's identity is the pair of 32-bit FNV-1a hashes of its name and value, each taken
    /// over UTF-16LE bytes. The static sStringHashes records which of those hashes have already
    /// been written, so each string's text is sent once.
    /// </summary>
    internal class BIMParameter : INetworkSerializable {
        private static readonly object stringHashesLock = new object();
        /// <summary>
        /// Shared by all instances and kept between calls. A hash added here is not written in full
        /// again by SerializeTo while it stays in the set.
        /// </summary>
        public static HashSet<UInt32> sStringHashes = new HashSet<uint>();

        public BIMParameter(String name, String value, String groupname, UInt32 compositeId = UInt32.MaxValue) {
            mParamName = name;
            // Hashing Encoding.Unicode bytes gives a different value from UTF16StringHash32 for
            // the same text, because that method folds whole chars.
            mParamNameHash = FuzorMath.ByteHash32(Encoding.Unicode.GetBytes(name));
            mParamValue = value;
            mParamValueHash = FuzorMath.ByteHash32(Encoding.Unicode.GetBytes(value));
            mParamGroupName = groupname;

            // The constructor always adds one id, UInt32.MaxValue when none is passed. The field
            // is readonly only as a reference, so the set's contents can still grow, and it keeps
            // ids sorted and unique.
            mCompositeId = new SortedSet<uint>();

            mCompositeId.Add(compositeId);

            // The combined hash is FNV-1a over the name hash's four bytes, then the value hash's,
            // each low byte first.
            UInt32 hash = FuzorMath.StartByteHash32();
            hash = FuzorMath.ContinueByteHash32(mParamNameHash, hash);
            hash = FuzorMath.ContinueByteHash32(mParamValueHash, hash);

            mHashCode = (int)hash;
        }

        public readonly String mParamName;
        public readonly UInt32 mParamNameHash;
        public readonly String mParamValue;
        public readonly UInt32 mParamValueHash;
        public readonly String mParamGroupName;
        public readonly SortedSet<UInt32> mCompositeId;

        public readonly int mHashCode;
        public override int GetHashCode() {
            return mHashCode;
        }
        public override bool Equals(Object obj) {
            if (obj == null || !(obj is BIMParameter))
                return false;
            BIMParameter rhs = (BIMParameter)obj;

            // Only the two hashes are compared; group name and composite ids do not affect
            // equality, in line with GetHashCode.
            return rhs.mParamNameHash == mParamNameHash && rhs.mParamValueHash == mParamValueHash;
        }

        public void SerializeTo(BinaryWriter writer) {
            // The lock makes each check-and-add on sStringHashes atomic. Two threads writing the
            // same parameter therefore cannot both send the string or both skip it.
            lock (stringHashesLock) {
                bool pnameHashExists = sStringHashes.Contains(mParamNameHash);
                // For each string, the format is a bool saying whether the hash was already sent,
                // the 32-bit hash, then the UTF-16 string only when the bool is false. A reader
                // therefore has to remember earlier strings by hash, in the order they were
                // written.
                writer.Write(pnameHashExists);
                writer.Write(mParamNameHash);

                if (!pnameHashExists) {
                    sStringHashes.Add(mParamNameHash);
                    FuzorCommand.SerializeString(mParamName, Encoding.Unicode, writer); //name
                }

                bool pvalHashExists = sStringHashes.Contains(mParamValueHash);
                writer.Write(pvalHashExists);
                writer.Write(mParamValueHash);
                if (!pvalHashExists) {
                    sStringHashes.Add(mParamValueHash);
                    FuzorCommand.SerializeString(mParamValue, Encoding.Unicode, writer); //value
                }
            }

            // The group name is always written in full, with no hash sharing.
            FuzorCommand.SerializeString(mParamGroupName, Encoding.Unicode, writer);

            // Writes the count, then each id in ascending order. ElementAt walks the sorted set
            // from its start on each call.
            writer.Write(mCompositeId.Count);
            for (int i = 0; i < mCompositeId.Count; ++i)
                writer.Write(mCompositeId.ElementAt(i));

            writer.Write(false); //unittype

        }
    }

    internal class InstanceInfo {
        /// <summary>
        /// Pairs a geometry symbol id with its parameter list. The list reference is stored, not
        /// copied, so later changes made through the caller's list show here.
        /// </summary>
        public InstanceInfo(UInt64 geometrySymbolId, List<BIMParameter> bimParams)
        {
            mGeometrySymbolId = geometrySymbolId;
            mBIMParams = bimParams;
        }
        public UInt64 mGeometrySymbolId;
        public List<BIMParameter> mBIMParams;
    }

}
