/*
 * Describes one CIM class as the application sees it: numeric id, name, description, category,
 * whether it is a switching device, and the default modus type. Instances come from a DTO or from
 * the static Create factory, which sets category and switch flag for each CimClassId, and ToDto
 * writes the same fields back. The derived flags work in two ways. Some compare Id with specific
 * CimClassId values and so hold whatever the category is, while others read Category and so depend
 * on what the factory or the DTO supplied.
 */
using AppNs.Io;
using Belbeno.Oik.Utils;

namespace AppNs
{
    /// <summary>
    /// Информация о классе CIM в приложении.
    /// </summary>
    public class CimClassInfo
    {
        #region Свойства

        /// <summary>
        /// Numeric value of the CimClassId, which also serves as the hash code.
        /// </summary>
        public int Id { get; }

        public string Name { get; }

        public string Description { get; }

        public CimClassCategoryId Category { get; }

        public bool IsSwitch { get; }

        /// <summary>
        /// Never below zero after construction, because the main constructor replaces negative
        /// values.
        /// </summary>
        public ModusElementType DefaultModusType { get; }

        #endregion


        #region Производные свойства

        /// <summary>
        /// True for both the plain and the market transformer ids. Every other id, including
        /// PowerTransformerEnd, gives false.
        /// </summary>
        public bool IsPowerTransformer
        {
            get { return Id == (int)CimClassId.PowerTransformer || Id == (int)CimClassId.MktPowerTransformer; }
        }

        /// <summary>
        /// Matches only the Breaker id, so Recloser, ProtectedSwitch and the other switches give
        /// false here even though IsSwitch is true for them.
        /// </summary>
        public bool IsBreaker
        {
            get { return Id == (int)CimClassId.Breaker; }
        }

        /// <summary>
        /// Like IsPowerTransformer, this matches both the plain and the market line segment ids, so
        /// code that compares Id directly with one of them misses the other.
        /// </summary>
        public bool IsACLineSegment => Id == (int)CimClassId.ACLineSegment || Id == (int)CimClassId.MktACLineSegment;

        public bool IsBusbarSection
        {
            get { return Id == (int)CimClassId.BusbarSection; }
        }

        /// <summary>
        /// Reads the stored category, so a DTO that gives a different category for the same id
        /// changes the answer.
        /// </summary>
        public bool IsAuxiliaryEquipment
        {
            get { return Category == CimClassCategoryId.AuxiliaryEquipment; }
        }

        public bool IsConductingEquipment
        {
            get { return Category == CimClassCategoryId.ConductingEquipment; }
        }

        /// <summary>
        /// Matches only PseudoJunction. Because Create gives that class the ConductingEquipment
        /// category, an info built there reports both this flag and IsConductingEquipment as true.
        /// </summary>
        public bool IsPseudoConductingEquipment
        {
            get { return Id == (int)CimClassId.PseudoJunction; }
        }

        #endregion


        #region Конструкторы

        /// <summary>
        /// Main constructor. The other two forward to it, so the modus-type replacement below
        /// applies to every instance.
        /// </summary>
        private CimClassInfo(int id, string name, string description, CimClassCategoryId category, bool isSwitch, ModusElementType defaultModusType)
        {
            // Any value below zero, as can arrive from a raw DTO integer, is stored as Unknown.
            // Other values outside the enum pass through unchanged.
            if (defaultModusType < 0)
            {
                defaultModusType = ModusElementType.Unknown;
            }

            Id = id;
            Name = name;
            Description = description;
            Category = category;
            IsSwitch = isSwitch;
            DefaultModusType = defaultModusType;
        }


        /// <summary>
        /// Used only by Create: Name comes from id.MyGetName(), Description is null, and the modus
        /// type is Unknown unless one is given.
        /// </summary>
        private CimClassInfo(CimClassId id, CimClassCategoryId category, bool isSwitch, ModusElementType defaultModusType = ModusElementType.Unknown)
            : this((int)id, id.MyGetName(), null, category, isSwitch, defaultModusType)
        { }


        /// <summary>
        /// Casts the DTO's integer fields to the enums without range checks, apart from the
        /// handling of a negative modus type in the main constructor.
        /// </summary>
        public CimClassInfo(CimClassDto dto)
            : this(dto.Id, dto.Name, dto.Description, (CimClassCategoryId)dto.Category, dto.IsSwitch, (ModusElementType)dto.ModusType)
        { }


        /// <summary>
        /// The hash is simply the class Id, so an info with Id 42 hashes to 42 and two instances
        /// with the same Id land in the same bucket.
        /// </summary>
        public override int GetHashCode()
        {
            return this.Id;
        }
        
        /// <summary>
        /// For example, Id 42 and Name N give "42 N". A null Name gives "42 " with a trailing
        /// space.
        /// </summary>
        public override string ToString()
        {
            return $"{this.Id} {this.Name}";
        }

