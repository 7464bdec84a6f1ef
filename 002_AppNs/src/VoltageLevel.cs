/*
 * A voltage level resource that only resolves its class info, as the VoltageLevel CIM class.
 */
namespace AppNs
{
    public class VoltageLevel : CimResource
    {
        protected override void CompleteClassInfoCore(AppInfrastructure infr)
        {
            ClassInfo = infr.FindCimClass((int)CimClassId.VoltageLevel);
        }
    }
}
