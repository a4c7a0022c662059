/*
 * Sends error reports as JSON over HTTP POST on background threads. Reports that fail to send are
 * kept as files and sent again at the next Init. Init must run first: it sets the program and
 * version, without which Report does nothing, and sets the queue folder before flushing any queued
 * files. Each report carries the machine name, the Windows version and a scrubbed message and log
 * tail. Every failure is swallowed, so reporting never throws to its caller.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SupportConsole
{
    // 오류 보고를 서버로 보내고, 못 보내면 파일로 남겨 두었다가 다음 시작 때 다시 보낸다.
    public static class ErrorReporter
    {
        private const string Endpoint =
            "https://errors.example/api/error-report";
        private const string Token =
            "<ERROR_REPORT_TOKEN>";
        /// <summary>
        /// Used for both the connect and read/write timeouts.
        /// </summary>
        private const int TimeoutMs = 3000;
        private const int MaxQueued = 50;

        /// <summary>
        /// Stays empty until Init runs; Report checks it to skip reporting.
        /// </summary>
        private static string _program = "";
        private static string _version = "";
        /// <summary>
        /// Empty disables both queueing and flushing.
        /// </summary>
        private static string _queueDir = "";

        // 시작 때 한 번 부름: 보관 폴더를 만들고 밀린 보고를 보낸다
        public static void Init(string program, string version, string dataDir)
        {
            _program = program ?? "";
            _version = version ?? "";
            try
            {
                // |= adds TLS 1.2 to the process-wide protocol set without removing the others.
                System.Net.ServicePointManager.SecurityProtocol |=
                    System.Net.SecurityProtocolType.Tls12;
            }
            catch { }
            try
            {
                _queueDir = Path.Combine(dataDir, "error_reports");
                Directory.CreateDirectory(_queueDir);
            }
            catch { _queueDir = ""; }
            // Flushing runs on its own thread, so Init returns at once.
            RunInBackground(FlushPending);
        }

        public static void Report(string kind, string task, string message, string logTail)
        {
            if (_program.Length == 0) return;
            string json;
            // The JSON is built on the caller's thread, so "occurred" is the time of the Report
            // call, not of the send.
            try { json = BuildJson(kind, task, message, logTail); }
            catch { return; }
            RunInBackground(() =>
            {
                if (!TrySend(json)) SaveToQueue(json);
            });
        }

        private static void RunInBackground(Action work)
        {
            try
            {
                // Background threads do not keep the process alive at exit. Exceptions are caught
                // inside the thread because one left unhandled there would end the process.
                new Thread(() => { try { work(); } catch { } })
                    { IsBackground = true }.Start();
            }
            catch { }
        }

        /// <summary>
        /// Only message and log_tail are scrubbed. "occurred" is written unquoted, as Unix
        /// milliseconds.
        /// </summary>
        internal static string BuildJson(string kind, string task, string message, string logTail)
        {
            var sb = new StringBuilder(512);
            sb.Append('{');
            Append(sb, "program", _program, true);
            Append(sb, "version", _version);
            Append(sb, "computer", GetSafe(() => Environment.MachineName));
            Append(sb, "win", GetSafe(() => Environment.OSVersion.VersionString));
            Append(sb, "kind", kind ?? "");
            Append(sb, "task", task ?? "");
            Append(sb, "message", Scrub(message ?? ""));
            Append(sb, "log_tail", Scrub(logTail ?? ""));
            sb.Append(",\"occurred\":").Append(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            sb.Append('}');
            return sb.ToString();
        }

        private static string GetSafe(Func<string> get)
        {
            try { return get() ?? ""; }
            catch { return ""; }
        }

        private static void Append(StringBuilder sb, string name, string value, bool first = false)
        {
            if (!first) sb.Append(',');
            sb.Append('"').Append(name).Append("\":\"").Append(JsonEscape(value)).Append('"');
        }

        // 경로 속 사용자 폴더 이름과 Windows 사용자 이름을 가림표로 메운다
        internal static string Scrub(string s)
        {
            if (string.IsNullOrEmpty(s)) return s ?? "";
            // Replaces the folder after Users up to the next slash, newline or quote; for example
            // C:\Users\someone\a.log becomes C:\Users\<계정>\a.log.
            string r = Regex.Replace(s, @"(?i)([\\/]Users[\\/])[^\\/\r\n""]+", "$1<계정>");
            string me = GetSafe(() => Environment.UserName);
            if (me.Length > 0)
                r = Regex.Replace(r, Regex.Escape(me), "<계정>", RegexOptions.IgnoreCase);
            return r;
        }

        internal static string JsonEscape(string s)
        {
            var sb = new StringBuilder(s.Length + 8);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        private static bool TrySend(string json)
        {
            try
            {
                // PGERR_ENDPOINT, when set, overrides the built-in endpoint.
                string ep = Environment.GetEnvironmentVariable("PGERR_ENDPOINT");
                if (string.IsNullOrEmpty(ep)) ep = Endpoint;
                var req = (HttpWebRequest)WebRequest.Create(ep);
                req.Method = "POST";
                req.ContentType = "application/json";
                req.Headers["Authorization"] = "Bearer " + Token;
                req.Timeout = TimeoutMs;
                req.ReadWriteTimeout = TimeoutMs;
                byte[] body = new UTF8Encoding(false).GetBytes(json);
                req.ContentLength = body.Length;
                using (var s = req.GetRequestStream())
                    s.Write(body, 0, body.Length);
                using (var resp = (HttpWebResponse)req.GetResponse())
                    return resp.StatusCode == HttpStatusCode.OK;
            }
            catch { return false; }
        }

        // 못 보낸 보고를 파일로 남기고, 가장 오래된 것부터 지워 MaxQueued개만 둔다
        internal static void SaveToQueue(string json)
        {
            if (_queueDir.Length == 0) return;
            try
            {
                // The UTC millisecond prefix makes an ordinal sort chronological; eight GUID hex
                // digits keep two reports in the same millisecond apart.
                string name = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture)
                    + "_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".json";
                File.WriteAllText(Path.Combine(_queueDir, name), json, new UTF8Encoding(true));
                string[] all = Directory.GetFiles(_queueDir, "*.json").OrderBy(f => f).ToArray();
                // Deletes the oldest files beyond the cap; with 53 files, the first 3 are removed.
                for (int i = 0; i < all.Length - MaxQueued; i++)
                {
                    try { File.Delete(all[i]); } catch { }
                }
            }
            catch { }
        }

        // 밀린 보고를 오래된 것부터 보내고, 보낸 파일은 지운다. 하나라도 못 보내면 멈춘다.
        internal static void FlushPending()
        {
            if (_queueDir.Length == 0) return;
            string[] files;
            try { files = Directory.GetFiles(_queueDir, "*.json").OrderBy(f => f).ToArray(); }
            catch { return; }
            foreach (string f in files)
            {
                string json;
                // A file that cannot be read is skipped and left in place.
                try { json = File.ReadAllText(f, Encoding.UTF8); }
                catch { continue; }
                // Stops at the first failed send, leaving it and all newer files for the next
                // Init.
                if (!TrySend(json)) return;
                // If the delete fails, the report is sent again on the next flush.
                try { File.Delete(f); } catch { }
            }
        }

        /// <summary>
        /// Sets the state directly, without creating the folder or flushing.
        /// </summary>
        internal static void ResetForTest(string program, string version, string queueDir)
        {
            _program = program;
            _version = version;
            _queueDir = queueDir;
        }
    }
}
