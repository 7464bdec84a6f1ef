/*
 * Plain holder for one row of the table; the parameterless constructor leaves the values at 0, 0
 * and null, and the other sets all three.
 */
namespace AppNs.Io
{
    /// <summary>
    /// Строка таблицы oik_cim_modus_type.
    /// </summary>
    public class ModusTypeDto
    {
        public int ModusType { get; set; }
        public int CimClassId { get; set; }
        public string Description { get; set; }

        public ModusTypeDto()
        {
        }

        public ModusTypeDto(int modusType, int cimClassId, string description)
        {
            ModusType = modusType;
            CimClassId = cimClassId;
            Description = description;
        }
    }
}
