// Stand-in of the Platinum telemetry SDK client (Torritix.Pla.P1.MessageClient), the maker's own and not served
// here: only the members that PlatinumCaller uses. While the client is started, each heartbeat, ping and event is
// appended as one line to the queue file in the configured folder, the queue that the SDK would send to the
// telemetry service; no telemetry server is written.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Torritix.Pla.P1.MessageClient.Exceptions;

namespace Torritix.Pla.P1.MessageClient
{
    public class MessageClientConfiguration
    {
        public string ApiKey { get; set; }
        public string SecretKey { get; set; }
        public string WebSvcEndPoint { get; set; }
        public string ApplicationVersion { get; set; }
        public string FolderPath { get; set; }
        public int Timeout { get; set; }
        public ProxySettings UserProxy { get; set; }
    }

    public class ProxySettings
    {
        public IWebProxy Proxy { get; set; }
    }

    public class ExceptionReachedEventArgs : EventArgs
    {
        public ExceptionReachedEventArgs(Exception exceptionDetails)
        {
            ExceptionDetails = exceptionDetails;
        }

        public Exception ExceptionDetails { get; }
    }

    public class QueueMessageClient : IDisposable
    {
        public const string QueueFileName = "eventqueue.txt";

        private static readonly object Sync = new object();
        private static QueueMessageClient _instance;
        private readonly MessageClientConfiguration _configuration;
        private volatile bool _started;
        private bool _disposed;

        public event EventHandler<ExceptionReachedEventArgs> ExceptionEvent;

        private QueueMessageClient(MessageClientConfiguration configuration)
        {
            _configuration = configuration;
        }

        // The one client; after Clear or Dispose the next call builds a new one from the configuration it is given.
        public static QueueMessageClient GetInstance(MessageClientConfiguration configuration, object logger)
        {
            if (string.IsNullOrEmpty(configuration.ApiKey) || string.IsNullOrEmpty(configuration.SecretKey) || string.IsNullOrEmpty(configuration.WebSvcEndPoint))
                throw new ArgumentException("ApiKey, SecretKey and WebSvcEndPoint must be given");

            lock (Sync)
            {
                return _instance ?? (_instance = new QueueMessageClient(configuration));
            }
        }

        // A disposed client does not start again.
        public void ScheduleStart() => _started = !_disposed;

        public void ScheduleStop() => _started = false;

        public void Clear()
        {
            lock (Sync)
            {
                if (_instance == this)
                    _instance = null;
            }
        }

        public void Dispose()
        {
            _disposed = true;
            ScheduleStop();
            Clear();
        }

        public void Heartbeat() => Queue("HEARTBEAT", null, null);
        public Task HeartbeatAsync() => Task.Run(() => Heartbeat());
        public void OneTimePing() => Queue("ONETIMEPING", null, null);
        public Task OneTimePingAsync() => Task.Run(() => OneTimePing());
        public void LogEvent(string tag) => Queue("EVENT", tag, null);
        public Task LogEventAsync(string tag) => Task.Run(() => LogEvent(tag));
        public void LogEvent(string tag, bool value) => Queue("EVENT", tag, value);
        public Task LogEventAsync(string tag, bool value) => Task.Run(() => LogEvent(tag, value));
        public void LogEvent(string tag, string value) => Queue("EVENT", tag, value);
        public Task LogEventAsync(string tag, string value) => Task.Run(() => LogEvent(tag, value));
        public void LogEvent(string tag, double value) => Queue("EVENT", tag, value);
        public Task LogEventAsync(string tag, double value) => Task.Run(() => LogEvent(tag, value));
        public void LogEvent(string tag, List<KeyValuePair<string, string>> value) => Queue("EVENT", tag, value);
        public Task LogEventAsync(string tag, List<KeyValuePair<string, string>> value) => Task.Run(() => LogEvent(tag, value));

        // One line: UTC time, kind, tag, value, its type, application version, proxy for the end point.
        private void Queue(string kind, string tag, object value)
        {
            if (!_started)
                return;

            if (!Directory.Exists(_configuration.FolderPath))
            {
                ExceptionEvent?.Invoke(this, new ExceptionReachedEventArgs(new FolderPathException("Folder not found: " + _configuration.FolderPath)));
                return;
            }

            var pairs = value as List<KeyValuePair<string, string>>;
            var text = pairs != null ? string.Join(";", pairs.Select(pair => pair.Key + "=" + pair.Value)) : Convert.ToString(value, CultureInfo.InvariantCulture);
            var type = pairs != null ? "List" : value?.GetType().Name;
            var proxy = _configuration.UserProxy?.Proxy?.GetProxy(new Uri(_configuration.WebSvcEndPoint));
            var line = string.Join("\t", DateTime.UtcNow.ToString("o"), kind, tag, text, type, _configuration.ApplicationVersion, proxy?.ToString() ?? "none");

            lock (Sync)
            {
                File.AppendAllText(Path.Combine(_configuration.FolderPath, QueueFileName), line + Environment.NewLine);
            }
        }
    }
}

namespace Torritix.Pla.P1.MessageClient.Exceptions
{
    public class FolderPathException : Exception
    {
        public FolderPathException(string message) : base(message)
        {
        }
    }

    public class ProxySettingException : Exception
    {
        public ProxySettingException(string message) : base(message)
        {
        }
    }
}
