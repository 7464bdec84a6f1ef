using Belbeno.Oik.Utils;
using System.Collections.Generic;

namespace AppNs
{
    public class ConnectivityNode : CimResource
    {
        #region Свойства

        /// <summary>
        /// Признак УГО
        /// </summary>
        public bool IsInterface { get; set; }

        public int NodeNumber { get; set; }

        /// <summary>
        /// Holds every attached terminal, including disabled ones; use the Real methods to skip
        /// them.
        /// </summary>
        public List<Terminal> Terminals { get; } = new List<Terminal>();

        /// <summary>
        /// Номинальное напряжение (результирующе)
        /// </summary>
        public BaseVoltage BaseVoltage { get; set; }

        /// <summary>
        /// Объект, на которого будут перенаправлены все ссылки. Используется для слияния объектов.
        /// </summary>
        public ConnectivityNode RedirectToConnectivityNode { get; set; }

        #endregion

        #region Фиктивные свойства

        public bool IsRedirected => RedirectToConnectivityNode != null;

        /// <summary>
        /// Терминал в основном оборудовании
        /// </summary>
        public Terminal MainTerminal { get; set; }

        #endregion

        #region Интерфейсные методы

        protected override void UpdateIdCore()
        {
            // The key combines scheme and node number, so numbers need only be unique within a
            // scheme.
            Id = ConnectivityNodeHelper.EncodeGuid(ResultSchemeId, NodeNumber);
        }


        protected override void CompleteClassInfoCore(AppInfrastructure infr)
        {
            ClassInfo = infr.FindCimClass((int)CimClassId.ConnectivityNode);
        }

        #endregion


        #region Функции доступа

        /// <summary>
        /// Перечислить терминалы, не помеченные как отключенные
        /// </summary>
        public IEnumerator<Terminal> GetRealTerminalEnumerator()
        {
            // Lazy: disabled flags are read during enumeration, not when the enumerator is
            // created.
            foreach (var terminal in Terminals)
            {
                if (terminal.IsDisabled)
                {
                    continue;
                }

                yield return terminal;
            }
        }

        /// <summary>
        /// Перечислить терминалы, кроме отключенных.
        /// </summary>
        public void IterateRealTerminals(System.Func<Terminal, bool> action)
        {
            var e = GetRealTerminalEnumerator();
            while (e != null && e.MoveNext())
            {
                // Returning false from the action stops the enumeration early.
                if (!action(e.Current))
                {
                    break;
                }
            }
        }


        /// <summary>
        /// Получить все не отключенные терминалы.
        /// </summary>
        public List<Terminal> GetRealTerminals()
        {
            // The action always returns true, so every enabled terminal is collected in list
            // order.
            var result=new List<Terminal>();
            this.IterateRealTerminals(t =>
            {
                result.Add(t);
                return true;
            });
            return result;
        }

        #endregion
    }
}
