/*
 * Tests for the startup self-test and the error-report queue. Both change the process-wide
 * PGERR_ENDPOINT variable and ErrorReporter state. Each saves the old endpoint first and restores
 * it in finally through 보고끄기. Each runs inside a 임시자료 scope, and Paths.DataDir points where the
 * results and queued reports land. Unreachable endpoints come from 닫힌주소, and reachable ones come
 * from a ServerStub.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SupportConsole.Core;
using SupportConsole.Ui;
using Xunit;

namespace SupportConsole.Tests
{
    /// <summary>
    /// Tests in one xUnit collection run one at a time, which keeps the shared environment variable
    /// and reporter state from being changed by two tests at once.
    /// </summary>
    [Collection("자료폴더")]
    public class SelfTestReportTests
    {
        // 아무도 듣지 않는 루프백 주소
        private static string 닫힌주소()
        {
            // Port 0 lets the OS pick a free port. Stopping the listener right away leaves nothing
            // listening there, so requests to the returned URL are refused.
            var 듣개 = new TcpListener(IPAddress.Loopback, 0);
            듣개.Start();
            int 포트 = ((IPEndPoint)듣개.LocalEndpoint).Port;
            듣개.Stop();
            return "http://127.0.0.1:" + 포트 + "/api";
        }

        /// <summary>
        /// Polls every 100 ms for up to 15 s and returns false on timeout. An IOException is
        /// swallowed, since a report file may be read while it is being written or deleted.
        /// </summary>
        private static bool 기다리기(Func<bool> 됐나)
        {
            var 시계 = Stopwatch.StartNew();
            while (true)
            {
                try { if (됐나()) { return true; } }
                catch (IOException) { }
                if (시계.Elapsed > TimeSpan.FromSeconds(15)) { return false; }
                Thread.Sleep(100);
            }
        }

        // 프로그램 이름을 비우면 보고를 보내지 않는다. 그 뒤에 보낼 곳을 되돌린다.
        private static void 보고끄기(string 예전보낼곳, string 빈폴더)
        {
            ErrorReporter.Init("", "", 빈폴더);
            // Passing null, as when the variable was unset before the test, deletes the variable
            // again.
            Environment.SetEnvironmentVariable("PGERR_ENDPOINT", 예전보낼곳);
        }

        [Fact]
        public void 자가점검은_결과를_selftest_txt에_적고_종료코드로_알린다()
        {
            // Read before anything changes it, so the finally block can put it back.
            string 예전보낼곳 = Environment.GetEnvironmentVariable("PGERR_ENDPOINT");
            using (var 임시 = new 임시자료())
            {
                try
                {
                    // OnStartup 의 자가점검 차례: 보고 준비 → 점검. 잠금·오류 처리는 부르지 않는다.
                    Func<int?> 켜기 = () => 시작차례.앞부분(true, () => throw new InvalidOperationException(),
                        () => ErrorReporter.Init("원격지원 관리", AppInfo.Version, Paths.DataDir),
                        자가점검.실행, () => throw new InvalidOperationException()).자가점검종료코드;
                    // The result file sits in the data folder, so each run reads what that run of
                    // the self-test wrote.
                    string 결과파일 = Path.Combine(Paths.DataDir, 자가점검.결과파일이름);

                    // 서버에 닿지 않는다
                    string 닫힌 = 닫힌주소();
                    // Save returns null on success. The self-test reads the server URL from these
                    // saved settings.
                    Assert.Null(new Settings(Paths.DataDir) { ServerUrl = 닫힌 }.Save());
                    Environment.SetEnvironmentVariable("PGERR_ENDPOINT", 닫힌 + "/error-report");
                    // With both the server and the report endpoint refused, the exit code is 1,
                    // and the result text names both failed items.
                    Assert.Equal(1, 켜기());
                    Assert.Contains("결과: 실패 - 안 된 항목: 서버 연결, 오류 보고", File.ReadAllText(결과파일));

                    using (var 서버 = new ServerStub())
                    {
                        Assert.Null(new Settings(Paths.DataDir) { ServerUrl = 서버.ServerUrl }.Save());
                        Environment.SetEnvironmentVariable("PGERR_ENDPOINT", 서버.오류보고주소);
                        // With the stub answering both, the exit code is 0 and each item is marked
                        // passed.
                        Assert.Equal(0, 켜기());
                        string 글 = File.ReadAllText(결과파일);
                        Assert.Contains("[통과] 서버 연결", 글);
                        Assert.Contains("[통과] 오류 보고", 글);
                        Assert.Contains("결과: 전부 통과", 글);
                        // This shows the self-test really sent a report, tagged with 자가점검.보고작업.
                        Assert.Contains(서버.받은오류보고(), 보고 => 보고.Contains(자가점검.보고작업));
                        // The self-test's scratch folder must be gone after a passing run.
                        Assert.False(Directory.Exists(Path.Combine(Paths.DataDir, "selftest-tmp")));
                    }
                }
                finally
                {
                    // The re-init points the reporter at a folder under the temp root, away from
                    // the data folder.
                    보고끄기(예전보낼곳, Path.Combine(임시.뿌리, "끝"));
                }
            }
        }

        [Fact]
        public void 오류보고는_못보내면_쌓아_두고_다음_시작에_보내고_지운다()
        {
            string 예전보낼곳 = Environment.GetEnvironmentVariable("PGERR_ENDPOINT");
            using (var 임시 = new 임시자료())
            {
                try
                {
                    // Reports that could not be sent are kept as .json files in this folder.
                    string 쌓는곳 = Path.Combine(Paths.DataDir, "error_reports");
                    Func<bool> 쌓였나 = () => Directory.GetFiles(쌓는곳, "*.json")
                        .Any(파일 => File.ReadAllText(파일).Contains("시험 보고"));

                    Environment.SetEnvironmentVariable("PGERR_ENDPOINT", 닫힌주소() + "/error-report");
                    ErrorReporter.Init("원격지원 관리", "1.0.0", Paths.DataDir);
                    // The location text holds a Windows user-profile path. The check at the end
                    // expects the user-name part never to reach the server.
                    ErrorReporter.Report("오류", "시험 보고", @"C:\Users\홍길동\문서 에서 남", "");
                    // The test polls rather than assuming the report is written to disk before
                    // Report returns.
                    Assert.True(기다리기(쌓였나));

                    using (var 서버 = new ServerStub())
                    {
                        // 다음 시작: 밀린 보고를 보내고 지운다
                        Environment.SetEnvironmentVariable("PGERR_ENDPOINT", 서버.오류보고주소);
                        // A second Init with a reachable endpoint stands in for the next start. It
                        // should send the queued file and delete it.
                        ErrorReporter.Init("원격지원 관리", "1.0.0", Paths.DataDir);
                        Assert.True(기다리기(() => !쌓였나()));
                        // Single means the queued report arrived exactly once, not once from the
                        // queue and again from a retry.
                        string 받은것 = Assert.Single(서버.받은오류보고(), 보고 => 보고.Contains("시험 보고"));
                        Assert.DoesNotContain("홍길동", 받은것);
                    }
                }
                finally
                {
                    보고끄기(예전보낼곳, Path.Combine(임시.뿌리, "끝"));
                }
            }
        }
    }
}
