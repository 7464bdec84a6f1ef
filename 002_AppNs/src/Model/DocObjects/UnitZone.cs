/*
 * Holds one zone of a unit, with its side number and connection points, and finds a point by
 * scheme item id; an id of 0 or a null Points array gives null.
 */
using System;
using System.Linq;
using AppNs.Io;
using Northwoods.Go;

namespace AppNs.Model.DocObjects
{
    [Serializable]
    public class UnitZone : UnitZoneBase
    {
        public int Side { get; set; }
        public UnitZonePoint[] Points { get; set; }

        public UnitZonePoint FindPoint(int schemeItemId)
        {
            if (schemeItemId == 0)
            {
                return null;
            }

            if (Points != null)
            {
                return Points.FirstOrDefault(point => point.SchemeItemId == schemeItemId);
            }

            return null;
        }
    }
}
