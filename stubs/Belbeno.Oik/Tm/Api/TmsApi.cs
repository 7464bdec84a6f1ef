// Stand-in for Belbeno.Oik.Tm.Api.TmsApi of the Belbeno.Oik SDK: downloads copy from the stand-in
// server's file store folder (OIK_STUB_FILESTORE); the task is already completed.
using System.IO;
using System.Threading.Tasks;
using Belbeno.Oik.Tm.Conf;
using Belbeno.Oik.Tm.Interfaces;
using Belbeno.Oik.Tm.Native;

namespace Belbeno.Oik.Tm.Api
{
    public class TmsApi : ITmsApi
    {
        public TmsApi(TmNative native)
        {
            Native = native;
        }

        internal TmNative Native { get; }
        internal int Cid { get; private set; }
        internal TmUserInfo UserInfo { get; private set; }

        public void SetCidAndUserInfo(int cid, TmUserInfo userInfo)
        {
            Cid = cid;
            UserInfo = userInfo;
        }

        public Task<bool> DownloadFile(string serverFilePath, string localFilePath)
        {
            var sourcePath = StubSettings.GetFileStorePath(serverFilePath);
            if (sourcePath == null || !File.Exists(sourcePath))
            {
                return Task.FromResult(false);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(localFilePath));
            File.Copy(sourcePath, localFilePath, true);
            return Task.FromResult(true);
        }
    }
}
