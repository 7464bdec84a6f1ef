using Belbeno.Oik.Utils.Services;

namespace AppNs.TmServices
{
    /// <summary>
    /// Служба состояния сервера для SDK: программе она не нужна, поэтому ничего не делает.
    /// </summary>
    class DummyServerService : ICommonServerService
    {
    }
}
