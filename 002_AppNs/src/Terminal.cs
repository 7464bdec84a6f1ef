/*
 * Connects one equipment to a connectivity node, resolving both its voltage and its node by trying
 * an override first and the original second. The Id is encoded from the resulting scheme, the
 * owner's ItemId and SequenceNumber, and is left unchanged while Equipment is null.
 */
using System;
using System.Collections.Generic;

namespace AppNs
{
    public class Terminal : CimResource
    {
        #region Свойства

        public bool IsDisabled { get; set; }

        public Equipment Equipment { get; set; }

        public int SequenceNumber { get; set; }

        public BaseVoltage OriginBaseVoltage { get; set; }

        public BaseVoltage OverrideBaseVoltage { get; set; }

        /// <summary>
        /// Takes the first non-null of the override, the terminal's own voltage and then the
        /// equipment's. If the first two are null, Equipment must be set or this throws.
        /// </summary>
        public BaseVoltage ResultBaseVoltage => OverrideBaseVoltage ?? OriginBaseVoltage ?? Equipment.ResultBaseVoltage;

        public TransformerEnd TransformerEnd { get; set; }

        public ConnectivityNode OriginalConnectivityNode { get; set; }

        public ConnectivityNode RedirectToConnectivityNode { get; set; }

        /// <summary>
        /// Результирующий объект КУ
        /// </summary>
        public ConnectivityNode ResultConnectivityNode => RedirectToConnectivityNode ?? OriginalConnectivityNode;

        public Guid? PatchConnectivityNodeId { get; set; }

        /// <summary>
        /// Falls back to PatchConnectivityNodeId only when no node object is linked.
        /// </summary>
        public Guid? ResultConnectivityNodeId => ResultConnectivityNode?.Id ?? PatchConnectivityNodeId;

        #endregion

        #region Фиктивные свойства

        public bool IsRedirected => RedirectToConnectivityNode != null;

        public List<Equipment> AuxEquipments { get; private set; }


        #endregion


        #region Интерфейсные методы

        protected override void UpdateIdCore()
        {
            if (Equipment == null)
            {
                return;
            }

            // SequenceNumber is cast to byte, so only 0 to 255 encode as given; in an unchecked
            // context 257 becomes 1.
            Id = TerminalHelper.EncodeGuid(ResultSchemeId, Equipment.ItemId, (byte)SequenceNumber);
        }


        protected override void CompleteClassInfoCore(AppInfrastructure infr)
        {
            ClassInfo = infr.FindCimClass((int)CimClassId.Terminal);
        }

        #endregion


        #region Функции доступа

        /// <summary>
        /// Добавить вспомогательное (вторичное) оборудование
        /// </summary>
        /// <param name="equipment"></param>
        public void AddAuxEquipment(Equipment equipment)
        {
            // The list is created on the first add.
            if (AuxEquipments == null)
            {
                AuxEquipments=new List<Equipment>();
            }
            AuxEquipments.Add(equipment);
        }
        #endregion
    }
}
