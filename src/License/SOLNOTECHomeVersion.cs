/*
 * Finds and caches the control system's version by running cVersionCommand on the console and
 * matching its reply. Both public calls take the same lock and call loadVersion, which does
 * nothing once a version is cached, so the command runs until it first succeeds and not after.
 * atLeast compares the cached major and minor numbers and returns the caller's unknown choice
 * while no version is known.
 */
using Crestron.SimplSharp;

using System;
using System.Text.RegularExpressions;

namespace SOLNOTEC.License
{
    public static class SOLNOTECHomeVersion
    {
        public static Action<string> onConsole;
        public static Action<string, Exception> onException;

        private static readonly object cachedLock = new object();
        private static int thisMajor = 0;
        private static int thisMinor = 0;
        private static string cachedVersion = string.Empty;
        private static int cachedTry = 0;

        //
        // Returns the system version. Returns empty string when the version cannot be
        // determined.
        //

        public static string version()
        {
            onConsole?.Invoke("SOLNOTECHomeVersion.version");
            lock (cachedLock)
            {
                loadVersion();
                return cachedVersion;
            }
        }

        //
        // Returns true if Home >= major.minor. Pass unknown = true to treat an undetectable version as supported.
        //

        public static bool atLeast(int major, int minor, bool unknown = false)
        {
            onConsole?.Invoke($"SOLNOTECHomeVersion.atLeast {major}.{minor}");
            lock (cachedLock)
            {
                loadVersion();
                if (cachedVersion == string.Empty)
                {
                    return unknown;
                }
                // Major decides first, then minor: with 2.5 cached, atLeast(2, 4) and atLeast(1,
                // 9) are true and atLeast(3, 0) is false.
                return thisMajor > major || (thisMajor == major && thisMinor >= minor);
            }
        }

        //
        // ---------------------------------------------------------------- Getting the version string
        //

        private static void loadVersion()
        {
            // A failed lookup leaves cachedVersion empty, so the next call tries again; cachedTry
            // stops further attempts once it reaches int.MaxValue.
            if (cachedVersion != string.Empty
                || cachedTry == int.MaxValue)
            {
                return;
            }
            cachedTry += 1;
            onConsole?.Invoke($"SOLNOTECHomeVersion.cachedVersion try {cachedTry}");
            try
            {
                var respString = string.Empty;
                // success is only logged; the reply text is parsed whatever it reports.
                var success = CrestronConsole.SendControlSystemCommand(SOLNOTECLicensePaths.cVersionCommand, ref respString);
                //
                // Try the known patterns in order; stop on the first match.
                //

                var thisMatch = regExpMatch(respString);
                onConsole?.Invoke($"SOLNOTECHomeVersion.cachedVersion {success} {thisMatch.Success}");
                if (!thisMatch.Success)
                {
                    return;
                }
                // An int.Parse overflow lands in the catch. cachedVersion is assigned last, so it
                // stays empty and the next call retries.
                thisMajor = int.Parse(thisMatch.Groups[2].Value);
                thisMinor = int.Parse(thisMatch.Groups[3].Value);
                cachedVersion = thisMatch.Groups[1].Value;
            }
            catch (Exception e)
            {
                onException?.Invoke(SOLNOTECLicensePaths.cVersionCommand, e);
            }
        }

        private static Match regExpMatch(string respString)
        {
            onConsole?.Invoke("SOLNOTECHomeVersion.regExpMatch");
            var thisMatch = Match.Empty;
            foreach (var prefix in new string[] { SOLNOTECLicensePaths.cVersionPrefix, SOLNOTECLicensePaths.cVersionAltPrefix })
            {
                // The prefix is matched literally, followed by at least major.minor and any
                // further dotted parts. A reply holding the prefix and then 4.1.2 gives group 1
                // "4.1.2", major 4 and minor 1. The first prefix that matches wins.
                thisMatch = Regex.Match(respString ?? string.Empty, Regex.Escape(prefix) + @"((\d+)[.](\d+)(?:[.]\d+)*)");
                if (thisMatch.Success)
                {
                    break;
                }
            }
            return thisMatch;
        }
    }
}
