using System;
using System.Text;

namespace AppNs
{
    public static class ExceptionFns
    {
        /// <summary>
        /// Разбор исключения для получения его строкового описания.
        /// </summary>
        /// <param name="pException">Исключение</param>
        /// <param name="showStack">Флаг выводить или нет стек исключения</param>
        /// <returns>Строковое описание исключения</returns>
        public static string ParseException(Exception pException, bool showStack = true)
        {
            ParseException(pException, out string exResult, showStack);
            return exResult;
        }


        /// <summary>
        /// Разбор исключения для получения его строкового описания.
        /// </summary>
        /// <param name="exception">Исключение</param>
        /// <param name="message">строка для получения описания</param>
        /// <param name="showStack">Флаг выводить или нет стек исключения</param>        
        public static void ParseException(Exception exception, out string message, bool showStack = true)
        {
            var result = new StringBuilder();

            // A null exception throws here; callers must pass a real exception.
            result.AppendLine(exception.Message);

            // Walks the whole inner chain, one line per exception, outermost first, so wrapped
            // causes are not lost.
            for (var e = exception.InnerException; e != null; e = e.InnerException)
            {
                result.AppendLine(e.Message);
            }

            if (showStack)
            {
                result.AppendLine("----- StackTrace (BEG) ---------");
                // Only the outer exception's stack is printed; inner exceptions contribute their
                // messages only.
                result.AppendLine(exception.StackTrace);
                result.AppendLine("----- StackTrace (END) ---------");
            }

            message = result.ToString();
        }
    }
}
