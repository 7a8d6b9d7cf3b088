// The control system's part, and no more: it loads the driver, links the lights at the addresses
// given as arguments, switches the driver's trace with the debug switch, and runs typed commands.
// Run it inside stubs/lan (see README.md).
using System;
using System.Linq;

using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Device;

namespace Example
{
    public class Owner : ICPLLCOwner
    {
    }

    public static class Program
    {
        private const string cHelp =
            "commands: list | on N | off N | toggle N | level N PERCENT | rgb N R G B | hsv N H S% V% | temp N KELVIN\n" +
            "  refresh | raw ADDRESS JSON | link [ADDRESS...] | version | atleast MAJOR MINOR\n" +
            "  entry KEY SKU [ID] [VERSION] [BUNDLE] | entries | set NAME | unset NAME | flag SKU | clear | dev\n" +
            "  driver | mode [NAME] | help | quit";

        private static SOLNOTECWiz wiz;
        private static CPLLCSDKDeviceListInterlock modes;
        private static string[] addresses;

        public static void Main(string[] args)
        {
            addresses = args;
            SOLNOTECLicenseFiles.ensureDirs();
            wiz = new SOLNOTECWiz
            {
                onAdd = b => Console.WriteLine("added " + b + "; model " + b.Model + ", temperature " + b.cct.min + "-" + b.cct.max + " K"),
                onUpdate = b => Console.WriteLine("updated " + b),
                onError = e => Console.WriteLine("error " + e),
                onInvalidIP = () => Console.WriteLine("an invalid address was dropped"),
                onException = (m, e) => Console.WriteLine("exception in " + m + ": " + e.Message),
            };
            var debug = new SOLNOTECDebugSwitch(typeof(SOLNOTECWiz).Assembly, "SOLNOTECWiz", false);
            debug.onChanged = on => wiz.setConsole(on ? debug.Log : (Action<string>)null);
            debug.Start();
            modes = new CPLLCSDKDeviceListInterlock(new Owner(), new SOLNOTECListButtonsDevice { Name = "Modes" }, "mode");

            wiz.Link(addresses);
            Console.WriteLine(cHelp);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                if (words[0] == "quit") break;
                try { run(words); }
                catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is OverflowException)
                {
                    Console.WriteLine("bad command: " + line + " (help lists the commands)");
                }
            }
            debug.Dispose();
            wiz.Dispose();
        }

        private static void run(string[] words)
        {
            var user = SOLNOTECLicensePaths.cUserDir;
            switch (words[0])
            {
                case "list":
                    var lights = wiz.Lights;
                    for (var i = 0; i < lights.Count; i++) Console.WriteLine((i + 1) + ": " + lights[i]);
                    if (lights.Count == 0) Console.WriteLine("no lights");
                    break;
                case "on":
                case "off":
                case "toggle":
                case "level":
                case "rgb":
                case "hsv":
                case "temp":
                    control(words);
                    break;
                case "refresh":
                    wiz.Refresh();
                    break;
                case "raw":
                    wiz.Command(words[1], string.Join(" ", words.Skip(2)));
                    break;
                case "link":
                    wiz.Link(words.Length > 1 ? words.Skip(1) : addresses);
                    break;
                case "version":
                    var version = SOLNOTECHomeVersion.version();
                    Console.WriteLine("control system version: " + (version == string.Empty ? "unknown" : version));
                    break;
                case "atleast":
                    Console.WriteLine("at least " + words[1] + "." + words[2] + ": " + SOLNOTECHomeVersion.atLeast(int.Parse(words[1]), int.Parse(words[2])));
                    break;
                case "entry":
                    var name = SOLNOTECLicenseFiles.entryName(words[2], words[1], words.ElementAtOrDefault(3) ?? "", words.ElementAtOrDefault(4) ?? "", words.ElementAtOrDefault(5) ?? "");
                    SOLNOTECLicenseFiles.writeFlag(user, name);
                    Console.WriteLine("wrote " + name);
                    break;
                case "entries":
                    foreach (var entry in SOLNOTECLicenseFiles.list(user))
                    {
                        Console.WriteLine((entry.isEntry ? "entry" : "not an entry") + ": sku=" + entry.sku + " key=" + entry.key + " id=" + entry.id +
                            " version=" + entry.version + " bundle=" + entry.bundle + (SOLNOTECLicenseFiles.isFree(entry) ? " (free)" : ""));
                    }
                    break;
                case "set":
                    SOLNOTECLicenseFiles.writeFlag(user, words[1]);
                    break;
                case "unset":
                    SOLNOTECLicenseFiles.delete(user, words[1]);
                    break;
                case "flag":
                    Console.WriteLine("flag " + words[1] + ": " + SOLNOTECLicenseFiles.flagExists(user, words[1]));
                    break;
                case "clear":
                    SOLNOTECLicenseFiles.clearFolder(user);
                    break;
                case "dev":
                    Console.WriteLine("development: " + SOLNOTECLicenseFiles.isDevelopment());
                    break;
                case "driver":
                    var driver = typeof(SOLNOTECWiz).Assembly;
                    var required = SOLNOTECLicenseFiles.licenseRequired(driver);
                    Console.WriteLine("driver version " + SOLNOTECLicenseFiles.driverVersion(driver) + ", licence required: " +
                        (required.HasValue ? required.Value.ToString() : "not declared"));
                    break;
                case "mode":
                    if (words.Length > 1) modes.setMode(words[1]);
                    Console.WriteLine("mode: " + (modes.Current == string.Empty ? "(none)" : modes.Current));
                    break;
                case "help":
                    Console.WriteLine(cHelp);
                    break;
                default:
                    Console.WriteLine("unknown command: " + words[0] + " (help lists the commands)");
                    break;
            }
        }

        private static void control(string[] words)
        {
            var lights = wiz.Lights;
            var number = int.Parse(words[1]);
            if (number < 1 || number > lights.Count)
            {
                Console.WriteLine("no light " + number + " (list shows them)");
                return;
            }
            var light = lights[number - 1];
            switch (words[0])
            {
                case "on": light.setOn(); break;
                case "off": light.setOff(); break;
                case "toggle": light.setToggle(); break;
                case "level":
                    light.I = double.Parse(words[2]) / 100.0;
                    light.setI();
                    break;
                case "rgb":
                    light.R = short.Parse(words[2]);
                    light.G = short.Parse(words[3]);
                    light.B = short.Parse(words[4]);
                    light.setRGB();
                    break;
                case "hsv":
                    light.H = double.Parse(words[2]);
                    light.S = double.Parse(words[3]) / 100.0;
                    light.I = double.Parse(words[4]) / 100.0;
                    light.setHSV();
                    break;
                case "temp":
                    light.T = int.Parse(words[2]);
                    light.setT();
                    break;
            }
            Console.WriteLine("sent to " + light.Name);
        }
    }
}
