// Stand-in for Belbeno.Oik.Tm.Api.OikDataApi of the Belbeno.Oik SDK: keeps the APIs, the server
// service, the user info and the server features it is given.
using Belbeno.Oik.Tm.Interfaces;
using Belbeno.Oik.Tm.Models.OikData;
using Belbeno.Oik.Utils.Services;

namespace Belbeno.Oik.Tm.Api
{
    public class OikDataApi : IOikDataApi
    {
        public OikDataApi(ITmsApi tmsApi, IOikSqlApi oikSqlApi, ICommonServerService serverService)
        {
            TmsApi = tmsApi;
            OikSqlApi = oikSqlApi;
            ServerService = serverService;
        }

        internal ITmsApi TmsApi { get; }
        internal IOikSqlApi OikSqlApi { get; }
        internal ICommonServerService ServerService { get; }
        internal TmUserInfo UserInfo { get; private set; }
        internal TmServerFeatures Features { get; private set; }

        public void SetUserInfoAndServerFeatures(TmUserInfo userInfo, TmServerFeatures features)
        {
            UserInfo = userInfo;
            Features = features;
        }
    }
}
