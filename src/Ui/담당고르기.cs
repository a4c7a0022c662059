using System;
using System.Collections.Generic;
using System.Linq;
using SupportConsole.Core;

namespace SupportConsole.Ui
{
    /// <summary>
    /// 「누구의 고객인가」를 고를 때의 규칙 — 화면에 붙지 않은 줄 만들기와 자리 골라내기.
    /// </summary>
    public static class 담당고르기
    {
        /// <summary>담당을 안 두는 첫째 줄 — 관리자가 직접 본다는 얘기.</summary>
        public const string 없음글 = "담당 없음 (관리자만 봄)";

        /// <summary>
        /// 직원 목록을 고를 수 있는 줄로 바꾼다.
        ///
        /// <para>중지된 직원은 빼고 이름 차례로 늘어놓는다. 다만 지금 담당이 목록에 없으면
        /// 맨 끝에 「(중지됨)」을 붙여 넣는다 — 이름을 모르면 「직원 번호」로 적는다.</para>
        /// </summary>
        public static List<항목> 항목들(
            List<Staff> 직원들,
            int? 지금담당,
            string? 지금담당이름)
        {
            var 줄들 = new List<항목>();
            // This row always comes first with a null Id, which is what 처음자리 falls back to and
            // what a null owner matches.
            줄들.Add(new 항목(null, 없음글));

            // A null list acts as empty. Null and disabled entries are dropped, and names sort by
            // the current culture with null names treated as empty.
            var 살아있는직원 = (직원들 ?? new List<Staff>())
                .Where(s => s != null && !s.Disabled)
                .OrderBy(s => s.Name ?? "", StringComparer.CurrentCulture)
                .ToList();

            foreach (var 줄 in 살아있는직원)
            {
                // Rows keep the sorted order after the "담당 없음" row. A null name leaves only the
                // admin suffix, or an empty label.
                줄들.Add(new 항목(줄.Id, 줄.Name + (줄.IsAdmin ? " (관리자)" : "")));
            }

            // An owner missing from the active list, because disabled or deleted, is appended at
            // the end so the current choice can still be shown and kept. Example: owner 7 with no
            // name becomes "직원 7 (중지됨)".
            if (지금담당.HasValue && 살아있는직원.All(s => s.Id != 지금담당.Value))
            {
                // Uses the owner's own Id, so 처음자리 selects this row and 보낼까 sends nothing if the
                // user leaves it as it is.
                줄들.Add(new 항목(
                    지금담당,
                    (!string.IsNullOrWhiteSpace(지금담당이름) ? 지금담당이름 : "직원 " + 지금담당) + " (중지됨)"));
            }

            return 줄들;
        }

        /// <summary>처음 고른 자리 — 지금 담당의 줄, 없으면 첫 줄.</summary>
        public static int 처음자리(List<항목> 항목들, int? 지금담당)
        {
            // Comparing int? values means a null owner matches the first "담당 없음" row.
            var 자리 = 항목들.FindIndex(x => x.Id == 지금담당);
            // When no row matches, the first row, "담당 없음", is selected.
            return 자리 >= 0 ? 자리 : 0;
        }

        /// <summary>고른 담당이 처음과 다를 때만 서버로 보낸다.</summary>
        public static bool 보낼까(int? 고른것, int? 처음)
        {
            // Lifted comparison: null to null is unchanged, and null to a number or back counts as
            // a change.
            return 고른것 != 처음;
        }

        /// <summary>담당 고르는 칸의 줄 하나.</summary>
        public class 항목
        {
            /// <summary>서버로 보내는 직원 번호 — null 이면 담당 없음.</summary>
            public int? Id { get; }

            /// <summary>콤보상자에 보이는 글.</summary>
            public string 보일글 { get; }

            public 항목(int? id, string 보일글)
            {
                Id    = id;
                this.보일글    = 보일글;
            }
        }
    }
}
