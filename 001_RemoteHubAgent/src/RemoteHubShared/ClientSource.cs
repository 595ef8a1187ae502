using System;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using System.ServiceProcess;

namespace RemoteHubShared
{
    /// <summary>
    /// Version strings and about text shown by both the agent and its installer.
    /// </summary>
    static class AgentBuildInfo
    {
        public const string Version = "0.24.15-preview.1";
        public const string AssemblyVersion = "0.24.15.1";
        /// <summary>
        /// The installer variant adds a line naming the bundled agent version.
        /// </summary>
        public static string AboutText(bool installer)
        {
            return (installer ? "Connect Agent Installer" : "Connect Agent") + "\n" +
                   "Version: " + Version + "\n" +
                   "Build: " + AssemblyVersion + "\n" +
                   "Channel: Preview\n" +
                   "Language: English\n\n" +
                   (installer ? ("Includes Connect Agent " + Version + ".\n") : "") +
                   "BrasaLor · Access is limited to authorized computers.\n" +
                   "Approved machine installations remain available across inactivity, lock and sign-out.";
        }
    }
    /// <summary>
    /// Interface text translation; Hebrew is fixed false here, so every method returns its input
    /// unchanged.
    /// </summary>
    static class AgentLanguage
    {
        public static readonly bool Hebrew = false;
        /// <summary>
        /// Sorted longest key first so a full sentence is replaced before any shorter phrase inside
        /// it, such as "Server address" inside "Management server address".
        /// </summary>
        static readonly KeyValuePair<string, string>[] replacements =
        new Dictionary<string, string> {
            {"This Agent is registered with a different server. Its credentials will not be sent to the new server. Use a fresh registration profile for the new server.", "ה-Agent רשום בשרת אחר. פרטי הרישום שלו לא יישלחו לשרת החדש. השתמשו בפרופיל רישום חדש עבור השרת החדש."},
            {"Authorize this deployment account to view and control this computer without asking each time? Access remains visible and can be disabled from the tray menu.", "לאשר לחשבון הפריסה לצפות ולשלוט במחשב ללא בקשת אישור בכל פעם? החיבור יישאר גלוי וניתן לבטל את הגישה מתפריט האייקון ליד השעון."},
            {"Access policy is set during enrollment and can be disabled locally.\nOnly the signed-in Windows desktop is available.\nClipboard text is transferred only using the explicit buttons.", "מדיניות הגישה נקבעת בזמן הרישום וניתנת לביטול מקומי.\nרק שולחן העבודה של משתמש Windows מחובר זמין.\nטקסט מלוח ההעתקה מועבר רק באמצעות הכפתורים הייעודיים."},
            {"Control requires your approval for every session.\nClosing minimizes to the system tray. Use Exit there to stop.", "שליטה דורשת את אישורך בכל חיבור.\nסגירת החלון ממזערת ליד השעון. בחרו יציאה שם כדי לעצור."},
            {"Control was stopped, but the new preference could not be saved. The Agent will exit. Fix the registration folder permissions before restarting it.", "השליטה הופסקה, אך לא ניתן היה לשמור את ההעדפה החדשה. ה-Agent ייסגר. תקנו את ההרשאות לתיקיית הרישום לפני הפעלה מחדש."},
            {"Install once for this Windows user. The Agent starts at sign-in\nand stays visible in the system tray. No administrator access needed.", "התקינו פעם אחת עבור משתמש Windows זה. ה-Agent מתחיל בכניסה\nונשאר גלוי ליד השעון. אין צורך בהרשאות מנהל."},
            {"This deployment package installs and registers this computer automatically.\nNo server address or deployment code needs to be entered.", "חבילת הפריסה מתקינה ורושמת את המחשב אוטומטית.\nאין צורך להזין כתובת שרת או קוד פריסה."},
            {"Use your server's HTTPS address and complete enrollment in the Agent.\nUnattended access requires explicit approval during enrollment.\nA custom deployment package can safely replace an existing registration.\nNo access before Windows sign-in; this is not a system service.", "השתמשו בכתובת HTTPS של השרת והשלימו את הרישום ב-Agent.\nגישה ללא אישור דורשת הסכמה מפורשת בזמן הרישום.\nחבילת פריסה מותאמת יכולה להחליף רישום קיים בבטחה.\nאין גישה לפני כניסה ל-Windows; זה אינו שירות מערכת."},
            {"The Agent remains visible in the system tray and can be stopped at any time.\nIf this computer is already registered, its identity and policy are securely replaced.\nThe old registration remains intact if replacement fails.\nThis one-time package expires after 24 hours or successful use.", "ה-Agent נשאר גלוי ליד השעון וניתן לעצירה בכל עת.\nאם המחשב כבר רשום, הזהות והמדיניות מוחלפות באופן מאובטח.\nהרישום הישן נשמר אם ההחלפה נכשלת.\nהחבילה החד-פעמית פגה לאחר 24 שעות או שימוש מוצלח."},
            {"Signed-in Windows desktop only; locked screens are not supported.", "רק שולחן העבודה של משתמש מחובר זמין; מסך נעילה אינו נתמך."},
            {"Unattended access enabled — disable it from the tray menu.", "גישה ללא אישור פעילה — ניתן לבטל אותה מהתפריט ליד השעון."},
            {"Your approval is required for every connection.", "נדרש אישורך בכל חיבור."},
            {"CHAT AND CLIPBOARD · available during an active connection", "צ׳אט ולוח העתקה · זמינים בזמן חיבור פעיל"},
            {"I authorize unattended access for this deployment", "אני מאשר גישה ללא אישור עבור פריסה זו"},
            {"Disable unattended access (require approval)", "ביטול גישה ללא אישור (דרישת אישור)"},
            {"I authorize this organization to connect without asking each time.", "אני מאשר לארגון להתחבר ללא בקשת אישור בכל פעם."},
            {"Connection policy: ask for approval on every connection", "מדיניות חיבור: בקשת אישור בכל חיבור"},
            {"Connection policy: unattended access", "מדיניות חיבור: גישה ללא אישור"},
            {"Enter the one-time deployment code from your administrator.", "הזינו את קוד הפריסה החד-פעמי שקיבלתם מהמנהל."},
            {"REMOTE CONTROL ACTIVE — use Disconnect to stop", "שליטה מרחוק פעילה — לחצו ניתוק כדי לעצור"},
            {"UNATTENDED CONTROL ACTIVE — Disconnect to stop", "שליטה ללא אישור פעילה — לחצו ניתוק כדי לעצור"},
            {"Online — unattended access enabled", "מחובר — גישה ללא אישור פעילה"},
            {"Online — waiting for connection request", "מחובר — ממתין לבקשת חיבור"},
            {"Connection request from:\n", "בקשת חיבור מאת:\n"},
            {"Your approval is required", "נדרש אישורך"},
            {"Allow screen + control", "אישור צפייה ושליטה"},
            {"Reject / Disconnect", "דחייה / ניתוק"},
            {"Register this computer to your account", "רישום המחשב לחשבון"},
            {"Register computer", "רישום מחשב"},
            {"Management server address", "כתובת שרת הניהול"},
            {"Deployment code", "קוד פריסה"},
            {"Certificate SHA-256 (private pilot server)", "טביעת SHA-256 של התעודה (שרת פיילוט פרטי)"},
            {"Send clipboard text", "שליחת טקסט מלוח ההעתקה"},
            {"Clipboard sharing requires an active session", "שיתוף לוח ההעתקה דורש חיבור פעיל"},
            {"Clipboard must contain text up to 16,000 characters", "לוח ההעתקה צריך להכיל טקסט באורך עד 16,000 תווים"},
            {"Clipboard is busy. Try again.", "לוח ההעתקה תפוס. נסו שוב."},
            {"Chat is available during an active session", "הצ׳אט זמין בזמן חיבור פעיל"},
            {"Wait for queued messages to send", "המתינו לשליחת ההודעות שבתור"},
            {"Available when connected", "זמין בזמן חיבור"},
            {"Open Connect Agent", "פתיחת Connect Agent"},
            {"Exit Agent (go offline)", "יציאה מה-Agent (מעבר ללא זמין)"},
            {"Send chat", "שליחת הודעה"},
            {"Starting…", "מתחיל…"},
            {"Connecting to ", "מתחבר אל "},
            {"Server: ", "שרת: "},
            {"Session ended", "החיבור הסתיים"},
            {"Request expired or cancelled", "הבקשה פגה או בוטלה"},
            {"Connection lost — control stopped", "החיבור אבד — השליטה הופסקה"},
            {"Disconnected locally", "נותק מקומית"},
            {"Stopped", "נעצר"},
            {"Install and register computer", "התקנה ורישום המחשב"},
            {"Install and open Agent", "התקנה ופתיחת ה-Agent"},
            {"Installation not completed", "ההתקנה לא הושלמה"},
            {"Certificate SHA-256 (optional for a private pilot server)", "טביעת SHA-256 של התעודה (אופציונלי לשרת פיילוט פרטי)"},
            {"The saved certificate pin differs. It was not changed. Contact your administrator.", "טביעת התעודה השמורה שונה. היא לא שונתה. פנו למנהל המערכת."},
            {"This replacement deployment package has no registration code.", "בחבילת הפריסה החלופית אין קוד רישום."},
            {"Enter an HTTPS server origin without a path, credentials or query.", "הזינו כתובת שרת HTTPS ללא נתיב, פרטי כניסה או שאילתה."},
            {"Certificate SHA-256 must contain 64 hexadecimal characters.", "טביעת SHA-256 של התעודה חייבת להכיל 64 תווים הקסדצימליים."},
            {"Cannot reach the server. Check its address and certificate.", "לא ניתן להגיע לשרת. בדקו את הכתובת והתעודה."},
            {"Server rejected the request. Try again shortly.", "השרת דחה את הבקשה. נסו שוב בעוד זמן קצר."},
            {"Could not save access policy", "לא ניתן לשמור את מדיניות הגישה"},
            {"Authorize unattended access", "אישור גישה ללא אישור"},
            {"Unattended access disabled locally", "גישה ללא אישור בוטלה במחשב זה"},
            {"You shared clipboard text.", "שיתפת טקסט מלוח ההעתקה."},
            {"Server address", "כתובת שרת"},
            {"Deployment package: ", "חבילת פריסה: "}}
            .OrderByDescending(x => x.Key.Length).ToArray();

        /// <summary>
        /// Picks between two literal strings for text that is not in the replacement table.
        /// </summary>
        public static string T(string en, string he) { return Hebrew ? he : en; }
        /// <summary>
        /// Replaces each known English fragment in place; text with no matching fragment stays
        /// English.
        /// </summary>
        public static string Translate(string value)
        {
            if (!Hebrew || string.IsNullOrEmpty(value)) return value;
            foreach (KeyValuePair<string, string> replacement in replacements)
                value = value.Replace(replacement.Key, replacement.Value);
            return value;
        }
        /// <summary>
        /// Walks the whole control tree, setting right-to-left layout and translating captions.
        /// </summary>
        public static void Apply(Control root)
        {
            if (!Hebrew || root == null) return;
            // Text boxes stay left-to-right and keep their text, as it is user data such as
            // addresses and codes.
            root.RightToLeft = root is TextBoxBase ? RightToLeft.No : RightToLeft.Yes;
            if (!(root is TextBoxBase)) root.Text = Translate(root.Text);
            foreach (Control child in root.Controls) Apply(child);
        }
    }
}
