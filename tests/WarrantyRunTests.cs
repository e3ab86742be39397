using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using dotnetwarrantydll;
using Xunit;

namespace Tests
{
    // Starts the warranty service stand-in (stubs/WarrantyService) and trusts its test CA, as the README does.
    public class WarrantyServiceFixture : IDisposable
    {
        public readonly string Port;
        private readonly Process server;

        public WarrantyServiceFixture()
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs parent directories from the test binaries until one contains stubs; TrimEnd
            // lets GetDirectoryName step up past a trailing slash.
            while (!Directory.Exists(Path.Combine(root, "stubs")))
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            var bin = Path.Combine(root, "stubs", "WarrantyService", "bin");
            server = Process.Start(new ProcessStartInfo("dotnet", "\"" + Path.Combine(bin, "WarrantyService.dll") + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            Port = Regex.Match(server.StandardOutput.ReadLine(), @":(\d+),").Groups[1].Value;
            // Waits for cert-sync to finish so the CA is trusted before any TLS request.
            Process.Start("cert-sync", "--quiet --user \"" + Path.Combine(bin, "ca.pem") + "\"").WaitForExit();
        }

        public void Dispose()
        {
            server.Kill();
        }
    }

    public class WarrantyRunTests : IClassFixture<WarrantyServiceFixture>, IDisposable
    {
        private const string IniPath = WarrantyClass.DCCODY64_INI_PATH;

        public WarrantyRunTests(WarrantyServiceFixture service)
        {
            // The address carries its scheme, and the port comes from the fixture.
            WarrantyTests.SetProxy("1", "http://127.0.0.1", service.Port);
            // Run fails and writes nothing when the ini file is missing, so each test starts with
            // an empty file.
            File.WriteAllText(IniPath, "");
        }

        public void Dispose()
        {
            File.Delete(IniPath);
            WarrantyTests.RemoveProxy();
        }

        private static int Run(string serial_no, string cid, string cs)
        {
            int status = WarrantyClass.FAILURE;
            WarrantyClass.Run(ref serial_no, ref status, ref cid, ref cs);
            return status;
        }

        [Fact]
        public void RunWritesEachEntitlementOfTheFirstTag()
        {
            // Only the first tag's entitlements are written, one section each: two here, so
            // coo_Warranty_2 is absent.
            Assert.Equal(WarrantyClass.SUCCESS, Run("ABC1234,NOPE000", "example-client", "example-secret"));

            var ini = new Ini(IniPath);
            Assert.Equal("ABC1234", ini.Read("IdentifyingNumber", "coo_Warranty_0"));
            Assert.Equal("Laptops", ini.Read("Family", "coo_Warranty_0"));
            Assert.Equal("Onsite Service After Remote Diagnosis", ini.Read("Name", "coo_Warranty_0"));
            Assert.Equal("1678752000", ini.Read("WarrantyStartDate", "coo_Warranty_0"));
            Assert.Equal("1773446400", ini.Read("WarrantyEndDate", "coo_Warranty_0"));
            // The duration is in days: (1773446400 − 1678752000) / 86400 = 1096.
            Assert.Equal("1096", ini.Read("WarrantyDuration", "coo_Warranty_0"));
            Assert.Equal("0", ini.Read("LastRefreshStatus", "coo_Warranty_0"));
            Assert.Equal("ProSupport Plus", ini.Read("Name", "coo_Warranty_1"));
            Assert.Equal("731", ini.Read("WarrantyDuration", "coo_Warranty_1"));
            Assert.Equal("0", ini.Read("LastRefreshStatus", "coo_Warranty_1"));
            Assert.False(ini.KeyExists("Name", "coo_Warranty_2"));
        }

        [Fact]
        public void RunMarksAllSectionsFailedWhenTheLookUpFails()
        {
            // An unknown tag and a wrong secret must both return FAILURE and set LastRefreshStatus
            // to 1 in every section up to MAX_WARRANTY_OBJECTS.
            foreach (var (tag, secret) in new[] { ("NOPE000", "example-secret"), ("ABC1234", "wrong-secret") })
            {
                File.WriteAllText(IniPath, "");
                Assert.Equal(WarrantyClass.FAILURE, Run(tag, "example-client", secret));

                var ini = new Ini(IniPath);
                for (int i = 0; i < WarrantyClass.MAX_WARRANTY_OBJECTS; i++)
                    Assert.Equal("1", ini.Read("LastRefreshStatus", "coo_Warranty_" + i));
            }
        }

        [Fact]
        public void RunWritesNothingWithoutCredentialsOrIniFile()
        {
            // A null client id must leave the ini file empty; its status is not checked.
            Run("ABC1234", null, "example-secret");
            Assert.Equal("", File.ReadAllText(IniPath));

            File.Delete(IniPath);
            Assert.Equal(WarrantyClass.FAILURE, Run("ABC1234", "example-client", "example-secret"));
            Assert.False(File.Exists(IniPath));
        }
    }
}
