/*
 * DCMPlatinumProvider maps an SDKConfiguration onto a MessageClientConfiguration and drives a
 * QueueMessageClient kept in a static field, so the most recently built client is the one every
 * instance uses. The constructor obtains the client, subscribes the exception handler and starts
 * its schedule; UpdateProxy repeats those steps with new proxy settings. Synchronous methods call
 * the client directly. Async methods are async void, run inside an impersonation block of the
 * current Windows identity, and trace any exception themselves. Null or empty tags, empty string
 * values and empty lists send nothing.
 */
using System.Threading.Tasks;
using Torritix.Pla.P1.MessageClient;
using Torritix.Pla.P1.MessageClient.Exceptions;
using System.Security.Principal;
using System;
using Quartz;

namespace PlatinumCaller
{
    public class DCMPlatinumProvider
    {
        /// <summary>
        /// Static, so every provider shares it; each constructor call and each UpdateProxy replaces
        /// it.
        /// </summary>
        public static QueueMessageClient Client;

        MessageClientConfiguration ClientConfiguration;

        /// <summary>
        /// ClientExceptionHandler sets it to true for proxy and folder scheduling errors; nothing
        /// in this class sets it back to false.
        /// </summary>
        public static bool SDKThrewException = false;

        public DCMPlatinumProvider(SDKConfiguration config)
        {
            ClientConfiguration = new MessageClientConfiguration
            {
                ApiKey = config.ApiKey,
                WebSvcEndPoint = config.WebSvcEndPoint,
                SecretKey = config.SecretKey,
                ApplicationVersion = config.ApplicationVersion,
                FolderPath = config.FolderPath,
                Timeout = config.Timeout,
            };

            if (config.UserProxy != null)
            {
                // The proxy is wrapped only when one is supplied; otherwise UserProxy is left
                // unset.
                ClientConfiguration.UserProxy = new ProxySettings { Proxy = config.UserProxy };
            }

            try
            {
                // Any exception from this in-memory setting is traced and ignored.
                System.Configuration.ConfigurationManager.AppSettings.Set("DelayedStartInSeconds", "60");
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e);
                System.Diagnostics.Trace.WriteLine(e.StackTrace);
            }

            try
            {
                // If this throws ArgumentException on first construction, Client stays null and
                // ScheduleStart below throws NullReferenceException, which Initialize catches.
                // Later constructions keep the previous client.
                Client = QueueMessageClient.GetInstance(ClientConfiguration, null);
                Client.ExceptionEvent += ClientExceptionHandler;
            }
            catch (ArgumentException ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
            }

            Client.ScheduleStart();
        }

        /// <summary>
        /// The order matters: stop scheduling and clear the current client, set or clear the proxy,
        /// then get a fresh instance, resubscribe the handler and restart scheduling. A null
        /// proxyObj removes the proxy.
        /// </summary>
        public void UpdateProxy(System.Net.IWebProxy proxyObj)
        {
            Client.ScheduleStop();
            Client.Clear();

            if (proxyObj != null)
            {
                ClientConfiguration.UserProxy = new ProxySettings { Proxy = proxyObj };
            }
            else
            {
                ClientConfiguration.UserProxy = null;
            }

            Client = QueueMessageClient.GetInstance(ClientConfiguration, null);
            Client.ExceptionEvent += ClientExceptionHandler;
            Client.ScheduleStart();
        }

        /// <summary>
        /// Exception types are matched exactly with GetType(), so subclasses fall through to the
        /// last branch and are only traced. Folder path errors stop scheduling. Proxy errors, and
        /// job errors wrapping a SchedulerException that wraps a proxy or folder error, set
        /// SDKThrewException.
        /// </summary>
        private void ClientExceptionHandler(object sender, ExceptionReachedEventArgs e)
        {
            if (e.ExceptionDetails.GetType() == typeof(FolderPathException))
            {
                Client.ScheduleStop();
                System.Diagnostics.Trace.WriteLine("Eventing folder path not found.");
            }
            else if (e.ExceptionDetails.GetType() == typeof(ProxySettingException))
            {
                System.Diagnostics.Trace.WriteLine("Proxy Setting Exception");
                SDKThrewException = true;
            }
            else if (e.ExceptionDetails.GetType() == typeof(JobExecutionException))
            {
                // The null-conditional operator sends a JobExecutionException with no inner
                // exception to the trace-only branch.
                if (e.ExceptionDetails.InnerException?.GetType() == typeof(SchedulerException))
                {
                    if (e.ExceptionDetails.InnerException.InnerException?.GetType() == typeof(ProxySettingException) ||
                        e.ExceptionDetails.InnerException.InnerException?.GetType() == typeof(FolderPathException))
                    {
                        SDKThrewException = true;
                        System.Diagnostics.Trace.WriteLine("Scheduler Exception.");
                    }
                    else
                    {
                        System.Diagnostics.Trace.WriteLine(e.ExceptionDetails);
                    }
                }
                else
                {
                    System.Diagnostics.Trace.WriteLine(e.ExceptionDetails);
                }
            }
            else
            {
                System.Diagnostics.Trace.WriteLine(e.ExceptionDetails);
            }
        }

