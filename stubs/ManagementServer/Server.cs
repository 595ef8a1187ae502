// A stand-in for Connect's management server, which commands other machines and is not part of
// this project. It answers the protocol of ../shared/DESIGN.md on System.Net.HttpListener, keeps
// its state in memory (one account, one organization "Pilot", devices made by an Agent's first
// heartbeat), relays sessions between the viewer and the Agent and serves a releases folder
// under /downloads/, and at /get/bundle, without sign-in, the Agent installer that
// agent/latest.json names. A poll hands on what the Agent sent since the last one: the batches'
// metadata in order, their bytes joined, and the file responses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ManagementServer
{
    public sealed class Server : IDisposable
    {
        sealed class Refused : Exception
        {
            public readonly int Status;
            public Refused(int status, string message) : base(message) { Status = status; }
        }
        sealed class Device
        {
            public string Id, Name, Group, Os, Version, Notes = "", Mode = "attended", WanIp, Session, Started, Ended, User;
            public DateTime LastSeen;
            public Dictionary<string, object> Metadata = new Dictionary<string, object>();
            public bool Online { get { return DateTime.UtcNow - LastSeen < TimeSpan.FromSeconds(15); } }
        }
        sealed class Session
        {
            public string Id, Device, User, Quality = "balanced", PendingQuality;
            public bool Ended;
            public readonly List<object> Metadata = new List<object>(), Responses = new List<object>(), Requests = new List<object>();
            public readonly MemoryStream Data = new MemoryStream();
        }
        const string Organization = "pilot";
        const int DeviceLimit = 10;
        readonly object gate = new object();
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        readonly HttpListener listener = new HttpListener();
        readonly string releases, email;
        string password;
        readonly Dictionary<string, string> cookies = new Dictionary<string, string>();
        readonly Dictionary<string, Device> devices = new Dictionary<string, Device>();
        readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        public Server(string prefix, string releases, string email, string password)
        {
            listener.Prefixes.Add(prefix);
            this.releases = releases;
            this.email = email;
            this.password = password;
        }
        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8750/";
            var server = new Server(prefix, args.Length > 1 ? args[1] : "releases", args.Length > 2 ? args[2] : "pilot@example.com",
                args.Length > 3 ? args[3] : "pilot-password");
            server.Start();
            Console.WriteLine("Management server stand-in on " + prefix);
            Thread.Sleep(Timeout.Infinite);
        }
        public void Start()
        {
            listener.Start();
            new Thread(delegate ()
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (HttpListenerException) { return; }
                    ThreadPool.QueueUserWorkItem(delegate { Handle(context); });
                }
            }) { IsBackground = true }.Start();
        }
        public void Dispose() { listener.Close(); }
        void Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            int status = 200;
            byte[] bytes;
            try
            {
                if (path.StartsWith("/downloads/")) bytes = File.ReadAllBytes(Path.Combine(releases, path.Substring(11)));
                else if (path == "/get/bundle") bytes = Bundle(context, out status);
                else
                {
                    object reply;
                    using (var reader = new StreamReader(context.Request.InputStream)) reply = Answer(context, path, reader.ReadToEnd());
                    bytes = Encoding.UTF8.GetBytes(json.Serialize(reply));
                    context.Response.ContentType = "application/json";
                }
            }
            catch (Exception e)
            {
                status = e is Refused ? ((Refused)e).Status : e is FileNotFoundException || e is DirectoryNotFoundException ? 404 : 400;
                bytes = Encoding.UTF8.GetBytes(json.Serialize(new { error = e.Message }));
                context.Response.ContentType = "application/json";
            }
            try
            {
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            // A client that hung up before its reply was written loses it; the others are served.
            catch (Exception e) when (e is IOException || e is HttpListenerException || e is ObjectDisposedException) { }
        }
        /// <summary>
        /// Sends the browser on to the installer that agent/latest.json names, its url relative
        /// to that file; without that file the caller answers 404.
        /// </summary>
        byte[] Bundle(HttpListenerContext context, out int status)
        {
            var latest = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(releases, "agent", "latest.json")));
            context.Response.RedirectLocation = new Uri(new Uri(context.Request.Url, "/downloads/agent/latest.json"), Text(latest, "url")).ToString();
            status = 302;
            return new byte[0];
        }
        object Answer(HttpListenerContext context, string path, string text)
        {
            var body = text.Length == 0 ? new Dictionary<string, object>() : json.Deserialize<Dictionary<string, object>>(text);
            lock (gate)
            {
                if (path == "/api/login") return Login(context, body);
                if (path.StartsWith("/api/agent/")) return Agent(context, path.Substring(11), body);
                Cookie cookie = context.Request.Cookies["session"];
                string user;
                if (cookie == null || !cookies.TryGetValue(cookie.Value, out user)) throw new Refused(401, "Sign in first");
                switch (path)
                {
                    case "/api/dashboard": return Dashboard();
                    case "/api/logout": cookies.Remove(cookie.Value); return new { ok = true };
                    case "/api/change-password": return ChangePassword(body);
                    case "/api/device-details": return Details(Find(body));
                    case "/api/device-update": return Update(Find(body), body);
                    case "/api/deployment-tokens": return Token(body);
                    case "/api/sessions": return Open(Find(body), user);
                    case "/api/sessions/poll": return Poll(Current(body));
                    case "/api/sessions/input": return Input(Current(body), body);
                    case "/api/sessions/end": return End(Current(body));
                }
            }
            throw new Refused(404, "Not found");
        }
        object Login(HttpListenerContext context, Dictionary<string, object> body)
        {
            if (Text(body, "email") != email || Text(body, "password") != password) throw new Refused(401, "Wrong email or password");
            string token = Random(16);
            cookies[token] = email;
            context.Response.AppendHeader("Set-Cookie", "session=" + token + "; Path=/; HttpOnly");
            return new { ok = true };
        }
        object Dashboard()
        {
            return new
            {
                user = new { id = "1", email },
                devices = devices.Values.Select(d => new { id = d.Id, name = d.Name, group_name = d.Group, organization_id = Organization,
                    status = d.Online ? "online" : "offline", os = d.Os, agent_version = d.Version, last_seen = d.LastSeen.ToString("o") }),
                organizations = new[] { new { id = Organization, name = "Pilot", active = true, device_count = devices.Count, device_limit = DeviceLimit } }
            };
        }
        object ChangePassword(Dictionary<string, object> body)
        {
            string next = Text(body, "newPassword") ?? "";
            if (Text(body, "currentPassword") != password) throw new Refused(400, "The current password is wrong");
            if (next.Length < 10) throw new Refused(400, "The new password needs at least 10 characters");
            password = next;
            return new { ok = true };
        }
        object Details(Device device)
        {
            var metadata = new Dictionary<string, object>(device.Metadata);
            metadata["wanIp"] = device.WanIp;
            metadata["connectionStarted"] = device.Started;
            metadata["connectionEnded"] = device.Ended;
            metadata["connectionUser"] = device.User;
            return new { notes = device.Notes, connectionMode = device.Mode, metadata };
        }
        object Update(Device device, Dictionary<string, object> body)
        {
            device.Name = Text(body, "name");
            device.Group = Text(body, "groupName");
            device.Notes = Text(body, "notes");
            return new { ok = true };
        }
        object Token(Dictionary<string, object> body)
        {
            if (Text(body, "organizationId") != Organization) throw new Refused(404, "No such organization");
            if (devices.Count >= DeviceLimit) throw new Refused(400, "The organization has no free device");
            return new { code = Random(5), expiresAt = DateTime.UtcNow.AddHours(24).ToString("o"), group = Text(body, "groupName"),
                connectionMode = Text(body, "connectionMode") };
        }
        object Open(Device device, string user)
        {
            if (!device.Online) throw new Refused(409, "The computer is offline");
            // A new session replaces the computer's current one, which ends.
            if (device.Session != null) sessions[device.Session].Ended = true;
            var session = new Session { Id = Random(16), Device = device.Id, User = user };
            sessions[session.Id] = session;
            device.Session = session.Id;
            device.Started = DateTime.UtcNow.ToString("o");
            device.Ended = null;
            device.User = user;
            return new { session = session.Id };
        }
        object Poll(Session session)
        {
            var reply = new { state = session.Ended ? "ended" : "active", metadata = session.Metadata.ToArray(),
                data = Convert.ToBase64String(session.Data.ToArray()), files = session.Responses.ToArray() };
            session.Metadata.Clear();
            session.Responses.Clear();
            session.Data.SetLength(0);
            return reply;
        }
        object Input(Session session, Dictionary<string, object> body)
        {
            string quality = Text(body, "quality");
            if (quality != null && quality != "fast" && quality != "balanced" && quality != "sharp") throw new Refused(400, "Unknown quality");
            if (quality != null) session.Quality = session.PendingQuality = quality;
            if (body.ContainsKey("file")) session.Requests.Add(body["file"]);
            return new { ok = true };
        }
        object End(Session session)
        {
            if (session.Ended) return new { ok = true };
            session.Ended = true;
            Device device = devices[session.Device];
            device.Session = null;
            device.Ended = DateTime.UtcNow.ToString("o");
            return new { ok = true };
        }
        object Agent(HttpListenerContext context, string call, Dictionary<string, object> body)
        {
            if (call == "heartbeat") return Heartbeat(context, body);
            if (call == "metadata")
            {
                Device device = Find(body, "device");
                device.Metadata = (Dictionary<string, object>)body["metadata"];
                return new { ok = true };
            }
            Session session = Current(body);
            switch (call)
            {
                case "frames":
                    session.Metadata.Add(body["metadata"]);
                    byte[] data = Convert.FromBase64String(Text(body, "data"));
                    session.Data.Write(data, 0, data.Length);
                    return new { ok = true };
                case "input":
                    var reply = new { ended = session.Ended, quality = session.PendingQuality, files = session.Requests.ToArray() };
                    session.PendingQuality = null;
                    session.Requests.Clear();
                    return reply;
                case "files":
                    session.Responses.AddRange(((System.Collections.IEnumerable)body["responses"]).Cast<object>());
                    return new { ok = true };
                case "end": return End(session);
            }
            throw new Refused(404, "Not found");
        }
        object Heartbeat(HttpListenerContext context, Dictionary<string, object> body)
        {
            string id = Text(body, "device");
            Device device;
            if (!devices.TryGetValue(id, out device)) devices[id] = device = new Device { Id = id, Name = Text(body, "name") };
            device.Os = Text(body, "os");
            device.Version = Text(body, "version");
            device.WanIp = context.Request.RemoteEndPoint.Address.ToString();
            device.LastSeen = DateTime.UtcNow;
            Session session = device.Session == null ? null : sessions[device.Session];
            return new { session = device.Session, quality = session == null ? null : session.Quality };
        }
        Device Find(Dictionary<string, object> body, string key = "id")
        {
            Device device;
            if (!devices.TryGetValue(Text(body, key) ?? "", out device)) throw new Refused(404, "No such computer");
            return device;
        }
        Session Current(Dictionary<string, object> body)
        {
            Session session;
            if (!sessions.TryGetValue(Text(body, "session") ?? "", out session)) throw new Refused(404, "No such session");
            return session;
        }
        static string Text(Dictionary<string, object> body, string key)
        {
            object value;
            return body.TryGetValue(key, out value) && value != null ? Convert.ToString(value) : null;
        }
        static string Random(int bytes)
        {
            byte[] data = new byte[bytes];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(data);
            return BitConverter.ToString(data).Replace("-", "").ToLowerInvariant();
        }
    }
}
