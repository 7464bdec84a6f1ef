using System;

namespace AppNs
{
    /// <summary>
    /// Контрольная точка: копия общей схемы, записанная в файл перед разрушающей правкой.
    /// </summary>
    public class CheckpointInfo
    {
        public DateTime Dt { get; set; }
        public string Description { get; set; }

        public override string ToString()
        {
            return $"{Dt:dd.MM.yyyy HH:mm:ss} {Description}";
        }
    }
}
