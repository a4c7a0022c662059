/*
 * Checks that a full wipe deletes only listed places. Inside a redirected temp data root, it
 * creates everything the program leaves behind plus RustDesk traces, along with four files that
 * must survive. It then follows the window's order (list, candidates, delete), slipping in two
 * out-of-list candidates. Every listed place and the data folder must be gone while the outside
 * files remain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SupportConsole.Core;
using Xunit;

namespace SupportConsole.Tests
{
    [Collection("자료폴더")]
    public class WipeTests
    {
        [Fact]
        public void 깨끗이지우기는_목록에_든것만_지우고_바깥은_건드리지_않는다()
        {
            // 임시자료 points Paths.DataDir at a temp root and restores it afterwards; the "자료폴더"
            // collection keeps this test from running alongside others that share that
            // process-wide setting.
            using (var 임시 = new 임시자료())
            {
                string 앱데이터 = Path.Combine(임시.뿌리, "Roaming");
                string 로컬 = Path.Combine(임시.뿌리, "Local");
                string 자료 = Paths.DataDir;

                // 프로그램이 남기는 것들
                Assert.Null(new Settings(자료) { ServerUrl = "http://127.0.0.1:1/api" }.Save());
                var 사본 = new Cache(자료);
                Assert.Null(사본.SaveCustomers(new List<Customer> { new Customer { Id = 1, Name = "가" } }));
                Assert.Null(사본.QueueAccess(1));
                Log.남기기("시험", "한 줄");
                쓰기(Path.Combine(RustDeskFetch.받을폴더(자료), RustDeskFetch.파일이름));
                쓰기(Path.Combine(자료, "selftest-tmp", "a.tmp"));
                쓰기(Path.Combine(앱데이터, "RustDesk", "config", "peers", "1.toml"));
                쓰기(Path.Combine(로컬, "rustdesk", "rustdesk.exe"));
                // 지울 자리 바깥
                var 바깥 = new[]
                {
                    Path.Combine(앱데이터, "Other", "keep.txt"),
                    Path.Combine(로컬, "keep.txt"),
                    Path.Combine(로컬, "원격지원관리2", "keep.txt"),
                    Path.Combine(임시.뿌리, "keep.txt"),
                };
                foreach (string 하나 in 바깥) { 쓰기(하나); }

                // 창이 부르는 차례: 목록 → 후보 → 지우기. 목록 밖 자리를 끼워 넣어도 지우지 않는다.
                List<지울것> 목록 = Wipe.목록만들기(자료, true, 앱데이터, 로컬);
                // With the RustDesk flag on, the list must hold eight entries.
                Assert.Equal(8, 목록.Count);
                var 후보 = Wipe.후보만들기(자료, true, 목록);
                // Two foreign candidates go in front: the whole Roaming folder, and a path that
                // climbs out of 원격지원관리 with ".." to reach Local\keep.txt; both survive because
                // their targets are among the outside files.
                후보.Insert(0, new 지울것 { 이름 = "끼운 것", 자리 = 앱데이터 });
                후보.Insert(0, new 지울것 { 이름 = "끼운 것2", 자리 = Path.Combine(로컬, "원격지원관리", "..", "keep.txt") });
                지운결과 결과 = Wipe.지우기(후보, 자료, 앱데이터, 로컬);

                Assert.True(결과.전부지웠나);
                // Only three deletions are recorded even though all eight listed places end up
                // gone.
                Assert.Equal(3, 결과.지운것.Count);
                foreach (지울것 것 in 목록)
                {
                    Assert.False(File.Exists(것.자리) || Directory.Exists(것.자리), 것.이름 + " " + 것.자리);
                }
                Assert.False(Directory.Exists(자료));
                foreach (string 하나 in 바깥) { Assert.True(File.Exists(하나), 하나); }
            }
        }

        /// <summary>
        /// Creates missing parent folders first, so deep paths like the RustDesk peers file can be
        /// written.
        /// </summary>
        private static void 쓰기(string 자리)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(자리));
            File.WriteAllText(자리, "x");
        }
    }
}
