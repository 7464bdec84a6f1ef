using AppNs.Io;

namespace AppNs
{
    /// <summary>
    /// Информация о типе модус-кода в приложении
    /// </summary>
    public class ModusTypeInfo
    {
        #region Свойства

        /// <summary>
        /// Тип модус-кода
        /// </summary>
        public ModusElementType ModusType { get; }

        /// <summary>
        /// Класс КК
        /// </summary>
        public CimClassId CimClassId { get; }

        /// <summary>
        /// Описание
        /// </summary>
        public string Description { get; }

        #endregion


        #region Связанные объекты

        /// <summary>
        /// Информация о классе Cim (уже связанная).
        /// </summary>
        public CimClassInfo CimClassInfo { get; set; }

        #endregion


        #region Конструкторы

        /// <summary>
        /// CimClassInfo is not set here; it stays null until linked by the caller.
        /// </summary>
        public ModusTypeInfo(ModusElementType modusType, CimClassId cimClassId, string description)
        {
            ModusType = modusType;
            CimClassId = cimClassId;
            Description = description;
        }


        /// <summary>
        /// Integer codes from the DTO are cast without range checks, so an unknown code becomes an
        /// undefined enum value rather than failing.
        /// </summary>
        public ModusTypeInfo(ModusTypeDto dto)
            : this((ModusElementType)dto.ModusType, (CimClassId)dto.CimClassId, dto.Description)
        { }


        /// <summary>
        /// Only the three own values round-trip; the linked CimClassInfo is not stored in the DTO.
        /// </summary>
        public ModusTypeDto ToDto()
        {
            return new ModusTypeDto((int)ModusType, (int)CimClassId, Description);
        }

        #endregion
    }
}
