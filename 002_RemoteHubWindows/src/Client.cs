using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
namespace RemoteHub.Windows {
public class ApiException : Exception {
    public int Status { get; private set; }
    public ApiException(int status, string message) : base(message) { Status = status; }
}
public class Reply { public bool ok { get; set; } }
public class User { public string id { get; set; } public string email { get; set; } }
public class Computer {
    public string id { get; set; } public string name { get; set; } public string group_name { get; set; } public string organization_id { get; set; }
    public string status { get; set; } public string os { get; set; } public string agent_version { get; set; } public string last_seen { get; set; }
    public bool Online { get { return status == "online"; } }
    public string Group { get { return group_name ?? "General"; } }
}
public class Dashboard { public User user { get; set; } public Computer[] devices { get; set; } }
public class DeploymentDashboard { public Organization[] organizations { get; set; } }
public class Organization {
    public string id { get; set; } public string name { get; set; } public bool active { get; set; } public int device_count { get; set; } public int device_limit { get; set; }
    public bool CanEnroll { get { return active && device_count < device_limit; } }
    public string DeploymentLabel { get { return name + " · " + device_count + "/" + device_limit; } }
}
/// <summary>
/// Calls the management server: GET without a body, POST JSON with one. The login cookie lives in
/// one container, so it goes with every later call of this client.
/// </summary>
public class Client {
    private readonly CookieContainer cookies = new CookieContainer();
    private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    public string Address { get; private set; }
    public string Pin { get; private set; }
    public Client(string address, string pin) { Address = (address ?? "").Trim().TrimEnd('/'); Pin = (pin ?? "").Trim(); }
    public async Task<T> Send<T>(string path, object body = null) {
        var request = (HttpWebRequest)WebRequest.Create(Address + path); request.CookieContainer = cookies; request.Accept = "application/json";
        // With a pin, only the certificate whose SHA-256 equals it is accepted (hex, any case, separators ignored).
        string pin = new string(Pin.Where(Uri.IsHexDigit).ToArray());
        if (pin.Length > 0) request.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => { using (var sha = SHA256.Create()) return certificate != null && string.Equals(BitConverter.ToString(sha.ComputeHash(certificate.GetRawCertData())).Replace("-", ""), pin, StringComparison.OrdinalIgnoreCase); };
        if (body != null) {
            request.Method = "POST"; request.ContentType = "application/json"; byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(body));
            using (Stream stream = await request.GetRequestStreamAsync().ConfigureAwait(false)) await stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
        }
        try { using (WebResponse response = await request.GetResponseAsync().ConfigureAwait(false)) return json.Deserialize<T>(await Read(response).ConfigureAwait(false)); }
        catch (WebException e) when (e.Response is HttpWebResponse) {
            var response = (HttpWebResponse)e.Response; string text = await Read(response).ConfigureAwait(false), message = response.StatusDescription;
            try { message = Convert.ToString(json.Deserialize<System.Collections.Generic.Dictionary<string, object>>(text)["error"]); } catch (Exception) { }
            throw new ApiException((int)response.StatusCode, message);
        }
    }
    private static async Task<string> Read(WebResponse response) { using (var reader = new StreamReader(response.GetResponseStream())) return await reader.ReadToEndAsync().ConfigureAwait(false); }
}
}
