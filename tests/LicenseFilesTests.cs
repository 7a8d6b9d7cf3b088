/*
 * Tests how SOLNOTECLicenseFiles builds and parses names, works with flag files in the user and
 * data folders, and reads the driver's declaration from its assembly. A name is fields joined by
 * tildes in this order: key, sku, id, version, bundle.
 */
using System.IO;
using System.Linq;

using SOLNOTEC.Devices;
using SOLNOTEC.License;

using Xunit;

namespace Tests
{
    // Jobs 6 and 7: entry names, entry and flag files, the driver's declaration.
    public class LicenseFilesTests
    {
        private const string user = SOLNOTECLicensePaths.cUserDir;

        [Fact]
        public void EntryNamesKeepFieldOrderAndPositionsAndCleanTheirFields()
        {
            // Each field is cleaned. The key is trimmed and upper-cased, the id keeps only letters
            // and digits ("id 7!" gives id7), and "v1.2-beta" gives 1.2.
            Assert.Equal("AB-12~SKU1~id7~1.2~Lighting", SOLNOTECLicenseFiles.entryName("SKU1", " ab-12 ", "id 7!", "v1.2-beta", "Lighting"));
            // Empty id and version keep their places as empty slots, so the bundle still comes
            // fifth.
            Assert.Equal("AB12~SKU1~~~Lighting", SOLNOTECLicenseFiles.entryName("SKU1", "ab12", "", "", "Lighting"));
            // An unknown bundle is left out, and so is its separator, so the name ends at the
            // version.
            Assert.Equal("AB12~SKU1~~1.0", SOLNOTECLicenseFiles.entryName("SKU1", "ab12", "", "1.0", "NoSuchBundle"));
            // Fields that are not given are not written at all, not even as empty slots.
            Assert.Equal("AB12~SKU1", SOLNOTECLicenseFiles.entryName("SKU1", "ab12"));
            // Keys that are not hex and dashes, or longer than 64, become the free name.
            Assert.Equal("FREE~SKU1", SOLNOTECLicenseFiles.entryName("SKU1", "xyz"));
            Assert.Equal("FREE", SOLNOTECLicenseFiles.fileKey(new string('A', 65)));
            // A 40-character id is cut to 32 characters.
            Assert.Equal(32, SOLNOTECLicenseFiles.fileId(new string('a', 40)).Length);
            // The version is cut to 16 characters, which here is eight numbers with their dots.
            Assert.Equal("1.2.3.4.5.6.7.8.", SOLNOTECLicenseFiles.fileVersion("1.2.3.4.5.6.7.8.9.10"));
        }

        [Fact]
        public void FreeSiteAndBundleNamesAndParse()
        {
            var free = SOLNOTECLicenseFiles.freeName("SKU1", "7");
            Assert.Equal("FREE~SKU1~7", free);
            Assert.True(SOLNOTECLicenseFiles.isFree(SOLNOTECLicenseFiles.parse(free)));
            Assert.False(SOLNOTECLicenseFiles.isFree(SOLNOTECLicenseFiles.parse("AB~SKU1")));
            Assert.Equal("AB~SOLNOTEC", SOLNOTECLicenseFiles.siteName("ab"));
            Assert.Equal("AB~SOLNOTECLighting", SOLNOTECLicenseFiles.bundleName("Lighting", "ab"));
            // A bundle's sku is SOLNOTEC followed by the bundle name, and bundleOfSku removes that
            // part again. An unknown bundle has an empty sku.
            Assert.Equal("Lighting", SOLNOTECLicenseFiles.bundleOfSku("SOLNOTECLighting"));
            Assert.Equal("", SOLNOTECLicenseFiles.bundleSku("NoSuchBundle"));

            var entry = SOLNOTECLicenseFiles.parse("AB~SKU1~7~1.2~Lighting");
            Assert.Equal(new[] { "AB", "SKU1", "7", "1.2", "Lighting" }, new[] { entry.key, entry.sku, entry.id, entry.version, entry.bundle });
            Assert.True(entry.isEntry);
            // One field, or more than five, is not an entry: the whole name is the sku.
            foreach (var name in new[] { "plain", "a~b~c~d~e~f" })
            {
                var x = SOLNOTECLicenseFiles.parse(name);
                Assert.False(x.isEntry);
                Assert.Equal(name, x.sku);
                Assert.Equal("", x.key);
            }
        }

        [Fact]
        public void WriteListClearAndFlagExistsWithTheAllDriversFlag()
        {
            SOLNOTECLicenseFiles.ensureDirs();
            // ensureDirs creates both the data folder and the user folder.
            Assert.True(Directory.Exists(SOLNOTECLicensePaths.cDataDir) && Directory.Exists(user));
            SOLNOTECLicenseFiles.clearFolder(user);
            var name = SOLNOTECLicenseFiles.entryName("SKU1", "ab12", "7", "1.2", "Media");
            SOLNOTECLicenseFiles.writeFlag(user, name);
            SOLNOTECLicenseFiles.writeFlag(user, "SKU2");

            var listed = SOLNOTECLicenseFiles.list(user).OrderBy(x => x.sku).ToList();
            Assert.Equal(new[] { "SKU1", "SKU2" }, listed.Select(x => x.sku));
            // list parses each file name, so the entry written from entryName reads back field by
            // field, with its key upper-cased.
            Assert.Equal(new[] { "AB12", "7", "1.2", "Media" }, new[] { listed[0].key, listed[0].id, listed[0].version, listed[0].bundle });
            Assert.True(SOLNOTECLicenseFiles.flagExists(user, "SKU2"));
            Assert.False(SOLNOTECLicenseFiles.flagExists(user, "SKU3"));
            SOLNOTECLicenseFiles.writeFlag(user, SOLNOTECLicensePaths.cAllDrivers);
            // The all-drivers flag makes flagExists true for any name, even one with no file of
            // its own.
            Assert.True(SOLNOTECLicenseFiles.flagExists(user, "SKU3"));

            SOLNOTECLicenseFiles.clearFolder(user);
            Assert.Empty(SOLNOTECLicenseFiles.list(user));
            Assert.False(SOLNOTECLicenseFiles.flagExists(user, "SKU2"));
        }

        [Fact]
        public void IsDevelopmentWhileTheTestFlagExists()
        {
            // This needs no test flag in the data folder at the start, and the test deletes the
            // flag again at the end.
            Assert.False(SOLNOTECLicenseFiles.isDevelopment());
            SOLNOTECLicenseFiles.writeFlag(SOLNOTECLicensePaths.cDataDir, SOLNOTECLicensePaths.cTestFlag);
            Assert.True(SOLNOTECLicenseFiles.isDevelopment());
            SOLNOTECLicenseFiles.delete(SOLNOTECLicensePaths.cDataDir, SOLNOTECLicensePaths.cTestFlag);
            Assert.False(SOLNOTECLicenseFiles.isDevelopment());
        }

        [Fact]
        public void DriverDeclarationComesFromTheEmbeddedScanResource()
        {
            var driver = typeof(SOLNOTECWiz).Assembly;
            Assert.Equal("1.0.0", SOLNOTECLicenseFiles.driverVersion(driver));
            // The driver assembly declares a version and that it needs a licence. The test
            // assembly declares neither, so its version is empty and licenseRequired is null
            // rather than false.
            Assert.True(SOLNOTECLicenseFiles.licenseRequired(driver));

            var none = typeof(LicenseFilesTests).Assembly;
            Assert.Equal("", SOLNOTECLicenseFiles.driverVersion(none));
            Assert.Null(SOLNOTECLicenseFiles.licenseRequired(none));
        }
    }
}
