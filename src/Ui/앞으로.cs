using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace SupportConsole.Ui
{
    /// <summary>RustDesk 를 띄운 뒤 새로 뜬 창을 앞으로 올린다(Win32)</summary>
    public static class 앞으로
    {
        private const int SW_RESTORE = 9;
        private const int 살피는간격밀리초 = 200;

        private delegate bool EnumWindowsProc(IntPtr 창, IntPtr 덤);

        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc 받는법, IntPtr 덤);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr 창);
        [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr 창);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowTextLengthW(IntPtr 창);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr 창, out uint 프로세스번호);
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr 창);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr 창, int 모양);

        /// <summary>켜 두면 접속 창이 띄우기 전 창 목록을 세어 두고, 새로 뜬 창을 앞으로 올리고 원격 창을 지켜본다</summary>
        public static bool 켜짐 { get; set; } = true;

        /// <summary>지금 보이는 최상위 창들(숨은 창은 넣지 않는다 — 숨겨 두었던 창을 다시 띄워도 새 창으로 본다)</summary>
        public static List<IntPtr> 지금창들()
        {
            List<IntPtr> 창들 = new List<IntPtr>();
            EnumWindows((창, 덤) =>
            {
                if (IsWindowVisible(창)) { 창들.Add(창); }
                return true;
            }, IntPtr.Zero);
            return 창들;
        }

        /// <summary>
        /// 전창들에 없던 창(이 프로그램 것이 아니고 제목이 있는 창)이 뜨기를 기다렸다가 앞으로 올린다.
        /// 기다릴초 안에 안 뜨거나 전창들이 없으면 못찾음, 윈도우가 앞으로 올리기를 거절하면 막힘.
        /// </summary>
        public static 앞으로결과 새창을앞으로(List<IntPtr> 전창들, int 기다릴초)
        {
            if (전창들 == null) { return 앞으로결과.못찾음; }
            HashSet<IntPtr> 전 = new HashSet<IntPtr>(전창들);
            int 나 = Environment.ProcessId;
            Stopwatch 잰것 = Stopwatch.StartNew();
            while (true)
            {
                foreach (IntPtr 창 in 지금창들())
                {
                    if (전.Contains(창) || GetWindowTextLengthW(창) <= 0) { continue; }
                    uint 프로세스번호;
                    GetWindowThreadProcessId(창, out 프로세스번호);
                    if ((int)프로세스번호 == 나) { continue; }
                    if (IsIconic(창)) { ShowWindow(창, SW_RESTORE); }
                    return SetForegroundWindow(창) ? 앞으로결과.올림 : 앞으로결과.막힘;
                }
                if (잰것.Elapsed.TotalSeconds >= 기다릴초) { return 앞으로결과.못찾음; }
                Thread.Sleep(살피는간격밀리초);
            }
        }
    }
}