        /// <summary>
        /// Exceptions are traced and swallowed, so the caller never sees a send failure.
        /// </summary>
        public void SendHeartBeatEvent()
        {
            try
            {
                Client.Heartbeat();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.StackTrace);
            }
        }

        /// <summary>
        /// Being async void, the caller cannot await it; this catch is the only place failures are
        /// handled. The impersonation context is undone when the using block ends after the await.
        /// </summary>
        public async void SendHeartBeatEventAsync()
        {
            try
            {
                using (WindowsIdentity.GetCurrent().Impersonate())
                {
                    await Client.HeartbeatAsync().ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.StackTrace);
            }
        }

        public void SendOneTimeEvent()
        {
            try
            {
                Client.OneTimePing();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.StackTrace);
            }
        }

        public async void SendOneTimeEventAsync()
        {
            try
            {
                using (WindowsIdentity.GetCurrent().Impersonate())
                {
                    await Client.OneTimePingAsync().ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.StackTrace);
            }
        }


        public void SendEvent(string EventTag)
        {
            try
            {
                // A null or empty tag sends nothing and raises no error.
                if (!string.IsNullOrEmpty(EventTag))
                {
                    Client.LogEvent(EventTag);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.StackTrace);
            }
        }

        public async void SendEventAsync(string EventTag)
        {
            try
            {
                using (WindowsIdentity.GetCurrent().Impersonate())
                {
                    if (!string.IsNullOrEmpty(EventTag))
                    {
                        await Client.LogEventAsync(EventTag).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.StackTrace);
            }

        }

        public void SendEvent(string EventTag, bool EventValue)
        {
            try
            {
                if (!string.IsNullOrEmpty(EventTag))
                {
                    Client.LogEvent(EventTag, EventValue);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.StackTrace);
            }
        }

        public async void SendEventAsync(string EventTag, bool EventValue)
        {
            try
            {
                using (WindowsIdentity.GetCurrent().Impersonate())
                {
                    if (!string.IsNullOrEmpty(EventTag))
                    {
                        await Client.LogEventAsync(EventTag, EventValue).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.StackTrace);
            }
        }

        public void SendEvent(string EventTag, string EventValue)
        {
            try
            {
                // String events need both a non-empty tag and a non-empty value.
                if (!string.IsNullOrEmpty(EventTag) && !string.IsNullOrEmpty(EventValue))
                {
                    Client.LogEvent(EventTag, EventValue);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.StackTrace);
            }
        }

        public async void SendEventAsync(string EventTag, string EventValue)
        {
            try
            {
                using (WindowsIdentity.GetCurrent().Impersonate())
                {
                    if (!string.IsNullOrEmpty(EventTag) && !string.IsNullOrEmpty(EventValue))
                    {
                        await Client.LogEventAsync(EventTag, EventValue).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.StackTrace);
            }
        }

        public void SendEvent(string EventTag, double EventValue)
        {
            try
            {
                if (!string.IsNullOrEmpty(EventTag))
                {
                    Client.LogEvent(EventTag, EventValue);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.StackTrace);
            }
        }

        public async void SendEventAsync(string EventTag, double EventValue)
        {
            try
            {
                using (WindowsIdentity.GetCurrent().Impersonate())
                {
                    if (!string.IsNullOrEmpty(EventTag))
                    {
                        await Client.LogEventAsync(EventTag, EventValue).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.StackTrace);
            }
        }

        public void SendEvent(string EventTag, System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> EventValue)
        {   
            try
            {
                // A null list makes Count throw inside the try, so the error is only traced.
                if (!string.IsNullOrEmpty(EventTag) && EventValue.Count != 0)
                {
                    Client.LogEvent(EventTag, EventValue);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.StackTrace);
            }
        }

        public async void SendEventAsync(string EventTag, System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> EventValue)
        {   
            try
            {
                using (WindowsIdentity.GetCurrent().Impersonate())
                {
                    if (!string.IsNullOrEmpty(EventTag) && EventValue.Count != 0)
                    {
                        await Client.LogEventAsync(EventTag, EventValue).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.StackTrace);
            }
        }

        /// <summary>
        /// Client is static, so this stops and disposes the client shared by every provider
        /// instance.
        /// </summary>
        public void Dispose()
        {
            Client.ScheduleStop();
            Client.Dispose();
        }
    }
}
