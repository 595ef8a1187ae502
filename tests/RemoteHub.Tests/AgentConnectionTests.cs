extern alias viewer;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using RemoteHubAgent;
using RemoteHubShared;
using viewer::RemoteHub.Windows;
using Xunit;

namespace RemoteHub.Tests
{
    public class AgentConnectionTests : IDisposable
    {
        readonly string device = Guid.NewGuid().ToString("N");
        readonly List<string> statuses = new List<string>();
        AgentConnection connection;
        public void Dispose() { connection.Dispose(); }
        /// <summary>
        /// Opens a session from the viewer's side and steps the connection until it runs.
        /// </summary>
        string Open(Client viewer, AgentConnection connection)
        {
            TestServer.Until(() => Computer(viewer) != null && Computer(viewer).Online, connection.Step);
            string session = (string)TestServer.Call(viewer, "/api/sessions", new { id = device })["session"];
            TestServer.Until(() => connection.SessionActive, connection.Step);
            return session;
        }
        AgentConnection Connection(string server = TestServer.Address)
        {
            connection = new AgentConnection(server, device);
            connection.Changed += (text, active) => statuses.Add(text);
            return connection;
        }
        Computer Computer(Client viewer)
        {
            return viewer.Send<Dashboard>("/api/dashboard").Result.devices.SingleOrDefault(x => x.id == device);
        }
        static Dictionary<string, object>[] Batches(Dictionary<string, object> poll)
        {
            return ((IEnumerable)poll["metadata"]).Cast<Dictionary<string, object>>().ToArray();
        }
        static Dictionary<string, object> Poll(Client viewer, string session)
        {
            return TestServer.Call(viewer, "/api/sessions/poll", new { session });
        }
        [Fact]
        public void ASessionBringsBatchesAndMetadataAndAnEndFromEitherSideStopsTheEngine()
        {
            Client viewer = TestServer.SignIn();
            AgentConnection connection = Connection();
            string session = Open(viewer, connection);
            Dictionary<string, object> poll = null;
            TestServer.Until(() => Batches(poll = Poll(viewer, session)).Length > 0, connection.Step);
            Assert.Equal("active", poll["state"]);
            Assert.Equal(1920, Batches(poll)[0]["width"]);
            Assert.Equal(Convert.FromBase64String((string)poll["data"]).Length,
                Batches(poll).Sum(x => VideoEngineTests.Frames(x).Sum(frame => (int)frame["length"])));
            var metadata = (Dictionary<string, object>)TestServer.Call(viewer, "/api/device-details", new { id = device })["metadata"];
            Assert.Equal(Environment.MachineName, metadata["deviceName"]);
            Assert.Equal(Environment.UserName, metadata["loggedInUser"]);
            Assert.Equal(false, metadata["unattendedEnabled"]);
            Assert.True(metadata.ContainsKey("osVersion") && metadata.ContainsKey("lanIp") && (int)metadata["uptimeSeconds"] > 0);

            TestServer.Call(viewer, "/api/sessions/end", new { session });
            TestServer.Until(() => !connection.SessionActive, connection.Step);
            Assert.Null(TestServer.Field<VideoEngine>(connection, "engine"));

            session = Open(viewer, connection);
            connection.Disconnect();
            connection.Step();
            Assert.Null(TestServer.Field<VideoEngine>(connection, "engine"));
            Assert.Equal("ended", Poll(viewer, session)["state"]);
            Assert.Equal(new[] { "Online — waiting for connection request", "REMOTE CONTROL ACTIVE — use Disconnect to stop", "Session ended",
                "REMOTE CONTROL ACTIVE — use Disconnect to stop", "Disconnected locally" }, statuses);
        }
        [Fact]
        public void BehindASlowLinkTheUploadsGoOnAndRestartTheEngineAtFast()
        {
            using (var link = new SlowLink())
            {
                AgentConnection connection = Connection(link.Address);
                Client viewer = TestServer.SignIn();
                string session = Open(viewer, connection);
                TestServer.Until(() => Batches(Poll(viewer, session)).Any(x => (int)x["width"] == 1280), connection.Step, 30);
            }
        }
        [Fact]
        public void AQualityFromTheInputReplyRestartsTheEngineAtThatProfile()
        {
            AgentConnection connection = Connection();
            Client viewer = TestServer.SignIn();
            string session = Open(viewer, connection);
            TestServer.Call(viewer, "/api/sessions/input", new { session, quality = "sharp" });
            TestServer.Until(() => Batches(Poll(viewer, session)).Any(x => (int)VideoEngineTests.Frames(x)[0]["length"] == 25000), connection.Step);
        }
        [Fact]
        public void AnEngineErrorRestartsTheEngine()
        {
            AgentConnection connection = Connection();
            Client viewer = TestServer.SignIn();
            string session = Open(viewer, connection);
            VideoEngine engine = null;
            TestServer.Until(() => (engine = TestServer.Field<VideoEngine>(connection, "engine")) != null, connection.Step);
            TestServer.Field<Process>(engine, "process").Kill();
            TestServer.Until(() => Batches(Poll(viewer, session)).Any(x => (string)x["epoch"] != engine.Epoch), connection.Step);
            Assert.True(connection.SessionActive);
        }
        [Fact]
        public void AServerLostDuringASessionEndsIt()
        {
            const string address = "http://127.0.0.1:8761";
            using (var server = new ManagementServer.Server(address + "/", TestServer.Releases, TestServer.Email, TestServer.Password))
            {
                server.Start();
                AgentConnection connection = Connection(address);
                Open(TestServer.SignIn(address), connection);
                server.Dispose();
                TestServer.Until(() => !connection.SessionActive, connection.Step);
                Assert.Equal("Connection lost — control stopped", statuses.Last());
            }
        }
        [Fact]
        public void AFileRequestFromTheViewerIsAnsweredAtThePoll()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), device)).FullName;
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "hello");
            AgentConnection connection = Connection();
            Client viewer = TestServer.SignIn();
            string session = Open(viewer, connection);
            TestServer.Call(viewer, "/api/sessions/input", new { session, file = new { requestId = "r1", operation = "list", path = folder } });
            object[] files = null;
            TestServer.Until(() => (files = ((IEnumerable)Poll(viewer, session)["files"]).Cast<object>().ToArray()).Length > 0, connection.Step);
            var response = (Dictionary<string, object>)files.Single();
            Assert.Equal(new object[] { "r1", true }, new[] { response["requestId"], response["ok"] });
            var entry = (Dictionary<string, object>)((IEnumerable)response["entries"]).Cast<object>().Single();
            Assert.Equal(new object[] { "notes.txt", false, 5 }, new[] { entry["name"], entry["isDirectory"], entry["size"] });
        }
    }
    /// <summary>
    /// A link on this machine to the test server that hands on each chunk 400 ms after it came,
    /// both ways, with no limit on throughput.
    /// </summary>
    sealed class SlowLink : IDisposable
    {
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        internal SlowLink()
        {
            listener.Start();
            Task.Run(async delegate
            {
                while (true)
                {
                    Socket agent;
                    try { agent = await listener.AcceptSocketAsync(); }
                    catch (ObjectDisposedException) { return; }
                    var server = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    server.Connect(new Uri(TestServer.Address).Host, new Uri(TestServer.Address).Port);
                    Pump(agent, server);
                    Pump(server, agent);
                }
            });
        }
        internal string Address { get { return "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port; } }
        static void Pump(Socket from, Socket to)
        {
            var chunks = new System.Collections.Concurrent.BlockingCollection<Tuple<DateTime, byte[]>>();
            Task.Run(delegate
            {
                var buffer = new byte[65536];
                int read;
                try { while ((read = from.Receive(buffer)) > 0) chunks.Add(Tuple.Create(DateTime.UtcNow.AddMilliseconds(400), buffer.Take(read).ToArray())); }
                catch (SocketException) { }
                chunks.CompleteAdding();
            });
            Task.Run(delegate
            {
                try
                {
                    foreach (Tuple<DateTime, byte[]> chunk in chunks.GetConsumingEnumerable())
                    {
                        TimeSpan wait = chunk.Item1 - DateTime.UtcNow;
                        if (wait > TimeSpan.Zero) Thread.Sleep(wait);
                        to.Send(chunk.Item2);
                    }
                    to.Shutdown(SocketShutdown.Send);
                }
                catch (SocketException) { }
            });
        }
        public void Dispose() { listener.Stop(); }
    }
    [Collection("WinForms")]
    public class AgentUpdateTests
    {
        static string[] Notices(string version)
        {
            string folder = Directory.CreateDirectory(Path.Combine(TestServer.Releases, "agent")).FullName;
            File.WriteAllText(Path.Combine(folder, "latest.json"), "{\"version\":\"" + version + "\",\"url\":\"setup.exe\",\"sha256\":\"\"}");
            var connection = new AgentConnection(TestServer.Address, "update-" + version);
            using (var window = new AgentWindow(connection))
            {
                window.Handle.ToString();
                // Off the window's thread, as the connection's own loop runs it.
                Task.Run(new Action(connection.Step)).Wait();
                Application.DoEvents();
                UpdateNoticeForm[] notices = Application.OpenForms.OfType<UpdateNoticeForm>().ToArray();
                string[] texts = notices.Select(x => x.Controls[0].Controls[0].Text).ToArray();
                foreach (UpdateNoticeForm notice in notices) notice.Close();
                return texts;
            }
        }
        [Fact]
        public void ANewerAgentReleaseOpensTheNoticeAndAnEqualOneNone()
        {
            TestServer.Run();
            Assert.Empty(Notices(AgentBuildInfo.Version));
            Assert.Equal(new[] { "Connect Agent 0.24.15 is available.\nInstalled: 0.24.15-preview.1" }, Notices("0.24.15"));
        }
    }
}
