// Example of the host's part: sends a heartbeat, the one-time ping, an event with a value and the system
// information event through DCMPlatinumEventing, then prints where the SDK client queued them.
// Usage: mono EventExample.exe <api key> <secret key>
using System;
using System.IO;
using System.Threading;
using PlatinumCaller;
using Torritix.Pla.P1.MessageClient;

namespace EventExample
{
    class Program
    {
        private const int SYNC = 1;

        static void Main(string[] args)
        {
            using (var eventing = new DCMPlatinumEventing("1.0.0", args[0], args[1], null, "eventmanager"))
            {
                eventing.HBEvent(SYNC);
                eventing.SendEvent(SYNC);
                eventing.SendEvent("EXAMPLE_EVENT", "example value", SYNC);
                eventing.SendSystemInfoEvent();
                Thread.Sleep(1000); // the system information event is sent asynchronously
            }

            var folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\torritix\\Command Monitor\\Telemetry\\eventmanager";
            Console.WriteLine("Queued events: " + Path.Combine(folder, QueueMessageClient.QueueFileName));
        }
    }
}
