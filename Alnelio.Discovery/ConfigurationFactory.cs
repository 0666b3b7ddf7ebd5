/*
 * Reads typed application settings with fallbacks, and keeps them current by watching the
 * executable's config file. StartConfigWatcher must run first. It caches the IgnoreSSLErrors flag,
 * starts a file watcher whose handler refreshes appSettings and re-reads that flag, installs the
 * certificate callback, and sets process-wide ServicePointManager options. The properties look up
 * AppSettings on every access, so they see values refreshed by the watcher.
 */
namespace Alnelio.Discovery
{
    using System;
    using System.Configuration;
    using System.IO;
    using System.Net;
    using System.Security.Cryptography.X509Certificates;
    using System.Net.Security;
    using System.Threading;

    internal static class ConfigurationFactory
    {
        /// <summary>
        /// Each key goes through string.Format with a null argument, so a key without placeholders
        /// is used unchanged.
        /// </summary>
        private const string _appSettingsSectionName = "appSettings";
        private const string _rcWsAddressKey = "RcWsAddress";
        private const string _ignoreSslErrorsKey = "IgnoreSSLErrors";

        private const string _rcPingTimeKey = "RcPingTime";
        private const string _rcCodeKey = "RcCode";

        private const string _wmiConnectionTimeoutKey = "WmiConnectionTimeout";
        private const string _wmiCommandTimeoutKey = "WmiCommandTimeout";
        private const string _pingTimeoutKey = "PingTimeout";

        private const string _webSocketWaitKey = "WebSocketWait";
        private const string _maxThreadsKey = "MaxThreads";
        
        private const string _debugUdpPortKey = "DebugUdpPort";
        private const string _udpLogResultsKey = "UdpLogResults";

        /// <summary>
        /// A non-null watcher marks that setup has run. _lastWriteTime holds the last write time
        /// already handled.
        /// </summary>
        private static FileSystemWatcher _fileWatcher = null;
        private static DateTime _lastWriteTime = DateTime.MinValue;
        private static Boolean _ignoreSslErrors = false;

        public static void StartConfigWatcher()
        {
            // Only the first call does setup; later calls return with no effect.
            if (_fileWatcher == null)
            {
                // open the configuration outside of the watcher callback to avoid deadlocks
                Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                // The flag is loaded before the certificate callback is installed below, so the
                // callback never reads it unset.
                _ignoreSslErrors = BoolConfigKey(_ignoreSslErrorsKey, null, false);

                // create the watcher
                _fileWatcher = new FileSystemWatcher();
                // The watcher covers the config file's folder but filters to that one file name,
                // and reacts only to last-write changes.
                _fileWatcher.Path = Path.GetDirectoryName(config.FilePath);
                _fileWatcher.Filter = Path.GetFileName(config.FilePath);
                _fileWatcher.NotifyFilter = NotifyFilters.LastWrite;
                _fileWatcher.Changed += new FileSystemEventHandler(OnChange);
                _fileWatcher.EnableRaisingEvents = true;

                // allows us to accept ssl certs that don't pass validation checks
                ServicePointManager.ServerCertificateValidationCallback = RemoteCertificateValidationCallback;


                // Enable all SecurityProtocol types because the default Windows set doesn't work on all versions.
                // This was only added for the wss:// connection, but the cloud API could also use the same set
                ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
                // SecurityProtocol starts at SystemDefault (zero), then Tls, Tls11 and Tls12 are
                // OR'd in, giving Tls|Tls11|Tls12. Every other member the runtime defines is
                // skipped.
                foreach (SecurityProtocolType protocol in Enum.GetValues(typeof(SecurityProtocolType)))
                {
                    switch (protocol)
                    {
                        case SecurityProtocolType.Tls:
                        case SecurityProtocolType.Tls11:
                        case SecurityProtocolType.Tls12:
                            {
                                ServicePointManager.SecurityProtocol |= protocol;
                                break;
                            }
                        default://do nothing
                            break;
                    }
                }


                // and hardcode some server point manager settings that differ between .net 3.5 and 4.5

                ServicePointManager.DefaultConnectionLimit = 100;

                {
                    int workerThreads;
                    int completionPortThreads;

                    ThreadPool.GetMaxThreads(out workerThreads, out completionPortThreads);
                    ThreadPool.GetAvailableThreads(out workerThreads, out completionPortThreads);
                }


            }
        }

