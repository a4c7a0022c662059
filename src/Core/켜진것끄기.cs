using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace SupportConsole.Core
{
    /// <summary>
    /// 지울 자리 안의 실행 파일로 돌고 있는 것(RustDesk)을 찾아 끈다.
    /// 깨끗이 지우기 앞에, 그리고 프로그램을 끌 때 쓴다.
    /// </summary>
    public static class 켜진것끄기
    {
        /// <summary>
        /// 지금 돌고 있는 것 가운데 Wipe.끌것인가 가 꺼야 한다고 하는 것들. 이 프로그램 자신은 넣지 않는다.
        /// </summary>
        public static List<도는것> 찾기(IEnumerable<지울것> 후보, string 자료폴더, string 앱데이터, string 로컬앱데이터)
        {
            return 고르기(모두보기(), 후보, 자료폴더, 앱데이터, 로컬앱데이터);
        }

        /// <summary>
        /// 찾은 것을 끄고, 간격밀리초마다 다시 보며 다 꺼지거나 기다림밀리초가 지날 때까지 기다린다.
        /// 그래도 돌고 있는 것을 남은것 에 담는다.
        /// 목록보는법·끄는법이 null 이면 진짜 프로세스를 보고 끈다.
        /// 기록머리가 있으면 끈 것과 남은 것을 한 줄로 기록한다.
        /// </summary>
        public static 끈결과 끄기(
            IEnumerable<지울것> 후보, string 자료폴더, string 앱데이터, string 로컬앱데이터,
            int 기다림밀리초, int 간격밀리초,
            Func<IEnumerable<도는것>> 목록보는법 = null, Action<도는것> 끄는법 = null,
            string 기록머리 = null)
        {
            var 보기 = 목록보는법 ?? 모두보기;
            var 하나끄기 = 끄는법 ?? 진짜로끄기;
            var 시계 = Stopwatch.StartNew();

            var 찾은것 = 고르기(보기(), 후보, 자료폴더, 앱데이터, 로컬앱데이터);
            foreach (var 것 in 찾은것)
            {
                // 이미 꺼졌거나 끌 수 없으면 넘어간다 - 다시 볼 때 남은 것으로 잡힌다
                try { 하나끄기(것); }
                catch (Exception) { }
            }

            var 결과 = new 끈결과();
            if (찾은것.Count == 0)
                return 결과;

            // 끈 뒤에 적어도 한 번은 다시 본다
            do
            {
                Thread.Sleep(간격밀리초);
                결과.남은것 = 고르기(보기(), 후보, 자료폴더, 앱데이터, 로컬앱데이터);
            }
            while (결과.남은것.Count > 0 && 시계.ElapsedMilliseconds < 기다림밀리초);

            if (!string.IsNullOrEmpty(기록머리))
            {
                var 남은번호 = new HashSet<int>();
                foreach (var 것 in 결과.남은것)
                    남은번호.Add(것.번호);
                var 꺼진것 = 찾은것.FindAll(것 => !남은번호.Contains(것.번호));
                Log.남기기(기록머리, "끈 것: " + 글로(꺼진것) + " / 남은 것: " + 글로(결과.남은것));
            }

            return 결과;
        }

        /// <summary>돌고 있는 것 가운데 끌 것만 - 이 프로그램 자신은 뺀다</summary>
        private static List<도는것> 고르기(
            IEnumerable<도는것> 도는것들, IEnumerable<지울것> 후보,
            string 자료폴더, string 앱데이터, string 로컬앱데이터)
        {
            var 고른것 = new List<도는것>();
            int 나 = Environment.ProcessId;
            foreach (var 것 in 도는것들)
            {
                if (것.번호 == 나)
                    continue;
                if (Wipe.끌것인가(것.경로, 후보, 자료폴더, 앱데이터, 로컬앱데이터))
                    고른것.Add(것);
            }
            return 고른것;
        }

        private static string 글로(List<도는것> 것들)
        {
            if (것들.Count == 0)
                return "없음";
            return string.Join(", ", 것들.ConvertAll(것 => 것.번호 + " " + 것.경로));
        }

        #region 진짜 프로세스

        /// <summary>돌고 있는 모든 프로세스의 번호와 실행 파일 자리. 자리를 못 읽는 것은 뺀다.</summary>
        private static IEnumerable<도는것> 모두보기()
        {
            var 목록 = new List<도는것>();
            foreach (var 프 in Process.GetProcesses())
            {
                using (프)
                {
                    string 경로 = 실행파일자리(프.Id);
                    if (string.IsNullOrEmpty(경로))
                        continue;
                    목록.Add(new 도는것 { 번호 = 프.Id, 경로 = 경로 });
                }
            }
            return 목록;
        }

        private static void 진짜로끄기(도는것 것)
        {
            using (var 프 = Process.GetProcessById(것.번호))
                프.Kill();
        }

        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint 권한, bool 물려받기, int 번호);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool QueryFullProcessImageName(IntPtr 핸들, uint 꼴, StringBuilder 경로, ref uint 크기);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr 핸들);

        /// <summary>
        /// 실행 파일 자리. MainModule 은 비트 수가 다른 프로세스에서 실패하므로
        /// QueryFullProcessImageName 으로 읽는다. 못 읽으면 null.
        /// </summary>
        private static string 실행파일자리(int 번호)
        {
            try
            {
                IntPtr 핸들 = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, 번호);
                if (핸들 == IntPtr.Zero)
                    return null;
                try
                {
                    var 버퍼 = new StringBuilder(32768);
                    uint 크기 = (uint)버퍼.Capacity;
                    return QueryFullProcessImageName(핸들, 0, 버퍼, ref 크기) ? 버퍼.ToString(0, (int)크기) : null;
                }
                finally
                {
                    CloseHandle(핸들);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        #endregion
    }
}
