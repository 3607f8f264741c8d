/*
 * Check the main window's behaviour: the start page, bar and tray, and the back, forward, reload
 * and home controls against the browser history. They also cover which URIs may load in the view,
 * full-screen mode with its saved setting, and the close prompt. Each test runs in a window opened
 * for it and waits with Until for the asynchronous page loads before reading the title label.
 */
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace Lanlafen.Tests
{
    public class WindowTests : Ui
    {
        [Fact]
        public void StartShowsBarTrayAndDashboard()
        {
            WithWindow("", f =>
            {
                Assert.Equal("لوحة المطعم", Field<Label>(f, "pageTitle").Text);
                // There are eight controls in total across the bar's panels.
                Assert.Equal(8, Field<Panel>(f, "bar").Controls.OfType<Panel>().Sum(p => p.Controls.Count));
                Assert.True(Field<NotifyIcon>(f, "tray").Visible);
            });
        }

        [Fact]
        public void TitleFollowsHistoryReloadAndHome()
        {
            WithWindow("", f =>
            {
                var title = Field<Label>(f, "pageTitle");
                Button back = Field<Button>(f, "backBtn"), fwd = Field<Button>(f, "fwdBtn");
                // Back starts disabled because the first page is the only history entry.
                Assert.False(back.Enabled);
                Field<WebView2>(f, "web").CoreWebView2.Navigate(Url + "/orders");
                Assert.True(Until(() => title.Text == "الطلبات" && back.Enabled && !fwd.Enabled));
                // Alt+Left acts as Back, and Forward becomes available because the orders page is
                // still in history.
                Key(f, Keys.Alt | Keys.Left);
                Assert.True(Until(() => title.Text == "لوحة المطعم" && !back.Enabled && fwd.Enabled));
                fwd.PerformClick();
                Assert.True(Until(() => title.Text == "الطلبات"));
                back.PerformClick();
                Assert.True(Until(() => title.Text == "لوحة المطعم"));
                Key(f, Keys.Alt | Keys.Right);
                Assert.True(Until(() => title.Text == "الطلبات"));
                // The title is cleared first, so the wait can pass only once the reload has set it
                // again.
                title.Text = ""; Key(f, Keys.F5);
                Assert.True(Until(() => title.Text == "الطلبات"));
                title.Text = ""; BarButton(f, "تحديث").PerformClick();
                Assert.True(Until(() => title.Text == "الطلبات"));
                title.Text = ""; TrayItem(f, "تحديث").PerformClick();
                Assert.True(Until(() => title.Text == "الطلبات"));
                // Home adds a new history entry, so Back stays enabled.
                BarButton(f, "لوحة المطعم").PerformClick();
                Assert.True(Until(() => title.Text == "لوحة المطعم" && back.Enabled));
            });
        }

        [Fact]
        public void OffSiteNavigationIsCancelledAndSameSitePopupStaysInView()
        {
            WithWindow("", f =>
            {
                var web = Field<WebView2>(f, "web");
                // Each URI differs from the site in host, scheme, port or kind, so every
                // navigation is cancelled before it loads.
                foreach (var uri in new[] { "https://example.org/", "http://localhost:8443/orders", "https://localhost:9443/orders", "tel:+966500000000", "file:///etc/passwd" })
                    web.CoreWebView2.Navigate(uri);
                // A one-second pause in which any navigation that was not cancelled would show.
                Until(() => false, 1000);
                Assert.Equal("لوحة المطعم", Field<Label>(f, "pageTitle").Text);
                // Cancelled navigations leave no history entries.
                Assert.False(web.CoreWebView2.CanGoBack);
                // web.Controls[0] is the stub's page panel; this link asks for a new window
                // through target _blank.
                var popup = web.Controls[0].Controls.OfType<LinkLabel>().First(l => l.Text == "الطلبات في نافذة جديدة");
                // LinkLabel has no PerformClick, so the protected handler is called directly.
                Call(popup, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(popup.Links[0]));
                // The same-site popup loads in the same view and adds a history entry.
                Assert.True(Until(() => Field<Label>(f, "pageTitle").Text == "الطلبات" && web.CoreWebView2.CanGoBack));
            });
        }

        [Fact]
        public void SameSiteIsHttpsOnTheSameHostAndPort()
        {
            // The host comparison ignores case, and the query string does not matter.
            Assert.True(Links.IsSameSite("https://LOCALHOST:8443/orders?x=1", Url));
            Assert.False(Links.IsSameSite("http://localhost:8443/orders", Url));
            Assert.False(Links.IsSameSite("https://localhost:9443/orders", Url));
            Assert.False(Links.IsSameSite("https://localhost.evil:8443/", Url));
            // A relative URL is never same-site.
            Assert.False(Links.IsSameSite("/orders", Url));
            // With no port, https means 443, which differs from 8443.
            Assert.False(Links.IsSameSite("https://localhost/", "https://localhost:8443"));
        }

        [Fact]
        public void FullScreenToggles_IsSaved_AndAppliesAtStart()
        {
            WithWindow("", f =>
            {
                var item = (ToolStripMenuItem)TrayItem(f, "ملء الشاشة");
                Assert.Equal(FormBorderStyle.Sizable, f.FormBorderStyle);
                // F11 switches to borderless full screen, ticks the tray item and saves the
                // setting.
                Key(f, Keys.F11);
                Assert.True(f.FormBorderStyle == FormBorderStyle.None && item.Checked && Config.Load().FullScreen);
                Key(f, Keys.Escape);
                Assert.True(f.FormBorderStyle == FormBorderStyle.Sizable && !item.Checked && !Config.Load().FullScreen);
                // Escape outside full screen changes nothing.
                Key(f, Keys.Escape);
                Assert.Equal(FormBorderStyle.Sizable, f.FormBorderStyle);
                BarButton(f, "ملء الشاشة").PerformClick();
                Assert.Equal(FormBorderStyle.None, f.FormBorderStyle);
                item.PerformClick();
                Assert.Equal(FormBorderStyle.Sizable, f.FormBorderStyle);
                Key(f, Keys.F11);
                // زر النافذة في ملء الشاشة يخرج منه
                BarButton(f, "استعادة").PerformClick();
                Assert.Equal(FormBorderStyle.Sizable, f.FormBorderStyle);
                BarButton(f, "تصغير").PerformClick();
                Assert.True(Until(() => f.WindowState == FormWindowState.Minimized));
                // Double-clicking the title brings the minimized window back.
                Call(Field<Label>(f, "pageTitle"), "OnDoubleClick", System.EventArgs.Empty);
                Assert.True(Until(() => f.WindowState != FormWindowState.Minimized));
                // Full screen is left on when quitting, so the new window must start in it from
                // the saved setting.
                Key(f, Keys.F11);
                Quit(f);
                var again = Start();
                try { Assert.True(again.FormBorderStyle == FormBorderStyle.None && ((ToolStripMenuItem)TrayItem(again, "ملء الشاشة")).Checked); }
                finally { Quit(again); }
            });
        }

        [Fact]
        public void CloseAsks_NoHidesToTray_CancelKeeps_YesExits()
        {
            WithWindow(Token, f =>
            {
                // "No" hides the window to the tray without disposing of it.
                WhenDialogs(_ => "No");
                f.Close();
                Assert.True(Until(() => !f.Visible) && !f.IsDisposed);
                TrayItem(f, "فتح").PerformClick();
                Assert.True(f.Visible);
                WhenDialogs(_ => "Cancel");
                BarButton(f, "إغلاق").PerformClick();
                Assert.True(f.Visible && !f.IsDisposed);
                // "Yes" exits: the form is disposed, the agent loop is stopped and the tray icon
                // is hidden.
                WhenDialogs(_ => "Yes");
                TrayItem(f, "إغلاق").PerformClick();
                Assert.True(Until(() => f.IsDisposed));
                Assert.Null(Field<object>(Field<PrintAgent>(f, "agent"), "cts"));
                Assert.False(Field<NotifyIcon>(f, "tray").Visible);
            });
        }
    }
}
