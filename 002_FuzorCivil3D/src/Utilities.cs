using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Fuzor_Civil3D
{
    static class Utilities
    {
        /// <summary>
        /// True when the host is the civil edition, that is when its civil object types load.
        /// </summary>
        public static bool IsCivil3D
        {
            get
            {
                try
                {
                    return CivilTypeLoads();
                }
                catch (System.Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Kept apart so that a missing civil assembly fails here, when this method is compiled,
        /// where IsCivil3D catches it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool CivilTypeLoads()
        {
            return typeof(Autodesk.Civil.DatabaseServices.Surface).Assembly != null;
        }

        /// <summary>
        /// The image in this assembly's resource of that name.
        /// </summary>
        public static ImageSource LoadImage(string manifestResourceName)
        {
            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(manifestResourceName);
            BitmapImage image = new BitmapImage();
            image.BeginInit();
            image.StreamSource = stream;
            image.EndInit();
            return image;
        }
    }
}
