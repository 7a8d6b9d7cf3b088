using System;

namespace SOLNOTEC.License
{
    //
    // ---------------------------------------------------------------- Class SkuKey
    //
    // The fields of one entry name, as SOLNOTECLicenseFiles.parse reads them.

    public class SkuKey
    {
        public string sku = string.Empty;
        public string key = string.Empty;
        public string id = string.Empty;
        public string version = string.Empty;
        public string bundle = string.Empty;
        public bool isEntry = false;
    }
}
