/*
 * Date helpers for the access log range. They work on whole dates in Korean time at a fixed UTC+9
 * offset.
 */
using System;
using System.Globalization;

namespace SupportConsole.Ui
{
    public static class 기간
    {
        public const int 기본날수 = 7;

        private static readonly TimeSpan 한국시차 = TimeSpan.FromHours(9);

        public static DateTime 한국날짜(DateTimeOffset 지금)
        {
            // Converts to +09:00 before dropping the time, so 15:00 UTC already counts as the next
            // day.
            return 지금.ToOffset(한국시차).Date;
        }

        public static DateTime 한국오늘()
        {
            return 한국날짜(DateTimeOffset.UtcNow);
        }

        public static string 글자(DateTime 날)
        {
            return 날.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        public static DateTime 기본시작(DateTime 오늘)
        {
            // Goes back seven days, so together with today the default range spans eight calendar
            // days.
            return 오늘.Date.AddDays(-기본날수);
        }

        public static DateTime 주의시작(DateTime 날)
        {
            var 날짜 = 날.Date;
            // Counts days since Monday: Sunday (0) gives 6 and Wednesday (3) gives 2, so a week
            // always starts on Monday.
            var 지난날 = ((int)날짜.DayOfWeek + 6) % 7;
            return 날짜.AddDays(-지난날);
        }

        public static DateTime 달의시작(DateTime 날)
        {
            return new DateTime(날.Year, 날.Month, 1);
        }

        /// <summary>
        /// On failure, from and to stay null and 문구 holds the message. The comparison ignores time
        /// of day, and the strings are yyyy-MM-dd in invariant culture.
        /// </summary>
        public static bool 보낼값(DateTime? 시작, DateTime? 끝, out string from, out string to, out string 문구)
        {
            from = null;
            to = null;
            문구 = null;

            if (!시작.HasValue || !끝.HasValue)
            {
                문구 = 접속기록문구.날짜를골라주세요;
                return false;
            }
            if (시작.Value.Date > 끝.Value.Date)
            {
                문구 = 접속기록문구.날짜가뒤집혔다;
                return false;
            }
            from = 글자(시작.Value);
            to = 글자(끝.Value);
            return true;
        }
    }
}
