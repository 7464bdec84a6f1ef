using System.IO;

namespace AppNs
{
    public static class GlobalUtil
    {
        // Общая папка программ компании (настройки, данные серверов).
        public static void PrepareDirectoryInCommonPlace( string path )
        {
            Directory.CreateDirectory( path );
        }

        // Папка пользователя (например, для диалога сохранения файла).
        public static void CreateDirectoryInUserPlaceIfNotExists( string path )
        {
            Directory.CreateDirectory( path );
        }
    }
}
