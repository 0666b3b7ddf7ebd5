/*
 * Keeps a WebSocket link to a remote collector, takes discovery jobs as text messages, runs them
 * on thread-pool workers and sends each result file back over the same socket. Start must run
 * first: it starts the configuration watcher, builds the version query string, connects, then
 * starts the Pinger and JobQueue threads. Message queues job text in _jsonJobs, and JobQueue
 * drains it while the running-job counter is below MaxThreads. Results that could not be sent wait
 * in two resend queues, guarded by _queuedResendResultLock, until ProcessResendResults flushes
 * them after a reconnect or an idle ping. Stop cancels, wakes both threads, closes the socket and
 * joins each thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using WebSocketSharp;

namespace Alnelio.Discovery
{
    public class RemoteCollectorComms
    {
        /// <summary>
        /// Source name passed to EventLog.WriteEntry in WriteEvent.
        /// </summary>
        private static string EventSource = "Alnelio";

        /// <summary>
        /// Query string appended to the collector address; it stays empty until Start fills it from
        /// the DLL's product version.
        /// </summary>
        private string _currentVersion = string.Empty;
        /// <summary>
        /// Count of jobs handed to the thread pool that have not finished. JobQueue increments it
        /// before queueing and JobWork decrements it in its finally block. It is static, so it is
        /// shared by all instances.
        /// </summary>
        private static long _counter;
        /// <summary>
        /// Nonzero only while InitializeWebSocket holds its lock; Disconnect reads it so that it
        /// does not start a reconnect while one is already running.
        /// </summary>
        private static long _initWebSocketCount;

        /// <summary>
        /// Path of Alnelio.Discovery.dll in the application base directory; Start reads its version
        /// and binary messages overwrite it.
        /// </summary>
        private string _discoveryUpdatePath;

        /// <summary>
        /// Only its cancellation flag is used: Disconnect checks it to stop reconnecting after
        /// Stop.
        /// </summary>
        private CancellationTokenSource _cancelTokenSource;
        /// <summary>
        /// Assigned only after both the connect and the IsAlive check succeed, so a null value
        /// elsewhere means there is no usable connection.
        /// </summary>
        private WebSocket _webSocket;

        // New JobQueue
        private AutoResetEvent _jobQueueEvent = new AutoResetEvent(false);
        /// <summary>
        /// Thread running JobQueue; setting _jobQueueEvent ends its loop.
        /// </summary>
        private Thread _jobQueueHandler;
        /// <summary>
        /// Static lock taken with a zero timeout, so a second caller of InitializeWebSocket returns
        /// at once instead of waiting.
        /// </summary>
        private static object _initWebSocket = new object();
        /// <summary>
        /// Job JSON written by the socket's message callback and read by the JobQueue thread, hence
        /// the concurrent queue.
        /// </summary>
        private ConcurrentQueue<string> _jsonJobs = new ConcurrentQueue<string>();

        // Pinger
        private AutoResetEvent _pingEvent = new AutoResetEvent(false);
        /// <summary>
        /// Thread running Pinger; setting _pingEvent ends its loop.
        /// </summary>
        private Thread _pingHandler;
        private readonly object _activityLock = new object();
        /// <summary>
        /// Updated on every received message. It starts at DateTime.MinValue, so the first Pinger
        /// check counts as inactive.
        /// </summary>
        private DateTime _lastActivityTime;
        /// <summary>
        /// If a message arrived within this window, Pinger skips its ping, cleanup and resend step.
        /// </summary>
        private TimeSpan _activityTimeout = TimeSpan.FromSeconds(15);
        private static object _queuedResendResultLock = new object();
        /// <summary>
        /// Result file paths whose send failed or was never attempted.
        /// </summary>
        private Queue<string> _queuedResendResultsFiles = new Queue<string>();
        /// <summary>
        /// Job JSON for jobs that produced no result file; this text is sent back as it stands.
        /// </summary>
        private Queue<string> _queuedResendResultsJson = new Queue<string>();

        public string Init()
        {
            return string.Empty;
        }

        /// <summary>
        /// The order matters: the update path must be set before its version is read, and the
        /// version before the socket address is built.
        /// </summary>
        public void Start()
        {
            // Start Watcher
            ConfigurationFactory.StartConfigWatcher();

            _discoveryUpdatePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Alnelio.Discovery.dll");

            _cancelTokenSource = new CancellationTokenSource();

            var fileVersionInfo = FileVersionInfo.GetVersionInfo(_discoveryUpdatePath);
            // For example, ProductVersion 1.2.3 gives "?ver=1.2.3&levelable=true", which is
            // appended directly to RcWsAddress.
            _currentVersion = $"?ver={fileVersionInfo.ProductVersion}&levelable=true";

            // Initialize Web Socket
            InitializeWebSocket();

            // Start Pinger
            _pingHandler = new Thread(Pinger);
            _pingHandler.Start();

            // Start JobQueue
            _jobQueueHandler = new Thread(JobQueue);
            _jobQueueHandler.Start();
        }

        /// <summary>
        /// Each step has its own try so that one failure does not skip the rest. Cancelling first
        /// keeps the Disconnect raised by CloseAsync from reconnecting.
        /// </summary>
        public void Stop()
        {
            try
            {
                _cancelTokenSource.Cancel();
            }
            catch { }
            try
            {
                // Setting the event makes the thread's WaitOne return true, which ends its loop.
                _jobQueueEvent.Set();
            }
            catch { }
            try
            {
                _pingEvent.Set();
            }
            catch { }
            try
            {
                if (_webSocket != null)
                    _webSocket.CloseAsync();
            }
            catch { }
            try
            {
                // Each join waits at most 10 seconds; a thread still running after that is left
                // running.
                _jobQueueHandler.Join(10000);
            }
            catch { }
            try
            {
                _pingHandler.Join(10000);
            }
            catch { }
        }

        private void InitializeWebSocket()
        {
            var lockTaken = false;

            try
            {
                // With a zero timeout, a call made while another initialization holds the lock
                // does nothing and returns.
                Monitor.TryEnter(_initWebSocket, 0, ref lockTaken);
                if (lockTaken)
                {
                    // Raised before the old socket is disposed, because closing it can raise
                    // OnClose, and Disconnect then sees a nonzero count and does not start a
                    // nested reconnect.
                    Interlocked.Increment(ref _initWebSocketCount);

                    Utility.SafeDispose(_webSocket);

                    _webSocket = null;

                    UDPSocket.SendData("WebSocket Initializing {0}", ConfigurationFactory.RcWsAddress);

                    var websocket = new WebSocket($"{ConfigurationFactory.RcWsAddress}{_currentVersion}");

                    // TimeSpan(1, 1, 0) is one hour and one minute.
                    websocket.WaitTime = new TimeSpan(1, 1, 0);

                    websocket.SslConfiguration.ServerCertificateValidationCallback = ConfigurationFactory.RemoteCertificateValidationCallback;

                    // None is zero, so after the loop below the enabled flags are exactly Tls,
                    // Tls11 and Tls12.
                    websocket.SslConfiguration.EnabledSslProtocols = System.Security.Authentication.SslProtocols.None;

                    websocket.Log.Output = Loggie;

                    // only TLS protocols are enabled
                    foreach (var sp in Enum.GetValues(typeof(System.Security.Authentication.SslProtocols))
                        .Cast<System.Security.Authentication.SslProtocols>()
                        .Where(
                        sp =>
                            sp == System.Security.Authentication.SslProtocols.Tls
                        || sp == System.Security.Authentication.SslProtocols.Tls11
                        || sp == System.Security.Authentication.SslProtocols.Tls12))
                    {
                        websocket.SslConfiguration.EnabledSslProtocols |= sp;
                    }

                    // Connect sends the code, Message queues jobs, and Disconnect triggers a
                    // reconnect.
                    websocket.OnOpen += Connect;
                    websocket.OnError += Error;
                    websocket.OnMessage += Message;
                    websocket.OnClose += Disconnect;

                    // Pings then raise OnMessage, so they also refresh _lastActivityTime.
                    websocket.EmitOnPing = true;

                    // The connect runs in a task so that it can be bounded: Wait returns false if
                    // it has not finished within WebSocketWait seconds, for example 10 gives 10000
                    // ms. The task itself keeps running after a timeout.
                    var connectAsync = System.Threading.Tasks.Task.Run(() =>
                    {
                        try
                        {
                            websocket.Connect();
                        }
                        catch (Exception ex)
                        {
                            UDPSocket.SendData("WS Connect Exception: {0}", ex.Message);
                        }
                    }).Wait(ConfigurationFactory.WebSocketWait * 1000);


                    var connectedAsync = false;
                    var isAlive = false;

                    // IsAlive is checked only when the connect finished, and it is bounded by the
                    // same timeout.
                    if (connectAsync)
                    {
                        connectedAsync = System.Threading.Tasks.Task.Run(() =>
                        {
                            try
                            {
                                isAlive = websocket.IsAlive;
                            }
                            catch (Exception ex)
                            {
                                UDPSocket.SendData("WS IsAlive Exception: {0}", ex.Message);
                            }
                        }).Wait(ConfigurationFactory.WebSocketWait * 1000);
                    }

                    // All three must hold before the socket is published to the rest of the class.
                    if (connectAsync && connectedAsync && isAlive)
                    {
                        UDPSocket.SendData("WebSocket connected");

                        _webSocket = websocket;

                        // Pending results are flushed right after the connect, while the init lock
                        // is still held.
                        ProcessResendResults();
                    }
                    else
                    {
                        UDPSocket.SendData("WebSocket failed: connect timeout: {0}, alive timeout: {1}, is alive: {2}", !connectAsync, !connectedAsync, isAlive);

                        // _webSocket stays null, so JobQueue holds jobs back and the next idle
                        // Pinger cycle tries again.
                        Utility.SafeDispose(websocket);
                    }
                }
            }
            catch (Exception ex)
            {
                WriteEvent(EventLogEntryType.Error, "Failure initializing websocket. Error: {0}\r\n{1}", ex.Message, ex);
            }
            finally
            {
                try
                {
                    // Exit is called only when the lock was taken, because Monitor.Exit throws for
                    // a thread that does not own it.
                    if (lockTaken)
                    {
                        Interlocked.Decrement(ref _initWebSocketCount);
                        Monitor.Exit(_initWebSocket);
                    }
                }
                catch (Exception ex)
                {
                    WriteEvent(EventLogEntryType.Error, "Failure initializing websocket - finally failed. Error: {0}\r\n{1}", ex.Message, ex);
                }
            }
        }


        /// <summary>
        /// Sends {"code": RcCode} as JSON once the socket opens; the completion result is ignored.
        /// </summary>
        public void Connect(object sender, EventArgs e)
        {
            var dictionary = new System.Collections.Generic.Dictionary<string, object>();
            dictionary.Add("code", ConfigurationFactory.RcCode);

            if (sender is WebSocket)
                (sender as WebSocket).SendAsync(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(dictionary), (completed) => { });

        }

        private void Error(object sender, WebSocketSharp.ErrorEventArgs e)
        {
            WriteEvent(EventLogEntryType.Error, "Error: {0}\r\n{1}", e.Message, e.Exception);
        }

        /// <summary>
        /// Reconnects unless Stop has cancelled or an initialization is already in progress.
        /// </summary>
        private void Disconnect(object sender, CloseEventArgs e)
        {
            WriteEvent(EventLogEntryType.Information, "Disconnected {0} {1} {2}", e.Code, e.Reason, e.WasClean);
            if (!_cancelTokenSource.IsCancellationRequested && Interlocked.Read(ref _initWebSocketCount) == 0)
                InitializeWebSocket();
        }

        /// <summary>
        /// Forwards the WebSocket library's own log lines to WriteEvent.
        /// </summary>
        private void Loggie(LogData data, string message)
        {
            WriteEvent(EventLogEntryType.Information, "Loggie {0} - {1}", data.Message, message);
        }

        /// <summary>
        /// Check if websocket is still alive...
        /// </summary>
        private void Pinger()
        {

            // Each loop wakes after RcPingTime seconds, for example 30 gives 30000 ms. A set
            // _pingEvent makes WaitOne return true and ends the loop.
            try
            {
                WriteEvent(EventLogEntryType.Information, "Pinger started");

                while (!_pingEvent.WaitOne(ConfigurationFactory.RcPingTime * 1000))
                {
                    var isActive = false;

                    var lockTaken = false;
                    try
                    {
                        Monitor.Enter(_activityLock, ref lockTaken);
                        // For example, a last message 10 seconds ago is under the 15 second
                        // window, so the connection counts as active and nothing is done.
                        isActive = DateTime.Now - _lastActivityTime < _activityTimeout;
                    }
                    finally
                    {
                        if (lockTaken)
                            Monitor.Exit(_activityLock);
                    }

                    if (!isActive)
                    {

                        try
                        {
                            UDPSocket.SendData("Pinging RC");

                            var pingResult = false;

                            // A null socket yields false, and the ping is bounded by
                            // WebSocketWait; a timeout leaves pingResult false.
                            var pingingTask = System.Threading.Tasks.Task.Run(() =>
                            {
                                return _webSocket != null && _webSocket.Ping();
                            });

                            if (pingingTask.Wait(ConfigurationFactory.WebSocketWait * 1000))
                                pingResult = pingingTask.Result;

                            // A failed or timed-out ping is turned into an exception so that it
                            // reaches the same reconnect path as a thrown one.
                            if (!pingResult)
                                throw new Exception();
                        }
                        catch (Exception ex)
                        {
                            WriteEvent(EventLogEntryType.Error, "Pinging Device 42 RC failed. Error: {0}\r\n{1}", ex.Message, ex);
                            InitializeWebSocket();
                        }

                        try
                        {
                            // Cleanup and the resend flush happen only on idle cycles.
                            CleanupTemporaryFiles();
                        }
                        catch { }

                        try
                        {
                            ProcessResendResults();
                        }
                        catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteEvent(EventLogEntryType.Error, "Pinger error: {0}\r\n{1}", ex.Message, ex);
            }
            finally
            {
                // Logged on every exit, including a normal one after Stop.
                WriteEvent(EventLogEntryType.Error, "Pinger is exiting");
            }
        }

        /// <summary>
        /// A new DiscoveryRunner is created for each job. Its return value is used as the path of
        /// the result file, and the runner is disposed even when Execute throws.
        /// </summary>
        private string Run(string json)
        {
            DiscoveryRunner discoveryRunner = null;

            try
            {
                discoveryRunner = new DiscoveryRunner();
                return discoveryRunner.Execute(json);
            }
            finally
            {
                Utility.SafeDispose(discoveryRunner);
            }
        }

        /// <summary>
        /// Runs on the socket library's thread. Ping messages do nothing here, but the finally
        /// block still counts them as activity.
        /// </summary>
        private void Message(object sender, WebSocketSharp.MessageEventArgs e)
        {
            try
            {
                if (e.IsPing)
                {
                }
                else if (e.IsText)
                {
                    UDPSocket.SendData("Received job - message id: {0}", Utility.MessageID(e.Data));
                    UDPSocket.SendData(Utility.SecureJson(e.Data, true));
                    // The job is only queued here; JobQueue starts it within about a second if
                    // there is capacity.
                    _jsonJobs.Enqueue(e.Data);
                }
                else if (e.IsBinary)
                {
                    //DO update
                    try
                    {
                        // FileMode.Create overwrites the DLL whose version Start reads; the query
                        // string changes only on a later Start.
                        using (var f = new FileStream(_discoveryUpdatePath, FileMode.Create))
                        {
                            f.Write(e.RawData, 0, e.RawData.Length);
                        }

                        UDPSocket.SendData("Updating DLL");
                    }
                    catch (Exception ex)
                    {
                        WriteEvent(EventLogEntryType.Error, "Exception writting update: {0}", ex);
                    }
                }
            }
            finally
            {
                // In finally so that every message, including one whose handling failed, refreshes
                // the activity time.
                var lockTaken = false;
                try
                {
                    Monitor.Enter(_activityLock, ref lockTaken);
                    _lastActivityTime = DateTime.Now;
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(_activityLock);
                }
            }
        }

        /// <summary>
        /// Returns true while running jobs are fewer than MaxThreads. For example, with MaxThreads
        /// 4 and a counter of 4 it logs and returns false. An exception also gives false.
        /// </summary>
        private bool CanRunJob()
        {
            try
            {
                if (Interlocked.Read(ref _counter) < ConfigurationFactory.MaxThreads)
                    return true;
            }
            catch { }

            UDPSocket.SendData("Cannot run Job {0} >= {1}", Interlocked.Read(ref _counter), ConfigurationFactory.MaxThreads);
            return false;
        }

        private void JobQueue()
        {
            try
            {
                // Init value here to ensure output
                int logCounter = 0;
                // Polls once a second until Stop sets the event.
                while (!_jobQueueEvent.WaitOne(1000))
                {
                    // Logs on the first pass and every 100th, so roughly every 100 seconds.
                    if (logCounter % 100 == 0)
                        UDPSocket.SendData("Jobs Queued {0} Running {1}", _jsonJobs.Count, Interlocked.Read(ref _counter));

                    logCounter++;

                    try
                    {
                        // Starts as many queued jobs as capacity allows in one pass.
                        while (!_jsonJobs.IsEmpty && CanRunJob())
                        {
                            // Without a socket, jobs stay queued until a reconnect; break avoids
                            // spinning on the same condition.
                            if (_webSocket != null)
                            {
                                string queuedJob;
                                if (_jsonJobs.TryDequeue(out queuedJob))
                                {
                                    UDPSocket.SendData("Job dequeued currently queued: {0} running: {1}", _jsonJobs.Count, Interlocked.Read(ref _counter));
                                    UDPSocket.SendData("Queueing job for execution - message id: {0}", Utility.MessageID(queuedJob));
                                    UDPSocket.SendData(Utility.SecureJson(queuedJob, true));
                                    // Incremented before queueing so that the next CanRunJob check
                                    // already counts this job.
                                    Interlocked.Increment(ref _counter);
                                    ThreadPool.QueueUserWorkItem(JobWork, queuedJob);
                                }
                                else
                                {
                                    UDPSocket.SendData("Could not Dequeued job {0} Running {1}", _jsonJobs.Count, Interlocked.Read(ref _counter));
                                }
                            }
                            else
                            {
                                UDPSocket.SendData("[WARNING] Cannot process jobs, websocket not available");
                                break;
                            }
                        }
                    }
                    catch (Exception ex2)
                    {
                        UDPSocket.SendData("Issue in jobqueue {0}", ex2.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                UDPSocket.SendData("jobqueue died {0}", ex.Message);
            }
        }

        /// <summary>
        /// Ignores blank or missing names and logs delete failures instead of throwing.
        /// </summary>
        private void SafeFileDelete(string fileName)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(fileName) && File.Exists(fileName))
                    File.Delete(fileName);
            }
            catch (Exception ex)
            {
                UDPSocket.SendData("File Delete {0} - {1}", fileName, ex.Message);
            }
        }

        private void JobWork(object json)
        {
            var sent = false;
            string resultFile = null;
            try
            {
                resultFile = Run(json as string);

                UDPSocket.SendData("Job completed - message id: {0}, result file: {1}", Utility.MessageID(json as string), resultFile);

                UDPSocket.SendData(Utility.SecureJsonFile(resultFile));

                // On success the completion callback deletes the file; otherwise it queues the
                // file for resend.
                if (_webSocket != null)
                {
                    // websocket here
                    _webSocket.SendAsync(new FileInfo(resultFile), (completed) =>
                    {
                        if (completed)
                            SafeFileDelete(resultFile);
                        else
                            lock (_queuedResendResultLock)
                                _queuedResendResultsFiles.Enqueue(resultFile);
                    });
                    // Here sent means handed to SendAsync, not that delivery finished.
                    sent = true;
                }          
            }
            catch (Exception ex)
            {
                UDPSocket.SendData("Job execution error - message id: {0}, error: {1}", Utility.MessageID(json as string), ex.Message);
            }
            finally
            {
                // Decrement count so we don't get locked.
                Interlocked.Decrement(ref _counter);
                UDPSocket.SendData("Job Counter ===> {0}", Interlocked.Read(ref _counter));

                // For unsent results, a null path means Run threw, so the job JSON is queued;
                // otherwise the file path is queued for ProcessResendResults.
                if (!sent)
                {
                    var lockTaken = false;
                    try
                    {
                        Monitor.Enter(_queuedResendResultLock, ref lockTaken);

                        if (string.IsNullOrWhiteSpace(resultFile))
                            _queuedResendResultsJson.Enqueue(json as string);
                        else if (json is string)
                            _queuedResendResultsFiles.Enqueue(resultFile);
                    }
                    finally
                    {
                        if (lockTaken)
                            Monitor.Exit(_queuedResendResultLock);
                    }
                }
            }
        }

        /// <summary>
        /// Files are sent first, then JSON. Each item is peeked, sent and only then dequeued, so a
        /// send that throws leaves it at the head for the next attempt and stops that loop.
        /// </summary>
        private void ProcessResendResults()
        {
            if (_webSocket != null)
            {
                var lockTaken = false;
                try
                {
                    Monitor.Enter(_queuedResendResultLock, ref lockTaken);

                    try
                    {
                        // Files first
                        while (_queuedResendResultsFiles.Count > 0)
                        {
                            var fileName = _queuedResendResultsFiles.Peek();

                            // A missing file is not sent but is still dequeued.
                            if (File.Exists(fileName))
                                _webSocket.Send(new FileInfo(fileName));

                            _queuedResendResultsFiles.Dequeue();

                            SafeFileDelete(fileName);
                        }

                    }
                    catch (Exception ex)
                    {
                        UDPSocket.SendData("ProcessResendResults - file error: {0}", ex.Message);
                    }

                    try
                    {
                        while (_queuedResendResultsJson.Count > 0)
                        {
                            var json = _queuedResendResultsJson.Peek();

                            // Send is synchronous, so a failure throws here before the item is
                            // dequeued.
                            _webSocket.Send(json);

                            _queuedResendResultsJson.Dequeue();
                        }
                    }
                    catch (Exception ex)
                    {
                        UDPSocket.SendData("ProcessResendResults - json error: {0}", ex.Message);
                    }

                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(_queuedResendResultLock);
                }
            }
        }

        /// <summary>
        /// Deletes files with this extension in the temp directory that were last accessed over a
        /// day ago. For example, one last read 30 hours ago is removed and one read 2 hours ago is
        /// kept.
        /// </summary>
        private void CleanupTemporaryFiles()
        {
            try
            {
                var tempFiles = Directory.GetFiles(Path.GetTempPath(), "*.d42");

                foreach (var file in tempFiles)
                {
                    var fileInfo = new FileInfo(file);
                    if (fileInfo.LastAccessTime < DateTime.Now.AddDays(-1))
                        SafeFileDelete(file);
                }
            }
            catch (Exception ex)
            {
                UDPSocket.SendData("Job Work Error {0}", ex.Message);
            }
        }

        /// <summary>
        /// Writes to both the UDP debug channel and the Windows event log; any failure, such as a
        /// missing event source, is swallowed.
        /// </summary>
        private void WriteEvent(EventLogEntryType type, string format, params object[] args)
        {
            try
            {
                UDPSocket.SendData(format, args);

                EventLog.WriteEntry(EventSource, string.Format(format, args), type);
            }
            catch { }
        }
    }
}
