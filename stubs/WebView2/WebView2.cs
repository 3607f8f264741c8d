// Stand-in for the Edge WebView2 browser, which can't run under Mono: only the members that
// MainForm calls. It fetches pages over HTTP(S), shows their title and links, and keeps history.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public class CoreWebView2EnvironmentOptions
    {
        /// <summary>
        /// The argument is ignored in this stub; WebView2 passes it to the browser process as
        /// command-line switches.
        /// </summary>
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null) { }
    }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// Completes later, like the real loader, and fails when WEBVIEW2_BROWSER_EXECUTABLE_FOLDER names a missing folder.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            // This stub does not use userDataFolder or options, whereas WebView2 uses them for the
            // profile folder and the browser settings.
            var folder = browserExecutableFolder ?? Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER");
            // Posted to the caller's message loop, so the task is never complete when it is awaited.
            var done = new TaskCompletionSource<CoreWebView2Environment>();
            (SynchronizationContext.Current ?? new SynchronizationContext()).Post(_ =>
            {
                if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
                    done.SetException(new WebView2RuntimeNotFoundException("No WebView2 runtime in " + folder));
                else done.SetResult(new CoreWebView2Environment());
            }, null);
            return done.Task;
        }
    }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// This stub uses a fixed user agent; WebView2's default is the browser's own user-agent
        /// string.
        /// </summary>
        public string UserAgent { get; set; } = "Mozilla/5.0 (X11; Linux x86_64) WebView2-stand-in";
        /// <summary>
        /// Setting this has no effect in this stub; in WebView2, false hides the status bar that
        /// shows link targets on hover.
        /// </summary>
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2
    {
        readonly WinForms.WebView2 view;
        readonly List<string> history = new List<string>();
        int index = -1, loads;

        internal CoreWebView2(WinForms.WebView2 view) { this.view = view; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string DocumentTitle { get; private set; } = "";
        public bool CanGoBack => index > 0;
        public bool CanGoForward => index < history.Count - 1;
        public event EventHandler<object> HistoryChanged;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        public void Navigate(string uri)
        {
            if (!Starting(uri)) return;
            history.RemoveRange(index + 1, history.Count - index - 1);
            history.Add(uri);
            Load(++index);
        }

        public void GoBack() { if (CanGoBack && Starting(history[index - 1])) Load(--index); }
        public void GoForward() { if (CanGoForward && Starting(history[index + 1])) Load(++index); }
        internal void Reload() { if (index >= 0 && Starting(history[index])) Load(index); }

        bool Starting(string uri)
        {
            var e = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, e);
            return !e.Cancel;
        }

        // Fetches off the UI thread; only the newest load is shown.
        void Load(int at)
        {
            var uri = history[at];
            int n = ++loads;
            Task.Run(() => Fetch(uri)).ContinueWith(t => view.BeginInvoke(new Action(() =>
            {
                if (n != loads) return;
                var html = t.IsFaulted ? null : t.Result;
                var m = Regex.Match(html ?? "", @"<title[^>]*>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                DocumentTitle = m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value.Trim()) : uri;
                var links = new List<Tuple<string, string, bool>>();
                foreach (Match a in Regex.Matches(html ?? "", @"<a\b([^>]*)>(.*?)</a>", RegexOptions.Singleline | RegexOptions.IgnoreCase))
                {
                    var href = Regex.Match(a.Groups[1].Value, @"href\s*=\s*""([^""]*)""");
                    if (!href.Success) continue;
                    var target = WebUtility.HtmlDecode(href.Groups[1].Value);
                    if (Uri.TryCreate(new Uri(uri), target, out var abs)) target = abs.AbsoluteUri;
                    links.Add(Tuple.Create(target, WebUtility.HtmlDecode(Regex.Replace(a.Groups[2].Value, "<[^>]*>", "")).Trim(),
                        Regex.IsMatch(a.Groups[1].Value, @"target\s*=\s*""_blank""")));
                }
                view.Show(html == null ? t.Exception.GetBaseException().Message : DocumentTitle, links);
                HistoryChanged?.Invoke(this, null);
                DocumentTitleChanged?.Invoke(this, null);
            })));
        }

        string Fetch(string uri)
        {
            using (var c = new WebClient { Encoding = Encoding.UTF8 })
            {
                c.Headers[HttpRequestHeader.UserAgent] = Settings.UserAgent;
                return c.DownloadString(uri);
            }
        }

        internal void Click(string uri, bool blank)
        {
            if (!blank) { Navigate(uri); return; }
            // An unhandled request does nothing in this stub, unlike WebView2, which then opens
            // its own popup window.
            NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = uri });
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        readonly FlowLayoutPanel page = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, AutoScroll = true, BackColor = Color.White };

        public WebView2() { Controls.Add(page); }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            // This completes at once and ignores environment, while WebView2 starts the browser
            // with that environment and completes later.
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }

        public void Reload() => CoreWebView2?.Reload();

        // The page: its title (or the error) and one clickable line per link.
        internal void Show(string heading, List<Tuple<string, string, bool>> links)
        {
            page.Controls.Clear();
            page.Controls.Add(new Label { Text = heading, AutoSize = true, Font = new Font(Font.FontFamily, 14f) });
            foreach (var l in links)
            {
                var link = new LinkLabel { Text = l.Item2 == "" ? l.Item1 : l.Item2, AutoSize = true };
                link.LinkClicked += (s, e) => CoreWebView2.Click(l.Item1, l.Item3);
                page.Controls.Add(link);
            }
        }
    }
}
