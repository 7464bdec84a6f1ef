using System.Drawing;
using System.Windows.Forms;

namespace AppNs.Forms
{
    /// <summary>
    /// Основа диалогов: содержимое сверху, кнопки "OK" и "Отмена" снизу.
    /// </summary>
    public class DialogForm : Form
    {
        protected readonly TableLayoutPanel Table;

        public DialogForm(string caption)
        {
            Text = caption;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            Table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoSize = true, Padding = new Padding(8) };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
            var cancelButton = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel };
            var okButton = new Button { Text = "OK", DialogResult = DialogResult.OK };
            buttons.Controls.Add(cancelButton);
            buttons.Controls.Add(okButton);
            Controls.Add(Table);
            Controls.Add(buttons);
            AcceptButton = okButton;
            CancelButton = cancelButton;
        }

        /// <summary>
        /// Добавляет строку "подпись - поле ввода".
        /// </summary>
        protected T AddRow<T>(string label, T control) where T : Control
        {
            Table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            control.Width = 200;
            Table.Controls.Add(control);
            return control;
        }
    }
}
