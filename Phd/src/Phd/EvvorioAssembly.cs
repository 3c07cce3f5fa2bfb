/*
 * Reads the version number stored in the running assembly's metadata.
 */
using System;

namespace Phd
{
    class EvvorioAssembly
    {

        public string GetVersion()
        {
            return GetType().Assembly.GetName().Version.ToString();
        }
    }
}
