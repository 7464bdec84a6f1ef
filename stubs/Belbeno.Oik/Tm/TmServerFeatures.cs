// Stand-in for TmServerFeatures of the Belbeno.Oik SDK: the features a TM server reports.
namespace Belbeno.Oik.Tm.Models.OikData
{
    public class TmServerFeatures
    {
    }
}
