using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    public class SOLNOTECWiz : SOLNOTECBaseActions
    {
        // Wiz bulbs broadcast and receive on UDP port 38899; they also push state
        // asynchronously to 38900.
        public const int lanPort = 38899;
        public const int pushPort = 38900;
        public const int cRetryMs = 2000;
        public const int cResendMs = 750;
        public const int cResends = 3;
        public const int cIdentifyTries = 3;

        private SOLNOTECUdp udp;
        private SOLNOTECUdpListener pushListener;
        private PCQueue<WizMessage> messages;
        private PCQueue<WizLight> resends;

        private readonly object sync = new Object();
        private readonly List<WizLight> lights = new List<WizLight>();
        private readonly SOLNOTECPolling polling = new SOLNOTECPolling();
        /// <summary>
        /// A random 12-hex-digit value is sent as phoneMac in registration; it stays fixed for the
        /// life of this object.
        /// </summary>
        private readonly String phoneMac = Guid.NewGuid().ToString("N").Substring(0, 12);
        private List<String> managementAddresses = new List<String>();
        private Int32 discoveryTime = 3;
        private Int32 missedPollLimit = 1;
        private Boolean linked;

        public SOLNOTECWiz()
            : base()
        {
            polling.onTimedout = poll;
        }

        public List<WizLight> Lights
        {
            get
            {
                lock (sync) return lights.ToList();
            }
        }

        public Int32 discoverySeconds
        {
            get { return discoveryTime; }
            set { discoveryTime = value; }
        }

        public Int32 missedPolls
        {
            get { return missedPollLimit; }
            set { missedPollLimit = value; }
        }

        public Boolean isListening => (udp != null) && udp.IsRunning;

        public Boolean isPushing => (pushListener != null) && pushListener.IsRunning;

        public override void Dispose()
        {
            onConsole?.Invoke("SOLNOTECWiz:Dispose");
            try
            {
                polling.Dispose();
                shutdown();
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECWiz:Dispose", ex);
            }
        }

        public void setConsole(Action<String> console)
        {
            onConsole = console;
            onConsole?.Invoke("SOLNOTECWiz:setConsole");
            polling.onConsole = console;
            if (udp != null) udp.onConsole = console;
            if (pushListener != null) pushListener.onConsole = console;
            lock (sync) foreach (var light in lights) light.onConsole = console;
        }

        public void Link(IEnumerable<String> addresses = null)
        {
            onConsole?.Invoke("SOLNOTECWiz:Link");
            try
            {
                onBegin?.Invoke();
                // Trimmed, non-empty and de-duplicated before validation; invalid entries are
                // reported and dropped.
                var z = (addresses ?? new String[0]).Select(b => b.Trim()).Where(b => b != String.Empty).Distinct().ToList();
                foreach (var b in z.Where(b => !isValidAddress(b)))
                {
                    onConsole?.Invoke("SOLNOTECWiz:Link discarding invalid management IP <" + b + ">");
                    onInvalidIP?.Invoke();
                }
                lock (sync) managementAddresses = z.Where(isValidAddress).ToList();
                if (!start()) return;
                discover();
                // Broadcasts twice, a second apart, since UDP datagrams may be lost; the remaining
                // discovery time, at least one second, is then waited out.
                Thread.Sleep(1000);
                discover();
                Thread.Sleep((Math.Max(1, discoverySeconds - 1)) * 1000);
                foreach (var b in Lights.Where(b => !b.isReady)) identify(b);
                Thread.Sleep(1000);
                List<WizLight> x;
                lock (sync)
                {
                    // Lights are reported as a batch only on the first Link; later lights are
                    // added through changed or identify once linked is true.
                    x = linked ? new List<WizLight>() : lights.Where(b => b.isLight).ToList();
                    linked = true;
                }
                foreach (var b in x) addLight(b);
                if (Lights.Count(b => b.isReady) == 0) onError?.Invoke("SOLNOTECWiz:Link found no Wiz devices");
                // The polling interval never falls below 30 seconds, because one poll itself takes
                // about four seconds of sleeps.
                polling.Start(Math.Max(30, pollingSeconds));
            }
            catch (Exception ex) { onException?.Invoke("SOLNOTECWiz:Link", ex); }
            finally { onEnd?.Invoke(); }
        }

        private Boolean start()
        {
            onConsole?.Invoke("SOLNOTECWiz:start");
            // Start is idempotent while the socket runs; otherwise any partial state is torn down
            // first.
            if (isListening) return true;
            shutdown();
            messages = new PCQueue<WizMessage>("SOLNOTECWiz:messages", ThreadPriority.Normal, 100);
            messages.onDequeued = handleMessage;
            resends = new PCQueue<WizLight>("SOLNOTECWiz:resends", ThreadPriority.Normal, 100);
            resends.onDequeued = resend;
            udp = new SOLNOTECUdp(IPAddress.Broadcast.ToString(), 0, false, false, true, true)
            {
                onConsole = onConsole,
                onException = onException,
                traceRx = false,
            };
            udp.onDataString = onReceived;
            udp.Start();
            if (!isListening)
            {
                onError?.Invoke("SOLNOTECWiz:start could not start UDP 38899");
                return false;
            }
            // Wiz lights push updates asynchronously to UDP 38900.
            pushListener = new SOLNOTECUdpListener(pushPort)
            {
                onConsole = onConsole,
                onException = onException,
                traceRx = false,
            };
            pushListener.onDataString = onPushed;
            pushListener.Start();
            // A push listener that fails to start is not fatal, since replies on 38899 and polling
            // still carry state.
            if (!isPushing) onConsole?.Invoke("SOLNOTECWiz:start could not listen on async UDP " + pushPort + "; polling and direct replies remain available");
            return true;
        }

        private void shutdown()
        {
            onConsole?.Invoke("SOLNOTECWiz:shutdown");
            // Fields are cleared before stopping so that concurrent senders see null and skip
            // rather than using a disposed socket.
            var x = udp;
            udp = null;
            if (x != null)
            {
                x.onDataString = null;
                x.Stop();
                x.Dispose();
            }
            var w = pushListener;
            pushListener = null;
            if (w != null)
            {
                w.onDataString = null;
                w.Stop();
                w.Dispose();
            }
            messages?.Dispose();
            messages = null;
            resends?.Dispose();
            resends = null;
        }

        public void Refresh()
        {
            onConsole?.Invoke("SOLNOTECWiz:Refresh");
            polling.PollNow();
        }

        private void poll()
        {
            onConsole?.Invoke("SOLNOTECWiz:poll");
            try
            {
                // Each ready light counts one missed poll up front; any getPilot reply or push
                // through createLight resets it to zero. With missedPolls 1, a light silent for
                // one full poll is marked unavailable.
                foreach (var b in Lights.Where(c => c.isReady)) b.silentPolls++;
                discover();
                foreach (var b in Lights)
                {
                    if (!b.isReady) identify(b);
                    else if (b.isLight) register(b);
                }
                // Gives replies to discovery and identify time to arrive before the direct
                // getPilot round.
                Thread.Sleep(cRetryMs);
                var x = Lights.Where(b => b.isReady).ToList();
                foreach (var b in x) send(b, "getPilot", new JObject());
                if (x.Count == 0) return;
                // A second wait lets the getPilot replies reset the counters before they are
                // checked.
                Thread.Sleep(cRetryMs);
                foreach (var b in x)
                {
                    if (b.silentPolls >= missedPolls && b.isAvailable)
                    {
                        onConsole?.Invoke("SOLNOTECWiz:poll marking unavailable " + b.ID + " silent=" + b.silentPolls);
                        b.isAvailable = false;
                        updateLight(b);
                    }
                }
            }
            catch (Exception ex) { onException?.Invoke("SOLNOTECWiz:poll", ex); }
        }

        private void identify(WizLight b)
        {
            onConsole?.Invoke("SOLNOTECWiz:identify " + b.ID + " tries=" + b.identifyTries);
            // Tries count every call, including the getModelConfig stage, so a light stuck there
            // also uses up its getSystemConfig budget.
            b.identifyTries++;
            if (!b.modelConfigDone) send(b, "getModelConfig", new JObject());
            else if (!b.systemConfigDone)
            {
                if (b.identifyTries <= cIdentifyTries) send(b, "getSystemConfig", new JObject());
                else
                {
                    b.systemConfigDone = true;
                    if (linked && b.isLight && !b.reported) addLight(b);
                }
            }
            register(b);
        }

        private void register(WizLight b)
        {
            onConsole?.Invoke("SOLNOTECWiz:register " + b.ID);
            // Registration asks the light to push state to this host, so it is pointless without
            // the push listener.
            if (!isPushing) return;
            var x = localAddress(b.Address);
            if (x == String.Empty) return;
            send(
                b,
                "registration",
                new JObject
                {
                    { "phoneIp", x },
                    { "register", true },
                    { "phoneMac", phoneMac }
                }
            );
        }

        private String localAddress(String b)
        {
            onConsole?.Invoke("SOLNOTECWiz:localAddress " + b);
            try
            {
                IPAddress z;
                if (!IPAddress.TryParse(b, out z)) return String.Empty;
                var y = z.GetAddressBytes();
                var w = String.Empty;
                foreach (var v in SOLNOTECUdp.localIPv4())
                {
                    var u = v.Address.GetAddressBytes();
                    var t = v.IPv4Mask.GetAddressBytes();
                    var same = true;
                    for (var i = 0; i < 4; i++) same &= (u[i] & t[i]) == (y[i] & t[i]);
                    if (same) return v.Address.ToString();
                    if (w == String.Empty) w = v.Address.ToString();
                }
                return w;
            }
            catch (Exception ex) { onException?.Invoke("SOLNOTECWiz:localAddress", ex); }
            return String.Empty;
        }

        internal void addLight(WizLight b)
        {
            onConsole?.Invoke("SOLNOTECWiz:addLight " + b);
            b.reported = true;
            onAdd?.Invoke(b);
        }

        internal void updateLight(WizLight b)
        {
            onConsole?.Invoke("SOLNOTECWiz:updateLight " + b);
            onUpdate?.Invoke(b);
        }

        private static Boolean isValidAddress(String b)
        {
            IPAddress x;
            return IPAddress.TryParse(b, out x);
        }

        private static String build(String b, JObject x)
        {
            return new JObject { { "method", b }, { "params", x } }.ToString(Formatting.None);
        }

        private void discover()
        {
            onConsole?.Invoke("SOLNOTECWiz:discover");
            var x = build("getPilot", new JObject());
            List<String> z;
            lock (sync) z = managementAddresses.ToList();
            foreach (var y in SOLNOTECUdp.broadcastTargets(lanPort, onConsole, onException)) send(x, y);
            foreach (var b in z) send(x, new IPEndPoint(IPAddress.Parse(b), lanPort));
        }

        internal void send(WizLight b, String x, JObject e)
        {
            IPAddress z;
            if (!IPAddress.TryParse(b.Address, out z))
            {
                onConsole?.Invoke("SOLNOTECWiz:send skipping " + b.ID + " with invalid last address");
                return;
            }
            send(build(x, e), new IPEndPoint(z, lanPort));
        }

        internal void sendCommand(WizLight b, JObject e)
        {
            onConsole?.Invoke("SOLNOTECWiz:sendCommand " + b.ID);
            JObject z;
            String y;
            Boolean x, w;
            IPAddress u;
            if (!IPAddress.TryParse(b.Address, out u)) return;
            z = b.rawState;
            // Merges the last sent state into this command so a partial change keeps the other
            // fields already set. Fields the caller supplies win, and extMask and funcMaskList are
            // treated as exclusive, so an inherited one of either group is left out when the
            // command carries the other.
            if (b.pendingPilot != null && z != null)
            {
                x = e["extMask"] != null;
                w = e["funcMaskList"] != null;
                foreach (JProperty v in z.Properties())
                {
                    if (e[v.Name] != null) continue;
                    if (x && v.Name == "funcMaskList") continue;
                    if (w && (v.Name == "extMask" || v.Name == "suspInfo" ||
                        v.Name == "suspNum" || v.Name == "reason" || v.Name == "priorityList")) continue;
                    e[v.Name] = v.Value;
                }
            }
            y = build("setPilot", e);
            // The merged object becomes the base for the next merge, and a reply to setPilot
            // clears the pending text, which stops the resend loop.
            b.rawState = e;
            b.pendingPilot = y;
            b.resendCount = 0;
            b.lastUpdate = DateTime.UtcNow;
            send(y, new IPEndPoint(u, lanPort));
            // One queue entry per send; resend re-enqueues itself until the reply arrives or the
            // limit is reached.
            resends?.TryEnqueue(b);
        }

        private void resend(WizLight b)
        {
            onConsole?.Invoke("SOLNOTECWiz:resend " + b.ID);
            try
            {
                var x = b.pendingPilot;
                if (x == null) return;
                // Waits out the rest of the resend interval since the last send; with cResendMs
                // 750 and 300 ms already passed, it sleeps 450 ms. The queue thread blocks
                // meanwhile, so resends for other lights wait their turn.
                var y = cResendMs - (Int32)(DateTime.UtcNow - b.lastUpdate).TotalMilliseconds;
                if (y > 0) Thread.Sleep(y);
                // A newer sendCommand or a setPilot reply has replaced or cleared the pending
                // text, so this stale entry is dropped rather than resending an outdated state.
                if (b.pendingPilot != x) return;
                // The first send plus cResends retries gives at most four transmissions of one
                // command before it is given up.
                if (b.resendCount >= cResends)
                {
                    onConsole?.Invoke("SOLNOTECWiz:resend " + b.ID + " no ack after resends; flushing pending command");
                    b.pendingPilot = null;
                    return;
                }
                IPAddress z;
                if (!IPAddress.TryParse(b.Address, out z)) return;
                b.resendCount++;
                b.lastUpdate = DateTime.UtcNow;
                send(x, new IPEndPoint(z, lanPort));
                resends?.TryEnqueue(b);
            }
            catch (Exception ex) { onException?.Invoke("SOLNOTECWiz:resend failed", ex); }
        }

        public void Command(String address, String json)
        {
            onConsole?.Invoke("SOLNOTECWiz:Command to " + address + " " + json);
            IPAddress x;
            if (!IPAddress.TryParse(address, out x)) return;
            send(json, new IPEndPoint(x, lanPort));
        }

        private void send(String b, IPEndPoint x)
        {
            onConsole?.Invoke("SOLNOTECWiz:send to " + x + " <" + b + ">");
            try
            {
                var y = udp;
                if (y == null) return;
                y.Send(b, x);
            }
            catch (Exception ex) { onException?.Invoke("SOLNOTECWiz:send " + x, ex); }
        }

        private void handleMessage(WizMessage b)
        {
            onConsole?.Invoke("SOLNOTECWiz:handleMessage from=" + (b.isPush ? "async:" : String.Empty) + b.From + " <" + b.Text + ">");
            try
            {
                // Only JSON objects are parsed; other datagrams are ignored.
                if (string.IsNullOrEmpty(b.Text) || b.Text[0] != '{') return;
                var x = JObject.Parse(b.Text);
                var z = x.Value<String>("method") ?? String.Empty;
                var y = x["result"] as JObject;
                var e = x["params"] as JObject;
                var v = x["error"] != null;
                var ip = b.From?.Address.ToString() ?? String.Empty;
                if (z == "getPilot")
                {
                    if (y != null) createLight(y, ip);
                    return;
                }
                if (z == "syncPilot")
                {
                    if (e != null) createLight(e, ip);
                    return;
                }
                if (z == "mqttConfig")
                {
                    // An mqttConfig message prompts an immediate getPilot to refresh the light's
                    // state.
                    send(build("getPilot", new JObject()), new IPEndPoint(b.From.Address, lanPort));
                    return;
                }
                // Replies are matched by MAC when it is given, otherwise by the sender's address.
                var mac = ((y != null ? y.Value<String>("mac") : null) ?? String.Empty).ToLowerInvariant();
                WizLight w;
                lock (sync) w = lights.FirstOrDefault(c => c.ID == mac) ?? lights.FirstOrDefault(c => c.Address == ip);
                if (w == null) return;
                var before = w.ToString();
                switch (z)
                {
                    case "getModelConfig":
                        if (y == null) return;
                        w.readModelConfig(y);
                        if (!w.systemConfigDone) send(w, "getSystemConfig", new JObject());
                        break;
                    case "getSystemConfig":
                        // A light that rejects getSystemConfig is asked for getDevInfo instead.
                        if (v)
                        {
                            send(w, "getDevInfo", new JObject());
                            return;
                        }
                        if (y == null) return;
                        w.readSystemConfig(y);
                        w.systemConfigDone = true;
                        break;
                    case "getDevInfo":
                        if (y != null) w.readSystemConfig(y);
                        // getDevInfo ends identification even with an empty result, so identify
                        // does not loop.
                        w.systemConfigDone = true;
                        break;
                    case "setPilot":
                        if (v) onConsole?.Invoke("SOLNOTECWiz:handleMessage " + w.ID + " rejected command");
                        w.pendingPilot = null;
                        return;
                    default:
                        return;
                }
                changed(w, before);
            }
            catch (Exception ex) { onException?.Invoke("SOLNOTECWiz:handleMessage", ex); }
        }

        private void createLight(JObject b, String e)
        {
            var x = (((JToken)b).Value<String>("mac") ?? String.Empty).ToLowerInvariant();
            onConsole?.Invoke("SOLNOTECWiz:createLight mac=" + x + " " + e);
            // A light needs both a MAC and a sender address; MACs are lowercased so lookups ignore
            // case.
            if (x == String.Empty || e == String.Empty) return;
            Boolean z = false;
            WizLight y;
            lock (sync)
            {
                y = lights.FirstOrDefault(c => c.ID == x);
                if (y == null)
                {
                    y = new WizLight(this, x, e)
                    {
                        onConsole = onConsole,
                        onException = onException,
                    };
                    lights.Add(y);
                    z = true;
                }
                else y.Address = e;
            }
            var w = y.ToString();
            y.silentPolls = 0;
            y.isAvailable = true;
            y.readPilot(b);
            // New lights start identification at once; known ones only report a change.
            if (z) identify(y);
            else changed(y, w);
        }

        private void changed(WizLight b, String e)
        {
            onConsole?.Invoke("SOLNOTECWiz:changed ready:" + b.ID + "=" + b.isReady);
            // Nothing is reported before Link finishes its first batch, or for lights that are not
            // ready or not lights.
            if (!linked || !b.isReady || !b.isLight) return;
            if (!b.reported) addLight(b);
            else if (b.ToString() != e) updateLight(b);
        }

        /// <summary>
        /// Socket callbacks only queue the message; parsing runs on the single messages thread in
        /// order.
        /// </summary>
        private void onReceived(IPEndPoint b, String e)
        {
            messages?.TryEnqueue(new WizMessage { From = b, Text = e });
        }

        private void onPushed(IPEndPoint b, String e)
        {
            messages?.TryEnqueue(new WizMessage { From = b, Text = e, isPush = true });
        }
    }
}
