// Stand-in for the TM server's own configuration: the stand-in server takes its file store folder
// (OIK_STUB_FILESTORE) and the SQL port it hands out at login (OIK_STUB_SQL_PORT, default 5432)
// from environment variables.
using System;
using System.IO;

namespace Belbeno.Oik.Tm.Conf
{
    internal static class StubSettings
    {
        public static int SqlPort
        {
            get
            {
                var text = Environment.GetEnvironmentVariable("OIK_STUB_SQL_PORT");
                return string.IsNullOrEmpty(text) ? 5432 : int.Parse(text);
            }
        }

        /// <summary>The local file of a server path such as "TM_SERVER\TMS\gscheme.xml"; null without a file store.</summary>
        public static string GetFileStorePath(string serverFilePath)
        {
            var root = Environment.GetEnvironmentVariable("OIK_STUB_FILESTORE");
            if (string.IsNullOrEmpty(root))
            {
                return null;
            }

            return Path.Combine(root, serverFilePath.Replace('\\', Path.DirectorySeparatorChar));
        }
    }
}
