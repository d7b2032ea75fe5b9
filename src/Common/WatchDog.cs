/*
 * Wraps a System.Timers.Timer that raises Barked when it elapses unless its owner keeps feeding
 * it. Initialize creates the timer disabled, so nothing fires until Enable(true) or a successful
 * Feed starts it. Each good Feed restarts the countdown. Failed feeds are counted against
 * FaultsAllowed; once the count exceeds it, Barked is raised at once and the count resets.
 * Handlers receive the current fault count and may run on a timer thread.
 */
using System;
using System.Timers;

namespace Common
{
    public class WatchDog
    {
        public delegate void Notify(ushort nFaults);  // delegate

        private Timer _timer;
        private ushort _faultsAllowed;
        private ushort _faultsOccured=0;

        public ushort FaultsAllowed
        {
            get { return _faultsAllowed; }
            set { _faultsAllowed = value; }
        }
        public ushort FaultsOccured
        {
            get { return _faultsOccured; }
            private set { _faultsOccured = value; }
        }

        public WatchDog(double interval_seconds)
        {
            this.Initialize(interval_seconds, false);
        }
      
        /// <summary>
        /// An interval of zero or less makes the Timer constructor throw; the empty catch then
        /// leaves _timer null, so Enable and Feed do nothing.
        /// </summary>
        public void Initialize(double interval_seconds, bool barkOnce)
        {
            this.FaultsOccured = 0;
            try
            {
                if (_timer == null)
                {
                    _timer = new Timer(1000*interval_seconds);
                    _timer.Enabled = false;
                    _timer.AutoReset = !barkOnce;
                    _timer.Elapsed += new ElapsedEventHandler(this.Bark);
                }
                else
                {
                    // On a repeat call the timer is restarted with the new interval, whether or
                    // not it was running before.
                    this.Enable(false);
                    _timer.Interval = 1000*interval_seconds;
                    this.Enable(true);
                }
            }
            catch (Exception)
            {

            }
        }
        public void Enable(bool active)
        {
            if (_timer == null) return;

            // Stopping before starting resets the countdown, so Enable(true) on a running timer
            // begins a full new interval.
            _timer.Enabled = false;
            _timer.Stop();
            if (active) 
            { 
                _timer.Enabled = true;
                _timer.Start();
            }
        }
        public void Feed(bool ok)
        {
            if (_timer == null) return;

            if (ok)
            {
                this.Enable(true);
            }
            else
            {
                // With FaultsAllowed 2, the third failed feed makes the count 3, which exceeds 2,
                // so it barks with 3 and resets. With 0 the count stays 0 and never exceeds it, so
                // only the timer can bark.
                if(FaultsAllowed !=0) this.FaultsOccured += 1;  // only be troubled if not set to zero tolerance
                if (this.FaultsOccured > this.FaultsAllowed)
                {
                    Bark(_timer, null); // preventive bark to avoid watchdog timeout
                    this.FaultsOccured = 0;
                }
            }
        }

        public event WatchDog.Notify Barked;
        private void Bark(object sender, ElapsedEventArgs e)
        {
            if (Barked != null) Barked(this.FaultsOccured);
        }
    }
}
