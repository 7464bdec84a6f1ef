/*
 * A login dialog that will not close on OK until a full login succeeds. OnFormClosing runs
 * TryLogin, which builds a new LoginInfo from the fields. Login then connects to TMS and then RBS,
 * reads the user info and the SQL port, and opens a test SQL connection on that port. Only when
 * every step passes are the settings saved and the login registered with AppInfrastructure. Any
 * failure or exception fills the red error label and cancels the close. Cancel makes Execute throw
 * AbortException.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using AppNs.TmServices;
using Belbeno.Oik.Tm.Native;
using Belbeno.WinForms.Common;

namespace AppNs.Forms
{
    /// <summary>
    /// Вход: соединение с сервером ТМ (TMS и RBS), затем проверка соединения с базой SQL через
    /// выданный порт. Ошибка показывается в диалоге, и он остаётся открытым; успешный вход
    /// сохраняется в настройках и регистрируется в инфраструктуре.
    /// </summary>
    public class LoginForm : DialogForm
    {
        private readonly AppInfrastructure _infr;
        private readonly TextBox _server;
        private readonly TextBox _backupServer;
        private readonly TextBox _user;
        private readonly TextBox _password;
        private readonly TextBox _sqlUser;
        private readonly TextBox _sqlDbname;
        /// <summary>
        /// The label spans both table columns under the inputs. It is cleared on success and, on
        /// failure, holds the result text followed by the detail.
        /// </summary>
        private readonly Label _error;

        private LoginForm(AppInfrastructure infr, string password) : base("Вход")
        {
            _infr = infr;
            var info = infr.LoginInfo;
            _server = AddRow("Сервер", new TextBox { Name = "server", Text = info.MainServerInput });
            _backupServer = AddRow("Резервный сервер", new TextBox { Name = "backupServer", Text = info.BackupServerInput });
            _user = AddRow("Пользователь", new TextBox { Name = "user", Text = info.User });
            // The password comes from the caller rather than from LoginInfo, and the box masks it.
            _password = AddRow("Пароль", new TextBox { Name = "password", Text = password, UseSystemPasswordChar = true });
            _sqlUser = AddRow("Пользователь SQL", new TextBox { Name = "sqlUser", Text = info.SqlUser });
            _sqlDbname = AddRow("База данных", new TextBox { Name = "sqlDbname", Text = info.SqlDbname });
            _error = new Label { Name = "error", AutoSize = true, ForeColor = Color.Red, MaximumSize = new Size(320, 0) };
            Table.Controls.Add(_error);
            Table.SetColumnSpan(_error, 2);
        }

        /// <summary>
        /// Отмена входа - AbortException.
        /// </summary>
        public static void Execute(string password)
        {
            using (var form = new LoginForm(AppInfrastructure.Instance, password))
            {
                if (form.ShowDialog() != DialogResult.OK)
                {
                    throw new AbortException();
                }
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            if (DialogResult == DialogResult.OK)
            {
                // Cancelling the close keeps the dialog open so the fields can be corrected.
                // Cancel and the close box leave DialogResult other than OK and skip the attempt.
                e.Cancel = !TryLogin();
            }
        }

        private bool TryLogin()
        {
            // ApplicationName and the SQL timeout are carried over from the current login info,
            // since the dialog has no fields for them.
            var info = new LoginInfo(_infr.LoginInfo.ApplicationName)
            {
                MainServerInput = _server.Text,
                BackupServerInput = _backupServer.Text,
                User = _user.Text,
                SqlPassword = _password.Text,
                SqlUser = _sqlUser.Text,
                SqlDbname = _sqlDbname.Text,
                SqlConnectTimeoutInSec = _infr.LoginInfo.SqlConnectTimeoutInSec
            };
            // Login then reads the TMS and RBS machine and server values from info, which the form
            // never sets itself; Coerce runs before those reads.
            info.Coerce();
            string detail = "";
            LoginResult result;
            try
            {
                // The detail stays empty unless the SQL test fails or an exception is caught.
                result = Login(info, ref detail);
            }
            catch (Exception exc)
            {
                result = LoginResult.Exception;
                detail = exc.Message;
            }

            // Only the last two texts end with a colon, because only those results carry a detail.
            _error.Text = result == LoginResult.Ok ? "" : GetResultText(result) + detail;
            return result == LoginResult.Ok;
        }

        private LoginResult Login(LoginInfo info, ref string detail)
        {
            // An empty main server stops the login here, before any native call.
            if (info.MainServerInput == "")
            {
                return LoginResult.MissingMainServerInput;
            }

            var native = new TmNative();
            // The same user name and the password field go to both TMS and RBS; a connection id of
            // zero means the connection failed.
            var tmCid = native.TmcConnect(info.MainMachineTms, info.MainTms, info.User, info.SqlPassword, info.ApplicationName);
            if (tmCid == 0)
            {
                return LoginResult.TmsConnectFailed;
            }

            var rbCid = native.RbcConnect(info.MainMachineRbs, info.MainRbs, info.User, info.SqlPassword, info.ApplicationName);
            if (rbCid == 0)
            {
                return LoginResult.RbsConnectFailed;
            }

            var userInfo = native.TmcGetUserInfo(tmCid);
            if (userInfo == null)
            {
                return LoginResult.NoUserInfo;
            }

            // The RBS connection supplies the port that OikSqlConnection uses below.
            var rbPort = native.RbcGetSqlPort(rbCid);
            if (rbPort == 0)
            {
                return LoginResult.NoSqlRedirector;
            }

            // Соединение проверяется до регистрации: неудачный вход ничего не меняет.
            try
            {
                // The connection is disposed at once; it only checks that a connection to the
                // database opens.
                using (var connection = new OikSqlConnection(info, rbPort))
                {
                    connection.Open();
                }
            }
            catch (Exception exc)
            {
                detail = exc.Message;
                return LoginResult.NoSqlConnection;
            }

            // The settings are saved first, then the login is registered with both connection ids,
            // the port, the user info and the server features.
            _infr.SaveLoginSettings(info, true);
            _infr.RegisterLogin(info, tmCid, rbCid, rbPort, userInfo, native.TmcGetServerFeatures(tmCid));
            return LoginResult.Ok;
        }

        private static string GetResultText(LoginResult result)
        {
            switch (result)
            {
            case LoginResult.MissingMainServerInput:
                return "Не задан сервер.";
            case LoginResult.TmsConnectFailed:
                return "Нет связи с сервером TMS.";
            case LoginResult.RbsConnectFailed:
                return "Нет связи с сервером RBS.";
            case LoginResult.NoUserInfo:
                return "Сервер не выдал данные пользователя.";
            case LoginResult.NoSqlRedirector:
                return "Сервер не выдал порт SQL.";
            case LoginResult.NoSqlConnection:
                return "Нет соединения с базой SQL: ";
            default:
                return "Ошибка входа: ";
            }
        }
    }
}
