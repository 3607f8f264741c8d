/*
 * Exercise the print agent end to end against the test server. Queue adds a job as the web app
 * would, Pending lists what the agent would still fetch with the device token, and Printed uses
 * pdftotext to search the PDFs written to a printer's folder. One test watches a real window print
 * and acknowledge a ticket; the other drives a bare PrintAgent through its error statuses.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace Lanlafen.Tests
{
    public class PrintTests : Ui
    {
        static readonly string Pdfs = Path.Combine(Environment.GetEnvironmentVariable("LANLAFEN_STUBS") ?? "/tmp/lanlafen-stubs", "pdf");

        // ما يفعله تطبيق الويب عند الطلب: يضع مهمة طباعة على الخادم
        static string Queue(string printer, string text)
        {
            // The JSON is built by concatenation, so printer and text must not contain quotes. The
            // reply is cut at its first colon and trimmed, so a reply of {"id": 42} gives 42; this
            // works only for a one-field reply.
            using (var c = new WebClient { Encoding = Encoding.UTF8 })
                return c.UploadString(Url + "/api/print-agent/jobs", "{\"printer\":\"" + printer + "\",\"text\":\"" + text + "\"}").Split(':')[1].Trim(' ', '}');
        }

        static string Pending()
        {
            using (var c = new WebClient { Encoding = Encoding.UTF8 })
            {
                c.Headers[HttpRequestHeader.Authorization] = "Bearer " + Token;
                return c.DownloadString(Url + "/api/print-agent/jobs");
            }
        }

        /// <summary>
        /// There is one folder per printer name, and the result is true when any PDF in it contains
        /// the text.
        /// </summary>
        static bool Printed(string printer, string text) => Directory.GetFiles(Path.Combine(Pdfs, printer), "*.pdf").Any(pdf =>
        {
            var p = Process.Start(new ProcessStartInfo("pdftotext", "\"" + pdf + "\" -") { UseShellExecute = false, RedirectStandardOutput = true });
            var output = p.StandardOutput.ReadToEnd(); p.WaitForExit();
            return output.Contains(text);
        });

        [Fact]
        public void QueuedTicketPrintsOnItsPrinterAndIsAcknowledged()
        {
            // أرقام فقط: pdftotext يعيد «ff» في بعض الخطوط حرفاً مركّباً
            var text = "Kitchen ticket " + DateTime.Now.Ticks;
            // The escaped \n reaches the server as a JSON newline, so the ticket prints on two
            // lines.
            var id = Queue("Kitchen", "Table 4\\n" + text);
            WithWindow(Token, f =>
            {
                Assert.True(Until(() => Printed("Kitchen", text), 30000), "no PDF on Kitchen");
                Assert.True(Until(() => Field<NotifyIcon>(f, "tray").Text.EndsWith("طُبع الطلب " + id)), Field<NotifyIcon>(f, "tray").Text);
                // The text is matched in the server's "id": N, form; its absence means the job was
                // acknowledged.
                Assert.DoesNotContain("\"id\": " + id + ",", Pending());
            });
        }

        [Fact]
        public void AgentReportsMissingTokenRefusedTokenUnreachableServerAndPrinterFailure()
        {
            var agent = new PrintAgent();
            var seen = new List<Tuple<string, bool>>();
            agent.Status += (text, isError) => { lock (seen) seen.Add(Tuple.Create(text, isError)); };
            Func<string, bool, bool> saw = (part, error) => Until(() => { lock (seen) return seen.Any(s => s.Item1.Contains(part) && s.Item2 == error); });
            // Each Start stops the previous loop, so every step reports from a fresh loop.
            agent.Start(Url, "");
            Assert.True(saw("لا يوجد رمز", false));
            agent.Start(Url, "tpa_refused");
            Assert.True(saw("مرفوض", true));
            agent.Start("https://localhost:1", Token);
            Assert.True(saw("تعذّر الاتصال", true));
            var id = Queue("Nowhere", "lost ticket");
            try
            {
                agent.Start(Url, Token);
                Assert.True(saw("تعذّرت الطباعة على Nowhere", true));
                // A failed print is not acknowledged, so the job stays pending.
                Assert.Contains("\"id\": " + id + ",", Pending());
                lock (seen) Assert.Equal(seen.Count, seen.Distinct().Count());
            }
            finally
            {
                agent.Stop();
                // Marks the undeliverable job as done so it does not stay in the server's queue
                // after the test.
                using (var c = new WebClient()) { c.Headers[HttpRequestHeader.Authorization] = "Bearer " + Token; c.UploadString(Url + "/api/print-agent/jobs/" + id + "/done", ""); }
            }
        }
    }
}
