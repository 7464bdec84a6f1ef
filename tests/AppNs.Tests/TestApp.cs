using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AppNs.Forms;
using Belbeno.WinForms.Common;
using Xunit;

namespace AppNs.Tests
{
    /// <summary>
    /// Logs in through the program's own path: AppInfrastructure.Initialize with the command line
    /// ". cim password"; a timer types the database name into LoginForm and presses OK.
    /// </summary>
    internal static class TestApp
    {
        static TestApp()
        {
            // The login settings (LocalApplicationData) go to a temporary folder, not the user's.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "cimgen-tests-" + Guid.NewGuid().ToString("N")));
        }

        /// <summary>
        /// Runs test on the main window, shown after a login to a fresh database with the sample
        /// data (prepare runs on it before the login); the database is dropped afterwards.
        /// </summary>
        public static void WithMainForm(Action<AppInfrastructure, MainForm, string> test, Action<string> prepare = null)
        {
            var dbName = TestDb.Create(true);
            try
            {
                prepare?.Invoke(dbName);
                var infr = Login(dbName);
                using (var form = new MainForm())
                {
                    form.Show();
                    test(infr, form, dbName);
                    infr.ClearModified();
                    form.Close();
                }
            }
            finally
            {
                TestDb.Drop(dbName);
            }
        }

        /// <summary>
        /// A logged-in AppInfrastructure (AppInfrastructure.Instance) against the database dbName.
        /// </summary>
        public static AppInfrastructure Login(string dbName)
        {
            var infr = new AppInfrastructure();
            var error = RunLogin(infr, dbName, "cim");
            if (error != null)
            {
                throw new InvalidOperationException(error);
            }

            return infr;
        }

        /// <summary>
        /// Null when the login succeeded. Otherwise the dialog stayed open: its error text is
        /// returned, after the timer pressed Cancel and Initialize ended in AbortException.
        /// </summary>
        internal static string RunLogin(AppInfrastructure infr, string dbName, string password)
        {
            string error = null;
            IDisposable failed = null;
            using (OnDialog<LoginForm>(form =>
            {
                form.Controls.Find("sqlDbname", true)[0].Text = dbName;
                ((Button)form.AcceptButton).PerformClick();
                // Still shown after OK: the login failed.
                failed = OnDialog<LoginForm>(same =>
                {
                    error = same.Controls.Find("error", true)[0].Text;
                    ((Button)same.CancelButton).PerformClick();
                });
            }))
            {
                try
                {
                    infr.Initialize(CommandLineArgs.Prepare(new[] { ".", "cim", password }));
                    Assert.Null(error);
                    return null;
                }
                catch (AbortException) when (error != null)
                {
                    return error;
                }
                finally
                {
                    failed?.Dispose();
                }
            }
        }

        /// <summary>
        /// The menu item reached by the texts of path, e.g. Menu(form.MainMenuStrip, "Файл", "Сохранить")
        /// or Menu(node.GetContextMenuStrip(view), "Обновить").
        /// </summary>
        internal static ToolStripMenuItem Menu(ToolStrip strip, params string[] path)
        {
            var items = strip.Items;
            ToolStripMenuItem item = null;
            foreach (var text in path)
            {
                item = items.OfType<ToolStripMenuItem>().Single(it => it.Text == text);
                items = item.DropDownItems;
            }

            return item;
        }

        /// <summary>
        /// Runs act once on the first shown form TForm other than the main window (the test thread
        /// waits in ShowDialog or MessageBox.Show). Disposing the result stops waiting.
        /// </summary>
        internal static IDisposable OnDialog<TForm>(Action<TForm> act) where TForm : Form
        {
            var timer = new Timer { Interval = 50 };
            timer.Tick += (sender, e) =>
            {
                var dialog = Application.OpenForms.OfType<TForm>().FirstOrDefault(it => it.Visible && !(it is MainForm));
                if (dialog != null)
                {
                    timer.Dispose();
                    act(dialog);
                }
            };
            timer.Start();
            return timer;
        }
    }
}
