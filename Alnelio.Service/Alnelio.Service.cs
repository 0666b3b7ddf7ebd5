/*
 * Installs and runs a Windows service that hosts a discovery assembly loaded at run time. The
 * Installer registers the service under LocalSystem with automatic start. During install it
 * resolves a remote-collector WebSocket endpoint and a one-time code from installer parameters or
 * the registry, and may exchange the code for an RC_CODE value over the socket. It then writes
 * both values to the registry and to the executable's appSettings before starting the service. At
 * run time Service loads the discovery DLL's bytes, calls Init, Stop and Start on it by
 * reflection, keeps a backup of a build that started, and restarts itself through the command
 * shell when the watched DLL is rewritten.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.WebSockets;
using System.Reflection;
using System.ServiceProcess;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Xml;
using Microsoft.Win32;
using WebSocketSharp;
using WebSocketSharp.Net;

namespace Alnelio.Service
{
    /// <summary>
    /// RunInstaller(true) lets installer hosts such as installutil find this class and run its
    /// install and uninstall pipeline.
    /// </summary>
    [RunInstaller(true)]
    public class Installer : System.Configuration.Install.Installer
    {
        /// <summary>
        /// Set only in Install, so the OnBefore/OnAfter install hooks act only during a real
        /// install; OnBeforeUninstall stops the service only while this is false.
        /// </summary>
        bool _install;

        #region Designer generated code

        System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller;
        System.ServiceProcess.ServiceInstaller serviceInstaller;

        System.ComponentModel.IContainer components;

        public Installer()
        {
            LogMessage("Before Installer");
            InitializeComponent();
            LogMessage("After Installer");
        }

        /// <summary>
        /// Seconds to wait for the WebSocket connect; multiplied by 1000 for Task.Wait, so 60 gives
        /// a 60000 ms limit.
        /// </summary>
        int WebSocketWait = 60; // Increase this if having connecivity issues
        /// <summary>
        /// The flag is set before base.Install because the base pipeline raises OnBeforeInstall and
        /// OnAfterInstall, which read it.
        /// </summary>
        public override void Install(IDictionary stateSaver)
        {
            LogMessage("Before Install");
            _install = true;
            base.Install(stateSaver);
            LogMessage("After Install");
        }

        /// <summary>
        /// Stop failures are logged but not rethrown, so uninstall carries on even if the service
        /// cannot be stopped.
        /// </summary>
        protected override void OnBeforeUninstall(IDictionary savedState)
        {
            LogMessage("Before OnBeforeUninstall");
            try
            {
                if (!_install)
                {
                    LogMessage("Stopping Service");
                    ServiceController sc = new ServiceController(serviceInstaller.ServiceName);
                    if (sc.Status != ServiceControllerStatus.Stopped)
                    {
                        LogMessage("wait for stopped Service");
                        sc.Stop();
                        // WaitForStatus is called without a timeout, so uninstall blocks here
                        // until the service reports Stopped.
                        sc.WaitForStatus(ServiceControllerStatus.Stopped);
                    }
                    LogMessage("Stopped Service");
                }
            }
            catch (Exception excp)
            {
                ExceptionMessage(excp, "Exception OnBeforeUninstall");
            }
            base.OnBeforeUninstall(savedState);
            LogMessage("Before OnBeforeUninstall");
        }

        /// <summary>
        /// Runs after the base installers have registered the service, so the name is known to the
        /// service control manager; a start failure is rethrown and fails the install.
        /// </summary>
        protected override void OnAfterInstall(System.Collections.IDictionary savedState)
        {
            LogMessage("Before OnAfterInstall");
            if (_install)
            {
                try
                {
                    LogMessage("Starting Service");
                    ServiceController sc = new ServiceController(serviceInstaller.ServiceName);
                    sc.Start();
                    LogMessage("Started Service");
                }
                catch (Exception excp)
                {
                    ExceptionMessage(excp, "Exception Starting Service");
                    throw;
                }
            }

            base.OnAfterInstall(savedState);
            LogMessage("After OnAfterInstall");
        }

        /// <summary>
        /// Configuration is written before the base installers run, so the service finds its
        /// endpoint and code on its first start; any exception here aborts the install.
        /// </summary>
        protected override void OnBeforeInstall(IDictionary savedState)
        {
            LogMessage("Before OnBeforeInstall");
            if (_install)
            {
                try
                {
                    AddConfigurationFileDetails();
                }
                catch (Exception excp)
                {
                    ExceptionMessage(excp, "Exception in AddConfigurationFileDetails");
                    throw;
                }
            }
            base.OnBeforeInstall(savedState);
            LogMessage("After OnBeforeInstall");
        }

        /// <summary>
        /// Resolves endpoint and code, normalizes the endpoint, optionally trades the one-time code
        /// for RC_CODE over a WebSocket, then saves both to HKLM\Software\Alnelio and to the
        /// appSettings keys RcWsAddress and RcCode. Throws if the socket does not connect, no reply
        /// sets RC_CODE, or either appSettings key is not found.
        /// </summary>
        private void AddConfigurationFileDetails()
        {
            LogMessage("Before AddConfigurationFileDetails");
            string RC_ENDPOINT = (Context.Parameters["RC_ENDPOINT"] ?? "").Trim().TrimEnd('/', '\\');
            string RC_OTP = Context.Parameters["RC_CODE"];
            string RC_CODE = "";
            try
            {
                RC_ENDPOINT = (Context.Parameters["RC_ENDPOINT"] ?? "").Trim().TrimEnd('/', '\\');
                RC_OTP = Context.Parameters["RC_CODE"];
                // The registry is read only when neither installer parameter was given; it then
                // supplies RC_CODE too, which can make the handshake below unnecessary.
                if (string.IsNullOrWhiteSpace(RC_ENDPOINT) && string.IsNullOrWhiteSpace(RC_OTP))
                {
                    LogMessage("trying registry load");
                    using (RegistryKey reg = Registry.LocalMachine.OpenSubKey(@"Software\Alnelio"))
                    {
                        RC_ENDPOINT = reg.GetValue("RC_ENDPOINT", "") as string;
                        RC_CODE = reg.GetValue("RC_CODE", "") as string;
                    }
                }
                // Repeated here because values read from the registry have not been trimmed yet.
                RC_ENDPOINT = RC_ENDPOINT.Trim().TrimEnd('/', '\\');
            }
            catch (Exception excp)
            {
                ExceptionMessage(excp, "Exception in RC_ENDPOINT");
            }

            if (!RC_ENDPOINT.StartsWith("wss://", StringComparison.InvariantCultureIgnoreCase))
            {
                RC_ENDPOINT = $"wss://{RC_ENDPOINT}";
            }
            if (!RC_ENDPOINT.EndsWith("/wsn", StringComparison.InvariantCultureIgnoreCase))
            {
                RC_ENDPOINT = $"{RC_ENDPOINT}/wsn";
            }

            LogMessage("RC_ENDPOINT {0}", RC_ENDPOINT);
            LogMessage("RC_OTP {0}", string.IsNullOrWhiteSpace(RC_OTP) ? "(none)" : "(provided)");
            // The handshake runs when a one-time code was supplied or when no stored RC_CODE
            // exists; with a stored code and no new one-time code, the stored code is kept.
            if (!string.IsNullOrWhiteSpace(RC_OTP) || string.IsNullOrWhiteSpace(RC_CODE))
            {
                using (var webSocket = new WebSocketSharp.WebSocket(RC_ENDPOINT))
                {
                    webSocket.SslConfiguration.ServerCertificateValidationCallback = RemoteCertificateValidationCallback;
                    // Starts from no protocols and ORs in only Tls, Tls11 and Tls12 as the enum is
                    // walked, so every other member stays disabled.
                    webSocket.SslConfiguration.EnabledSslProtocols = SslProtocols.None;
                    foreach (SslProtocols protocol in Enum.GetValues(typeof(SslProtocols)))
                    {
                        switch (protocol)
                        {
                            case SslProtocols.Tls:
                            case SslProtocols.Tls11:
                            case SslProtocols.Tls12:
                            webSocket.SslConfiguration.EnabledSslProtocols |= protocol;
                            break;
                        }
                    }
    
                    LogMessage("Before RC_CODE");
                    // Runs on the socket's own thread and overwrites RC_CODE on each message, so
                    // the last message received before the check below is the one used.
                    webSocket.OnMessage += (sender, e) =>
                    {
                        RC_CODE = e.Data;
                        LogMessage("Received RC_CODE data ({0} characters)", RC_CODE == null ? 0 : RC_CODE.Length);
                    };

                    webSocket.OnError += (sender, e) =>
                    {
                        LogMessage("WS Error: {0}", e.Message);
                    };

                    webSocket.OnClose += (sender, e) =>
                    {
                        LogMessage("WS Close: {0}", e.Reason);
                    };

                    webSocket.OnOpen += (sender, e) =>
                    {
                        LogMessage("WS Open: {0}", e.ToString());
                    };

                    LogMessage("Before WS Connect");
                    // Connect blocks, so it runs on a pool task and the installer waits at most
                    // WebSocketWait seconds for it.
                    Task.Run(() =>
                    {
                        webSocket.Connect();
                    }).Wait(WebSocketWait * 1000);

                    // IsAlive is read at this moment, so a connect still in progress when the wait
                    // ends counts as a failure.
                    if (!webSocket.IsAlive)
                    {
                        LogMessage("Could not connect to RC {0}", RC_ENDPOINT);
                        throw new Exception($"Could not connect to RC {RC_ENDPOINT}");
                    }

                    LogMessage("After WS Connect");
                    Dictionary<string, object> pairs = new Dictionary<string, object>
                    {
                        { "otp", RC_OTP }
                    };

                    LogMessage("Before WS Send");
                    bool sent = false;
                    // The payload is a JSON object with a single property, e.g. {"otp":"123456"};
                    // the reply arrives later through OnMessage, not as a result of this call.
                    webSocket.SendAsync(Serialize(pairs), completed => { sent = completed; });
                    LogMessage("After WS Send");

                    // A fixed five-second pause gives the server time to answer before RC_CODE is
                    // checked.
                    Thread.Sleep(5000); // wait 5 seconds for a response

                    // RC_CODE still equal to "" means no message arrived in time, or an empty one
                    // did; either case is treated as a rejected code and fails the install.
                    if (RC_CODE == "")
                    {
                        LogMessage("RC OTP Invalid");
                        throw new Exception("RC OTP Invalid");
                    }
                }
            }

            // Registry save failures are only logged; the config file below is still written.
            try
            {
                LogMessage("trying registry save");
                using (RegistryKey reg = Registry.LocalMachine.OpenSubKey(@"Software\Alnelio", true))
                {
                    reg.SetValue("RC_ENDPOINT", RC_ENDPOINT);
                    reg.SetValue("RC_CODE", RC_CODE);
                }
            }
            catch (Exception excp)
            {
                ExceptionMessage(excp, "Exception in reg save");
            }

            LogMessage("Before Config save");
            // assemblypath is the installer context parameter holding the service executable's
            // path; the settings file is that path plus ".config".
            string exePath = Context.Parameters["assemblypath"];
            string configPath = exePath + ".config";

            XmlDocument doc = new XmlDocument();
            doc.Load(configPath);
            XmlNode configurationNode = null;
            // Only direct children are examined; if several share the name, the last one found is
            // used.
            foreach (XmlNode node in doc.ChildNodes)
            {
                if (node.Name == "configuration")
                {
                    configurationNode = node;
                }
            }

            bool foundRcWsAddress = false;
            bool foundRcCode = false;

            if (configurationNode != null)
            {
                XmlNode appSettingsNode = null;
                foreach (XmlNode node in configurationNode.ChildNodes)
                {
                    if (node.Name == "appSettings")
                    {
                        appSettingsNode = node;
                    }
                }
                if (appSettingsNode != null)
                {
                    // Each element whose key is RcWsAddress or RcCode gets its value attribute
                    // replaced; elements with other keys are left as they are.
                    foreach (XmlNode node in appSettingsNode.ChildNodes)
                    {
                        if (node.Attributes != null)
                        {
                            XmlAttribute valueAttribute = node.Attributes["value"];
                            if (node.Attributes["key"] != null)
                            {
                                switch (node.Attributes["key"].Value)
                                {
                                    case "RcWsAddress":
                                        valueAttribute.Value = RC_ENDPOINT;
                                        foundRcWsAddress = true;
                                        break;
                                    case "RcCode":
                                        valueAttribute.Value = RC_CODE;
                                        foundRcCode = true;
                                        break;
                                }
                            }
                        }
                    }
                }
                LogMessage("Before Config actual save");
                // The document is saved even when a key was not found, before the check below
                // throws.
                doc.Save(configPath);
            }
            LogMessage("After Config save");
            if (!foundRcWsAddress || !foundRcCode)
            {
                LogMessage("Could not set RC url or code");
                throw new Exception("Could not set RC url or code");
            }
            LogMessage("After AddConfigurationFileDetails");
        }

        /// <summary>
        /// Accepts the server certificate only when the platform reported no chain, name or
        /// availability errors.
        /// </summary>
        public static bool RemoteCertificateValidationCallback(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Builds a new serializer per call with MaxJsonLength raised to int.MaxValue, so large
        /// payloads are not rejected by the default length limit.
        /// </summary>
        JavaScriptSerializer GetSerializer()
        {
            return new JavaScriptSerializer() { MaxJsonLength = int.MaxValue };
        }

        object DeserializeObject(string input)
        {
            return GetSerializer().DeserializeObject(input);
        }

        T Deserialize<T>(string input)
        {
            return GetSerializer().Deserialize<T>(input);
        }

        string Serialize(object obj)
        {
            return GetSerializer().Serialize(obj);
        }

        /// <summary>
        /// Appends one timestamped line per call to a fixed file in the temp directory, opening and
        /// closing it each time. Any failure, including a format string whose placeholders don't
        /// match args, is swallowed so that logging cannot stop the install.
        /// </summary>
        private void LogMessage(string message, params object[] args)
        {
            try
            {
                string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "d42_wds_install.log");
                using (StreamWriter writer = new StreamWriter(path, true))
                {
                    writer.WriteLine("{0}: {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), string.Format(message, args));
                }
            }
            catch { }
        }

        /// <summary>
        /// Flattens an exception chain into one log entry, indenting each inner exception one tab
        /// deeper, starting at two; an exception with one inner exception gives blocks at depths 2
        /// and 3.
        /// </summary>
        private void ExceptionMessage(Exception excp, string message, params object[] args)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(string.Format(message, args));
                sb.AppendLine();

                int tabDepth = 2;
                while (excp != null)
                {
                    string tabs = string.Empty.PadLeft(tabDepth, '\t');

                    sb.AppendFormat("{0}Exception: {1}\r\n", tabs, excp.Message);
                    sb.AppendFormat("{0}Stack Trace: {1}\r\n", tabs, excp.StackTrace.Replace("\r\n", string.Format("\r\n{0}", tabs)));

                    excp = excp.InnerException;
                    tabDepth++;
                }

                sb.AppendLine();

                LogMessage("{0}", sb.ToString());
            }
            catch { }
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Runs the service as LocalSystem with automatic start, under the same name that Service
        /// sets and that the install hooks pass to ServiceController.
        /// </summary>
        void InitializeComponent()
        {
            this.serviceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstaller
            // 
            this.serviceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller.Password = null;
            this.serviceProcessInstaller.Username = null;
            // 
            // serviceInstaller
            // 
            this.serviceInstaller.Description = "Alnelio Discovery Service";
            this.serviceInstaller.DisplayName = "Alnelio Discovery Service";
            this.serviceInstaller.ServiceName = "Alnelio.Service";
            this.serviceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller,
            this.serviceInstaller});
        }

        #endregion
    }

    /// <summary>
    /// Hosts the discovery object for the life of the process; Initialize fills _discoveryType and
    /// _discoveryObject only after a successful Init and Start, and Stop calls go through them.
    /// </summary>
    public class Service : ServiceBase
    {
        /// <summary>
        /// Held in a static field, so the watcher stays referenced and keeps raising events for the
        /// life of the process.
        /// </summary>
        static FileSystemWatcher _fileWatcher = null;

        string _discoveryPath;
        Type _discoveryType;
        object _discoveryObject;

        System.ComponentModel.IContainer components;

        static string EventSource = "Alnelio";

        static string Backup = "backup";

        /// <summary>
        /// The DLL's last-write time that already triggered a restart. One file write can raise
        /// several Changed events with the same timestamp, and only the first of them starts the
        /// restart command.
        /// </summary>
        static DateTime _lastWriteTime = DateTime.MinValue;

        public Service()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The watcher is armed before Initialize, so a DLL replaced during startup still triggers
        /// a restart.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            _discoveryPath = Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName;

            _fileWatcher = new FileSystemWatcher();
            _fileWatcher.Path = _discoveryPath;
            _fileWatcher.Filter = "Alnelio.Discovery.dll";
            _fileWatcher.NotifyFilter = NotifyFilters.LastWrite;
            _fileWatcher.Changed += new FileSystemEventHandler(AlnelioDiscoveryDllChanged);
            _fileWatcher.EnableRaisingEvents = true;

            Initialize();

            WriteEvent(EventLogEntryType.Information, "Device 42 WDS service started.");
        }

        /// <summary>
        /// Restarts the whole service so the new DLL is loaded into a new process, since an
        /// assembly loaded into the running AppDomain cannot be unloaded in place. All errors are
        /// swallowed, so a failed restart leaves the current instance running.
        /// </summary>
        private void AlnelioDiscoveryDllChanged(object sender, FileSystemEventArgs e)
        {
            try
            {
                DateTime lastWriteTime = File.GetLastWriteTime(e.FullPath);

                // avoid double write events
                if (_lastWriteTime != lastWriteTime)
                {
                    Process p = new Process();

                    ProcessStartInfo processStartInfo = new ProcessStartInfo();
                    processStartInfo.CreateNoWindow = true;
                    processStartInfo.FileName = "cmd.exe";
                    // net stop ends this process, so the stop and start run in a separate cmd
                    // process; with &&, net start runs only if net stop succeeded.
                    processStartInfo.Arguments = $"/C net stop {ServiceName} && net start {ServiceName}";
                    processStartInfo.LoadUserProfile = false;
                    processStartInfo.UseShellExecute = false;
                    processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    p.StartInfo = processStartInfo;

                    p.Start();

                    _lastWriteTime = lastWriteTime;
                }
            }
            catch { }
        }

        /// <summary>
        /// Loads the assembly from its bytes rather than its path, so the DLL file is not held open
        /// and can be replaced on disk. Init must return an empty string; any other result leaves
        /// the current instance and backup untouched. An exception copies the backup over the DLL
        /// in the watched folder.
        /// </summary>
        private void Initialize()
        {
            try
            {
                var assembly = Assembly.Load(File.ReadAllBytes(GetDiscovery(_discoveryPath)));
                var type = assembly.GetType("Alnelio.Discovery.RemoteCollectorComms");

                var obj = Activator.CreateInstance(type);
                string result = Invoke(type, obj, "Init") as string;

                if (result == string.Empty)
                {
                    // Stops the previously active instance before starting the new one; on first
                    // start nothing is stored yet, so this call does nothing.
                    Invoke("Stop");
                    Invoke(type, obj, "Start");

                    _discoveryType = type;
                    _discoveryObject = obj;

                    // Backup happens only after Init and Start succeeded, so the backup holds the
                    // last build that got this far.
                    BackupDiscovery();
                }
            }
            catch (Exception excp)
            {
                WriteEvent(EventLogEntryType.Error, "Exception Initializing update: {0}", excp);
                RestoreDiscovery();
            }
        }

        /// <summary>
        /// Returns null without calling anything until Initialize has stored a type and an
        /// instance.
        /// </summary>
        private object Invoke(string method)
        {
            if (_discoveryType != null &&
                _discoveryObject != null)
            {
                return Invoke(_discoveryType, _discoveryObject, method);
            }
            return null;
        }

        /// <summary>
        /// Calls a public instance method with no arguments; the result passes through as string,
        /// so a non-string return value comes back as null.
        /// </summary>
        private object Invoke(Type type, object obj, string method)
        {
            return type.InvokeMember(method,
                                    BindingFlags.InvokeMethod,
                                    null,
                                    obj,
                                    null) as string;
        }

        /// <summary>
        /// e.g. GetDiscovery(dir, true) gives dir\Alnelio.Discovery.pdb, and pdb false gives the
        /// .dll.
        /// </summary>
        private string GetDiscovery(string path, bool pdb = false)
        {
            return System.IO.Path.Combine(path, $"Alnelio.Discovery.{(pdb ? "pdb" : "dll")}");
        }

        /// <summary>
        /// Copies the DLL and, when present, its pdb into the backup subfolder, overwriting earlier
        /// copies; errors are written to the event log, not thrown.
        /// </summary>
        private void BackupDiscovery()
        {
            try
            {
                string backup = System.IO.Path.Combine(_discoveryPath, Backup);
                Directory.CreateDirectory(backup);

                foreach (string path in new string[] { _discoveryPath })
                {
                    foreach (bool pdb in new bool[] { false, true })
                    {
                        string discoverDll = GetDiscovery(path, pdb);
                        if (File.Exists(discoverDll))
                        {
                            File.Copy(discoverDll, GetDiscovery(backup, pdb), true);
                        }
                    }
                }
            }
            catch (Exception excp)
            {
                WriteEvent(EventLogEntryType.Error, "Exception copying discovery dll: {0}", excp);
            }
        }

        /// <summary>
        /// Reverse of BackupDiscovery; backup files that don't exist are skipped, so with no backup
        /// nothing is changed.
        /// </summary>
        private void RestoreDiscovery()
        {
            try
            {
                foreach (bool pdb in new bool[] { false, true })
                {
                    string discoverDll = GetDiscovery(System.IO.Path.Combine(_discoveryPath, Backup), pdb);
                    if (File.Exists(discoverDll))
                    {
                        File.Copy(discoverDll, GetDiscovery(_discoveryPath, pdb), true);
                    }
                }
            }
            catch (Exception excp)
            {
                WriteEvent(EventLogEntryType.Error, "Exception restoring: {0}", excp);
            }
        }

        /// <summary>
        /// Errors from the discovery object's Stop are ignored, so the service still logs that it
        /// stopped.
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                Invoke("Stop");
            }
            catch { }
            WriteEvent(EventLogEntryType.Information, "Device 42 WDS service stopped.");
        }

        /// <summary>
        /// Writes to the Windows event log under the Alnelio source; any failure is swallowed, so
        /// logging never interrupts start, stop or reload.
        /// </summary>
        private void WriteEvent(EventLogEntryType type, string format, params object[] args)
        {
            try
            {
                EventLog.WriteEntry(EventSource, string.Format(format, args), type);
            }
            catch { }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        void InitializeComponent()
        {
            this.ServiceName = "Alnelio.Service";
        }
    }

    /// <summary>
    /// Entry point when the service control manager launches the executable; Run blocks until the
    /// service stops.
    /// </summary>
    static class Program
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new Service()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