        /// <summary>
        /// Set as the process-wide ServicePointManager callback, so it decides for every such TLS
        /// connection. A certificate with no policy errors passes. Any other passes only when
        /// IgnoreSSLErrors parsed as true; a missing or unparsable value counts as false.
        /// </summary>
        public static bool RemoteCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None)
                return true;

            if (_ignoreSslErrors)
                return true;

            return false;
        }

        private static void OnChange(object source, FileSystemEventArgs e)
        {
            try
            {
                // Saving a file can raise several Changed events. Only the first one carrying a
                // new write time refreshes, and the others compare equal and do nothing.
                DateTime writeTime = File.GetLastWriteTime(e.FullPath);
                if (_lastWriteTime != writeTime)
                {
                    // Dropping the cached section makes the next AppSettings read reload it from
                    // disk. The SSL flag is then re-read from the fresh values.
                    ConfigurationManager.RefreshSection(_appSettingsSectionName);
                    _lastWriteTime = writeTime;

                    _ignoreSslErrors = BoolConfigKey(_ignoreSslErrorsKey, null, false);
                }
            }
            catch { }
        }

        /// <summary>
        /// Nothing here is cached. For example, RcPingTime returns 60 when the key is missing or
        /// holds "abc".
        /// </summary>
        public static string RcWsAddress { get { return StringConfigKey(_rcWsAddressKey, null, ""); } }

        public static string RcCode { get { return StringConfigKey(_rcCodeKey, null, ""); } }
        public static int RcPingTime { get { return IntConfigKey(_rcPingTimeKey, null, 60); } }

        public static int WebSocketWait { get { return IntConfigKey(_webSocketWaitKey, null, 30); } } // seconds

        public static int WmiConnectionTimeout { get { return IntConfigKey(_wmiConnectionTimeoutKey, null, 30); } } // seconds
        public static int WmiCommandTimeout { get { return IntConfigKey(_wmiCommandTimeoutKey, null, 10); } } // seconds
        public static int PingTimeout { get { return IntConfigKey(_pingTimeoutKey, null, 10); } } // seconds
        public static int MaxThreads { get { return IntConfigKey(_maxThreadsKey, null, 64); } } // threads

        public static int DebugUdpPort { get { return IntConfigKey(_debugUdpPortKey, null, 0); } }
        public static bool UdpLogResults { get { return BoolConfigKey(_udpLogResultsKey, null, false); } }

        private static string StringConfigKey(string key, object param, string defaultValue)
        {
            try
            {
                // A missing key returns defaultValue. Any exception, such as a format error from
                // braces in the key, also yields the default.
                return ConfigurationManager.AppSettings[string.Format(key, param)] ?? defaultValue;
            }
            catch { return defaultValue; }
        }
        private static bool BoolConfigKey(string key, object param, bool defaultValue)
        {
            try
            {
                // The inner lookup defaults to null, so a missing key makes Boolean.Parse throw
                // and the catch returns defaultValue. Only "true" or "false" parse, ignoring case
                // and surrounding spaces; "1" or "yes" give the default.
                return Boolean.Parse(StringConfigKey(key, param, null));
            }
            catch { return defaultValue; }
        }
        private static int IntConfigKey(string key, object param, int defaultValue)
        {
            try
            {
                // Missing, non-numeric or out-of-range text such as "12.5" falls back to
                // defaultValue. Negative numbers parse and are returned as-is.
                return Int32.Parse(StringConfigKey(key, param, null));
            }
            catch { return defaultValue; }
        }
    }
}
