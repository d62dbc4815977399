/*
 * Formats lengths, areas, volumes and angles as text in the user's preferred Navisworks units,
 * hashes bytes, strings and integers with FNV-1a, and defines small vertex, index and bounding-box
 * structs that write themselves to a BinaryWriter. ReadUnitPreferences fills the static preference
 * fields from the registry, and SetUnit sets DOCUNIT2METER for the document's unit. The
 * Get...String methods and VertexUVF32.SerializeTo read those shared fields. Every length, area
 * and volume is first scaled from document units to meters, then to the preferred unit, and
 * GetPreciseString turns the number into text using the preferred decimal pattern. The Start and
 * Continue hash methods let callers fold several values into one hash, as
 * VertexUVF32.ContinueHash64 does.
 */
using System;
using System.Text;
using VelneTo;
using System.IO;

using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;

namespace Fuzor_Navisworks
{
    static class FuzorMath
    {

        //docunit to meter conversion
        public static double DOCUNIT2METER = 1;
        /// <summary>
        /// Set together with DOCUNIT2METER by SetUnit; nothing else in this class reads it.
        /// </summary>
        public static Autodesk.Navisworks.Api.Units documentUnits = Units.Feet;



        //user unit preferences
        public static string[] linearUnitNames = new string[]
            {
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
        /// <summary>
        /// Members are in the same order as linearUnitNames because ReadUnitPreferences casts the
        /// index of the matching name to this enum; inserting or reordering an entry in one without
        /// the other shifts every mapping.
        /// </summary>
        public enum LinearUnits
        {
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
        };
        /// <summary>
        /// Drives the switch in GetLengthString, GetAreaString and GetVolumeString, and stays
        /// Meters unless ReadUnitPreferences finds a matching registry name.
        /// </summary>
        public static LinearUnits userPrefLinearUnits = LinearUnits.Meters;

        /// <summary>
        /// Index-matched to AngularUnits in the same way that linearUnitNames is matched to
        /// LinearUnits.
        /// </summary>
        public static string[] angularUnitNames = new string[]
            {
                "Degrees",
                "Degrees, Minutes and Seconds",
                "Radians"
            };
        public enum AngularUnits
        {
            Degrees,
            DegreesMinutesSeconds,
            Radians
        };
        public static AngularUnits userPrefAngularUnits = AngularUnits.Degrees;

        /// <summary>
        /// userPrefDecimalPlaces and userPrefDecimalPaceZeros must agree, with one zero in the
        /// pattern for each decimal place; GetPreciseString reads only the pattern.
        /// </summary>
        public static int userPrefDecimalPlaces = 3;
        public static string userPrefDecimalPaceZeros = "0.000";

        /// <summary>
        /// Denominator for the fraction formats. The halving loops in GetLengthString reduce it, so
        /// 128/256 becomes 1/2; the reduction works out only when the value is a power of two, as
        /// this default is.
        /// </summary>
        public static int userPrefFractionalPrecision = 256;


        /// <summary>
        /// Reads the Navisworks display-unit options from the current user's registry and stores
        /// them in the static preference fields. Each setting is handled on its own, and a unit
        /// name that matches nothing keeps the previous value, so the defaults above hold until a
        /// match is found.
        /// </summary>
        public static void ReadUnitPreferences()
        {
            string dispUnitsPathManage = "HKEY_CURRENT_USER\\Software\\Autodesk\\Navisworks Manage x64\\14.0\\GlobalOptions\\interface\\disp_units";
            string dispUnitsPathSimulate = "HKEY_CURRENT_USER\\Software\\Autodesk\\Navisworks Simulate x64\\14.0\\GlobalOptions\\interface\\disp_units";

            //if accessing manage path fails, fall back onto simulate path
            string linearUnit = (string)Microsoft.Win32.Registry.GetValue(dispUnitsPathManage, "linear_format", "0");
            // Registry.GetValue returns null when the key itself is absent and returns the
            // supplied default "0" when only the value is absent, so this fallback happens only
            // when the Manage key does not exist.
            if (linearUnit == null)
            {
                // Replacing the path variable makes the angular, decimal and fraction reads below
                // use the Simulate key as well.
                dispUnitsPathManage = dispUnitsPathSimulate;
                linearUnit = (string)Microsoft.Win32.Registry.GetValue(dispUnitsPathManage, "linear_format", "0");
            }

            string angularUnit = (string)Microsoft.Win32.Registry.GetValue(dispUnitsPathManage, "angular_format", "0");
            string unitDisplayPrecision = (string)Microsoft.Win32.Registry.GetValue(dispUnitsPathManage, "decimal_places", "0");
            string fractionalPrecision = (string)Microsoft.Win32.Registry.GetValue(dispUnitsPathManage, "fractional_precision", "0");

            //find the linear unit
            if (linearUnit != null)
            {
                // The longest name the value ends with wins, so a stored "Feet and Inches" or
                // "MicroInches" is not taken as Inches. If nothing matches, the previous preference
                // stays.
                int matchLength = 0;
                for (int i = 0; i < linearUnitNames.Length; i++)
                {
                    if ( linearUnit.EndsWith(linearUnitNames[i]) && linearUnitNames[i].Length > matchLength)
                    {
                        userPrefLinearUnits = (LinearUnits)i;
                        matchLength = linearUnitNames[i].Length;
                    }
                }
            }

            //find the angular unit
            if (angularUnit != null)
            {
                for (int i = 0; i < angularUnitNames.Length; i++)
                {
                    // The first suffix match wins here. No angular name is the tail of another, so
                    // the order of the names does not change the result.
                    if (angularUnit.EndsWith(angularUnitNames[i]))
                    {
                        userPrefAngularUnits = (AngularUnits)i;
                        break;
                    }
                }
            }

            //find the number of decimal places shown for units
            if (unitDisplayPrecision != null)
            {
                // The number comes from the text after the first space; a value with no space, or
                // one that starts with a space, leaves the decimal settings unchanged.
                var spaceIndex = unitDisplayPrecision.IndexOf(' ');
                // TryParse writes straight into userPrefDecimalPlaces, and the pattern is rebuilt
                // only when parsing succeeds.
                if (spaceIndex > 0 && Int32.TryParse(unitDisplayPrecision.Substring(spaceIndex + 1), out userPrefDecimalPlaces))
                {
                    // For example, 2 places gives "0.00". The pattern is copied to VelneToMath so
                    // both formatters print the same precision.
                    userPrefDecimalPaceZeros = "0." + new string('0', userPrefDecimalPlaces);
                    VelneToMath.userPrefDecimalPaceZeros = userPrefDecimalPaceZeros;
                }
            }

            //find the number of denominators when displaying fractions
            if (fractionalPrecision != null)
            {
                // Reads the denominator after the first '/'; for example, a value ending in "1/64"
                // sets userPrefFractionalPrecision to 64. With no '/', the old precision stays.
                var dashIndex = fractionalPrecision.IndexOf('/');
                if (dashIndex > 0)
                {
                    Int32.TryParse(fractionalPrecision.Substring(dashIndex + 1), out userPrefFractionalPrecision);
                }
            }
        }

        /// <summary>
        /// Records the document's unit and its size in meters. GetLengthString, GetAreaString,
        /// GetVolumeString and VertexUVF32.SerializeTo multiply by that size.
        /// </summary>
        public static void SetUnit(Autodesk.Navisworks.Api.Units units)
        {
            documentUnits = units;
            // Reset first so that any unit not listed in the switch converts as meters, with a
            // factor of 1.
            DOCUNIT2METER = 1;
            switch (units)
            {
                case Units.Meters:
                    DOCUNIT2METER = 1;
                    break;
                case Units.Centimeters:
                    DOCUNIT2METER = 0.01;
                    break;
                case Units.Millimeters:
                    DOCUNIT2METER = 0.001;
                    break;
                case Units.Feet:
                    DOCUNIT2METER = 0.3048;
                    break;
                case Units.Inches:
                    DOCUNIT2METER = 0.0254;
                    break;
                case Units.Yards:
                    DOCUNIT2METER = 0.9144;
                    break;
                case Units.Kilometers:
                    DOCUNIT2METER = 1000;
                    break;
                case Units.Miles:
                    DOCUNIT2METER = 1609.344;
                    break;
                case Units.Micrometers:
                    DOCUNIT2METER = 0.000001;
                    break;
                case Units.Mils:
                    // Mils and microinches are thousandths and millionths of the 0.0254 m inch.
                    DOCUNIT2METER = 0.0254 / 1000.0;
                    break;
                case Units.Microinches:
                    DOCUNIT2METER = 0.0254 / 1000000.0;
                    break;
            }
        }

        /// <summary>
        /// Formats a number with the user's decimal pattern and adds decimal places for small
        /// magnitudes so they do not print as zero.
        /// </summary>
        public static string GetPreciseString(double value)
        {
            // Zero returns the bare pattern, such as "0.000", because Log10 of zero is negative
            // infinity and would break the cast below.
            if (value == 0)
            {
                return userPrefDecimalPaceZeros;
            }
            else if (Double.IsInfinity(value) || Double.IsNaN(value))
            {
                // Infinity and NaN skip both the pattern and the Log10 step and print in their
                // default form.
                return value.ToString();
            }
            else
            {
                string formatStr = userPrefDecimalPaceZeros;
                // The cast truncates toward zero, so only magnitudes of about 0.1 and below give a
                // negative value. For 0.0123 with three places, Log10 is about -1.91, the cast
                // gives -1, and the pattern grows to "0.0000", printing 0.0123; for 0.5 the cast
                // gives 0 and the pattern stays "0.000".
                int logValue = (int)Math.Log10(Math.Abs(value));
                if (logValue >= 0)
                {
                    return value.ToString(formatStr);
                }
                else
                {
                    formatStr += new string('0', -logValue);
                    return value.ToString(formatStr);
                }
            }
        }

        /// <summary>
        /// Converts a length in document units to the preferred linear unit and appends its symbol.
        /// Compound units split the value into whole parts, and the fraction forms add a reduced
        /// fraction of an inch.
        /// </summary>
        public static string GetLengthString(double length)
        {
            string sLength;
            // DOCUNIT2METER from SetUnit brings the length into meters, and each case below then
            // applies a fixed factor from meters to its unit, such as 3.28084 feet per meter.
            double value = length * DOCUNIT2METER;
            switch (userPrefLinearUnits)
            {
                case LinearUnits.Kilometers:
                    sLength = GetPreciseString(value / 1000) + " km";
                    break;
                case LinearUnits.Meters:
                    sLength = GetPreciseString(value) + " m";
                    break;
                case LinearUnits.Centimeters:
                    sLength = GetPreciseString(value * 100) + " cm";
                    break;
                case LinearUnits.Millimeters:
                    sLength = GetPreciseString(value * 1000) + " mm";
                    break;
                case LinearUnits.Micrometers:
                    sLength = GetPreciseString(value * 1000000) + " µm";
                    break;
                case LinearUnits.Miles:
                    sLength = GetPreciseString(value * 0.000621371) + " mi";
                    break;
                case LinearUnits.MilesYardsFeetInchesFractions:
                    {
                        // Each step keeps the whole part and multiplies the remainder by the
                        // number of smaller units it holds: 1760 yards per mile, 3 feet per yard
                        // and 12 inches per foot. Every cast truncates toward zero.
                        double miles = value * 0.000621371;
                        long milesInt = (long)miles;
                        double yards = (miles - milesInt) * 1760;
                        long yardsInt = (long)yards;
                        double feet = (yards - yardsInt) * 3;
                        long feetInt = (long)feet;
                        double inches = (feet - feetInt) * 12;
                        long inchInt = (long)inches;
                        // The leftover inch is truncated, not rounded, to whole steps of
                        // 1/userPrefFractionalPrecision, so 0.999 in at a precision of 256 gives
                        // 255.
                        long fractionNumerator = (long)((inches - inchInt) * userPrefFractionalPrecision);
                        long fractionDenominator = userPrefFractionalPrecision;
                        // Halves both parts while the numerator is even, so 128/256 becomes 1/2
                        // and 96/256 becomes 3/8. A zero numerator halves all the way to 0/1, and
                        // an odd numerator keeps the full denominator.
                        while (fractionNumerator % 2 == 0 && fractionDenominator > 1)
                        {
                            fractionNumerator /= 2;
                            fractionDenominator /= 2;
                        }
                        // Every part is printed even when it is zero, so the output always has all
                        // six fields.
                        sLength = String.Format("{0}mi {1}yd {2}ft {3}in {4}/{5}", milesInt, yardsInt, feetInt, inchInt, fractionNumerator, fractionDenominator);
                        break;
                    }
                case LinearUnits.Yards:
                    sLength = GetPreciseString(value * 1.09361) + " yd";
                    break;
                case LinearUnits.YardsFeetInchesFractions:
                    {
                        double yards = value * 1.09361;
                        long yardsInt = (long)yards;
                        double feet = (yards - yardsInt) * 3;
                        long feetInt = (long)feet;
                        double inches = (feet - feetInt) * 12;
                        long inchInt = (long)inches;
                        long fractionNumerator = (long)((inches - inchInt) * userPrefFractionalPrecision);
                        long fractionDenominator = userPrefFractionalPrecision;
                        while (fractionNumerator % 2 == 0 && fractionDenominator > 1)
                        {
                            fractionNumerator /= 2;
                            fractionDenominator /= 2;
                        }
                        sLength = String.Format("{0}yd {1}ft {2}in {3}/{4}", yardsInt, feetInt, inchInt, fractionNumerator, fractionDenominator);
                        break;
                    }
                case LinearUnits.Feet:
                    sLength = GetPreciseString(value * 3.28084) + " ft";
                    break;
                case LinearUnits.FeetInches:
                    {
                        // Works like Feet, except that the remainder after the whole feet is shown
                        // as decimal inches: 3.5 feet prints as "3ft 6.000in" with three decimal
                        // places.
                        double feet = value * 3.28084;
                        long feetInt = (long)feet;
                        double inches = (feet - feetInt) * 12;
                        sLength = String.Format("{0}ft {1}in", feetInt, GetPreciseString(inches));
                        break;
                    }
                case LinearUnits.FeetInchesFractions:
                    {
                        double feet = value * 3.28084;
                        long feetInt = (long)feet;
                        double inches = (feet - feetInt) * 12;
                        long inchInt = (long)inches;
                        long fractionNumerator = (long)((inches - inchInt) * userPrefFractionalPrecision);
                        long fractionDenominator = userPrefFractionalPrecision;
                        while (fractionNumerator % 2 == 0 && fractionDenominator > 1)
                        {
                            fractionNumerator /= 2;
                            fractionDenominator /= 2;
                        }
                        sLength = String.Format("{0}ft {1}in {2}/{3}", feetInt, inchInt, fractionNumerator, fractionDenominator);
                        break;
                    }
                case LinearUnits.Inches:
                    sLength = GetPreciseString(value * 39.3701) + " in";
                    break;
                case LinearUnits.InchesFractions:
                    {
                        // Worked case: 0.0127 m times 39.3701 is about 0.5000003 in, which gives 0
                        // whole inches and 128/256; that reduces to "0in 1/2".
                        double inches = value * 39.3701;
                        long inchInt = (long)inches;
                        long fractionNumerator = (long)((inches - inchInt) * userPrefFractionalPrecision);
                        long fractionDenominator = userPrefFractionalPrecision;
                        while (fractionNumerator % 2 == 0 && fractionDenominator > 1)
                        {
                            fractionNumerator /= 2;
                            fractionDenominator /= 2;
                        }
                        sLength = String.Format("{0}in {1}/{2}", inchInt, fractionNumerator, fractionDenominator);
                        break;
                    }
                case LinearUnits.Mils:
                    sLength = GetPreciseString(value * 39370.1) + " mil";
                    break;
                case LinearUnits.MicroInches:
                    sLength = GetPreciseString(value * 39370100.0) + " µi";
                    break;
                default:
                    sLength = GetPreciseString(value) + " m";
                    break;
            }
            return sLength;
        }

        /// <summary>
        /// Converts an area in document units to square preferred units. Compound linear units have
        /// no compound area form and fall back to their largest unit, so FeetInchesFractions prints
        /// ft².
        /// </summary>
        public static string GetAreaString(double area)
        {
            string sLength;
            // DOCUNIT2METER is applied twice because area scales with the square of length. For a
            // document in feet the factor is 0.3048², or 0.09290304, so 100 document units become
            // 9.290304 m², which times 10.7639 is about 100 ft².
            double value = area * DOCUNIT2METER * DOCUNIT2METER;
            switch (userPrefLinearUnits)
            {
                case LinearUnits.Kilometers:
                    sLength = GetPreciseString(value /1000000) + " km²";
                    break;
                case LinearUnits.Meters:
                    sLength = GetPreciseString(value) + " m²";
                    break;
                case LinearUnits.Centimeters:
                    sLength = GetPreciseString(value * 100 * 100) + " cm²";
                    break;
                case LinearUnits.Millimeters:
                    sLength = GetPreciseString(value * 1000 * 1000) + " mm²";
                    break;
                case LinearUnits.Micrometers:
                    sLength = GetPreciseString(value * 1000000 * 1000000) + " µm²";
                    break;
                case LinearUnits.Miles:
                case LinearUnits.MilesYardsFeetInchesFractions:
                    sLength = GetPreciseString(value * 0.000000386101919641) + " mi²";
                    break;
                case LinearUnits.Yards:
                case LinearUnits.YardsFeetInchesFractions:
                    sLength = GetPreciseString(value * 1.1959828321) + " yd²";
                    break;
                case LinearUnits.Feet:
                case LinearUnits.FeetInches:
                case LinearUnits.FeetInchesFractions:
                    sLength = GetPreciseString(value * 10.7639111056) + " ft²";
                    break;
                case LinearUnits.Inches:
                case LinearUnits.InchesFractions:
                    sLength = GetPreciseString(value * 1550.0047740100001) + " in²";
                    break;
                case LinearUnits.Mils:
                    // The square-mil factor is the square-inch factor times 1000², written here as
                    // 10^9 times 1.55000477401, which equals 1550.00477401 times 10^6.
                    sLength = GetPreciseString(value * 1000 * 1000 * 1000 * 1.55000477401) + " mil²";
                    break;
                case LinearUnits.MicroInches:
                    sLength = GetPreciseString(value * 1000000.0 * 1000000000.0 * 1.55000477401) + " µi²";
                    break;
                default:
                    sLength = GetPreciseString(value) + " m²";
                    break;
            }
            return sLength;
        }

        /// <summary>
        /// Follows the same pattern as GetAreaString, using cubic factors and the same fallback of
        /// compound units to their largest unit.
        /// </summary>
        public static string GetVolumeString(double volume)
        {
            string sLength;
            // Cubed for volume: with feet as the document unit the factor is 0.3048³, about
            // 0.0283168 m³ per document unit.
            double value = volume * DOCUNIT2METER * DOCUNIT2METER * DOCUNIT2METER;
            switch (userPrefLinearUnits)
            {
                case LinearUnits.Kilometers:
                    sLength = GetPreciseString(value / 1000000000) + " km³";
                    break;
                case LinearUnits.Meters:
                    sLength = GetPreciseString(value) + " m³";
                    break;
                case LinearUnits.Centimeters:
                    sLength = GetPreciseString(value * 100 * 100 * 100) + " cm³";
                    break;
                case LinearUnits.Millimeters:
                    sLength = GetPreciseString(value * 1000 * 1000 * 1000) + " mm³";
                    break;
                case LinearUnits.Micrometers:
                    sLength = GetPreciseString(value * 1000000.0 * 1000000.0 * 1000000.0) + " µm³";
                    break;
                case LinearUnits.Miles:
                case LinearUnits.MilesYardsFeetInchesFractions:
                    sLength = GetPreciseString(value * 2.399125359092478e-10) + " mi³";
                    break;
                case LinearUnits.Yards:
                case LinearUnits.YardsFeetInchesFractions:
                    sLength = GetPreciseString(value * 1.307938785012880700) + " yd³";
                    break;
                case LinearUnits.Feet:
                case LinearUnits.FeetInches:
                case LinearUnits.FeetInchesFractions:
                    sLength = GetPreciseString(value * 35.31467011169671) + " ft³";
                    break;
                case LinearUnits.Inches:
                case LinearUnits.InchesFractions:
                    sLength = GetPreciseString(value * 61023.84295325111) + " in³";
                    break;
                case LinearUnits.Mils:
                    sLength = GetPreciseString(value * 1000 * 1000 * 1000 * 1000 * 61.02384295325111) + " mil³";
                    break;
                case LinearUnits.MicroInches:
                    sLength = GetPreciseString(value * 1000000.0 * 1000000.0 * 1000000000.0 * 61.02384295325111) + " µi³";
                    break;
                default:
                    sLength = GetPreciseString(value) + " m³";
                    break;
            }
            return sLength;
        }

        /// <summary>
        /// Formats an angle given in degrees, with no conversion from document units. The Degrees
        /// case prints the angle unchanged, and the Radians case multiplies by 0.0174533, about
        /// π/180.
        /// </summary>
        public static string GetAngleString(double angle)
        {
            string sLength;
            switch (userPrefAngularUnits)
            {
                case AngularUnits.Degrees:
                    sLength = GetPreciseString(angle) + "°";
                    break;
                case AngularUnits.DegreesMinutesSeconds:
                    {
                        // Splits the angle into whole degrees, whole minutes and decimal seconds,
                        // each by truncation, so 30.5 gives "30° 30' 0.000" with three decimal
                        // places.
                        double dDegrees = angle;
                        long iDegrees = (long)dDegrees;
                        double dMinutes = ((dDegrees - iDegrees) * 60);
                        long iMinutes = (long)dMinutes;
                        double dSeconds = ((dMinutes - iMinutes) * 60);
                        sLength = string.Format("{0}° {1}' {2}", iDegrees, iMinutes, GetPreciseString(dSeconds));
                        break;
                    }
                case AngularUnits.Radians:
                    sLength = GetPreciseString(angle * 0.0174533) + "㎭";
                    break;
                default:
                    sLength = GetPreciseString(angle) + "°";
                    break;
            }
            return sLength;
        }

        /// <summary>
        /// Maps a value in the range 0 to 1 onto a byte by scaling to 0..255 and rounding; input
        /// outside that range clamps to 0 or 255. Math.Round rounds halves to even, so 0.5 scales
        /// to 127.5 and becomes 128.
        /// </summary>
        public static byte CompressToU8(double val)
        {
            double scaled = Math.Round(val * 255);

            if (scaled > 255)
                return 255;
            if (scaled < 0)
                return 0;

            return (byte)scaled;
        }

        //Fowler/Noll/Vo hash

        const uint InitialValue32 = 0x811C9DC5;
        /// <summary>
        /// FNV-1a over a byte array, starting from the 32-bit offset basis above and multiplying by
        /// the 32-bit FNV prime; an empty array returns the basis unchanged.
        /// </summary>
        public static uint ByteHash32(byte[] data)
        {
            uint uiValue = InitialValue32;
            foreach (var byteVal in data)
            {
                // The xor comes before the multiply, which is the FNV-1a order; swapping them
                // gives different hashes. The product wraps modulo 2^32.
                uiValue ^= (uint)(byteVal);
                uiValue *= (uint)0x01000193;
            }
            return uiValue;
        }
        /// <summary>
        /// Start and Continue split ByteHash32 into steps: ContinueByteHash32(b,
        /// ContinueByteHash32(a, StartByteHash32())) equals ByteHash32 of a followed by b, so a
        /// hash can be built from several pieces.
        /// </summary>
        public static uint StartByteHash32()
        {
            return InitialValue32;
        }
        public static uint ContinueByteHash32(byte[] data, uint uiValue)
        {
            foreach (var byteVal in data)
            {
                uiValue ^= (uint)(byteVal);
                uiValue *= (uint)0x01000193;
            }
            return uiValue;
        }
        /// <summary>
        /// Feeds the four bytes lowest first, so 0x01020304 hashes as the bytes 04, 03, 02, 01.
        /// BIMParameter chains its two string hashes through this overload.
        /// </summary>
        public static uint ContinueByteHash32(uint data, uint uiValue)
        {
            //hash byte by byte since lower bytes can change while upper bytes don't
            for (int i = 0; i < 4; i++)
            {
                int shift = i * 8;
                uint mask = (uint)(255 << shift);
                uiValue ^= (uint)((data & mask) >> shift);
                uiValue *= (uint)0x01000193;
            }
            return uiValue;
        }

        /// <summary>
        /// The 64-bit FNV offset basis, assembled from two 32-bit halves; every multiply below uses
        /// the 64-bit FNV prime 0x100000001b3.
        /// </summary>
        const ulong InitialValue64 = ((0xcbf29ce4ul << 32) | 0x84222325ul);
        public static ulong ByteHash64(byte[] data)
        {
            ulong uiValue = InitialValue64;
            foreach (var byteVal in data)
            {
                uiValue ^= (ulong)(byteVal);
                uiValue *= (ulong)(0x100000001b3);
            }
            return uiValue;
        }
        public static ulong StartByteHash64()
        {
            return InitialValue64;
        }
        public static ulong ContinueByteHash64(byte[] data, ulong uiValue)
        {
            foreach (var byteVal in data)
            {
                uiValue ^= (ulong)(byteVal);
                uiValue *= (ulong)(0x100000001b3);
            }
            return uiValue;
        }
        /// <summary>
        /// Like the 32-bit integer overload, this and the integer overloads below feed their bytes
        /// lowest first.
        /// </summary>
        public static ulong ContinueByteHash64(ulong data, ulong uiValue)
        {
            //hash byte by byte since lower bytes can change while upper bytes don't
            for (int i = 0; i < 8; i++)
            {
                ulong curVal = ((data & ((ulong)0xFF << (i * 8))) >> (i * 8));
                uiValue ^= curVal;
                uiValue *= (ulong)(0x100000001b3);
            }
            return uiValue;
        }
        /// <summary>
        /// The unchecked cast keeps the two's-complement bits, so -1 feeds eight 0xFF bytes.
        /// VertexUVF32.ContinueHash64 uses this overload.
        /// </summary>
        public static ulong ContinueByteHash64(Int64 data, ulong uiValue)
        {
            //hash byte by byte since lower bytes can change while upper bytes don't
            for (int i = 0; i < 8; i++)
            {
                ulong curVal = (unchecked((ulong)data) & ((ulong)0xFF << (i * 8))) >> (i * 8);
                uiValue ^= curVal;
                uiValue *= (ulong)(0x100000001b3);
            }
            return uiValue;
        }
        public static ulong ContinueByteHash64(UInt32 data, ulong uiValue)
        {
            //hash byte by byte since lower bytes can change while upper bytes don't
            for (int i = 0; i < 4; i++)
            {
                ulong curVal = ((ulong)((data & ((uint)0xFF << (i * 8))) >> (i * 8)));
                uiValue ^= curVal;
                uiValue *= (ulong)(0x100000001b3);
            }
            return uiValue;
        }
        /// <summary>
        /// Runs eight rounds over a 32-bit value, so the top four rounds feed zero bytes. The same
        /// bits therefore hash differently here than through the UInt32 overload, which runs four
        /// rounds.
        /// </summary>
        public static ulong ContinueByteHash64(Int32 data, ulong uiValue)
        {
            //hash byte by byte since lower bytes can change while upper bytes don't
            for (int i = 0; i < 8; i++)
            {
                ulong curVal = ((unchecked((uint)data) & ((ulong)0xFF << (i * 8))) >> (i * 8));
                uiValue ^= curVal;
                uiValue *= (ulong)(0x100000001b3);
            }
            return uiValue;
        }

        /// <summary>
        /// Case-folding variant: each ASCII byte has bit 0x20 set before mixing, so "ABC" and "abc"
        /// hash alike. Other ASCII pairs that differ only in that bit, such as '@' and '`', also
        /// collide, while the bytes of multi-byte UTF-8 characters (128 and above) pass through
        /// unchanged.
        /// </summary>
        public static UInt32 UTF8StringHash32(string str)
        {
            var bytes = Encoding.UTF8.GetBytes(str);
            UInt32 uiValue = InitialValue32;
            foreach (var byteVal in bytes)
            {
                UInt32 uiVal = byteVal;
                //convert to lowercase
                if (uiVal <= 127)
                {
                    uiVal |= 0x20;
                }
                uiValue ^= uiVal;
                uiValue *= (uint)0x01000193;
            }
            return uiValue;
        }
        /// <summary>
        /// Hashes the same UTF-8 bytes without case folding, so the result equals ByteHash32 of the
        /// UTF-8 encoding.
        /// </summary>
        public static UInt32 UTF8StringHash32NoLowercase(string str)
        {
            var bytes = Encoding.UTF8.GetBytes(str);
            return ByteHash32(bytes);
        }
        public static UInt64 UTF8StringHash64(string str)
        {
            var bytes = Encoding.UTF8.GetBytes(str);
            UInt64 uiValue = InitialValue64;
            foreach (var byteVal in bytes)
            {
                UInt64 uiVal = byteVal;
                //convert to lowercase
                if (uiVal <= 127)
                {
                    uiVal |= 0x20;
                }
                uiValue ^= uiVal;
                uiValue *= (ulong)(0x100000001b3);
            }
            return uiValue;
        }
        public static UInt64 UTF8StringHash64NoLowercase(string str)
        {
            var bytes = Encoding.UTF8.GetBytes(str);
            return ByteHash64(bytes);
        }
        /// <summary>
        /// Mixes each UTF-16 code unit as one 16-bit value rather than as two bytes, so the result
        /// differs from ByteHash32 over Encoding.Unicode bytes, which is what BIMParameter uses.
        /// </summary>
        public static UInt32 UTF16StringHash32(string str)
        {
            var chars = str.ToCharArray();
            UInt32 uiValue = InitialValue32;
            foreach (var charVal in chars)
            {
                uiValue ^= (UInt32)charVal;
                uiValue *= (uint)0x01000193;
            }
            return uiValue;
        }
        public static UInt64 UTF16StringHash64(string str)
        {
            var chars = str.ToCharArray();
            ulong uiValue = InitialValue64;
            foreach (var charVal in chars)
            {
                uiValue ^= (UInt64)charVal;
                uiValue *= (ulong)(0x100000001b3);
            }
            return uiValue;
        }

        /// <summary>
        /// The comparison is strict, so a difference exactly equal to epsilon counts as not
        /// similar.
        /// </summary>
        public static bool Similar(float a, float b, float epsilon)
        {
            return Math.Abs(a - b) < epsilon;
        }

        public static bool Similar(double a, double b, double epsilon)
        {
            return Math.Abs(a - b) < epsilon;
        }

        public static bool Similar(System.Decimal a, System.Decimal b, System.Decimal epsilon)
        {
            return Math.Abs(a - b) < epsilon;
        }
    }

