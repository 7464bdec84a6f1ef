// Stand-in for Belbeno.Oik.Utils.Services.ICommonServerService of the Belbeno.Oik SDK: the server-state
// service an application hands to the SDK (the program uses none of its members).
namespace Belbeno.Oik.Utils.Services
{
    public interface ICommonServerService
    {
    }
}
