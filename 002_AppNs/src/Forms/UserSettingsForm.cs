/*
 * Edits the canvas grid settings. The style comes from a drop-down whose index maps directly to
 * GoViewGridStyle. Origin X and Y and the cell width and height each use a NumericUpDown with one
 * decimal place. The settings object is written only on OK, so cancel leaves it untouched.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Northwoods.Go;

namespace AppNs.Forms
{
    /// <summary>
    /// Настройки сетки: вид, начало и размер ячейки.
    /// </summary>
    public class UserSettingsForm : DialogForm
    {
        private readonly ComboBox _style;
        private readonly NumericUpDown _originX, _originY, _cellWidth, _cellHeight;

        private UserSettingsForm(UserSettings settings) : base("Настройки")
        {
            _style = AddRow("Сетка", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList });
            // Порядок строк совпадает с порядком значений GoViewGridStyle.
            _style.Items.AddRange(new object[] { "Нет", "Точки", "Крестики", "Линии" });
            _style.SelectedIndex = (int)settings.GridStyle;
            _originX = AddNumber("Начало сетки, X", settings.GridOrigin.X, -10000);
            _originY = AddNumber("Начало сетки, Y", settings.GridOrigin.Y, -10000);
            _cellWidth = AddNumber("Ширина ячейки", settings.GridCellSize.Width, 1);
            _cellHeight = AddNumber("Высота ячейки", settings.GridCellSize.Height, 1);
        }

        /// <summary>
        /// min is -10000 for the origin and 1 for the cell size, so a cell is never zero wide or
        /// high; the maximum is 10000 for all four.
        /// </summary>
        private NumericUpDown AddNumber(string label, float value, int min)
        {
            var input = AddRow(label, new NumericUpDown { Minimum = min, Maximum = 10000, DecimalPlaces = 1 });
            // The float is converted to decimal and clamped before it is assigned, since
            // NumericUpDown rejects values out of range; for example, a cell width of 0.5 shows
            // 1.0 and one of 12000 shows 10000.
            input.Value = Math.Max(min, Math.Min(10000, (decimal)value));
            return input;
        }

        /// <summary>
        /// true при "OK"; тогда значения записаны в settings.
        /// </summary>
        public static bool Execute(UserSettings settings)
        {
            using (var form = new UserSettingsForm(settings))
            {
                if (form.ShowDialog() != DialogResult.OK)
                {
                    return false;
                }

                // The decimal inputs are cast back to float, so each value keeps at most one
                // decimal place.
                settings.GridStyle = (GoViewGridStyle)form._style.SelectedIndex;
                settings.GridOrigin = new PointF((float)form._originX.Value, (float)form._originY.Value);
                settings.GridCellSize = new SizeF((float)form._cellWidth.Value, (float)form._cellHeight.Value);
                return true;
            }
        }
    }
}
