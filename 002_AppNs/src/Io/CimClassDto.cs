/*
 * Carries one CIM class row: an integer id, name, description, category, a switch flag and an
 * integer type.
 */
namespace AppNs.Io
{
    /// <summary>
    /// Строка таблицы oik_cim_class.
    /// </summary>
    public class CimClassDto
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public short Category { get; set; }
        public bool IsSwitch { get; set; }
        public int ModusType { get; set; }
    }
}
