using System;

namespace AppNs
{
    /// <summary>
    /// Атрибут для описания типов классов протокола CIM.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class CimClassAttribute : Attribute
    {
        /// <summary>
        /// Категория класса CIM
        /// </summary>
        public CimClassCategoryId CategoryId { get; set; }

        /// <summary>
        /// Флаг коммутационного аппарата
        /// </summary>
        public bool IsSwitch { get; set; }

        /// <summary>
        /// Тип модус-кода (при использовании типов по умолчанию)
        /// </summary>
        public ModusElementType ModusType { get; set; }


        /// <summary>
        /// IsSwitch and ModusType keep their defaults (false, zero) unless set as named arguments
        /// in the attribute usage.
        /// </summary>
        public CimClassAttribute(CimClassCategoryId categoryId)
        {
            CategoryId = categoryId;
        }
    }
}
