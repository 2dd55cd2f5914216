using System;
using System.Threading;

namespace App.Licensing
{
    /// <summary>
    /// A timer that calls its handler after dueTime milliseconds and then every period
    /// milliseconds; a period of 0 fires once.
    /// </summary>
    internal sealed class ActivationRecord : IDisposable
    {
        private readonly Timer timer;

        public ActivationRecord(uint dueTime, uint period, EventHandler handler)
        {
            timer = new Timer(delegate { handler(this, EventArgs.Empty); }, null, (long)dueTime, period == 0u ? Timeout.Infinite : (long)period);
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }
}
