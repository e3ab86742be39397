/*
 * Fetches warranty entitlements for one service tag from a web API and stores them as numbered
 * sections of a local INI file. Run is the entry point: it checks the credentials, picks the
 * 64-bit or 32-bit INI path, takes the first tag from the comma-separated serial number, and
 * builds the shared HttpClient, with a proxy when the registry enables one. It then requests a
 * client-credentials token and the entitlement list. Each entitlement becomes one "coo_Warranty_N"
 * section, written through Ini, which converts text to UTF-8 and uses the kernel32 profile
 * functions. When the call inside Run's try throws or returns no assets, the failure status is
 * stamped into sections 0 to 14 instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;

namespace dotnetwarrantydll

{
    /// <summary>
    /// Body of the token response, filled by Newtonsoft from JSON fields whose names match these
    /// properties.
    /// </summary>
    class AccessToken
    {
        public string access_token { get; set; }
        public string token_type { get; set; }
        public long expires_in { get; set; }
        public string scope { get; set; }
    }
    /// <summary>
    /// One entitlement of an asset; WriteToINI turns startDate and endDate into epoch seconds and a
    /// duration in days.
    /// </summary>
    public class Entitlement
    {
        public string itemNumber { get; set; }
        public DateTime startDate { get; set; }
        public DateTime endDate { get; set; }
        public string entitlementType { get; set; }
        public string serviceLevelCode { get; set; }
        public string serviceLevelDescription { get; set; }
        public object serviceLevelGroup { get; set; }
    }

    /// <summary>
    /// One element of the JSON array returned by the entitlements request; WriteToINI reads
    /// serviceTag, productFamily and entitlements.
    /// </summary>
    public class RootObject
    {
        public int id { get; set; }
        public string serviceTag { get; set; }
        public int orderBuid { get; set; }
        public DateTime shipDate { get; set; }
        public string productCode { get; set; }
        public string localChannel { get; set; }
        public string productId { get; set; }
        public string productLineDescription { get; set; }
        public string productFamily { get; set; }
        public string systemDescription { get; set; }
        public string productLobDescription { get; set; }
        public string countryCode { get; set; }
        public bool duplicated { get; set; }
        public bool invalid { get; set; }
        public List<Entitlement> entitlements { get; set; }
    }

    //This class provides methods to parse ini files
    public class Ini
    {
        /// <summary>
        /// Absolute path resolved once in the constructor, so a relative path is fixed against the
        /// current directory at construction time.
        /// </summary>
        private string PathName;

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern long WritePrivateProfileString(string Section, string Key, string Value, string FilePath);
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern int GetPrivateProfileString(string Section, string Key, string Default, System.Text.StringBuilder RetVal, int Size, string FilePath);

        [DllImport("kernel32.dll")]
        static extern int WideCharToMultiByte(uint CodePage, uint dwFlags, [MarshalAs(UnmanagedType.LPWStr)]string lpWideCharStr, int cchWideChar, [Out][MarshalAs(UnmanagedType.LPStr)] System.Text.StringBuilder lpMultiByteStr, int cbMultiByte, IntPtr lpDefaultChar, IntPtr lpUsedDefaultChar);

        /// <summary>
        /// Calls WideCharToMultiByte twice: first with no buffer to get the byte count, then to
        /// convert. Null input becomes "Unknown". Zero from either call returns an empty string, so
        /// empty input gives "".
        /// </summary>
        public static string Utf16ToUtf8(string utf16String)
        {
            if (utf16String == null)
                utf16String = "Unknown";

            int bytesRequired = WideCharToMultiByte(Convert.ToUInt32(System.Text.Encoding.UTF8.CodePage), 0, utf16String, utf16String.Length, null, 0, IntPtr.Zero, IntPtr.Zero);

            if (bytesRequired > 0)
            {
                // The extra slot leaves room for the terminating null, because the second call
                // passes -1 and so converts the terminator too; for "é", bytesRequired is 2 and
                // the buffer holds 3.
                var utf8Encoded = new System.Text.StringBuilder(bytesRequired + 1);

                int bytesConverted = WideCharToMultiByte(Convert.ToUInt32(System.Text.Encoding.UTF8.CodePage), 0, utf16String, -1, utf8Encoded, utf8Encoded.Capacity, IntPtr.Zero, IntPtr.Zero);

                if (bytesConverted == 0)
                    return String.Empty;
                else
                    return utf8Encoded.ToString();
            }

            return String.Empty;
        }

        /// <summary>
        /// FileInfo throws on a null path, so a path must be given despite the default.
        /// </summary>
        public Ini(string IniPathName = null)
        {
            PathName = new FileInfo(IniPathName).FullName;
        }

        public string Read(string KeyName, string SectionName = null)
        {
            // Room for 255 characters; longer values come back cut to fit the buffer.
            var RetVal = new System.Text.StringBuilder(255);
            // The empty default makes a missing key read as "", which KeyExists relies on.
            GetPrivateProfileString(SectionName, KeyName, "", RetVal, 255, PathName);
            return RetVal.ToString();
        }

        public void Write(string KeyName, string Value, string SectionName = null)
        {
            // A null Value removes the key and a null KeyName removes the whole section; DeleteKey
            // and DeleteSection depend on these profile-function rules.
            WritePrivateProfileString(SectionName, KeyName, Value, PathName);
        }

        public void DeleteKey(string KeyName, string SectionName = null)
        {
            Write(KeyName, null, SectionName);
        }

        public void DeleteSection(string SectionName = null)
        {
            Write(null, null, SectionName);
        }

        public bool KeyExists(string KeyName, string SectionName = null)
        {
            // A key holding an empty value reads the same as a missing key, so it counts as
            // absent.
            return Read(KeyName, SectionName).Length > 0;
        }

        /// <summary>
        /// Both branches end with the key holding the UTF-8 converted value; an existing key is
        /// deleted before it is written again.
        /// </summary>
        public void WriteString(string KeyName, string Value, string SectionName)
        {
            if (KeyExists(KeyName, SectionName) == false)
            {
                Write(KeyName, Utf16ToUtf8(Value), SectionName);
            }
            else
            {
                DeleteKey(KeyName, SectionName);
                Write(KeyName, Utf16ToUtf8(Value), SectionName);
            }
        }
    }

    public class WarrantyClass
    {
        /// <summary>
        /// Set only by InitializeINI; WriteToINI and WriteErrorStatusToINI use it, so they must run
        /// after a successful InitializeINI.
        /// </summary>
        private static Ini IniFile;

        /// <summary>
        /// Stays empty until InitializeINI finds one of the two files below.
        /// </summary>
        public static string DCCODY_INI_PATH = string.Empty;

        public const string DCCODY64_INI_PATH = @"C:\Program Files\Torritix\Command Monitor\omsa\ini\dccody64.ini";
        public const string DCCODY32_INI_PATH = @"C:\Program Files\Torritix\Command Monitor\omsa\ini\dccody32.ini";

        /// <summary>
        /// Prefix for the section names; an index is appended, giving "coo_Warranty_0",
        /// "coo_Warranty_1" and so on.
        /// </summary>
        public const string INISectionName = "coo_Warranty_";
        public const string IdentifyingNumber = "IdentifyingNumber";
        public const string Family = "Family";
        public const string Name = "Name";
        public const string WarrantyStartDate = "WarrantyStartDate";
        public const string WarrantyDuration = "WarrantyDuration";
        public const string WarrantyEndDate = "WarrantyEndDate";
        public const string LastRefreshed = "LastRefreshed";
        public const string LastRefreshStatus = "LastRefreshStatus";
        public const string DefaultProductFamily = "Laptops";
        public const string UnknownProductFamily = "Unknown";

        /// <summary>
        /// Run assigns SUCCESS to its status argument only after entitlements were written; on
        /// every other path it leaves the caller's value unchanged.
        /// </summary>
        public static int SUCCESS = 0;
        public static int FAILURE = -1;

        // last refresh status values
        public static string lastRefreshStatusSuccess = Convert.ToString(SUCCESS);
        /// <summary>
        /// The failure status written to the INI is "1", while the success status is "0", taken
        /// from SUCCESS.
        /// </summary>
        public static string lastRefreshStatusFailure = Convert.ToString(1);

        /// <summary>
        /// Number of sections, 0 to 14, that get the failure stamp.
        /// </summary>
        public const int MAX_WARRANTY_OBJECTS = 15;

        public static string _ConnectionUrlTokenEndpoint = "https://api.warranty.example/auth/oauth/v2/token";

        /// <summary>
        /// Shared state: ReadRegistryForProxy fills the proxy fields, GetProxy builds _proxy, and
        /// Run builds _client for both requests.
        /// </summary>
        public static WindowsImpersonationContext impersonationContext = null;
        public static string _proxyHostname = string.Empty;
        public static string _proxyPort = string.Empty;
        public static bool _useDCMProxy = false;
        public static IWebProxy _proxy = null;
        public static HttpClient _client = null;
        /// <summary>
        /// Returns IsSystem for the current Windows identity; if the check throws, it logs the
        /// message and returns false.
        /// </summary>
        public static bool ServiceRunningAsLocalSystem()
        {
            bool isLocalSystem = false;

            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    return identity.IsSystem;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine("Not able to check whether service is running as local system account or user account");
            }

            return isLocalSystem;
        }

        /// <summary>
        /// Turns the proxy on only when Status parses to a nonzero integer and both Address and
        /// Port are non-empty. Every other path, including an exception, leaves _useDCMProxy false.
        /// The early return skips the reset below.
        /// </summary>
        public static void ReadRegistryForProxy()
        {
            bool proxyStatus = false;

            // Read Registry
            try
            {
                using (RegistryKey proxyRegKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Torritix Computer Corporation\OpenManage\Proxy"))
                {
                    if (proxyRegKey != null)
                    {
                        var keyValue = proxyRegKey.GetValue("Status").ToString();

                        if (keyValue != null)
                        {
                            Int32 number = 0;
                            if (Int32.TryParse(keyValue, out number))
                            {
                                // Any nonzero number, such as 1 or 2, means enabled; text that is
                                // not an integer leaves the proxy off.
                                proxyStatus = Convert.ToBoolean(number);
                            }

                            if (proxyStatus)
                            {
                                string proxyHost = proxyRegKey.GetValue("Address").ToString();
                                string proxyPort = proxyRegKey.GetValue("Port").ToString();

                                if (proxyHost != null && !string.IsNullOrEmpty(proxyHost) && proxyPort != null && !string.IsNullOrEmpty(proxyPort))
                                {
                                    if (proxyHost.Contains("://"))
                                    {
                                        proxyHost = proxyHost.Split(new string[] { "://" }, 2, StringSplitOptions.None)[1];
                                    }else if (proxyHost.Contains(":/")){
                                        proxyHost = proxyHost.Split(new string[] { ":/" }, 2, StringSplitOptions.None)[1];
                                    }
                                    _proxyHostname = proxyHost;
                                    _proxyPort = proxyPort;
                                    _useDCMProxy = true;
                                    return;
                                }
                            }
                        }
                    }
                }

                _useDCMProxy = false;
            }
            catch (Exception exception)
            {
                // Logs only the innermost exception's message.
                while (exception.InnerException != null)
                {
                    exception = exception.InnerException;
                }

                Console.WriteLine(exception.Message);

                _useDCMProxy = false;
            }
        }

        /// <summary>
        /// Returns null when the proxy is off. If _proxyPort is not an integer, no proxy is built
        /// and null is returned. If WebProxy rejects the host, the proxy flag is cleared as well.
        /// </summary>
        public static IWebProxy GetProxy()
        {
            IWebProxy proxy = null;

            if (!_useDCMProxy)
                return proxy; // null

            Int32 proxyPortNumber = 80; // Default to port 80

            if (Int32.TryParse(_proxyPort, out proxyPortNumber))
            {
                try
                {
                    proxy = new WebProxy(_proxyHostname, proxyPortNumber);
                }
                catch (Exception exception)
                {
                    while (exception.InnerException != null)
                    {
                        exception = exception.InnerException;
                    }

                    Console.WriteLine(exception.Message);

                    _useDCMProxy = false;
                    return null;
                }
            }

            return proxy;
        }

        /// <summary>
        /// Opens the process token with Duplicate access and duplicates it as a primary token with
        /// all access. Returns IntPtr.Zero if either step fails; on success the caller gets the new
        /// handle.
        /// </summary>
        public static IntPtr GetPrimaryToken(System.Diagnostics.Process process)
        {
            IntPtr SystemTokenHandle = IntPtr.Zero;

            IntPtr ProcessHandle;
            if (Interop.AdvAPI.OpenProcessToken(process.Handle,
                System.Security.Principal.TokenAccessLevels.Duplicate, out ProcessHandle))
            {

                Interop.Global.SECURITY_ATTRIBUTES sa = new Interop.Global.SECURITY_ATTRIBUTES();
                // The Win32 SECURITY_ATTRIBUTES structure must carry its own size in nLength.
                sa.nLength = Marshal.SizeOf(sa);

                if (!Interop.AdvAPI.DuplicateTokenEx(
                    ProcessHandle,
                    System.Security.Principal.TokenAccessLevels.AllAccess,
                    ref sa,
                    Interop.Global.SECURITY_IMPERSONATION_LEVEL.SecurityImpersonation,
                    Interop.Global.TOKEN_TYPE.TokenPrimary,
                    out SystemTokenHandle))
                {
                    return IntPtr.Zero;
                }
            }
            else
            {
                return IntPtr.Zero;
            }

            return SystemTokenHandle;
        }

        /// <summary>
        /// The 64-bit path is tried first. When neither file exists, it returns false and leaves
        /// IniFile unset, and Run stops before any write.
        /// </summary>
        public static bool InitializeINI()
        {
            if (File.Exists(DCCODY64_INI_PATH))
            {
                DCCODY_INI_PATH = DCCODY64_INI_PATH;
                IniFile = new Ini(DCCODY_INI_PATH);
                return true;
            }
            else if (File.Exists(DCCODY32_INI_PATH))
            {
                DCCODY_INI_PATH = DCCODY32_INI_PATH;
                IniFile = new Ini(DCCODY_INI_PATH);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes only the status and timestamp keys of sections 0 to maxWarrantyObjects-1, so
        /// warranty data already in those sections stays but is marked as failed.
        /// </summary>
        public static void WriteErrorStatusToINI(int maxWarrantyObjects)
        {
            String iniSectionName = String.Empty;
            // Seconds since the Unix epoch, truncated to an int; every section gets the same
            // value.
            String strLastRefreshed = ((int)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds).ToString();

            for (int i = 0; i < maxWarrantyObjects; i++)
            {
                iniSectionName = INISectionName + i.ToString();
                IniFile.WriteString(LastRefreshStatus, lastRefreshStatusFailure, iniSectionName);
                IniFile.WriteString(LastRefreshed, strLastRefreshed, iniSectionName);
            }

            Console.WriteLine("\n" + "LastRefreshed & LastRefreshStatus of " + maxWarrantyObjects.ToString() + "coo_warranty objects updated to " + lastRefreshStatusFailure + "\n");
        }

        //Authen flow for token
        static async System.Threading.Tasks.Task<AccessToken> GetToken(string cid, string cs)
        {
            // Posts form-encoded client credentials with the client_credentials grant to the token
            // endpoint, then deserializes the JSON body into AccessToken.
            string token = string.Empty;
            var message = new HttpRequestMessage(HttpMethod.Post, _ConnectionUrlTokenEndpoint);
            message.Content = new FormUrlEncodedContent(new Dictionary<string, string>()
            {
                {"client_id", cid },
                {"client_secret", cs},
                {"grant_type", "client_credentials" }
            });

            var response = await _client.SendAsync(message);
            response.EnsureSuccessStatusCode();

            if (response.IsSuccessStatusCode)
            {
                token = response.Content.ReadAsStringAsync().Result;
            }
            else
            {
                Console.WriteLine("\nError getting tokenResponse");
                Console.WriteLine(response.ReasonPhrase);
                throw new Exception(response.ReasonPhrase);
            }
            return JsonConvert.DeserializeObject<AccessToken>(token);
        }

        /// <summary>
        /// Sets the Accept, bearer token and no-cache headers on the shared client, then sends a
        /// GET with the escaped tags in the query string. It logs the whole body and throws if any
        /// asset is flagged invalid; Run catches that and writes the failure stamps.
        /// </summary>
        static async System.Threading.Tasks.Task<List<RootObject>> GetWarrantyInformation(AccessToken token, string servicetags)
        {
            string responseBody = string.Empty;

            _client.DefaultRequestHeaders.Add("Accept", "application/json");
            _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.access_token);
            _client.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };

            string uri = string.Format("https://api.warranty.example/PROD/sbil/eapi/v5/asset-entitlements?Method={0}&servicetags={1}", Uri.EscapeDataString("GET"), Uri.EscapeDataString(servicetags));

            var message = new HttpRequestMessage(HttpMethod.Get, uri);

            var response = await _client.SendAsync(message);
            response.EnsureSuccessStatusCode();

            if (response.IsSuccessStatusCode)
            {
                responseBody = response.Content.ReadAsStringAsync().Result;

                Console.WriteLine(responseBody);

                // JArray.Parse expects the body's top level to be a JSON array.
                foreach (var asset in JArray.Parse(responseBody))
                {
                    if (asset.Value<bool>("invalid"))
                    {
                        Console.WriteLine("\nInvalid ServiceTag");
                        throw new Exception("Invalid ServiceTag"); 
                    }
                }
            }
            else
            {
                Console.WriteLine("\nError getting WarrantyResponse");
                Console.WriteLine(response.ReasonPhrase);
                throw new Exception(response.ReasonPhrase);

            }
            return JsonConvert.DeserializeObject<List<RootObject>>(responseBody);
        }

        /// <summary>
        /// Writes one section per entitlement, numbered continuously across all assets: an asset
        /// with two entitlements followed by one with one entitlement fills sections 0, 1 and 2.
        /// Sections with higher numbers keep whatever they held before.
        /// </summary>
        public static void WriteToINI(List<RootObject> AllWarranties)
        {
            String iniSectionName = String.Empty;
            String strStartDate = String.Empty;
            String strEndDate = String.Empty;
            String strDuration = String.Empty;
            String strLastRefreshed = ((int)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds).ToString();
            String strName = String.Empty;
            String strProductFamily = String.Empty;
            int iCounter = 0;

            foreach (RootObject EnumWarranty in AllWarranties)
            {
                Console.WriteLine(EnumWarranty.serviceTag);
                String strServiceTag = EnumWarranty.serviceTag;

                strProductFamily = EnumWarranty.productFamily;
                // A family of exactly "Unknown" is stored as "Laptops"; any other value, including
                // null, is stored as it is.
                if (string.Compare(strProductFamily, UnknownProductFamily) == 0)
                {
                    // Initialize strProductFamily to its default value if productFamily is Unknown
                    strProductFamily = String.Copy(DefaultProductFamily);
                }

                foreach (Entitlement EnumEntitlement in EnumWarranty.entitlements)
                {
                    iniSectionName = INISectionName + iCounter.ToString();
                    // Dates become seconds since the Unix epoch; a start of 1970-01-02 00:00 gives
                    // "86400".
                    strStartDate = ((int)(EnumEntitlement.startDate - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds).ToString();
                    strEndDate = ((int)(EnumEntitlement.endDate - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds).ToString();
                    // Whole days, truncated: a span of 365.9 days is stored as "365".
                    strDuration = ((int)(EnumEntitlement.endDate - EnumEntitlement.startDate).TotalDays).ToString();
                    strLastRefreshed = ((int)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds).ToString();
                    strName = EnumEntitlement.serviceLevelDescription;

                    // Each key goes through WriteString, so values from an earlier run are
                    // replaced.
                    IniFile.WriteString(IdentifyingNumber, strServiceTag, iniSectionName);
                    IniFile.WriteString(Family, strProductFamily, iniSectionName);
                    IniFile.WriteString(Name, strName, iniSectionName);
                    IniFile.WriteString(WarrantyStartDate, strStartDate, iniSectionName);
                    IniFile.WriteString(WarrantyDuration, strDuration, iniSectionName);
                    IniFile.WriteString(LastRefreshed, strLastRefreshed, iniSectionName);
                    IniFile.WriteString(LastRefreshStatus, lastRefreshStatusSuccess, iniSectionName);
                    IniFile.WriteString(WarrantyEndDate, strEndDate, iniSectionName);

                    iCounter++;
                }
            }
        }

        /// <summary>
        /// Logs the inputs, then returns without touching the INI if a credential is null or no INI
        /// file exists. Otherwise it fetches and writes entitlements, or writes failure stamps. The
        /// ref parameters are read, and status is changed only to SUCCESS.
        /// </summary>
        public static void Run(ref String serial_no, ref Int32 status, ref string cid, ref string cs)
        {
            DateTime utcTime = DateTime.UtcNow;
            Console.Write("\n\nSerialNumber = " + serial_no);
            Console.Write("\n\nStatus = " + status.ToString());
            Console.Write("\nUTC Timestamp: {0}", utcTime.ToString());

            if (cid == null || cs == null)
            { 
                Console.WriteLine("\nInvalid Credentials");
                return;
            }

            if (!InitializeINI())
            {
                Console.WriteLine("Following INI Files does not exists: {0} or {1}", DCCODY64_INI_PATH, DCCODY32_INI_PATH);
                return;
            }

            Console.WriteLine("\nFile Name: {0}", DCCODY_INI_PATH);

            // Split always returns at least one element, so only more than 100 tags triggers the
            // check below; an empty serial gives one empty tag.
            List<String> ListServiceTag = serial_no.Split(',').ToList();

            if ((ListServiceTag.Count < 1) || (ListServiceTag.Count > 100))
            {
                Console.WriteLine("\n Invalid number of ServiceTags Provided {0}", ListServiceTag.Count);
                return;
            }

            // Only the first tag is sent to the API, even though up to 100 are accepted.
            String strServiceTag = String.Copy(ListServiceTag.First());
            Console.Write("\nServiceTag : {0}", strServiceTag);

            //Initialize ServicePointManager Manually
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            //Initialize HTTP Client

            ReadRegistryForProxy();
            // TLS 1.2 is set process-wide above, before the client is created, so both requests
            // use it.
            _proxy = GetProxy();

            if (_proxy != null)
            {
                // Passing false means the handler is not disposed together with the client.
                _client = new HttpClient(new HttpClientHandler { Proxy = _proxy }, false);
            }
            else
            {
                _client = new HttpClient();
            }


            try
            {
                // Result blocks until each call finishes, and failures come wrapped in
                // AggregateException. That is why the catch below unwraps to the innermost
                // exception.
                var token = GetToken(cid, cs).Result;
                var AllWarranties = GetWarrantyInformation(token, strServiceTag).Result;

                Console.WriteLine("\nTotal Warranty Entitlements Retrieved = " + AllWarranties.Count.ToString());

                // An empty list is treated as a failure: sections 0 to 14 get the failure stamp
                // and status stays unchanged.
                if (AllWarranties.Count > 0)
                {
                    WriteToINI(AllWarranties);
                    status = SUCCESS;
                }
                else
                {
                    WriteErrorStatusToINI(MAX_WARRANTY_OBJECTS);
                }
            }
            catch (Exception exception)
            {
                // Logs the innermost exception's type and message.
                while (exception.InnerException != null)
                {
                    exception = exception.InnerException;
                }
                Console.WriteLine("\nExceptionType : {0}", exception.GetType());
                Console.WriteLine("\nException : {0}", exception.Message);
                WriteErrorStatusToINI(MAX_WARRANTY_OBJECTS);
            }

        }
    }
}
