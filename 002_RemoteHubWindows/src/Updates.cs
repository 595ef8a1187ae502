using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
// One file for the viewer and the Agent: it holds no WPF type.
namespace Connect.Updates {
public class ReleaseInfo {
    public string version { get; set; }
    public string url { get; set; }
    public string sha256 { get; set; }
}
public static class ReleasePolicy {
    /// <summary>
    /// Dotted numbers are compared in order, a missing one counting as 0; on equal numbers a
    /// release is newer than a pre-release ("0.24.15" is newer than "0.24.15-preview.1").
    /// </summary>
    public static bool Newer(string candidate, string installed) {
        long[] a = Numbers(candidate), b = Numbers(installed);
        for (int i = 0; i < Math.Max(a.Length, b.Length); i++) { long x = i < a.Length ? a[i] : 0, y = i < b.Length ? b[i] : 0; if (x != y) return x > y; }
        return !candidate.Contains('-') && installed.Contains('-');
    }
    private static long[] Numbers(string version) { return version.Split('-')[0].Split('.').Select(long.Parse).ToArray(); }
}
/// <summary>
/// The release feed of one channel ("windows" for the viewer, "agent" for the Agent) under the
/// UpdateFeed setting.
/// </summary>
public class WindowsUpdates {
    private readonly string channel;
    private DateTime? lastCheck;
    public WindowsUpdates(string channel) { this.channel = channel; }
    public bool Due { get { return lastCheck == null || DateTime.UtcNow - lastCheck.Value > TimeSpan.FromHours(6); } }
    public async Task<ReleaseInfo> CheckAsync() {
        lastCheck = DateTime.UtcNow;
        var latest = new Uri((ConfigurationManager.AppSettings["UpdateFeed"] ?? "http://127.0.0.1:8750/downloads").TrimEnd('/') + "/" + channel + "/latest.json");
        using (var web = new HttpClient()) {
            ReleaseInfo release = new JavaScriptSerializer().Deserialize<ReleaseInfo>(await web.GetStringAsync(latest).ConfigureAwait(false));
            // The url may be relative to latest.json.
            release.url = new Uri(latest, release.url).AbsoluteUri; return release;
        }
    }
    /// <summary>
    /// Returns the downloaded installer's path once its SHA-256 matched; otherwise deletes it and throws.
    /// </summary>
    public async Task<string> DownloadAsync(ReleaseInfo release) {
        string path = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(release.url).LocalPath));
        using (var web = new HttpClient()) using (Stream stream = await web.GetStreamAsync(release.url).ConfigureAwait(false)) using (FileStream file = File.Create(path)) await stream.CopyToAsync(file).ConfigureAwait(false);
        string hash; using (var sha = SHA256.Create()) using (var file = File.OpenRead(path)) hash = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "");
        if (!string.Equals(hash, release.sha256, StringComparison.OrdinalIgnoreCase)) { File.Delete(path); throw new InvalidDataException("The downloaded installer does not match its SHA-256."); }
        return path;
    }
    public void RunInstaller(string path, string arguments, bool wait) {
        using (Process process = Process.Start(new ProcessStartInfo(path, arguments) { UseShellExecute = false })) if (wait) process.WaitForExit();
    }
}
}
