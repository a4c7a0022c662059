/*
 * Turns one AccessLogRow into display strings for a grid row: time, staff, customer, action, and a
 * two-line detail. Names are preferred, and numbers are the fallback.
 */
using SupportConsole.Core;

namespace SupportConsole.Ui
{
    public class 접속기록줄
    {
        public string 시각 { get; private set; }
        public string 직원 { get; private set; }
        public string 고객 { get; private set; }
        public string 한일 { get; private set; }
        public string 자세히 { get; private set; }

        public 접속기록줄(AccessLogRow 기록)
        {
            // A null row becomes an empty one, so every property still gets a placeholder value.
            if (기록 == null) 기록 = new AccessLogRow();

            시각 = Fmt.KstDateTime(기록.At);
            직원 = 이름또는번호(기록.StaffName, 기록.StaffId, null);
            // Staff has no RustDesk id and passes null; for customers, CustomerId wins over
            // RustdeskId.
            고객 = 이름또는번호(기록.CustomerName, 기록.CustomerId, 기록.RustdeskId);
            한일 = 접속기록문구.한일(기록.Kind);
            자세히 = 누구인가("직원", 기록.StaffName, 기록.StaffId, null)
                + "\n" + 누구인가("고객", 기록.CustomerName, 기록.CustomerId, 기록.RustdeskId);
        }

        /// <summary>
        /// For example, ("직원", "A", 12, null) gives "직원 A (번호 12)". With no name it gives "직원 번호
        /// 12", and with neither it gives just "직원".
        /// </summary>
        private static string 누구인가(string 무엇, string 이름, int? 번호, string 러스트번호)
        {
            var 번호글 = 번호표시(번호, 러스트번호);
            if (string.IsNullOrEmpty(번호글))
                return string.IsNullOrWhiteSpace(이름) ? 무엇 : 무엇 + " " + 이름;
            return string.IsNullOrWhiteSpace(이름)
                ? 무엇 + " " + 번호글
                : 무엇 + " " + 이름 + " (" + 번호글 + ")";
        }

        private static string 이름또는번호(string 이름, int? 번호, string 러스트번호)
        {
            if (!string.IsNullOrWhiteSpace(이름)) return 이름;
            var 번호글 = 번호표시(번호, 러스트번호);
            // An empty string from 번호표시 means neither number exists.
            return 번호글.Length > 0 ? 번호글 : "(알 수 없음)";
        }

        private static string 번호표시(int? 번호, string 러스트번호)
        {
            if (번호.HasValue) return "번호 " + 번호.Value;
            if (!string.IsNullOrWhiteSpace(러스트번호)) return "번호 " + 러스트번호;
            return "";
        }
    }
}