    /// <summary>
    /// Mesh vertex with a double-precision position in document units, a float normal and texture
    /// coordinate, plus materialId and compositeIndex.
    /// </summary>
    struct VertexUVF32
    {
        public VertexUVF32(double x, double y, double z, double nx, double ny, double nz, double tu, double tv, UInt32 materialId, UInt32 compositeIndex)
        {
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

        public VertexUVF32(VertexUVF32 rhs)
        {
            x = rhs.x;
            y = rhs.y;
            z = rhs.z;
            nx = rhs.nx;
            ny = rhs.ny;
            nz = rhs.nz;
            tu = rhs.tu;
            tv = rhs.tv;
            materialId = rhs.materialId;
            compositeIndex = rhs.compositeIndex;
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

        /// <summary>
        /// Writes the position, then the normal, then the texture coordinate. The position is
        /// scaled to meters by DOCUNIT2METER and written as floats in the order x, z, -y. The
        /// normal takes the same axis order through System.Half, followed by a zero fourth
        /// component. materialId and compositeIndex are not written in this record.
        /// </summary>
        public void SerializeTo(BinaryWriter writer)
        {
            writer.Write((float)(x * FuzorMath.DOCUNIT2METER));
            writer.Write((float)(z * FuzorMath.DOCUNIT2METER));
            writer.Write((float)(-y * FuzorMath.DOCUNIT2METER));

            writer.Write(new System.Half(nx).value);
            writer.Write(new System.Half(nz).value);
            writer.Write(new System.Half(-ny).value);
            writer.Write(new System.Half(0).value);

            writer.Write(tu);
            writer.Write(tv);
        }

        /// <summary>
        /// Applies m to the stored position and normal through its MultiplyPosition and
        /// MultiplyRotation methods, in document units, before any scaling done by SerializeTo.
        /// </summary>
        public void TransformBy(Matrix m)
        {
            m.MultiplyPosition(ref x, ref y, ref z);
            m.MultiplyRotation(ref nx, ref ny, ref nz);
        }

        public bool Equals(VertexUVF32 o)
        {
            // Positions and ids must match exactly, while normal and texture components may differ
            // by less than 1/128. The float arguments widen into the double overload of Similar
            // because the epsilon is a double.
            if (x == o.x && y == o.y && z == o.z && FuzorMath.Similar(nx, o.nx, 1.0 / 128.0) && FuzorMath.Similar(ny, o.ny, 1.0 / 128.0) && FuzorMath.Similar(nz, o.nz, 1.0 / 128.0)
                    && FuzorMath.Similar(tu, o.tu, 1.0 / 128.0) && FuzorMath.Similar(tv, o.tv, 1.0 / 128.0)
                    && materialId == o.materialId && compositeIndex == o.compositeIndex)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Hashes only the position. Vertices that are equal under Equals share an exact position,
        /// so they get the same hash, and the tolerance on normals and texture coordinates cannot
        /// give them different hashes.
        /// </summary>
        public override int GetHashCode()
        {
            return (x.GetHashCode() * 13 + y.GetHashCode()) * 13 + z.GetHashCode();
        }

        /// <summary>
        /// Folds the position and normal into a running 64-bit hash, each component scaled by 1000
        /// and truncated toward zero, so 1.2345 enters as 1234. Texture coordinates and ids are
        /// left out, and the position here is in document units, not meters.
        /// </summary>
        public ulong ContinueHash64(ulong curHash)
        {
            curHash = FuzorMath.ContinueByteHash64((Int64)(x * 1000), curHash);
            curHash = FuzorMath.ContinueByteHash64((Int64)(y * 1000), curHash);
            curHash = FuzorMath.ContinueByteHash64((Int64)(z * 1000), curHash);
            curHash = FuzorMath.ContinueByteHash64((Int64)(nx * 1000), curHash);
            curHash = FuzorMath.ContinueByteHash64((Int64)(ny * 1000), curHash);
            curHash = FuzorMath.ContinueByteHash64((Int64)(nz * 1000), curHash);

            return curHash;
        }
    }

    /// <summary>
    /// Texture coordinate stored as doubles and written as two floats.
    /// </summary>
    struct UVF32
    {
        public UVF32(double tu, double tv)
        {
            this.tu = tu;
            this.tv = tv;
        }
        public double tu;
        public double tv;

        public void SerializeTo(BinaryWriter writer)
        {
            writer.Write((float)tu);
            writer.Write((float)tv);
        }
    }

    struct TangentU8
    {
        public TangentU8(double x, double y, double z, double w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }
        public double x;
        public double y;
        public double z;
        public double w;

        /// <summary>
        /// Same axis swap as vertex normals. Each component is clamped into 0 to 1 by CompressToU8,
        /// so inputs must already be mapped into that range, where -y is 1 - y.
        /// </summary>
        public void SerializeTo(BinaryWriter writer)
        {
            writer.Write(FuzorMath.CompressToU8(x));
            writer.Write(FuzorMath.CompressToU8(z));
            writer.Write(FuzorMath.CompressToU8(1 - y));
            writer.Write(FuzorMath.CompressToU8(w));
        }
    }

    /// <summary>
    /// BinaryWriter writes the index as four little-endian bytes; Index16 below writes two.
    /// </summary>
    struct Index32
    {
        public Index32(UInt32 index)
        {
            this.index = index;
        }
        public UInt32 index;

        public void SerializeTo(BinaryWriter writer)
        {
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
            writer.Write(index);
        }
    }
    /// <summary>
    /// Material id, written as a four-byte unsigned integer.
    /// </summary>
    struct MaterialId
    {
        public MaterialId(UInt32 id)
        {
            this.id = id;
        }
        public UInt32 id;

        public void SerializeTo(BinaryWriter writer)
        {
            writer.Write(id);
        }

        //Force D3DFVF_XYZ for points
        public static UInt32 c_dwPointCloudMaterial = 0xFFFFFFFC + 0x1;
    }
    struct CompositeIndex
    {
        public CompositeIndex(UInt32 index)
        {
            this.index = index;
        }
        public UInt32 index;

        public void SerializeTo(BinaryWriter writer)
        {
            writer.Write(index);
        }
    }
    /// <summary>
    /// Bounds tied to an id. SerializeTo writes min, then max, through Vector.SerializeTo, and then
    /// the id as a four-byte int.
    /// </summary>
    struct MaterialAABB
    {
        public MaterialAABB(int id, Vector min, Vector max)
        {
            this.id = id;
            this.min = min;
            this.max = max;
        }
        public int id;
        public Vector min;
        public Vector max;

        public void SerializeTo(BinaryWriter writer)
        {
            min.SerializeTo(writer);
            max.SerializeTo(writer);
            writer.Write(id);
        }
    }
    
}
