/*
 * Polls a print server in a background loop, prints each job it returns without a print dialog,
 * then acknowledges the job so the server stops returning it. Start cancels any running loop and
 * begins a new one that calls Poll every three seconds. Poll uses Request for the HTTP calls and
 * Print for the pages. Every outcome goes through Report, which raises Status only when the text
 * changes, and does so on the worker thread except in the empty-token case.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Lanlafen
{
    /// <summary>
    /// Direct printing: polls the server for print jobs (invoices and kitchen tickets) with the
    /// device token and prints each one silently, then acknowledges it.
    /// </summary>
    public class PrintAgent
    {
        // (النص، هل هو خطأ) — يُرفع عند تغيّر الحالة فقط
        public event Action<string, bool> Status;
        const string Unreachable = "تعذّر الاتصال بالخادم — ستُعاد المحاولة";
        CancellationTokenSource cts;
        /// <summary>
        /// Stop does not clear these, so a restart that reaches the same status raises nothing.
        /// </summary>
        string last;
        bool lastError;

        public void Start(string url, string token)
        {
            // Only one loop runs at a time, because the previous one is cancelled first.
            Stop();
            if (string.IsNullOrEmpty(token)) { Report("الطباعة المباشرة متوقفة: لا يوجد رمز جهاز", false, CancellationToken.None); return; }
            // The loop keeps its own copy of the source, so a later Start replacing the field
            // cannot stop the wrong loop.
            var c = cts = new CancellationTokenSource();
            Task.Run(() =>
            {
                while (!c.IsCancellationRequested)
                {
                    Poll(url, token, c.Token);
                    // Waits three seconds, or returns at once when Stop cancels the source.
                    c.Token.WaitHandle.WaitOne(3000);
                }
            });
        }

        /// <summary>
        /// Ends the loop without waiting for a request under way; a cancelled loop reports nothing.
        /// </summary>
        public void Stop() { cts?.Cancel(); cts = null; }

        void Poll(string url, string token, CancellationToken ct)
        {
            object[] jobs;
            // WebClient throws WebException on a non-success status, so a 401 reaches the first
            // catch; network errors and malformed JSON reach the second.
            try { jobs = new JavaScriptSerializer().Deserialize<object[]>(Request(url + "/api/print-agent/jobs", token, null)); }
            catch (WebException e) when ((e.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized)
            { Report("رمز جهاز الطباعة مرفوض — أنشئ رمزاً جديداً", true, ct); return; }
            catch { Report(Unreachable, true, ct); return; }
            // Reports a working connection on the first success or after any error, so a recovery
            // is announced once.
            if (last == null || lastError) Report("الطباعة المباشرة تعمل", false, ct);
            // JavaScriptSerializer turns each JSON object into a Dictionary<string, object>, which
            // is why the cast works.
            foreach (Dictionary<string, object> job in jobs)
            {
                if (ct.IsCancellationRequested) return;
                var id = Convert.ToString(job["id"]);
                // A missing or non-string printer becomes empty, and Print takes empty as the
                // default printer.
                var printer = job.TryGetValue("printer", out object p) ? p as string ?? "" : "";
                // طلب لم يُطبع لا يُؤكَّد، فيعود في الدورة التالية
                try { Print(printer, job.TryGetValue("text", out object t) ? t as string ?? "" : ""); }
                catch { Report("تعذّرت الطباعة على " + (printer == "" ? "الطابعة الافتراضية" : printer), true, ct); continue; }
                // The empty body makes Request send a POST. If this call fails, the printed job
                // stays pending and comes back in the next poll.
                try { Request(url + "/api/print-agent/jobs/" + Uri.EscapeDataString(id) + "/done", token, ""); }
                catch { Report(Unreachable, true, ct); return; }
                Report("طُبع الطلب " + id, false, ct);
            }
        }

        static string Request(string uri, string token, string post)
        {
            using (var c = new WebClient { Encoding = Encoding.UTF8 })
            {
                c.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
                // A null body means GET; any other string, even an empty one, means POST.
                return post == null ? c.DownloadString(uri) : c.UploadString(uri, post);
            }
        }

        // بدون نافذة طباعة: StandardPrintController، سطر بعد سطر وصفحات حسب الطول
        static void Print(string printer, string text)
        {
            var lines = text.Replace("\r", "").Split('\n');
            // This counter is shared by every PrintPage call, so each page starts where the
            // previous one stopped.
            int next = 0;
            using (var doc = new PrintDocument { PrintController = new StandardPrintController() })
            using (var font = new Font(FontFamily.GenericMonospace, 10f))
            {
                if (printer != "") doc.PrinterSettings.PrinterName = printer;
                // An unknown printer name throws here, before printing, and Poll reports it as a
                // print failure.
                if (!doc.PrinterSettings.IsValid) throw new InvalidPrinterException(doc.PrinterSettings);
                doc.PrintPage += (s, e) =>
                {
                    float y = e.MarginBounds.Top, h = font.GetHeight(e.Graphics);
                    // Draws lines while a whole line still fits above the bottom margin. With a
                    // 1000-unit margin area and 15-unit lines, (k+1)×15 ≤ 1000 allows 66 lines per
                    // page.
                    for (; next < lines.Length && y + h <= e.MarginBounds.Bottom; y += h)
                        e.Graphics.DrawString(lines[next++], font, Brushes.Black, e.MarginBounds.Left, y);
                    e.HasMorePages = next < lines.Length;
                };
                doc.Print();
            }
        }

        void Report(string text, bool isError, CancellationToken ct)
        {
            // The text is cut before the comparison, so two long messages that share their first
            // 60 characters count as the same.
            if (text.Length > 60) text = text.Substring(0, 60);
            // A cancelled loop stays silent, which keeps an old loop from overwriting the status
            // of a new one.
            if (ct.IsCancellationRequested || text == last) return;
            last = text; lastError = isError;
            Status?.Invoke(text, isError);
        }
    }
}
