/*
 * Carries one base-voltage row: its Guid key, name, voltage in volts with flags, and a color kept
 * as text.
 */
using System;

namespace AppNs.Io
{
    /// <summary>
    /// Строка таблицы oik_cim_basevoltage.
    /// </summary>
    public class BaseVoltageDto
    {
        public Guid Id { get; set; }
        public string ModusKey { get; set; }
        public string Name { get; set; }
        public int VoltageInVolts { get; set; }
        public int VoltageFlags { get; set; }
        public string Color { get; set; }
    }
}
