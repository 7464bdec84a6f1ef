namespace AppNs.TmServices
{
    /// <summary>
    /// Данные входа. Адрес сервера MainServerInput задаётся в одной из форм
    /// "Machine\RBS,Machine\TMS", "Machine\TMS", "Machine" или "." (этот компьютер);
    /// компьютеры и имена TMS и RBS выводятся из него, недостающие имена - "TMS" и "RBS".
    /// </summary>
    class LoginInfo
    {
        public LoginInfo(string applicationName)
        {
            ApplicationName = applicationName;
        }

        public string ApplicationName { get; }
        public string MainServerInput { get; set; }
        public string BackupServerInput { get; set; }
        public string User { get; set; }
        public string SqlPassword { get; set; }
        public string SqlUser { get; set; }
        public string SqlDbname { get; set; }
        public int SqlConnectTimeoutInSec { get; set; }
        public bool IsLoginDone { get; set; }

        public string MainMachineTms => SplitAddress(TmsAddress, "TMS")[0];
        public string MainTms => SplitAddress(TmsAddress, "TMS")[1];
        public string MainMachineRbs => SplitAddress(RbsAddress, "RBS")[0];
        public string MainRbs => SplitAddress(RbsAddress, "RBS")[1];

        /// <summary>
        /// Часть адреса после запятой (или весь адрес) - TMS.
        /// </summary>
        private string TmsAddress
        {
            get
            {
                var input = MainServerInput ?? "";
                return input.Substring(input.IndexOf(',') + 1);
            }
        }

        /// <summary>
        /// Часть адреса до запятой; без запятой RBS ищется на компьютере TMS.
        /// </summary>
        private string RbsAddress
        {
            get
            {
                var input = MainServerInput ?? "";
                var comma = input.IndexOf(',');
                return comma < 0 ? MainMachineTms : input.Substring(0, comma);
            }
        }

        /// <summary>
        /// "Machine\Name" -> {Machine, Name}; без имени - имя по умолчанию.
        /// </summary>
        private static string[] SplitAddress(string address, string defaultName)
        {
            var slash = address.IndexOf('\\');
            return slash < 0
                ? new[] { address, defaultName }
                : new[] { address.Substring(0, slash), address.Substring(slash + 1) };
        }

        /// <summary>
        /// Убирает пробелы и заполняет пустые значения: база "oik", пользователь SQL - пользователь
        /// входа, время ожидания соединения SQL - 15 с.
        /// </summary>
        public void Coerce()
        {
            MainServerInput = MainServerInput?.Trim() ?? "";
            BackupServerInput = BackupServerInput?.Trim() ?? "";
            User = User?.Trim() ?? "";
            SqlUser = string.IsNullOrWhiteSpace(SqlUser) ? User : SqlUser.Trim();
            SqlDbname = string.IsNullOrWhiteSpace(SqlDbname) ? "oik" : SqlDbname.Trim();
            if (SqlConnectTimeoutInSec <= 0)
            {
                SqlConnectTimeoutInSec = 15;
            }
        }
    }
}
