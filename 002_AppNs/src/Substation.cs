/*
 * A substation scheme resource whose Id is encoded from SchemeId alone and whose class info is the
 * Substation CIM class.
 */
using AppNs.Io;
using NpgsqlTypes;

namespace AppNs
{
    /// <summary>
    /// Подстанция (схема)
    /// </summary>
    public class Substation : CimResource
    {
        #region Свойства

        public int ItemIdLast { get; set; }

        public NpgsqlDateTime? ModelTimestamp { get; set; }

        public bool ModelNeedUpdate { get; set; }

        public string Xml { get; set; }

        #endregion


        #region Фиктивные свойства

        /// <summary>
        /// True only when SchemeId equals the application's general scheme constant.
        /// </summary>
        public bool IsGeneralScheme => SchemeId == AppConsts.GeneralSchemeId;

        #endregion


        #region Интерфейсные методы

        protected override void UpdateIdCore()
        {
            // Uses SchemeId rather than ResultSchemeId.
            Id = SubstationHelper.EncodeGuid(SchemeId);
        }


        protected override void CompleteClassInfoCore(AppInfrastructure infr)
        {
            ClassInfo = infr.FindCimClass((int)CimClassId.Substation);
        }

        #endregion
    }
}
