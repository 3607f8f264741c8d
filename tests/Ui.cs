using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lanlafen.Tests
{
    /// <summary>
    /// Drives MainForm as a user would, on its own STA thread, against the stand-ins of stubs/up.
    /// Keeps the user's cashier.json aside while a test runs.
    /// </summary>
    public abstract class Ui : IDisposable
    {
        public const string Url = "https://localhost:8443", Token = "tpa_standin_device_token";
        public static readonly string ConfigFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lanlafen", "cashier.json");
        readonly string saved = File.Exists(ConfigFile) ? File.ReadAllText(ConfigFile) : null;

        protected Ui() { Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile)); File.Delete(ConfigFile); }

        public void Dispose()
        {
            if (saved != null) File.WriteAllText(ConfigFile, saved); else File.Delete(ConfigFile);
        }

        protected static void WriteConfig(string json) => File.WriteAllText(ConfigFile, json);
        protected static string Site(string token = "") => "{\"url\":\"" + Url + "\",\"agentToken\":\"" + token + "\"}";

        // Mono's WinForms marshals to the first thread that made a synchronization context, so
        // every test runs on one STA thread, as the program runs on its Main thread.
        static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        static readonly List<System.Windows.Forms.Timer> timers = new List<System.Windows.Forms.Timer>();
        static Ui()
        {
            var t = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                foreach (var a in work.GetConsumingEnumerable()) a();
            }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        /// <summary>Runs the body on the UI thread and rethrows its failure.</summary>
        protected static void OnUiThread(Action body)
        {
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                work.Add(() => { try { body(); } catch (Exception e) { error = e; } finally { timers.ForEach(x => x.Dispose()); timers.Clear(); done.Set(); } });
                done.Wait();
            }
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>Pumps messages until the condition holds; false after the timeout.</summary>
        protected static bool Until(Func<bool> condition, int ms = 15000)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            while (!condition()) { if (DateTime.Now > end) return false; Application.DoEvents(); Thread.Sleep(20); }
            return true;
        }

        protected static T Field<T>(object o, string name) =>
            (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        protected static void Call(object o, string name, params object[] args) =>
            o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).Invoke(o, args);

        /// <summary>Shows a MainForm and waits until the browser shows its first page.</summary>
        protected static MainForm Start()
        {
            var f = new MainForm();
            f.Show();
            Assert.True(Until(() => Field<Label>(f, "pageTitle").Text != ""), "no page title");
            return f;
        }

        /// <summary>Starts the window against the stand-in server with the token, runs the body, and always quits.</summary>
        protected static void WithWindow(string token, Action<MainForm> body)
        {
            WriteConfig(Site(token));
            OnUiThread(() =>
            {
                var f = Start();
                try { body(f); } finally { Quit(f); }
            });
        }

        protected static void Quit(MainForm f)
        {
            f.GetType().GetField("quitting", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(f, true);
            Field<PrintAgent>(f, "agent").Stop();
            Field<NotifyIcon>(f, "tray").Dispose();
            f.Dispose();
        }

        /// <summary>Answers the next modal forms in turn: each answer may fill its form and names the button to click.</summary>
        protected static void WhenDialogs(params Func<Form, string>[] answers)
        {
            int next = 0;
            Form last = null;
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timers.Add(timer);
            timer.Tick += (s, e) =>
            {
                var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Modal && x.Visible && x != last);
                if (dialog == null) return;
                last = dialog;
                if (++next == answers.Length) timer.Dispose();
                var text = answers[next - 1](dialog);
                dialog.Controls.OfType<Button>().First(b => b.Text == text).PerformClick();
            };
            timer.Start();
        }

        protected static void Key(MainForm f, Keys keys) => Call(f, "OnKeyDown", new KeyEventArgs(keys));

        /// <summary>A bar button by the start of its tooltip.</summary>
        protected static Button BarButton(MainForm f, string tip) =>
            Field<Panel>(f, "bar").Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<Button>())
                .First(b => Field<ToolTip>(f, "tips").GetToolTip(b).StartsWith(tip));

        protected static ToolStripItem TrayItem(MainForm f, string text) =>
            Field<NotifyIcon>(f, "tray").ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text.StartsWith(text));
    }
}
