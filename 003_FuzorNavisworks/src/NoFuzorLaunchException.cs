/*
 * Marker exception with no data of its own; the batch sync command catches it and then clears the
 * Fuzor SKU it would launch.
 */
namespace Fuzor_Navisworks
{
    public class NoFuzorLaunchException : System.Exception
    {
        public NoFuzorLaunchException() { }
    }
}
