/*
 * Tests the ini reader and writer, the proxy read from the registry, and the token helpers of
 * WarrantyClass. The registry helpers here are shared with WarrantyRunTests. Parallel runs are
 * turned off for the whole assembly, because the test classes share the same registry keys, ini
 * path and telemetry folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using dotnetwarrantydll;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class WarrantyTests
    {
        private const string ProxyKey = @"SOFTWARE\Torritix Computer Corporation\OpenManage\Proxy";

        /// <summary>
        /// The values are written as strings, not as the integer that the example host writes for
        /// Status.
        /// </summary>
        internal static void SetProxy(string status, string address, string port)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(ProxyKey))
            {
                key.SetValue("Status", status);
                key.SetValue("Address", address);
                key.SetValue("Port", port);
            }
        }

        internal static void RemoveProxy()
        {
            // Removes the whole vendor tree; false means a tree that is already gone raises no
            // exception.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Torritix Computer Corporation", false);
        }

        [Fact]
        public void IniWritesReadsAndDeletes()
        {
            var path = Path.GetTempFileName();
            try
            {
                var ini = new Ini(path);
                ini.WriteString("Name", "Garantie Über", "coo_Warranty_0");
                // A second write to the same key replaces the first, and the non-ASCII text must
                // round-trip.
                ini.WriteString("Name", "Pro Support 東京", "coo_Warranty_0");
                ini.WriteString("Family", "Laptops", "coo_Warranty_1");

                Assert.Equal("Pro Support 東京", ini.Read("Name", "coo_Warranty_0"));
                Assert.True(ini.KeyExists("Family", "coo_Warranty_1"));
                Assert.False(ini.KeyExists("Family", "coo_Warranty_0"));

                ini.DeleteKey("Name", "coo_Warranty_0");
                Assert.False(ini.KeyExists("Name", "coo_Warranty_0"));
                ini.DeleteSection("coo_Warranty_1");
                // A key in a deleted section reads back as an empty string.
                Assert.Equal("", ini.Read("Family", "coo_Warranty_1"));
                Assert.DoesNotContain("coo_Warranty_1", File.ReadAllText(path));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void ProxyComesFromTheRegistry()
        {
            try
            {
                SetProxy("1", "http://proxy.example", "3128");
                WarrantyClass.ReadRegistryForProxy();
                var proxy = WarrantyClass.GetProxy();
                // Address and port are combined into one proxy URI for the HTTPS end point.
                Assert.Equal(new Uri("http://proxy.example:3128/"), proxy.GetProxy(new Uri("https://api.warranty.example/")));

                SetProxy("0", "http://proxy.example", "3128");
                WarrantyClass.ReadRegistryForProxy();
                // Status 0 means no proxy, so GetProxy returns null.
                Assert.Null(WarrantyClass.GetProxy());
            }
            finally
            {
                RemoveProxy();
            }
        }

        [Fact]
        public void ServiceRunsAsLocalSystemForRoot()
        {
            // Expected to hold when the tests run as root.
            Assert.True(WarrantyClass.ServiceRunningAsLocalSystem());
        }

        [Fact]
        public void PrimaryTokenOfTheCurrentProcess()
        {
            // A zero handle would mean the token could not be opened or duplicated.
            Assert.NotEqual(IntPtr.Zero, WarrantyClass.GetPrimaryToken(Process.GetCurrentProcess()));
        }
    }
}
