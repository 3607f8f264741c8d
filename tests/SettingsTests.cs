/*
 * Cover the settings dialog reached from the tray, the saved configuration file, the run-at-login
 * registry value, and startup without a WebView2 runtime. The dialog tests answer dialogs through
 * WhenDialogs handlers. They then check the file, Config.Load, the tray status text and the page
 * title.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace Lanlafen.Tests
{
    public class SettingsTests : Ui
    {
        /// <summary>
        /// Puts the token in the dialog's first text box and the URL in the second, so the order of
        /// the boxes matters, then returns the save caption as the answer.
        /// </summary>
        static Func<Form, string> Fill(string token, string url) => d =>
        {
            var boxes = d.Controls.OfType<TextBox>().ToArray();
            boxes[0].Text = token; boxes[1].Text = url;
            return "حفظ";
        };

        [Fact]
        public void DialogRefusesHttp_SavesEncrypted_RestartsAgent_MovesOnlyOnUrlChange()
        {
            WithWindow("", f =>
            {
                var title = Field<Label>(f, "pageTitle");
                var tray = Field<NotifyIcon>(f, "tray");
                Field<WebView2>(f, "web").CoreWebView2.Navigate(Url + "/orders");
                Assert.True(Until(() => title.Text == "الطلبات"));
                var before = File.ReadAllText(ConfigFile);
                // An http URL must leave the file unchanged, byte for byte.
                WhenDialogs(Fill(Token, "http://localhost:8443"), _ => "OK");
                TrayItem(f, "إعدادات").PerformClick();
                Assert.Equal(before, File.ReadAllText(ConfigFile));

                // The spaces around the token and the trailing slash on the URL are trimmed before
                // saving, and the token is stored encrypted.
                WhenDialogs(Fill(" tpa_unknown_token ", Url + "/"));
                TrayItem(f, "إعدادات").PerformClick();
                var saved = File.ReadAllText(ConfigFile);
                Assert.DoesNotContain("tpa_", saved);
                Assert.Equal("tpa_unknown_token", Config.Load().AgentToken);
                Assert.Equal(Url, Config.Load().Url);
                // Saving restarts the agent with the new token, which the server refuses.
                Assert.True(Until(() => tray.Text.Contains("مرفوض")), tray.Text);
                // A one-second pause; the title must still be the orders page because the URL did
                // not change.
                Until(() => false, 1000);
                Assert.Equal("الطلبات", title.Text);

                // A different URL sends the view back to the dashboard, and the agent runs with
                // the valid token.
                WhenDialogs(Fill(Token, "https://localhost:8444"));
                TrayItem(f, "إعدادات").PerformClick();
                Assert.True(Until(() => title.Text == "لوحة المطعم" && tray.Text.Contains("تعمل")), title.Text + " / " + tray.Text);
            });
        }

        [Fact]
        public void SettingsFile_DefaultsWhenMissingOrMalformed_EncryptsPlainToken_IgnoresHttp()
        {
            var c = Config.Load();
            // These are the defaults when no file exists.
            Assert.True(c.Url == "https://pos.example" && c.AgentToken == "" && !c.FullScreen);
            WriteConfig("{not json");
            Assert.Equal("https://pos.example", Config.Load().Url);
            // The http URL is replaced by the default while the other fields load. The plain token
            // is rewritten encrypted on load and still reads back the same.
            WriteConfig("{\"url\":\"http://localhost:8443\",\"agentToken\":\"tpa_plain\",\"fullScreen\":true}");
            c = Config.Load();
            Assert.True(c.Url == "https://pos.example" && c.AgentToken == "tpa_plain" && c.FullScreen);
            Assert.DoesNotContain("tpa_plain", File.ReadAllText(ConfigFile));
            Assert.Equal("tpa_plain", Config.Load().AgentToken);
            // A token value that does not load as an encrypted one gives an empty token, while the
            // https URL loses its trailing slash.
            WriteConfig("{\"url\":\"" + Url + "/\",\"agentToken\":\"bm90IGEgYmxvYg==\"}");
            c = Config.Load();
            Assert.True(c.Url == Url && c.AgentToken == "");
        }

        [Fact]
        public void TrayCheckboxSetsAndRemovesTheRunValue()
        {
            WithWindow("", f =>
            {
                var item = (ToolStripMenuItem)TrayItem(f, "التشغيل مع ويندوز");
                var command = "\"" + Application.ExecutablePath + "\"";
                // True when some value under the current user's Run key holds the quoted
                // executable path.
                Func<bool> set = () => { using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) return k.GetValueNames().Any(n => (k.GetValue(n) as string) == command); };
                // Clears any value left from an earlier run, so the toggles start from a known
                // state.
                if (item.Checked) item.PerformClick();
                Assert.False(set() || item.Checked);
                item.PerformClick();
                Assert.True(set() && item.Checked);
                item.PerformClick();
                Assert.False(set() || item.Checked);
            });
        }

        [Fact]
        public void NoWebView2RuntimeShowsMessageAndExitsWithoutPrompt()
        {
            // Points the stub's CreateAsync at a missing folder, so creating the environment
            // fails.
            Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", "/nonexistent/webview2");
            WriteConfig(Site(Token));
            try
            {
                OnUiThread(() =>
                {
                    var f = new MainForm();
                    int dialogs = 0;
                    WhenDialogs(_ => { dialogs++; return "OK"; }, _ => { dialogs++; return "Cancel"; });
                    Application.Run(f);
                    Until(() => false, 500);
                    Assert.True(f.IsDisposed);
                    // Only the runtime message appears; no close prompt follows it.
                    Assert.Equal(1, dialogs);
                    // Disposed here so the tray icon does not outlive the test.
                    Field<NotifyIcon>(f, "tray").Dispose();
                    // لا تبدأ الطباعة بعد إغلاق النافذة
                    var agent = Field<PrintAgent>(f, "agent");
                    // The agent was never started; the Stop in finally keeps a started loop from
                    // outliving the test.
                    try { Assert.Null(Field<object>(agent, "cts")); } finally { agent.Stop(); }
                });
            }
            finally { Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", null); }
        }
    }
}
