/*
 * Draws new links and highlights the target port. While the base pick finds a nearby port,
 * EndPort's GoPort is shown as a rectangle with the view's highlight pen and brush. That highlight
 * is hidden again when no port is near or when the tool stops.
 */
using AppNs.Model.DocObjects;
using Northwoods.Go;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AppNs.Ui.Canvas {
  [Serializable()]
  public class LinkingTool : GoToolLinkingNew {
    /// <summary>
    /// This is the port currently shown highlighted. It is reset to null whenever its style goes
    /// back to None.
    /// </summary>
    GoPort myLastNearestPort = null;

    public LinkingTool(GoView v) : base(v) { }

    public override IGoPort PickNearestPort(PointF dc) {
      var nearestPort = base.PickNearestPort(dc);
      if (EndPort != null && EndPort.GoObject is GoPort port) {
        if (nearestPort != null) {
          myLastNearestPort = port;
          myLastNearestPort.Style = GoPortStyle.Rectangle;
          myLastNearestPort.Pen = ((DocView)View).PortHighlightPen;
          myLastNearestPort.Brush = ((DocView)View).PortHighlightBrush;
        } else {
          if (myLastNearestPort != null) {
            myLastNearestPort.Style = GoPortStyle.None;
            myLastNearestPort = null;
          }
        }
      }
      return nearestPort;
    }

    public override void Stop() {
      base.Stop();
      if (myLastNearestPort != null) {
        myLastNearestPort.Style = GoPortStyle.None;
        myLastNearestPort = null;
      }
    }
  }
}
