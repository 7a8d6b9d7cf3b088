/*
 * Tests SOLNOTECHomeVersion by setting the environment variable before each query, and Dispose
 * clears it so no answer leaks into a later test. A loaded driver keeps its first version, so the
 * second test loads a separate copy of the driver for each answer.
 */
using System;
using System.Runtime.Loader;

using SOLNOTEC.License;

using Xunit;

namespace Tests
{
    // Job 8: the control system's version from its console answer, which the stand-in takes
    // from SIMPLSHARP_VERSION.
    public class HomeVersionTests : IDisposable
    {
        private const string setting = "SIMPLSHARP_VERSION";

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(setting, null);
        }

        // The version a newly loaded driver reads, since a loaded one keeps the first it found.
        private static string freshVersion(string answer)
        {
            Environment.SetEnvironmentVariable(setting, answer);
            var context = new AssemblyLoadContext("fresh", true);
            var driver = context.LoadFromAssemblyPath(typeof(SOLNOTECHomeVersion).Assembly.Location);
            // Reflection is needed because the type in the new context is not the one this test
            // was compiled against. The collectible context is then unloaded.
            var version = (string)driver.GetType(typeof(SOLNOTECHomeVersion).FullName).GetMethod("version").Invoke(null, null);
            context.Unload();
            return version;
        }

        [Fact]
        public void UnknownUntilAnsweredThenComparedAsMajorMinorNumbers()
        {
            Environment.SetEnvironmentVariable(setting, null);
            Assert.Equal("", SOLNOTECHomeVersion.version());
            // With no version known, atLeast returns its third argument, which defaults to false,
            // so each caller decides whether an unknown version passes.
            Assert.True(SOLNOTECHomeVersion.atLeast(1, 0, true));
            Assert.False(SOLNOTECHomeVersion.atLeast(1, 0));

            Environment.SetEnvironmentVariable(setting, "Control System Version 2.10.1 ready");
            Assert.Equal("2.10.1", SOLNOTECHomeVersion.version());
            Assert.True(SOLNOTECHomeVersion.atLeast(2, 9));
            Assert.True(SOLNOTECHomeVersion.atLeast(2, 10));
            Assert.False(SOLNOTECHomeVersion.atLeast(2, 11));
            // The parts are compared as numbers, not text. Minor 10 beats 9, and a higher major
            // wins whatever the minor, so 2.10 passes against 1.20.
            Assert.True(SOLNOTECHomeVersion.atLeast(1, 20));
            Assert.False(SOLNOTECHomeVersion.atLeast(3, 0, true));
        }

        [Fact]
        public void TheSecondPrefixServesWhenTheFirstIsMissing()
        {
            Assert.Equal("3.4.5", freshVersion("CS [v3.4.5 (2026)"));
            Assert.Equal("2.0", freshVersion("CS [v1.0, Version 2.0"));
            Assert.Equal("", freshVersion("Version 7"));
        }
    }
}
