namespace SOLNOTEC.Devices
{
    //
    // ---------------------------------------------------------------- Class WizStrings
    //
    // The WiZ protocol's own field names, and the markers in the second field of a module name
    // (e.g. ESP01_SHRGB1C_31) that tell the kind of device.

    public static class WizStrings
    {
        // getSystemConfig and getDevInfo
        public const string env__moduleName = "moduleName";
        public const string env__fwVersion = "fwVersion";

        // getModelConfig
        public const string env__cctRange = "cctRange";
        public const string env__whiteRange = "whiteRange";
        public const string env__extRange = "extRange";
        public const string env__dimmingMin = "minDimming";

        // getPilot, syncPilot and setPilot
        public const string env__lightIsOn = "state";
        public const string env__dimming = "dimming";
        public const string env__red = "r";
        public const string env__green = "g";
        public const string env__blue = "b";
        public const string env__coolWhite = "c";
        public const string env__warmWhite = "w";
        public const string env__temperature = "temp";
        public const string env__sceneNumber = "sceneId";

        public const string moduleShort__rgbw = "RGB";
        public const string moduleShort__tunable = "TW";
        public const string moduleShort__socket = "SOCKET";
        public const string moduleShort__fan = "FANDIMS";
        public const string moduleShort__fan2 = "FAN";
    }
}
