using System;
using SupportConsole.Core;
using SupportConsole.Ui;

namespace SupportConsole
{
    public static class 끝내기
    {
        public static bool 윈도우가끝나는중 { get; set; }
        public static bool 지운뒤끝냄 { get; set; }   // 지운 뒤에 끝냈다 — RustDesk 가 남아 있지 않다
        public static bool 새판으로바꿈 { get; set; }   // 새 판이 떴다: 앱을 끄되 RustDesk 는 끄지 않는다

        public static Func<int> 원격창세는법 { get; set; } = () =>
            진짜프로그램인가() ? RustDesk함께끄기.원격창수(Paths.DataDir, 앱데이터(), 로컬앱데이터()) : 0;

        public static Action RustDesk끄는법 { get; set; } = () =>
        {
            if (진짜프로그램인가()) RustDesk함께끄기.끄기(Paths.DataDir, 앱데이터(), 로컬앱데이터());
        };

        public static bool 물어보기(System.Windows.Window 주인)
        {
            if (윈도우가끝나는중 || 지운뒤끝냄 || 새판으로바꿈) return true;   // 물어볼 것이 없다
            int 수;
            try { 수 = 원격창세는법(); }
            catch (Exception) { 수 = 0; }
            return RustDesk함께끄기.끌까(수, 원격창수 => Say.Ask(주인, RustDesk함께끄기.확인문구(원격창수)));
        }

        public static void RustDesk끄기()
        {
            if (지운뒤끝냄 || 새판으로바꿈) return;   // 지운 뒤나 새 판으로 바꿀 때는 끄지 않는다
            try { RustDesk끄는법(); }
            catch (Exception x)
            {
                try { Log.남기기("", x); }
                catch (Exception) { }
            }
        }

        // 테스트가 아닌 실제 프로그램에서 돌고 있는지
        private static bool 진짜프로그램인가() { return System.Windows.Application.Current is App; }

        private static string 앱데이터() { return System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData); }
        private static string 로컬앱데이터() { return System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData); }
    }
}
