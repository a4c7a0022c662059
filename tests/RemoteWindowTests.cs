/*
 * Checks the pure helpers behind remote window handling: matching a title to a customer ID,
 * deciding whether a window may close, the two-miss rule in 원격창지켜보기, and writing the new-window
 * option into RustDesk_local.toml.
 */
using System;
using System.IO;
using SupportConsole.Core;
using SupportConsole.Ui;
using Xunit;

namespace SupportConsole.Tests
{
    public class RemoteWindowTests
    {
        [Fact]
        public void 이고객창인가는_제목앞머리의_번호만_본다()
        {
            // Spaces are ignored on both sides, and @ with a host may follow the ID, but only the
            // title's leading token counts. One digit more or fewer, the ID later in the title, a
            // .txt suffix, an empty ID or a null title all give false.
            Assert.True(원격창.이고객창인가("123 456 789 - Remote Desktop - RustDesk", "123456789"));
            Assert.True(원격창.이고객창인가("123456789 - Remote Desktop - RustDesk", "123 456 789"));
            Assert.True(원격창.이고객창인가("123456789@PC-1 - Remote Desktop - RustDesk", "123456789"));
            Assert.False(원격창.이고객창인가("1234567890 - Remote Desktop - RustDesk", "123456789"));
            Assert.False(원격창.이고객창인가("12345678 - Remote Desktop - RustDesk", "123456789"));
            Assert.False(원격창.이고객창인가("메모 123456789 - 메모장", "123456789"));
            Assert.False(원격창.이고객창인가("123456789.txt - 메모장", "123456789"));
            Assert.False(원격창.이고객창인가("RustDesk", "123456789"));
            Assert.False(원격창.이고객창인가(" - Remote Desktop - RustDesk", ""));
            Assert.False(원격창.이고객창인가(null, "123456789"));
        }

        [Fact]
        public void 닫아도되나는_살아있고_이번호창이고_형제가없을때만()
        {
            const string 제목 = "123 456 789 - Remote Desktop - RustDesk";
            Assert.True(원격창.닫아도되나(true, 제목, "123456789", 0));
            Assert.False(원격창.닫아도되나(false, 제목, "123456789", 0));
            Assert.False(원격창.닫아도되나(true, "987 654 321 - Remote Desktop - RustDesk", "123456789", 0));
            // A live window with the right ID still stays open when the last argument is 1 rather
            // than 0.
            Assert.False(원격창.닫아도되나(true, 제목, "123456789", 1));
        }

        [Fact]
        public void 한번보기는_이어서_두번_안보여야_사라졌다고_본다()
        {
            // One miss is not enough, and a sighting in between resets the count.
            var 한번 = new 원격창지켜보기();
            Assert.False(한번.한번보기(true));
            Assert.False(한번.한번보기(false));

            var 이어서 = new 원격창지켜보기();
            Assert.False(이어서.한번보기(false));
            Assert.True(이어서.한번보기(false));

            var 되살아남 = new 원격창지켜보기();
            Assert.False(되살아남.한번보기(false));
            Assert.False(되살아남.한번보기(true));
            Assert.False(되살아남.한번보기(false));
        }

        [Fact]
        public void 새창설정쓰기는_options에_더하고_다른줄은_두고_두번째엔_할것이없다()
        {
            string 폴더 = Path.Combine(Path.GetTempPath(), "h5-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(폴더);
                string 자리 = Path.Combine(폴더, "RustDesk_local.toml");
                // The option goes in as the first line under [options], keeping CRLF and the other
                // tables. A second call returns null because nothing is left to change.
                File.WriteAllText(자리, "remote_id = '111222333'\r\n\r\n[options]\r\ntheme = 'dark'\r\n\r\n[ui_flutter]\r\nx = 'y'\r\n");

                Assert.NotNull(원격창.새창설정쓰기(자리));
                Assert.Equal("remote_id = '111222333'\r\n\r\n[options]\r\nenable-open-new-connections-in-tabs = 'N'\r\ntheme = 'dark'\r\n\r\n[ui_flutter]\r\nx = 'y'\r\n",
                    File.ReadAllText(자리));
                Assert.Null(원격창.새창설정쓰기(자리));

                // [options] 표가 없으면 끝에 만든다 / 켜 둔 값은 N 으로 바꾼다
                File.WriteAllText(자리, "remote_id = '111222333'\n[ui_flutter]\nx = 'y'");
                Assert.NotNull(원격창.새창설정쓰기(자리));
                Assert.Equal("remote_id = '111222333'\n[ui_flutter]\nx = 'y'\n\n[options]\nenable-open-new-connections-in-tabs = 'N'\n", File.ReadAllText(자리));

                File.WriteAllText(자리, "[options]\nenable-open-new-connections-in-tabs = \"Y\"\nlang = 'ko'\n");
                Assert.NotNull(원격창.새창설정쓰기(자리));
                Assert.Equal("[options]\nenable-open-new-connections-in-tabs = 'N'\nlang = 'ko'\n", File.ReadAllText(자리));
            }
            finally
            {
                try { Directory.Delete(폴더, true); } catch (Exception) { }
            }
        }
    }
}
