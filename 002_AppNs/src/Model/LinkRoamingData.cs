namespace AppNs.Model
{
    /// <summary>
    /// Descriptive line data that follows a line's ID. The validator drops it when a line is given
    /// a new ID.
    /// </summary>
    public class LinkRoamingData
    {
        public LinkRoamingData()
        {
        }

        /// <summary>
        /// Произвольное имя на русском языке 
        /// Требование МЭК: В базе данных каждый объект должен иметь МРИД, цифровое значение. Все остальные данные имеют справочный 
        /// характер и ни в каких расчетах не участвуют.
        /// </summary>
        public string Name { get; set; }
        public LineType LineType { get; set; }
        public int LengthInMeter { get; set; }
    }
}
