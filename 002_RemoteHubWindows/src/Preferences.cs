using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
namespace RemoteHub.Windows {
/// <summary>
/// The viewer's settings, one JSON file in the user's application data folder. The password is
/// kept only when asked, encrypted for the current Windows user.
/// </summary>
public class Preferences {
    private static readonly string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Connect", "preferences.json");
    public string Address { get; set; }
    public string Email { get; set; }
    public string Pin { get; set; }
    public bool RememberLogin { get; set; }
    public List<string> Favorites { get; set; } = new List<string>();
    public string ProtectedPassword { get; set; }
    public static Preferences Load() { return File.Exists(FilePath) ? new JavaScriptSerializer().Deserialize<Preferences>(File.ReadAllText(FilePath)) : new Preferences(); }
    public void Save() { Directory.CreateDirectory(Path.GetDirectoryName(FilePath)); File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(this)); }
    public void StoreLogin(string address, string email, string pin, string password, bool save) {
        Address = address; Email = email; Pin = pin; RememberLogin = save;
        ProtectedPassword = save ? Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser)) : null;
        Save();
    }
    /// <summary>
    /// Gives the saved password back only for the address, email and pin it was saved with.
    /// </summary>
    public bool TryGetPassword(string address, string email, string pin, out string password) {
        password = null;
        if (!RememberLogin || ProtectedPassword == null || !Same(address, Address) || !Same(email, Email) || !Same(pin, Pin)) return false;
        password = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(ProtectedPassword), null, DataProtectionScope.CurrentUser)); return true;
    }
    public void ClearLogin() { RememberLogin = false; ProtectedPassword = null; Save(); }
    private static bool Same(string entered, string saved) { return (entered ?? "").Trim().TrimEnd('/') == (saved ?? "").Trim().TrimEnd('/'); }
}
}
