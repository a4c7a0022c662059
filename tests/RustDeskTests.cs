/*
 * Tests for the RustDesk helpers. They check how it tells an intact long-named launcher from a
 * copy with a " (1)" suffix, how it builds the --connect argument string, which executable path it
 * picks, and how it reads an ID from a child process's --get-id output under a timeout. Tests that
 * touch the disk make a unique temp folder and delete it in finally. The ID test writes small sh
 * scripts to stand in for the client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SupportConsole.Core;
using Xunit;

namespace SupportConsole.Tests
{
    public class RustDeskTests
    {
        /// <summary>
        /// The tests rely only on the shape of this name: a prefix, "-host=", ",key=" and ".exe".
        /// The key part is treated as an opaque piece of the name.
        /// </summary>
        private const string 긴이름 = "melvato_remote-host=remote.example,key=QvSj9N6fxSWuRVo=.exe";

        [Fact]
        public void 이름으로_긴이름파일과_망가진사본을_가른다()
        {
            // IsBundledLauncher is given a full path, so the name must be judged apart from the
            // folder in front of it.
            Assert.True(RustDesk.IsBundledLauncher(Path.Combine("C:", "받음", 긴이름)));
            Assert.False(RustDesk.망가진긴이름인가(긴이름));

            // The same name with " (1)" before .exe is no longer a launcher but counts as a
            // damaged long name.
            string 사본 = "melvato_remote-host=remote.example,key=QvSj9N6fxSWuRVo= (1).exe";
            Assert.False(RustDesk.IsBundledLauncher(사본));
            Assert.True(RustDesk.망가진긴이름인가(사본));

            Assert.False(RustDesk.IsBundledLauncher("rustdesk.exe"));
            // A plain name with "(1)" is not damaged, so the damaged check needs the long-name
            // pattern and not just the suffix.
            Assert.False(RustDesk.망가진긴이름인가("rustdesk (1).exe"));
        }

        [Fact]
        public void BuildArguments는_번호를_숫자만으로_넘기고_틀린번호는_null()
        {
            // Spaces are stripped: "123 456 789" gives "--connect 123456789". An empty password is
            // treated like null and adds no --password. Five digits ("12345") gives null.
            Assert.Equal("--connect 123456789", RustDesk.BuildArguments("123456789", null));
            Assert.Equal("--connect 123456789 --password abc1", RustDesk.BuildArguments("123456789", "abc1"));
            Assert.Equal("--connect 123456789", RustDesk.BuildArguments("123 456 789", ""));
            Assert.Null(RustDesk.BuildArguments("12345", null));
        }

        [Fact]
        public void 고른자리는_설정_후보_없음_순으로_고른다()
        {
            // A Guid in "N" form makes the folder unique, so runs don't share files.
            string 폴더 = Path.Combine(Path.GetTempPath(), "h3-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(폴더);
            try
            {
                string 설정 = Path.Combine(폴더, 긴이름);
                File.WriteAllText(설정, "");
                var 후보 = new List<string> { Path.Combine(폴더, "rustdesk.exe") };
                // An existing intact long-name file wins, even though the candidate rustdesk.exe
                // was never created.
                Assert.Equal(설정, RustDesk.고른자리(설정, 후보));

                // 망가진 사본이나 없는 파일이면 후보로
                string 사본 = Path.Combine(폴더, "melvato_remote-host=remote.example,key=QvSj9N6fxSWuRVo= (1).exe");
                File.WriteAllText(사본, "");
                // A damaged copy loses even though it exists, and a missing file also falls back.
                // Either way the first candidate is returned without its existence being checked.
                Assert.Equal(후보[0], RustDesk.고른자리(사본, 후보));
                Assert.Equal(후보[0], RustDesk.고른자리(Path.Combine(폴더, "없음.exe"), 후보));

                // An empty path with no candidates yields null.
                Assert.Null(RustDesk.고른자리("", new List<string>()));
            }
            finally
            {
                Directory.Delete(폴더, true);
            }
        }

        [Fact]
        public void 번호읽기는_get_id_출력에서_번호를_읽고_못읽으면_null()
        {
            string 폴더 = Path.Combine(Path.GetTempPath(), "h3-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(폴더);
            try
            {
                // The script answers only to --get-id and prints a warning line first, so the
                // reader must pick out the ID line rather than take the first line.
                string 답하는것 = 스크립트(폴더, "답", "if [ \"$1\" = \"--get-id\" ]; then echo 'warn: x1'; echo 123456789; fi");
                Assert.Equal("123456789", RustDesk.번호읽기(답하는것, 10));

                // The script sleeps 30 s while the timeout is 1. The 10 s bound below proves the
                // call gave up instead of waiting for the script.
                string 멈춘것 = 스크립트(폴더, "멈춤", "sleep 30");
                var 시계 = System.Diagnostics.Stopwatch.StartNew();
                Assert.Null(RustDesk.번호읽기(멈춘것, 1));
                Assert.True(시계.Elapsed < TimeSpan.FromSeconds(10));

                // A path with no file yields null rather than an exception.
                Assert.Null(RustDesk.번호읽기(Path.Combine(폴더, "없음"), 5));
            }
            finally
            {
                Directory.Delete(폴더, true);
            }
        }

        private static string 스크립트(string 폴더, string 이름, string 본문)
        {
            string 자리 = Path.Combine(폴더, 이름);
            File.WriteAllText(자리, "#!/bin/sh\n" + 본문 + "\n");
            // A freshly written file has no execute bit on Unix. Without user rwx the script could
            // not be started. Windows gets no mode change.
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(자리, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return 자리;
        }
    }
}
