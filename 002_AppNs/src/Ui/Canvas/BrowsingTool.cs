/*
 * Pans and scrolls the view. A left or right drag moves the visible document area along with the
 * pointer, the wheel goes to the view, and navigation keys scroll or jump to the document edges. A
 * press records the pointer and DocPosition, and each move offsets from that saved point rather
 * than from the previous move. Release clears the record, so later moves do nothing.
 */
using Northwoods.Go;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AppNs.Ui.Canvas {
  [Serializable()]
  public class BrowsingTool : GoTool {
    PointF    _memDocPosition;
    /// <summary>
    /// A value of -1 in _memX means no drag is under way; DoMouseMove tests only _memX.
    /// </summary>
    int       _memX = -1;
    int       _memY = -1;

    public BrowsingTool(GoView view) : base(view) { }

    public override void Start() {
      View.Cursor = Cursors.SizeAll;
    }

    public override void Stop() {
      View.Cursor = View.DefaultCursor;
    }

    public override void DoMouseDown() {
      var evt = LastInput;
      // Only a press of exactly the left or exactly the right button arms the drag; a press with
      // both buttons is ignored.
      if (evt.Buttons == MouseButtons.Left || evt.Buttons == MouseButtons.Right) {
        _memX = evt.ViewPoint.X;
        _memY = evt.ViewPoint.Y;
        _memDocPosition = View.DocPosition;
      }
    }

    public override void DoMouseMove() {
      var evt = LastInput;
      if (_memX != -1) {
        // The offset is anchor minus current, so moving the pointer 10 pixels right lowers
        // DocPosition.X and the content follows the pointer.
        int dx = _memX - evt.ViewPoint.X;
        int dy = _memY - evt.ViewPoint.Y;
        SizeF d = View.ConvertViewToDoc(new Size(dx, dy));
        View.DocPosition = PointF.Add(_memDocPosition, d);
      }
    }

    public override void DoMouseUp() {
      _memX = -1;
      _memY = -1;
    }

    public override void DoMouseWheel() {
      View.DoWheel(LastInput);
    }

    public override void DoKeyDown() {
      var evt = LastInput;
      bool control = evt.Control;
      bool shift = evt.Shift;
      var disable = View.DisableKeys;
      var key = evt.Key;

      // Each key acts only when its DisableKeys flag is clear, and Shift makes paging horizontal.
      if (key == Keys.Next && ((int)disable & (int)GoViewDisableKeys.Page) == 0) {              // pgdn
        if (shift) {
          View.ScrollPage(1, 0);
        } else {
          View.ScrollPage(0, 1);
        }
        return;


      } else if (key == Keys.Prior && ((int)disable & (int)GoViewDisableKeys.Page) == 0) {      // pgup
        if (shift) {
          View.ScrollPage(-1, 0);
        } else {
          View.ScrollPage(0, -1);
        }
        return;


      } else if (key == Keys.Home && ((int)disable & (int)GoViewDisableKeys.Home) == 0) {       // home
        // Ctrl+Home jumps to the top-left of the document bounds, while plain Home keeps the
        // vertical position.
        RectangleF b = View.ComputeDocumentBounds();
        if (control) {
          View.DocPosition = new PointF(b.Left, b.Top);
        } else {
          View.DocPosition = new PointF(b.Left, View.DocPosition.Y);
        }
        return;


      } else if (key == Keys.End && ((int)disable & (int)GoViewDisableKeys.End) == 0) {         // end
        RectangleF b = View.ComputeDocumentBounds();
        SizeF s = View.DocExtentSize;
        PointF p;
        // End lines up the visible extent with the document's right edge, and with Ctrl also with
        // its bottom. For example, a bounds right of 1000 and an extent width of 300 give X 700.
        p = control ? new PointF(b.Right - s.Width, b.Bottom - s.Height)
                    : new PointF(b.Right - s.Width, View.DocPosition.Y        );
        View.DocPosition = new PointF(Math.Max(0, p.X), Math.Max(0, p.Y));  // cannot scroll above (0,0)
        return;


      } else if (key == Keys.Up || key == Keys.Down || key == Keys.Left || key == Keys.Right) {

        float dx = 0, dy = 0;
        switch (key) {
          case Keys.Left:  dx = -1; break;    // left
          case Keys.Up:    dy = -1; break;    // up
          case Keys.Right: dx =  1; break;    // right
          case Keys.Down:  dy =  1; break;    // down
        }
        // Ctrl+arrow nudges DocPosition by one document unit and a plain arrow uses ScrollLine.
        // When arrow scrolling is disabled, the base tool gets the key.
        if (((int)disable & (int)GoViewDisableKeys.ArrowScroll) == 0) {
          if (control)
            View.DocPosition = OffsetPos(dx, dy);
          else
            View.ScrollLine(dx, dy);
        } else {
          base.DoKeyDown();
        }
      } else {
        base.DoKeyDown();
      }
    }

    PointF OffsetPos(float x, float y) {
      return new PointF(View.DocPosition.X + x, View.DocPosition.Y + y);
    }
  }
}
