using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace SupportConsole.Core
{
    // RustDesk 창을 찾고 살피고 닫는다(Win32).
    //
    // RustDesk 원격 창의 제목은 「<번호> - Remote Desktop - RustDesk」 꼴이다. 번호는 띄어 쓰이기도 하고(「123 456 789」),
    // 고객 PC 이름이 붙기도 한다(「123456789@PC이름」). RustDesk 는 닫은 원격 창을 없애지 않고 숨겨 두었다가 다시 쓰기도 해서
    // 숨은 창은 닫힌 것으로 본다.
    public static class 원격창
    {
        private const string 본체창제목 = "RustDesk";
        private const string 원격창표시 = " - Remote Desktop";
        private const string 새창설정이름 = "enable-open-new-connections-in-tabs";   // 끄면(N) 새 연결을 탭이 아닌 새 창으로 연다
        private const string 새창설정줄 = 새창설정이름 + " = 'N'";

        private const int WM_CLOSE = 0x0010;
        private const int SW_MINIMIZE = 6;

        [DllImport("user32.dll")] private static extern bool IsWindow(IntPtr 창);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr 창);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowTextLengthW(IntPtr 창);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowTextW(IntPtr 창, StringBuilder 글, int 최대);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr 창, out uint 프로세스번호);
        [DllImport("user32.dll")] private static extern bool PostMessageW(IntPtr 창, int 소식, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr 창, int 모양);

        // ----- 본체 창 -----

        // 보이는 RustDesk 본체 창. 없으면 0.
        public static IntPtr 본체창찾기()
        {
            foreach (IntPtr 창 in SupportConsole.Ui.앞으로.지금창들())
            {
                // Exact match only, so a remote window whose title ends in " - RustDesk" is not
                // taken for the main window.
                if (제목(창) == 본체창제목) { return 창; }
            }
            return IntPtr.Zero;
        }

        public static bool 본체창이있나()
        {
            return 본체창찾기() != IntPtr.Zero;
        }

        // 창을 작업 표시줄로 내린다.
        public static void 내리기(IntPtr 창)
        {
            if (창 == IntPtr.Zero) { return; }
            ShowWindow(창, SW_MINIMIZE);
        }

        // ----- 원격 창 -----

        // 이 번호를 보여 주는 RustDesk 원격 창. 없으면 0.
        public static IntPtr 찾기(string 번호)
        {
            foreach (IntPtr 창 in SupportConsole.Ui.앞으로.지금창들())
            {
                string 글 = 제목(창);
                // 번호로 시작하는 다른 프로그램 창(웹 브라우저 등)을 잡지 않게 원격 창 표시도 본다
                if (이고객창인가(글, 번호) && 글.Contains(원격창표시)) { return 창; }
            }
            return IntPtr.Zero;
        }

        // 제목이 이 번호의 창 것인가. 띄어 쓴 번호도 같은 번호로 본다.
        public static bool 이고객창인가(string 제목, string 번호)
        {
            string 찾을번호 = RustDesk.Digits(번호);
            // An empty number never matches, not even a title without digits.
            return 찾을번호.Length > 0 && 제목번호(제목) == 찾을번호;
        }

        // 제목 앞머리의 번호(「123 456 789 - Remote Desktop - RustDesk」 → "123456789"). 번호로 시작하는 제목이 아니면 "".
        private static string 제목번호(string 제목)
        {
            if (string.IsNullOrEmpty(제목)) { return ""; }
            string 머리 = 제목;
            // Example: "123 456 789@PC - Remote Desktop - RustDesk" is cut to "123 456 789@PC",
            // then to "123 456 789", giving "123456789".
            int 끝 = 머리.IndexOf(" - ", StringComparison.Ordinal);
            if (끝 >= 0) { 머리 = 머리.Substring(0, 끝); }
            int 골뱅이 = 머리.IndexOf('@');
            if (골뱅이 >= 0) { 머리 = 머리.Substring(0, 골뱅이); }
            foreach (char 글 in 머리)
            {
                // Any other character in the head rejects the title, so the main window or a title
                // starting with a name yields "".
                if ((글 < '0' || 글 > '9') && !char.IsWhiteSpace(글)) { return ""; }
            }
            return RustDesk.Digits(머리);
        }

        // 창이 아직 있고 보이나(숨긴 창은 닫힌 것으로 본다).
        public static bool 살아있나(IntPtr 창)
        {
            return 창 != IntPtr.Zero && IsWindow(창) && IsWindowVisible(창);
        }

        public static string 제목(IntPtr 창)
        {
            if (창 == IntPtr.Zero) { return ""; }
            int 길이 = GetWindowTextLengthW(창);
            if (길이 <= 0) { return ""; }
            // One extra place for the terminating null that GetWindowTextW writes.
            StringBuilder 글 = new StringBuilder(길이 + 1);
            GetWindowTextW(창, 글, 글.Capacity);
            return 글.ToString();
        }

        // 창에 닫아 달라고 알린다. 알림을 보냈으면 true.
        public static bool 닫기신호(IntPtr 창)
        {
            if (창 == IntPtr.Zero) { return false; }   // 0 으로 보내면 이 스레드에 가는 소식이 된다
            return PostMessageW(창, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
        }

        // 닫기 신호를 보내도 되나: 살아 있고 제목이 아직 이 번호의 것이며, 같은 창을 보는 다른 접속 창이 없을 때만.
        public static bool 닫아도되나(bool 살아있나, string 제목, string 번호, int 형제수)
        {
            return 살아있나 && 형제수 <= 0 && 이고객창인가(제목, 번호);
        }

        // 이 프로세스들이 연 원격 창 수.
        public static int 열린수(ICollection<int> 프로세스번호들)
        {
            if (프로세스번호들 == null || 프로세스번호들.Count == 0) { return 0; }
            int 수 = 0;
            foreach (IntPtr 창 in SupportConsole.Ui.앞으로.지금창들())
            {
                uint 프로세스번호;
                GetWindowThreadProcessId(창, out 프로세스번호);
                // Only windows whose title starts with a number count, so other windows of the
                // same process are left out.
                if (프로세스번호들.Contains((int)프로세스번호) && 제목번호(제목(창)).Length > 0) { 수++; }
            }
            return 수;
        }

        // ----- RustDesk 설정 -----

        // RustDesk 가 이 PC 사용자에 맞춰 두는 설정 파일(<RoamingAppData>\RustDesk\config\RustDesk_local.toml).
        public static string 로컬설정자리()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "RustDesk", "config", "RustDesk_local.toml");
        }

        // 새 연결을 탭이 아닌 제 창으로 열게 [options] 에 적는다. 다른 줄은 그대로 둔다.
        // 바꿨으면 기록할 글, 할 것이 없었으면 null.
        public static string 새창설정쓰기(string 자리)
        {
            if (string.IsNullOrEmpty(자리)) { return null; }
            try
            {
                string 글 = File.Exists(자리) ? File.ReadAllText(자리) : "";
                // The file's own line ending is kept when it is written back. A file with no CRLF
                // gets LF.
                string 줄바꿈 = 글.Contains("\r\n") ? "\r\n" : "\n";
                List<string> 줄들 = new List<string>(글.Replace("\r\n", "\n").Split('\n'));

                int 표줄 = -1;      // [options] 머리 줄
                int 설정줄 = -1;    // [options] 안의 설정 줄
                bool 표안 = false;
                for (int 번째 = 0; 번째 < 줄들.Count; 번째++)
                {
                    string 다듬은 = 줄들[번째].Trim();
                    if (다듬은.StartsWith("[", StringComparison.Ordinal))
                    {
                        // Each header switches the state, so a setting under another table is
                        // never taken. Only the first [options] header is used for inserting.
                        표안 = 다듬은 == "[options]";
                        if (표안 && 표줄 < 0) { 표줄 = 번째; }
                        continue;
                    }
                    // The scan stops at the first match, so a later duplicate line stays
                    // untouched.
                    if (표안 && 열쇠(다듬은) == 새창설정이름) { 설정줄 = 번째; break; }
                }

                string 바꾼것;
                if (설정줄 >= 0)
                {
                    string 전값 = 값(줄들[설정줄]);
                    // Already 'N': nothing is written and null is returned.
                    if (전값 == "N") { return null; }
                    줄들[설정줄] = 새창설정줄;
                    바꾼것 = "'" + 전값 + "' → 'N'";
                }
                else if (표줄 >= 0)
                {
                    // Inserted straight under the header so it lands inside [options] whatever
                    // table follows.
                    줄들.Insert(표줄 + 1, 새창설정줄);
                    바꾼것 = "[options] 에 더함";
                }
                else
                {
                    // [options] 표가 없으면 끝에 붙인다(표 뒤에 오는 줄은 그 표에 든다)
                    if (줄들[줄들.Count - 1].Length == 0) { 줄들.RemoveAt(줄들.Count - 1); }
                    // Split leaves an empty last item when the file ends with a newline. It is
                    // dropped above, and one blank line then separates the new table. An empty
                    // file becomes "[options]", the setting and a final newline.
                    if (줄들.Count > 0) { 줄들.Add(""); }
                    줄들.Add("[options]");
                    줄들.Add(새창설정줄);
                    줄들.Add("");
                    바꾼것 = "[options] 표를 만들어 더함";
                }

                string 폴더 = Path.GetDirectoryName(자리);
                if (!string.IsNullOrEmpty(폴더)) { Directory.CreateDirectory(폴더); }
                // UTF8Encoding(false) writes no byte order mark.
                File.WriteAllText(자리, string.Join(줄바꿈, 줄들), new UTF8Encoding(false));
                return "RustDesk 새 연결을 탭 대신 새 창으로 열게 설정했다(" + Path.GetFileName(자리) + " " + 새창설정이름 + ": " + 바꾼것 + ")";
            }
            catch (Exception 오류)
            {
                return "RustDesk 새 창 설정을 못 썼다(" + Path.GetFileName(자리) + "): " + 오류.GetType().Name + " " + 오류.Message;
            }
        }

        // 「열쇠 = 값」 줄의 열쇠(따옴표는 벗긴다). 그런 줄이 아니면 "".
        private static string 열쇠(string 줄)
        {
            int 같음 = 줄.IndexOf('=');
            // A line starting with "=" gives no key, the same as a line without "=".
            if (같음 <= 0) { return ""; }
            return 따옴표벗기기(줄.Substring(0, 같음).Trim());
        }

        private static string 값(string 줄)
        {
            int 같음 = 줄.IndexOf('=');
            return 같음 < 0 ? "" : 따옴표벗기기(줄.Substring(같음 + 1).Trim());
        }

        private static string 따옴표벗기기(string 글)
        {
            // Quotes are removed only in matching pairs: 'N' and "N" become N, while 'N" stays as
            // it is.
            if (글.Length >= 2 && (글[0] == '\'' || 글[0] == '"') && 글[글.Length - 1] == 글[0])
            {
                return 글.Substring(1, 글.Length - 2);
            }
            return 글;
        }
    }
}
