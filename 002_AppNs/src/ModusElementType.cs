namespace AppNs
{
    /// <summary>
    /// Коды элементов редактора Модус (атрибут typ в XSDE). Значения хранятся в базе
    /// (oik_cim_modus_type.modus_type); при запуске в таблицу заносятся члены с ModusTypeAttribute.
    /// </summary>
    public enum ModusElementType
    {
        Unknown = 0,

        [ModusType(CimClassId.Disconnector, "Разъединитель")]
        Disconnector = 3,

        [ModusType(CimClassId.Junction, "Точка подключения схемы")]
        SchemeInterfacePoint = SchemeItemTypeIds.SchemeInterfacePoint,
    }
}
