using System;
using System.Drawing;
using System.Windows.Forms;

namespace AppNs
{
    public class UserSettings
    {
        public const int GridCellSizeDefault = 8;

        public Northwoods.Go.GoViewGridStyle GridStyle  { get; set; }
        public PointF  GridOrigin    { get; set; }
        public SizeF   GridCellSize  { get; set; }

        public UserSettings()
        {
            GridStyle = Northwoods.Go.GoViewGridStyle.None;
            GridOrigin = new PointF();
            // Cells start square at GridCellSizeDefault (8 by 8) with the origin at (0,0) and no
            // grid drawn.
            GridCellSize = new SizeF(GridCellSizeDefault, GridCellSizeDefault);
        }

        /// <summary>
        /// Copies all three grid settings; PointF, SizeF and the grid style enum are value types,
        /// so the copy shares no state with this instance.
        /// </summary>
        public UserSettings Clone()
        {
            return new UserSettings
            {
                GridOrigin   = GridOrigin, 
                GridCellSize = GridCellSize, 
                GridStyle    = GridStyle,
            };
        }
    }
    
    public class IdNamePair : IIdNameAware
    {
        public int    Id   { get; set; }
        public string Name { get; set; }

        public IdNamePair()
        {
        }
    }

    /// <summary>
    /// Convert points between a default (Y up) coordinates and (Y down) screen coordinates.
    /// </summary>
    public class CoordinateTranslatorF 
    {
        private readonly float _newOriginX;
        private readonly float _newOriginY;
        private readonly byte  _rotate;

        /// <summary>
        /// The origin is given in the old (screen) coordinates; the translator never changes after
        /// construction.
        /// </summary>
        public CoordinateTranslatorF(float newOriginX, float newOriginY, byte rotate)
        {
            _newOriginX = newOriginX;
            _newOriginY = newOriginY;
            _rotate     = rotate;
        }

        /// <summary>
        /// Convert a point to new coordinate system with its origin to [OriginX, OriginY], using screen coordinate and up right direction relative to screen.
        /// </summary>
        public PointF ToNew(PointF oldPoint)
        {
            return ToNew(oldPoint.X, oldPoint.Y);
        }

        /// <summary>
        /// Convert a point to new coordinate system with its origin to [OriginX, OriginY], using screen coordinate and up right direction relative to screen.
        /// </summary>
        public PointF ToNew(float oldX, float oldY)
        {
            // _rotate counts quarter turns; any value above 3 falls through to the unrotated case
            // 0 result below. Example: origin (10,20), point (13,25) gives (3,5) for 0, (-3,-5)
            // for 2, (5,-3) for 1, (-5,3) for 3.
            switch (_rotate)
            {
                case 0:
                    // right down.
                    return new PointF(oldX - _newOriginX, oldY - _newOriginY);
                case 2:
                    // left up
                    return new PointF(_newOriginX - oldX, _newOriginY - oldY);
                // Cases 1 and 3 swap the axes, so a rotated result's X comes from the old Y
                // offset.
                case 1:
                    // right up, screen coord
                    return new PointF(oldY - _newOriginY, _newOriginX - oldX);
                case 3:
                    // left down
                    return new PointF(_newOriginY - oldY, oldX - _newOriginX);
            }
            
            // new X = old X - new Origin X
            // new Y = old Y - new Origin Y
            return new PointF(oldX - _newOriginX, oldY - _newOriginY);
        }
    }
}