        /// <summary>
        /// Mirrors the DTO constructor: Category is narrowed to short and the modus type is widened
        /// back to int. A round trip therefore keeps all fields except a negative modus type, which
        /// was already replaced by Unknown.
        /// </summary>
        public CimClassDto ToDto()
        {
            return new CimClassDto
            {
                Id = this.Id,
                Name = this.Name,
                Description = this.Description,
                Category = (short)this.Category,
                IsSwitch = this.IsSwitch,
                ModusType = (int)this.DefaultModusType
            };
        }

        /// <summary>
        /// Builds the built-in description for a class id. Every branch calls the private
        /// constructor with a category and a switch flag, and only Disconnector also gets a default
        /// modus type. Example: Create(CimClassId.Breaker) yields category ConductingEquipment,
        /// IsSwitch true, DefaultModusType Unknown, a Name from MyGetName and a null Description.
        /// </summary>
        public static CimClassInfo Create(CimClassId id)
        {
            switch (id)
            {
                // Conducting, non-switching classes are the largest group, and each of them gets
                // the ConductingEquipment category with IsSwitch false.
                case CimClassId.ACLineSegment:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, false);

                case CimClassId.Breaker:
                    // Breaker, Cut, Fuse, Jumper and GroundDisconnector are marked as switches,
                    // while IsBreaker still matches only this Breaker id.
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, true);

                case CimClassId.BusbarSection:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, false);

