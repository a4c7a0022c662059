using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace SupportConsole.Tests
{
    /// <summary>
    /// 시험이 띄우는 회사 서버의 대역(stubs/server). 빈 루프백 포트에 띄우고 Dispose 에서 끈다.
    /// xunit 의 픽스처로 쓰면 받을 폴더 없이 뜨고, 켜기(폴더)로 띄우면 /download/ 아래에 그 폴더를 내준다.
    /// </summary>
    public sealed class ServerStub : IDisposable
    {
        public const string 관리자아이디 = "stub-admin";
        public const string 관리자비밀번호 = "stub-admin-pw";

        private readonly Process _서버;
        private readonly StringBuilder _출력 = new StringBuilder();
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        /// <summary>http://127.0.0.1:포트 — /download/ 가 붙는 뿌리.</summary>
        public string 뿌리 { get; }

        /// <summary>프로그램에 주는 서버 주소(settings.json 의 serverUrl): 뿌리 + "/api".</summary>
        public string ServerUrl => 뿌리 + "/api";

        /// <summary>PGERR_ENDPOINT 에 넣을 주소 — 대역이 오류 보고를 받아 둔다.</summary>
        public string 오류보고주소 => ServerUrl + "/error-report";

        public ServerStub() : this((string)null) { }

        /// <summary>받을폴더(null 이면 없음)를 /download/ 로 내주는 대역을 띄운다.</summary>
        public static ServerStub 켜기(string 받을폴더) => new ServerStub(받을폴더);

        private ServerStub(string 받을폴더)
        {
            var 듣개 = new TcpListener(IPAddress.Loopback, 0);
            듣개.Start();
            int 포트 = ((IPEndPoint)듣개.LocalEndpoint).Port;
            듣개.Stop();
            뿌리 = "http://127.0.0.1:" + 포트;

            string dll = typeof(ServerStub).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .First(a => a.Key == "StubServerDll").Value;
            var 시작 = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            foreach (var 인수 in new[] { dll, "--urls", 뿌리, "--admin-id", 관리자아이디, "--admin-password", 관리자비밀번호,
                         "--Logging:LogLevel:Default=Warning" })
                시작.ArgumentList.Add(인수);
            if (받을폴더 != null) { 시작.ArgumentList.Add("--download"); 시작.ArgumentList.Add(받을폴더); }

            _서버 = Process.Start(시작);
            _서버.OutputDataReceived += (s, e) => { lock (_출력) _출력.AppendLine(e.Data); };
            _서버.ErrorDataReceived += (s, e) => { lock (_출력) _출력.AppendLine(e.Data); };
            _서버.BeginOutputReadLine();
            _서버.BeginErrorReadLine();

            // /api/health 가 답할 때까지 기다린다.
            var 시계 = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    if (_http.GetAsync(ServerUrl + "/health").Result.IsSuccessStatusCode) return;
                }
                catch (AggregateException) { }
                if (_서버.HasExited || 시계.Elapsed > TimeSpan.FromSeconds(30))
                {
                    Dispose();
                    lock (_출력) throw new InvalidOperationException("서버 대역이 뜨지 않았습니다: " + _출력);
                }
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// 고객 PC 의 원격 프로그램이 알리는 것을 대신 보낸다 — 종류: "on", "install-start", "install-end", "removed".
        /// </summary>
        public void 알리기(string 종류, string 번호, string 새번호 = null, string PC이름 = null)
        {
            var 글 = JsonSerializer.Serialize(new { @event = 종류, rustdeskId = 번호, newId = 새번호, pcName = PC이름 });
            var 답 = _http.PostAsync(ServerUrl + "/peer-report", new StringContent(글, Encoding.UTF8, "application/json")).Result;
            답.EnsureSuccessStatusCode();
        }

        /// <summary>대역이 받아 둔 오류 보고들 — 받은 차례대로, 보고 하나가 JSON 글 하나.</summary>
        public List<string> 받은오류보고()
        {
            var 글 = _http.GetStringAsync(오류보고주소).Result;
            using (var 문서 = JsonDocument.Parse(글))
                return 문서.RootElement.EnumerateArray().Select(e => e.GetRawText()).ToList();
        }

        public void Dispose()
        {
            try
            {
                if (!_서버.HasExited) { _서버.Kill(true); _서버.WaitForExit(5000); }
            }
            catch (InvalidOperationException) { }
            _서버.Dispose();
        }
    }
}
