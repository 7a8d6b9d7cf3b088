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

        private static void run(string[] w)
        {
            var user = SOLNOTECLicensePaths.cUserDir;
            switch (w[0])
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
                    control(w);
                    break;
                case "refresh":
                    wiz.Refresh();
                    break;
                case "raw":
                    wiz.Command(w[1], string.Join(" ", w.Skip(2)));
                    break;
                case "link":
                    wiz.Link(w.Length > 1 ? w.Skip(1) : addresses);
                    break;
                case "version":
                    var version = SOLNOTECHomeVersion.version();
                    Console.WriteLine("control system version: " + (version == string.Empty ? "unknown" : version));
                    break;
                case "atleast":
                    Console.WriteLine("at least " + w[1] + "." + w[2] + ": " + SOLNOTECHomeVersion.atLeast(int.Parse(w[1]), int.Parse(w[2])));
                    break;
                case "entry":
                    var name = SOLNOTECLicenseFiles.entryName(w[2], w[1], w.ElementAtOrDefault(3) ?? "", w.ElementAtOrDefault(4) ?? "", w.ElementAtOrDefault(5) ?? "");
                    SOLNOTECLicenseFiles.writeFlag(user, name);
                    Console.WriteLine("wrote " + name);
                    break;
                case "entries":
                    foreach (var e in SOLNOTECLicenseFiles.list(user))
                    {
                        Console.WriteLine((e.isEntry ? "entry" : "not an entry") + ": sku=" + e.sku + " key=" + e.key + " id=" + e.id +
                            " version=" + e.version + " bundle=" + e.bundle + (SOLNOTECLicenseFiles.isFree(e) ? " (free)" : ""));
                    }
                    break;
                case "set":
                    SOLNOTECLicenseFiles.writeFlag(user, w[1]);
                    break;
                case "unset":
                    SOLNOTECLicenseFiles.delete(user, w[1]);
                    break;
                case "flag":
                    Console.WriteLine("flag " + w[1] + ": " + SOLNOTECLicenseFiles.flagExists(user, w[1]));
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
                    if (w.Length > 1) modes.setMode(w[1]);
                    Console.WriteLine("mode: " + (modes.Current == string.Empty ? "(none)" : modes.Current));
                    break;
                case "help":
                    Console.WriteLine(cHelp);
                    break;
                default:
                    Console.WriteLine("unknown command: " + w[0] + " (help lists the commands)");
                    break;
            }
        }

        private static void control(string[] w)
        {
            var lights = wiz.Lights;
            var n = int.Parse(w[1]);
            if (n < 1 || n > lights.Count)
            {
                Console.WriteLine("no light " + n + " (list shows them)");
                return;
            }
            var light = lights[n - 1];
            switch (w[0])
            {
                case "on": light.setOn(); break;
                case "off": light.setOff(); break;
                case "toggle": light.setToggle(); break;
                case "level":
                    light.I = double.Parse(w[2]) / 100.0;
                    light.setI();
                    break;
                case "rgb":
                    light.R = short.Parse(w[2]);
                    light.G = short.Parse(w[3]);
                    light.B = short.Parse(w[4]);
                    light.setRGB();
                    break;
                case "hsv":
                    light.H = double.Parse(w[2]);
                    light.S = double.Parse(w[3]) / 100.0;
                    light.I = double.Parse(w[4]) / 100.0;
                    light.setHSV();
                    break;
                case "temp":
                    light.T = int.Parse(w[2]);
                    light.setT();
                    break;
            }
            Console.WriteLine("sent to " + light.Name);
        }
    }
}
