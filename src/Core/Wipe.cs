/*
 * Builds a list of what this program and RustDesk left on the PC, then deletes chosen entries, but
 * only paths that pass 지워도되나. 목록만들기 measures files and folders so each entry can be shown with a
 * count and byte size. 후보만들기 turns the user's choice into the real targets: the whole data folder,
 * plus the two RustDesk trace folders when asked. 끌것인가 checks whether the running exe sits inside
 * a target, and 지우기 re-checks every path just before deleting it. Paths are compared only after
 * 정규화, with letter case ignored.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SupportConsole.Core
{
    /// <summary>
    /// "깨끗이 지우기" - 이 PC 에 남은 자료와 RustDesk 흔적을 지운다
    /// </summary>
    public static class Wipe
    {
        /// <summary>
        /// These display names also act as keys, because 후보만들기 picks the RustDesk entries by
        /// comparing 이름 with 이름_RustDesk앱데이터 and 이름_RustDesk로컬, so changing a value changes which
        /// entries are carried over.
        /// </summary>
        public const string 이름_거래처 = "거래처 목록 사본";
        public const string 이름_설정 = "설정";
        public const string 이름_밀린기록 = "아직 서버에 못 올린 접속 기록";
        public const string 이름_오류기록 = "오류 기록";
        public const string 이름_받아둔RustDesk = "받아 둔 원격 프로그램";
        public const string 이름_자가점검임시 = "자가 점검에 쓴 임시 자료";
        public const string 이름_자료폴더 = "이 PC 에 저장된 회사 자료";
        public const string 이름_RustDesk앱데이터 = "RustDesk 기록·번호·접속 흔적";
        public const string 이름_RustDesk로컬 = "받아 둔 RustDesk 원본(복사본)";

        /// <summary>
        /// 지울 수 있는 것들의 목록.
        /// 자료폴더 안에서 이 프로그램이 만든 파일들
        /// (밀린 기록·거래처·설정·오류기록·받아 둔 프로그램 원본·자가 점검 임시)을
        /// 있을 때만 넣고, RustDesk 쪽 흔적은 체크가 켜진 때만 덧붙인다.
        /// </summary>
        public static List<지울것> 목록만들기(
            string 자료폴더, bool RustDesk흔적포함,
            string 앱데이터, string 로컬앱데이터)
        {
            // A blank data folder gives an empty list, and the RustDesk traces are then left out
            // as well, even when 흔적포함 is true.
            var 목록 = new List<지울것>();
            if (string.IsNullOrWhiteSpace(자료폴더))
                return 목록;

            // 1) 자료폴더 아래 파일들 (개별 항목으로 - 눈에 보이고 뺄 수 있다)
            var 밀린 = new Cache(자료폴더).밀린개수읽기();
            // A null count (not readable) or zero adds no entry, and the byte size is read on its
            // own from pending-access.txt, falling back to 0.
            if (밀린.HasValue && 밀린.Value > 0)
            {
                var 자리 = 안전콤바인(자료폴더, "pending-access.txt");
                목록.Add(new 지울것
                {
                    이름 = 이름_밀린기록,
                    설명 = $"{밀린.Value}건",
                    자리 = 자리,
                    크기바이트 = 파일크기(자리),
                    개수 = 밀린.Value
                });
            }

            var 거래처파일 = 안전콤바인(자료폴더, "customers.json");
            if (파일있나(거래처파일))
            {
                // The count comes from a second Cache loading customers.json, so a file that
                // exists but yields no customers is still listed, with 0.
                var 거래처수 = new Cache(자료폴더).LoadCustomers().Count;
                목록.Add(new 지울것
                {
                    이름 = 이름_거래처,
                    설명 = $"거래처 {거래처수}곳",
                    자리 = 거래처파일,
                    크기바이트 = 파일크기(거래처파일),
                    개수 = 거래처수
                });
            }

            var 설정파일 = 안전콤바인(자료폴더, "settings.json");
            if (파일있나(설정파일))
            {
                목록.Add(new 지울것
                {
                    이름 = 이름_설정,
                    자리 = 설정파일,
                    크기바이트 = 파일크기(설정파일)
                });
            }

            int 오류수;
            long 오류바이트;
            // Count and bytes cover log, error_reports and selftest.txt together, while the
            // entry's 자리 below points only at the log folder.
            오류기록모음(자료폴더, out 오류수, out 오류바이트);
            if (오류수 > 0)
            {
                목록.Add(new 지울것
                {
                    이름 = 이름_오류기록,
                    설명 = $"{오류수}개 파일",
                    자리 = 안전콤바인(자료폴더, "log"),
                    크기바이트 = 오류바이트,
                    개수 = 오류수
                });
            }

            var 받아둔폴더 = 안전콤바인(자료폴더, "rustdesk");
            int 프로그램파일수;
            long 프로그램바이트;
            // Only files directly inside the rustdesk folder are counted here; selftest-tmp below
            // is counted with all its subfolders.
            폴더안파일모음(받아둔폴더, 재귀: false, out 프로그램파일수, out 프로그램바이트);
            if (프로그램파일수 > 0)
            {
                목록.Add(new 지울것
                {
                    이름 = 이름_받아둔RustDesk,
                    설명 = 크기글(프로그램바이트),
                    자리 = 받아둔폴더,
                    크기바이트 = 프로그램바이트,
                    개수 = 프로그램파일수
                });
            }

            var 임시폴더 = 안전콤바인(자료폴더, "selftest-tmp");
            int 임시수;
            long 임시바이트;
            폴더안파일모음(임시폴더, 재귀: true, out 임시수, out 임시바이트);
            if (임시수 > 0)
            {
                목록.Add(new 지울것
                {
                    이름 = 이름_자가점검임시,
                    설명 = $"{임시수}개 파일",
                    자리 = 임시폴더,
                    크기바이트 = 임시바이트,
                    개수 = 임시수
                });
            }

            // 2) RustDesk 흔적 (앱데이터·로컬앱데이터 두 곳) - 체크가 켜진 때만 넣는다
            if (RustDesk흔적포함)
            {
                // The folder names differ in case ("RustDesk" under app data, "rustdesk" under
                // local app data), and 지워도되나 expects exactly these names.
                흔적추가(목록, 이름_RustDesk앱데이터, 앱데이터, "RustDesk");
                흔적추가(목록, 이름_RustDesk로컬, 로컬앱데이터, "rustdesk");
            }

            return 목록;
        }

        private static void 흔적추가(List<지울것> 목록, string 이름, string 뿌리, string 폴더이름)
        {
            // Nothing is added when the root is blank or the folder is missing, but an existing
            // empty folder is still listed, with 0 files and "0MB".
            if (string.IsNullOrWhiteSpace(뿌리))
                return;
            string 자리 = 안전콤바인(뿌리, 폴더이름);
            if (!폴더있나(자리))
                return;
            int 수;
            long 바이트;
            폴더안파일모음(자리, 재귀: true, out 수, out 바이트);
            목록.Add(new 지울것
            {
                이름 = 이름,
                설명 = 크기글(바이트),
                자리 = 자리,
                크기바이트 = 바이트,
                개수 = 수
            });
        }

        /// <summary>
        /// 체크된 것들을 지우고 결과를 적는다.
        /// 자료폴더 자체이거나 RustDesk 흔적 폴더가 아니면 지우지 않는다.
        /// </summary>
        public static 지운결과 지우기(
            IEnumerable<지울것> 것들, string 자료폴더, string 앱데이터, string 로컬앱데이터)
        {
            var 결과 = new 지운결과();
            if (것들 == null)
                return 결과;

            foreach (var 것 in 것들)
            {
                if (것 == null)
                    continue;
                // The label falls back to the path, then to a fixed placeholder, so the result
                // lists always have a readable name.
                string 이름 = !string.IsNullOrEmpty(것.이름) ? 것.이름 : (것.자리 ?? "(이름 없음)");

                // 지우기 직전에 한 번 더 확인한다
                if (!지워도되나(것.자리, 자료폴더, 앱데이터, 로컬앱데이터))
                {
                    // A failure to log is swallowed so that one refused entry cannot stop the loop
                    // over the rest.
                    try { Log.남기기("깨끗이 지우기 - 안전 검사를 통과 못 해 건너뜀", 이름 + " -> " + (것.자리 ?? "(빈 값)")); }
                    catch (Exception) { }
                    continue;
                }

                try
                {
                    // The folder case is checked first; a path that is neither a folder nor a file
                    // throws nothing and is recorded as deleted.
                    if (Directory.Exists(것.자리))
                        Directory.Delete(것.자리, recursive: true);
                    else if (File.Exists(것.자리))
                        File.Delete(것.자리);
                    결과.지운것.Add(이름);
                }
                catch (Exception 예외)
                {
                    // Each failure keeps the name, the path and a plain reason, and the loop goes
                    // on with the next entry.
                    결과.못지운것.Add($"{이름} ({것.자리}) - {사람말(예외)}");
                }
            }

            return 결과;
        }

        /// <summary>사람이 읽을 수 있는 실패 까닭</summary>
        private static string 사람말(Exception 예외)
        {
            // UnauthorizedAccessException does not derive from IOException, so the two checks do
            // not overlap; anything else gets the general message.
            if (예외 is UnauthorizedAccessException)
                return "권한이 없어 지우지 못했습니다.";
            if (예외 is IOException)
                return "다른 프로그램이 파일을 쓰고 있어 지우지 못했습니다.";
            return "지우는 중 문제가 생겼습니다.";
        }

        /// <summary>
        /// 지울 수 있는 자리다/아니다.
        /// 자료폴더 자체이거나 RustDesk 흔적 폴더의 정확한 이름일 때만 true다.
        /// </summary>
        public static bool 지워도되나(string 자리, string 자료폴더, string 앱데이터, string 로컬앱데이터)
        {
            // Without a data folder nothing passes, not even the RustDesk folders.
            if (string.IsNullOrWhiteSpace(자료폴더))
                return false;

            string 정리된자리 = 정규화(자리);
            if (정리된자리 == null)
                return false;

            // 자료폴더 자체 - "원격지원관리" 라는 마지막 이름이 맞을 때만
            string 정리된자료폴더 = 정규화(자료폴더);
            // Example: data folder C:\Users\a\AppData\Roaming\원격지원관리 passes for that exact path;
            // C:\원격지원관리 fails because its parent is the drive root, and a file inside the folder
            // fails because only the folder itself matches.
            if (그럴듯한자리인가(정리된자료폴더, "원격지원관리") &&
                string.Equals(정리된자리, 정리된자료폴더, StringComparison.OrdinalIgnoreCase))
                return true;

            // RustDesk 흔적 폴더 2곳(정확한 이름이 맞을 때만)
            if (!string.IsNullOrWhiteSpace(앱데이터))
            {
                // The allowed path is built from the given root, so the comparison stays exact: a
                // subfolder of RustDesk or a folder beside it does not match.
                var 정리된앱 = 정규화(안전콤바인(앱데이터, "RustDesk"));
                if (그럴듯한자리인가(정리된앱, "RustDesk") &&
                    string.Equals(정리된자리, 정리된앱, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            if (!string.IsNullOrWhiteSpace(로컬앱데이터))
            {
                var 정리된로컬 = 정규화(안전콤바인(로컬앱데이터, "rustdesk"));
                if (그럴듯한자리인가(정리된로컬, "rustdesk") &&
                    string.Equals(정리된자리, 정리된로컬, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// 실제로 지울 후보 - 자료폴더 전체, 그리고 RustDesk 흔적을 지우기로 했으면
        /// 원본 목록에 있는 RustDesk 흔적 두 곳
        /// </summary>
        public static List<지울것> 후보만들기(string 자료폴더, bool RustDesk흔적지우기, IEnumerable<지울것> 원본목록)
        {
            // The data folder is always the first target, whatever the flag says; without the flag
            // or an original list it is the only one.
            var 후보 = new List<지울것>
            {
                new 지울것 { 이름 = 이름_자료폴더, 자리 = 자료폴더 }
            };
            if (!RustDesk흔적지우기 || 원본목록 == null)
                return 후보;

            foreach (var 것 in 원본목록)
            {
                if (것 == null)
                    continue;
                // Entries are chosen by display name, so only RustDesk entries made by 목록만들기 (or
                // carrying the same names) are carried over.
                if (것.이름 == 이름_RustDesk앱데이터 || 것.이름 == 이름_RustDesk로컬)
                    후보.Add(것);
            }

            return 후보;
        }

        /// <summary>
        /// 지울 자리 안에 실행 파일이 들어 있는지 본다
        /// (들어 있으면 지우기 전에 이 프로그램을 꺼야 한다).
        /// </summary>
        public static bool 끌것인가(string 실행파일, IEnumerable<지울것> 후보, string 자료폴더, string 앱데이터, string 로컬앱데이터)
        {
            if (후보 == null)
                return false;

            // A blank or unresolvable exe path means there is nothing to compare, so the program
            // does not need to close.
            string 정리된실행 = 정규화(실행파일);
            if (정리된실행 == null)
                return false;
            // 정규화는 8.3 짧은 이름(APPDAT~1)을 그대로 둔다 - 비교하기 앞서 긴 이름으로 풀어 둔다
            정리된실행 = 긴이름으로(정리된실행);

            foreach (var 것 in 후보)
            {
                if (것 == null || !지워도되나(것.자리, 자료폴더, 앱데이터, 로컬앱데이터))
                    continue;
                var 정리된자리 = 정규화(것.자리);
                if (정리된자리 == null)
                    continue;
                정리된자리 = 긴이름으로(정리된자리);
                // The added backslash keeps a sibling from matching: ...\원격지원관리2\app.exe does not
                // start with ...\원격지원관리\ and so does not count as inside.
                if (정리된실행.StartsWith(정리된자리 + "\\", StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// 8.3 짧은 이름을 긴 이름으로 푼다. 풀 수 없으면 원래대로.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern uint GetLongPathName(
            string 짧은경로,
            System.Text.StringBuilder 긴경로,
            uint 크기);

        public static string 긴이름으로(string 경로)
        {
            if (string.IsNullOrEmpty(경로))
                return 경로;
            try
            {
                // 1024 characters covers most paths; a longer result makes the API report the size
                // it needs, which the next step uses.
                var 버퍼 = new System.Text.StringBuilder(1024);
                uint 결과 = GetLongPathName(경로, 버퍼, (uint)버퍼.Capacity);
                // 버퍼보다 큰 경로는 필요한 글자 수(종료 글자 포함)를 돌려준다 - 다시 잡아 본다
                if (결과 > (uint)버퍼.Capacity)
                {
                    버퍼 = new System.Text.StringBuilder((int)결과);
                    결과 = GetLongPathName(경로, 버퍼, (uint)버퍼.Capacity);
                }
                // 0 means the call failed, for instance because the path does not exist, and the
                // input is then returned unchanged.
                if (결과 == 0 || 결과 > (uint)버퍼.Capacity)
                    return 경로;
                return 버퍼.ToString().TrimEnd('\\', '/');
            }
            catch (Exception)
            {
                return 경로;
            }
        }

        /// <summary>마지막 이름이 기대한 것이고 드라이브 뿌리 바로 아래가 아닐 때만 true</summary>
        private static bool 그럴듯한자리인가(string 정규화된경로, string 기대하는마지막이름)
        {
            // Guards against a near-empty path: the last segment must match the expected name, and
            // the parent must exist and not be the drive root.
            if (string.IsNullOrEmpty(정규화된경로))
                return false;
            string 마지막;
            try { 마지막 = Path.GetFileName(정규화된경로); }
            catch (Exception) { return false; }
            if (!string.Equals(마지막, 기대하는마지막이름, StringComparison.OrdinalIgnoreCase))
                return false;

            string 상위;
            try { 상위 = Path.GetDirectoryName(정규화된경로); }
            catch (Exception) { return false; }
            if (string.IsNullOrEmpty(상위))
                return false;

            string 뿌리;
            try { 뿌리 = Path.GetPathRoot(정규화된경로); }
            catch (Exception) { return false; }
            // Example: for D:\RustDesk the parent "D:\" trims to "D:", which equals the root, so
            // it is refused; D:\x\RustDesk passes.
            if (!string.IsNullOrEmpty(뿌리) &&
                string.Equals(
                    상위.TrimEnd('\\', '/'),
                    뿌리.TrimEnd('\\', '/'),
                    StringComparison.OrdinalIgnoreCase))
                return false;

            return true;
        }

        /// <summary>비교용 - 전체 경로로 풀고 끝의 경로 칸 기호를 뗀다. 풀 수 없으면 null</summary>
        private static string 정규화(string 경로)
        {
            if (string.IsNullOrWhiteSpace(경로))
                return null;
            // GetFullPath resolves relative parts such as "..", and the trailing separator is
            // removed so "C:\a\" and "C:\a" compare equal.
            try { return Path.GetFullPath(경로).TrimEnd('\\', '/'); }
            catch (Exception) { return null; }
        }

        private static string 안전콤바인(string a, string b)
        {
            // Invalid path characters give null, which every caller treats as missing or not
            // allowed.
            try { return Path.Combine(a, b); }
            catch (Exception) { return null; }
        }

        #region 보조 - 실제 파일·폴더를 .NET 으로 잰다

        // 파일이 있는지
        private static bool 파일있나(string 경로)
        {
            if (string.IsNullOrWhiteSpace(경로))
                return false;
            try { return File.Exists(경로); }
            catch (Exception) { return false; }
        }

        // 폴더가 있는지
        private static bool 폴더있나(string 경로)
        {
            if (string.IsNullOrWhiteSpace(경로))
                return false;
            try { return Directory.Exists(경로); }
            catch (Exception) { return false; }
        }

        // 파일 바이트 - FileInfo, 실패하면 0
        private static long 파일크기(string 경로)
        {
            // A null, missing or unreadable path counts as 0 bytes rather than failing the caller.
            try { return new FileInfo(경로).Length; }
            catch (Exception) { return 0L; }
        }

        // 폴더 안 파일 개수·바이트 모음 - 폴더가 없거나 읽지 못하면 0/0
        private static void 폴더안파일모음(string 폴더, bool 재귀, out int 개수, out long 바이트)
        {
            개수 = 0;
            바이트 = 0L;
            if (!폴더있나(폴더))
                return;
            try
            {
                // The caller decides the depth: TopDirectoryOnly counts only direct files,
                // AllDirectories includes every subfolder.
                var 옵션 = 재귀 ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
                var 파일들 = Directory.GetFiles(폴더, "*", 옵션);
                개수 = 파일들.Length;
                foreach (var 파일 in 파일들)
                    바이트 += 파일크기(파일);
            }
            catch (Exception)
            {
                // If listing fails, both totals go back to 0 so the caller never sees a
                // half-counted folder; a single unreadable file only adds 0 through 파일크기.
                개수 = 0;
                바이트 = 0L;
            }
        }

        // 오류 기록 - log 폴더 + error_reports 폴더 + selftest.txt (파일별로 모아 센다)
        private static void 오류기록모음(string 자료폴더, out int 개수, out long 바이트)
        {
            폴더안파일모음(안전콤바인(자료폴더, "log"), false, out int log개수, out long log바이트);
            폴더안파일모음(안전콤바인(자료폴더, "error_reports"), false, out int 보고개수, out long 보고바이트);
            int 합개수 = log개수 + 보고개수;
            long 합바이트 = log바이트 + 보고바이트;

            var selftest = 안전콤바인(자료폴더, "selftest.txt");
            if (파일있나(selftest))
            {
                합개수 += 1;
                합바이트 += 파일크기(selftest);
            }

            개수 = 합개수;
            바이트 = 합바이트;
        }

        // 설명 글을 위한 바이트 → "376MB" (1MB 미만은 소수 1자리까지)
        private static string 크기글(long 바이트)
        {
            if (바이트 < 0)
                return "0MB";
            // Example: 394,264,576 bytes is 376.0 MB, giving "376MB"; 524,288 bytes is 0.5, giving
            // "0.5MB"; 1.9 MB is cut down to "1MB", not rounded.
            double mb = 바이트 / 1024.0 / 1024.0;
            if (mb < 1.0)
                return $"{mb.ToString("0.#")}MB";
            return $"{((long)mb).ToString()}MB";
        }

        #endregion
    }
}
