namespace AppNs
{
    /// <summary>
    /// AppVersion equals AppVersionBeginCim, so it meets both the SQL and the CIM minimums.
    /// </summary>
    public static class AppConsts
    {
        /// <summary>
        /// Требуемая версия библиотеки
        /// </summary>
        public const int AppVersion = 20;
        /// <summary>
        /// Мин. версия для функционирования SQL
        /// </summary>
        public const int AppVersionBeginSql = 10;
        /// <summary>
        /// Мин. версия для функционирования базы CIM
        /// </summary>
        public const int AppVersionBeginCim = 20;


        /// <summary>
        /// Scheme id reserved for the general scheme.
        /// </summary>
        public const int GeneralSchemeId = 65535;
        public const bool AllowTransactions = true;
    }
}
