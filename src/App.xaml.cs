/*
 * Starts the support console through several checks before any window opens. If 켜짐시험.켜졌나 matches
 * the arguments, its result becomes the exit code. Otherwise 시작차례.앞부분 runs the self-check, the
 * single-instance mutex, ErrorReporter.Init and the failure handlers in a fixed order. A second
 * instance brings the first one's window forward and exits. The first instance loads Settings, may
 * hand off to 새판창, and then loops through the login and password windows until MainWindow is
 * shown. All failure paths log, send a report with the recent log tail, and show 예상못한오류문구.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using SupportConsole.Core;
using SupportConsole.Ui;

namespace SupportConsole
{
    public partial class App : Application
    {
        // 이 프로그램의 인식표. 한 컴퓨터에서 한 줄만 있어야 한다.
        private const string 단일실행이름 =
            "SupportConsole.RemoteSupportManager.SingleInstance";

        /// <summary>
        /// Kept in a static field so the named mutex stays referenced for the whole process; a
        /// mutex held only by a local could be finalized and its handle closed, which would let
        /// another instance take the name.
        /// </summary>
        private static Mutex _단일실행잠금;

        /// <summary>
        /// Shown by 시작실패알리기 and by the dispatcher and AppDomain handlers.
        /// </summary>
        private const string 예상못한오류문구 =
            "예상하지 못한 문제로 이 작업을 끝내지 못했습니다. 프로그램을 다시 열어 주세요. 계속 그러면 담당자에게 알려 주세요.";

        /// <summary>
        /// Runs before any App instance exists, so the switch is set before WPF reads it; false
        /// leaves WPF scaling windows when the DPI changes.
        /// </summary>
        static App()
        {
            AppContext.SetSwitch("Switch.System.Windows.DoNotScaleForDpiChanges", false);
        }

        private void OnStartup(object sender, StartupEventArgs e)
        {
            // Checked before the mutex, ErrorReporter.Init and the failure handlers, so this
            // branch runs with none of them in place.
            if (켜짐시험.켜졌나(e.Args))
            {
                Shutdown(켜짐시험.실행(e.Args, AppInfo.Version, AppInfo.ExePath,
                    "<RSAKeyValue><Modulus>sPLmqgZZvvsnJ3v1ESGcjRinGB0VFPpfoETzAYTf4A1FEguMFy4KDqeUyQ8ocmH+igxh9Z1sBT0vThlS0n41/3iGYirLtI47nxSLSptd0Yp2NlT41byuB3EtcOwshq2/xh0gnIXw33zYEi2k7Kund34ewWoiRw1b5qUUTKsVKqc3qRCu4gI4j0bLF0YwmIFRRHPCiMdi0jwljdLD38GXePIvJ+sAP8ng/duDQM1HuTLXJoU75CWyzzfGbU4fWVO5fDRj/XyWuwOQ7U3fkL2ERTr9jXgtXefi5pRU+POzI13aVGKtzjHvU51MTNy4aNkqnfslZgAg67P0OObFk+qMwyL6lWlrSOitW1qkYiXILJH8zSlqQ1cOdqnMu7tzKHNkT9iXUYBRXQsKquoN4dDW+RvXKOs/ajjobdY3oMPOBGHQpXhQIqhoy5QM0C4l9V0oPK8VHI+gR/OyQNbKzPOfnfM34OfVV+Z8NDBwVuSgo3wFV/GATFulMItobdYN8fpF</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",
                    새판.쪽지읽기));
                return;
            }
            // A launch flagged by 새판바꾸기 (non-null) that finds the mutex taken waits up to 15
            // seconds for it instead of giving up at once. ErrorReporter.Init runs only when the
            // lock was taken or threw.
            시작차례.결과 차례 = 시작차례.앞부분(
                자가점검.켜졌나(e.Args),
                () => 시작차례.잠금잡기(단일실행이름, 새판바꾸기.새판으로켜졌나(e.Args) != null,
                    TimeSpan.FromSeconds(15), out _단일실행잠금),
                () => ErrorReporter.Init("원격지원 관리", AppInfo.Version, Paths.DataDir),
                자가점검.실행,
                오류처리걸기);
            if (차례.자가점검종료코드 != null)
            {
                Shutdown(차례.자가점검종료코드.Value);
                return;
            }
            if (차례.잠금오류 != null)
            {
                // ErrorReporter was initialized because the lock threw, so the report here can be
                // sent or queued.
                시작실패알리기(차례.잠금오류);
                return;
            }
            try
            {
                // False means another process held the mutex past any wait; ErrorReporter.Init was
                // skipped, so Report does nothing on this path.
                if (!차례.처음인가)
                {
                    // 이미 떠 있음 → 그 창만 앞으로 꺼냄
                    이미떠있는창을앞으로();
                    Shutdown();
                    return;
                }

                SessionEnding += (s, 끝남) => 끝내기.윈도우가끝나는중 = true;
                ConnectWindow.기록지우는법 = 번호 =>
                    RustDesk기록.하나지우기(RustDesk기록.폴더(), 번호).ToString();
                Ui.MainWindow.기록다지우는법 = () =>
                    RustDesk기록.다지우기(RustDesk기록.폴더());

                // Must be loaded before 켤때새판으로떠났나, which reads ServerUrl.
                _설정 = new Settings(Paths.DataDir);
                _설정.Load();

                // 새판으로 떠났으면 창을 띄우지 않고 끝낸다.
                if (켤때새판으로떠났나(e.Args))
                {
                    Shutdown();
                    return;
                }

                로그인화면부터();
            }
            catch (Exception ex)
            {
                시작실패알리기(ex);
            }
        }

        // 켤 때 새판이 있으면 창을 띄우지 않고 새판대로 떠난다.
        // 500ms 안에 살피기가 끝나고 받을 새판이 없으면 그대로 켠다.
        private bool 켤때새판으로떠났나(string[] 인수)
        {
            try
            {
                // Non-null, and holding the previous version, only when this process was launched
                // as the new version; 켜진뒤정리 runs in either case.
                string 옛판 = 새판바꾸기.새판으로켜졌나(인수);
                새판하기.켜진뒤정리(AppInfo.ExePath);
                // A freshly switched version records itself and skips the check, so it does not
                // look for another update straight away.
                if (옛판 != null)
                {
                    새판하기.방금바꾼판 = AppInfo.Version;
                    기록남기기("새 판으로 켜졌다", 옛판 + " → " + AppInfo.Version + " " + AppInfo.ExePath);
                    return false;
                }
                string 서버 = _설정.ServerUrl;
                // The check runs on the thread pool with no cancellation; the same task is handed
                // to 새판창 if the dialog is needed.
                var 판단 = Task.Run(() => 새판하기.살피기(
                    서버, AppInfo.Version, AppInfo.ExePath, CancellationToken.None));
                // Start normally only if the check finished within 500 ms with an answer other
                // than 받기; a check still running after 500 ms, or answering 받기, opens the dialog.
                if (판단.Wait(500) && 판단.Result.할일 != 새판할일.받기)
                {
                    if (판단.Result.할일 != 새판할일.그대로
                        && 판단.Result.쪽지 != null)
                        기록남기기("켤 때 새 판이 있으나 바꾸지 않는다",
                            판단.Result.할일 + " " + 판단.Result.쪽지.판 + " " + AppInfo.ExePath);
                    return false;
                }
                var 새판창 = new 새판창(
                    판단, 서버, AppInfo.ExePath, AppInfo.Version);
                새판창.ShowDialog();
                // True only when the dialog launched the new version; OnStartup then shuts down
                // without a login window.
                return 새판창.새판을띄웠다;
            }
            catch (Exception ex)
            {
                // A faulted check throws here through Result; the failure is logged and the app
                // starts normally.
                기록남기기("", ex);
                return false;
            }
        }

        private Settings _설정;

        private void 시작실패알리기(Exception 예외)
        {
            기록남기기("", 예외);
            보고하기("죽음", "시작하다 실패", 예외);
            Say.Tell(null, 예상못한오류문구);
            Shutdown();
        }

        // ── 로그인 ───────────────────────────────────────────────
        private void 로그인화면부터()
        {
            // Each continue opens a fresh LoginWindow.
            while (true)
            {
                var 로그인창 = new LoginWindow(_설정);
                // A dialog closed without success asks 끝내기.물어보기; declining reopens the login
                // window.
                if (로그인창.ShowDialog() != true)
                {
                    // X를 누름 → 물어보고, 그만두면 닫는다
                    if (!끝내기.물어보기(null)) continue;
                    끝내기.RustDesk끄기();
                    Shutdown();
                    return;
                }
                var 이용자 = 로그인창.Session;
                if (이용자.Me.MustChangePw)
                {
                    var 비밀번호창 = new PasswordWindow(이용자, true);
                    if (비밀번호창.ShowDialog() != true)
                    {
                        // NeedLogin sends the user back to login; any other cancel takes the same
                        // quit prompt as the login window.
                        if (비밀번호창.NeedLogin) continue;
                        if (!끝내기.물어보기(null)) continue;
                        끝내기.RustDesk끄기();
                        Shutdown();
                        return;
                    }
                }

                var 메인 = new MainWindow(이용자);
                // 다시로그인 reruns this whole loop; the method returns once MainWindow is shown, so
                // OnStartup finishes with it open.
                메인.다시로그인 += (s, e) => 로그인화면부터();
                메인.Show();
                return;
            }
        }

        // ── 실패 기록 ────────────────────────────────────────────

        private void 오류처리걸기()
        {
            ApiClient.실패기록 = (글) => 기록남기기("", 글);
            DispatcherUnhandledException += (s, e) =>
            {
                기록남기기("화면에서 난 오류", e.Exception);
                보고하기("오류", "화면에서 난 오류", e.Exception);
                Say.Tell(null, 예상못한오류문구);
                // Marking it handled keeps the app running; if no window is left open, it shuts
                // down.
                e.Handled = true;
                if (Windows.Count == 0) Shutdown();
            };
            // This handler cannot stop the process from ending; it only logs, reports and shows
            // the message.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                기록남기기("프로그램이 끝남", e.ExceptionObject as Exception);
                보고하기("죽음", "프로그램이 끝남", e.ExceptionObject as Exception);
                Say.Tell(null, 예상못한오류문구);
            };
            TaskScheduler.UnobservedTaskException += (s, e) => {
                기록남기기("기다리지 않은 일에서 난 오류", e.Exception);
                보고하기("오류", "기다리지 않은 일에서 난 오류", e.Exception);
                // Marking it observed stops the runtime from escalating the exception.
                e.SetObserved();
            };
        }

        /// <summary>
        /// Swallows every exception so reporting never throws from inside a failure handler.
        /// </summary>
        private static void 보고하기(string 종류, string 무엇, Exception 예외)
        {
            try
            {
                ErrorReporter.Report(종류, 무엇,
                    예외 == null ? "(내용 없음)" : 예외.ToString(), 직전기록());
            }
            catch (Exception) { }
        }

        private static string 직전기록()
        {
            return Log.끝부분(10, 4000);
        }

        private static void 기록남기기(string 무엇, Exception 예외)
        {
            Log.남기기(무엇, 예외);
        }

        private static void 기록남기기(string 무엇, string 내용)
        {
            Log.남기기(무엇, 내용);
        }

        // 이미 떠 있으면 그 창만 앞으로
        private static void 이미떠있는창을앞으로()
        {
            try
            {
                // Matches other processes by this process's name and skips its own Id. The first
                // one with a main window handle is restored and brought forward.
                var 이름 = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
                foreach (var 프 in System.Diagnostics.Process.GetProcessesByName(이름))
                {
                    if (프.Id == System.Diagnostics.Process.GetCurrentProcess().Id) continue;
                    var 창 = 프.MainWindowHandle;
                    if (창 == IntPtr.Zero) continue;
                    ShowWindow(창, SW_RESTORE);
                    SetForegroundWindow(창);
                    return;
                }
            }
            catch (Exception) { }
            // Reached when no other window was found or the lookup threw.
            Say.Tell(null, "원격지원 관리가 이미 실행 중입니다. 작업 표시줄에서 열어 주세요.");
        }

        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        /// <summary>
        /// Win32 ShowWindow value that restores a minimized or maximized window to its normal size.
        /// </summary>
        private const int SW_RESTORE = 9;
    }
}
