using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace AppNs.Forms
{
    /// <summary>
    /// Окна сообщений, которых нет в MessageBox.
    /// </summary>
    public static class MessageBoxUtils
    {
        /// <summary>
        /// Показывает список строк (по строке на элемент) в модальном окне с прокруткой.
        /// </summary>
        public static void ShowList(IEnumerable items, string caption)
        {
            using (var form = new Form())
            {
                var list = new ListBox { Dock = DockStyle.Fill, HorizontalScrollbar = true };
                foreach (var item in items)
                {
                    list.Items.Add(item.ToString());
                }

                var okButton = new Button { Text = "OK", Dock = DockStyle.Bottom, DialogResult = DialogResult.OK };
                form.Text = caption;
                form.ClientSize = new Size(600, 400);
                form.StartPosition = FormStartPosition.CenterScreen;
                form.Controls.Add(list);
                form.Controls.Add(okButton);
                form.AcceptButton = okButton;
                form.ShowDialog();
            }
        }
    }
}
