using System;
using System.Drawing;
using System.Windows.Forms;
using Northwoods.Go;
using Northwoods.Go.Xml;
using AppNs.Ui.Canvas;

namespace AppNs.Forms.DocOverview
{
    /// <summary>
    ///  Инициализация обзорного окна
    /// </summary>
    public class Overview : GoOverview
    {
        public Overview()
        {
        }

        public override IGoTool CreateDefaultTool()
        {
            return new MyToolManager(this);
        }

        public override void InitializeLayersFromDocument()
        {
            base.InitializeLayersFromDocument();
        }

        public override GoOverviewRectangle CreateOverviewRectangle(GoView observed)
        {
            GoOverviewRectangle rect = base.CreateOverviewRectangle(observed);
            rect.PenColor = Color.OrangeRed;
            return rect;
        }

        public override PointF LimitDocPosition(PointF p)
        {
            return p;
        }

        public override float LimitDocScale(float s)
        {
            // Caps the overview at half scale, so it never shows the diagram larger than 0.5;
            // smaller values still go through the base limit.
            if (s > 0.5f) return 0.5f;
            return base.LimitDocScale(s);
        }

        public virtual void ZoomIn()
        {
            // Enlarges by about 11% per step, rounded to two decimals, e.g. 0.5 / 0.9 = 0.5556
            // becomes 0.56; a step is at least 0.01, so 0.04 becomes 0.05, not 0.04 again.
            ChangeDocScale((float)(Math.Max(Math.Round(DocScale / 0.9f * 100f), Math.Round(DocScale * 100f) + 1) / 100.0));
        }
        public virtual void ZoomOut()
        {
            // Shrinks by 10% per step, rounded to two decimals, e.g. 0.5 becomes 0.45.
            ChangeDocScale((float)(Math.Round(DocScale * 0.9f * 100f) / 100.0));
        }
        public virtual void ZoomNormal()
        {
            ChangeDocScale(1);
        }
        public virtual void ZoomToFit()
        {
            RescaleToFit();
        }

        /// <summary>
        /// Zooms around the centre of the view: the doc point shown at the centre before the scale
        /// change is shifted back there afterwards, instead of the view staying pinned to its
        /// top-left corner.
        /// </summary>
        public void ChangeDocScale(float newScale)
        {
            // remember the current view position
            var oldPosition = DocPosition;

            // remember the center point (in doc coordinates) 
            // that is displayed at the center of the view
            var extent = DocExtent;
            var extentCenter = new PointF(extent.X + extent.Width / 2,
                                          extent.Y + extent.Height / 2);

            // convert the center point to view coordinates
            var viewCenter = ConvertDocToView(extentCenter);

            // then change the scale
            DocScale = newScale;

            // convert it back to the doc coordinates
            var extentCenterAfter = ConvertViewToDoc(viewCenter);

            // adjust DocPosition to get the point that was
            // at the center of the view back to the center
            DocPosition = new PointF(oldPosition.X + extentCenter.X - extentCenterAfter.X,
                                     oldPosition.Y + extentCenter.Y - extentCenterAfter.Y);
        }
    }
}
