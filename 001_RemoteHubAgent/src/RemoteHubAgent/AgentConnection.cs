using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Connect.Updates;
using RemoteHubShared;

namespace RemoteHubAgent
{
    /// <summary>
    /// The Agent's side of the server protocol. One thread runs Step, and AgentSchedule decides
    /// which calls are due; while a session runs, its captures and uploads have a thread of their
    /// own. The window only hears about it through Changed and UpdateAvailable.
    /// </summary>
    sealed class AgentConnection : IDisposable
    {
        sealed class HeartbeatReply { public string session { get; set; } public string quality { get; set; } }
        sealed class InputReply { public bool ended { get; set; } public string quality { get; set; } public FileRequest[] files { get; set; } }
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        readonly string device;
        readonly AgentSchedule schedule = new AgentSchedule();
        readonly AdaptiveQualityPolicy policy = new AdaptiveQualityPolicy();
        readonly FileTransfer transfers = new FileTransfer();
        internal readonly WindowsUpdates Updates = new WindowsUpdates("agent");
        internal readonly string Server;
        volatile bool stopped, disconnectRequested;
        volatile string session;
        /// <summary>
        /// Counts the sessions started, so that a session restarted under the same id has one
        /// streaming thread.
        /// </summary>
        volatile int started;
        /// <summary>
        /// Null until the first heartbeat; the status changes only when this does, so an end
        /// message stays until the server is lost or back.
        /// </summary>
        bool? online;
        VideoEngine engine;
        /// <summary>
        /// Guards session, engine, policy and online between the two threads.
        /// </summary>
        readonly object gate = new object();
        /// <summary>
        /// The status text (untranslated) and whether a session is active.
        /// </summary>
        internal event Action<string, bool> Changed;
        internal event Action<ReleaseInfo> UpdateAvailable;
        internal AgentConnection(string server, string device)
        {
            Server = server.TrimEnd('/');
            this.device = device;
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
                EndLocally("Disconnected locally");
            }
            if (schedule.HeartbeatDue) Heartbeat();
            string current = session;
            if (current == null)
            {
                if (Updates.Due) CheckForUpdate();
                return;
            }
            try
            {
                if (schedule.InputDue) Input(current);
                if (session == current && schedule.MetadataDue) Metadata();
            }
            catch (WebException) { Lost(current); }
        }
        void Lost(string id)
        {
            lock (gate)
            {
                if (session != id) return;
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
                lock (gate)
                {
                    if (session != null) EndSession("Connection lost — control stopped");
                    else if (online != false) Report("Connecting to " + Server, false);
                    online = false;
                }
                return;
            }
            lock (gate)
            {
                if (session == null && reply.session != null) StartSession(reply.session, reply.quality);
                else if (online != true && session == null) Report("Online — waiting for connection request", false);
                online = true;
            }
        }
        void StartSession(string id, string quality)
        {
            session = id;
            policy.Select(quality);
            schedule.ResetSession();
            Report("REMOTE CONTROL ACTIVE — use Disconnect to stop", true);
            OpenEngine();
            int number = ++started;
            new Thread(() => Stream(id, number)) { IsBackground = true }.Start();
        }
        /// <summary>
        /// Captures and uploads for one session, so that on a slow link the batches never wait
        /// behind the heartbeat, input and metadata calls and turn stale.
        /// </summary>
        void Stream(string id, int number)
        {
            while (!stopped && session == id && started == number)
            {
                try { if (schedule.CaptureDue) Capture(id); }
                catch (WebException) { Lost(id); }
                Thread.Sleep(10);
            }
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
        void Capture(string id)
        {
            schedule.DelayCapture(50);
            object metadata;
            byte[] batch;
            lock (gate)
            {
                if (session != id) return;
                engine.Ping();
                try { batch = engine.Batch(out metadata); }
                catch (IOException)
                {
                    OpenEngine();
                    return;
                }
            }
            if (batch == null) return;
            Stopwatch roundTrip = Stopwatch.StartNew();
            Post<object>("/api/agent/frames", new { session = id, metadata, data = Convert.ToBase64String(batch) });
            lock (gate) if (session == id && policy.Report(roundTrip.ElapsedMilliseconds) != null) OpenEngine();
        }
        void Input(string id)
        {
            schedule.DelayInput(100);
            InputReply reply = Post<InputReply>("/api/agent/input", new { session = id });
            if (reply.ended)
            {
                lock (gate) if (session == id) EndSession("Session ended");
                return;
            }
            if (reply.files != null && reply.files.Length > 0)
                Post<object>("/api/agent/files", new { session = id, responses = reply.files.Select(transfers.Handle).ToArray() });
            if (reply.quality == null) return;
            lock (gate)
            {
                string active = policy.Active;
                policy.Select(reply.quality);
                if (session == id && policy.Active != active) OpenEngine();
            }
        }
        void Metadata()
        {
            schedule.DelayMetadata(30000);
            var metadata = new Dictionary<string, object> {
                { "deviceName", Environment.MachineName }, { "osVersion", Environment.OSVersion.VersionString },
                { "lanIp", LanAddress() }, { "loggedInUser", Environment.UserName },
                { "uptimeSeconds", (uint)Environment.TickCount / 1000 }, { "unattendedEnabled", false } };
            uint? idle = IdleSeconds();
            if (idle != null) metadata["idleSeconds"] = idle.Value;
            Post<object>("/api/agent/metadata", new { device, metadata });
        }
        [StructLayout(LayoutKind.Sequential)]
        struct LastInputInfo { public uint cbSize, dwTime; }
        [DllImport("user32.dll")]
        static extern bool GetLastInputInfo(ref LastInputInfo info);
        /// <summary>
        /// Whole seconds since the user's last keyboard or mouse input; null where Windows'
        /// GetLastInputInfo does not exist (Mono on Linux), so that the key is left out.
        /// </summary>
        static uint? IdleSeconds()
        {
            var info = new LastInputInfo { cbSize = (uint)Marshal.SizeOf(typeof(LastInputInfo)) };
            try { if (!GetLastInputInfo(ref info)) return null; }
            catch (DllNotFoundException) { return null; }
            catch (EntryPointNotFoundException) { return null; }
            return ((uint)Environment.TickCount - info.dwTime) / 1000;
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
            string ended;
            lock (gate)
            {
                ended = session;
                if (ended == null) return;
                EndSession(message);
            }
            try { Post<object>("/api/agent/end", new { session = ended }); }
            catch (WebException) { }
        }
        /// <summary>
        /// Called under gate by whichever thread learns of the end.
        /// </summary>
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
