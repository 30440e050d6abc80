// Stand-in for the control processor's SDK, which no registry serves: only the members that
// Mrx7Client calls, written from those calls. Timers run on real time.
using System.Threading;

namespace Crestron.SimplSharp
{
    /// <summary>
    /// A string as the host hands it over; made from a plain string, ToString() gives it back.
    /// </summary>
    public class SimplSharpString
    {
        private readonly string value;

        private SimplSharpString(string value)
        {
            this.value = value;
        }

        public static implicit operator SimplSharpString(string value)
        {
            return new SimplSharpString(value);
        }

        public override string ToString()
        {
            return value;
        }
    }

    /// <summary>
    /// Calls the callback once after dueTime ms from its creation; Reset re-arms it, once or with
    /// a repeat period, and Stop stops it.
    /// </summary>
    public class CTimer
    {
        private readonly Timer timer;

        public CTimer(TimerCallback callback, long dueTime)
        {
            timer = new Timer(callback, null, dueTime, Timeout.Infinite);
        }

        public void Reset(long dueTime)
        {
            timer.Change(dueTime, Timeout.Infinite);
        }

        public void Reset(long dueTime, long repeatPeriod)
        {
            timer.Change(dueTime, repeatPeriod);
        }

        public void Stop()
        {
            timer.Change(Timeout.Infinite, Timeout.Infinite);
        }
    }
}
