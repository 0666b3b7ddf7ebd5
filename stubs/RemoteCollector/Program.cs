// Stand-in for the remote collector (RC) that the discovery service pairs with and takes jobs from:
// a wss server on 127.0.0.1 at /wsn. {"otp":X} is answered with the access code when X is its one-time
// code, else with an empty text; {"code":C} with the access code gets the job files, any other code is
// closed. Each binary result is printed on one line; the first one is answered with the update file (once,
// as binary, when given), so that the agent has finished starting when the update comes.
// Usage: mono RemoteCollector.exe PORT PFX ONE_TIME_CODE ACCESS_CODE [--update FILE] [JOB_FILE…]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using WebSocketSharp;
using WebSocketSharp.Server;

class Collector : WebSocketBehavior
{
    public static string OneTimeCode, AccessCode, Update;
    public static string[] Jobs;

    protected override void OnMessage(MessageEventArgs e)
    {
        if (e.IsBinary)
        {
            Console.WriteLine("result: " + Encoding.UTF8.GetString(e.RawData));
            var update = Interlocked.Exchange(ref Update, null);
            if (update != null)
                Send(File.ReadAllBytes(update));
            return;
        }
        var message = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(e.Data);
        string value;
        if (message.TryGetValue("otp", out value))
        {
            Send(value == OneTimeCode ? AccessCode : "");
        }
        else if (message.TryGetValue("code", out value) && value == AccessCode)
        {
            Console.WriteLine("agent authenticated: " + Context.RequestUri.PathAndQuery);
            foreach (var job in Jobs)
                Send(File.ReadAllText(job));
        }
        else
        {
            Context.WebSocket.Close();
        }
    }
}

static class Program
{
    static void Main(string[] args)
    {
        Collector.OneTimeCode = args[2];
        Collector.AccessCode = args[3];
        var jobs = args.Skip(4).ToList();
        if (jobs.FirstOrDefault() == "--update")
        {
            Collector.Update = jobs[1];
            jobs.RemoveRange(0, 2);
        }
        Collector.Jobs = jobs.ToArray();

        var server = new WebSocketServer(IPAddress.Loopback, int.Parse(args[0]), true);
        server.SslConfiguration.ServerCertificate = new X509Certificate2(args[1], "");
        server.AddWebSocketService<Collector>("/wsn");
        server.Start();
        Console.WriteLine("RC listening on wss://localhost:{0}/wsn", args[0]);
        Thread.Sleep(Timeout.Infinite);
    }
}
