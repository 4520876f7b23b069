using System;
using System.Threading;

namespace Jalmebex.Connections.ConnectionManager
{
    /// <summary>
    /// Carries the PIN a user types to a pairing that waits for it. An empty PIN gives the pairing
    /// up; RetryHandler is set when the user asks to try again after a refused PIN.
    /// </summary>
    public class PinProvider
    {
        private readonly ManualResetEvent _pinSet = new ManualResetEvent(false);
        private string _pin;

        public EventWaitHandle RetryHandler { get; } = new AutoResetEvent(false);

        /// <summary>
        /// Hands the PIN over; false while an earlier one has not been taken yet.
        /// </summary>
        public bool TrySetPIN(string pin)
        {
            lock (_pinSet)
            {
                if (_pin != null)
                    return false;
                _pin = pin ?? "";
                _pinSet.Set();
                return true;
            }
        }

        /// <summary>
        /// Waits for the PIN and takes it; null when none came in time.
        /// </summary>
        internal string TakePIN(TimeSpan timeout)
        {
            _pinSet.WaitOne(timeout);
            lock (_pinSet)
            {
                var pin = _pin;
                _pin = null;
                _pinSet.Reset();
                return pin;
            }
        }

        /// <summary>
        /// After a refused PIN: true when the user asked to try again or already gave the next PIN,
        /// false when the user gave up (an empty PIN) or did neither in time.
        /// </summary>
        internal bool WaitForRetry(TimeSpan timeout)
        {
            if (WaitHandle.WaitAny(new WaitHandle[] { RetryHandler, _pinSet }, timeout) == 0)
                return true;
            lock (_pinSet)
                return !string.IsNullOrEmpty(_pin);
        }
    }
}
