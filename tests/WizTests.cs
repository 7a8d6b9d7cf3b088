/*
 * Runs SOLNOTECWiz against WizStandInLight objects bound to local addresses. The tests cover
 * discovery, control commands, resending of unacknowledged commands, availability, and changes
 * pushed from a light. The constructor collects the callbacks into concurrent queues and a
 * counter, since they may arrive on other threads. Dispose stops the driver first, then every
 * light a test started. Where possible, tests wait on what a light has received rather than
 * sleeping for a fixed time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Newtonsoft.Json.Linq;

using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;

using Stubs;

using Xunit;

namespace Tests
{
    // Jobs 1-5 through SOLNOTECWiz as the example joins it, against stand-in lights; run inside
    // stubs/lan.
    public class WizTests : IDisposable
    {
        /// <summary>
        /// One second of discovery keeps each Link short.
        /// </summary>
        private readonly SOLNOTECWiz wiz = new SOLNOTECWiz { discoverySeconds = 1 };
        private readonly List<WizStandInLight> lights = new List<WizStandInLight>();
        private readonly ConcurrentQueue<SOLNOTECLightDevice> added = new ConcurrentQueue<SOLNOTECLightDevice>();
        // What onUpdate reported, as the light's text at the time.
        private readonly ConcurrentQueue<string> updated = new ConcurrentQueue<string>();
        private readonly ConcurrentQueue<string> errors = new ConcurrentQueue<string>();
        private int invalid;

        public WizTests()
        {
            wiz.onAdd = added.Enqueue;
            wiz.onUpdate = b => updated.Enqueue(b.ToString());
            wiz.onError = errors.Enqueue;
            wiz.onInvalidIP = () => Interlocked.Increment(ref invalid);
        }

        public void Dispose()
        {
            wiz.Dispose();
            foreach (var x in lights) x.Dispose();
        }

        private WizStandInLight light(string address, string module, int min, int max)
        {
            // The MAC ends in the address's last character, so each light has its own ID. The
            // range lists the minimum twice and then the maximum twice.
            var x = new WizStandInLight(address, "a8bb5000000" + address.Last(), module) { cctRange = new[] { min, min, max, max } };
            x.Start();
            lights.Add(x);
            return x;
        }

        private WizStandInLight color() => light("198.51.100.2", "ESP01_SHRGB1C_31", 2200, 6500);

        private WizStandInLight tunable() => light("198.51.100.3", "ESP56_SHTW3_01", 2700, 6500);

        private WizLight linked(WizStandInLight x)
        {
            wiz.Link();
            // Link with no arguments depends on discovery alone, and the light is then found by
            // its MAC as ID.
            return wiz.Lights.Single(b => b.ID == x.Mac);
        }

        /// <summary>
        /// Matching on the quoted method name in the raw text counts every resend as a separate
        /// entry.
        /// </summary>
        private static List<string> setPilots(WizStandInLight x) => x.Received.Where(t => t.Contains("\"setPilot\"")).ToList();

        // The params of the light's n-th setPilot, once it has arrived and the light's reply and
        // report have had time to come back, as between a user's taps.
        private static JObject setPilot(WizStandInLight x, int n)
        {
            Wait.For(() => setPilots(x).Count >= n);
            Thread.Sleep(300);
            return (JObject)JObject.Parse(setPilots(x)[n - 1])["params"];
        }

        [Fact]
        public void LinkReportsLightsWithKindNameAndRangeAndDropsInvalidAddresses()
        {
            var c = color();
            var t = tunable();
            // This one rejects getSystemConfig, so it is identified through getDevInfo.
            t.rejectsSystemConfig = true;
            light("198.51.100.4", "ESP10_SOCKET_06", 2700, 6500);

            // The first address has no light, the second is not an address, and the blank entry
            // raises no invalid report, so exactly one invalid report is expected.
            wiz.Link(new[] { "198.51.100.9", "not-an-address", " " });

            Assert.Equal(1, invalid);
            Assert.Empty(errors);
            var x = added.Cast<WizLight>().OrderBy(b => b.Address).ToList();
            // The socket-module light is not added, so only the two bulbs appear, in address
            // order.
            Assert.Equal(new[] { c.Mac, t.Mac }, x.Select(b => b.ID));
            Assert.Equal(new[] { WizKind.color, WizKind.tunable }, x.Select(b => b.Kind));
            Assert.Equal(new[] { "WiZ SmartBulb 0002", "WiZ Bulb 0003" }, x.Select(b => b.Name));
            Assert.Equal("ESP56_SHTW3_01", x[1].Model);
            // Each minimum temperature comes from that light's own reported range.
            Assert.Equal(new[] { 2200, 2700 }, x.Select(b => b.cct.min));
            Assert.All(x, b => Assert.True(b.isReady));
            Assert.Contains(t.Received, m => m.Contains("getDevInfo"));
        }

        [Fact]
        public void LinkWithNoLightGivesOnError()
        {
            wiz.Link(new[] { "198.51.100.9" });

            Assert.Empty(added);
            Assert.Single(errors);
        }

        [Fact]
        public void ControlSendsSetPilotWithMinimumClampAndPendingChange()
        {
            var c = color();
            var b = linked(c);

            // Whole device steps: 0.29 is 29; a level under the minimum goes out as the minimum.
            b.I = 0.29;
            b.setI();
            Assert.Equal(29, (int)setPilot(c, 1)["dimming"]);
            b.I = 0.05;
            b.setI();
            // The minimum of 10 is the minDimming that the light reports in getModelConfig.
            Assert.Equal(10, (int)setPilot(c, 2)["dimming"]);

            b.R = 255; b.G = 0; b.B = 0;
            b.setRGB();
            var rgb = setPilot(c, 3);
            // A colour goes out with c and w set to zero, so no white channel is left on.
            Assert.Equal(new[] { 255, 0, 0, 0, 0 }, new[] { "r", "g", "b", "c", "w" }.Select(k => (int)rgb[k]));

            // After a colour, a temperature goes out as temp, clamped to the light's range.
            b.T = 9000;
            b.setT();
            var temp = setPilot(c, 4);
            Assert.Equal(6500, (int)temp["temp"]);
            Assert.Null(temp["r"]);

            // A colour set while off goes out with the next on.
            b.setOff();
            Assert.False((bool)setPilot(c, 5)["state"]);
            b.R = 0; b.G = 0; b.B = 255;
            b.setRGB();
            Thread.Sleep(300);
            // Still five, because nothing was sent for the colour set while the light was off.
            Assert.Equal(5, setPilots(c).Count);
            b.setOn();
            var on = setPilot(c, 6);
            Assert.True((bool)on["state"]);
            Assert.Equal(255, (int)on["b"]);
            // The light itself ends up holding both the colour and the on state from that one
            // command.
            Wait.For(() => (int?)c.Pilot["b"] == 255 && (bool)c.Pilot["state"]);
        }

        [Fact]
        public void UnacknowledgedCommandIsResentThreeTimesMergedWithANewerOneAndAnAcknowledgedOneIsNot()
        {
            var c = color();
            var b = linked(c);
            // From here the light applies setPilot but sends no reply, so the driver sees every
            // command as unacknowledged.
            c.acknowledges = false;

            b.R = 255; b.G = 0; b.B = 0;
            b.setRGB();
            b.T = 3000;
            b.setT();
            // The pending colour's fields stay in the newer command.
            var merged = setPilot(c, 2);
            Assert.Equal(3000, (int)merged["temp"]);
            Assert.Equal(255, (int)merged["r"]);
            // Waiting 4.5 seconds lets the resends finish. The merged command arrives four times
            // (its first send plus three resends), and with the colour's single send that makes
            // five.
            Thread.Sleep(4500);
            Assert.Equal(5, setPilots(c).Count);
            Assert.Equal(4, setPilots(c).Count(t => t == setPilots(c)[1]));

            // An acknowledged command is not resent.
            c.acknowledges = true;
            b.setOff();
            setPilot(c, 6);
            // The reply to the off command reaches the driver, so no copy follows within 1.5
            // seconds.
            Thread.Sleep(1500);
            Assert.Equal(6, setPilots(c).Count);
        }

        [Fact]
        public void SilentLightIsUnavailableAfterRefreshAndAvailableWhenItAnswersAgain()
        {
            var c = color();
            var b = linked(c);
            // Disposing the light closes its sockets, so it stops answering.
            c.Dispose();

            wiz.Refresh();
            // Unavailability shows in onUpdate's text as " is not ", and deciding it can take
            // several seconds.
            Wait.For(() => updated.Any(x => x.Contains(" is not ")), 8000);
            Assert.False(b.isAvailable);

            // A new light with the same address and MAC answers the next Refresh.
            color();
            wiz.Refresh();
            Wait.For(() => !updated.Last().Contains(" is not "), 8000);
            Assert.True(b.isAvailable);
        }

        [Fact]
        public void ChangeAtTheLightIsPushedToOnUpdate()
        {
            var c = color();
            var b = linked(c);
            Assert.True(b.isOn);

            // This reaches the driver only if it registered during Link, because the light pushes
            // syncPilot only to a registered address.
            c.Input("state false");

            Wait.For(() => updated.Any(x => x.StartsWith(c.Mac) && x.Contains(" is off")));
        }

        [Fact]
        public void RawCommandReachesTheLight()
        {
            var c = color();
            linked(c);

            // The light shows scene 4 only if this text reaches it as a setPilot.
            wiz.Command(c.Address, "{\"method\":\"setPilot\",\"params\":{\"sceneId\":4}}");

            Wait.For(() => (int)c.Pilot["sceneId"] == 4);
        }
    }
}
