using System;

namespace NordazaLib
{
    /// <summary>
    /// Constants shared by the program and its tests; the tests bind LOGIN_PORT themselves, so it
    /// must be free while they run.
    /// </summary>
    public class Global
    {
        public const String NAME_VERSION = "NxMapper 1.0";
        public const String NX_COMPANY = "Nordaza";
        public const String NX_HOMEPAGE = "http://www.nxfilter.org";
        public const String NX_EMAIL = "support@nxfilter.org";

        // The loopback port that keeps one instance per machine.
        public const int MY_PORT = 19010;
        // The NxFilter port that takes the /LHU lines.
        public const int LOGIN_PORT = 19002;
    }
}
