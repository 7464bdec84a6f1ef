/*
 * Represents a transformer winding tied to a terminal, with its class info looked up as the
 * PowerTransformerEnd CIM class.
 */
using Belbeno.Oik.Utils;

namespace AppNs
{
    public class TransformerEnd : CimResource
    {
        #region Свойства, влияющие на Id (или ключ)

        public Equipment Transformer { get; set; }

        public int WindingNumber { get; set; }

        public string WindingType { get; set; }

        public Terminal Terminal { get; set; }

        /// <summary>
        /// Номинальное напряжение обмотки
        /// </summary>
        public BaseVoltage BaseVoltage { get; set; }

        #endregion


        #region Интерфейсные методы

        protected override void UpdateIdCore()
        {
            if (Transformer == null || Terminal == null)
            {
                return;
            }

            // Needs both Transformer and Terminal, otherwise Id stays as it was. The key is the
            // scheme, the transformer's ItemId and the terminal's sequence number, cast to byte as
            // in Terminal.
            Id = TransformerEndHelper.EncodeGuid(ResultSchemeId, Transformer.ItemId, (byte)Terminal.SequenceNumber);
        }


        protected override void CompleteClassInfoCore(AppInfrastructure infr)
        {
            ClassInfo = infr.FindCimClass((int)CimClassId.PowerTransformerEnd);
        }

        #endregion
    }
}
