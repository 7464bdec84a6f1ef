/*
 * Overview mode for the document view. Start saves the scale, position, extent and mode, zooms to
 * fit the whole document, and outlines the previously visible area in orange-red. A left click, a
 * left drag or Escape records one of three results and sets the saved mode back. Stop then applies
 * that result: it centers the old scale on the clicked point, zooms to the aspect-locked
 * rubber-band area, or restores the saved scale and position. Right-drag pans and keys scroll much
 * as in BrowsingTool.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Northwoods.Go;

namespace AppNs.Ui.Canvas {
  [Serializable()]
  public class OverviewTool : GoTool {
    /// <summary>
    /// Stop checks the click result first, then the rectangle. In every other case it restores the
    /// saved scale and position.
    /// </summary>
    GoInputEventArgs _resultEventArgs = null;
    RectangleF? _resultRect = null;
    bool _resultIsRestore = false;
    /// <summary>
    /// This view state is saved at Start. It is used to restore the view and to outline the area
    /// that was visible before the overview.
    /// </summary>
    DocViewMode _memMode;
    float _memDocScale;
    PointF _memDocPosition;
    RectangleF _memDocExtent;
    GoRectangle _currentRect;
    /// <summary>
    /// The handlers are created once and kept, so Stop removes the same delegate instances that
    /// Start added.
    /// </summary>
    EventHandler _viewResizeEventHandler;
    System.ComponentModel.PropertyChangedEventHandler _viewPropertyChangedEventHandler;

    RubberBanding _rubberBanding;

    /// <summary>
    /// Right-button pan state: the press point in view pixels, and DocPosition at the moment of the
    /// press.
    /// </summary>
    bool _moveInitialized;
    bool _moveDone;
    int _moveMemX;
    int _moveMemY;
    PointF _moveMemDocPosition;

    public OverviewTool(GoView view) : base(view) { }

    public override void Start() {
      var view = View as DocView;

      View.Cursor = Cursors.Cross;
      _resultEventArgs = null;
      _resultRect = null;
      _resultIsRestore = false;
      _memDocScale = view.DocScale;
      _memDocPosition = view.DocPosition;
      _memDocExtent = view.DocExtent;
      // The mode to return to is taken from the view's FromMode.
      _memMode = view.FromMode;

      _rubberBanding = new RubberBanding(this);

      // The outline must exist before SetScaleToFit runs, because that method sets its bounds.
      _currentRect = new GoRectangle();
      _currentRect.PenColor = Color.OrangeRed;
      _currentRect.PenWidth = 0;
      _currentRect.Bounds = _memDocExtent;
      // The outline lives in the default layer for the whole session and is removed in Stop.
      view.Layers.Default.Add(_currentRect);

      SetScaleToFit();

      if (_viewResizeEventHandler == null) {
        _viewResizeEventHandler = new EventHandler(ViewResizeChanged);
        _viewPropertyChangedEventHandler = new System.ComponentModel.PropertyChangedEventHandler(ViewPropertyChanged);
      }
      // Resizing the view refits the document, so the whole overview stays visible.
      view.Resize += _viewResizeEventHandler;
      view.PropertyChanged += _viewPropertyChangedEventHandler;

      Reset();
    }

    void Reset() {
      if (_rubberBanding != null) {
        _rubberBanding.Reset();
      }
      _moveInitialized = false;
      _moveDone = false;

      _moveMemX = -1;
      _moveMemY = -1;
    }

    private void ViewResizeChanged(object sender, EventArgs e) {
      SetScaleToFit();
    }
    private void ViewPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
      // apparently the view was scrolled or zoomed - I don't think we should try to update the currentRect.
    }

    /// <summary>
    /// Each exit only records its result and resets the mode; the view's scale and position change
    /// later, in Stop.
    /// </summary>
    void ExitWithResult(GoInputEventArgs evt) {
      _resultEventArgs = new GoInputEventArgs(evt);
      ((DocView)View).Mode = _memMode;
    }

    void ExitWithResult(RectangleF rect) {
      _resultRect = rect;
      ((DocView)View).Mode = _memMode;
    }

    void ExitWithRestore() {
      _resultIsRestore = true;
      ((DocView)View).Mode = _memMode;
    }

    public override void DoCancelMouse() {
      ExitWithRestore();
    }

    public override void Stop() {
      var view = View as DocView;
      view.Resize -= _viewResizeEventHandler;
      view.PropertyChanged -= _viewPropertyChangedEventHandler;

      if (_currentRect != null) {
        _currentRect.Remove();
        _currentRect = null;
      }
      // Closing the rubber band erases any XOR box still drawn and stops auto-scroll.
      if (_rubberBanding != null) {
        _rubberBanding.Close();
        _rubberBanding = null;
      }

      if (_resultEventArgs != null) {
        // on mouse up, set the position to center on the chosen document location
        var dp = _resultEventArgs.DocPoint;
        view.DocScale = _memDocScale;
        // The saved scale is restored first, so the display size in document units matches that
        // scale. Half of it is then subtracted to center the clicked point. For example, an
        // 800x600 doc-unit display around (1000,500) gives position (600,200).
        var viewDocBounds = view.ConvertViewToDoc(view.DisplayRectangle);
        view.DocPosition = new PointF(dp.X - 0.5F * viewDocBounds.Width, dp.Y - 0.5F * viewDocBounds.Height);

      } else if (_resultRect.HasValue) {
        var rect = _resultRect.Value;
        view.DocPosition = new PointF(rect.X, rect.Y);
        var viewSize = view.DisplayRectangle.Size;
        // The smaller ratio is used so the whole selected rectangle fits. For example, an 800x600
        // display and a 400x100 rectangle give min(2, 6) = 2.
        view.DocScale = Math.Min(viewSize.Width / rect.Width, viewSize.Height / rect.Height);
      } else {
        view.DocScale = _memDocScale;
        view.DocPosition = _memDocPosition;
      }

      View.Cursor = View.DefaultCursor;
    }

    public override void DoMouseDown() {
      Reset();

      var evt = LastInput;
      // A press that is not the context button prepares a rubber band. A context press arms
      // panning only if it is exactly the right button.
      if (!evt.IsContextButton) {
        _rubberBanding.Initialize();
      } else if (evt.Buttons == MouseButtons.Right) {
        _moveMemX = evt.ViewPoint.X;
        _moveMemY = evt.ViewPoint.Y;
        _moveMemDocPosition = View.DocPosition;
        _moveInitialized = true;
        _moveDone = false;
      }
    }

    public override void DoMouseMove() {
      var evt = LastInput;
      // The band starts only once the pointer moves beyond the drag size, so a small jitter still
      // counts as a click.
      if (_rubberBanding.Initialized) {
        if (!_rubberBanding.Started) {
          if (IsBeyondDragSize()) {
            _rubberBanding.Start();
          }
        } else {
          _rubberBanding.Continue();
        }

      } else if (_moveInitialized) {
        if (!_moveDone) {
          int dx = Math.Abs(_moveMemX - evt.ViewPoint.X);
          int dy = Math.Abs(_moveMemY - evt.ViewPoint.Y);
          // Inside the 2-pixel dead zone nothing moves. Once the pointer leaves it, the pan
          // follows the pointer from the press point.
          if (dx <= 2 && dy <= 2) {
            return;
          }
          _moveDone = true;
        }

        int ddx = _moveMemX - evt.ViewPoint.X;
        int ddy = _moveMemY - evt.ViewPoint.Y;
        SizeF d = View.ConvertViewToDoc(new Size(ddx, ddy));
        View.DocPosition = PointF.Add(_moveMemDocPosition, d);
      }
    }

    public override void DoMouseUp() {
      var first = FirstInput;

      // Order matters here. A band broken by Escape just resets, and a started band becomes the
      // zoom rectangle. Only an unstarted left press counts as a click to center. Anything else,
      // such as a right-button pan, resets and stays in overview.
      if (_rubberBanding.Broken) {
        Reset();

      } else if (_rubberBanding.Started) {
        _rubberBanding.Seal();
        ExitWithResult(_rubberBanding.GetDocBox());

      } else if (first.Buttons == MouseButtons.Left) {
        ExitWithResult(first);

      } else {
        Reset();
      }
    }

    // can't move other views while scrolling this view
    public override void DoMouseWheel() {
      View.DoWheel(LastInput);
    }

    // почти весь код заимствован в BrowsingTool.cs
    public override void DoKeyDown() {
      var evt = LastInput;

      bool control = evt.Control;
      bool shift = evt.Shift;
      var disable = View.DisableKeys;
      var key = evt.Key;
      // Escape cancels a running rubber band and stays in overview; with no band running, it exits
      // and restores the saved view.
      if (key == Keys.Escape) {
        if (_rubberBanding.Started) {
          _rubberBanding.Break();
        } else {
          ExitWithRestore();
        }

      } else if (key == Keys.Next && ((int)disable & (int)GoViewDisableKeys.Page) == 0) {              // pgdn
        if (shift) {
          View.ScrollPage(1, 0);
        } else {
          View.ScrollPage(0, 1);
        }
        return;


      }else if (key == Keys.Prior && ((int)disable & (int)GoViewDisableKeys.Page) == 0) {              // pgup
        if (shift) {
          View.ScrollPage(-1, 0);
        } else {
          View.ScrollPage(0, -1);
        }
        return;


      } else if (key == Keys.Home && ((int)disable & (int)GoViewDisableKeys.Home) == 0) {       // home
        var b = View.ComputeDocumentBounds();
        if (control) {
          View.DocPosition = new PointF(b.Left, b.Top);
        } else {
          View.DocPosition = new PointF(b.Left, View.DocPosition.Y);
        }
        return;


      } else if (key == Keys.End && ((int)disable & (int)GoViewDisableKeys.End) == 0) {         // end
        var b = View.ComputeDocumentBounds();
        SizeF s = View.DocExtentSize;
        PointF p;
        p = control ? new PointF(b.Right - s.Width, b.Bottom - s.Height)
                    : new PointF(b.Right - s.Width, View.DocPosition.Y        );
        View.DocPosition = new PointF(Math.Max(0, p.X), Math.Max(0, p.Y));  // cannot scroll above (0,0)
        return;


      } else if (key == Keys.Up || key == Keys.Down || key == Keys.Left || key == Keys.Right) {

        float dx = 0, dy = 0;
        switch (key) {
          case Keys.Left: dx = -1; break;    // left
          case Keys.Up: dy = -1; break;    // up
          case Keys.Right: dx = 1; break;    // right
          case Keys.Down: dy = 1; break;    // down
        }
        // Keys not handled above, and arrows with scrolling disabled, are not passed on to the
        // base tool.
        if (((int)disable & (int)GoViewDisableKeys.ArrowScroll) == 0) {
          if (control)
            View.DocPosition = OffsetPos(dx, dy);
          else
            View.ScrollLine(dx, dy);
        }
      }
    }

    PointF OffsetPos(float x, float y) {
      return new PointF(View.DocPosition.X + x, View.DocPosition.Y + y);
    }

    private void SetScaleToFit() {
      var view = View as DocView;
      // DocScaleMax is raised to at least the fit scale, and to no less than 0.5, before the fit
      // position and scale are applied. The outline is then rebuilt from the saved position and
      // the display size converted at the saved scale.
      view.ComputeScaleToFit(out float fitScale, out PointF fitPosition);
      view.DocScaleMax = Math.Max(fitScale, 0.5f);
      view.DocPosition = fitPosition;
      view.DocScale = fitScale;
      var savedViewSizeInDoc = DocView.ConvertSizeViewToDoc(view.DisplayRectangle.Size, _memDocScale, 1);
      _currentRect.Bounds = new RectangleF(_memDocPosition, savedViewSizeInDoc);
    }

    // RubberBanding

    private class RubberBanding {
      /// <summary>
      /// Tracks one rubber-band drag. Initialize runs on the press, Start after the drag threshold,
      /// Continue on each move, then Seal on release or Break on Escape. Close erases the XOR box
      /// and ends auto-scroll.
      /// </summary>
      readonly OverviewTool _tool;
      readonly DocView _view;
      bool _autoScrolling = false;
      Rectangle _box;

      public RubberBanding(OverviewTool tool) {
        _tool = tool;
        _view = (DocView)tool.View;
      }

      public bool Initialized { get; private set; } = false;
      public bool Started { get; private set; } = false;
      public bool Broken { get; private set; } = false;
      public bool AutoScrolling {
        get { return _autoScrolling; }
        set {
          _autoScrolling = value;
          if (value) {
            _view.DrawsXorMode = false;  // force drawing in Paint event so view can auto-scroll
          }
        }
      }

      public void Reset() {
        Initialized = false;
        Started = false;
        Broken = false;
      }

      public void Initialize() {
        Initialized = true;
        Started = false;
        Broken = false;
      }

      public void Start() {
        Started = true;
        Broken = false;
        // The box starts empty at the press point from FirstInput, not at the point where the
        // threshold was crossed.
        _box = new Rectangle(_tool.FirstInput.ViewPoint.X, _tool.FirstInput.ViewPoint.Y, 0, 0);
      }

      public void Continue() {
        _box = ComputeRubberBandBox();
        // Each move redraws the XOR box with true, and Close passes false with the last box.
        _view.DrawXorBox(_box, true);
        if (AutoScrolling) {
          _view.DoAutoScroll(_tool.LastInput.ViewPoint);  // the view just started; need to continue checking the mouse location
        }
      }

      public void Seal() {
        _box = ComputeRubberBandBox();
      }

      public void Break() {
        // Broken is set only when a band had started, so the next mouse-up resets instead of
        // zooming.
        if (Started) {
          Broken = true;
        }
        Close();
      }

      public void Close() {
        Initialized = false;
        // If no band started, nothing was drawn, so only Initialized is cleared.
        if (!Started) return;
        _view.DrawXorBox(_box, false);
        _view.StopAutoScroll();
        Started = false;
      }

      private Rectangle ComputeRubberBandBox() {
        Point start = _tool.FirstInput.ViewPoint;
        Point current = _tool.LastInput.ViewPoint;
        int reqWidth = current.X - start.X;
        int reqHeight = current.Y - start.Y;
        // With zero display height or zero vertical drag, the ratios below would divide by zero,
        // so the raw drag box is returned.
        if (_view.DisplayRectangle.Height == 0 || reqHeight == 0) {
          return new Rectangle(Math.Min(current.X, start.X), Math.Min(current.Y, start.Y), Math.Abs(current.X - start.X), Math.Abs(current.Y - start.Y));
        }

        Rectangle disp = _view.DisplayRectangle;
        float displayAspect = (float)disp.Width / (float)disp.Height;
        int endX, endY;
        // The box is made larger to match the display aspect ratio and keeps the drag direction.
        // E.g. with aspect 2 a 40x-10 drag is too wide (40/10 = 4 is at least 2), so the width
        // stays and the height becomes ceil(40/2) = 20; a tall 10x40 drag gets width 80.
        if (Math.Abs((float)reqWidth / (float)reqHeight) >= displayAspect) {
          endX = start.X + reqWidth;
          // Ceiling rounds the grown side up, and the sign keeps the box extending from the press
          // point in the drag's direction.
          endY = start.Y + ((int)Math.Ceiling(Math.Abs(reqWidth) / displayAspect) * (reqHeight < 0 ? -1 : 1));
        } else {
          endX = start.X + ((int)Math.Ceiling(Math.Abs(reqHeight) * displayAspect) * (reqWidth < 0 ? -1 : 1));
          endY = start.Y + reqHeight;
        }
        // The box is normalized to a positive size for any drag direction.
        return new Rectangle(Math.Min(endX, start.X), Math.Min(endY, start.Y), Math.Abs(endX - start.X), Math.Abs(endY - start.Y));
      }

      public Rectangle GetViewBox() {
        return _box;
      }

      /// <summary>
      /// Converts the view-pixel box to document coordinates for the zoom applied in Stop.
      /// </summary>
      public RectangleF GetDocBox() {
        return _view.ConvertViewToDoc(_box);
      }
    }
  }
}
