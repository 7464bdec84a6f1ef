/*
 * Builds the main window in code: a menu whose items call into AppInfrastructure or the DocView
 * canvas, a toolbar whose buttons mirror chosen menu items, a drag-and-drop palette, a zoom box
 * and a status line. UpdateTools refreshes command state on every Application.Idle, and each
 * toolbar button copies that state from the menu item kept in its Tag. On load, the window sets
 * DPI and user mode and then registers itself with the infrastructure. Until that registration,
 * UpdateTools does nothing and closing asks no questions. The static Instance points to the last
 * constructed window.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using AppNs.Forms;
using AppNs.Forms.DocOverview;
using AppNs.Io;
using AppNs.Model;
using AppNs.Model.DocObjects;
using AppNs.Properties;
using AppNs.Ui.Canvas;
using Northwoods.Go;

namespace AppNs
{
    /// <summary>
    /// Главное окно: холст общей схемы, меню, панель инструментов, палитра и строка состояния.
    /// </summary>
    public class MainForm : Form
    {
        private const string FileFilter = "Общая схема (*.xml)|*.xml|Все файлы (*.*)|*.*";

        private readonly AppInfrastructure _infr;
        /// <summary>
        /// Spring makes the label take the status strip's free width; other code sets its text
        /// through UpdateStatus.
        /// </summary>
        private readonly ToolStripStatusLabel _statusLabel = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft, Text = "Готово" };
        private readonly ToolStripTextBox _zoomBox = new ToolStripTextBox { AutoSize = false, Size = new Size(70, 23) };
        private readonly ToolStrip _toolBar = new ToolStrip();
        /// <summary>
        /// Kept as fields because UpdateTools sets their Enabled or Checked state, which their
        /// toolbar buttons then copy.
        /// </summary>
        private readonly ToolStripMenuItem _saveItem, _undoItem, _redoItem, _overviewItem, _browseItem;

        public static MainForm Instance { get; private set; }

        public DocView DocView { get; }

        public MainForm()
        {
            // Set first in the constructor; a second MainForm would replace it.
            Instance = this;
            _infr = AppInfrastructure.Instance;
            Text = "Генератор CIM-модели";
            ClientSize = new Size(1200, 800);
            StartPosition = FormStartPosition.CenterScreen;

            DocView = new DocView(this) { Dock = DockStyle.Fill };

            var menu = new MenuStrip();
            var file = AddMenu(menu, "Файл");
            // false saves the scheme only; the next item passes true to also update the model.
            _saveItem = Add(file, "Сохранить", () => _infr.SaveDoc(false));
            _saveItem.ShortcutKeys = Keys.Control | Keys.S;
            Add(file, "Сохранить и обновить модель", () => _infr.SaveDoc(true));
            Add(file, "Перечитать из БД", () => _infr.ReloadAllData(false));
            file.DropDownItems.Add("-");
            Add(file, "Открыть из файла...", OpenFromFile);
            Add(file, "Сохранить в файл...", SaveToFile);
            file.DropDownItems.Add("-");
            Add(file, "Печать...", () => DocView.Print());
            Add(file, "Выход", Close);

            var edit = AddMenu(menu, "Правка");
            _undoItem = Add(edit, "Отменить", () => DocView.Undo());
            _redoItem = Add(edit, "Повторить", () => DocView.Redo());
            Add(edit, "Удалить", () => DocView.EditDelete());

            var view = AddMenu(menu, "Вид");
            Add(view, "Окно навигации", OverviewForm.ShowForm);
            _overviewItem = Add(view, "Режим обзора", () => DocView.ToggleOverviewMode());
            _browseItem = Add(view, "Режим просмотра", () => DocView.ToggleBrowsingMode());
            view.DropDownItems.Add("-");
            var zoomInItem = Add(view, "Увеличить", () => DocView.ZoomIn());
            var zoomOutItem = Add(view, "Уменьшить", () => DocView.ZoomOut());
            Add(view, "Масштаб 100 %", () => DocView.ZoomNormal());
            var fitItem = Add(view, "Разместить в окне", () => DocView.ZoomToFit());
            view.DropDownItems.Add("-");
            Add(view, "Следующая цветовая схема", _infr.NextColorScheme);
            Add(view, "Настройки сетки...", _infr.ShowUserSettings);
            zoomInItem.Image = Resources.ZoomIn;
            zoomOutItem.Image = Resources.ZoomOut;
            fitItem.Image = Resources.SizeFit;

            var model = AddMenu(menu, "Модель");
            Add(model, "Обновить CIM-модель подстанции...", () => _infr.ChooseAndUpdateSchemeCim());
            Add(model, "Проверить разбор XSDE...", _infr.TestXsdeParsing);
            Add(model, "Проверить схему", () => new DocValidator(DocView.Doc).Execute());
            Add(model, "Восстановить контрольную точку...", RestoreCheckpoint);

            // A null entry becomes a separator, and every other item gets a text button that
            // clicks that menu item and keeps it in Tag for UpdateTools. Each loop pass has its
            // own item variable, so each button clicks its own item.
            foreach (var item in new[] { _saveItem, _undoItem, _redoItem, null, zoomInItem, zoomOutItem, fitItem })
            {
                _toolBar.Items.Add(item == null ? (ToolStripItem)new ToolStripSeparator() : new ToolStripButton(item.Text, null, (s, e) => item.PerformClick()) { Tag = item });
            }

            _toolBar.Items.Add(new ToolStripLabel("Масштаб"));
            _toolBar.Items.Add(_zoomBox);
            _toolBar.Items.Add(new ToolStripSeparator());
            // The mode buttons are added the same way, so their checked state also follows the
            // menu items.
            _toolBar.Items.Add(new ToolStripButton(_overviewItem.Text, null, (s, e) => _overviewItem.PerformClick()) { Tag = _overviewItem });
            _toolBar.Items.Add(new ToolStripButton(_browseItem.Text, null, (s, e) => _browseItem.PerformClick()) { Tag = _browseItem });
            _zoomBox.KeyPress += ZoomBoxKeyPress;
            // Shows the starting scale in the box, e.g. a scale of 1 as "100 %".
            UpdateZoom(DocView.DocScale);

            var palette = new ToolStrip { Dock = DockStyle.Left, LayoutStyle = ToolStripLayoutStyle.VerticalStackWithOverflow };
            AddPaletteItem(palette, "Точка", new PointNode(true, true));
            AddPaletteItem(palette, "Соединение", new PinNode(true, true));
            AddPaletteItem(palette, "Источник", new SourceNode(true, true));

            var statusBar = new StatusStrip();
            statusBar.Items.Add(_statusLabel);

            // Docking is laid out from the last added control back. The status bar and menu
            // therefore take the outer edges first, with the menu above the toolbar, and DocView,
            // added first, fills what is left.
            Controls.Add(DocView);
            Controls.Add(palette);
            Controls.Add(_toolBar);
            Controls.Add(menu);
            Controls.Add(statusBar);
            MainMenuStrip = menu;

            // Вставка и перемещение объектов не сообщают окну об изменении схемы, поэтому
            // доступность команд обновляется и в простое.
            Application.Idle += ApplicationIdle;
        }

        private void ApplicationIdle(object sender, EventArgs e)
        {
            UpdateTools();
        }

        protected override void Dispose(bool disposing)
        {
            // Application.Idle is static and would otherwise keep calling UpdateTools on a
            // disposed form.
            Application.Idle -= ApplicationIdle;
            base.Dispose(disposing);
        }

        /// <summary>
        /// Обновляет доступность и отметки команд.
        /// </summary>
        public void UpdateTools()
        {
            // До OnMainFormLoad инфраструктура ещё не знает этого окна и его документа.
            if (_infr.MainForm != this)
            {
                return;
            }

            // Save, its Ctrl+S shortcut and its toolbar button are usable only while the scheme
            // has unsaved changes.
            _saveItem.Enabled = _infr.IsModified;
            _undoItem.Enabled = DocView.CanUndo();
            _redoItem.Enabled = DocView.CanRedo();
            _overviewItem.Checked = DocView.Mode == DocViewMode.Overview;
            _browseItem.Checked = DocView.Mode == DocViewMode.View;
            // Items without a menu item in Tag, such as the zoom box, labels and separators, are
            // left alone.
            foreach (ToolStripItem item in _toolBar.Items)
            {
                if (item is ToolStripButton button && button.Tag is ToolStripMenuItem source)
                {
                    button.Enabled = source.Enabled;
                    button.Checked = source.Checked;
                }
            }
        }

        public void UpdateStatus(string text)
        {
            _statusLabel.Text = text;
        }

        public void UpdateZoom(float docScale)
        {
            // A scale of 1.25 shows as "125 %".
            _zoomBox.Text = Math.Round(docScale * 100, 0) + " %";
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // UnitNode делит размер шрифта на DpiX, поэтому он задаётся до загрузки документа.
            using (var g = CreateGraphics())
            {
                _infr.DpiX = g.DpiX;
            }

            // Напряжения линий и объединённые линии ведутся только в режиме пользователя.
            AppInfrastructure.InUserMode = true;
            DocView.ApplyDocSettings(true);
            // After this call the infrastructure knows this form, which enables UpdateTools and
            // the save prompt on closing.
            _infr.OnMainFormLoad(this);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            // Asks only when this form is the registered main window and there are unsaved
            // changes.
            if (_infr.MainForm == this && _infr.IsModified)
            {
                var answer = MessageBox.Show("Сохранить изменения общей схемы?", Text,
                    MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (answer == DialogResult.Cancel)
                {
                    // Cancel keeps the window open and skips closing the navigation window.
                    e.Cancel = true;
                    return;
                }

                if (answer == DialogResult.Yes)
                {
                    // Yes saves without updating the model, like the Save command; No closes
                    // without saving.
                    _infr.SaveDoc(false);
                }
            }

            // Runs on every close that is not cancelled by the prompt above.
            OverviewForm.CloseForm();
        }

        private static ToolStripMenuItem AddMenu(MenuStrip menu, string text)
        {
            var item = new ToolStripMenuItem(text);
            menu.Items.Add(item);
            return item;
        }

        private static ToolStripMenuItem Add(ToolStripMenuItem menu, string text, Action action)
        {
            var item = new ToolStripMenuItem(text, null, (s, e) => action());
            menu.DropDownItems.Add(item);
            return item;
        }

        /// <summary>
        /// Узел палитры перетаскивается на холст как выделение в DataObject.
        /// </summary>
        private static void AddPaletteItem(ToolStrip palette, string text, GoNode node)
        {
            var button = new ToolStripButton(text);
            button.MouseDown += (s, e) =>
            {
                // The selection has no view, and the same node instance goes into the drag each
                // time the button is pressed, with only the copy effect allowed.
                var selection = new GoSelection(null);
                selection.Add(node);
                palette.DoDragDrop(new DataObject(selection), DragDropEffects.Copy);
            };
            palette.Items.Add(button);
        }

        private void ZoomBoxKeyPress(object sender, KeyPressEventArgs e)
        {
            // Масштаб задаётся по Enter, как в окне навигации: 150 означает 1.5.
            if (e.KeyChar != '\r')
            {
                return;
            }

            // Marking the key handled keeps the text box from processing the Enter key any
            // further.
            e.Handled = true;
            var scale = Utils.ExtractFirstNumber(_zoomBox.Text);
            // A result of 0 or less is ignored, and the typed text stays in the box until the next
            // UpdateZoom.
            if (scale > 0)
            {
                DocView.ChangeDocScale(scale * 0.01f);
            }
        }

        private void OpenFromFile()
        {
            // If the file dialog gives no name, nothing is loaded.
            if (_infr.TryGetOpenFileName("xml", FileFilter, out var fileName))
            {
                _infr.LoadDocFromFile(fileName);
                // Refreshes command state right away instead of waiting for the next idle pass.
                UpdateTools();
            }
        }

        private void SaveToFile()
        {
            if (_infr.TryGetSaveFileName("xml", FileFilter, out var fileName))
            {
                // Writes the document shown in DocView straight to the chosen file, without going
                // through the infrastructure's save.
                DocXmlWriter.WriteFile(DocView.Doc, fileName);
            }
        }

        private void RestoreCheckpoint()
        {
            var checkpoint = ChoiceItemForm.Execute("Восстановить контрольную точку", _infr.CheckpointManager.GetCheckpoints());
            // A null choice leaves the current document unchanged.
            if (checkpoint != null)
            {
                _infr.LoadDocForCheckpoint(checkpoint);
                UpdateTools();
            }
        }
    }
}
