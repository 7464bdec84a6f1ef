/*
 * Selection for the view whose bounding handles are created exactly as the base GoSelection
 * creates them.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using Northwoods.Go;

namespace AppNs.Ui.Canvas {
  public class MySelection : GoSelection {

    Pen myBoundingHandlePen;

    public MySelection(GoView view) : base(view) {

    }

    public override IGoHandle CreateBoundingHandle(GoObject obj, GoObject selectedObj) {
      return base.CreateBoundingHandle(obj, selectedObj);
    }

  }
}
