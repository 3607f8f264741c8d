/*
 * Hosts the cashier web app in an embedded WebView2 browser under a fixed navy control bar, with a
 * tray icon and a PrintAgent running alongside it. Settings come from Config at construction, and
 * SetFullScreen and the settings dialog write changes back to it. On Load the window mode is
 * applied, the browser is initialised and pointed at the site's dashboard, and only then does the
 * agent start with the configured URL and token. Closing asks whether to exit, which stops the
 * agent, to hide to the tray, or to cancel. Navigation that leaves the configured site is
 * cancelled and handed to the system.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Lanlafen
{
    // الكاشير = نافذة بمتصفح حقيقي (WebView2 = Chromium إيدج) ولوحة تشغيل ثابتة في الأعلى:
    // الإغلاق الصريح يُخرج من البرنامج. وبدون إغلاق مؤكد لا يغلق البرنامج.
    public class MainForm : Form
    {
        const string CloseQuestion = "إغلاق البرنامج؟ لن تُطبع الطلبات تلقائياً.\n\nاختر «لا» لتصغيره بجانب الساعة ويبقى يعمل.";
        static readonly Color Navy = Color.FromArgb(11, 31, 59);
        readonly WebView2 web = new WebView2 { Dock = DockStyle.Fill };
        readonly NotifyIcon tray = new NotifyIcon();
        readonly PrintAgent agent = new PrintAgent();
        /// <summary>
        /// Loaded once here; every later change goes through this same instance and its Save, so
        /// the form, tray menu and settings dialog all share one copy.
        /// </summary>
        Config cfg = Config.Load();
        /// <summary>
        /// Set when the form must close without the confirmation prompt; it also stops the Load
        /// handler from starting the agent.
        /// </summary>
        bool quitting = false;
        readonly Panel bar = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = Navy };
        readonly Label pageTitle = new Label
        {
            Dock = DockStyle.Fill, ForeColor = Color.FromArgb(203, 213, 225),
            TextAlign = ContentAlignment.MiddleCenter, AutoEllipsis = true,
            Font = new Font("Segoe UI", 9.5f),
        };
        readonly ToolTip tips = new ToolTip();
        Button backBtn, fwdBtn, maxBtn, fullBtn;
        ToolStripMenuItem fullItem;

        public MainForm()
        {
            Text = "تدبير — الكاشير";
            // واجهة عربية من اليمين لليسار
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            Icon = LoadIcon();
            Size = new Size(1280, 800);
            StartPosition = FormStartPosition.CenterScreen;
            KeyPreview = true;

            // لوحة ثابتة — ثلاثة أقسام (يمين/يسار/وسط): البرنامج يُديره الكاشير، لا المتصفح
            BuildBar();
            Controls.Add(web);
            // The bar is docked to the top, and bringing the Fill-docked browser to the front
            // makes it lay out last, so it takes only the area below the bar.
            web.BringToFront();

            BuildTray();

            // BeginInvoke runs the update on the UI thread whichever thread raises Status. Tray
            // text is cut to 63 characters, the most NotifyIcon.Text accepts, and errors also show
            // a five-second warning balloon.
            agent.Status += (text, isError) => BeginInvoke(new Action(() =>
            {
                tray.Text = ("تدبير — " + text).Length > 63 ? ("تدبير — " + text).Substring(0, 63) : "تدبير — " + text;
                if (isError) tray.ShowBalloonTip(5000, "تدبير — الطباعة", text, ToolTipIcon.Warning);
            }));

            // The window mode is applied before the browser starts. The agent starts only after
            // InitWeb has returned, and not when InitWeb closed the window.
            Load += async (s, e) =>
            {
                ApplyFullScreen();
                await InitWeb();
                if (!quitting) agent.Start(cfg.Url, cfg.AgentToken);
            };

            KeyDown += (s, e) =>
            {
                // F11 toggles full screen and saves the choice; Escape acts only while in full
                // screen.
                if (e.KeyCode == Keys.F11) { SetFullScreen(!cfg.FullScreen); return; }
                if (e.KeyCode == Keys.F5) { web.Reload(); return; }
                if (e.KeyCode == Keys.Escape && cfg.FullScreen) { SetFullScreen(false); return; }
                if (e.Alt && e.KeyCode == Keys.Left) { GoBack(); return; }
                if (e.Alt && e.KeyCode == Keys.Right) { GoForward(); return; }
            };

            FormClosing += (s, e) =>
            {
                // No prompt appears when quitting is already set, when Windows is shutting down or
                // when Task Manager ends the app, so those closes are never blocked.
                if (quitting || e.CloseReason == CloseReason.WindowsShutDown || e.CloseReason == CloseReason.TaskManagerClosing) return;
                // Button2 ("No") is the default, so pressing Enter hides to the tray instead of
                // exiting.
                var r = MessageBox.Show(CloseQuestion, "تدبير",
                    MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2,
                    MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
                // "Yes" lets the close go ahead after stopping the agent and removing the tray
                // icon; "No" cancels and hides to the tray; "Cancel" only cancels.
                if (r == DialogResult.Yes) { agent.Stop(); tray.Visible = false; }
                else { e.Cancel = true; if (r == DialogResult.No) HideToTray(); }
            };
        }

        // الأيقونة من الموارد المضمّنة، وإلا أيقونة النظام الافتراضية
        static Icon LoadIcon()
        {
            using (var s = typeof(MainForm).Assembly.GetManifestResourceStream("lanlafen.ico"))
                return s != null ? new Icon(s) : SystemIcons.Application;
        }

        /// <summary>
        /// Stores the new mode before applying it so it survives a restart; if the save fails, only
        /// the current session changes.
        /// </summary>
        void SetFullScreen(bool on)
        {
            cfg.FullScreen = on;
            try { cfg.Save(); } catch { }
            ApplyFullScreen();
        }

        void ApplyFullScreen()
        {
            FormBorderStyle = cfg.FullScreen ? FormBorderStyle.None : FormBorderStyle.Sizable;
            // Passing through Normal forces a real transition, since assigning Maximized while
            // already maximized does nothing; the window is then re-maximized with the new border
            // style, covering the whole screen when borderless.
            WindowState = FormWindowState.Normal;
            WindowState = FormWindowState.Maximized;
            if (fullItem != null) fullItem.Checked = cfg.FullScreen;
            UpdateWindowButtons();
        }

        void ToggleMaximize()
        {
            // In full screen the maximize button leaves full screen instead, which results in a
            // maximized window with a border.
            if (cfg.FullScreen) { SetFullScreen(false); return; }
            WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
        }

        // زرّا التكبير وملء الشاشة يبدّلان رمزهما وتلميحهما حسب حالة النافذة
        void UpdateWindowButtons()
        {
            // Returns early until BuildBar has created the buttons.
            if (maxBtn == null) return;
            bool maxed = cfg.FullScreen || WindowState == FormWindowState.Maximized;
            maxBtn.Text = maxed ? "\uE923" : "\uE922"; tips.SetToolTip(maxBtn, maxed ? "استعادة حجم النافذة" : "تكبير النافذة");
            fullBtn.Text = cfg.FullScreen ? "\uE73F" : "\uE740"; tips.SetToolTip(fullBtn, cfg.FullScreen ? "خروج من ملء الشاشة (Esc أو F11)" : "ملء الشاشة (F11)");
        }

        // الأسهم = تنقّل في سجل الصفحات المفتوحة
        void GoBack() { if (web.CoreWebView2 != null && web.CoreWebView2.CanGoBack) web.CoreWebView2.GoBack(); }
        void GoForward() { if (web.CoreWebView2 != null && web.CoreWebView2.CanGoForward) web.CoreWebView2.GoForward(); }
        void GoHome() { if (web.CoreWebView2 != null) web.CoreWebView2.Navigate(cfg.Url + "/dashboard"); }

        /// <summary>
        /// Runs on every history or title change in the browser, so the arrow buttons' enabled
        /// state and the centre title follow the current page.
        /// </summary>
        void UpdateNavButtons()
        {
            if (web.CoreWebView2 == null) return;
            backBtn.Enabled = web.CoreWebView2.CanGoBack;
            fwdBtn.Enabled = web.CoreWebView2.CanGoForward;
            pageTitle.Text = web.CoreWebView2.DocumentTitle;
        }

        void HideToTray()
        {
            // Only hides the window; the agent keeps running, the tray icon stays, and
            // ShowFromTray brings the window back maximized.
            Hide();
            tray.ShowBalloonTip(4000, "تدبير", "البرنامج يعمل بجانب الساعة ويطبع الطلبات. اضغط الأيقونة مرتين لفتحه.", ToolTipIcon.Info);
        }

        void ShowFromTray() { Show(); WindowState = FormWindowState.Maximized; Activate(); }

        // زر في شريط البرنامج: الرمز من خط أيقونات ويندوز (Segoe MDL2 Assets).
        Button BarButton(string glyph, string tip, EventHandler click, Color? hover = null)
        {
            // Each button is 46 pixels wide and docked left inside its panel, so four buttons fill
            // a 184-pixel panel exactly.
            var b = new Button
            {
                Text = glyph, Width = 46, Dock = DockStyle.Left, FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White, BackColor = Navy, Font = new Font("Segoe MDL2 Assets", 11f),
                TabStop = false, Cursor = Cursors.Hand, RightToLeft = RightToLeft.No,
            };
            b.FlatAppearance.BorderSize = 0;
            // Callers may pass a hover colour, as the close button does; the others get a lighter
            // navy.
            b.FlatAppearance.MouseOverBackColor = hover ?? Color.FromArgb(30, 58, 95);
            b.Click += click; tips.SetToolTip(b, tip); return b;
        }

        void BuildBar()
        {
            var left = new Panel { Dock = DockStyle.Left, Width = 184 };
            var right = new Panel { Dock = DockStyle.Right, Width = 184 };
            // ترتيب اليسار (LayoutRtl): رجوع ← تقدّم ← تحديث ← بيت
            left.Controls.Add(backBtn = BarButton("\uE72A", "رجوع للصفحة السابقة (Alt + →)", (s, e) => GoBack()));
            left.Controls.Add(fwdBtn = BarButton("\uE72B", "تقدّم (Alt + ←)", (s, e) => GoForward()));
            left.Controls.Add(BarButton("\uE72C", "تحديث الصفحة (F5)", (s, e) => web.Reload()));
            left.Controls.Add(BarButton("\uE80F", "لوحة المطعم (الصفحة الرئيسية)", (s, e) => GoHome()));
            // ترتيب اليمين — من اليسار: تصغير ← ملء الشاشة ← نافذة ← إغلاق (للكاشير: خروج + تأكيد)
            right.Controls.Add(BarButton("\uE921", "تصغير إلى شريط المهام", (s, e) => { WindowState = FormWindowState.Minimized; }));
            right.Controls.Add(fullBtn = BarButton("\uE740", "ملء الشاشة (F11)", (s, e) => SetFullScreen(!cfg.FullScreen)));
            right.Controls.Add(maxBtn = BarButton("\uE922", "تكبير النافذة", (s, e) => ToggleMaximize()));
            right.Controls.Add(BarButton("\uE8BB", "إغلاق البرنامج", (s, e) => Close(), Color.FromArgb(196, 43, 28)));
            backBtn.Enabled = fwdBtn.Enabled = false;
            // عنوان الصفحة في الوسط — نقرتان عليه تكبّران النافذة أو تستعيدانها
            pageTitle.DoubleClick += (s, e) => ToggleMaximize();
            bar.Controls.Add(pageTitle); bar.Controls.Add(left); bar.Controls.Add(right);
            // The Fill-docked title must be at the front so it lays out last and fills the gap
            // between the two side panels.
            pageTitle.BringToFront();
            Controls.Add(bar);
            // Keeps the maximize icon in step with every size change, including ones not made
            // through the bar.
            Resize += (s, e) => UpdateWindowButtons();
            UpdateWindowButtons();
        }

        async Task InitWeb()
        {
            try
            {
                // Browser profile data is kept in Lanlafen\WebView2 under the user's local
                // application data.
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lanlafen", "WebView2");
                var env = await CoreWebView2Environment.CreateAsync(null, folder,
                    // الصوت يشتغل من أول لحظة بدون لمسة في الصفحة
                    new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required"));
                await web.EnsureCoreWebView2Async(env);
                // Appends a fixed product token to the browser's existing user-agent string.
                web.CoreWebView2.Settings.UserAgent += " MelvaRa/1.3";
                web.CoreWebView2.HistoryChanged += (s, e) => UpdateNavButtons();   // عنوان الصفحة + الأسهم
                web.CoreWebView2.DocumentTitleChanged += (s, e) => UpdateNavButtons();
                web.CoreWebView2.Settings.IsStatusBarEnabled = false;
                // النافذة الجديدة من نفس الموقع تُفتح في نفس المتصفح؛ وغيرها يُفتح خارج البرنامج
                web.CoreWebView2.NewWindowRequested += (s, e) =>
                {
                    // A null Uri becomes empty, which IsSameSite rejects and OpenExternal ignores,
                    // so such a popup is dropped.
                    var uri = e.Uri ?? "";
                    // Same-site popups load in the current view, so the cashier stays in one
                    // window. The view has already navigated, so it can't be given as the new window.
                    e.Handled = true;
                    if (Links.IsSameSite(uri, cfg.Url)) { web.CoreWebView2.Navigate(uri); return; }
                    Links.OpenExternal(uri);
                };
                // أي تنقّل خارج الموقع يُلغى ويُفتح خارج البرنامج
                web.CoreWebView2.NavigationStarting += (s, e) =>
                {
                    var uri = e.Uri ?? "";
                    if (Links.IsSameSite(uri, cfg.Url)) return;
                    e.Cancel = true;
                    Links.OpenExternal(uri);
                };
                // This first navigation also passes through NavigationStarting and is allowed as
                // same-site.
                web.CoreWebView2.Navigate(cfg.Url + "/dashboard");
            }
            catch (WebView2RuntimeNotFoundException)
            {
                MessageBox.Show("يحتاج البرنامج «Microsoft Edge WebView2». سيُفتح رابط تنزيله الآن، ثبّته ثم افتح تدبير مرة ثانية.",
                    "تدبير", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1,
                    MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
                Links.OpenExternal("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
                // Set before Close so that FormClosing skips the confirmation and the Load handler
                // does not start the agent.
                quitting = true;
                Close();
            }
        }

        void BuildTray()
        {
            tray.Icon = Icon;
            tray.Text = "تدبير — الكاشير";
            tray.Visible = true;

            var menu = new ContextMenuStrip();
            menu.RightToLeft = RightToLeft.Yes;
            menu.Items.Add("فتح تدبير", null, (s, e) => ShowFromTray());
            menu.Items.Add("إعدادات الطباعة المباشرة…", null, (s, e) => Settings());
            var auto = new ToolStripMenuItem("التشغيل مع ويندوز") { Checked = Config.AutoStart };
            // Writes the registry entry, then reads it back so the check mark shows what was
            // actually stored.
            auto.Click += (s, e) => { Config.AutoStart = !Config.AutoStart; auto.Checked = Config.AutoStart; };
            menu.Items.Add(auto);
            fullItem = new ToolStripMenuItem("ملء الشاشة (F11)") { Checked = cfg.FullScreen };
            // Shows the window first, so the mode change happens on a window the user can see.
            fullItem.Click += (s, e) => { ShowFromTray(); SetFullScreen(!cfg.FullScreen); };
            menu.Items.Add(fullItem);
            menu.Items.Add("تحديث الصفحة (F5)", null, (s, e) => web.Reload());
            menu.Items.Add(new ToolStripSeparator());
            // Goes through the same FormClosing confirmation as the bar's close button.
            menu.Items.Add("إغلاق تدبير", null, (s, e) => Close());
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += (s, e) => ShowFromTray();
        }

        void Settings()
        {
            using (var f = new Form { Text = "إعدادات الطباعة المباشرة", RightToLeft = RightToLeft.Yes, RightToLeftLayout = true, Size = new Size(520, 300), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterParent, Font = new Font("Segoe UI", 10) })
            {
                var info = new Label { Text = "من تدبير: الطابعات والطباعة ← أجهزة الطباعة ← إنشاء رمز جهاز، ثم الصق الرمز هنا. بعدها تُطبع الفواتير وتذاكر المطبخ تلقائياً بدون نافذة طباعة.", Left = 16, Top = 12, Width = 470, Height = 64 };
                var tokenLabel = new Label { Text = "رمز جهاز الطباعة:", Left = 16, Top = 84, Width = 470 };
                var tokenBox = new TextBox { Left = 16, Top = 108, Width = 470, Text = cfg.AgentToken, RightToLeft = RightToLeft.No };
                var urlLabel = new Label { Text = "رابط تدبير:", Left = 16, Top = 140, Width = 470 };
                var urlBox = new TextBox { Left = 16, Top = 164, Width = 470, Text = cfg.Url, RightToLeft = RightToLeft.No };
                var ok = new Button { Text = "حفظ", Left = 16, Top = 204, Width = 120, DialogResult = DialogResult.OK };
                f.Controls.AddRange(new Control[] { info, tokenLabel, tokenBox, urlLabel, urlBox, ok });
                f.AcceptButton = ok;
                // Closing the dialog any way other than Save leaves the settings untouched.
                if (f.ShowDialog(this) != DialogResult.OK) return;
                var newUrl = urlBox.Text.Trim().TrimEnd('/');
                // A non-https URL aborts the whole save, so a token typed in the same dialog is
                // discarded as well.
                if (!newUrl.StartsWith("https://")) { MessageBox.Show("الرابط يجب أن يبدأ بـ https://", "تدبير"); return; }
                bool urlChanged = newUrl != cfg.Url;
                cfg.AgentToken = tokenBox.Text.Trim();
                cfg.Url = newUrl;
                cfg.Save();
                // The agent is started again with the saved values after every successful save,
                // even when nothing changed.
                agent.Start(cfg.Url, cfg.AgentToken);
                // The dashboard is reloaded only when the URL actually changed and the browser has
                // been created.
                if (urlChanged && web.CoreWebView2 != null) web.CoreWebView2.Navigate(cfg.Url + "/dashboard");
            }
        }
    }
}
