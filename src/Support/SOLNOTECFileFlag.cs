using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    //
    // ---------------------------------------------------------------- Class SOLNOTECFileFlag
    //
    // A flag that is set while the file folder/name exists. After Start the file is checked
    // every cCheckMs, and each change, a flag already set at Start included, goes to onChanged.

    public class SOLNOTECFileFlag : IDisposable
    {
        public const Int32 cCheckMs = 500;

        public Action<Boolean> onChanged;
        public Action<String, Exception> onException;

        private readonly String folder;
        private readonly String name;
        private readonly object sync = new Object();
        private Boolean lastSet;
        private Timer timer;

        public SOLNOTECFileFlag(String folder, String name)
        {
            this.folder = folder;
            this.name = name;
        }

        public Boolean isSet => SOLNOTECFile.Exists(folder, name);

        public void Start()
        {
            lock (sync)
            {
                if (timer == null) timer = new Timer(_ => check(), null, 0, cCheckMs);
            }
        }

        public void Dispose()
        {
            lock (sync)
            {
                timer?.Dispose();
                timer = null;
            }
        }

        private void check()
        {
            // Under the lock, so a slow check and the next tick never report the same change twice.
            lock (sync)
            {
                if (timer == null) return;
                try
                {
                    var now = isSet;
                    if (now == lastSet) return;
                    lastSet = now;
                    onChanged?.Invoke(now);
                }
                catch (Exception ex) { onException?.Invoke("SOLNOTECFileFlag:check " + name, ex); }
            }
        }
    }
}
