namespace AppNs.Io
{
    /// <summary>
    /// Технологический объект общей схемы для модели сервера.
    /// </summary>
    public class TobDto
    {
        public string Name { get; set; }

        /// <summary>
        /// [схема начала, элемент начала, схема конца, элемент конца]
        /// </summary>
        public int[] Nodes { get; set; }

        /// <summary>
        /// Идентификаторы присоединённых линий; null, если их нет.
        /// </summary>
        public int[] Links { get; set; }

        public string TmStatusAdr { get; set; }
    }
}
