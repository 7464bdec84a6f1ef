// Stand-in for GoDiagram's GoContextMenu: a context menu shown on a view.
using System.Windows.Forms;

namespace Northwoods.Go
{
    public class GoContextMenu : ContextMenu
    {
        public GoContextMenu(GoView view)
        {
        }
    }
}
