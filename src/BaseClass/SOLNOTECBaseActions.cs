using System;

namespace SOLNOTEC.BaseClass
{
    //
    // ---------------------------------------------------------------- Class SOLNOTECBaseActions
    //

    public abstract class SOLNOTECBaseActions : IDisposable
    {
        //
        // ---------------------------------------------------------------- Callbacks
        //

        public Action<String> onConsole;
        public Action<String, Exception> onException;
        public Action onBegin;
        public Action onEnd;
        public Action<String> onError;
        public Action onInvalidIP;
        public Action<SOLNOTECLightDevice> onAdd;
        public Action<SOLNOTECLightDevice> onUpdate;

        //
        // ---------------------------------------------------------------- Settings
        //

        public Int32 pollingSeconds { get; set; } = 60;

        public virtual void Dispose()
        {
            onConsole?.Invoke("SOLNOTECBaseActions:Dispose");
        }
    }
}
