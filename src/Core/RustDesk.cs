using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SupportConsole.Ui;

namespace SupportConsole.Core
{
    // RustDesk 프로그램을 찾고, 이름을 보고, 띄운다.
    //
    // 긴 이름 파일: `<이름>-host=<서버>,key=<열쇠>.exe`. RustDesk 는 서버 설정을 이 이름에서 읽는다.
    // 브라우저가 같은 파일을 또 받으면 ` (1)` 을 붙이는데, 그러면 열쇠가 망가져 쓸 수 없다.
    public static class RustDesk
    {
        private static readonly Regex 긴이름꼴 = new Regex(
            @"^.+-host=[^,]+,key=.+?(?<사본>\s*\(\d+\))?\.exe\z",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // 숫자만 남긴다. null 이면 "".
        public static string Digits(string s)
        {
            return Fmt.Digits(s);
        }

        // 우리 서버를 이름에 담은 긴 이름 파일인가(사본 꼬리가 붙은 것은 아니다).
        public static bool IsBundledLauncher(string 경로)
        {
            Match 맞춤 = 긴이름꼴.Match(Path.GetFileName(경로 ?? ""));
            return 맞춤.Success && !맞춤.Groups["사본"].Success;
        }

        // 긴 이름에 ` (1)` 같은 사본 꼬리가 붙어 쓸 수 없게 된 파일인가.
        public static bool 망가진긴이름인가(string 경로)
        {
            Match 맞춤 = 긴이름꼴.Match(Path.GetFileName(경로 ?? ""));
            return 맞춤.Success && 맞춤.Groups["사본"].Success;
        }

        // 설정에 적힌 자리를 그대로 쓸 수 있나: 비어 있지 않고, 파일이 있고, 망가진 이름이 아니다.
        public static bool 설정자리를쓸까(string 경로)
        {
            return !string.IsNullOrEmpty(경로) && File.Exists(경로) && !망가진긴이름인가(경로);
        }

        // 흔히 두는 자리(받아 둔 폴더, 사용자의 다운로드 폴더, 설치된 RustDesk)에서 찾은 RustDesk 파일.
        // 긴 이름 파일이 앞에 온다. 망가진 이름은 뺀다. 못 찾으면 빈 목록.
        public static List<string> FindCandidates()
        {
            var 찾은것 = new List<string>();
            foreach (string 폴더 in new[] { RustDeskFetch.받을폴더(Paths.DataDir), PickerStartFolder() })
            {
                try
                {
                    if (!Directory.Exists(폴더)) { continue; }
                    찾은것.AddRange(Directory.GetFiles(폴더, "*.exe")
                        .Where(파일 => IsBundledLauncher(파일)
                            || Path.GetFileName(파일).StartsWith("rustdesk", StringComparison.OrdinalIgnoreCase))
                        .OrderByDescending(파일 => File.GetLastWriteTimeUtc(파일)));
                }
                catch (Exception)
                {
                    // 못 읽는 폴더는 건너뛴다
                }
            }
            foreach (var 깔린곳 in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
            {
                string 폴더 = Environment.GetFolderPath(깔린곳);
                if (폴더.Length == 0) { continue; }
                string 자리 = Path.Combine(폴더, "RustDesk", "rustdesk.exe");
                if (File.Exists(자리)) { 찾은것.Add(자리); }
            }
            return 찾은것
                .Where(파일 => !망가진긴이름인가(파일))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(파일 => IsBundledLauncher(파일) ? 0 : 1)
                .ToList();
        }

        // 쓸 자리: 설정 자리를 쓸 수 있으면 그것, 아니면 첫 후보, 둘 다 없으면 null.
        public static string 고른자리(string 설정경로, IList<string> 후보들)
        {
            if (설정자리를쓸까(설정경로)) { return 설정경로; }
            return 후보들 != null && 후보들.Count > 0 ? 후보들[0] : null;
        }

        // 파일 고르는 창이 처음 여는 폴더: 사용자의 다운로드 폴더.
        public static string PickerStartFolder()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }

        // RustDesk 본체(rustdesk.exe 나 긴 이름 파일)가 돌고 있나. 못 보면 false.
        public static bool 본체가도나()
        {
            Process[] 모두;
            try { 모두 = Process.GetProcesses(); } catch (Exception) { return false; }
            bool 돈다 = false;
            foreach (Process 프 in 모두)
            {
                try
                {
                    돈다 = 돈다 || string.Equals(프.ProcessName, "rustdesk", StringComparison.OrdinalIgnoreCase)
                        || 긴이름꼴.IsMatch(프.ProcessName + ".exe");
                }
                catch (Exception)
                {
                    // 이름을 못 읽는 프로세스는 건너뛴다
                }
                finally
                {
                    프.Dispose();
                }
            }
            return 돈다;
        }

        // 본체가 돌지 않고 띄울 파일이 있을 때만 띄운다.
        public static bool 본체를띄울까(bool 도나, string 자리)
        {
            return !도나 && !string.IsNullOrEmpty(자리);
        }

        // RustDesk 본체를 띄운다. 떴으면 null, 아니면 알림줄에 보일 글.
        public static string 본체띄우기(string 자리)
        {
            string 까닭 = 띄우기(자리, "");
            return 까닭 == null ? null : "원격 프로그램(RustDesk)을 켜지 못했습니다(" + 까닭 + "). 직접 켜 주세요.";
        }

        // 그 번호로 접속하는 RustDesk 명령줄. 번호가 RustDesk 번호 꼴(숫자 6~16자리)이 아니면 null.
        public static string BuildArguments(string 번호, string 비밀번호)
        {
            if (RustdeskIdCheck.문제(번호) != null) { return null; }
            string 인수 = "--connect " + Digits(번호);
            return string.IsNullOrEmpty(비밀번호) ? 인수 : 인수 + " --password " + 감싸기(비밀번호);
        }

        // 그 파일로 번호에 접속한다. 떴으면 null, 아니면 사용자에게 보일 글.
        public static string Launch(string 경로, string 번호, string 비밀번호)
        {
            string 인수 = BuildArguments(번호, 비밀번호);
            if (인수 == null) { return "고객 번호가 올바르지 않습니다. RustDesk 화면에 보이는 숫자를 그대로 넣어 주세요."; }
            string 까닭 = 띄우기(경로, 인수);
            return 까닭 == null ? null : "RustDesk 를 띄우지 못했습니다(" + 까닭 + "). 설정에서 RustDesk 위치를 확인해 주세요.";
        }

        // 이 PC 의 RustDesk 번호를 `--get-id` 출력에서 읽는다. 기다릴초 안에 못 읽으면 null.
        public static string 번호읽기(string 자리, int 기다릴초)
        {
            if (string.IsNullOrEmpty(자리)) { return null; }
            try
            {
                var 시작정보 = new ProcessStartInfo(자리, "--get-id")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                    WorkingDirectory = Path.GetDirectoryName(자리) ?? "",
                };
                using (Process 프 = Process.Start(시작정보))
                {
                    if (프 == null) { return null; }
                    var 읽기 = 프.StandardOutput.ReadToEndAsync();
                    if (!읽기.Wait(TimeSpan.FromSeconds(기다릴초)))
                    {
                        try { 프.Kill(true); } catch (Exception) { }
                        return null;
                    }
                    return 읽기.Result.Split('\n')
                        .Select(줄 => 줄.Trim())
                        .LastOrDefault(줄 => 줄.Length > 0 && Digits(줄) == 줄 && RustdeskIdCheck.문제(줄) == null);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        // 파일을 띄운다. 떴으면 null, 아니면 까닭.
        private static string 띄우기(string 자리, string 인수)
        {
            if (string.IsNullOrEmpty(자리) || !File.Exists(자리)) { return "파일이 없습니다"; }
            try
            {
                var 시작정보 = new ProcessStartInfo(자리, 인수)
                {
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(자리) ?? "",
                };
                using (Process.Start(시작정보))
                {
                }
                return null;
            }
            catch (Exception 예외)
            {
                return 예외.Message;
            }
        }

        // 명령줄 한 칸으로 넘기도록 감싼다(빈칸·따옴표가 있을 때만, Windows 명령줄 규칙대로).
        private static string 감싸기(string 글)
        {
            if (글.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) { return 글; }
            var 감싼글 = new StringBuilder("\"");
            int 역빗금수 = 0;
            foreach (char 칸 in 글)
            {
                if (칸 == '\\') { 역빗금수++; continue; }
                감싼글.Append('\\', 칸 == '"' ? 역빗금수 * 2 + 1 : 역빗금수).Append(칸);
                역빗금수 = 0;
            }
            return 감싼글.Append('\\', 역빗금수 * 2).Append('"').ToString();
        }
    }
}
