namespace AppNs
{
    /// <summary>
    /// Уровни вывода сообщений в консоль (Utils.ConsoleWriteLine выводит только уровни не выше Utils.ConsoleVerbosity).
    /// </summary>
    public static class Source
    {
        public const int System = 1;
        public const int Project = 2;
    }
}
