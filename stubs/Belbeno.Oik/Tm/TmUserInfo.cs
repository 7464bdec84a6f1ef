// Stand-in for Belbeno.Oik.Tm.TmUserInfo of the Belbeno.Oik SDK: the user info a TM server returns.
namespace Belbeno.Oik.Tm
{
    public class TmUserInfo
    {
    }
}
