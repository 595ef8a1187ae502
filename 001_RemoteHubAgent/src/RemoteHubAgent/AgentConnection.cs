using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Connect.Updates;
using RemoteHubShared;

namespace RemoteHubAgent
{
    /// <summary>
    /// The Agent's side of the server protocol. One thread runs Step, and AgentSchedule decides
    /// which calls are due; the window only hears about it through Changed and UpdateAvailable.
    /// </summary>
    sealed class AgentConnection : IDisposable
    {
        sealed class HeartbeatReply { public string session { get; set; } public string quality { get; set; } }
        sealed class InputReply { public bool ended { get; set; } public string quality { get; set; } public FileRequest[] files { get; set; } }
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        readonly string device;
        readonly Func<long> clock;
        readonly AgentSchedule schedule;
        readonly AdaptiveQualityPolicy policy = new AdaptiveQualityPolicy();
        readonly FileTransfer transfers = new FileTransfer();
        internal readonly WindowsUpdates Updates = new WindowsUpdates("agent");
        internal readonly string Server;
        volatile bool stopped, disconnectRequested;
        volatile string session;
        /// <summary>
        /// Null until the first heartbeat; the status changes only when this does, so an end
        /// message stays until the server is lost or back.
        /// </summary>
        bool? online;
        VideoEngine engine;
        /// <summary>
        /// The status text (untranslated) and whether a session is active.
        /// </summary>
        internal event Action<string, bool> Changed;
        internal event Action<ReleaseInfo> UpdateAvailable;
        internal AgentConnection(string server, string device, Func<long> milliseconds = null)
        {
            Server = server.TrimEnd('/');
            this.device = device;
            Stopwatch lifetime = Stopwatch.StartNew();
            clock = milliseconds ?? (() => lifetime.ElapsedMilliseconds);
            schedule = new AgentSchedule(clock);
        }
        internal bool SessionActive { get { return session != null; } }
        internal void Start() { new Thread(Run) { IsBackground = true }.Start(); }
        void Run()
        {
            while (!stopped)
            {
                Step();
                Thread.Sleep(10);
            }
            if (engine != null) engine.Dispose();
        }
        internal void Disconnect() { disconnectRequested = true; }
        internal void Step()
        {
            if (disconnectRequested)
            {
                disconnectRequested = false;
                if (session != null) EndLocally("Disconnected locally");
            }
            if (schedule.HeartbeatDue) Heartbeat();
            if (session == null)
            {
                if (Updates.Due) CheckForUpdate();
                return;
            }
            try
            {
                if (schedule.CaptureDue) Capture();
                if (session != null && schedule.InputDue) Input();
                if (session != null && schedule.MetadataDue) Metadata();
            }
            catch (WebException)
            {
                EndSession("Connection lost — control stopped");
                online = false;
            }
        }
        void Heartbeat()
        {
            schedule.DelayHeartbeat(2000);
            HeartbeatReply reply;
            try
            {
                reply = Post<HeartbeatReply>("/api/agent/heartbeat", new { device, name = Environment.MachineName,
                    os = Environment.OSVersion.VersionString, version = AgentBuildInfo.Version });
            }
            catch (WebException)
            {
                if (session != null) EndSession("Connection lost — control stopped");
                else if (online != false) Report("Connecting to " + Server, false);
                online = false;
                return;
            }
            if (session == null && reply.session != null) StartSession(reply.session, reply.quality);
            else if (online != true && session == null) Report("Online — waiting for connection request", false);
            online = true;
        }
        void StartSession(string id, string quality)
        {
            session = id;
            policy.Select(quality);
            schedule.ResetSession();
            Report("REMOTE CONTROL ACTIVE — use Disconnect to stop", true);
            OpenEngine();
        }
        /// <summary>
        /// (Re)starts the video helper at the active profile; without one the session cannot run.
        /// </summary>
        void OpenEngine()
        {
            if (engine != null) engine.Dispose();
            try { engine = new VideoEngine(0, policy.Active); }
            catch (NotSupportedException e)
            {
                engine = null;
                EndLocally(e.Message);
            }
        }
        void Capture()
        {
            schedule.DelayCapture(50);
            engine.Ping();
            object metadata;
            byte[] batch;
            try { batch = engine.Batch(out metadata); }
            catch (IOException)
            {
                OpenEngine();
                return;
            }
            if (batch == null) return;
            long started = clock();
            Post<object>("/api/agent/frames", new { session, metadata, data = Convert.ToBase64String(batch) });
            if (policy.Report(clock() - started) != null) OpenEngine();
        }
        void Input()
        {
            schedule.DelayInput(100);
            InputReply reply = Post<InputReply>("/api/agent/input", new { session });
            if (reply.ended)
            {
                EndSession("Session ended");
                return;
            }
            if (reply.files != null && reply.files.Length > 0)
                Post<object>("/api/agent/files", new { session, responses = reply.files.Select(transfers.Handle).ToArray() });
            if (reply.quality == null) return;
            string active = policy.Active;
            policy.Select(reply.quality);
            if (policy.Active != active) OpenEngine();
        }
        void Metadata()
        {
            schedule.DelayMetadata(30000);
            Post<object>("/api/agent/metadata", new { device, metadata = new {
                deviceName = Environment.MachineName, osVersion = Environment.OSVersion.VersionString,
                lanIp = LanAddress(), loggedInUser = Environment.UserName,
                uptimeSeconds = (uint)Environment.TickCount / 1000, unattendedEnabled = false } });
        }
        static string LanAddress()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(x => x.OperationalStatus == OperationalStatus.Up && x.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(x => x.GetIPProperties().UnicastAddresses).Select(x => x.Address)
                .Where(x => x.AddressFamily == AddressFamily.InterNetwork).Select(x => x.ToString()).FirstOrDefault();
        }
        void CheckForUpdate()
        {
            ReleaseInfo release;
            try { release = Updates.CheckAsync().Result; }
            catch (AggregateException) { return; }
            if (ReleasePolicy.Newer(release.version, AgentBuildInfo.Version) && UpdateAvailable != null && !stopped) UpdateAvailable(release);
        }
        /// <summary>
        /// Ends the session here and tells the server; a server that cannot be reached learns it
        /// from the missing heartbeat.
        /// </summary>
        void EndLocally(string message)
        {
            string ended = session;
            EndSession(message);
            try { Post<object>("/api/agent/end", new { session = ended }); }
            catch (WebException) { }
        }
        void EndSession(string message)
        {
            session = null;
            if (engine != null) engine.Dispose();
            engine = null;
            schedule.HeartbeatNow();
            Report(message, false);
        }
        void Report(string text, bool active)
        {
            // Once the window has closed, nothing is reported to it.
            if (Changed != null && !stopped) Changed(text, active);
        }
        T Post<T>(string path, object body)
        {
            var request = (HttpWebRequest)WebRequest.Create(Server + path);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Timeout = 10000;
            byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(body));
            using (Stream stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            using (WebResponse response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
                return json.Deserialize<T>(reader.ReadToEnd());
        }
        public void Dispose()
        {
            stopped = true;
            VideoEngine current = engine;
            if (current != null) current.Dispose();
        }
    }
}
