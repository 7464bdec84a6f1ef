using System.Threading;

namespace AppNs
{
    /// <summary>
    /// Сервис проверки уникальности запуска экземпляра приложения.
    /// </summary>
    internal class AppSingleInstanceService
    {
        private bool _isMutexOwned;
        private Mutex _mutex;

        /// <summary>
        /// Конструктор
        /// </summary>
        internal AppSingleInstanceService()
        { }


        /// <summary>
        /// Инициализация сервиса
        /// </summary>
        /// <param name="appInstanceKey">ключ запуска экземпляра приложения</param>
        internal void Initialize(string appInstanceKey)
        {
            // The Local\ prefix scopes the mutex to the current logon session, so another user's
            // session can run its own instance.
            var name = $@"Local\{appInstanceKey}";
            // initiallyOwned is true, so _isMutexOwned is true only when this call created the
            // mutex; an existing one leaves it false.
            _mutex = new Mutex(true, name, out _isMutexOwned);
        }


        /// <summary>
        /// Флаг наличия запущенного экземпляра приложения с таким же ключом запуска
        /// </summary>
        internal bool IsAppInstanceExists()
        {
            // Valid only after Initialize; before it the flag is false and this reports an
            // existing instance.
            return !_isMutexOwned;
        }


        /// <summary>
        /// Releases only a mutex this instance owns; ReleaseMutex must run on the thread that
        /// called Initialize. The handle is closed and dropped, so calling twice does nothing.
        /// </summary>
        internal void Dispose()
        {
            if (_mutex != null)
            {
                if (_isMutexOwned)
                {
                    _mutex.ReleaseMutex();
                }
                _mutex.Close();
                _mutex = null;
            }
        }
        
    }
}
