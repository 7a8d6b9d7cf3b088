// Stand-in for the control system's console API (Crestron.SimplSharp.CrestronConsole), with only
// the members the driver calls. There is no control system here: a console command is answered
// from the run's environment, where SIMPLSHARP_ plus the command in capitals (SIMPLSHARP_VERSION
// for "version") holds the answer. Unset, the command fails with an empty answer.
using System;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        public const string cAnswerPrefix = "SIMPLSHARP_";

        public static void PrintLine(string message)
        {
            Console.WriteLine(message);
        }

        public static bool SendControlSystemCommand(string command, ref string response)
        {
            response = Environment.GetEnvironmentVariable(cAnswerPrefix + command.ToUpperInvariant()) ?? string.Empty;
            return response != string.Empty;
        }
    }
}
