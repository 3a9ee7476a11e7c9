/*
 * Runs a caller-supplied action on a periodic winmm multimedia timer. Start sets the system timer
 * resolution to 1 ms and schedules an event every interval milliseconds. Stop cancels the event
 * and releases that resolution, so each Start needs a matching Stop.
 */
using System;
using System.Runtime.InteropServices;

namespace RecordingService
{
    public class HighPrecisionTimer
    {
        /// <summary>
        /// Keeping the delegate in a field keeps it reachable while winmm holds a pointer to it; if
        /// it were collected, the native callback would fail.
        /// </summary>
        private TimerCallback _internalCallback;
        private uint _timerId;
        private Action _externalAction;
        [DllImport("winmm.dll", EntryPoint = "timeSetEvent")]
        private static extern uint timeSetEvent(uint msDelay, uint msResolution, TimerCallback callback, IntPtr userCtx, uint eventType);
        [DllImport("winmm.dll", EntryPoint = "timeKillEvent")]
        private static extern uint timeKillEvent(uint timerId);
        [DllImport("winmm.dll", EntryPoint = "timeBeginPeriod")]
        private static extern uint timeBeginPeriod(uint period);
        [DllImport("winmm.dll", EntryPoint = "timeEndPeriod")]
        private static extern uint timeEndPeriod(uint period);
        public HighPrecisionTimer(Action externalAction)
        {
            _externalAction = externalAction;
        }
        public void Start(uint interval)
        {
            timeBeginPeriod(1);
            _internalCallback = new TimerCallback(TimerTick);
            // Event type 1 makes the event periodic, and resolution 0 asks for the finest
            // available.
            _timerId = timeSetEvent(interval, 0, _internalCallback, IntPtr.Zero, 1);
        }
        public void Stop() {
            timeKillEvent(_timerId);
            timeEndPeriod(1);
        }
        void TimerTick(
            uint id,
            uint msg,
            IntPtr userCtx,
            IntPtr rsv1,
            IntPtr rsv2)
        {
            try
            {
                // This runs on the timer's thread, not the caller's; an exception stops the timer
                // instead of escaping into native code.
                _externalAction?.Invoke();
            }
            catch (Exception)
            {
                Stop();
            }
        }
        private delegate void TimerCallback(uint id, uint msg, IntPtr userCtx, IntPtr rsv1, IntPtr rsv2);
    }
}
