/*
 * Plain serializable zone data: a temporary size and the zone bounds within its border.
 */
using System;
using System.Drawing;

namespace AppNs.Model.DocObjects
{
    [Serializable]
    public class UnitZoneBase
    {
        public SizeF TmpSize { get; set; }
        public RectangleF BoundsInBorder { get; set; }
    }
}
