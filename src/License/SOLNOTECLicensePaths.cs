using System;

namespace SOLNOTEC.License
{
    //
    // ---------------------------------------------------------------- Class SOLNOTECLicensePaths
    //
    // Folders are relative to the working directory.

    public static class SOLNOTECLicensePaths
    {
        public const string cRoot = "SOLNOTEC";
        public const string cDataDir = "SOLNOTEC/data";
        public const string cUserDir = "SOLNOTEC/user";

        // Entry and flag files carry no extension of their own, so list shows every file.
        public const string cEntryExtension = "";
        public const string cAllDrivers = "AllDrivers";
        public const string cTestFlag = "Development";

        // Holds letters that are not hex digits, so no cleaned key can equal it.
        public const string cFreeName = "FREE";
        public const string cLicensePrefix = "SOLNOTEC";
        public static readonly string[] cBundles = { "Lighting", "Media" };

        public const string cUnknownVersion = "[unknown]";
        public const string cScanSuffix = ".scan";
        public const string cScanConst = "driverVersion";
        public const string cScanFunction = "licenseRequired";
        public const string cBoolTrue = "true";

        // The console command that reports the control system's version, and the two prefixes
        // the version may follow in its answer.
        public const string cVersionCommand = "version";
        public const string cVersionPrefix = "Version ";
        public const string cVersionAltPrefix = "[v";
    }
}
