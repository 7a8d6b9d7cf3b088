/*
 * Decides whether debug output is on for one driver and runs a logger while it is. The switch is
 * on when the constructor's atStart is true or when either of two flag files exists in cUserDir,
 * one named after the driver assembly and one for all drivers. Start must be called after
 * construction to read the driver version and begin watching the flags. Each flag change leads to
 * triggerChanged, which recomputes the state, prints it to the console, starts the logger when
 * turning on and raises onChanged. Dispose releases both watchers and stops the logger.
 */
using Crestron.SimplSharp;

using SOLNOTEC.Support;

using System;
using System.Reflection;

namespace SOLNOTEC.License
{
    //
    // ---------------------------------------------------------------- Class SOLNOTECDebugSwitch
    //

    public class SOLNOTECDebugSwitch : IDisposable
    {
        //
        // ---------------------------------------------------------------- Callbacks
        //

        public Action<bool> onChanged;
        public Action<String,Exception> onException;
        public Action<String> onConsole;

        //
        // ---------------------------------------------------------------- Child Objects
        //

        private SOLNOTECLogger logger = new SOLNOTECLogger();
        public SOLNOTECLogger Logger { get { return logger; } }
        private void setLogger(SOLNOTECLogger value) { logger = value; }

        private bool isDebug = false;
        public bool isOn { get { return isDebug; } }
        private void setIsOn(bool value) { isDebug = value; }

        private Assembly driverAssembly;
        private string driverModule;
        private string nDriverVersion = SOLNOTECLicensePaths.cUnknownVersion;
        public string driverVersion { get { return nDriverVersion; } }
        private void setDriverVersion(string value) { nDriverVersion = value; }

        private bool startToggle = false;

        SOLNOTECFileFlag fDriverFlag;
        SOLNOTECFileFlag fAllDriversFlag;

        /// <summary>
        /// With atStart true the logger starts at once, and the switch stays on for its lifetime,
        /// since every recheck ORs startToggle in.
        /// </summary>
        public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart)
        {
            driverAssembly = assembly;
            driverModule = module;
            startToggle = atStart;

            setIsOn(atStart);

            if (isOn)
            {
                startLogger();
            }
        }
        //
        // Free stuff up
        //

        public void Dispose()
        {
            onConsole?.Invoke("SOLNOTECDebugSwitch.Dispose");
            // The null checks allow Dispose before Start, when neither watcher exists yet.
            if (fDriverFlag != null)
            {
                fDriverFlag.Dispose();
            }
            if (fAllDriversFlag != null)
            {
                fAllDriversFlag.Dispose();
            }
            if (Logger != null)
            {
                Logger.Stop();
            }
        }

        //
        // ---------------------------------------------------------------- Start
        //
        // Device driver logger output
        //

        public void Start()
        {
            var assemblyName = driverAssembly.GetName().Name;
            // An empty version read from the embedded scan text falls back to cUnknownVersion.
            setDriverVersion(SOLNOTECLicenseFiles.driverVersion(driverAssembly));
            if (driverVersion == string.Empty)
            {
                setDriverVersion(SOLNOTECLicensePaths.cUnknownVersion);
            }

            onConsole?.Invoke("SOLNOTECDebugSwitch.Start for " + assemblyName);

            if (startToggle)
            {
                CrestronConsole.PrintLine(driverModule + " " + driverVersion + " debug is ON");
            }

            // The watchers are created here rather than in the constructor, so flag changes are
            // seen only after Start. Callbacks are wired before each watcher's Start call.
            fDriverFlag = new SOLNOTECFileFlag(SOLNOTECLicensePaths.cUserDir, assemblyName);
            fAllDriversFlag = new SOLNOTECFileFlag(SOLNOTECLicensePaths.cUserDir, SOLNOTECLicensePaths.cAllDrivers);

            foreach (var fFile in new SOLNOTECFileFlag[] { fDriverFlag, fAllDriversFlag })
            {
                fFile.onException = triggerException;
                fFile.onChanged = triggerChanged;
                fFile.Start();
            }
        }

        public void Log(String message)
        {
            Logger.Log(message);
        }

        //
        // ---------------------------------------------------------------- Callbacks
        //

        private void triggerChanged()
        {
            onConsole?.Invoke("SOLNOTECDebugSwitch.triggerChanged");
            // Any one source is enough: atStart, the driver's own flag or the all-drivers flag. A
            // watcher not yet created counts as unset.
            var isFlagSet = startToggle || (fDriverFlag?.isSet ?? false) || (fAllDriversFlag?.isSet ?? false);

            // When the outcome is unchanged there is no console line and no onChanged, so repeated
            // events report nothing.
            if (isFlagSet == isOn)
            {
                return;
            }

            CrestronConsole.PrintLine(driverModule + " " + driverVersion + " debug is " +
                (isFlagSet ? "ON" : "OFF"));

            setIsOn(isFlagSet);

            if (isFlagSet)
            {
                startLogger();
            }

            onChanged?.Invoke(isFlagSet);
        }

        private void startLogger()
        {
            Logger.Start();
            // A display handler already set on the logger is kept; otherwise output goes to the
            // console prefixed with the module name.
            if (Logger.displayMessage == null)
            {
                Logger.displayMessage = loggerMessage;
            }
        }
        //
        // ---------------------------------------------------------------- Exceptions
        //

        private void triggerException(String method, Exception e)
        {
            onException?.Invoke(method, e);
        }

        //
        // ---------------------------------------------------------------- Debug Messages
        //

        private void triggerChanged(bool isSet)
        {
            triggerChanged();
        }

        private void loggerMessage(String text)
        {
            CrestronConsole.PrintLine(driverModule + " " + text);
        }
    }
}
