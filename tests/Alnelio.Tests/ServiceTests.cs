/*
 * Runs the built service as a real process under mono-service. Each test gets its own temp folder
 * with a copy of the service build, an edited config and a free loopback port for the RC program.
 * Progress is seen only from outside, through the RC's stdout lines, the event log files, the temp
 * folder and the lock file holding the pid, each polled by WaitFor. The assembly attribute makes
 * xUnit run these tests one at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The service under mono-service, its installer under the InstallUtil stand-in, both against the RC stand-in.</summary>
public class ServiceTests : IDisposable
{
    /// <summary>
    /// This is the test's base directory relative to its project. For example,
    /// &lt;root&gt;/tests/Alnelio.Tests/bin/Debug/ gives bin/Debug/, with the +1 dropping the
    /// separator. Build joins that same path onto another project's folder.
    /// </summary>
    static readonly string BuildFolder = AppDomain.CurrentDomain.BaseDirectory.Substring(Path.Combine(Solution.Root, "tests", "Alnelio.Tests").Length + 1);
    /// <summary>
    /// Made once per run by rc-cert.sh in a fresh temp folder; the value is the path to its rc.pfx.
    /// </summary>
    static readonly string Certificate = MakeCertificate();
    const string QueryJob = @"{""ID"":12,""Address"":""srv01"",""UserName"":""CORP\\scan"",""Password"":""s3cret"",""Class"":""Win32_OperatingSystem"",""Properties"":""Caption""}";

    readonly string _folder = Path.Combine(Path.GetTempPath(), "alnelio-" + Guid.NewGuid());
    readonly string _config;
    readonly int _port;
    readonly ConcurrentQueue<string> _rcLines = new ConcurrentQueue<string>();
    Process _rc;

    public ServiceTests()
    {
        Directory.CreateDirectory(Path.Combine(_folder, "tmp"));
        Directory.CreateDirectory(Path.Combine(_folder, "eventlog"));
        foreach (var file in Directory.GetFiles(Build("Alnelio.Service")))
            File.Copy(file, Path.Combine(_folder, Path.GetFileName(file)));
        _config = Path.Combine(_folder, "Alnelio.Service.exe.config");
        File.WriteAllText(Path.Combine(_folder, "job.json"), QueryJob);
        // Binding port 0 lets the system pick a free port, which is read and then released so the
        // RC can listen on it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
    }

    static string Build(string project) => Path.Combine(Solution.Root, project, BuildFolder);

    static string MakeCertificate()
    {
        var folder = Path.Combine(Path.GetTempPath(), "alnelio-rc-" + Guid.NewGuid());
        Process.Start("bash", $"{Solution.Root}/stubs/rc-cert.sh {folder}").WaitForExit();
        return Path.Combine(folder, "rc.pfx");
    }

    /// <summary>
    /// Polls every 200 ms for up to 90 s, then asserts once more so a timeout fails with a message
    /// naming what was awaited.
    /// </summary>
    static void WaitFor(Func<bool> condition, string what)
    {
        var until = DateTime.Now.AddSeconds(90);
        while (!condition() && DateTime.Now < until)
            Thread.Sleep(200);
        Assert.True(condition(), "timed out waiting for " + what);
    }

    void StartRc(string arguments)
    {
        _rc = Process.Start(new ProcessStartInfo("mono", $"{Build("stubs/RemoteCollector")}/RemoteCollector.exe {_port} {Certificate} OTP1 ACC123 {arguments}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        });
        _rc.OutputDataReceived += (sender, e) => { if (e.Data != null) _rcLines.Enqueue(e.Data); };
        _rc.BeginOutputReadLine();
        // Waiting for the listening line keeps the service from dialling in before the RC can
        // accept.
        WaitFor(() => _rcLines.Any(line => line.StartsWith("RC listening")), "the RC");
    }

    /// <summary>
    /// The RC prints the request path of each authenticated agent. Only connections whose query
    /// starts with ver= and ends with levelable=true are counted.
    /// </summary>
    int Authentications => _rcLines.Count(line => line.StartsWith("agent authenticated: /wsn?ver=") && line.EndsWith("&levelable=true"));

    string EventLog => string.Concat(Directory.GetFiles(Path.Combine(_folder, "eventlog"), "*.log", SearchOption.AllDirectories).Select(File.ReadAllText));

    int ServicePid => int.Parse(File.ReadAllText(Path.Combine(_folder, "Alnelio.Service.lock")));

    /// <summary>
    /// Settings are inserted just before &lt;/appSettings&gt;. The RC address and code are filled
    /// in only where the config has them empty, so this expects a fresh copy and is called once per
    /// test.
    /// </summary>
    void StartService(string settings = "")
    {
        File.WriteAllText(_config, File.ReadAllText(_config)
            .Replace("</appSettings>", settings + "</appSettings>")
            .Replace(@"key=""RcWsAddress"" value=""""", $@"key=""RcWsAddress"" value=""wss://localhost:{_port}/wsn""")
            .Replace(@"key=""RcCode"" value=""""", @"key=""RcCode"" value=""ACC123"""));
        // -l names the lock file that later holds the pid read by ServicePid, and -d names the
        // working folder.
        var start = new ProcessStartInfo("mono-service", $"-l:{_folder}/Alnelio.Service.lock -d:{_folder} {_folder}/Alnelio.Service.exe") { UseShellExecute = false };
        start.EnvironmentVariables["WMI_HOSTS"] = Path.Combine(Solution.Root, "stubs", "Wmi", "hosts");
        // The event log is kept as files under the test folder, which EventLog reads, and the
        // service's temp files go to the test's tmp folder.
        start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = $"local:{_folder}/eventlog";
        start.EnvironmentVariables["TMPDIR"] = Path.Combine(_folder, "tmp");
        start.EnvironmentVariables["PATH"] = $"{Solution.Root}/stubs/bin:{Environment.GetEnvironmentVariable("PATH")}";
        Process.Start(start).WaitForExit();
    }

    void StopService()
    {
        var pid = ServicePid;
        Process.Start("kill", $"-TERM {pid}").WaitForExit();
        WaitFor(() => !Directory.Exists($"/proc/{pid}"), "the service to end");
    }

    [Fact]
    public void ServiceRunsAJobForTheRcAndStopsOnTerm()
    {
        StartRc($"{_folder}/job.json");
        StartService();
        WaitFor(() => _rcLines.Contains(@"result: {""ID"":12,""Result"":[{""Caption"":""Microsoft Windows Server 2019 Standard""}]}"), "the result");
        Assert.Equal(1, Authentications);
        // Result files in the service's temp folder end in .d42, and none may be left once the
        // result has been sent.
        WaitFor(() => Directory.GetFiles(Path.Combine(_folder, "tmp"), "*.d42").Length == 0, "the result file to be deleted");
        Assert.Equal(File.ReadAllBytes(Path.Combine(_folder, "Alnelio.Discovery.dll")), File.ReadAllBytes(Path.Combine(_folder, "backup", "Alnelio.Discovery.dll")));

        StopService();
        Assert.Contains("WDS service stopped.", EventLog);
    }

    [Fact]
    public void ABrokenUpdateIsRestoredFromBackupAndTheServiceConnectsAgain()
    {
        var module = Path.Combine(_folder, "Alnelio.Discovery.dll");
        File.WriteAllText(Path.Combine(_folder, "broken.dll"), "not an assembly");
        // The RC sends the job on authentication, then sends the broken file as the update when
        // the first result arrives.
        StartRc($"--update {_folder}/broken.dll {_folder}/job.json");
        StartService();
        WaitFor(() => EventLog.Contains("Exception Initializing update: System.BadImageFormatException"), "the broken module to fail");
        // Counting authentications first lets the wait see a new connection made after the module
        // is restored.
        var authentications = Authentications;
        WaitFor(() => Authentications > authentications, "the restored module to connect");
        Assert.Equal(File.ReadAllBytes(Path.Combine(_folder, "backup", "Alnelio.Discovery.dll")), File.ReadAllBytes(module));
    }

    [Fact]
    public void JobsBeyondMaxThreadsWaitForARunningOne()
    {
        var datagrams = new ConcurrentQueue<string>();
        // The thread queues each datagram until the client is disposed at the end of the using
        // block; that makes Receive throw, which ends the loop.
        using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            new Thread(() =>
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                try { while (true) datagrams.Enqueue(Encoding.ASCII.GetString(udp.Receive(ref from))); } catch { }
            }).Start();
            StartRc($"{_folder}/job.json {_folder}/job.json");
            // MaxThreads 1 with two jobs forces the second job to wait, and DebugUdpPort sends the
            // debug output to the receiver above.
            StartService($@"<add key=""MaxThreads"" value=""1"" /><add key=""DebugUdpPort"" value=""{((IPEndPoint)udp.Client.LocalEndPoint).Port}"" />");
            WaitFor(() => _rcLines.Count(line => line.StartsWith("result: ")) == 2, "both results");
            Assert.Contains(datagrams, datagram => datagram.StartsWith("Cannot run Job 1 >= 1"));
            Assert.DoesNotContain(datagrams, datagram => datagram.Contains("s3cret"));
        }
    }

    /// <summary>Runs the installer with the RC's endpoint and this one-time code, or with no parameters when null.</summary>
    string Install(string oneTimeCode)
    {
        var parameters = oneTimeCode == null ? "" : $"/RC_ENDPOINT=localhost:{_port} /RC_CODE={oneTimeCode} ";
        var start = new ProcessStartInfo("mono", $"{Build("stubs/InstallUtil")}/InstallUtil.exe {parameters}{_folder}/Alnelio.Service.exe")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        };
        // Mono's registry lives under the test folder, where the installer keeps the endpoint and
        // access code between runs.
        start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(_folder, "registry");
        var install = Process.Start(start);
        // Reading all output before WaitForExit keeps a full pipe from blocking the child process.
        var output = install.StandardOutput.ReadToEnd();
        install.WaitForExit();
        return output;
    }

    [Fact]
    public void InstallPairsWithTheRcByOneTimeCodeAndWritesTheConfig()
    {
        StartRc("");
        Directory.CreateDirectory(Path.Combine(_folder, "registry", "LocalMachine", "software", "alnelio"));
        var blank = File.ReadAllText(_config);
        // A wrong one-time code is reported in the installer's output and leaves the config as it
        // was.
        Assert.Contains("RC OTP Invalid", Install("WRONG"));
        Assert.Equal(blank, File.ReadAllText(_config));

        Install("OTP1");
        var config = File.ReadAllText(_config);
        Assert.Contains($@"key=""RcWsAddress"" value=""wss://localhost:{_port}/wsn""", config);
        Assert.Contains(@"key=""RcCode"" value=""ACC123""", config);

        // A re-run with no parameters takes the endpoint and access code that the first one saved in the registry.
        File.WriteAllText(_config, blank);
        Install(null);
        Assert.Equal(config, File.ReadAllText(_config));
    }

    public void Dispose()
    {
        try
        {
            if (File.Exists(Path.Combine(_folder, "Alnelio.Service.lock")) && Directory.Exists($"/proc/{ServicePid}"))
                StopService();
        }
        catch { }
        // _rc is null when a test ended before StartRc.
        _rc?.Kill();
        Directory.Delete(_folder, true);
    }
}
