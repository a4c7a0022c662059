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

        /// <summary>숫자만 남긴다(보이는 모양은 반각도 전각도)</summary>
        public static string Digits(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var 만든이 = new StringBuilder(s.Length);
            foreach (var 칸 in s)
            {
                if (칸 >= '0' && 칸 <= '9') 만든이.Append(칸);
                else if (칸 >= 전각0 && 칸 <= 전각9) 만든이.Append((char)('0' + (칸 - 전각0)));   // 전각 숫자도 읽는 사람에게는 숫자
            }
            return 만든이.ToString();
        }

        /// <summary>
        /// ISO 줄(2026-07-15T05:00:11Z 꼴)의 앞 16 글자를 날짜와 시각(2026-07-15 05:00)으로.
        /// 모르는 모양이면 원본을 그대로 둔다.
        /// </summary>
        public static string KstDateTime(string iso)
        {
            if (string.IsNullOrEmpty(iso)) return "";
            // Only a 'T' at index 10 is checked; e.g. "2026-07-15T05:00:11Z" gives "2026-07-15
            // 05:00", with no time-zone conversion.
            if (iso.Length >= 16 && iso[10] == 'T')
                return iso.Substring(0, 10) + " " + iso.Substring(11, 5);
            return iso;
        }
        /// <summary>ISO 줄 앞 10 글자(YYYY-MM-DD)만 — 《마지막 접속》칸 계산용</summary>
        public static string KstDate(string iso)
        {
            if (string.IsNullOrEmpty(iso)) return "";
            // Only the dashes at indexes 4 and 7 are checked before cutting to ten characters.
            if (iso.Length >= 10 && iso[4] == '-' && iso[7] == '-') return iso.Substring(0, 10);
            return iso;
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
            var 만든이 = "";
            // Grouping from the end leaves any short group in front: "123456789" gives "123 456
            // 789", "1234567" gives "1 234 567".
            for (int 끝 = 숫자만.Length; 끝 > 0; 끝 -= 3)                    // 뒤에서부터(국제 표기)
            {
                int 시작 = 끝 - 3 < 0 ? 0 : 끝 - 3;
                var 조각 = 숫자만.Substring(시작, 끝 - 시작);
                만든이 = 만든이.Length == 0 ? 조각 : 조각 + " " + 만든이;
            }
            return 만든이;
        }
    }
}
