// Example of the host's part: writes the proxy into the registry as the host product does, then runs the
// warranty look-up, which fills dccody64.ini (else dccody32.ini) in the working directory.
// Usage: mono WarrantyExample.exe <service tags> <client id> <client secret> <proxy host:port>
using System;
using dotnetwarrantydll;
using Microsoft.Win32;

namespace WarrantyExample
{
    class Program
    {
        static void Main(string[] args)
        {
            string serial_no = args[0], cid = args[1], cs = args[2];
            var proxy = args[3].Split(':');

            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Torritix Computer Corporation\OpenManage\Proxy"))
            {
                key.SetValue("Status", 1);
                key.SetValue("Address", proxy[0]);
                key.SetValue("Port", proxy[1]);
            }

            int status = WarrantyClass.FAILURE;
            WarrantyClass.Run(ref serial_no, ref status, ref cid, ref cs);
            Console.WriteLine("\nstatus = " + status);
        }
    }
}
