/*
 * Discovers Wiz bulbs over UDP, identifies them and reports them to the base-class callbacks, then
 * keeps their state current and sends commands to them. Link checks the management addresses,
 * opens the socket and push listener through start, broadcasts getPilot and asks unidentified
 * lights for their configuration, and then starts timed polling. Replies and pushes go from
 * onReceived and onPushed into the messages queue and on to handleMessage, which creates or
 * updates WizLight entries in the lights list that sync guards. sendCommand sends setPilot and
 * puts the light on the resends queue until a setPilot reply clears pendingPilot or the resend
 * limit is reached. Nothing is reported through onAdd or onUpdate until linked has been set.
 */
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
        /// <summary>
        /// Wait in poll after discovery and again after the unicast getPilot requests, before
        /// silent lights are judged.
        /// </summary>
        public const int cRetryMs = 2000;
        /// <summary>
        /// Least gap between one setPilot transmission and the next resend of that same text.
        /// </summary>
        public const int cResendMs = 750;
        /// <summary>
        /// Resends after the first send, so a command that gets no reply goes out at most four
        /// times: resendCount runs 0→1→2→3, and at 3 the command is dropped.
        /// </summary>
        public const int cResends = 3;
        /// <summary>
        /// identifyTries counts every identify call, including those that only asked for model
        /// config. Once it passes 3 with system config still missing, identify marks system config
        /// as done.
        /// </summary>
        public const int cIdentifyTries = 3;

        private SOLNOTECUdp udp;
        private SOLNOTECUdpListener pushListener;
        /// <summary>
        /// Text from both sockets is queued here and handled one item at a time by handleMessage.
        /// </summary>
        private PCQueue<WizMessage> messages;
        /// <summary>
        /// Lights whose setPilot is still waiting for a reply. Each entry is checked by resend.
        /// </summary>
        private PCQueue<WizLight> resends;

        /// <summary>
        /// Guards lights, managementAddresses and linked, which Link, poll and the queue handlers
        /// all reach.
        /// </summary>
        private readonly object sync = new Object();
        private readonly List<WizLight> lights = new List<WizLight>();
        private readonly SOLNOTECPolling polling = new SOLNOTECPolling();
        /// <summary>
        /// Random 12 hex digits, taken from a 32-digit "N"-format Guid, that stay fixed for this
        /// instance and are sent in each registration request.
        /// </summary>
        private readonly String phoneMac = Guid.NewGuid().ToString("N").Substring(0, 12);
        private List<String> managementAddresses = new List<String>();
        /// <summary>
        /// Seconds Link waits for discovery replies before identifying lights. Values below 2 still
        /// give a one-second wait after the second broadcast.
        /// </summary>
        private Int32 discoveryTime = 3;
        /// <summary>
        /// Number of polls in a row without a getPilot or syncPilot reply before a light is marked
        /// unavailable.
        /// </summary>
        private Int32 missedPollLimit = 1;
        /// <summary>
        /// Set by the first Link. Until then changed and identify report nothing, and Link reports
        /// its first batch itself.
        /// </summary>
        private Boolean linked;

        public SOLNOTECWiz()
            : base()
        {
            // Each poll timeout runs poll.
            polling.onTimedout = poll;
        }

        public List<WizLight> Lights
        {
            get
            {
                // Returns a copy, so callers can iterate without holding sync while the handlers
                // add lights.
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

        /// <summary>
        /// Polling is disposed first so no new timed poll starts while the sockets and queues are
        /// torn down.
        /// </summary>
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

        /// <summary>
        /// Pushes the console sink to objects that already exist. Sockets and lights created later
        /// copy onConsole when they are built.
        /// </summary>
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
                // A null list counts as empty. Entries are trimmed, blanks are dropped and
                // duplicates removed before the address check.
                var trimmed = (addresses ?? new String[0]).Select(a => a.Trim()).Where(a => a != String.Empty).Distinct().ToList();
                foreach (var address in trimmed.Where(a => !isValidAddress(a)))
                {
                    onConsole?.Invoke("SOLNOTECWiz:Link discarding invalid management IP <" + address + ">");
                    onInvalidIP?.Invoke();
                }
                // Replaces any earlier list, keeping only entries that parse as IP addresses.
                lock (sync) managementAddresses = trimmed.Where(isValidAddress).ToList();
                // If the main socket fails, Link ends here, while finally still raises onEnd.
                if (!start()) return;
                discover();
                Thread.Sleep(1000);
                discover();
                // With the default 3 seconds this sleeps 2, so the whole wait, counting the sleep
                // after the first broadcast, is 3 seconds.
                Thread.Sleep(Math.Max(1, discoverySeconds - 1) * 1000);
                foreach (var light in Lights.Where(l => !l.isReady)) identify(light);
                Thread.Sleep(1000);
                List<WizLight> batch;
                lock (sync)
                {
                    // Only the first Link reports its lights as a batch. Later calls get an empty
                    // batch because lights found after linking are reported by changed or
                    // identify.
                    batch = linked ? new List<WizLight>() : lights.Where(l => l.isLight).ToList();
                    linked = true;
                }
                foreach (var light in batch) addLight(light);
                // Polling still starts when no light is ready, so lights that answer later can be
                // found.
                if (Lights.Count(l => l.isReady) == 0) onError?.Invoke("SOLNOTECWiz:Link found no Wiz devices");
                // The poll interval is never shorter than 30 seconds, whatever pollingSeconds
                // holds.
                polling.Start(Math.Max(30, pollingSeconds));
            }
            catch (Exception ex) { onException?.Invoke("SOLNOTECWiz:Link", ex); }
            finally { onEnd?.Invoke(); }
        }

        /// <summary>
        /// If the socket is already running, the existing sockets and queues are kept. Otherwise
        /// everything is rebuilt from scratch. Only a main socket failure returns false, because a
        /// missing push listener just turns off registration.
        /// </summary>
        private Boolean start()
        {
            onConsole?.Invoke("SOLNOTECWiz:start");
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
            if (!isPushing) onConsole?.Invoke("SOLNOTECWiz:start could not listen on async UDP " + pushPort + "; polling and direct replies remain available");
            return true;
        }

        /// <summary>
        /// Each field is nulled before its object is stopped, so send and the receive callbacks see
        /// null and do nothing instead of using a socket that is closing. Handlers are detached
        /// before Stop so late datagrams are not queued.
        /// </summary>
        private void shutdown()
        {
            onConsole?.Invoke("SOLNOTECWiz:shutdown");
            var oldUdp = udp;
            udp = null;
            if (oldUdp != null)
            {
                oldUdp.onDataString = null;
                oldUdp.Stop();
                oldUdp.Dispose();
            }
            var oldListener = pushListener;
            pushListener = null;
            if (oldListener != null)
            {
                oldListener.onDataString = null;
                oldListener.Stop();
                oldListener.Dispose();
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

        /// <summary>
        /// Each ready light's silentPolls goes up here, and createLight resets it to 0 on any
        /// getPilot or syncPilot reply. With missedPolls at 1, a light that answers neither the
        /// broadcast nor the unicast getPilot in this pass is marked unavailable about 4 seconds
        /// later.
        /// </summary>
        private void poll()
        {
            onConsole?.Invoke("SOLNOTECWiz:poll");
            try
            {
                foreach (var light in Lights.Where(l => l.isReady)) light.silentPolls++;
                discover();
                foreach (var light in Lights)
                {
                    // Lights still being identified get another identify step. Identified lights
                    // are registered again so push updates keep coming.
                    if (!light.isReady) identify(light);
                    else if (light.isLight) register(light);
                }
                Thread.Sleep(cRetryMs);
                var ready = Lights.Where(l => l.isReady).ToList();
                foreach (var light in ready) send(light, "getPilot", new JObject());
                if (ready.Count == 0) return;
                Thread.Sleep(cRetryMs);
                foreach (var light in ready)
                {
                    // Only a change from available to unavailable is reported. createLight sets
                    // isAvailable back to true on the next reply.
                    if (light.silentPolls >= missedPolls && light.isAvailable)
                    {
                        onConsole?.Invoke("SOLNOTECWiz:poll marking unavailable " + light.ID + " silent=" + light.silentPolls);
                        light.isAvailable = false;
                        updateLight(light);
                    }
                }
            }
            catch (Exception ex) { onException?.Invoke("SOLNOTECWiz:poll", ex); }
        }

        /// <summary>
        /// Moves one step through identification: model config first, then system config, giving up
        /// on system config after cIdentifyTries calls. The reply to getModelConfig also triggers
        /// getSystemConfig in handleMessage without waiting for the next identify.
        /// </summary>
        private void identify(WizLight light)
        {
            onConsole?.Invoke("SOLNOTECWiz:identify " + light.ID + " tries=" + light.identifyTries);
            light.identifyTries++;
            if (!light.modelConfigDone) send(light, "getModelConfig", new JObject());
            else if (!light.systemConfigDone)
            {
                if (light.identifyTries <= cIdentifyTries) send(light, "getSystemConfig", new JObject());
                else
                {
                    light.systemConfigDone = true;
                    // A light given up on here gets no reply that would run changed, so it is
                    // reported directly if Link has already finished its batch.
                    if (linked && light.isLight && !light.reported) addLight(light);
                }
            }
            register(light);
        }

        /// <summary>
        /// Asks the light to push state to this host's address. It is skipped when the push
        /// listener is not running or no local IPv4 address can be found.
        /// </summary>
        private void register(WizLight light)
        {
            onConsole?.Invoke("SOLNOTECWiz:register " + light.ID);
            if (!isPushing) return;
            var phoneIp = localAddress(light.Address);
            if (phoneIp == String.Empty) return;
            send(
                light,
                "registration",
                new JObject
                {
                    { "phoneIp", phoneIp },
                    { "register", true },
                    { "phoneMac", phoneMac }
                }
            );
        }

        private String localAddress(String address)
        {
            onConsole?.Invoke("SOLNOTECWiz:localAddress " + address);
            try
            {
                IPAddress ip;
                if (!IPAddress.TryParse(address, out ip)) return String.Empty;
                var target = ip.GetAddressBytes();
                var first = String.Empty;
                foreach (var local in SOLNOTECUdp.localIPv4())
                {
                    var bytes = local.Address.GetAddressBytes();
                    var mask = local.IPv4Mask.GetAddressBytes();
                    var same = true;
                    for (var i = 0; i < 4; i++) same &= (bytes[i] & mask[i]) == (target[i] & mask[i]);
                    if (same) return local.Address.ToString();
                    if (first == String.Empty) first = local.Address.ToString();
                }
                return first;
            }
            catch (Exception ex) { onException?.Invoke("SOLNOTECWiz:localAddress", ex); }
            return String.Empty;
        }

        internal void addLight(WizLight light)
        {
            onConsole?.Invoke("SOLNOTECWiz:addLight " + light);
            // Setting reported makes changed send onUpdate for this light from now on, instead of
            // a second onAdd.
            light.reported = true;
            onAdd?.Invoke(light);
        }

        internal void updateLight(WizLight light)
        {
            onConsole?.Invoke("SOLNOTECWiz:updateLight " + light);
            onUpdate?.Invoke(light);
        }

        private static Boolean isValidAddress(String address)
        {
            IPAddress ip;
            return IPAddress.TryParse(address, out ip);
        }

        /// <summary>
        /// For example, build("getPilot", new JObject()) gives {"method":"getPilot","params":{}}
        /// with no whitespace.
        /// </summary>
        private static String build(String method, JObject parameters)
        {
            return new JObject { { "method", method }, { "params", parameters } }.ToString(Formatting.None);
        }

        private void discover()
        {
            onConsole?.Invoke("SOLNOTECWiz:discover");
            var text = build("getPilot", new JObject());
            List<String> addresses;
            lock (sync) addresses = managementAddresses.ToList();
            foreach (var target in SOLNOTECUdp.broadcastTargets(lanPort, onConsole, onException)) send(text, target);
            // Parse cannot fail here because Link kept only addresses that passed isValidAddress.
            foreach (var address in addresses) send(text, new IPEndPoint(IPAddress.Parse(address), lanPort));
        }

        /// <summary>
        /// Uses the address the light last replied from. Lights with no parseable address are
        /// skipped.
        /// </summary>
        internal void send(WizLight light, String method, JObject parameters)
        {
            IPAddress ip;
            if (!IPAddress.TryParse(light.Address, out ip))
            {
                onConsole?.Invoke("SOLNOTECWiz:send skipping " + light.ID + " with invalid last address");
                return;
            }
            send(build(method, parameters), new IPEndPoint(ip, lanPort));
        }

        /// <summary>
        /// Changes the caller's JObject in place. While an earlier command is still waiting for a
        /// reply, each field of rawState, the last command sent, that the new command lacks is
        /// copied in, so the unconfirmed settings are not lost. For example, pending
        /// {"state":true,"dimming":50} plus new {"dimming":80} sends {"dimming":80,"state":true}.
        /// extMask shuts out funcMaskList, and funcMaskList shuts out the extMask and
        /// suspension-related fields.
        /// </summary>
        internal void sendCommand(WizLight light, JObject command)
        {
            onConsole?.Invoke("SOLNOTECWiz:sendCommand " + light.ID);
            JObject last;
            String text;
            Boolean hasExtMask, hasFuncMask;
            IPAddress ip;
            if (!IPAddress.TryParse(light.Address, out ip)) return;
            last = light.rawState;
            if (light.pendingPilot != null && last != null)
            {
                hasExtMask = command["extMask"] != null;
                hasFuncMask = command["funcMaskList"] != null;
                foreach (JProperty property in last.Properties())
                {
                    if (command[property.Name] != null) continue;
                    if (hasExtMask && property.Name == "funcMaskList") continue;
                    if (hasFuncMask && (property.Name == "extMask" || property.Name == "suspInfo" ||
                        property.Name == "suspNum" || property.Name == "reason" || property.Name == "priorityList")) continue;
                    command[property.Name] = property.Value;
                }
            }
            text = build("setPilot", command);
            // The merged command becomes the base for the next merge, and resend tracking restarts
            // at zero for this text.
            light.rawState = command;
            light.pendingPilot = text;
            light.resendCount = 0;
            light.lastUpdate = DateTime.UtcNow;
            send(text, new IPEndPoint(ip, lanPort));
            resends?.TryEnqueue(light);
        }

        /// <summary>
        /// Sleeps until cResendMs has passed since the last send. For example, a command sent 200
        /// ms ago gives a 550 ms sleep. After waking, the entry is dropped if pendingPilot has
        /// changed, either cleared by a setPilot reply or replaced by a newer command, which has
        /// its own queue entry.
        /// </summary>
        private void resend(WizLight light)
        {
            onConsole?.Invoke("SOLNOTECWiz:resend " + light.ID);
            try
            {
                var text = light.pendingPilot;
                if (text == null) return;
                var wait = cResendMs - (Int32)(DateTime.UtcNow - light.lastUpdate).TotalMilliseconds;
                if (wait > 0) Thread.Sleep(wait);
                if (light.pendingPilot != text) return;
                if (light.resendCount >= cResends)
                {
                    onConsole?.Invoke("SOLNOTECWiz:resend " + light.ID + " no ack after resends; flushing pending command");
                    light.pendingPilot = null;
                    return;
                }
                IPAddress ip;
                if (!IPAddress.TryParse(light.Address, out ip)) return;
                light.resendCount++;
                light.lastUpdate = DateTime.UtcNow;
                send(text, new IPEndPoint(ip, lanPort));
                // Queued again, so the next resend check waits another cResendMs after this
                // transmission.
                resends?.TryEnqueue(light);
            }
            catch (Exception ex) { onException?.Invoke("SOLNOTECWiz:resend failed", ex); }
        }

        /// <summary>
        /// Sends raw JSON to port 38899 with no merging, resend or reply tracking. Addresses that
        /// do not parse are ignored.
        /// </summary>
        public void Command(String address, String json)
        {
            onConsole?.Invoke("SOLNOTECWiz:Command to " + address + " " + json);
            IPAddress ip;
            if (!IPAddress.TryParse(address, out ip)) return;
            send(json, new IPEndPoint(ip, lanPort));
        }

        private void send(String text, IPEndPoint to)
        {
            onConsole?.Invoke("SOLNOTECWiz:send to " + to + " <" + text + ">");
            try
            {
                // Local copy, so a shutdown that nulls udp during the call cannot cause a null
                // dereference. Send errors go to onException and are not rethrown.
                var socket = udp;
                if (socket == null) return;
                socket.Send(text, to);
            }
            catch (Exception ex) { onException?.Invoke("SOLNOTECWiz:send " + to, ex); }
        }

        /// <summary>
        /// Text that does not start with '{' is ignored. getPilot replies and syncPilot pushes
        /// create or refresh lights, and mqttConfig gets a getPilot back to its sender. Other
        /// replies are matched to a light by the mac in result, or else by sender IP, and unknown
        /// senders are dropped.
        /// </summary>
        private void handleMessage(WizMessage message)
        {
            onConsole?.Invoke("SOLNOTECWiz:handleMessage from=" + (message.isPush ? "async:" : String.Empty) + message.From + " <" + message.Text + ">");
            try
            {
                if (string.IsNullOrEmpty(message.Text) || message.Text[0] != '{') return;
                var json = JObject.Parse(message.Text);
                var method = json.Value<String>("method") ?? String.Empty;
                var result = json["result"] as JObject;
                var parameters = json["params"] as JObject;
                var isError = json["error"] != null;
                var ip = message.From?.Address.ToString() ?? String.Empty;
                if (method == "getPilot")
                {
                    if (result != null) createLight(result, ip);
                    return;
                }
                if (method == "syncPilot")
                {
                    if (parameters != null) createLight(parameters, ip);
                    return;
                }
                if (method == "mqttConfig")
                {
                    send(build("getPilot", new JObject()), new IPEndPoint(message.From.Address, lanPort));
                    return;
                }
                var mac = ((result != null ? result.Value<String>("mac") : null) ?? String.Empty).ToLowerInvariant();
                WizLight light;
                lock (sync) light = lights.FirstOrDefault(l => l.ID == mac) ?? lights.FirstOrDefault(l => l.Address == ip);
                if (light == null) return;
                // Snapshot taken before the reply is applied, which changed compares against to
                // decide on onUpdate.
                var before = light.ToString();
                switch (method)
                {
                    case "getModelConfig":
                        if (result == null) return;
                        light.readModelConfig(result);
                        if (!light.systemConfigDone) send(light, "getSystemConfig", new JObject());
                        break;
                    case "getSystemConfig":
                        if (isError)
                        {
                            // When getSystemConfig fails, getDevInfo is tried instead. Its reply
                            // marks system config done even if it holds no result.
                            send(light, "getDevInfo", new JObject());
                            return;
                        }
                        if (result == null) return;
                        light.readSystemConfig(result);
                        light.systemConfigDone = true;
                        break;
                    case "getDevInfo":
                        if (result != null) light.readSystemConfig(result);
                        light.systemConfigDone = true;
                        break;
                    case "setPilot":
                        if (isError) onConsole?.Invoke("SOLNOTECWiz:handleMessage " + light.ID + " rejected command");
                        // Any setPilot reply, error or not, ends resending for this light.
                        light.pendingPilot = null;
                        return;
                    default:
                        return;
                }
                changed(light, before);
            }
            catch (Exception ex) { onException?.Invoke("SOLNOTECWiz:handleMessage", ex); }
        }

        /// <summary>
        /// The lowercased mac is the light's ID. Replies without a mac or a sender address are
        /// ignored. An existing light takes the address of its latest reply, so later sends follow
        /// it.
        /// </summary>
        private void createLight(JObject state, String address)
        {
            var mac = (state.Value<String>("mac") ?? String.Empty).ToLowerInvariant();
            onConsole?.Invoke("SOLNOTECWiz:createLight mac=" + mac + " " + address);
            if (mac == String.Empty || address == String.Empty) return;
            Boolean isNew = false;
            WizLight light;
            lock (sync)
            {
                light = lights.FirstOrDefault(l => l.ID == mac);
                if (light == null)
                {
                    light = new WizLight(this, mac, address)
                    {
                        onConsole = onConsole,
                        onException = onException,
                    };
                    lights.Add(light);
                    isNew = true;
                }
                else light.Address = address;
            }
            var before = light.ToString();
            light.silentPolls = 0;
            light.isAvailable = true;
            light.readPilot(state);
            // A new light starts identification, and it is not reported until it becomes ready. A
            // known light goes through changed.
            if (isNew) identify(light);
            else changed(light, before);
        }

        /// <summary>
        /// Reports a ready light once through addLight, then through updateLight only when its
        /// ToString text differs from the snapshot.
        /// </summary>
        private void changed(WizLight light, String before)
        {
            onConsole?.Invoke("SOLNOTECWiz:changed ready:" + light.ID + "=" + light.isReady);
            if (!linked || !light.isReady || !light.isLight) return;
            if (!light.reported) addLight(light);
            else if (light.ToString() != before) updateLight(light);
        }

        private void onReceived(IPEndPoint from, String text)
        {
            messages?.TryEnqueue(new WizMessage { From = from, Text = text });
        }

        private void onPushed(IPEndPoint from, String text)
        {
            // isPush is used only to mark the sender as async in handleMessage's log line. Pushed
            // messages are otherwise handled like direct replies.
            messages?.TryEnqueue(new WizMessage { From = from, Text = text, isPush = true });
        }
    }
}
