/*
 * Shared enumerations and constant tables: CIM class categories, document view modes, equipment
 * processing kinds, scope codes for entity identifier lists, line types, scheme item type ids and
 * used-data status. The scope codes exist twice, as byte constants in GuidScope and as
 * GuidScopeEnum, with identical values.
 */
namespace AppNs
{
    public enum CimClassCategoryId
    {
        Unknown = 0,
        OtherEquipment = 1,
        ConductingEquipment = 2,
        AuxiliaryEquipment = 3,
        ProtectionEquipment = 4,
        EquipmentContainer = 10,
    }

    /// <summary>
    /// Вид для модели документа
    /// </summary>
    public enum DocViewMode
    {
        Main,
        Overview,
        View
    }

    public enum EquipmentProceedType { Undefined, PseudoConductingEquipment, RealConductingEquipment, AuxiliaryEquipment };

    /// <summary>
    /// Типы списков кодов сущностей
    /// </summary>
    public static class GuidScope
    {
        public const byte GlobalCounter = 1;
        public const byte BaseVoltage = 2;
        public const byte Substation = 3;
        public const byte VoltageLevel = 5;
        public const byte Bay = 6;
        public const byte Equipment = 7;
        public const byte Terminal = 8;
        public const byte TransformerEnd = 9;
        public const byte ConnectivityNode = 10;
    }

    /// <summary>
    /// Mirrors GuidScope value for value, including the gap at 4, and adds Unknown as 0. Casting a
    /// GuidScope byte to this enum therefore gives the matching member.
    /// </summary>
    public enum GuidScopeEnum : byte
    {
        Unknown = 0,
        GlobalCounter = 1,
        BaseVoltage = 2,
        Substation = 3,
        VoltageLevel = 5,
        Bay = 6,
        Equipment = 7,
        Terminal = 8,
        TransformerEnd = 9,
        ConnectivityNode = 10
    }

    public enum LineType
    {
        None = 0,
        /// <summary>
        /// Power shares the value 0 with None, so a 0 compares equal to both.
        /// </summary>
        Power = 0,
        Air = 1,
        Cable = 2,
    }

    /// <summary>
    /// Типы элементов схемы
    /// </summary>
    public static class SchemeItemTypeIds
    {
        public const int SchemeInterfacePoint = 28;

        public const int Link = 65002;
        public const int Source = 65010;
        public const int PointNode = 65020;
    }

    public enum UsedDataStatus
    {
        Unknown = 0,
        NoUsed = 1,
        TheSame = 2,
        NeedUpdate = 3
    }
}
