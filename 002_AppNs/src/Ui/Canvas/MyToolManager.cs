/*
 * Default mouse and key handling for the document view. A right-button drag pans once the pointer
 * leaves a 2-pixel dead zone. A right click without movement is replayed at release to the first
 * mouse-down tool that can start. Alt+left click on a link jumps to its far port, Space, F2 and
 * Ctrl+Alt run view actions, and everything else goes to the base manager.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Northwoods.Go;
using AppNs.Model.DocObjects;
using AppNs.Forms;

namespace AppNs.Ui.Canvas {
  public class MyToolManager : GoToolManager {

    public MyToolManager(GoView v) : base(v) {
      Reset();
    }

    /// <summary>
    /// _moveInitialized marks a tracked right press, and _moveDone turns true once the pointer
    /// leaves the dead zone.
    /// </summary>
    bool _moveInitialized;
    bool _moveDone;
    int _memX;
    int _memY;
    private PointF _memDocPosition;

    void Reset() {
      Started = false;
      _moveInitialized = false;
      _moveDone = false;
      _memX = -1;
      _memY = -1;
    }

    public override void DoMouseDown() {
      if (Started) {
        // A gesture still marked Started from an earlier press is discarded, so its anchor does
        // not leak into this one.
        Reset();
      }

      var evt = LastInput;
      var docView = View as DocView;

      if (evt.Buttons == MouseButtons.Right) {
        _memX = evt.ViewPoint.X;
        _memY = evt.ViewPoint.Y;
        _memDocPosition = View.DocPosition;
        Started = true;
        _moveInitialized = true;
        _moveDone = false;
        return;

      } else if (docView != null && evt.Alt && evt.Buttons == MouseButtons.Left) {
        // The click is consumed only if the picked object belongs to a link that has a far port
        // for this point. That port is then shown, scrolled into view and selected.
        GoObject picked = docView.PickObject(true, false, evt.DocPoint, false);
        if (picked != null) {
          var link = picked.TopLevelObject as LinkBase;
          if (link != null) {
            var farPort = link.GetUnitedLinkFarPort(evt.DocPoint);
            if (farPort != null) {
              docView.ShowConductingLinkage(link);
              docView.ScrollRectangleToVisible(farPort.Bounds);
              Selection.Select(farPort);
              return;
            }
          }
        }
      }

      base.DoMouseDown();
    }

    public override void DoMouseMove() {
      var evt = LastInput;

      if (Started && _moveInitialized) {
        if (!_moveDone) {
          int dx = Math.Abs(_memX - evt.ViewPoint.X);
          int dy = Math.Abs(_memY - evt.ViewPoint.Y);
          // Small movement, such as 2 by -1 pixels, does not pan, so the press can still count as
          // a click.
          if (dx <= 2 && dy <= 2) {
            return;
          }
          View.Cursor = Cursors.SizeAll;
          _moveDone = true;
        }

        int ddx = _memX - evt.ViewPoint.X;
        int ddy = _memY - evt.ViewPoint.Y;
        var d = View.ConvertViewToDoc(new Size(ddx, ddy));
        View.DocPosition = PointF.Add(_memDocPosition, d);

      } else {
        base.DoMouseMove();
      }
    }

    public override void DoMouseUp() {
      if (Started && _moveInitialized) {
        // This is read before StopTool and Reset clear it.
        bool done = _moveDone;
        StopTool();
        Reset();
        if (!done) {
          // The unmoved right click goes to the first MouseDownTools entry whose CanStart is true.
          // That tool becomes the view's tool and receives this mouse-up.
          foreach (var tool in View.MouseDownTools) {
            if (tool != null) {
              if (tool.CanStart()) {
                View.Tool = tool;
                View.DoMouseUp();
                return;
              }
            }
          }
        }
      } else {
        base.DoMouseUp();
      }
    }

    public override void DoKeyDown() {
      var docView = View as DocView;
      if (docView != null) {
        var evt = LastInput;
        Keys key = evt.Key;
        if (key == Keys.Space) {
          docView.UnmarkAll();
          return;
        }
        if (key == Keys.F2 && docView.Selection.Count == 1) {
          GoObject obj = docView.Selection.Primary;
          if (obj is UnitNode node) {
            // F2 on one selected unit node opens the side form once for each UnitZone. On a link
            // part it opens the line properties form instead.
            var zones = node.GetZoneEnumerator<UnitZone>();
            while (zones.MoveNext()) {
              CustomizeNodeSideForm.Execute(node, zones.Current);
            }
            return;
          } else {
            var wire = obj.TopLevelObject as LinkBase;
            if (wire != null) {
              LinePropsForm.Execute(wire);
              return;
            }
          }
        }
        // Ctrl+Alt toggles alt mode unless the view is printing, and the key still reaches the
        // base manager.
        if (evt.Control && evt.Alt && !docView.IsPrinting) {  // ctrl + alt
          docView.ToggleAltMode();
        }
      }

      base.DoKeyDown();
    }
  }
}
