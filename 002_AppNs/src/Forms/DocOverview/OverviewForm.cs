/*
 * A single shared window shows a zoomable overview of the application's document view and keeps
 * its zoom toolbar in step with it. ShowForm creates the window on first use, binds the overview
 * control to the current document view and subscribes to property changes of both; later calls
 * reuse that window, refresh its background and zoom text, then show and focus it. Property-change
 * notifications are routed to UpdateView or UpdateTools, and the toolbar buttons and the Enter key
 * in the zoom box change the overview's scale. Closing the window unsubscribes and clears the
 * shared reference, so the next ShowForm builds a new one.
 */
using AppNs.Ui.Canvas;
using Northwoods.Go;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AppNs.Forms.DocOverview
{
    /// <summary>
    /// Синглтон-форма, показывающая интегральный вид активного документа.
    /// Можно масштабировать документ в окне интегрального вида.
    /// </summary>
    public class OverviewForm : Form
    {
        /// <summary>
        /// Синглтон-форма.
        /// </summary>
        private static OverviewForm _instance;

        /// <summary>
        /// Обращение в инфраструктуру.
        /// </summary>
        private AppInfrastructure _infr;
        
        /// <summary>
        /// Отображение обзора документа.
        /// </summary>
        private readonly Overview _overview;

        /// <summary>
        /// Делегат обработчика события изменения свойства наблюдаемого представления.
        /// </summary>
        private PropertyChangedEventHandler _observedViewPropertyChangedEventHandler;
        /// <summary>
        /// Делегат обработчика события изменения свойства представления обзора.
        /// </summary>
        private PropertyChangedEventHandler _overviewPropertyChangedEventHandler;

        /// <summary>
        /// Controls created by InitializeComponent; components is disposed in Dispose.
        /// </summary>
        private IContainer components;
        private ToolStrip toolStrip1;
        private ToolStripContainer toolStripContainer1;
        private ToolStripLabel toolStripLabel1;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripTextBox zoomToolStripTextBox;
        private ToolStripButton zoomInButton;
        private ToolStripButton zoomOutButton;
        private ToolStripButton scaleToFitButton;
        private Panel panel1;

        #region interface

        /// <summary>
        /// Показывает форму интегрального вида.
        /// </summary>
        public static void ShowForm()
        {
            // A form is built only when none is open; SetObservedView must run before UpdateView,
            // which reads Observed.BackColor.
            if (_instance == null)
            {
                var form = new OverviewForm();
                form.SetObservedView(AppInfrastructure.Instance.DocView);
                _instance = form;
            }

            // Background and zoom text are refreshed on every call, including when an existing
            // form is only brought forward.
            _instance.UpdateView();
            _instance.UpdateTools();
            _instance.Show();
            _instance.Focus();
        }

        /// <summary>
        /// Закрывает форму интегрального вида.
        /// </summary>
        public static void CloseForm()
        {
            // Close raises OnFormClosed, which detaches listeners and resets _instance.
            if(_instance == null) return;
            _instance.Close();
        }

        #endregion //interface

        #region ctor

        /// <summary>
        /// Конструктор.
        /// </summary>
        public OverviewForm()
        {
            InitializeComponent();
            
            _infr = AppInfrastructure.Instance;
            
            AutoScaleMode = AutoScaleMode.Font;
            ShowInTaskbar = true;
            TopMost = false;

            // The overview is added after InitializeComponent because panel1 must already exist to
            // host it.
            var overview = new Overview();
            overview.Dock = DockStyle.Fill;
            panel1.Controls.Add(overview);
            _overview = overview;
            
        }

        /// <summary>
        /// Устанавливает вид, который должен отображать данное отображение.
        /// </summary>
        /// <param name="view"></param>
        private void SetObservedView(DocView view)
        {
            // Observed is assigned first because AddListeners subscribes to Observed's
            // PropertyChanged.
            _overview.Observed = view;
            AddListeners();
        }

        #endregion //ctor

        #region Overrides

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
        }

        #endregion //Overrides

        #region private stuff

        private void AddListeners()
        {
            // The delegates are kept in fields so RemoveListeners detaches the very instances
            // attached here.
            if (_observedViewPropertyChangedEventHandler == null)
            {
                _observedViewPropertyChangedEventHandler =
                    ObservedViewPropertyChanged;
                _overviewPropertyChangedEventHandler = OverviewPropertyChanged;
            }

            _overview.Observed.PropertyChanged += _observedViewPropertyChangedEventHandler;
            _overview.PropertyChanged += _overviewPropertyChangedEventHandler;
        }

        private void RemoveListeners()
        {
            _overview.Observed.PropertyChanged -= _observedViewPropertyChangedEventHandler;
            _overview.PropertyChanged -= _overviewPropertyChangedEventHandler;
        }

        internal void ObservedViewPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only these two property names trigger a refresh; every other notification is
            // ignored.
            if (e.PropertyName == "PrimarySelectionColor")
            {
                UpdateView();
                return;
            }

            if (e.PropertyName == "Document")
            {
                UpdateTools();
                return;
            }
        }

        internal void OverviewPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Document")
            {
                UpdateTools();
                return;
            }

            // Every scale change, whether from the buttons, fit-to-window or the Enter key,
            // arrives here and rewrites the zoom text.
            if (e.PropertyName == "DocScale")
            {
                UpdateZoom(_overview.DocScale);
                return;
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            // Clearing _instance after unsubscribing makes the next ShowForm create and subscribe
            // a fresh form.
            RemoveListeners();
            _instance = null;
        }

        private void UpdateTools()
        {
            UpdateZoom(_overview.DocScale);
        }

        private void UpdateZoom(float scale)
        {
            // The scale is shown as a whole percent: 1.254 gives 125.4, rounded to "125 %";
            // Math.Round defaults to banker's rounding, so 0.125 gives 12.5 and shows "12 %".
            zoomToolStripTextBox.Text = Math.Round(scale * 100, 0).ToString() + " %";
        }

        private void UpdateView()
        {
            _overview.BackColor = _overview.Observed.BackColor;
        }
        private void scaleToFitButton_Click(object sender, EventArgs e)
        {
            _overview.ZoomToFit();
        }

        private void zoomInButton_Click(object sender, EventArgs e)
        {
            _overview.ZoomIn();
        }

        private void zoomOutButton_Click(object sender, EventArgs e)
        {
            _overview.ZoomOut();
        }

        private void zoomToolStripTextBox_DoubleClick(object sender, EventArgs e)
        {
        }

        private void zoomToolStripTextBox_TextChanged(object sender, EventArgs e)
        {
        }

        private void zoomToolStripTextBox_Validated(object sender, EventArgs e)
        {
        }

        private void zoomToolStripTextBox_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Only Enter applies the typed value; other keys just edit the text.
            if (e.KeyChar == '\r')
            {
                var scale = Utils.ExtractFirstNumber(zoomToolStripTextBox.Text);
                // The number read is treated as a percent, so 150 sets a scale of 1.5; zero or
                // negative results leave the scale as it was.
                if (scale > 0)
                {
                    _overview.DocScale = scale * 0.01f;
                }
            }
        }
        #endregion //private stuff

        #region designer

        /// <summary>
        /// Disposes the designer component container before the base form releases its own
        /// resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the toolbar in the top panel of a ToolStripContainer and docks panel1 to fill the
        /// content panel, where the constructor later places the overview.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new ComponentResourceManager(typeof(OverviewForm));
            this.toolStrip1 = new ToolStrip();
            this.toolStripLabel1 = new ToolStripLabel();
            this.zoomToolStripTextBox = new ToolStripTextBox();
            this.zoomInButton = new ToolStripButton();
            this.zoomOutButton = new ToolStripButton();
            this.scaleToFitButton = new ToolStripButton();
            this.toolStripSeparator2 = new ToolStripSeparator();
            this.toolStripContainer1 = new ToolStripContainer();
            this.panel1 = new Panel();
            this.toolStrip1.SuspendLayout();
            this.toolStripContainer1.ContentPanel.SuspendLayout();
            this.toolStripContainer1.TopToolStripPanel.SuspendLayout();
            this.toolStripContainer1.SuspendLayout();
            this.SuspendLayout();
            // 
            // toolStrip1
            // 
            this.toolStrip1.Dock = DockStyle.None;
            this.toolStrip1.ImageScalingSize = new Size(24, 24);
            this.toolStrip1.Items.AddRange(new ToolStripItem[] {
                this.toolStripLabel1,
                this.zoomInButton,
                this.zoomOutButton,
                this.scaleToFitButton,
                this.zoomToolStripTextBox,
                this.toolStripSeparator2});
            this.toolStrip1.Location = new Point(0, 0);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.RenderMode = ToolStripRenderMode.Professional;
            this.toolStrip1.Size = new Size(972, 31);
            this.toolStrip1.Stretch = true;
            this.toolStrip1.TabIndex = 1;
            this.toolStrip1.Text = "toolStrip1";
            // 
            // toolStripLabel1
            // 
            this.toolStripLabel1.Name = "toolStripLabel1";
            this.toolStripLabel1.Size = new Size(72, 28);
            this.toolStripLabel1.Text = "Масштаб";
            // 
            // zoomToolStripTextBox
            // 
            this.zoomToolStripTextBox.Name = "zoomToolStripTextBox";
            this.zoomToolStripTextBox.Size = new Size(55, 31);
            this.zoomToolStripTextBox.KeyPress += new KeyPressEventHandler(this.zoomToolStripTextBox_KeyPress);
            this.zoomToolStripTextBox.Validated += new EventHandler(this.zoomToolStripTextBox_Validated);
            this.zoomToolStripTextBox.DoubleClick += new EventHandler(this.zoomToolStripTextBox_DoubleClick);
            this.zoomToolStripTextBox.TextChanged += new EventHandler(this.zoomToolStripTextBox_TextChanged);
            // 
            // zoomInButton
            // 
            this.zoomInButton.AutoToolTip = false;
            this.zoomInButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this.zoomInButton.Image = AppNs.Properties.Resources.ZoomIn;
            this.zoomInButton.ImageTransparentColor = Color.Magenta;
            this.zoomInButton.Name = "zoomInButton";
            this.zoomInButton.Size = new Size(28, 28);
            this.zoomInButton.Click += new EventHandler(this.zoomInButton_Click);
            // 
            // zoomOutButton
            // 
            this.zoomOutButton.AutoToolTip = false;
            this.zoomOutButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this.zoomOutButton.Image = AppNs.Properties.Resources.ZoomOut;
            this.zoomOutButton.ImageTransparentColor = Color.Magenta;
            this.zoomOutButton.Name = "zoomOutButton";
            this.zoomOutButton.Size = new Size(28, 28);
            this.zoomOutButton.Click += new EventHandler(this.zoomOutButton_Click);
            // 
            // scaleToFitButton
            // 
            this.scaleToFitButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this.scaleToFitButton.Image = AppNs.Properties.Resources.SizeFit;
            this.scaleToFitButton.ImageTransparentColor = Color.Magenta;
            this.scaleToFitButton.Name = "scaleToFitButton";
            this.scaleToFitButton.Size = new Size(28, 28);
            this.scaleToFitButton.Text = "Разместить в окне";
            this.scaleToFitButton.Click += new EventHandler(this.scaleToFitButton_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new Size(6, 31);
            // 
            // toolStripContainer1
            // 
            this.toolStripContainer1.BottomToolStripPanel.RenderMode = ToolStripRenderMode.Professional;
            this.toolStripContainer1.ContentPanel.AutoScroll = true;
            this.toolStripContainer1.ContentPanel.Controls.Add(this.panel1);
            this.toolStripContainer1.ContentPanel.RenderMode = ToolStripRenderMode.Professional;
            this.toolStripContainer1.ContentPanel.Size = new Size(972, 666);
            this.toolStripContainer1.Dock = DockStyle.Fill;
            this.toolStripContainer1.LeftToolStripPanelVisible = false;
            this.toolStripContainer1.Location = new Point(0, 0);
            this.toolStripContainer1.Name = "toolStripContainer1";
            this.toolStripContainer1.RightToolStripPanel.RenderMode = ToolStripRenderMode.Professional;
            this.toolStripContainer1.RightToolStripPanelVisible = false;
            this.toolStripContainer1.Size = new Size(972, 697);
            this.toolStripContainer1.TabIndex = 3;
            this.toolStripContainer1.Text = "toolStripContainer1";
            this.toolStripContainer1.TopToolStripPanel.Controls.Add(this.toolStrip1);
            this.toolStripContainer1.TopToolStripPanel.RenderMode = ToolStripRenderMode.Professional;
            // 
            // panel1
            // 
            this.panel1.Dock = DockStyle.Fill;
            this.panel1.Location = new Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(972, 666);
            this.panel1.TabIndex = 5;
            // 
            // OverviewForm
            // 
            this.AutoScaleDimensions = new SizeF(8F, 16F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(972, 697);
            this.Controls.Add(this.toolStripContainer1);
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.MinimizeBox = false;
            this.Name = "OverviewForm";
            this.ShowIcon = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Окно навигации";
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            this.toolStripContainer1.ContentPanel.ResumeLayout(false);
            this.toolStripContainer1.TopToolStripPanel.ResumeLayout(false);
            this.toolStripContainer1.TopToolStripPanel.PerformLayout();
            this.toolStripContainer1.ResumeLayout(false);
            this.toolStripContainer1.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion //designer
    }
}
