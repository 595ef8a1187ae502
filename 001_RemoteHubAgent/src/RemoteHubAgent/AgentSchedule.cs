using System;
using System.Diagnostics;

namespace RemoteHubAgent
{
    /// <summary>
    /// Tracks the next due time for each periodic job; a zero deadline is due at once.
    /// </summary>
    sealed class AgentSchedule
    {
        readonly Func<long> clock;
        long capture, input, metadata, heartbeat;
        readonly Stopwatch lifetime = Stopwatch.StartNew();
        public AgentSchedule(Func<long> elapsedMilliseconds = null)
        {
            clock = elapsedMilliseconds ?? (() => lifetime.ElapsedMilliseconds);
        }
        public bool CaptureDue { get { return clock() >= capture; } }
        public bool InputDue { get { return clock() >= input; } }
        public bool MetadataDue { get { return clock() >= metadata; } }
        public bool HeartbeatDue { get { return clock() >= heartbeat; } }
        /// <summary>
        /// Negative delays are rejected and checked arithmetic throws instead of wrapping past
        /// long.MaxValue.
        /// </summary>
        long After(int delay)
        {
            if (delay < 0) throw new ArgumentOutOfRangeException("delay");
            return checked(clock() + delay);
        }
        public void DelayCapture(int milliseconds) { capture = After(milliseconds); }
        public void DelayInput(int milliseconds) { input = After(milliseconds); }
        public void DelayMetadata(int milliseconds) { metadata = After(milliseconds); }
        public void DelayHeartbeat(int milliseconds) { heartbeat = After(milliseconds); }
        /// <summary>
        /// A new session makes capture, input and metadata due immediately; the heartbeat keeps its
        /// own schedule.
        /// </summary>
        public void ResetSession() { capture = input = metadata = 0; }
        public void HeartbeatNow() { heartbeat = 0; }
    }
}
