/*
 * Appends one-line error records to a text file in the app data folder and can read back its tail.
 * Writing is skipped while any suppression scope from 잠깐끄기 is open; the scopes are counted, so
 * nested or overlapping scopes on any thread keep logging off until the last is disposed. Before
 * each append the file is rotated once it grows past a size limit, keeping exactly one older copy.
 * Every file operation swallows exceptions, so logging never throws to the caller.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace SupportConsole.Core
{
    public static class Log
    {
        /// <summary>
        /// Number of open suppression scopes; logging is on only at zero.
        /// </summary>
        private static int _꺼둔수;

        public static IDisposable 잠깐끄기()
        {
            Interlocked.Increment(ref _꺼둔수);
            // Callers must dispose the returned scope or logging stays off for the rest of the
            // process.
            return new 끔();
        }

        public static bool 켜져있나
        {
            get { return Volatile.Read(ref _꺼둔수) == 0; }
        }

        private sealed class 끔 : IDisposable
        {
            private int _풀었다;
            public void Dispose()
            {
                // Exchange makes Dispose idempotent: a second Dispose on the same scope finds 1
                // and does not decrement again, so the counter cannot go below the number of open
                // scopes.
                if (Interlocked.Exchange(ref _풀었다, 1) == 0)
                {
                    Interlocked.Decrement(ref _꺼둔수);
                }
            }
        }

        /// <summary>
        /// 1,048,576 bytes (1 MiB).
        /// </summary>
        private const long 밀어낼크기 = 1048576L;

        public static string 파일
        {
            get { return Path.Combine(Paths.DataDir, "log", "오류.txt"); }
        }

        public static void 남기기(string 무엇, Exception 예외)
        {
            남기기(무엇, 예외 == null ? "(내용 없음)" : 예외.ToString());
        }

        public static void 남기기(string 무엇, string 내용)
        {
            if (!켜져있나) { return; }
            try
            {
                var dir = Path.GetDirectoryName(파일);
                if (!Directory.Exists(dir)) { Directory.CreateDirectory(dir); }
                // Rotation runs before the append, so the new line goes into a fresh file and the
                // live file can exceed the limit by at most one line.
                밀어내기();

                // Timestamps use a fixed UTC+09:00 offset regardless of the machine's time zone.
                var 찍은때 = DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(9))
                    .ToString("yyyy-MM-dd HH:mm:ss");
                // Flattening line breaks keeps each record on one line, which 끝부분 relies on when
                // it counts lines; a null 내용 becomes an empty field.
                var 펼친내용 = (내용 ?? "")
                    .Replace("\r\n", " ").Replace("\n", " ");
                var 한줄 = 찍은때 + " | " + 무엇 + " | " + 펼친내용;
                File.AppendAllText(파일, 한줄 + Environment.NewLine, new UTF8Encoding(true));
            }
            catch (Exception) { }
        }

        public static string 끝부분(int 줄수, int 최대글자)
        {
            try
            {
                if (!File.Exists(파일)) { return ""; }
                var 줄들 = File.ReadAllLines(파일, Encoding.UTF8);
                // Example: 5 lines with 줄수 = 3 gives 몇 = 3, joining indexes 2 to 4; an empty file
                // gives an empty string.
                var 몇 = Math.Min(줄수, 줄들.Length);
                var 뽑은 = string.Join(Environment.NewLine, 줄들, 줄들.Length - 몇, 몇);
                // Over-long text keeps its end, so the newest characters survive even if the first
                // kept line is cut mid-way.
                return 뽑은.Length <= 최대글자 ? 뽑은 : 뽑은.Substring(뽑은.Length - 최대글자);
            }
            catch (Exception) { return ""; }
        }

        private static void 밀어내기()
        {
            try
            {
                var 정보 = new FileInfo(파일);
                if (!정보.Exists || 정보.Length <= 밀어낼크기) { return; }

                var 지난것 = Path.Combine(Path.GetDirectoryName(파일), "오류-지난것.txt");
                // Deleting first lets File.Move succeed, since it does not overwrite an existing
                // target.
                if (File.Exists(지난것)) { File.Delete(지난것); }
                File.Move(파일, 지난것);
            }
            catch (Exception) { }
        }
    }
}
