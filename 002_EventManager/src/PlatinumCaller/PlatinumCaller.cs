/*
 * SystemInformation holds the values ConfigSystemInformation gathers. GetInfoList turns them into
 * seven ordered label/value pairs for the SYSTEM_INFORMATION event. METRIC_EVENT_TYPE numbers the
 * kinds of event values.
 */
using System;
using System.Collections.Generic;

namespace PlatinumCaller
{
    internal class SystemInformation
    {
        // Common System Information:
        public string OSName { get; set; }
        public string OSArchitecture { get; set; }
        public string SystemBus { get; set; }
        public string ProcessorMfg { get; set; }
        public string BiosVersion { get; set; }
        public string SmbiosVersion { get; set; }
        public string BiosMode { get; set; }

        /// <summary>
        /// A new list is built on every call, and null properties pass through as null values. It
        /// always has seven entries, so the provider's non-empty check passes.
        /// </summary>
        public List<KeyValuePair<string, string>> GetInfoList()
        {
            var systemInfo = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("OS Name", OSName),
                new KeyValuePair<string, string>("OS Architecture", OSArchitecture),
                new KeyValuePair<string, string>("System Bus", SystemBus),
                new KeyValuePair<string, string>("Processor Type", ProcessorMfg),
                new KeyValuePair<string, string>("BIOS Version ", BiosVersion),
                new KeyValuePair<string, string>("SMBIOS", SmbiosVersion),
                new KeyValuePair<string, string>("BIOS Mode", BiosMode)
            };

            return systemInfo;
        }
    }

    internal enum METRIC_EVENT_TYPE
    {
        BOOL_EVENT = 0,
        STRING_EVENT = 1,
        DOUBLE_EVENT = 2,
        CUSTOM_EVENT = 3
    }
}