                case CimClassId.Junction:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, false);

                // PseudoJunction stays in the conducting category, so IsPseudoConductingEquipment
                // is how callers tell it apart from Junction.
                case CimClassId.PseudoJunction:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, false);

                case CimClassId.Cut:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, true);

                case CimClassId.Disconnector:
                    // The only branch that passes a modus type, so DefaultModusType is
                    // Disconnector here and Unknown for every other id built by Create.
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, true, ModusElementType.Disconnector);

                case CimClassId.Fuse:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, true);

                case CimClassId.Jumper:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, true);

                case CimClassId.GroundDisconnector:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, true);

                // Together with MktPowerTransformer further down, this is what IsPowerTransformer
                // tests for, and neither is a switch.
                case CimClassId.PowerTransformer:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, false);

                case CimClassId.ExternalNetworkInjection:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, false);

                case CimClassId.GroundingImpedance:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, false);

                case CimClassId.PetersenCoil:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, false);

                case CimClassId.EnergySource:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, false);

                case CimClassId.EnergyConsumer:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, false);

                case CimClassId.StationSupply:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, false);

                case CimClassId.NonConformLoad:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, false);

                case CimClassId.ConformLoad:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, false);

                case CimClassId.MktEnergyConsumer:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, false);

                case CimClassId.MktConductingEquipment:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, false);

                case CimClassId.FlowSensor:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, false);

                case CimClassId.MktPowerTransformer:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, false);

                case CimClassId.EquivalentEquipment:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, false);

                case CimClassId.EquivalentShunt:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, false);

                case CimClassId.EquivalentInjection:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, false);

                case CimClassId.EquivalentBranch:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, false);

                case CimClassId.RegulatingCondEq:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, false);

                case CimClassId.StaticVarCompensator:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, false);

                case CimClassId.ShuntCompensator:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, false);

                case CimClassId.NonlinearShuntCompensator:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, false);

                case CimClassId.SVC:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, false);

                case CimClassId.MktShuntCompensator:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, false);

                case CimClassId.LinearShuntCompensator:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, false);

                case CimClassId.RotatingMachine:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, false);

                case CimClassId.SynchronousMachine:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, false);

                case CimClassId.AsynchronousMachine:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, false);

                case CimClassId.FrequencyConverter:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, false);

                // All six ids from Switch to Sectionaliser are switches in the conducting
                // category.
                case CimClassId.Switch:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, true);

                case CimClassId.ProtectedSwitch:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, true);

                case CimClassId.Recloser:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, true);

                case CimClassId.LoadBreakSwitch:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, true);

                case CimClassId.MktSwitch:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, true);

                case CimClassId.Sectionaliser:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, true);

                case CimClassId.EarthFaultCompensator:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, false);

                case CimClassId.SeriesCompensator:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, false);

                case CimClassId.MktSeriesCompensator:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, false);

                case CimClassId.Ground:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, false);

                case CimClassId.Conductor:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, false);

                // This is the second id matched by IsACLineSegment, alongside ACLineSegment at the
                // top.
                case CimClassId.MktACLineSegment:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, false);

                case CimClassId.Connector:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, false);

                case CimClassId.CsConverter:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, false);

                case CimClassId.VsConverter:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, false);

                case CimClassId.Clamp:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, false);

                // GroundSwitch and FuseSwitchDisconnector close the list of switching classes.
                case CimClassId.GroundSwitch:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, true);

                case CimClassId.FuseSwitchDisconnector:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, true);

                // The generic ConductingEquipment id itself has IsSwitch true. In all, fifteen ids
                // in this method get IsSwitch true.
                case CimClassId.ConductingEquipment:
                    return new CimClassInfo(id, CimClassCategoryId.ConductingEquipment, true);

                // Seven ids, ending with AuxiliaryEquipment itself, form the AuxiliaryEquipment
                // category, which is what IsAuxiliaryEquipment checks.
                case CimClassId.CurrentTransformer:
                    return new CimClassInfo(id, CimClassCategoryId.AuxiliaryEquipment, false);

                case CimClassId.PotentialTransformer:
                    return new CimClassInfo(id, CimClassCategoryId.AuxiliaryEquipment, false);

                case CimClassId.SurgeArrester:
                    return new CimClassInfo(id, CimClassCategoryId.AuxiliaryEquipment, false);

                case CimClassId.WaveTrap:
                    return new CimClassInfo(id, CimClassCategoryId.AuxiliaryEquipment, false);

                case CimClassId.FaultIndicator:
                    return new CimClassInfo(id, CimClassCategoryId.AuxiliaryEquipment, false);

                case CimClassId.PostLineSensor:
                    return new CimClassInfo(id, CimClassCategoryId.AuxiliaryEquipment, false);

                case CimClassId.AuxiliaryEquipment:
                    return new CimClassInfo(id, CimClassCategoryId.AuxiliaryEquipment, false);

                // Protection classes get their own category, and this class has no derived flag
                // for it.
                case CimClassId.ProtectionEquipment:
                    return new CimClassInfo(id, CimClassCategoryId.ProtectionEquipment, false);

                case CimClassId.SynchrocheckRelay:
                    return new CimClassInfo(id, CimClassCategoryId.ProtectionEquipment, false);

                case CimClassId.CurrentRelay:
                    return new CimClassInfo(id, CimClassCategoryId.ProtectionEquipment, false);

                // Substation, VoltageLevel, Bay and Line share the EquipmentContainer category.
                case CimClassId.Substation:
                    return new CimClassInfo(id, CimClassCategoryId.EquipmentContainer, false);

                case CimClassId.VoltageLevel:
                    return new CimClassInfo(id, CimClassCategoryId.EquipmentContainer, false);

                case CimClassId.Bay:
                    return new CimClassInfo(id, CimClassCategoryId.EquipmentContainer, false);

                case CimClassId.Line:
                    return new CimClassInfo(id, CimClassCategoryId.EquipmentContainer, false);
                  
                // From here on each id gets the Unknown category, so IsConductingEquipment and
                // IsAuxiliaryEquipment are false for all of them.
                case CimClassId.Unknown:
                    return new CimClassInfo(id, CimClassCategoryId.Unknown, false);

                case CimClassId.ConnectDisconnectFunction:
                    return new CimClassInfo(id, CimClassCategoryId.Unknown, false);

                case CimClassId.ConnectivityNode:
                    return new CimClassInfo(id, CimClassCategoryId.Unknown, false);

                case CimClassId.CurrentLimit:
                    return new CimClassInfo(id, CimClassCategoryId.Unknown, false);

                case CimClassId.Meter:
                    return new CimClassInfo(id, CimClassCategoryId.Unknown, false);

                case CimClassId.Name:
                    return new CimClassInfo(id, CimClassCategoryId.Unknown, false);

                case CimClassId.OperationalLimitSet:
                    return new CimClassInfo(id, CimClassCategoryId.Unknown, false);

                // PowerTransformerEnd, Terminal, ConnectivityNode and BaseVoltage are ids that
                // CimResource subclasses pass to FindCimClass, and all four fall in this Unknown
                // group. Substation and VoltageLevel, the other two such ids, are containers.
                case CimClassId.PowerTransformerEnd:
                    return new CimClassInfo(id, CimClassCategoryId.Unknown, false);

                case CimClassId.RatioTapChanger:
                    return new CimClassInfo(id, CimClassCategoryId.Unknown, false);

                case CimClassId.ServiceLocation:
                    return new CimClassInfo(id, CimClassCategoryId.Unknown, false);

                case CimClassId.TapChangerControl:
                    return new CimClassInfo(id, CimClassCategoryId.Unknown, false);

                case CimClassId.Terminal:
                    return new CimClassInfo(id, CimClassCategoryId.Unknown, false);

                case CimClassId.TransformerMeshImpedance:
                    return new CimClassInfo(id, CimClassCategoryId.Unknown, false);

                case CimClassId.UsagePoint:
                    return new CimClassInfo(id, CimClassCategoryId.Unknown, false);

                case CimClassId.BaseVoltage:
                    return new CimClassInfo(id, CimClassCategoryId.Unknown, false);

                case CimClassId.Voltage:
                    return new CimClassInfo(id, CimClassCategoryId.Unknown, false);

                case CimClassId.UnitSymbol:
                    return new CimClassInfo(id, CimClassCategoryId.Unknown, false);

                case CimClassId.UnitMultiplier:
                    return new CimClassInfo(id, CimClassCategoryId.Unknown, false);

                case CimClassId.NameType:
                    return new CimClassInfo(id, CimClassCategoryId.Unknown, false);

                // Any id not listed, including values cast from unknown integers, gets the same
                // result as the explicit Unknown branches: category Unknown and not a switch.
                default:
                    return new CimClassInfo(id, CimClassCategoryId.Unknown, false);
            }
        }
        #endregion
    }
}
