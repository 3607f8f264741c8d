/*
 * Keeps the cashier's settings (site URL, print-agent token, full-screen flag) in a JSON file
 * under the user's roaming application data, and reads or toggles a per-user Windows startup
 * entry. Load reads that file and falls back to defaults, and Save writes it back. The token
 * passes through Protect on write and Unprotect on read, so on disk it is only Base64 of DPAPI
 * output. A plaintext token found during Load is re-saved encrypted at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace Lanlafen
{
    public class Config
    {
        public string Url = "https://pos.example";
        public string AgentToken = "";
        // يبدأ البرنامج مباشرة بنافذة تملأ الشاشة (بدون الإطار العلوي) — للكاشير.
        public bool FullScreen = false;
        // التوكن يُعمّى بمفتاح المستخدم في ويندوز (DPAPI) فلا يُقرأ إلا من نفس
        // الجهاز والحساب. الحفظ شفافاً؛ والملف القديم بالنص الصريح يُرقّى تلقائياً.
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("MelvaRa.AgentToken");

        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lanlafen");
        static string FilePath => Path.Combine(Dir, "cashier.json");

        /// <summary>
        /// Never throws: a missing file, unreadable JSON or any other failure yields a fresh Config
        /// with default values. Each key is type-checked, so a value of the wrong type leaves that
        /// field at its default.
        /// </summary>
        public static Config Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(FilePath));
                    var o = new Config();
                    if (d.TryGetValue("url", out object u) && u is string us && us.StartsWith("https://")) o.Url = us.TrimEnd('/');
                    bool upgrade = false;
                    if (d.TryGetValue("agentToken", out object t) && t is string ts)
                    {
                        if (ts.StartsWith("tpa_")) { o.AgentToken = ts; upgrade = true; }   // نص صريح قديم → يُرقّى إلى مشفّر
                        else o.AgentToken = Unprotect(ts);
                    }
                    if (d.TryGetValue("fullScreen", out object fs) && fs is bool b) o.FullScreen = b;
                    // Rewrites the file so the token is stored encrypted; a failed write is
                    // ignored, and the plaintext copy stays until a later save.
                    if (upgrade) { try { o.Save(); } catch { } }
                    return o;
                }
            }
            catch { }
            return new Config();
        }

        public void Save()
        {
            Directory.CreateDirectory(Dir);
            var d = new Dictionary<string, object> { ["url"] = Url, ["agentToken"] = Protect(AgentToken), ["fullScreen"] = FullScreen };
            File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(d));
        }

        static string Protect(string token)
        {
            if (string.IsNullOrEmpty(token)) return "";
            var data = Encoding.UTF8.GetBytes(token);
            return Convert.ToBase64String(ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser));
        }

        static string Unprotect(string stored)
        {
            // A value that isn't valid Base64, or that won't decrypt for this user, gives an empty
            // token rather than an error.
            if (string.IsNullOrEmpty(stored)) return "";
            try
            {
                var data = ProtectedData.Unprotect(Convert.FromBase64String(stored), Entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(data);
            }
            catch { return ""; }
        }

        // الإقلاع مع ويندوز — عبر مفتاح Run في السجل (بدون صلاحيات مدير).
        public static bool AutoStart
        {
            get { using (var k = Registry.CurrentUser.OpenSubKey(RunKey)) return k?.GetValue("MelvaRa") != null; }
            set
            {
                using (var k = Registry.CurrentUser.OpenSubKey(RunKey, true))
                {
                    if (value) k.SetValue("MelvaRa", "\"" + System.Windows.Forms.Application.ExecutablePath + "\"");
                    else k.DeleteValue("MelvaRa", false);
                }
            }
        }
    }
}
