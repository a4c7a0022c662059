/*
 * Tests three pieces of start and quit behaviour. For the start sequence, 시작차례.앞부분 is given a
 * self-test flag, a lock delegate and three hooks, and each case checks which hooks ran and in
 * what order by recording them in a list. RustDesk함께끄기.끌까 must ask for confirmation only when
 * remote windows are open. Settings must read back what was saved, and 설정검사.서버주소확인 must reject
 * blank, schemeless and non-http(s) server addresses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using SupportConsole.Core;
using SupportConsole.Ui;
using Xunit;

namespace SupportConsole.Tests
{
    public class StartQuitSettingsTests
    {
        [Fact]
        public void 시작차례는_자가점검_처음_두번째_잠금오류마다_할일만_한다()
        {
            // Each hook appends a tag here, so one assertion checks both which steps ran and their
            // order; the list is cleared before each new case.
            var 한일 = new List<string>();
            Action 보고준비 = () => 한일.Add("보고");
            Action 오류처리걸기 = () => 한일.Add("오류처리");

            // 자가점검: 잠그지 않고 오류 처리도 걸지 않고, 보고 준비 뒤 점검만
            var 결과 = 시작차례.앞부분(true, () => { 한일.Add("잠금"); return true; }, 보고준비,
                () => { 한일.Add("점검"); return 1; }, 오류처리걸기);
            Assert.Equal(1, 결과.자가점검종료코드);
            Assert.Equal(new[] { "보고", "점검" }, 한일);

            // A fresh GUID suffix gives this run its own mutex name, so another test run or a real
            // instance cannot already hold it.
            string 이름 = "SupportConsole.Tests." + Guid.NewGuid().ToString("N");
            Mutex 첫잠금 = null;
            Mutex 둘째잠금 = null;
            try
            {
                한일.Clear();
                // First acquisition of the unique name: the result must report first instance,
                // carry no self-test code, and run report preparation before the error-handler
                // hook.
                결과 = 시작차례.앞부분(false,
                    () => 시작차례.잠금잡기(이름, false, TimeSpan.FromSeconds(1), out 첫잠금),
                    보고준비, () => 9, 오류처리걸기);
                Assert.True(결과.처음인가);
                Assert.Null(결과.자가점검종료코드);
                Assert.Equal(new[] { "보고", "오류처리" }, 한일);

                // 이미 떠 있다: 보고 준비를 하지 않는다
                한일.Clear();
                // Same name again while the first mutex is still held: the result must report
                // not-first with no lock error, and report preparation is skipped.
                결과 = 시작차례.앞부분(false,
                    () => 시작차례.잠금잡기(이름, false, TimeSpan.FromSeconds(1), out 둘째잠금),
                    보고준비, () => 9, 오류처리걸기);
                Assert.False(결과.처음인가);
                Assert.Null(결과.잠금오류);
                Assert.Equal(new[] { "오류처리" }, 한일);
            }
            finally
            {
                // Only the first mutex is treated as owned and released; the second is only
                // disposed.
                if (첫잠금 != null) { 첫잠금.ReleaseMutex(); 첫잠금.Dispose(); }
                if (둘째잠금 != null) { 둘째잠금.Dispose(); }
            }

            // 잠금에서 오류: 오류를 돌려주고, 알릴 수 있게 보고는 준비한다
            한일.Clear();
            var 오류 = new UnauthorizedAccessException("막힘");
            // The lock delegate throws. The same exception object must come back in 잠금오류,
            // first-instance stays false, and the report is still prepared before error handling.
            결과 = 시작차례.앞부분(false, () => throw 오류, 보고준비, () => 9, 오류처리걸기);
            Assert.Same(오류, 결과.잠금오류);
            Assert.False(결과.처음인가);
            Assert.Equal(new[] { "보고", "오류처리" }, 한일);
        }

        [Fact]
        public void 끌때는_원격창이_열려_있을때만_묻는다()
        {
            int 물은수 = 0;
            string 물은글 = null;
            Func<int, bool> 묻기 = 수 =>
            {
                물은수++;
                물은글 = RustDesk함께끄기.확인문구(수);
                return false;
            };
            // With zero open windows 끌까 returns true without calling the prompt; with two, the
            // prompt runs once, its "no" makes 끌까 false, and its text must mention "2개".
            Assert.True(RustDesk함께끄기.끌까(0, 묻기));
            Assert.Equal(0, 물은수);
            Assert.False(RustDesk함께끄기.끌까(2, 묻기));
            Assert.Equal(1, 물은수);
            Assert.Contains("2개", 물은글);
            Assert.True(RustDesk함께끄기.끌까(2, 수 => true));
            // A null prompt with windows open still yields true.
            Assert.True(RustDesk함께끄기.끌까(2, null));
        }

        [Fact]
        public void 설정은_저장한대로_읽히고_빈주소나_틀린주소는_받지_않는다()
        {
            // The settings folder sits under a GUID parent so the finally block can delete the
            // whole parent.
            string 폴더 = Path.Combine(Path.GetTempPath(), "h9-" + Guid.NewGuid().ToString("N"), "원격지원관리");
            try
            {
                var 설정 = new Settings(폴더)
                {
                    ServerUrl = "http://127.0.0.1:5080/api",
                    RustDeskPath = @"C:\원격\rustdesk.exe",
                    CustomerSort = Settings.SortName,
                    MyRustDeskId = "123456789",
                };
                // Save reports success by returning null.
                Assert.Null(설정.Save());
                var 다시 = new Settings(폴더);
                다시.Load();
                Assert.Equal("http://127.0.0.1:5080/api", 다시.ServerUrl);
                Assert.Equal(@"C:\원격\rustdesk.exe", 다시.RustDeskPath);
                Assert.Equal(Settings.SortName, 다시.CustomerSort);
                Assert.Equal("123456789", 다시.MyRustDeskId);

                // Null, empty, whitespace-only, schemeless and ftp addresses must each produce a
                // non-null message.
                foreach (string 틀린것 in new[] { null, "", "   ", "127.0.0.1:5080/api", "ftp://127.0.0.1/api" })
                {
                    Assert.NotNull(설정검사.서버주소확인(틀린것));
                }
                // Surrounding spaces do not cause rejection of an https address.
                Assert.Null(설정검사.서버주소확인(" https://127.0.0.1/api "));
            }
            finally
            {
                // Cleanup failures are swallowed so they cannot fail the test.
                try { Directory.Delete(Path.GetDirectoryName(폴더), true); } catch (Exception) { }
            }
        }
    }
}
