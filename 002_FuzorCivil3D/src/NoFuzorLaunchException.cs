/*
 * Defines a plain exception type that carries no message or data.
 */
using System;

namespace Fuzor_Civil3D
{
    public class NoFuzorLaunchException : Exception
    {
        public NoFuzorLaunchException()
        {
        }
    }
}
