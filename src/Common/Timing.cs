using System;

namespace Common
{
    /// <summary>
    /// supports waiting a specified time for a specified condition
    /// with optional time-out condition
    /// </summary>
    public class Timing
    {
        private int _startTick = Environment.TickCount;
        private int _endTick = Environment.TickCount + 1000;
        
        /// <summary>
        /// constructor to define max time to wait
        /// </summary>
        /// <param name="delayMillSecs">max. wait time in msecs</param>
        public Timing(int delayMillSecs)
        {
            // Environment.TickCount wraps after about 24.9 days; the end tick may wrap with it,
            // so the expiry check compares the difference.
            _startTick = Environment.TickCount;
            _endTick = _startTick + delayMillSecs;
        }

        /// <summary>
        /// indicates if max. wait time has expired
        /// </summary>
        public bool TimeExpired
        {
            get { return Environment.TickCount - _endTick >= 0; }
        }

        /// <summary>
        /// stop process rthread by 100 msecs loop
        /// </summary>
        public static void Wait100msecs()
        {
            Timing timing = new Timing(100);
            // Busy-wait loop: it keeps the CPU busy for the whole delay instead of sleeping.
            do {} while (!timing.TimeExpired);
        }
        /// <summary>
        /// stop process rthread by 1 sec. loop
        /// </summary>
        public static void Wait1Sec()
        {
            Timing timing = new Timing(1000);
            do { } while (!timing.TimeExpired);
        }
    }
}
