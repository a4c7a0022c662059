using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SupportConsole.Core
{
    public class 새판받기결과
    {
        public bool Ok { get; set; }
        public string 자리 { get; set; }
        public string 기록줄 { get; set; }
        public bool 고장 { get; set; }
    }

    /// <summary>
    /// 새 판 받기 - 판 쪽지(/download/console-version.json)를 읽어 지금 판보다 높은 판이 있을 때만
    /// 새 판 파일을 받아 둔다.
    /// </summary>
    public static class 새판
    {
        /// <summary>
        /// RSA public key in .NET XML form, used to verify the signature on the version note.
        /// </summary>
        private const string 쪽지열쇠 = "<RSAKeyValue><Modulus>sPLmqgZZvvsnJ3v1ESGcjRinGB0VFPpfoETzAYTf4A1FEguMFy4KDqeUyQ8ocmH+igxh9Z1sBT0vThlS0n41/3iGYirLtI47nxSLSptd0Yp2NlT41byuB3EtcOwshq2/xh0gnIXw33zYEi2k7Kund34ewWoiRw1b5qUUTKsVKqc3qRCu4gI4j0bLF0YwmIFRRHPCiMdi0jwljdLD38GXePIvJ+sAP8ng/duDQM1HuTLXJoU75CWyzzfGbU4fWVO5fDRj/XyWuwOQ7U3fkL2ERTr9jXgtXefi5pRU+POzI13aVGKtzjHvU51MTNy4aNkqnfslZgAg67P0OObFk+qMwyL6lWlrSOitW1qkYiXILJH8zSlqQ1cOdqnMu7tzKHNkT9iXUYBRXQsKquoN4dDW+RvXKOs/ajjobdY3oMPOBGHQpXhQIqhoy5QM0C4l9V0oPK8VHI+gR/OyQNbKzPOfnfM34OfVV+Z8NDBwVuSgo3wFV/GATFulMItobdYN8fpF</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>판 쪽지를 묻는 시간초과</summary>
        public static readonly TimeSpan 묻기시간 = TimeSpan.FromSeconds(3);

        /// <summary>켜져 있는 동안 이 시간마다 다시 본다</summary>
        public static readonly TimeSpan 보는간격 = TimeSpan.FromMinutes(10);

        /// <summary>받아 둘 폴더 (%TEMP%\원격지원관리_새판)</summary>
        public static string 받아둘폴더 { get; set; } =
            Path.Combine(
                Path.GetTempPath(),
                "원격지원관리_새판");

        public static Task<쪽지결과> 쪽지받기(string serverUrl, CancellationToken 멈춤)
        {
            return 쪽지받기(serverUrl, 멈춤, 쪽지열쇠);
        }

        public static Task<쪽지결과> 쪽지받기(string serverUrl, CancellationToken 멈춤, string 공개열쇠)
        {
            return RustDeskFetch.쪽지받기(쪽지주소(serverUrl), 묻기시간, 공개열쇠, 도장글, 멈춤);
        }

        #region 판 비교·받을 자리

        /// <summary>쪽지의 판이 지금 판보다 높다 (둘 다 읽힐 때만)</summary>
        public static bool 더높은가(string 쪽지판, string 지금판)
        {
            var 새것 = 앞셋(쪽지판);
            var 예전것 = 앞셋(지금판);
            // An unparseable version on either side means "not newer", so a broken note never
            // triggers an update.
            return 새것 != null && 예전것 != null && 새것 > 예전것;
        }

        /// <summary>
        /// 판 글 -> Major.Minor.Build 세 칸만 (Build 가 없으면 0)
        /// </summary>
        private static Version 앞셋(string 글)
        {
            if (!Version.TryParse((글 ?? "").Trim(), out Version v))
                return null;
            return new Version(v.Major, v.Minor, Math.Max(v.Build, 0));
        }

        /// <summary>
        /// exe 파일의 FileVersion 에서 세 칸 판을 읽는다. 읽기에 실패하면 null
        /// </summary>
        public static string 파일판(string exe자리)
        {
            try
            {
                Version v = 앞셋(FileVersionInfo.GetVersionInfo(exe자리).FileVersion);
                return v == null ? null : v.ToString(3);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 판 쪽지의 서명 대상 글 ("console-note-v1\n판\n크기\n지문")
        /// </summary>
        public static string 도장글(string 판, string 크기, string 지문)
        {
            // The signed text joins the fields with \n in a fixed order. The server must sign
            // exactly this form, so changing the prefix or order invalidates every existing note.
            return "console-note-v1\n" + 판 + "\n" + 크기 + "\n" + 지문;
        }

        /// <summary>
        /// 판 쪽지 글을 읽는다
        /// </summary>
        public static 판쪽지 쪽지읽기(string json)
        {
            return 쪽지읽기(json, 쪽지열쇠);
        }

        public static 판쪽지 쪽지읽기(string json, string 공개열쇠)
        {
            return RustDeskFetch.쪽지읽기(json, 공개열쇠, 도장글);
        }

        /// <summary>
        /// 판 쪽지 주소 - 뿌리가 나오지 않으면 "" 를 돌린다
        /// </summary>
        public static string 쪽지주소(string serverUrl)
        {
            string 뿌리 = RustDeskFetch.뿌리(serverUrl);
            return 뿌리.Length == 0 ? "" : 뿌리 + 쪽지길;
        }

        /// <summary>새 판 파일 받을 주소</summary>
        public static string 받을주소(string serverUrl)
        {
            string 뿌리 = RustDeskFetch.뿌리(serverUrl);
            return 뿌리.Length == 0 ? "" : 뿌리 + 받는길;
        }

        /// <summary>
        /// 개발 중인 빌드 자리인지 - exe 위 여섯 단계 안에 console\ConsoleApp.csproj 가 있으면 true
        /// </summary>
        public static bool 만드는곳인가(string exe자리)
        {
            try
            {
                if (string.IsNullOrEmpty(exe자리))
                    return false;
                string 폴더 = Path.GetDirectoryName(Path.GetFullPath(exe자리));
                for (int 단계 = 0; 단계 < 6 && !string.IsNullOrEmpty(폴더); 단계++)
                {
                    if (File.Exists(Path.Combine(폴더, "console", "ConsoleApp.csproj")))
                        return true;
                    폴더 = Path.GetDirectoryName(폴더);
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>폴더에 파일을 쓸 수 있는지 - 시험 파일을 만들었다가 닫으면서 지운다</summary>
        public static bool 쓸수있나(string 폴더)
        {
            try
            {
                if (string.IsNullOrEmpty(폴더) || !Directory.Exists(폴더))
                    return false;
                // A random name with CreateNew never overwrites an existing file. DeleteOnClose
                // removes the test file even though nothing is written.
                string 시험파일 = Path.Combine(폴더, ".새판쓰기시험_" + Guid.NewGuid().ToString("N"));
                using (new FileStream(시험파일, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
                {
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>쪽지·지금 판·자리 사정으로 할 일을 고른다</summary>
        public static 새판할일 무엇을할까(판쪽지 쪽지, string 지금판, bool 만드는곳, bool 쓸수있음)
        {
            // Order matters: no newer version means nothing to do, even in a dev build or an
            // unwritable folder.
            if (쪽지 == null || !더높은가(쪽지.판, 지금판))
                return 새판할일.그대로;
            if (만드는곳)
                return 새판할일.만드는곳;
            if (!쓸수있음)
                return 새판할일.못쓰는자리;
            return 새판할일.받기;
        }

        /// <summary>판마다 받아 둘 파일 자리</summary>
        public static string 받아둘자리(string 판)
        {
            return Path.Combine(받아둘폴더, "SupportConsole_" + 판 + ".exe");
        }

        public const string 쪽지길 = "/download/console-version.json";
        public const string 받는길 = "/download/SupportConsole.exe";
        #endregion

        #region 받아 놓기

        /// <summary>
        /// 새 판 파일을 받아 두고, 받은 exe 의 판이 쪽지의 판과 맞는지 확인한다
        /// </summary>
        public static async Task<새판받기결과> 받아두기(
            string serverUrl, 판쪽지 쪽지, Action<long, long> 진행, CancellationToken 멈춤)
        {
            if (쪽지 == null)
                return new 새판받기결과 { 기록줄 = "판 쪽지가 없다" };

            string 주소 = 받을주소(serverUrl);
            if (주소.Length == 0)
                return new 새판받기결과 { 기록줄 = "서버 주소가 비어 있다" };

            string 자리 = 받아둘자리(쪽지.판);
            // Older downloads are removed before fetching, and the target name is spared. The
            // "*.exe*" pattern also catches leftover partial files beside the exe.
            지난것치우기(자리);          // 지난번 받은 파일 치우기
            받기결과 결과 = await RustDeskFetch.받아서확인하기(
                주소, 자리, 쪽지.크기, 쪽지.지문, 진행, 멈춤).ConfigureAwait(false);
            if (!결과.Ok)
                return new 새판받기결과 { 기록줄 = 결과.기록줄, 고장 = 결과.다른파일 };

            // 받은 파일의 판이 쪽지의 판과 다르면 지우고 고장으로 끝낸다
            string 받은판 = 파일판(자리);
            // A correct size and hash is still not enough. The file's own FileVersion must equal
            // the note's version exactly, which guards against a signed note pointing at a
            // different build.
            if (!string.Equals(받은판, 쪽지.판, StringComparison.Ordinal))
            {
                try
                {
                    File.Delete(자리);
                }
                catch (Exception)
                {
                }
                return new 새판받기결과 { 기록줄 = "받은 exe 의 판(" + (받은판 ?? "못 읽음") + ")이 쪽지의 판(" + 쪽지.판 + ")과 다르다", 고장 = true };
            }

            return new 새판받기결과 { Ok = true, 자리 = 자리 };
        }

        /// <summary>받아 둘 폴더에서 남길 자리 말고 예전에 받은 파일들을 지운다</summary>
        private static void 지난것치우기(string 남길자리)
        {
            try
            {
                if (!Directory.Exists(받아둘폴더))
                    return;
                foreach (string 파일 in Directory.GetFiles(받아둘폴더, "SupportConsole_*.exe*"))
                {
                    if (string.Equals(파일, 남길자리, StringComparison.OrdinalIgnoreCase))
                        continue;
                    try
                    {
                        File.Delete(파일);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion
    }

    public class 바꾸기결과
    {
        public bool Ok { get; set; }
        public string 옛자리 { get; set; }
        public string 기록줄 { get; set; }
    }

    #region 파일 바꿔 끼우기

    /// <summary>
    /// 받아 둔 파일을 지금 exe 자리에 끼우고 새 판을 띄운다.
    /// 옛 파일은 .old 로 옮겨 두고 숨기며, 실패하면 되돌린다.
    /// </summary>
    public static class 새판바꾸기
    {
        /// <summary>새 판을 띄울 때 옛 판을 함께 넘기는 인수</summary>
        public const string 새판인수 = "--updated-from";

        /// <summary>띄운 새 판이 곧바로 끝나는지 지켜보는 시간</summary>
        public static readonly TimeSpan 지켜볼시간 = TimeSpan.FromSeconds(3);

        /// <summary>
        /// 지금 exe 를 받아 둔 파일로 바꾼다 (받아 둔 파일은 그대로 둔다)
        /// </summary>
        public static 바꾸기결과 바꾸기(string 지금exe, string 받아둔파일)
        {
            // Sequence: copy to .new, move the current exe to .old, then move .new into place. The
            // exe path is empty only between the two moves, and both catch blocks restore .old
            // there.
            string 옛것 = 지금exe + ".old";
            string 올릴것 = 지금exe + ".new";
            try
            {
                if (string.IsNullOrEmpty(받아둔파일) || !File.Exists(받아둔파일))
                    return new 바꾸기결과 { 기록줄 = "받아 둔 새 판 파일이 없다 " + 받아둔파일 };

                // 옛 것(.old)이 남아 있는데 지우지 못하면 다른 이름으로 옮긴다
                if (File.Exists(옛것) && !숨긴채지우기(옛것))
                    옛것 = 지금exe + ".old" + DateTime.Now.Ticks.ToString();

                // 새 판은 먼저 .new 로 복사해 둔 뒤 자리를 맞바꾼다
                if (File.Exists(올릴것))
                    숨긴채지우기(올릴것);
                File.Copy(받아둔파일, 올릴것, true);
                숨기기(올릴것);

                // Windows allows renaming a running exe but not deleting it, which is why the old
                // file is moved rather than removed.
                File.Move(지금exe, 옛것);
                숨기기(옛것);

                try
                {
                    File.Move(올릴것, 지금exe);
                    숨김벗기기(지금exe);
                }
                catch (Exception)
                {
                    // 새 판을 올리지 못했으면 옛 것을 제자리로 되돌린다
                    try
                    {
                        숨김벗기기(옛것);
                        File.Move(옛것, 지금exe);
                    }
                    catch (Exception)
                    {
                    }
                    throw;
                }

                return new 바꾸기결과 { Ok = true, 옛자리 = 옛것 };
            }
            catch (Exception 예외)
            {
                try
                {
                    if (File.Exists(올릴것))
                        File.Delete(올릴것);
                }
                catch (Exception)
                {
                }
                // The outer fallback covers failures outside the inner try. It restores only when
                // the exe path is empty, so a successfully placed file is never overwritten.
                if (!File.Exists(지금exe) && File.Exists(옛것))
                {
                    try
                    {
                        File.Move(옛것, 지금exe);
                        숨김벗기기(지금exe);
                    }
                    catch (Exception)
                    {
                    }
                }
                return new 바꾸기결과 { 기록줄 = "새 판으로 바꾸지 못했다 " + 한줄(예외) };
            }
        }

        /// <summary>옛 파일을 다시 지금 exe 자리에 돌려놓는다</summary>
        public static bool 되돌리기(string 지금exe, string 옛자리)
        {
            string 옛것 = string.IsNullOrEmpty(옛자리) ? 지금exe + ".old" : 옛자리;
            if (!File.Exists(옛것))
                return false;
            try
            {
                if (File.Exists(지금exe))
                {
                    // The current exe may be running, so it is renamed before the old one is moved
                    // back. The delete may fail and leave a tick-suffixed file for later cleanup.
                    string 치울것 = 지금exe + ".old" + DateTime.Now.Ticks.ToString();
                    File.Move(지금exe, 치울것);
                    숨기기(치울것);
                    숨긴채지우기(치울것);
                }
                File.Move(옛것, 지금exe);
                숨김벗기기(지금exe);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>exe 옆에 남은 .old / .old숫자 파일들을 지우고 지운 개수를 돌린다</summary>
        public static int 옛파일지우기(string 지금exe)
        {
            int 지운수 = 0;
            try
            {
                string 폴더 = Path.GetDirectoryName(지금exe);
                string 앞글 = Path.GetFileName(지금exe) + ".old";
                foreach (string 파일 in Directory.GetFiles(폴더, 앞글 + "*"))
                {
                    string 뒷글 = Path.GetFileName(파일).Substring(앞글.Length);
                    // Only ".old" or ".old" followed by digits is deleted. Names like
                    // "x.exe.oldbackup" are left alone.
                    if (뒷글.Length > 0 && !숫자뿐인가(뒷글))
                        continue;
                    if (숨긴채지우기(파일))
                        지운수++;
                }
            }
            catch (Exception)
            {
            }
            return 지운수;
        }

        /// <summary>새 판을 띄운다. 잘 떴으면 null, 아니면 까닭</summary>
        public static string 띄우기(string exe, string 옛판)
        {
            try
            {
                // An empty old version is passed as "?" so the argument pair stays complete for
                // 새판으로켜졌나.
                var 시작정보 = new ProcessStartInfo(exe, 새판인수 + " " + (string.IsNullOrEmpty(옛판) ? "?" : 옛판))
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                시작정보.WorkingDirectory = Path.GetDirectoryName(exe) ?? "";
                using (Process 띄운것 = Process.Start(시작정보))
                {
                    if (띄운것 == null)
                        return "새 판을 띄우지 못했다 — 프로세스가 안 생겼다";
                    return 곧바로죽었나(띄운것, 지켜볼시간);
                }
            }
            catch (Exception 예외)
            {
                return "새 판을 띄우지 못했다 " + 한줄(예외);
            }
        }

        /// <summary>띄운 프로세스가 지켜볼 시간 안에 끝나면 까닭을, 살아 있으면 null 을 돌린다</summary>
        public static string 곧바로죽었나(Process 띄운것, TimeSpan 지켜볼시간)
        {
            try
            {
                var 시계 = Stopwatch.StartNew();
                // A timeout means the process is still alive after the watch time, which counts as
                // a successful start (null).
                if (!띄운것.WaitForExit((int)지켜볼시간.TotalMilliseconds))
                    return null;
                return "띄운 새 판이 " + 시계.ElapsedMilliseconds.ToString() + "ms 만에 끝났다(종료 코드 " + 띄운것.ExitCode.ToString() + ") — 백신이 막았거나 뜨다 죽었다";
            }
            catch (Exception 예외)
            {
                return "띄운 새 판을 지켜보지 못했다 " + 한줄(예외);
            }
        }

        /// <summary>새판인수 뒤의 옛 판을 돌린다. 없으면 null</summary>
        public static string 새판으로켜졌나(string[] args)
        {
            if (args == null)
                return null;
            // The i + 1 bound means a trailing flag with no value is ignored.
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (string.Equals(args[i], 새판인수, StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(args[i + 1]))
                    return args[i + 1].Trim();
            }
            return null;
        }

        private static bool 숨긴채지우기(string 파일)
        {
            try
            {
                FileAttributes 속성 = File.GetAttributes(파일);
                if ((속성 & FileAttributes.ReadOnly) != 0)
                    File.SetAttributes(파일, 속성 & ~FileAttributes.ReadOnly);
                File.Delete(파일);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void 숨기기(string 파일)
        {
            try
            {
                File.SetAttributes(파일, File.GetAttributes(파일) | FileAttributes.Hidden);
            }
            catch (Exception)
            {
            }
        }

        private static void 숨김벗기기(string 파일)
        {
            try
            {
                File.SetAttributes(파일, File.GetAttributes(파일) & ~FileAttributes.Hidden);
            }
            catch (Exception)
            {
            }
        }

        private static bool 숫자뿐인가(string 글)
        {
            foreach (char 글자 in 글)
            {
                if (글자 < '0' || 글자 > '9')
                    return false;
            }
            return true;
        }

        private static string 한줄(Exception 예외)
        {
            return 예외.GetType().Name + ": " + (예외.Message ?? "").Replace("\r\n", " ").Replace("\n", " ");
        }
    }

    #endregion
}
