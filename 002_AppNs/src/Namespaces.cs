// Namespaces that LinkBase.cs imports; they declare nothing.
namespace AppNs.Kernel.Vms
{
}

namespace AppNs.Tm.Ui
{
}
