using System.Collections.Generic;
using SupportConsole.Core;

namespace SupportConsole.Ui
{
    /// <summary>
    /// 「누가 언제 들어갔는지」 한 줄을 글자로 다듬어 두는 자리.
    /// </summary>
    public class 지난접속줄
    {
        /// <summary>고르기가 담는 기록의 종류.</summary>
        public const string 접속한줄 = "connect";

        public string 날짜 { get; private set; }
        public string 직원 { get; private set; }
        public string 내용 { get; private set; }

        /// <summary>
        /// 펼친 글 — 날짜 · 직원 다음 줄에 적어 둔 내용.
        /// </summary>
        public string 자세히 { get; private set; }

        public 지난접속줄(AccessLogRow 기록)
        {
            // A null row becomes an empty row, so every field falls back to its placeholder
            // instead of throwing.
            if (기록 is null)
            {
                기록 = new AccessLogRow();
            }

            날짜 = Fmt.KstDate(기록.At);

            var 직원이름 = (기록.StaffName ?? "").Trim();
            직원 = 직원이름.Length > 0 ? 직원이름 : 접속문구.누군지모름;

            var 내용글 = (기록.Note ?? "").Trim();
            내용 = 내용글.Length > 0 ? 내용글 : 접속문구.적은것없음;
            자세히 = 날짜 + " · " + 직원 + "\n" + 내용;
        }

        /// <summary>
        /// 받아 온 기록에서 접속 줄만 골라, 보여 줄 만큼만 돌려준다.
        /// </summary>
        public static List<지난접속줄> 고르기(List<AccessLogRow>? 받은것, int 몇줄)
        {
            var 줄들 = new List<지난접속줄>();

            // A null list or a count of zero or less returns an empty list, never null.
            if (받은것 is null || 몇줄 <= 0)
            {
                return 줄들;
            }

            foreach (var 기록 in 받은것)
            {
                // Null entries and rows of any other kind are skipped and do not count toward the
                // limit.
                if (기록 is null || 기록.Kind != 접속한줄)
                {
                    continue;
                }

                줄들.Add(new 지난접속줄(기록));

                // Input order is kept; the loop stops at the first 몇줄 matching rows without
                // reading the rest.
                if (줄들.Count >= 몇줄)
                {
                    break;
                }
            }
            return 줄들;
        }
    }
}
