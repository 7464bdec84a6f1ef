// Namespaces that LinkBase.cs imports; nothing of them is used yet.
namespace AppNs.Kernel.Vms
{
}

namespace AppNs.Tm.Ui
{
}
