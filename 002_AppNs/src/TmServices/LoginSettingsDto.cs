using System.IO;
using System.Xml.Serialization;

namespace AppNs.TmServices
{
    /// <summary>
    /// Сохраняемые настройки входа: файл LoginSettings.xml в папке Settings.
    /// </summary>
    public class LoginSettingsDto
    {
        public string MainServerInput { get; set; }
        public string BackupServerInput { get; set; }
        public string User { get; set; }
        public string SqlUser { get; set; }
        public string SqlDbname { get; set; }
        public int SqlConnectTimeoutInSec { get; set; }

        private static string GetFilePath()
        {
            return Path.Combine(AppInfrastructure.Instance.GetSettingsPath(), "LoginSettings.xml");
        }

        /// <summary>
        /// Без файла - настройки по умолчанию.
        /// </summary>
        public static LoginSettingsDto Read()
        {
            var path = GetFilePath();
            if (!File.Exists(path))
            {
                return new LoginSettingsDto();
            }

            using (var stream = File.OpenRead(path))
            {
                return (LoginSettingsDto)new XmlSerializer(typeof(LoginSettingsDto)).Deserialize(stream);
            }
        }

        /// <summary>
        /// Папка создаётся, если её ещё нет: вход выполняется до создания рабочих папок.
        /// </summary>
        public static void Save(LoginSettingsDto settings)
        {
            var path = GetFilePath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var stream = File.Create(path))
            {
                new XmlSerializer(typeof(LoginSettingsDto)).Serialize(stream, settings);
            }
        }
    }
}
