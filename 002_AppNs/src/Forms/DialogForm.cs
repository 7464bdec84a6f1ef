/*
 * Base for the small modal dialogs: a two-column table of label and input rows above a
 * right-aligned OK and Cancel bar. Subclasses call AddRow in their constructors, and each row adds
 * 30 to the starting client height of 50. List dialogs remove Table and dock their own control in
 * its place. Enter and Escape act as OK and Cancel, and each button closes the dialog with its own
 * DialogResult.
 */
using System.Drawing;
using System.Windows.Forms;

namespace AppNs.Forms
{
    /// <summary>
    /// Основа диалогов: строки "подпись - поле" сверху, кнопки "OK" и "Отмена" снизу.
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
            ClientSize = new Size(380, 50);

            Table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(8) };
            // Labels take their natural width, and the inputs stretch over the rest of the row.
            Table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            Table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
            var cancelButton = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel };
            var okButton = new Button { Text = "OK", DialogResult = DialogResult.OK };
            buttons.Controls.Add(cancelButton);
            buttons.Controls.Add(okButton);
            // Controls added later dock first: the button bar, added last, takes the bottom edge
            // and the filling table gets the rest. This is also why list dialogs call BringToFront
            // on their filling control.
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
            control.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            Table.Controls.Add(control);
            // Example: three rows raise the height from 50 to 140.
            ClientSize = new Size(ClientSize.Width, ClientSize.Height + 30);
            return control;
        }
    }
}
