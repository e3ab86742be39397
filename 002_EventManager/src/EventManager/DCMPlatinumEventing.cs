/*
 * Sends telemetry through a DCMPlatinumProvider and keeps per-module files that limit how often
 * the same event is reported. The constructor stores the credentials, proxy and timeout and builds
 * a module folder path under common application data. Every public send method first calls
 * Initialize, which builds the provider once and returns silently if that fails. A SyncAsync value
 * of 1 (SYNC) sends synchronously and any other value sends asynchronously. IsFileTampered and
 * CheckEventIsUniqueToReport both work on each module's eventhistory.txt, whose lines have the
 * form "md5hex-yyyyMMddHHmmss". ConfigSystemInformation reads the registry and WMI to fill the
 * SystemInformation that SendSystemInfoEvent sends.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;


namespace PlatinumCaller
{
    public class DCMPlatinumEventing : IDisposable
    {
        private readonly string _applicationVersion;
        private readonly int _timeout;
        private readonly string _telemetryPath;
        private readonly IWebProxy _proxy;
        /// <summary>
        /// Set to true only after the provider has been built; Initialize sets it back to false on
        /// failure, so the next send retries the whole setup.
        /// </summary>
        private bool _isInitialized;

        private readonly string _platinumAuthorizationString;
        private readonly string _platinumSecretString;
        private DCMPlatinumProvider _dcmPlatinumProvider;
        private SystemInformation _systemInformation;

        /// <summary>
        /// Values for the SyncAsync parameters; only SYNC is tested, so any value other than 1
        /// takes the async path.
        /// </summary>
        private const int ASYNC = 0;
        private const int SYNC = 1;

        public const string ConnectionUrl = "https://tm-sdk.telemetry.example";

        /// <summary>
        /// _telemetryPath is null when the common application data path could not be read, and
        /// Directory.Exists then returns false.
        /// </summary>
        private bool TelemetryDirectoryExists()
        {
            if (!Directory.Exists(_telemetryPath))
                return false;

            return true;
        }

        /// <summary>
        /// Failures are only traced, so Initialize goes on and builds the provider even when the
        /// folder could not be created.
        /// </summary>
        private void CreateTelemetryHoldingDirectory()
        {
            try
            {
                Directory.CreateDirectory(_telemetryPath);
                Trace.WriteLine("Created directory " + _telemetryPath);
            }
            catch
            {
                Trace.WriteLine("Unable to create directory " + _telemetryPath);
            }

        }

        /// <summary>
        /// Any exception from setting DelayedStartInSeconds is traced and ignored, so
        /// initialization continues.
        /// </summary>
        private void ConfigureTelemetryApplicationSettings()
        {
            try
            {
                ConfigurationManager.AppSettings.Set("DelayedStartInSeconds", "60");
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
                Trace.WriteLine(e.StackTrace);
            }
        }

        /// <summary>
        /// Every send method calls this. After the first success, a later call only recreates the
        /// module folder if it is missing. Before that, each call runs the full sequence: app
        /// setting, folder, AppConfig, SDKConfiguration, assembly redirect, and then the provider.
        /// On any exception it disposes a partly built provider and leaves _isInitialized false.
        /// Each retry therefore registers another resolve handler.
        /// </summary>
        public void Initialize()
        {
            if (_isInitialized)
            {
                // if we have already initialized, potentially another program deleted our folder.
                // this re-validation allows the SDK to attempt to create the folder if we know a folder got deleted.
                if (!TelemetryDirectoryExists())
                    CreateTelemetryHoldingDirectory();

                return;
            }  

            try
            {
                ConfigureTelemetryApplicationSettings();

                if (!TelemetryDirectoryExists())
                    CreateTelemetryHoldingDirectory();

                var appConfig = new AppConfig
                {
                    ApiKey = _platinumAuthorizationString,
                    SecretKey = _platinumSecretString,
                    EndUrl = ConnectionUrl,
                };

                var configuration = new SDKConfiguration(appConfig)
                {
                    UserProxy = _proxy,
                    Timeout = _timeout,
                    ApplicationVersion = _applicationVersion,
                    FolderPath = _telemetryPath,
                };

                // Registered before the provider is constructed, so that Newtonsoft.Json loads
                // triggered by that construction already go through the handler.
                RedirectAssemblyBinding("Newtonsoft.Json", new Version("12.0.0.0"), "30ad4fe6b2a6aeed");
   
                _dcmPlatinumProvider = new DCMPlatinumProvider(configuration);

                _isInitialized = true;
                
            }
            catch (Exception)
            {
                Trace.WriteLine("Initialization of Platinum SDK failed");
                _dcmPlatinumProvider?.Dispose();
                _isInitialized = false;
            }

        }

        static void RedirectAssemblyBinding(string shortDLLName, Version targetDLLVersion, string publicKeyToken)
        {
            // Declared before it is assigned, so the lambda can refer to itself when it
            // unsubscribes.
            ResolveEventHandler bindingHandler = null;
            bindingHandler = (sender, args) =>
            {
                AssemblyName requestedAssembly = new AssemblyName(args.Name);

                if (requestedAssembly.Name != shortDLLName)
                    return null;

                Trace.WriteLine($"Redirecting assembly load of {args.Name}," +
                    $"\tloaded by {(args.RequestingAssembly == null ? "(unknown)" : args.RequestingAssembly.FullName)}");

                // Get the Assembly that failed to bind to the newer DLL version. 
                Assembly badAssembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == requestedAssembly.Name);
                if (badAssembly != null)
                    return badAssembly;

                // Switch to the right version of the DLL
                requestedAssembly.Version = targetDLLVersion;
                // Parsing a dummy name carrying the token turns the hex token string into the byte
                // array that SetPublicKeyToken needs.
                requestedAssembly.SetPublicKeyToken(new AssemblyName("x, PublicKeyToken=" + publicKeyToken).GetPublicKeyToken());
                requestedAssembly.CultureInfo = System.Globalization.CultureInfo.InvariantCulture;

                // The handler unsubscribes before loading, so if this Assembly.Load itself fails
                // to bind it cannot re-enter the handler. Requests met by an already loaded copy
                // keep it subscribed.
                AppDomain.CurrentDomain.AssemblyResolve -= bindingHandler;

                return Assembly.Load(requestedAssembly);
            };

            AppDomain.CurrentDomain.AssemblyResolve += bindingHandler;
        }

        /// <summary>
        /// RegistryFileHashValue holds comma-separated lowercase hex SHA-256 hashes in the order
        /// omacim, datamanager, eventmanager. The method returns false (not tampered) when the
        /// module's file is missing and its expected hash is empty, or when the file's hash equals
        /// the expected one. Every other case returns true. For an unknown pathfolder, filepath
        /// stays empty, File.Exists is false, and the result is false only if the whole original
        /// string is null or empty.
        /// </summary>
        public bool IsFileTampered(string RegistryFileHashValue, string pathfolder)
        {
            bool returnValue = true; //Default value as true. At the end of method it checks if default is true else skips everything and returns true
            var commonFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var filepath = string.Empty;
            //Splitting by comma to get 3 unique Hash values for different SDK folders
            string[] hashFiles = (RegistryFileHashValue ?? string.Empty).Split(',');
            //Getting unique hash value for each file and storing it in different variables; a missing one stays empty
            string sdkFileHash = hashFiles[0];
            // Missing positions become empty; for example "a,b" leaves the eventmanager hash
            // empty, so that module is expected to have no file.
            string sdkdataFileHash = hashFiles.Length > 1 ? hashFiles[1] : string.Empty;
            string sdkeventFileHash = hashFiles.Length > 2 ? hashFiles[2] : string.Empty;

            switch (pathfolder)
            {
                case "omacim":
                    filepath = commonFolderPath + "\\torritix\\Command Monitor\\Telemetry\\omacim\\eventhistory.txt";
                    // The parameter is reused to hold the single expected hash for the selected
                    // module.
                    RegistryFileHashValue = sdkFileHash;

                    break;
                case "datamanager":
                    filepath = commonFolderPath + "\\torritix\\Command Monitor\\Telemetry\\datamanager\\eventhistory.txt";
                    RegistryFileHashValue = sdkdataFileHash;

                    break;

                case "eventmanager":
                    filepath = commonFolderPath + "\\torritix\\Command Monitor\\Telemetry\\eventmanager\\eventhistory.txt";
                    RegistryFileHashValue = sdkeventFileHash;

                    break;
            }
            //If the file doesn't exists then the value stored in registry should be null or empty
            if (!File.Exists(filepath))
            {
                // A missing file with a non-empty expected hash leaves returnValue true.
                if (string.IsNullOrEmpty(RegistryFileHashValue))
                {
                    returnValue = false;
                }
            }
            else
            {
                var contentsToSha256 = string.Empty;
                // If opening or hashing fails, contentsToSha256 stays empty, and the file then
                // counts as untampered only if the expected hash is also empty.
                try
                {
                    //Creates a unique hash value for the file content
                    var sha256 = SHA256.Create();
                    var filestream = File.OpenRead(filepath);
                    var value = sha256.ComputeHash(filestream);
                    filestream.Close();
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < value.Length; i++)
                    {
                        sb.Append(value[i].ToString("x2"));
                    }
                    // Each byte gives two lowercase hex digits (64 characters in all), and the
                    // comparison that follows is ordinal and case-sensitive, so an uppercase
                    // stored hash never matches.
                    contentsToSha256 = sb.ToString();
                }
                catch (Exception)
                {
                }
                //If the value stored in registry is not equal to the calculated hash value, then the file is tampered
                if (RegistryFileHashValue.Equals(contentsToSha256))
                {
                    returnValue = false;
                }
            }
            return returnValue; //Method returns false if the file is not tampered else returns true
        }

        /// <summary>
        /// Returns true, and records the event, when valueToHash has not been reported for this
        /// module within the last 86400 seconds and the module's list is below its cap. The caps
        /// are 70 for omacim, 20 for datamanager and 10 for eventmanager. The first call creates
        /// the file and returns true. Later calls prune expired lines, then look for the hash.
        /// Unknown modules and any read or parse failure return false.
        /// </summary>
        public bool CheckEventIsUniqueToReport(string valueToHash, string pathfolder)
        {
            // pathfolder : Contains the module name
            //returned as false from here to prevent sending events for multiple number of times
            var returnValue = false;
            //MD5 hashing to store any type of events in specific format

            var inputBytes = System.Text.Encoding.UTF8.GetBytes(valueToHash);
            var hash = new MD5CryptoServiceProvider();
            var hashBytes = hash.ComputeHash(inputBytes);
            var sb = new System.Text.StringBuilder();
            for (var i = 0; i < hashBytes.Length; ++i)
                sb.Append(hashBytes[i].ToString("x2"));
            // 16 MD5 bytes give 32 hex characters with no '-', so splitting a stored line on '-'
            // puts the hash at index 0.
            var hashValue = sb.ToString();
            //Path where telemetry folder and its sub directories will be created
            var commonFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var telemetryFolderPath = commonFolderPath + "\\torritix\\Command Monitor\\Telemetry";
            var telemetrySubFolderPath = string.Empty;
            //This file stores the hashed values and timestamps of events to know the uniqueness 
            var filepath = string.Empty;
            switch (pathfolder)
            {
                case "omacim":
                    telemetrySubFolderPath = telemetryFolderPath + "\\" + pathfolder;
                    filepath = commonFolderPath + "\\torritix\\Command Monitor\\Telemetry\\omacim\\eventhistory.txt";
                    break;
                case "eventmanager":
                    telemetrySubFolderPath = telemetryFolderPath + "\\" + pathfolder;
                    filepath = commonFolderPath + "\\torritix\\Command Monitor\\Telemetry\\eventmanager\\eventhistory.txt";
                    break;
                case "datamanager":
                    telemetrySubFolderPath = telemetryFolderPath + "\\" + pathfolder;
                    filepath = commonFolderPath + "\\torritix\\Command Monitor\\Telemetry\\datamanager\\eventhistory.txt";
                    break;
            }
            // An empty filepath means pathfolder matched no module; the method then skips all disk
            // work and returns false.
            if (!string.IsNullOrEmpty(filepath))
            {
                // Creation failures are only traced; a later File.Create or read then throws, and
                // its catch makes the result false.
                if (!Directory.Exists(telemetryFolderPath))
                {
                    try
                    {
                        Directory.CreateDirectory(telemetryFolderPath);
                        Trace.WriteLine("Created directory " + telemetryFolderPath);
                    }
                    catch
                    {
                        Trace.WriteLine("Unable to create directory " + telemetryFolderPath);
                    }
                }

                if (!string.IsNullOrEmpty(telemetrySubFolderPath))
                {
                    if (!Directory.Exists(telemetrySubFolderPath))
                    {
                        try
                        {
                            Directory.CreateDirectory(telemetrySubFolderPath);
                            Trace.WriteLine("Created directory " + telemetrySubFolderPath);
                        }
                        catch
                        {
                            Trace.WriteLine("Unable to create directory " + telemetrySubFolderPath);
                        }
                    }
                }

                // A new file means nothing has been recorded yet, so the event counts as unique
                // and is appended at the end.
                if (!File.Exists(filepath))
                {

                    try
                    {
                        var txtFile = File.Create(filepath);
                        returnValue = true;
                        txtFile.Close();
                    }
                    catch (Exception)
                    {
                        returnValue = false;
                    }

                }
                else
                {
                    //Hashed the Unique Value that is to be checked 
                    try
                    {
                        var fileValue = File.ReadAllLines(filepath);
                        if (fileValue.Length != 0)
                        {
                            //Checks the timestamp of the every line if it is older than a day then removes the line
                            foreach (var line in fileValue)
                            {
                                // A line without '-' makes index 1 throw, and a timestamp that
                                // does not match the format makes ParseExact throw. Either one
                                // jumps to the catch, returning false without rewriting the file.
                                var hashedValue = line.Split('-')[0];
                                // The timestamp was written from UtcNow, so it is compared with
                                // UtcNow; an entry 86400 seconds (24 hours) old or older is
                                // dropped.
                                var unixTimeStamp = DateTime.ParseExact(line.Split('-')[1], "yyyyMMddHHmmss", null);
                                if (DateTime.UtcNow.Subtract(unixTimeStamp).TotalSeconds >= 86400)
                                {
                                    // The foreach keeps walking the array it started with while
                                    // fileValue is replaced; IndexOf searches the current array,
                                    // so each stale line is removed at its first position there.
                                    int index = Array.IndexOf(fileValue, line);
                                    fileValue = fileValue.Where((val, idx) => idx != index).ToArray();
                                }
                            }

                            // The file is rewritten even when nothing expired.
                            File.WriteAllLines(filepath, fileValue);

                        }

                        //Number of enums of every module decides the length of eventhistory.txt file
                        if (fileValue.Length == 0)
                        {
                            // All entries expired or the file was empty, so any event is unique.
                            returnValue = true;
                        }

                        else if (pathfolder.Equals("omacim") &&
                                fileValue.Length < 70)
                        {
                            // The loop sets true only on reaching the last line without a match.
                            // For example, with 3 lines and no match, index reaches 3 on the third
                            // line and returns true. A match breaks out with false.
                            var index = 0;
                            foreach (var line in fileValue)
                            {
                                index++;
                                var hashedValue = line.Split('-')[0];
                                if (hashedValue.Equals(hashValue))
                                {
                                    returnValue = false;
                                    break;
                                }
                                if (index == fileValue.Length)
                                {
                                    returnValue = true;
                                }
                            }
                        }

                        else if (pathfolder.Equals("datamanager") &&
                                fileValue.Length < 20)
                        {
                            var index = 0;
                            foreach (var line in fileValue)
                            {
                                index++;
                                var hashedValue = line.Split('-')[0];
                                if (hashedValue.Equals(hashValue))
                                {
                                    returnValue = false;
                                    break;
                                }
                                if (index == fileValue.Length)
                                {
                                    returnValue = true;
                                }
                            }
                        }

                        else if (pathfolder.Equals("eventmanager") &&
                                fileValue.Length < 10)
                        {
                            var index = 0;
                            foreach (var line in fileValue)
                            {
                                index++;
                                var hashedValue = line.Split('-')[0];
                                if (hashedValue.Equals(hashValue))
                                {
                                    returnValue = false;
                                    break;
                                }
                                if (index == fileValue.Length)
                                {
                                    returnValue = true;
                                }
                            }
                        }

                        else
                        {
                            // The module's list is at or above its cap, so even unseen events are
                            // suppressed until old entries expire.
                            returnValue = false;
                        }
                    }
                    catch (Exception)
                    {
                        returnValue = false;
                    }

                }

                // The appended line uses the same hash-timestamp format parsed above. If the
                // append fails the result becomes false, so the event is not reported as unique
                // without being recorded.
                if (returnValue)
                {
                    try
                    {
                        File.AppendAllText(filepath, hashValue + "-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + Environment.NewLine);
                    }
                    catch (Exception)
                    {
                        returnValue = false;
                    }
                }
                return returnValue;
            }
            returnValue = false;
            return returnValue;
        }

        // This logic pulled out in order to instantiate DCMPlatinumProvider only once,
        // only change Proxy configuration based on user app requirement.
        public void UpdateProxySettings(IWebProxy proxyObj)
        {
            // Does nothing until Initialize has built a provider; _proxy is readonly, so a later
            // Initialize retry still uses the constructor's proxy.
            if (_dcmPlatinumProvider != null)
            {
                _dcmPlatinumProvider.UpdateProxy(proxyObj);
            }
        }

        /// <summary>
        /// Only stores settings; the provider is built lazily by Initialize. telemetryFolder
        /// becomes the last path part, for example "eventmanager" gives ...\Telemetry\eventmanager.
        /// If the common data path is empty or its lookup throws, _telemetryPath stays null, and
        /// the CreateDirectory exception in Initialize is caught and traced.
        /// </summary>
        public DCMPlatinumEventing(string applicationVersion, 
                                    string apiKey, 
                                    string secKey, 
                                    IWebProxy proxy, 
                                    string telemetryFolder, 
                                    int timeout = 60)
        {
            _applicationVersion = applicationVersion;
            _platinumAuthorizationString = apiKey;
            _platinumSecretString = secKey;
            _timeout = timeout;
            _proxy = proxy;
            // A process-wide AppContext switch; setting it to false lets network connections use
            // the operating system's default TLS versions.
            AppContext.SetSwitch("Switch.System.Net.DontEnableSystemDefaultTlsVersions", false);

            string foldPath = string.Empty;
            try
            {
                foldPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            }
            catch
            {
                Trace.WriteLine("Failed to get Program Data directory Path");
            }

            if (!string.IsNullOrEmpty(foldPath))
                _telemetryPath = foldPath + "\\torritix\\Command Monitor\\Telemetry\\" + telemetryFolder;
        }

        /// <summary>
        /// System information is gathered on every call, before SendEvent runs Initialize, so the
        /// registry and WMI reads happen even if the provider cannot be built.
        /// </summary>
        public void SendSystemInfoEvent()
        {
            string eventTag = "SYSTEM_INFORMATION";
            ConfigSystemInformation();
            var eventSystemInfo = _systemInformation.GetInfoList();

            SendEvent(eventTag, eventSystemInfo, ASYNC);
        }

        // -- HBEvent
        public void HBEvent(int SyncAsync)
        {
            // Initialization runs first, so the first call of any send method builds the provider
            // and later calls recheck the folder.
            Initialize();

            // Return if DCMPlatinumProvider is not created.
            if (!_isInitialized || _dcmPlatinumProvider == null)
            {
                return;
            }
            // Only exactly 1 selects the blocking call.
            if (SyncAsync == SYNC)
            {
                _dcmPlatinumProvider.SendHeartBeatEvent();
            }
            else
            {
                _dcmPlatinumProvider.SendHeartBeatEventAsync();
            }

        }

        // -- SendEvent - one time ping
        public void SendEvent(int SyncAsync)
        {
            // Sends the provider's one-time ping rather than a tagged event.
            Initialize();

            // Return if DCMPlatinumProvider is not created.
            if (!_isInitialized || _dcmPlatinumProvider == null)
            {
                return;
            }
            if (SyncAsync == SYNC)
            {
                _dcmPlatinumProvider.SendOneTimeEvent();
            }
            else
            {
                _dcmPlatinumProvider.SendOneTimeEventAsync();
            }

        }

        /// <summary>
        /// Tag-only event; the provider skips null or empty tags.
        /// </summary>
        public void SendEvent(string EventTag, int SyncAsync)
        {
            Initialize();

            // Return if DCMPlatinumProvider is not created.
            if (!_isInitialized || _dcmPlatinumProvider == null) return;
            if (SyncAsync == SYNC)
            {
                _dcmPlatinumProvider.SendEvent(EventTag);
            }
            else
            {
                _dcmPlatinumProvider.SendEventAsync(EventTag);
            }
        }

        // -- SendEvent - for Boolean
        public void SendEvent(string EventTag, bool EventValue, int SyncAsync)
        {
            // Boolean-valued event; same initialize-then-dispatch pattern as the other overloads.
            Initialize();

            // Return if DCMPlatinumProvider is not created.
            if (!_isInitialized || _dcmPlatinumProvider == null) return;
            if (SyncAsync == SYNC)
            {
                _dcmPlatinumProvider.SendEvent(EventTag, EventValue);
            }
            else
            {
                _dcmPlatinumProvider.SendEventAsync(EventTag, EventValue);
            }

        }

        //-- SendEvent - for String
        public void SendEvent(string EventTag, string EventValue, int SyncAsync)
        {
            // The provider sends a string event only when both tag and value are non-empty.
            Initialize();

            // Return if DCMPlatinumProvider is not created.
            if (!_isInitialized || _dcmPlatinumProvider == null)
            {
                return;
            }
            if (SyncAsync == SYNC)
            {
                _dcmPlatinumProvider.SendEvent(EventTag, EventValue);
            }
            else
            {
                _dcmPlatinumProvider.SendEventAsync(EventTag, EventValue);
            }
        }

        //-- SendEvent - for Double
        public void SendEvent(string EventTag, double EventValue, int SyncAsync)
        {
            Initialize();

            // Return if DCMPlatinumProvider is not created.
            if (!_isInitialized || _dcmPlatinumProvider == null)
            {
                return;
            }
            if (SyncAsync == SYNC)
            {
                _dcmPlatinumProvider.SendEvent(EventTag, EventValue);
            }
            else
            {
                _dcmPlatinumProvider.SendEventAsync(EventTag, EventValue);
            }
        }

        //-- SendEvent - KVP for System Information only
        public void SendEvent(string EventTag, List<KeyValuePair<string, string>> EventValue, int SyncAsync)
        {
            // Used by SendSystemInfoEvent; the provider requires a non-empty list.
            Initialize();

            // Return if DCMPlatinumProvider is not created.
            if (!_isInitialized || _dcmPlatinumProvider == null)
            {
                return;
            }
            if (SyncAsync == SYNC)
            {
                _dcmPlatinumProvider.SendEvent(EventTag, EventValue);
            }
            else
            {
                _dcmPlatinumProvider.SendEventAsync(EventTag, EventValue);
            }
        }


        /// <summary>
        /// Each value is read in its own try, so one failure leaves only that value empty and the
        /// rest are still collected. A missing registry value makes GetValue return null, and
        /// ToString then throws into that block's catch.
        /// </summary>
        internal void ConfigSystemInformation()
        {
            var osName = string.Empty;
            var osArch = string.Empty;
            var sysBus = string.Empty;
            var processorMfg = string.Empty;
            var biosVersion = string.Empty;
            var smbiosVersion = string.Empty;
            var biosMode = string.Empty;

            RegistryKey localKey = Registry.LocalMachine;
            RegistryKey registryKey = null;
            string regPath = string.Empty;

            try
            {
                //Get the OSName and OSArch
                bool isOS64 = Environment.Is64BitOperatingSystem;
                osArch = isOS64 ? "64-bit" : "32-bit";
                // A 32-bit OS reads the native key; a 64-bit OS reads the Wow6432Node view of the
                // same key.
                if (!isOS64)
                {
                    regPath = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion";
                }
                else
                {
                    regPath = "SOFTWARE\\Wow6432Node\\Microsoft\\Windows NT\\CurrentVersion";
                }
                registryKey = localKey.OpenSubKey(regPath);
                if (registryKey != null)
                {
                    osName = "Microsoft " + registryKey.GetValue("ProductName").ToString();
                }
            }
            catch (Exception)
            {
                Trace.WriteLine("Failed to get Operating System Related Information");
            }
            try
            {
                // Get the System Bus 
                regPath = "SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Environment";
                registryKey = localKey.OpenSubKey(regPath);
                if (registryKey != null)
                {
                    // Reads the system environment value PROCESSOR_ARCHITECTURE, for example
                    // "AMD64".
                    sysBus = registryKey.GetValue("PROCESSOR_ARCHITECTURE").ToString();
                }
            }
            catch (Exception)
            {
                Trace.WriteLine("Failed to get Processor Architecture Information");
            }
            try
            {
                // Get the Processor Manufacturer 
                regPath = "HARDWARE\\DESCRIPTION\\System\\CentralProcessor\\0";
                registryKey = localKey.OpenSubKey(regPath);
                if (registryKey != null)
                {
                    // Only processor 0 is read; its VendorIdentifier is, for example,
                    // "GenuineIntel".
                    processorMfg = registryKey.GetValue("VendorIdentifier").ToString();
                }
            }
            catch (Exception)
            {
                Trace.WriteLine("Failed to get Processor Vendor Information");
            }
            try
            {
                //Get the Bios Version and SMBios version
                var wmiObj = new ManagementClass("Win32_Bios");

                // The loop stops at the first BIOS instance with both values filled. Major 3 and
                // minor 2 give "3.2". A null property value throws and keeps whatever was already
                // assigned.
                foreach (var obj in wmiObj.GetInstances())
                {
                    biosVersion = obj.Properties["SMBIOSBIOSVersion"].Value.ToString();
                    smbiosVersion = obj.Properties["SMBIOSMajorVersion"].Value.ToString() + "." +
                                    obj.Properties["SMBIOSMinorVersion"].Value.ToString();

                    if (!string.IsNullOrEmpty(biosVersion) && !string.IsNullOrEmpty(smbiosVersion))
                        break;
                }
            }
            catch (Exception)
            {
                Trace.WriteLine("Failed to get BIOS Information");
            }

            //Determine the BootMode as  Legacy or UEFI
            try
            {
                regPath = "SYSTEM\\CurrentControlSet\\Control\\SecureBoot\\State";
                registryKey = localKey.OpenSubKey(regPath);
                // The presence of the SecureBoot\State key is taken as UEFI and its absence as
                // Legacy.
                if (registryKey == null)
                {
                    biosMode = "Legacy";
                }
                else
                {
                    biosMode = "UEFI";
                }
            }
            catch (Exception)
            {
                Trace.WriteLine("Failed to get Bood Mode Information");
            }

            // Always replaces _systemInformation, with empty strings for anything that could not
            // be read.
            _systemInformation = new SystemInformation
            {
                OSName = osName,
                OSArchitecture = osArch,
                SystemBus = sysBus,
                ProcessorMfg = processorMfg,
                BiosVersion = biosVersion,
                SmbiosVersion = smbiosVersion,
                BiosMode = biosMode
            };
        }

        /// <summary>
        /// Does nothing if Initialize never built a provider.
        /// </summary>
        public void Dispose()
        {
            _dcmPlatinumProvider?.Dispose();
        }

    }

    /// <summary>
    /// Carries credentials and endpoint into SDKConfiguration's constructor.
    /// </summary>
    public class AppConfig
    {
        public string ApiKey { get; set; }
        public string SecretKey { get; set; }
        public string EndUrl { get; set; }
    }

    /// <summary>
    /// Credentials and endpoint are copied once and are read-only; the remaining settings are set
    /// by object initializers in Initialize, and a null config throws when the constructor reads
    /// it.
    /// </summary>
    public class SDKConfiguration
    {
        public SDKConfiguration(AppConfig config)
        {
            ApiKey = config.ApiKey;
            SecretKey = config.SecretKey;
            WebSvcEndPoint = config.EndUrl;
        }

        public string ApiKey { get; }
        public string SecretKey { get; }
        public string WebSvcEndPoint { get; }

        public string ApplicationVersion { get; set; }
        public string FolderPath { get; set; }
        public int Timeout { get; set; }
        public IWebProxy UserProxy { get; set; }
    }
}
