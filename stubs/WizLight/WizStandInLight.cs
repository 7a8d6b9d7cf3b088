// Stand-in for a WiZ light (a device, not rebuilt): it is bound to one address on UDP 38899, and to
// that address's directed broadcast for discovery, with a MAC and a module name, and keeps its own
// state. It answers getPilot, getModelConfig, getSystemConfig (or rejects it, as some lights do,
// and answers getDevInfo instead), setPilot (applies the params and acknowledges) and registration
// (from then on each change is pushed as syncPilot to the registered address on UDP 38900). A
// change typed on its input, as "state false dimming 40", acts as a wall switch and is pushed too.
// Run inside stubs/lan: dotnet run --project stubs/WizLight -- ADDRESS MAC MODULE [options]
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class WizStandInLight : IDisposable
    {
        public const int lanPort = 38899;
        public const int pushPort = 38900;

        public readonly string Address;
        public readonly string Mac;
        public readonly string ModuleName;
        public int[] cctRange = { 2200, 2700, 6500, 6500 };
        public bool rejectsSystemConfig;
        // Cleared by a test to make the light take setPilot without acknowledging it.
        public bool acknowledges = true;
        public Action<string> onLog;

        private readonly object sync = new object();
        private readonly List<string> received = new List<string>();
        private JObject pilot = new JObject { { "state", true }, { "sceneId", 0 }, { "temp", 2700 }, { "dimming", 100 } };
        private string phoneIp;
        private Socket unicast;
        private Socket broadcast;

        public WizStandInLight(string address, string mac, string moduleName)
        {
            Address = address;
            Mac = mac.ToLowerInvariant();
            ModuleName = moduleName;
        }

        public JObject Pilot { get { lock (sync) return (JObject)pilot.DeepClone(); } }

        // Every datagram received, in order, as text.
        public List<string> Received { get { lock (sync) return received.ToList(); } }

        public void Start()
        {
            var address = IPAddress.Parse(Address);
            unicast = bind(new IPEndPoint(address, lanPort));
            broadcast = bind(new IPEndPoint(broadcastOf(address), lanPort));
            foreach (var socket in new[] { unicast, broadcast }) new Thread(() => receive(socket)) { IsBackground = true }.Start();
            onLog?.Invoke("WiZ stand-in " + Mac + " (" + ModuleName + ") at " + Address + ":" + lanPort);
        }

        // Stops answering, as a light that is switched off at the mains.
        public void Dispose()
        {
            var sockets = new[] { unicast, broadcast };
            unicast = broadcast = null;
            foreach (var socket in sockets) socket?.Dispose();
        }

        // Applies "field value ..." pairs, as a wall switch or the app would, and pushes the change.
        public void Input(string line)
        {
            var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var change = new JObject();
            for (var i = 0; i + 1 < words.Length; i += 2) change[words[i]] = JToken.Parse(words[i + 1]);
            apply(change);
            onLog?.Invoke("state " + Pilot.ToString(Formatting.None));
        }

        private static Socket bind(IPEndPoint at)
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.EnableBroadcast = true;
            socket.Bind(at);
            return socket;
        }

        private static IPAddress broadcastOf(IPAddress address)
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (var local in nic.GetIPProperties().UnicastAddresses)
                {
                    if (!local.Address.Equals(address) || local.IPv4Mask == null) continue;
                    var bytes = address.GetAddressBytes();
                    var mask = local.IPv4Mask.GetAddressBytes();
                    for (var i = 0; i < 4; i++) bytes[i] = (byte)(bytes[i] | ~mask[i]);
                    return new IPAddress(bytes);
                }
            }
            throw new ArgumentException(address + " is not an address of this host; run inside stubs/lan");
        }

        private void receive(Socket socket)
        {
            var buffer = new byte[65536];
            while (true)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int n;
                try { n = socket.ReceiveFrom(buffer, ref from); }
                catch (Exception) { return; }
                var text = Encoding.UTF8.GetString(buffer, 0, n);
                lock (sync) received.Add(text);
                onLog?.Invoke("<- " + from + " " + text);
                try { answer(JObject.Parse(text), (IPEndPoint)from); }
                catch (JsonException) { }
            }
        }

        private void answer(JObject request, IPEndPoint from)
        {
            var method = request.Value<string>("method") ?? string.Empty;
            var parameters = request["params"] as JObject ?? new JObject();
            JObject result;
            switch (method)
            {
                case "getPilot":
                    result = Pilot;
                    result.AddFirst(new JProperty("rssi", -55));
                    break;
                case "getModelConfig":
                    result = new JObject { { "cctRange", new JArray(cctRange) }, { "minDimming", 10 } };
                    break;
                case "getSystemConfig":
                    if (rejectsSystemConfig)
                    {
                        send(new JObject { { "method", method }, { "env", "pro" }, { "error", new JObject { { "code", -32601 }, { "message", "Method not found" } } } }, from);
                        return;
                    }
                    result = new JObject { { "moduleName", ModuleName }, { "fwVersion", "1.0.0" } };
                    break;
                case "getDevInfo":
                    result = new JObject { { "moduleName", ModuleName }, { "fwVersion", "1.0.0" } };
                    break;
                case "setPilot":
                    apply(parameters);
                    if (!acknowledges) return;
                    send(new JObject { { "method", method }, { "env", "pro" }, { "result", new JObject { { "success", true } } } }, from);
                    return;
                case "registration":
                    lock (sync) phoneIp = parameters.Value<bool?>("register") == true ? parameters.Value<string>("phoneIp") : null;
                    result = new JObject { { "success", true } };
                    break;
                default:
                    send(new JObject { { "method", method }, { "env", "pro" }, { "error", new JObject { { "code", -32601 }, { "message", "Method not found" } } } }, from);
                    return;
            }
            result.AddFirst(new JProperty("mac", Mac));
            send(new JObject { { "method", method }, { "env", "pro" }, { "result", result } }, from);
        }

        // A colour replaces the white temperature and the other way round, as a light shows one
        // or the other; the push goes to the registered host.
        private void apply(JObject change)
        {
            string to;
            JObject state;
            lock (sync)
            {
                if (change["temp"] != null) foreach (var field in new[] { "r", "g", "b", "c", "w" }) pilot.Remove(field);
                if (change["r"] != null || change["g"] != null || change["b"] != null) pilot.Remove("temp");
                if (change["temp"] != null || change["r"] != null) pilot["sceneId"] = 0;
                foreach (var property in change.Properties()) pilot[property.Name] = property.Value;
                to = phoneIp;
                state = (JObject)pilot.DeepClone();
            }
            if (to == null) return;
            state.AddFirst(new JProperty("src", "udp"));
            state.AddFirst(new JProperty("mac", Mac));
            send(new JObject { { "method", "syncPilot" }, { "env", "pro" }, { "params", state } }, new IPEndPoint(IPAddress.Parse(to), pushPort));
        }

        private void send(JObject message, IPEndPoint to)
        {
            var text = message.ToString(Formatting.None);
            onLog?.Invoke("-> " + to + " " + text);
            try { unicast?.SendTo(Encoding.UTF8.GetBytes(text), to); }
            catch (ObjectDisposedException) { }
        }
    }

    public static class Program
    {
        // ADDRESS MAC MODULE [--cct MIN,MAX] [--no-system-config]; each input line is a change.
        public static void Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("usage: ADDRESS MAC MODULE [--cct MIN,MAX] [--no-system-config]");
                return;
            }
            var light = new WizStandInLight(args[0], args[1], args[2]) { onLog = Console.WriteLine };
            for (var i = 3; i < args.Length; i++)
            {
                if (args[i] == "--no-system-config") light.rejectsSystemConfig = true;
                else if (args[i] == "--cct" && i + 1 < args.Length)
                {
                    var range = args[++i].Split(',').Select(int.Parse).ToArray();
                    light.cctRange = new[] { range[0], range[0], range[1], range[1] };
                }
            }
            light.Start();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                try { light.Input(line); }
                catch (Exception e) { Console.WriteLine("? " + e.Message); }
            }
            // With no more input the light goes on answering until it is stopped.
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
