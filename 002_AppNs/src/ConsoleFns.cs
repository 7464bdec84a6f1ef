/*
 * Writes numbered console lines, with an optional time stamp, and folds runs of identical
 * non-forced messages into a single line that carries a repeat count. The three public writers
 * differ only in their time format and all go through WriteLineCore, which shares the static line
 * counter, the last message and the repeat count.
 */
using System;

namespace AppNs
{
    public static class ConsoleFns
    {
        static int _num;
        static string _lastMessage;
        static uint _repeatCount;

        public static void WriteLine( string message, bool forceOut = true )
        {
            WriteLineCore( message, 0, forceOut );
        }

        public static void WriteLineWithTime( string message, bool forceOut = true )
        {
            WriteLineCore( message, 1, forceOut );
        }

        public static void WriteLineWithTime2( string message, bool forceOut = true )
        {
            WriteLineCore( message, 2, forceOut );
        }

        static void WriteLineCore( string message, int timeKind, bool forceOut = true )
        {
            string timeStr = null;
            if( timeKind == 1 )
                timeStr = string.Format( "{0:T} ", DateTime.Now );
            else if( timeKind == 2 )
                timeStr = string.Format( "{0} ", DateTime.Now.ToString( "H:mm:ss.ff" ) );
            // Only non-forced calls are folded. A message that matches the previous one (ordinal
            // comparison) just raises the counter, which stops at uint.MaxValue, and nothing is
            // printed.
            if( !forceOut )
            {
                if( _lastMessage != null && _lastMessage.Equals( message, StringComparison.Ordinal ) )
                {
                    if( _repeatCount < uint.MaxValue )
                        _repeatCount++;
                    return;
                }
            }
            _num++;
            // Pending repeats are flushed before the new line, and the flushed line takes its own
            // number. Example: A, A, A (not forced) and then B print 00001 : A, 00002 : A || 2 and
            // 00003 : B.
            if( _repeatCount != 0 )
            {
                Console.WriteLine( string.Format( "{0} : {1}{2} || {3}", _num.ToString( "00000" ), timeStr, _lastMessage, _repeatCount ) );
                _repeatCount = 0;
                _num++;
            }
            Console.WriteLine( string.Format( "{0} : {1}{2}", _num.ToString( "00000" ), timeStr, message ) );
            _lastMessage = message;
        }

        static readonly object LockThis = 0;
    }
}
