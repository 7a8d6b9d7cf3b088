/*
 * Checks that SOLNOTECDebugSwitch is on while the assembly's flag file or the all-drivers flag
 * file is in the user licence folder, or while the start option is set, and that it reports each
 * change through onChanged. The constructor clears that folder and captures console output, and
 * Dispose restores both, so flags left by one test do not reach the next.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

using SOLNOTEC.Devices;
using SOLNOTEC.License;

using Xunit;

namespace Tests
{
    // Job 9: debug on while either flag file is there or the start option is given.
    public class DebugSwitchTests : IDisposable
    {
        private const string user = SOLNOTECLicensePaths.cUserDir;
        /// <summary>
        /// The flag takes its name from the driver assembly's simple name, not from the test
        /// assembly's.
        /// </summary>
        private readonly string assemblyFlag = typeof(SOLNOTECWiz).Assembly.GetName().Name;
        private readonly ConcurrentQueue<bool> changes = new ConcurrentQueue<bool>();
        private readonly TextWriter console = Console.Out;
        private readonly StringWriter printed = new StringWriter();

        public DebugSwitchTests()
        {
            SOLNOTECLicenseFiles.clearFolder(user);
            // Wrapped in Synchronized so that writes from any thread and the test's reads of
            // printed go through one lock.
            Console.SetOut(TextWriter.Synchronized(printed));
        }

        public void Dispose()
        {
            Console.SetOut(console);
            SOLNOTECLicenseFiles.clearFolder(user);
        }

        private SOLNOTECDebugSwitch started(bool atStart)
        {
            var x = new SOLNOTECDebugSwitch(typeof(SOLNOTECWiz).Assembly, "WizTest", atStart);
            x.onChanged = changes.Enqueue;
            x.Start();
            return x;
        }

        // Sets or clears a flag file and gives the switch time to see it.
        private static void flag(string name, bool set)
        {
            if (set) SOLNOTECLicenseFiles.writeFlag(user, name);
            else SOLNOTECLicenseFiles.delete(user, name);
            // Waiting three check periods, not one, allows for a check that was already under way
            // when the file changed.
            Thread.Sleep(3 * SOLNOTEC.Support.SOLNOTECFileFlag.cCheckMs);
        }

        [Fact]
        public void EachFlagFileTurnsDebugOnAndItGoesOffWhenAllAreClear()
        {
            using (var x = started(false))
            {
                Thread.Sleep(1000);
                Assert.False(x.isOn);
                flag(assemblyFlag, true);
                Assert.True(x.isOn);
                flag(SOLNOTECLicensePaths.cAllDrivers, true);
                flag(assemblyFlag, false);
                Assert.True(x.isOn);
                flag(SOLNOTECLicensePaths.cAllDrivers, false);
                Assert.False(x.isOn);
                flag(SOLNOTECLicensePaths.cAllDrivers, true);
                Assert.True(x.isOn);
                // Only real transitions are queued. Setting the second flag while the first is
                // set, or clearing one while the other stays, adds nothing, so five flag steps
                // give three changes.
                Assert.Equal(new[] { true, false, true }, changes);

                x.Log("hello");
                Assert.Contains("WizTest 1.0.0 debug is ON", printed.ToString());
                Assert.Contains("WizTest hello", printed.ToString());
            }
        }

        [Fact]
        public void FlagAlreadyThereAtStartIsSeenAndTheStartOptionKeepsDebugOn()
        {
            SOLNOTECLicenseFiles.writeFlag(user, assemblyFlag);
            using (var x = started(false))
            {
                Wait.For(() => x.isOn);
            }
            using (var x = started(true))
            {
                // With the start option, debug is on from the start and stays on after the flag is
                // cleared. The queue still holds only the first switch's true, so this switch
                // reported no change.
                Assert.True(x.isOn);
                flag(assemblyFlag, false);
                Assert.True(x.isOn);
                Assert.Equal(new[] { true }, changes);
            }
        }
    }
}
