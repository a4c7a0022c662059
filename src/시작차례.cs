using System;
using System.Threading;

namespace SupportConsole
{
    // 시작할 때의 차례: 자가점검 → 단일실행 잠금 → 보고 준비 → 오류 처리 걸기.
    public static class 시작차례
    {
        public sealed class 결과
        {
            public int? 자가점검종료코드 { get; set; }
            public bool 처음인가 { get; set; }
            public Exception 잠금오류 { get; set; }
        }

        // 자가점검일 때는 잠금과 오류 처리 걸기를 하지 않고, 보고 준비 뒤 점검만 돌린다(점검이 오류 보고를 한 건 보내 본다).
        // 그 밖에는 보고 준비를 잠금이 잡혔거나 잠금에서 오류가 났을 때만 한다.
        public static 결과 앞부분(
            bool 자가점검인가,
            System.Func<bool> 잠금잡기,
            System.Action 보고준비,
            System.Func<int> 자가점검하기,
            System.Action 오류처리걸기)
        {
            if (자가점검인가)
            {
                보고준비();
                return new 결과 { 자가점검종료코드 = 자가점검하기() };
            }
            bool 처음 = false;
            Exception 잠금오류 = null;
            try { 처음 = 잠금잡기(); }
            catch (Exception ex) { 잠금오류 = ex; }
            if (처음 || 잠금오류 != null) 보고준비();
            오류처리걸기();
            return new 결과 { 처음인가 = 처음, 잠금오류 = 잠금오류 };
        }

        public static bool 잠금잡기(string 이름, bool 새판으로켜졌나, TimeSpan 기다릴시간,
            out Mutex 잠금)
        {
            bool 처음;
            잠금 = new Mutex(true, 이름, out 처음);
            if (처음 || !새판으로켜졌나) return 처음;
            try { return 잠금.WaitOne(기다릴시간); }
            // 잠금을 쥔 판이 잠금을 놓지 않고 끝났으면 잡힌 것으로 본다
            catch (AbandonedMutexException) { return true; }
        }
    }
}
