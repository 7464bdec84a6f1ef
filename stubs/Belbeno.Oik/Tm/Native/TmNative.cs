// Stand-in for Belbeno.Oik.Tm.Native.TmNative of the Belbeno.Oik SDK, the wrapper of the native TM
// client. No native library: connecting to "." (this machine) or to a host name that resolves
// succeeds for any user; the RBS hands out the SQL port of the stand-in's settings.
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Belbeno.Oik.Tm.Conf;
using Belbeno.Oik.Tm.Models.OikData;

namespace Belbeno.Oik.Tm.Native
{
    public class TmNative
    {
        private static int _lastCid;

        /// <summary>The connection id, 0 when the TMS cannot be reached.</summary>
        public int TmcConnect(string machine, string tmsName, string user, string password, string applicationName)
        {
            return Connect(machine);
        }

        /// <summary>The connection id, 0 when the RBS cannot be reached.</summary>
        public int RbcConnect(string machine, string rbsName, string user, string password, string applicationName)
        {
            return Connect(machine);
        }

        public TmUserInfo TmcGetUserInfo(int cid)
        {
            return new TmUserInfo();
        }

        public TmServerFeatures TmcGetServerFeatures(int cid)
        {
            return new TmServerFeatures();
        }

        /// <summary>The SQL port the RBS hands out.</summary>
        public int RbcGetSqlPort(int rbCid)
        {
            return StubSettings.SqlPort;
        }

        private static int Connect(string machine)
        {
            if (machine != ".")
            {
                try
                {
                    Dns.GetHostAddresses(machine);
                }
                catch (SocketException)
                {
                    return 0;
                }
            }

            return Interlocked.Increment(ref _lastCid);
        }
    }
}
