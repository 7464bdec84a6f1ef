using System;

namespace AppNs.Model
{
    /// <summary>
    /// Состояние шаблонной схемы (БД) под-сервиса oik_cim
    /// </summary>
    public class DbState : IDbState
    {
        public int XmlDocVersion { get; set; }
        public DateTime? ModelTimestamp { get; set; }
        public bool ModelNeedUpdate { get; set; }
    }
}
