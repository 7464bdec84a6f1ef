// Stand-in for the interfaces of Belbeno.Oik.Tm.Interfaces in the Belbeno.Oik SDK.
using System;
using System.Threading.Tasks;
using Belbeno.Oik.Tm.Models.OikData;
using Belbeno.Oik.Utils.Services;

namespace Belbeno.Oik.Tm.Interfaces
{
    public interface ITmsApi
    {
        void SetCidAndUserInfo(int cid, TmUserInfo userInfo);

        /// <summary>Copies a file of the server's file store; the task is true when it was copied.</summary>
        Task<bool> DownloadFile(string serverFilePath, string localFilePath);
    }

    public interface IOikSqlApi
    {
        void SetCreateOikSqlConnection(Func<ICommonOikSqlConnection> createConnection);
    }

    public interface IOikDataApi
    {
        void SetUserInfoAndServerFeatures(TmUserInfo userInfo, TmServerFeatures features);
    }

    public interface ICommonOikSqlConnection : IDisposable
    {
    }

    public interface ICommonInfrastructure
    {
        ICommonServerService ServerService { get; }

        ICommonOikSqlConnection CreateOikSqlConnection();
    }
}
