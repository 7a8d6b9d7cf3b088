/*
 * Models one networked light, fan or socket for the host framework, keeping its reported state and
 * turning host property changes into JSON request bodies passed to the owning SOLNOTECWiz through
 * sendCommand. The owner feeds device replies in through readSystemConfig, readModelConfig and
 * readPilot. The first two set the kind, colour abilities and temperature range, and isReady needs
 * the flag from each. Host setters such as setOn, setI, setHSV and setT update local state and
 * then build a request. onBright keeps the last on-level so brightness survives an off and on, and
 * a colour or temperature change made while off is held through sendPending and sent with the next
 * setOn or setI.
 */
using SOLNOTEC.BaseClass;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.Devices
{
    //
    // ---------------------------------------------------------------- Class WizLight
    //

    public class WizLight : SOLNOTECLightDevice
    {
        //
        // ---------------------------------------------------------------- Exposed Properties
        //

        public const int kelvinMin = 2700;
        public const int kelvinMax = 6500;

        /// <summary>
        /// Set only by the constructor; every outgoing request goes through it in sendWizLight.
        /// </summary>
        private SOLNOTECWiz ownerDevice;
        public SOLNOTECWiz Owner { get { return ownerDevice; } }
        private void setOwner(SOLNOTECWiz value) { ownerDevice = value; }

        /// <summary>
        /// Filled by readSystemConfig and never null; its second underscore-separated segment picks
        /// Kind, and it also becomes Model.
        /// </summary>
        private string nModuleName = string.Empty;
        public string ModuleName { get { return nModuleName; } }
        private void setModuleName(string value) { nModuleName = value; }

        private WizKind nKind;
        public WizKind Kind { get { return nKind; } }
        private void setKind(WizKind value) { nKind = value; }

        /// <summary>
        /// Lowest device dimming value ever sent. It defaults to 10, and readModelConfig replaces
        /// it only with a value from 1 to 100; setI and dimMinimum both raise levels to it.
        /// </summary>
        private int nMinDimming = 10;
        public int minDimming { get { return nMinDimming; } }
        private void setMinDimming(int value) { nMinDimming = value; }

        //
        // ---------------------------------------------------------------- State/Command Properties
        //
        private bool sendPending = false;

        /// <summary>
        /// Last scene number reported by readPilot; showHSV and showCCT reset it to 0 when they
        /// take over the colour.
        /// </summary>
        private int nScene = 0;
        public int Scene { get { return nScene; } }
        private void setScene(int value) { nScene = value; }

        /// <summary>
        /// Set by readModelConfig, or set early by readSystemConfig for devices without colour
        /// temperature; isReady needs it together with systemConfigDone.
        /// </summary>
        internal bool modelConfigDone = false;

        internal bool systemConfigDone = false;
        internal bool needRefresh = false;
        internal DateTime lastUpdate = DateTime.MinValue;

        // Kept by SOLNOTECWiz: reported to the host, identify tries, missed polls, the pending
        // setPilot text and its resends.
        internal bool reported = false;
        internal int identifyTries = 0;
        internal int silentPolls = 0;
        internal string pendingPilot = null;
        internal int resendCount = 0;

        public bool isReady { get { return modelConfigDone && systemConfigDone; } }

        /// <summary>
        /// The fan and socket kinds give false.
        /// </summary>
        public bool isLight { get { return (Kind == WizKind.color || Kind == WizKind.tunable || Kind == WizKind.dimmable); } }
        //
        // ---------------------------------------------------------------- Working Properties
        //

        private double onBright = 1.0;

        internal int rawScene = 0;
        internal int rawDimming = 0;
        internal string rawMAC = string.Empty;
        internal JObject rawState = null;
        internal int rawRSSI = 0;

        //
        // ---------------------------------------------------------------- Constructor
        //
        // Wiz bulbs do not come with names by default
        // So we need to create a local name

        internal WizLight(SOLNOTECWiz owner, string id, string address)
        {
            // The MAC is the upper-cased id, and the name's tail comes from macShort(id).
            // isDimmable is set true for every kind, since Kind is not known until
            // readSystemConfig runs.
            setOwner(owner);

            ID = id;

            MAC = id.ToUpperInvariant();
            // A provisional name; readSystemConfig replaces it once the module name reveals the kind.
            Name = "WiZ-" + macShort(id);
            Address = address;

            Manufacturer = "Crestron";
            Model = "[unknown]";

            // Device dimming runs from 0 to 100, and IScale converts between that and the host
            // level I; setI, readPilot and dimMinimum all depend on this span.
            IScale.deviceMin = 0.0;
            IScale.deviceMax = 100.0;

            isDimmable = true;

            // Default colour-temperature span, matching kelvinMin and kelvinMax; readModelConfig may
            // narrow or widen it from the device report.
            cct = new SOLNOTECRange { min = kelvinMin, max = kelvinMax };

            isInitialized = true;
        }

        //
        // ---------------------------------------------------------------- Private Methods
        //
        // This is a convenience. The whole thing can be recreated with the MAC or Device ID

        private static string macShort(string mac)
        {
            // Colons are dropped, the rest is upper-cased, and the last four characters are kept,
            // so "0a:1b:2c" becomes "0A1B2C" and then "1B2C"; null gives an empty string, and four
            // characters or fewer come back whole.
            var stripped = (mac ?? string.Empty).Replace(":", string.Empty).ToUpperInvariant();
            if (stripped.Length <= 4)
            {
                return stripped;
            }

            return stripped.Substring(stripped.Length - 4);
        }

        public override string ToString()
        {
            // Level shows onBright, the remembered on-level, rather than I, so an off light still
            // shows the level it will return to.
            return
                string.Format("{0} {1} at {2} ({3}) is {4}{5}, Level {6:0.00}, Mode {7}, R{8:000} G{9:000} B{10:000}, T{11:0000}, Scene {12}",
                ID,
                Name,
                Address,
                Kind,
                isAvailable ? string.Empty : "not ",
                isOn ? "on" : "off",
                onBright,
                Mode,
                R,
                G,
                B,
                T,
                Scene
                );
        }

        //
        // ---------------------------------------------------------------- Recieving
        //
        // registration messages

        internal void readSystemConfig(JObject body)
        {
            // Any exception is passed to onException and leaves systemConfigDone false, so isReady
            // stays false until a later report parses.
            onConsole?.Invoke("wiz consstr[w] " + ID);
            try
            {
                setModuleName(body.Value<string>(WizStrings.env__moduleName) ?? string.Empty);

                FirmwareVersion = body.Value<string>(WizStrings.env__fwVersion) ?? string.Empty;

                // Only the segment after the first underscore is tested, so a module name with no
                // underscore leaves moduleUpper empty and falls through to dimmable. The checks
                // run in order, so a segment holding several markers takes the first kind matched:
                // colour, then fan, tunable and socket.
                var moduleShort = ModuleName.Split('_');
                var moduleUpper = moduleShort.Length > 1 ? moduleShort[1].ToUpperInvariant() : string.Empty;

                if (moduleUpper.Contains(WizStrings.moduleShort__rgbw))
                {
                    setKind(WizKind.color);
                }
                else if (moduleUpper.Contains(WizStrings.moduleShort__fan) || moduleUpper.Contains(WizStrings.moduleShort__fan2))
                {
                    setKind(WizKind.fan);
                }
                else if (moduleUpper.Contains(WizStrings.moduleShort__tunable))
                {
                    setKind(WizKind.tunable);
                }
                else if (moduleUpper.Contains(WizStrings.moduleShort__socket))
                {
                    setKind(WizKind.socket);
                }
                else
                {
                    setKind(WizKind.dimmable);
                }

                // Colour devices are also CCT-capable, and tunable devices are CCT only; every
                // other kind is neither, so showHSV and showCCT return early for them.
                isColor = (Kind == WizKind.color);
                isCCT = (Kind == WizKind.color || Kind == WizKind.tunable);

                Model = ModuleName == string.Empty ? "[unknown]" : ModuleName;

                // Replaces the provisional constructor name; for the dimmable kind KindName gives
                // "[unknown]".
                Name = "WiZ " + KindName() + " " + macShort(ID);

                // Non-CCT devices need no temperature range, so their model config counts as done
                // straight away; CCT devices wait until it is known.
                if (!isCCT)
                {
                    modelConfigDone = true;
                }

                // Set last, so a failure anywhere above leaves it false.
                systemConfigDone = true;
            }
            catch (Exception e)
            {
                onException?.Invoke("wiz consstr[w] " + ID, e);
            }
        }

        private string KindName()
        {
            switch (Kind)
            {
            case WizKind.color:
                return "SmartBulb";
            case WizKind.tunable:
                return "Bulb";
            case WizKind.socket:
                return "Socket";
            case WizKind.fan:
                return "Fan";
            default:
                return "[unknown]";
            }
        }
        //
        // update the light properties
        //

        internal void readModelConfig(JObject body)
        {
            onConsole?.Invoke("wiz dim[w] " + ID);
            try
            {
                // The keys are tried in this order, and the first one holding an array with at
                // least one positive integer wins; its smallest and largest values become cct. For
                // example, [0, 2200, 6500] drops the 0 and gives 2200 to 6500. If no key
                // qualifies, the constructor's default range stays.
                foreach (var key in new String[] { WizStrings.env__cctRange, WizStrings.env__whiteRange, WizStrings.env__extRange } )
                {
                    var range = body[key] as JArray;
                    if (range != null)
                    {
                        var list = range
                            .Select(token => token.Value<int?>())
                            .Where(value => value.HasValue && value.Value > 0)
                            .Select(value => value.Value)
                            .ToList();
                        
                        if (list.Count > 0)
                        {
                            cct = new SOLNOTECRange { min = list.Min(), max = list.Max() };
                            break;
                        }
                    }
                }

                // A missing, zero, negative or over-100 minimum keeps the current minDimming.
                var minimum = body.Value<int?>(WizStrings.env__dimmingMin);
                if (minimum.HasValue && minimum.Value > 0 && minimum.Value <= 100)
                {
                    setMinDimming(minimum.Value);
                }

                // Reached even when no range key was present, so a CCT device becomes ready with
                // the default span.
                modelConfigDone = true;
            }
            catch (Exception e)
            {
                onException?.Invoke("wiz dim[w] " + ID, e);
            }
        }

        internal void readPilot(JObject body)
        {
            onConsole?.Invoke("wiz[w] " + ID);
            try
            {
                // A missing dimming value or a value of 0 leaves onBright alone, so the remembered
                // on-level survives reports from an off device.
                var dim = body.Value<int?>(WizStrings.env__dimming);
                if (dim.HasValue && dim.Value > 0)
                {
                    onBright = IScale.fromDevice(dim.Value);
                }

                var onBit = body.Value<bool?>(WizStrings.env__lightIsOn);

                // A pending colour or temperature change made while off is kept: while sendPending is
                // set and the report says off, colour, temperature and scene from the device are
                // ignored so they do not overwrite it.
                var keepPending = sendPending && !onBit.GetValueOrDefault();

                var colorR = body.Value<int?>(WizStrings.env__red);
                var colorG = body.Value<int?>(WizStrings.env__green);
                var colorB = body.Value<int?>(WizStrings.env__blue);

                // Temperature takes precedence: a positive value sets T and the RGB fields are
                // ignored. RGB is used only when all three are present.
                var colorT = body.Value<int?>(WizStrings.env__temperature) ?? 0;

                if (!keepPending && colorT > 0)
                {
                    T = colorT;
                }
                else if (!keepPending && colorR.HasValue && colorG.HasValue && colorB.HasValue)
                {
                    R = (short)colorR.Value;
                    G = (short)colorG.Value;
                    B = (short)colorB.Value;

                    // All-zero RGB skips the conversion, so H and S keep their earlier values.
                    if (R + G + B > 0)
                    {
                        RGBtoHSV(this);
                    }
                }

                if (!keepPending)
                {
                    setScene(body.Value<int?>(WizStrings.env__sceneNumber) ?? 0);
                }

                if (onBit.HasValue)
                {
                    isOn = onBit.Value;
                }

                I = isOn ? onBright : 0.0;
            }
            catch (Exception e)
            {
                onException?.Invoke("wiz[w] " + ID, e);
            }
        }
        //
        // ---------------------------------------------------------------- Send Command Methods
        //
        public override void setOn()
        {
            onConsole?.Invoke("wiz setOn " + ID);

            isOn = true;
            I = onBright;

            // While a change is pending, the full request from dimValue is sent, which also clears
            // sendPending. Otherwise only the on flag goes out, and the device keeps its own
            // colour and level.
            JObject request;
            if (!sendPending)
            {
                request = new JObject();
                request.Add(WizStrings.env__lightIsOn, true);
            }
            else
            {
                request = dimValue();
            }
            sendWizLight(request);
        }

        public override void setOff()
        {
            onConsole?.Invoke("wiz setOff " + ID);

            // Only the on flag is sent; onBright and any pending colour stay in place for the next
            // turn-on.
            isOn = false;
            I = 0.0;

            JObject request = new JObject();
            request.Add(WizStrings.env__lightIsOn, false);
            sendWizLight(request);
        }

        public void setToggle()
        {
            onConsole?.Invoke("wiz setToggle " + ID);
            // Decided from the local isOn, which readPilot keeps in step with reports.
            if (isOn)
            {
                setOff();
            }
            else
            {
                setOn();
            }
        }

        public override void setI()
        {
            onConsole?.Invoke(String.Format("wiz setI {0} {1:0}", ID, I));

            // A level that maps to 0 or below on the device scale is treated as off.
            var targetValue = IScale.toDevice(I);
            if (targetValue <= 0)
            {
                setOff();
                return;
            }

            // A level under the device minimum is raised to it and written back to I, so the host
            // sees what is actually sent. With minDimming 10, a level that maps to 5 is raised to
            // the level that maps to 10.
            onBright = Math.Max(I, IScale.fromDevice(minDimming));
            I = onBright;

            isOn = true;

            JObject request;
            if (!sendPending)
            {
                request = new JObject();
                request.Add(WizStrings.env__lightIsOn, true);
                request.Add(WizStrings.env__dimming, dimMinimum());
            }
            else
            {
                request = dimValue();
            }
            sendWizLight(request);
        }

        public override void setH()
        {
            onConsole?.Invoke("wiz setH " + ID);
            showHSV();
        }

        public override void setS()
        {
            onConsole?.Invoke("wiz setS " + ID);
            showHSV();
        }

        public override void setHSV()
        {
            onConsole?.Invoke("wiz setHSV " + ID);
            showHSV();
        }

        /// <summary>
        /// setT and setTV both end in showCCT, which works from the current T and I.
        /// </summary>
        public override void setT()
        {
            onConsole?.Invoke("wiz setT " + ID);
            showCCT();
        }

        public override void setTV()
        {
            onConsole?.Invoke("wiz setTV " + ID);
            showCCT();
        }

        public override void setRGB()
        {
            onConsole?.Invoke(String.Format("wiz setRGB {0} R={1} G={2} B={3}", ID, R, G, B));
            var savedI = I;
            RGBtoHSV(this);
            I = savedI;
            showHSV();
        }
        //
        // This does the real work for setH S V HSV
        //
        private void showHSV()
        {
            onConsole?.Invoke(String.Format("wiz showHSV {0} H={1} S={2} V={3:0}", ID, H, S, I));
            // A device without colour ignores hue and saturation changes entirely; nothing is
            // stored or sent.
            if (!isColor)
            {
                return;
            }
            //
            // convert HSV to RGB
            //
            if (I > 0.0)
            {
                onBright = I;
                isOn = true;
            }

            I = 1.0;

            HSVtoRGB(this);

            Mode = SOLNOTECLightMode.hsv;

            setScene(0);

            I = isOn ? onBright : 0.0;

            // An off light sends nothing here; sendPending makes the next setOn or setI send this
            // colour.
            if (isOn)
            {
                sendWizLight(dimValue());
            }
            else
            {
                sendPending = true;
            }
        }

        private void showCCT()
        {
            onConsole?.Invoke(String.Format("wiz showCCT {0} T={1} V={2:0}", ID, T, I));
            if (!isCCT)
            {
                return;
            }

            if (I > 0.0)
            {
                onBright = I;
                isOn = true;
            }

            // T is clamped into the device range; with 2700 to 6500, a request of 2000 becomes
            // 2700 and 9000 becomes 6500.
            T = Math.Max(cct.min, Math.Min(cct.max, T));

            Mode = SOLNOTECLightMode.cct;

            setScene(0);

            I = isOn ? onBright : 0.0;

            if (isOn)
            {
                sendWizLight(dimValue());
            }
            else
            {
                sendPending = true;
            }
        }

        private JObject dimValue()
        {
            // Clears sendPending because whatever this returns is about to be sent. Temperature
            // mode on a CCT device sends T. A device without colour gets only the on flag and
            // dimming, whatever Mode says, and only colour devices outside temperature mode get R,
            // G and B.
            sendPending = false;
            if (Mode == SOLNOTECLightMode.cct && isCCT)
            {
                JObject cctRequest = new JObject();
                cctRequest.Add(WizStrings.env__lightIsOn, true);
                cctRequest.Add(WizStrings.env__temperature, T);
                cctRequest.Add(WizStrings.env__dimming, dimMinimum());
                return cctRequest;
            }
            else if (!isColor)
            {
                JObject dimRequest = new JObject();
                dimRequest.Add(WizStrings.env__lightIsOn, true);
                dimRequest.Add(WizStrings.env__dimming, dimMinimum());
                return dimRequest;
            }

            JObject colorRequest = new JObject();
            colorRequest.Add(WizStrings.env__lightIsOn, true);
            colorRequest.Add(WizStrings.env__red, R);
            colorRequest.Add(WizStrings.env__green, G);
            colorRequest.Add(WizStrings.env__blue, B);
            // Cool and warm white are zeroed so the device shows the RGB colour rather than a
            // white mode.
            colorRequest.Add(WizStrings.env__coolWhite, 0);
            colorRequest.Add(WizStrings.env__warmWhite, 0);
            colorRequest.Add(WizStrings.env__dimming, dimMinimum());
            return colorRequest;
        }
        //
        // ---------------------------------------------------------------- Helpers
        //

        private int dimMinimum()
        {
            // Clamps the device value of onBright to between minDimming and 100; with minDimming
            // 10, a device value of 5 sends 10 and 150 sends 100.
            return (int)Math.Max(minDimming, Math.Min(100, IScale.toDevice(onBright)));
        }

        private void sendWizLight(JObject body)
        {
            onConsole?.Invoke("wiz send " + ID);

            // The owner does the transmission; this class only builds the body.
            Owner.sendCommand(this, body);
        }
    }
}
