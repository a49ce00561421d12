using System;
using System.IO;

namespace NordazaLib
{
    // Relative to the working folder, the program's own folder.
    public class NxPath
    {
        /// <summary>
        /// Relative, so the log folder follows the working folder; the tests rely on this by
        /// running in a temp folder.
        /// </summary>
        public static readonly String LOG_PATH = "log";
        public static readonly String LOG_FILENAME = Path.Combine(LOG_PATH, "nxmapper.log");
        /// <summary>
        /// A stop file found at start is deleted; one made later stops the program.
        /// </summary>
        public const String STOP_FILE = "nxmapper.stop";
    }
}
