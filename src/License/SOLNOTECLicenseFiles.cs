/*
 * Names, parses, lists, writes and deletes license entry files in the directories given by
 * SOLNOTECLicensePaths, and reads values embedded in a driver assembly. entryName builds a name
 * from a cleaned key, the sku and an optional id, version and bundle joined by '~', and parse
 * splits such a name back into a SkuKey in the same field order. Each file operation catches its
 * own exceptions and reports them through onException, returning an empty or partial list, false
 * or nothing. driverVersion and licenseRequired both search the text of one embedded resource
 * found by readScan.
 */
using Crestron.SimplSharp;

using SOLNOTEC.Support;

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace SOLNOTEC.License
{
    public static class SOLNOTECLicenseFiles
    {
        public static Action<string> onConsole;
        public static Action<string, Exception> onException;

        public static void ensureDirs()
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.ensureDirs");
            try
            {
                // The directories are created in this order, and an exception skips the remaining
                // ones and is only reported.
                SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cRoot);
                SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cDataDir);
                SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cUserDir);
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECLicenseFiles.ensureDirs", e);
            }
        }

        public static void clearFolder(string folder)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.clearFolder " + folder);
            try
            {
                // Each file goes through delete, which catches its own errors, so one failed
                // delete does not stop the rest.
                foreach (var name in SOLNOTECFile.List(folder, SOLNOTECLicensePaths.cEntryExtension))
                {
                    delete(folder, name);
                }
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECLicenseFiles.clearFolder", e);
            }
        }

        public static string entryName(string sku, string key, string id = "", string version = "", string bundle = "")
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.entryName " + sku + " " + id + " " + version + " " + bundle);
            // Fields are dropped from the end only while they are empty. A version forces an id
            // slot, even an empty one, so key AB-12, sku S and version 1.2 give "AB-12~S~~1.2". A
            // bundle not in cBundles is dropped.
            var s = fileKey(key) + '~' + sku;
            var i = fileId(id);
            var v = fileVersion(version);
            var b = isBundle(bundle) ? bundle : string.Empty;

            if (b != string.Empty) { return s + '~' + i + '~' + v + '~' + b; }
            if (v != string.Empty) { return s + '~' + i + '~' + v; }
            if (i != string.Empty) { return s + '~' + i; }
            return s;
        }

        public static string fileVersion(string version)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.fileVersion");
            var result = string.Empty;
            // Keeps only digits and dots, up to 16 characters, so "v1.2-rc3" gives "1.23".
            var raw = (version ?? string.Empty).Trim();
            for (var i = 0; i < raw.Length; i++)
            {
                var ch = raw[i];
                if (result.Length == 16)
                {
                    break;
                }
                if (ch == '.' || (ch >= '0' && ch <= '9'))
                {
                    result += ch;
                }
            }
            return result;
        }

        public static string fileId(string id)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.fileId");
            var result = string.Empty;
            // Keeps only ASCII letters and digits, up to 32 characters, with case preserved, so
            // "ab-12 cd" gives "ab12cd".
            var raw = (id ?? string.Empty).Trim();
            for (var i = 0; i < raw.Length; i++)
            {
                var ch = raw[i];
                if (result.Length == 32)
                {
                    break;
                }
                if ((ch >= '0' && ch <= '9') || (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z'))
                {
                    result += ch;
                }
            }
            return result;
        }

        public static string fileKey(string key)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.fileKey");
            // The key is upper-cased first, so "ab-12" is kept as "AB-12". Any character other
            // than a hex digit or a dash, as in "AG-1", or a length over 64 gives cFreeName. An
            // empty key passes through empty.
            var upper = (key ?? string.Empty).Trim().ToUpper();
            if (upper.Length > 64)
            {
                return SOLNOTECLicensePaths.cFreeName;
            }
            foreach (var c in upper)
            {
                if (c == '-')
                {
                    continue;
                }
                if (c < '0' || c > '9')
                {
                    if (c < 'A' || c > 'F')
                    {
                        return SOLNOTECLicensePaths.cFreeName;
                    }
                }
            }
            return upper;
        }

        public static string freeName(string sku, string id = "", string version = "")
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.freeName " + sku + " " + id + " " + version);
            // The key slot is left empty and cFreeName is put in front of the whole name. Provided
            // cFreeName holds no '~', parse then reads it as the key, which isFree checks.
            return SOLNOTECLicensePaths.cFreeName + entryName(sku, string.Empty, id, version);
        }

        public static bool isFree(SkuKey sk)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.isFree " + sk.sku);
            // Only well-formed entries count, and the key must equal cFreeName exactly, case
            // included.
            return sk.isEntry && string.Equals(sk.key, SOLNOTECLicensePaths.cFreeName, StringComparison.Ordinal);
        }

        public static string siteName(string key)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.siteName");
            return entryName(SOLNOTECLicensePaths.cLicensePrefix, key);
        }

        public static bool isBundle(string bundle)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.isBundle " + bundle);
            // Membership is an exact, case-sensitive match against cBundles.
            return !string.IsNullOrEmpty(bundle) && Array.IndexOf(SOLNOTECLicensePaths.cBundles, bundle) >= 0;
        }

        public static string bundleSku(string bundle)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.bundleSku " + bundle);
            // bundleSku and bundleOfSku undo each other for names in cBundles; anything else maps
            // to an empty string.
            return isBundle(bundle) ? SOLNOTECLicensePaths.cLicensePrefix + bundle : string.Empty;
        }

        public static string bundleOfSku(string sku)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.bundleOfSku " + sku);
            foreach (var b in SOLNOTECLicensePaths.cBundles)
            {
                if (string.Equals(sku, SOLNOTECLicensePaths.cLicensePrefix + b, StringComparison.Ordinal))
                {
                    return b;
                }
            }
            return string.Empty;
        }

        public static string bundleName(string bundle, string key)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.bundleName " + bundle);
            return entryName(bundleSku(bundle), key);
        }

        public static void writeFlag(string folder, string name)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.writeFlag " + folder + " " + name);
            writeEntry(folder, name);
        }

        private static void writeEntry(string folder, string name)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.writeEntry " + folder + " " + name);
            try
            {
                // An existing file is left untouched, so writing the same flag twice changes
                // nothing; a new file is written empty through WriteAtomic.
                if (SOLNOTECFile.Exists(folder, name))
                {
                    return;
                }
                SOLNOTECFile.WriteAtomic(folder, name, string.Empty);
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECLicenseFiles.writeEntry", e);
            }
        }

        public static void delete(string folder, string name)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.delete " + folder + " " + name);
            try
            {
                SOLNOTECFile.Delete(folder, name);
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECLicenseFiles.delete", e);
            }
        }

        public static SkuKey parse(string name)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.parse " + name);
            // Two to five '~' fields make a valid entry, read in the order key, sku, id, version,
            // bundle, so "AB~S~X1~1.2" gives key AB, sku S, id X1 and version 1.2. Any other count
            // gives isEntry false, with the whole name as the sku.
            var parts = (name ?? string.Empty).Split('~');
            var valid = parts.Length >= 2 && parts.Length <= 5;
            return new SkuKey
            {
                sku = valid ? parts[1] : (name ?? string.Empty),
                key = valid ? parts[0] : string.Empty,
                id = valid && parts.Length >= 3 ? parts[2] : string.Empty,
                version = valid && parts.Length >= 4 ? parts[3] : string.Empty,
                bundle = valid && parts.Length == 5 ? parts[4] : string.Empty,
                isEntry = valid,
            };
        }

        public static List<SkuKey> list(string folder)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.list " + folder);
            var result = new List<SkuKey>();
            try
            {
                // A failure part-way returns the entries parsed so far.
                foreach (var name in SOLNOTECFile.List(folder, SOLNOTECLicensePaths.cEntryExtension))
                {
                    result.Add(parse(name));
                }
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECLicenseFiles.list", e);
            }
            return result;
        }

        public static string driverVersion(Assembly assembly)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.driverVersion");
            // Looks in the scan text for cScanConst followed by '=' and a quoted run of digits and
            // dots, and returns the text inside the quotes; no match or no resource gives an empty
            // string.
            var thisMatch = Regex.Match(readScan(assembly), SOLNOTECLicensePaths.cScanConst + @"\s*=\s*""([\d.]+)""");
            if (!thisMatch.Success)
            {
                return string.Empty;
            }
            return thisMatch.Groups[1].Value;
        }

        public static bool? licenseRequired(Assembly assembly)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.licenseRequired");
            // Returns null when the pattern is absent, so callers can tell an unstated value from
            // false; the true or false word is matched without regard to case.
            var thisMatch = Regex.Match(readScan(assembly), SOLNOTECLicensePaths.cScanFunction + @"\s*\(\s*\)\s*=>\s*(true|false)", RegexOptions.IgnoreCase);
            if (!thisMatch.Success)
            {
                return null;
            }
            return string.Equals(thisMatch.Groups[1].Value, SOLNOTECLicensePaths.cBoolTrue, StringComparison.OrdinalIgnoreCase);
        }

        private static string readScan(Assembly assembly)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.readScan");
            try
            {
                // The first manifest resource whose name ends with the assembly name plus
                // cScanSuffix, ignoring case, is read whole; no match or a read error gives an
                // empty string.
                var name = assembly.GetName().Name + SOLNOTECLicensePaths.cScanSuffix;
                foreach (var resource in assembly.GetManifestResourceNames())
                {
                    if (!resource.EndsWith(name, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    using (var stream = assembly.GetManifestResourceStream(resource))
                    using (var reader = new StreamReader(stream))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECLicenseFiles.readScan", e);
            }
            return string.Empty;
        }

        public static bool isDevelopment()
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.isDevelopment");
            try
            {
                // True only when cTestFlag exists in cDataDir; an error counts as false.
                return SOLNOTECFile.Exists(SOLNOTECLicensePaths.cDataDir, SOLNOTECLicensePaths.cTestFlag);
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECLicenseFiles.isDevelopment", e);
            }
            return false;
        }

        public static bool flagExists(string folder, string sku)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.flagExists " + folder + " " + sku);
            try
            {
                // Either the sku's own file or the cAllDrivers file in the same folder is enough;
                // errors count as absent.
                if (SOLNOTECFile.Exists(folder, sku))
                {
                    return true;
                }
                if (SOLNOTECFile.Exists(folder, SOLNOTECLicensePaths.cAllDrivers))
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECLicenseFiles.flagExists", e);
            }
            return false;
        }
    }
}
