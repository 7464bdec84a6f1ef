/*
 * A modal list picker built on DialogForm. Execute turns the items into an object array, and the
 * constructor puts them in a ListBox that shows each item's Name property in place of the field
 * table. The chosen item comes back cast to T, or null when the dialog is not closed with OK.
 * Double-clicking an item closes the dialog with OK, just as the OK button does.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace AppNs.Forms
{
    /// <summary>
    /// Выбор одного элемента из списка; показывается свойство Name элемента.
    /// </summary>
    public class ChoiceItemForm : DialogForm
    {
        private readonly ListBox _list;

        private ChoiceItemForm(string caption, object[] items) : base(caption)
        {
            _list = new ListBox { DisplayMember = "Name", Dock = DockStyle.Fill };
            _list.Items.AddRange(items);
            if (items.Length > 0)
            {
                // Preselecting the first item lets OK without a click return it; an empty list has
                // no selection, and OK then returns null.
                _list.SelectedIndex = 0;
            }

            _list.DoubleClick += (s, e) => DialogResult = DialogResult.OK;
            ClientSize = new Size(420, 340);
            // Вместо таблицы полей - список.
            Controls.Remove(Table);
            Controls.Add(_list);
            _list.BringToFront();
        }

        /// <summary>
        /// Выбранный элемент или null при отмене.
        /// </summary>
        public static T Execute<T>(string caption, IEnumerable<T> items, Point? screenLocation = null) where T : class
        {
            // T is a class so that the "as T" cast below can yield null on cancel.
            using (var form = new ChoiceItemForm(caption, items.Cast<object>().ToArray()))
            {
                if (screenLocation != null)
                {
                    form.StartPosition = FormStartPosition.Manual;
                    // Диалог целиком на экране.
                    var area = Screen.FromPoint(screenLocation.Value).WorkingArea;
                    // The form is pulled left and up only when it would cross the working area;
                    // for example, X 1800 with a working-area right edge of 1920 and a form 400
                    // wide gives X 1520.
                    form.Location = new Point(System.Math.Min(screenLocation.Value.X, area.Right - form.Width), System.Math.Min(screenLocation.Value.Y, area.Bottom - form.Height));
                }

                return form.ShowDialog() == DialogResult.OK ? form._list.SelectedItem as T : null;
            }
        }
    }
}
