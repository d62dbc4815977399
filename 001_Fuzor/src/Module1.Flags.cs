using System;
using System.Globalization;
using Autodesk.Revit.DB.Visual;

internal partial class Module1
{
    // Edition and feature flags; nothing here sets them.
    internal static bool g_bIsElement;
    internal static bool g_bIsRevitOpenFromFuzorCache;
    internal static bool g_bFeatureLinkfileMod;
    internal static bool g_bFeatureBackSync;
    internal static bool g_bIsEducational;
    internal static bool g_bIsEducationalUnlocked;
    /// <summary>
    /// Sync is on from a launch until the last document closes.
    /// </summary>
    internal static bool g_bAllowSync;
    internal static bool car;

    internal static void Sleep(int dwMilliseconds)
    {
        System.Threading.Thread.Sleep(dwMilliseconds);
    }

    internal static float powf(float x, float y)
    {
        return (float)Math.Pow(x, y);
    }

    /// <summary>
    /// An asset value as a number: a boolean gives 1 or 0, an integer or enum its value (written
    /// signed or unsigned). Any other type, or text that is no such value, throws.
    /// </summary>
    internal static int CONV_INT_OR_UINT_CHECK_EXCEPT(string a_sValue, AssetPropertyType a_eType)
    {
        if (a_eType == AssetPropertyType.APT_Boolean)
        {
            return bool.Parse(a_sValue) ? 1 : 0;
        }
        if (a_eType == AssetPropertyType.APT_Integer || a_eType == AssetPropertyType.APT_Enum)
        {
            int dwValue;
            if (int.TryParse(a_sValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out dwValue))
            {
                return dwValue;
            }
            return unchecked((int)uint.Parse(a_sValue, CultureInfo.InvariantCulture));
        }
        throw new FormatException("Asset value " + a_sValue + " of type " + a_eType + " is not an integer");
    }

    /// <summary>
    /// The launch mode of a session the user starts; efr passes it on as LaunchFuzor's first argument.
    /// </summary>
    internal static int efm()
    {
        return 0;
    }

    internal static int efr(int dwMode)
    {
        return dwMode;
    }

    /// <summary>
    /// True when there is no point cloud to read.
    /// </summary>
    internal static bool cpc(Autodesk.Revit.DB.PointCloudInstance pPointCloudInstance)
    {
        return pPointCloudInstance == null;
    }
}
