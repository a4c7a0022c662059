using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SupportConsole.Core;
using Xunit;

namespace SupportConsole.Tests
{
    public class StopRunningTests
    {
        // Windows 에서는 C:\Users\a\AppData\... 그대로 쓴다. Linux 의 Path 는 \ 를 칸 기호로 보지 않아
        // Wipe 의 이름 검사가 C:\... 전체를 한 이름으로 보고 막으므로, 폴더는 이 OS 의 꼴로 두고
        // 그 안의 실행 파일은 QueryFullProcessImageName 이 돌려주는 꼴대로 \ 로 잇는다.
        private static readonly string 뿌리 = OperatingSystem.IsWindows() ? @"C:\Users\a\AppData" : "/home/a/AppData";
        private static readonly string 앱 = Path.Combine(뿌리, "Roaming");
        private static readonly string 로컬 = Path.Combine(뿌리, "Local");
        private static readonly string 자료 = Path.Combine(로컬, "원격지원관리");
        private static readonly string 받아둔것 = 자료 + @"\rustdesk\rustdesk.exe";

        // WipeWindow 가 만드는 후보 - 자료폴더, 그리고 체크가 켜졌으니 RustDesk 흔적 두 곳
        private static List<지울것> 후보()
        {
            return Wipe.후보만들기(자료, true, new List<지울것>
            {
                new 지울것 { 이름 = Wipe.이름_RustDesk앱데이터, 자리 = Path.Combine(앱, "RustDesk") },
                new 지울것 { 이름 = Wipe.이름_RustDesk로컬, 자리 = Path.Combine(로컬, "rustdesk") }
            });
        }

        // 가짜 프로세스들 - 끄면 목록에서 빠진다. 안꺼짐은 끝내 남고, 늦게꺼짐은 세 번째 볼 때 빠진다.
        private class 가짜
        {
            public readonly List<도는것> 도는중 = new List<도는것>();
            public readonly List<int> 끈번호 = new List<int>();
            public int 안꺼짐 = -1, 늦게꺼짐 = -1, 본수;

            public void 넣기(int 번호, string 경로) { 도는중.Add(new 도는것 { 번호 = 번호, 경로 = 경로 }); }

            public IEnumerable<도는것> 보기()
            {
                if (++본수 >= 3)
                    도는중.RemoveAll(것 => 것.번호 == 늦게꺼짐);
                return 도는중.ToList();
            }

            public void 끄기(도는것 것)
            {
                끈번호.Add(것.번호);
                if (것.번호 != 안꺼짐 && 것.번호 != 늦게꺼짐)
                    도는중.RemoveAll(x => x.번호 == 것.번호);
            }
        }

        [Fact]
        public void 꺼진것은_안남고_안꺼지는것만_기다린뒤_남는다()
        {
            var 프 = new 가짜 { 안꺼짐 = 13, 늦게꺼짐 = 12 };
            프.넣기(11, 받아둔것);
            프.넣기(12, 받아둔것);
            프.넣기(13, 받아둔것);

            var 시계 = Stopwatch.StartNew();
            var 결과 = 켜진것끄기.끄기(후보(), 자료, 앱, 로컬, 300, 20, 프.보기, 프.끄기);
            시계.Stop();

            Assert.Equal(new[] { 11, 12, 13 }, 프.끈번호.OrderBy(x => x));
            Assert.Equal(new[] { 13 }, 결과.남은것.Select(x => x.번호));
            Assert.True(시계.ElapsedMilliseconds >= 300, "기다림을 다 채우지 않았다: " + 시계.ElapsedMilliseconds);

            // 다 꺼지면 기다림을 다 채우지 않고 돌아온다
            var 다꺼짐 = new 가짜();
            다꺼짐.넣기(21, 받아둔것);
            시계.Restart();
            결과 = 켜진것끄기.끄기(후보(), 자료, 앱, 로컬, 5000, 20, 다꺼짐.보기, 다꺼짐.끄기);
            Assert.Empty(결과.남은것);
            Assert.True(시계.ElapsedMilliseconds < 2500, "다 꺼졌는데 기다렸다: " + 시계.ElapsedMilliseconds);
        }

        [Fact]
        public void 지울자리안의_실행파일만_끄고_자신은_안끈다()
        {
            var 프 = new 가짜();
            프.넣기(1, 받아둔것);                                                        // 자료폴더 안
            프.넣기(2, Path.Combine(앱, "RustDesk") + @"\rustdesk.exe");                 // 앱데이터\RustDesk
            프.넣기(3, Path.Combine(로컬, "RUSTDESK") + @"\rustdesk.exe");               // 대소문자만 다르다
            프.넣기(4, Path.Combine(로컬, "원격지원관리2") + @"\rustdesk.exe");           // 이름이 앞만 같은 옆 폴더
            프.넣기(5, Path.Combine(로컬, "rustdesk2") + @"\rustdesk.exe");
            프.넣기(6, @"C:\Program Files\RustDesk\rustdesk.exe");                      // 설치된 것은 지울 자리 밖
            프.넣기(Environment.ProcessId, 자료 + @"\SupportConsole.exe");              // 이 프로그램 자신

            var 결과 = 켜진것끄기.끄기(후보(), 자료, 앱, 로컬, 1000, 10, 프.보기, 프.끄기);

            Assert.Equal(new[] { 1, 2, 3 }, 프.끈번호.OrderBy(x => x));
            Assert.Empty(결과.남은것);
        }
    }
}
