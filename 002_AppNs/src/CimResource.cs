using System;

namespace AppNs
{
    /// <summary>
    /// Base of all model objects: a Guid key derived from encoded properties, a class reference and
    /// validation state.
    /// </summary>
    public class CimResource
    {
        #region Свойства

        public Guid Id { get; set; }

        public string Name { get; set; }

        public CimClassInfo ClassInfo { get; set; }

        public Substation Substation { get; set; }

        public int SchemeId { get; set; }

        /// <summary>
        /// The owning substation's scheme takes precedence; SchemeId is used only when no
        /// substation is attached.
        /// </summary>
        public int ResultSchemeId => Substation?.SchemeId ?? SchemeId;

        /// <summary>
        /// Returns 0 while the class is not yet resolved.
        /// </summary>
        public int ClassId => ClassInfo?.Id ?? 0;

        public string ClassName => ClassInfo?.Name;

        #endregion

        #region Свойства проверки

        /// <summary>
        /// Флаг наличия проблем
        /// </summary>
        public bool IsInvalid { get; set; }

        /// <summary>
        /// Текст ошибки
        /// </summary>
        public string ErrorText { get; set; }

        #endregion

        #region Функции доступа

        /// <summary>
        /// Обновлено ли значение ключа (была ли задача установки Id).
        /// </summary>
        /// <returns></returns>
        public bool HasId()
        {
            // Guid.Empty marks an object whose key was never computed.
            return Id != Guid.Empty;
        }


        /// <summary>
        /// Обновить Id по кодируемым свойствам.
        /// </summary>
        public void UpdateId()
        {
            // Always recomputes, overwriting any Id set earlier, for example one loaded from
            // storage.
            this.UpdateIdCore();
        }


        /// <summary>
        /// Вычислить Id, если он ещё не задан.
        /// </summary>
        public void CompleteId()
        {
            // Keeps an Id already set, so keys loaded from storage are not replaced.
            if (HasId())
            {
                return;
            }
            this.UpdateIdCore();
        }


        /// <summary>
        /// Default does nothing, so classes without key encoding keep an empty Id.
        /// </summary>
        protected virtual void UpdateIdCore()
        { }

        #endregion


        #region Дополнение свойств

        public void CompleteClassInfo(AppInfrastructure infr)
        {
            // An already assigned class is kept; resolving happens only once.
            if (ClassInfo != null)
            {
                return;
            }

            this.CompleteClassInfoCore(infr);
        }


        /// <summary>
        /// Default leaves ClassInfo null; derived types look up their fixed CIM class.
        /// </summary>
        protected virtual void CompleteClassInfoCore(AppInfrastructure infr)
        { }

        #endregion
    }
}
