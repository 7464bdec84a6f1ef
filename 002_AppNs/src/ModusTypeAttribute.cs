using System;

namespace AppNs
{
    /// <summary>
    /// Атрибут для описания вариантов соответствия типов КК и OIK в модус-коде.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class ModusTypeAttribute : Attribute
    {
        #region Свойства

        /// <summary>
        /// Тип КК
        /// </summary>
        public CimClassId CimClassId { get; set; }

        /// <summary>
        /// Строковое описание
        /// </summary>
        public string Description { get; set; }

        #endregion


        #region Конструкторы

        /// <summary>
        /// Both values come from the attribute usage on an enum field; Description is free text.
        /// </summary>
        public ModusTypeAttribute(CimClassId cimClassId, string description)
        {
            CimClassId = cimClassId;
            Description = description;
        }

        #endregion
    }
}
