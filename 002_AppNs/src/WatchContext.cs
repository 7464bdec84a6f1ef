/*
 * Lap timer that records named intervals. Each AddMessage stores the time since the previous
 * message, or since EnsureStart, and then restarts the clock. Stop, which Dispose also calls,
 * discards the stopwatch, so messages are ignored until EnsureStart begins a fresh timing. The
 * recorded list is kept.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Belbeno.Oik.Tm.Conf;
using Belbeno.WinForms.Common;

namespace AppNs
{
    public class WatchContext : IDisposable
    {
        public List<WatchMessage> Messages => _messages;
        public void EnsureStart()
        {
            // Calling this while the timer is running keeps the current stopwatch, so the elapsed
            // time is not reset.
            if( _stopwatch != null )
                return;
            _stopwatch = Stopwatch.StartNew();
        }

        public void Stop()
        {
            if( _stopwatch == null )
                return;
            _stopwatch.Stop();
            _stopwatch = null;
        }

        public void AddMessage( string message )
        {
            if( _stopwatch == null )
                return;
            _messages.Add( new WatchMessage() { Message = message, TimeSpan = _stopwatch.Elapsed } );
            _stopwatch.Restart();
        }

        public void Dispose()
        {
            Stop();
        }

        Stopwatch _stopwatch;
        readonly List<WatchMessage> _messages = new List<WatchMessage>();
    }

    public class WatchMessage
    {
        public string Message { get; set; }
        public TimeSpan TimeSpan { get; set; }
        public override string ToString()
        {
            // Shows the elapsed time as minutes:seconds.milliseconds padded to 14 characters, and
            // the message padded to 80.
            return string.Format( "{0,-14:mm\\:ss\\.fff} {1,-80}", TimeSpan, Message );
        }
    }
}
