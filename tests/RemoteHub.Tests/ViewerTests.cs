extern alias viewer;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using viewer::Connect.Updates;
using viewer::RemoteHub.Windows;
using Xunit;

namespace RemoteHub.Tests
{
    public class ViewerTests
    {
        static ApiException Refusal(Action call)
        {
            // Wait and Result wrap the client's exception in an AggregateException.
            return Assert.IsType<ApiException>(Assert.Throws<AggregateException>(call).InnerException);
        }
        [Fact]
        public void SignInSendsTheCookieWithTheDashboardAndAWrongPasswordIsRefused()
        {
            TestServer.Run();
            // The address is given with spaces and a trailing slash, which the client trims.
            var client = new Client(" " + TestServer.Address + "/ ", "");
            Assert.Equal(401, Refusal(() => client.Send<Dashboard>("/api/dashboard").Wait()).Status);
            ApiException wrong = Refusal(() => client.Send<Reply>("/api/login", new { email = TestServer.Email, password = "wrong" }).Wait());
            Assert.Equal(new object[] { 401, "Wrong email or password" }, new object[] { wrong.Status, wrong.Message });
            Assert.True(client.Send<Reply>("/api/login", new { email = TestServer.Email, password = TestServer.Password }).Result.ok);
            Dashboard dashboard = client.Send<Dashboard>("/api/dashboard").Result;
            Assert.Equal(TestServer.Email, dashboard.user.email);
            Assert.NotNull(dashboard.devices);
        }
        [Fact]
        public void PreferencesGiveThePasswordBackOnlyForTheSameAddressEmailAndPinUntilCleared()
        {
            string password;
            new Preferences().StoreLogin("http://a", "me@example.com", "AB:CD", "secret-password", true);
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Connect", "preferences.json");
            // The stored password never appears as plain text in the preferences file.
            Assert.DoesNotContain("secret-password", File.ReadAllText(file));
            Preferences preferences = Preferences.Load();
            // A trailing slash on the address still matches, but a different address, email or pin
            // does not.
            Assert.True(preferences.TryGetPassword("http://a/", "me@example.com", "AB:CD", out password));
            Assert.Equal("secret-password", password);
            Assert.False(preferences.TryGetPassword("http://b", "me@example.com", "AB:CD", out password));
            Assert.False(preferences.TryGetPassword("http://a", "you@example.com", "AB:CD", out password));
            Assert.False(preferences.TryGetPassword("http://a", "me@example.com", "", out password));
            preferences.ClearLogin();
            Assert.False(Preferences.Load().TryGetPassword("http://a", "me@example.com", "AB:CD", out password));
            // Storing with the last flag false keeps no password to give back.
            preferences.StoreLogin("http://a", "me@example.com", "AB:CD", "secret-password", false);
            Assert.False(Preferences.Load().TryGetPassword("http://a", "me@example.com", "AB:CD", out password));
        }
        [Fact]
        public void NewerComparesTheNumbersInOrderAndPutsAReleaseAfterItsPreRelease()
        {
            // Parts compare as numbers in order, so 9 is older than 12, and 1.1 beats 1.0.12 at
            // the second part.
            Assert.True(ReleasePolicy.Newer("1.0.13", "1.0.12"));
            Assert.True(ReleasePolicy.Newer("1.1", "1.0.12"));
            Assert.False(ReleasePolicy.Newer("1.0.9", "1.0.12"));
            Assert.False(ReleasePolicy.Newer("1.0.12", "1.0.12"));
            // A release is newer than its own pre-release, never the other way round.
            Assert.True(ReleasePolicy.Newer("0.24.15", "0.24.15-preview.1"));
            Assert.False(ReleasePolicy.Newer("0.24.15-preview.1", "0.24.15"));
        }
        [Fact]
        public void UpdatesFindANewerReleaseAndRefuseADownloadWhoseHashDiffers()
        {
            TestServer.Run();
            string folder = Directory.CreateDirectory(Path.Combine(TestServer.Releases, "windows")).FullName;
            byte[] installer = Encoding.UTF8.GetBytes("installer " + Guid.NewGuid());
            File.WriteAllBytes(Path.Combine(folder, "ConnectSetup.exe"), installer);
            string hash;
            // The hash is left in upper case, and the download below still passes with it.
            using (SHA256 sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(installer)).Replace("-", "");
            File.WriteAllText(Path.Combine(folder, "latest.json"), "{\"version\":\"1.0.13\",\"url\":\"ConnectSetup.exe\",\"sha256\":\"" + hash + "\"}");
            var updates = new WindowsUpdates("windows");
            // A check is due before the first check and not right after it.
            Assert.True(updates.Due);
            ReleaseInfo release = updates.CheckAsync().Result;
            Assert.False(updates.Due);
            Assert.True(ReleasePolicy.Newer(release.version, "1.0.12"));
            // The relative url in latest.json resolves under the server's downloads folder for
            // this platform.
            Assert.Equal(TestServer.Address + "/downloads/windows/ConnectSetup.exe", release.url);
            string path = updates.DownloadAsync(release).Result;
            Assert.Equal(installer, File.ReadAllBytes(path));
            release.sha256 = new string('0', 64);
            // A hash mismatch throws InvalidDataException and leaves no file at the download path.
            Assert.IsType<InvalidDataException>(Assert.Throws<AggregateException>(() => updates.DownloadAsync(release).Wait()).InnerException);
            Assert.False(File.Exists(path));
        }
    }
}
