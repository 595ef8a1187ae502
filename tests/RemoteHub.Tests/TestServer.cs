extern alias viewer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using viewer::RemoteHub.Windows;

namespace RemoteHub.Tests
{
    /// <summary>
    /// One stand-in management server for the whole run, on the port that App.config's UpdateFeed
    /// names, with a releases folder of its own.
    /// </summary>
    static class TestServer
    {
        internal const string Address = "http://127.0.0.1:8760", Email = "pilot@example.com", Password = "pilot-password";
        internal static readonly string Releases = Path.Combine(Path.GetTempPath(), "remotehub-releases-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Lazy starts the server once, on first use, and shares it for the whole run.
        /// </summary>
        static readonly Lazy<ManagementServer.Server> server = new Lazy<ManagementServer.Server>(delegate
        {
            // The listener prefix is the address with a trailing slash.
            var started = new ManagementServer.Server(Address + "/", Releases, Email, Password);
            started.Start();
            return started;
        });
        /// <summary>
        /// ToString only forces the lazy value so the server starts.
        /// </summary>
        internal static void Run() { Directory.CreateDirectory(Releases); server.Value.ToString(); }
        /// <summary>
        /// A viewer client signed in to the stand-in.
        /// </summary>
        internal static Client SignIn(string address = Address)
        {
            Run();
            var client = new Client(address, "");
            // Waiting on the login means the session cookie is held before the client is returned.
            client.Send<Reply>("/api/login", new { email = Email, password = Password }).Wait();
            return client;
        }
        internal static Dictionary<string, object> Call(Client client, string path, object body)
        {
            return client.Send<Dictionary<string, object>>(path, body).Result;
        }
        /// <summary>
        /// The condition is checked before each step; the step runs between checks, for example to
        /// pump window messages, and a TimeoutException ends the wait once the time is up.
        /// </summary>
        internal static void Until(Func<bool> condition, Action step = null, int seconds = 15)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end) throw new TimeoutException();
                if (step != null) step();
                Thread.Sleep(10);
            }
        }
        internal static T Field<T>(object owner, string name)
        {
            // A wrong field name makes GetField return null and this throw NullReferenceException.
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }
    }
}
