using System;

namespace SOLNOTEC.Support
{
    //
    // ---------------------------------------------------------------- Class SOLNOTECLogger
    //
    // Hands each logged line to displayMessage while started; lines logged while stopped are
    // dropped.

    public class SOLNOTECLogger
    {
        public Action<String> displayMessage;

        private readonly object sync = new Object();
        private Boolean running;

        public void Start()
        {
            lock (sync) running = true;
        }

        public void Stop()
        {
            lock (sync) running = false;
        }

        public void Log(String message)
        {
            // Under the lock, so lines from several threads come out whole and one at a time.
            lock (sync)
            {
                if (running) displayMessage?.Invoke(message);
            }
        }
    }
}
