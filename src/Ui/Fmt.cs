using System;
using System.Globalization;
using System.Text;

namespace SupportConsole.Ui
{
    /// <summary>
    /// 화면에 찍을 때만 쓰는 모양 만들기. 저장·전송하는 값은 바꾸지 않는다 —
    /// 내 PC 의 원격 프로그램 숫자는 한 글자도 빠짐없이 그 자리에 있어야 뜻이 같다.
    /// </summary>
    public static class Fmt
    {
        const char 전각0 = '０', 전각9 = '９';
        static readonly char[] 시차글자 = { 'Z', 'z', '+', '-' };

        /// <summary>숫자만 남긴다(보이는 모양은 반각도 전각도)</summary>
        public static string Digits(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var 숫자들 = new StringBuilder(s.Length);
            foreach (var 칸 in s)
            {
                if (칸 >= '0' && 칸 <= '9') 숫자들.Append(칸);
                else if (칸 >= 전각0 && 칸 <= 전각9) 숫자들.Append((char)('0' + (칸 - 전각0)));   // 전각 숫자도 읽는 사람에게는 숫자
            }
            return 숫자들.ToString();
        }

        /// <summary>
        /// ISO 줄(2026-07-15T05:00:11Z 꼴)을 한국 시각의 날짜와 시각(2026-07-15 14:00)으로.
        /// 시차가 없는 줄은 앞 16 글자를 그대로, 모르는 모양이면 원본을 그대로 둔다.
        /// </summary>
        public static string KstDateTime(string iso)
        {
            if (string.IsNullOrEmpty(iso)) return "";
            var 때 = 한국때(iso);
            if (때 != null) return 때.Value.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            // Only a 'T' at index 10 is checked; e.g. "2026-07-15T05:00:11" gives "2026-07-15 05:00".
            if (iso.Length >= 16 && iso[10] == 'T')
                return iso.Substring(0, 10) + " " + iso.Substring(11, 5);
            return iso;
        }
        /// <summary>ISO 줄의 한국 날짜(YYYY-MM-DD)만 — 《마지막 접속》칸 계산용</summary>
        public static string KstDate(string iso)
        {
            if (string.IsNullOrEmpty(iso)) return "";
            var 때 = 한국때(iso);
            if (때 != null) return 기간.글자(때.Value.Date);
            // Only the dashes at indexes 4 and 7 are checked before cutting to ten characters.
            if (iso.Length >= 10 && iso[4] == '-' && iso[7] == '-') return iso.Substring(0, 10);
            return iso;
        }

        /// <summary>시각 뒤에 시차(Z, +09:00 따위)가 붙은 ISO 줄이면 한국 시각(+9)으로 옮긴 때, 아니면 null</summary>
        private static DateTimeOffset? 한국때(string iso)
        {
            if (iso.Length < 16 || iso[10] != 'T' || iso.IndexOfAny(시차글자, 16) < 0) return null;
            if (!DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.None, out var 때)) return null;
            return 때.ToOffset(TimeSpan.FromHours(9));
        }

        /// <summary>
        /// 원격 프로그램 숫자를 세 칸씩 띄워 보여 준다.
        /// 모양만 바꾸는 것 — 저장·복사(클립보드)·전송하는 값은 그대로다(부르는 곳이 원본으로 둔다).
        /// </summary>
        public static string RustdeskId(string s)
        {
            string 숫자만 = Digits(s);
            // Three digits or fewer need no spacing, and non-digit input yields "".
            if (숫자만.Length <= 3) return 숫자만;
            var 띄운글 = "";
            // Grouping from the end leaves any short group in front: "123456789" gives "123 456
            // 789", "1234567" gives "1 234 567".
            for (int 끝 = 숫자만.Length; 끝 > 0; 끝 -= 3)                    // 뒤에서부터(국제 표기)
            {
                int 시작 = 끝 - 3 < 0 ? 0 : 끝 - 3;
                var 조각 = 숫자만.Substring(시작, 끝 - 시작);
                띄운글 = 띄운글.Length == 0 ? 조각 : 조각 + " " + 띄운글;
            }
            return 띄운글;
        }
    }
}
