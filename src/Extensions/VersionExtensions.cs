/*
 * Formats a Version with a fixed number of parts and writes 0 for unset ones: new Version(1, 2)
 * has Build and Revision -1, so it gives 1.2.0.0.
 */
using System;

namespace zaldeRia.Setup.Extensions
{
    public static class VersionExtensions
    {
        public static string FourComponentString(this Version version)
        {
            return $"{Component(version.Major)}.{Component(version.Minor)}.{Component(version.Build)}.{Component(version.Revision)}";
        }

        public static string TwoComponentString(this Version version)
        {
            return $"{Component(version.Major)}.{Component(version.Minor)}";
        }

        private static int Component(int value) => Math.Max(value, 0);
    }
}
