using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    //
    // ---------------------------------------------------------------- Class SOLNOTECPolling
    //
    // Calls onTimedout every period and on PollNow, on a thread of its own; a poll that is due
    // while another runs is skipped, so two never run at once.

    public class SOLNOTECPolling : IDisposable
    {
        public Action onTimedout;
        public Action<String> onConsole;

        private readonly object sync = new Object();
        private readonly object busy = new Object();
        private Timer timer;

        public void Start(Int32 seconds)
        {
            onConsole?.Invoke("SOLNOTECPolling:Start " + seconds);
            var period = TimeSpan.FromSeconds(seconds);
            lock (sync)
            {
                if (timer == null) timer = new Timer(_ => poll(), null, period, period);
                else timer.Change(period, period);
            }
        }

        public void PollNow()
        {
            onConsole?.Invoke("SOLNOTECPolling:PollNow");
            new Thread(poll) { IsBackground = true, Name = "SOLNOTECPolling" }.Start();
        }

        public void Dispose()
        {
            lock (sync)
            {
                timer?.Dispose();
                timer = null;
            }
        }

        private void poll()
        {
            if (!Monitor.TryEnter(busy)) return;
            try
            {
                onTimedout?.Invoke();
            }
            finally
            {
                Monitor.Exit(busy);
            }
        }
    }
}
