/*
 * Asks for one integer in a single-row dialog. The caller's value is clamped into min..max for
 * display and written back through ref only on OK.
 */
using System.Windows.Forms;

namespace AppNs.Forms
{
    /// <summary>
    /// Ввод целого числа в заданных пределах.
    /// </summary>
    public class InputIntegerForm : DialogForm
    {
        private readonly NumericUpDown _input;

        private InputIntegerForm(string caption, string label, int min, int max, int value) : base(caption)
        {
            _input = AddRow(label, new NumericUpDown { Minimum = min, Maximum = max });
            // The clamp comes first because NumericUpDown rejects a Value outside its range; for
            // example, value 0 with min 1 shows 1.
            _input.Value = value < min ? min : value > max ? max : value;
        }

        /// <summary>
        /// true при "OK"; значение остаётся в пределах min..max.
        /// </summary>
        public static bool Execute(string caption, string label, int min, int max, ref int value)
        {
            using (var form = new InputIntegerForm(caption, label, min, max, value))
            {
                if (form.ShowDialog() != DialogResult.OK)
                {
                    return false;
                }

                value = (int)form._input.Value;
                return true;
            }
        }
    }
}
