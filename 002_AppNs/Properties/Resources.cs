/*
 * Command images as blank bitmaps of 24 or 16 pixels. Each getter builds a new Bitmap on every
 * read, so each caller gets its own copy to dispose.
 */
using System.Drawing;

namespace AppNs.Properties
{
    /// <summary>
    /// Изображения команд: пустые заготовки нужного размера.
    /// </summary>
    internal static class Resources
    {
        internal static Bitmap ZoomIn => new Bitmap(24, 24);
        internal static Bitmap ZoomOut => new Bitmap(24, 24);
        internal static Bitmap SizeFit => new Bitmap(24, 24);
        internal static Bitmap BulbOn => new Bitmap(16, 16);
        internal static Bitmap Edit24 => new Bitmap(24, 24);
    }
}
