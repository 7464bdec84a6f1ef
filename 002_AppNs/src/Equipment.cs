/*
 * Models a piece of equipment in a scheme: its item identity, voltage, placement names, terminals,
 * transformer windings and telemetry link. The Id is built from the resulting scheme number and
 * ItemId. The two Disable methods mark terminals so that node enumerations that skip disabled
 * terminals ignore them.
 */
using Belbeno.Oik.Utils;
using System.Collections.Generic;
using Belbeno.WinForms.Common.TmServices;

namespace AppNs
{
    public class Equipment : CimResource
    {
        #region Свойства

        public EquipmentProceedType ProceedType { get; set; }

        public int ItemType { get; set; }

        public int ItemId { get; set; }

        public int? ItemSubtype { get; set; }

        public BaseVoltage OriginBaseVoltage { get; set; }

        /// <summary>
        /// There is no override at this level, and Terminal.ResultBaseVoltage falls back to this
        /// value when the terminal has no voltage of its own.
        /// </summary>
        public BaseVoltage ResultBaseVoltage => OriginBaseVoltage;

        public VoltageLevel VoltageLevel { get; set; }

        public string BayName { get; set; }

        public string BusName { get; set; }

        public Terminal[] Terminals { get; set; }

        public List<TransformerEnd> TransformerEnds { get; set; }

        public Terminal AuxTerminal { get; set; }

        public bool SwitchNormalopen { get; set; }

        public LineType LineType { get; set; }

        public int LineLengthInMeter { get; set; }

        /// <summary>
        /// ТМА, соответствующий объекту.
        /// </summary>
        public TmaStruct TmLink { get; set; }

        #endregion

        #region Фиктивные свойства

        /// <summary>
        /// Текст неструктурированного кода ТМА
        /// </summary>
        public string TmLinkText => TmLink.IsValid() ? TmLink.ToString() : null;

        /// <summary>
        /// Reads ClassInfo without a null check. This class does not override
        /// CompleteClassInfoCore, so ClassInfo has to be assigned directly before these flags are
        /// read.
        /// </summary>
        public bool IsAuxiliaryEquipment => ClassInfo.IsAuxiliaryEquipment;

        public bool IsConductingEquipment => ClassInfo.IsConductingEquipment;

        #endregion

        #region Интерфейсные методы

        protected override void UpdateIdCore()
        {
            Id = EquipmentHelper.EncodeGuid(ResultSchemeId, ItemId);
        }
        #endregion


        #region Функции доступа

        /// <summary>
        /// Терминалы отключить все
        /// </summary>
        public void DisableTerminals()
        {
            if (Terminals == null)
            {
                return;
            }
            Terminals.ForEach(t => t.IsDisabled = true);
        }


        /// <summary>
        /// Отключить все терминалы, кроме первого.
        /// </summary>
        public void DisableTerminalsButFirst()
        {
            if (Terminals == null)
            {
                return;
            }
            // Starts at index 1, so the first terminal keeps its state; with zero or one terminal
            // nothing changes.
            for (var i = 1; i < Terminals.Length; i++)
            {
                Terminals[i].IsDisabled = true;
            }
        }
        #endregion
    }
}
