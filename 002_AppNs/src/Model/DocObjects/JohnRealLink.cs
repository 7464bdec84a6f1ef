/*
 * Supplies the stroke that a labeled link uses as its real path. It fixes the pick margin at 10
 * and lets callers mark the bounds as invalid. Resize handles are offered only at the two
 * relinkable ends. The other overrides pass straight to the base class.
 */
using System;
using Northwoods.Go;
using System.Drawing;

namespace AppNs.Model.DocObjects
{
    [Serializable]
    public class JohnRealLink : GoLink
    {
        public JohnRealLink()
        {
        }

        #region OverridesForTest

        /// <summary>
        /// Sets the base flag from outside the class, so the bounds are worked out again instead of
        /// reusing the cached ones.
        /// </summary>
        public void InvalidateBounds()
        {
            InvalidBounds = true;
        }

        /// <summary>
        /// The value is fixed at 10 whatever the pen width, and the base margin is not used.
        /// </summary>
        public override float PickMargin
        {
            get { return 10; }
        }

        public override void CalculateRoute()
        {
            base.CalculateRoute();
        }

        public override void Changed(int subhint, int oldI, object oldVal, RectangleF oldRect, int newI, object newVal, RectangleF newRect)
        {
            base.Changed(subhint, oldI, oldVal, oldRect, newI, newVal, newRect);
        }

        public override void AddSelectionHandles(GoSelection sel, GoObject selectedObj)
        {
            base.AddSelectionHandles(sel, selectedObj);
        }

        public override void RemoveSelectionHandles(GoSelection sel)
        {
            base.RemoveSelectionHandles(sel);
        }

        public override IGoHandle CreateResizeHandle(int handleid)
        {
            // Only the handles of the two ends are created. All other ids return null, so no handle is
            // offered for them.
            if (handleid != RelinkableFromHandle && handleid != RelinkableToHandle)
                return null;
            return base.CreateResizeHandle(handleid);
        }
        #endregion
    }
}
