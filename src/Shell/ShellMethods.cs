/*
 * Tells the Windows shell that a path was created, deleted or changed so shell views can refresh;
 * any exception from the native call is logged and reported as false instead of being thrown.
 */
using System;
using System.Runtime.InteropServices;
using zaldeRia.Setup.Diagnostic;

namespace zaldeRia.Setup.Shell
{
    public static class ShellMethods
    {
        private const int SHCNE_CREATE = 0x00000002;
        private const int SHCNE_DELETE = 0x00000004;
        private const int SHCNE_UPDATEDIR = 0x00001000;
        /// <summary>
        /// SHCNF_PATHW makes dwItem1 a wide-character path, matching CharSet.Unicode on the import;
        /// dwItem2 stays zero because these events name a single path.
        /// </summary>
        private const uint SHCNF_PATHW = 0x0005;

        private static readonly ISetupLogger _logger = SetupLoggerFactory.GetClassLogger("ShellMethods");

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern void SHChangeNotify(int wEventId, uint uFlags, string dwItem1, IntPtr dwItem2);

        public static bool TryNotifyFileCreated(string path) => TryNotify(SHCNE_CREATE, path);

        public static bool TryNotifyFileDeleted(string path) => TryNotify(SHCNE_DELETE, path);

        public static bool TryNotifyDirectoryUpdated(string path) => TryNotify(SHCNE_UPDATEDIR, path);

        private static bool TryNotify(int eventId, string path)
        {
            try
            {
                SHChangeNotify(eventId, SHCNF_PATHW, path, IntPtr.Zero);
                // SHChangeNotify returns nothing, so true means only that the call returned, for
                // example without shell32 failing to load.
                return true;
            }
            catch (Exception exception)
            {
                _logger.Warn(exception, $"Unable to notify the shell of a change to \"{path}\"");
                return false;
            }
        }
    }
}
