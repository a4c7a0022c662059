/*
 * Runs the signed-in main window. The constructor fits the window to the work area, draws the
 * user's name and admin tab, and stores the startup task in _세션.준비. That task prepares RustDesk
 * (download or replace it as the server note says, then launch it), then checks this PC's
 * registration, then reloads 방금켜진. 창이뜨면 wires the tab controls and starts a timer that polls for a
 * new app version. Async steps check 멈춰야하나 after each await, because the window may close or the
 * session may be cancelled meanwhile. Closing either raises 다시로그인 on a later dispatcher turn or
 * stops RustDesk and shuts the application down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using SupportConsole.Core;

namespace SupportConsole.Ui
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shared with every child control and dialog: settings, the Api client, and the 준비멈춤
        /// cancellation source used by all background work here.
        /// </summary>
        private readonly Session _세션;
        /// <summary>
        /// Set only by 로그인화면으로보내기; it makes OnClosing skip the exit question and makes OnClosed
        /// raise 다시로그인 instead of shutting down.
        /// </summary>
        private bool _로그인화면으로;
        /// <summary>
        /// Set once by 로그아웃누름 so repeated clicks during the logout call do nothing.
        /// </summary>
        private bool _닫는중;
        /// <summary>
        /// Each of these two flags makes its tab load on first selection only; later selections
        /// keep what is already shown.
        /// </summary>
        private bool _접속기록을읽었나;
        private bool _직원목록을읽었나;
        /// <summary>
        /// Linked to 준비멈춤 so that either cancelling the session or OnClosed cancelling this source
        /// stops a running RustDesk download.
        /// </summary>
        private CancellationTokenSource _받기멈춤;
        /// <summary>
        /// Created in 창이뜨면 and stopped in OnClosed, so update checks run only while the window is
        /// loaded.
        /// </summary>
        private DispatcherTimer _새판보기;
        /// <summary>
        /// True once OnClosed has run or the session's preparation was cancelled; code checks it
        /// after each await before touching UI or settings.
        /// </summary>
        private bool 멈춰야하나
        {
            get { return _닫혔다 || (_세션 != null && _세션.준비멈춤.IsCancellationRequested); }
        }

        /// <summary>
        /// Has no default; when it stays null, 본체켜기 launches RustDesk without clearing its recent
        /// session records.
        /// </summary>
        public static System.Func<int> 기록다지우는법 { get; set; }

        /// <summary>
        /// These hooks are static, so assigning one changes the behaviour of every MainWindow in
        /// the process.
        /// </summary>
        public static System.Func<string, string> 본체자리고르는법 { get; set; } = 본체자리고르기;

        public static System.Func<string, string> 본체켜는법 { get; set; } = 본체켜기;

        public static System.Func<string, CancellationToken, Task<쪽지결과>> 쪽지받는법 { get; set; } = RustDeskFetch.쪽지받기;

        /// <summary>
        /// The default marks the exit as an update exit and calls Close, which still goes through
        /// OnClosing and its exit question, because _로그인화면으로 is not set here.
        /// </summary>
        public static System.Action<MainWindow> 새판으로끝내는법 { get; set; } = 창 =>
        {
            끝내기.새판으로바꿈 = true;
            창.Close();
        };

        public static System.Func<string> 내자리 { get; set; } = () => AppInfo.ExePath;

        public static System.Func<bool> 적던글있나 { get; set; } = ConnectWindow.적던글있는창이있나;

        /// <summary>
        /// Writes the remote-window settings next to the local config, clears recent session
        /// records only when RustDesk is not already running, then launches the given path. Returns
        /// an error text for the user, or null on success, in which case lowering the RustDesk
        /// window is handed to RustDesk함께끄기.
        /// </summary>
        private static string 본체켜기(string 자리)
        {
            string 새창설정기록 = 원격창.새창설정쓰기(원격창.로컬설정자리());
            if (새창설정기록 != null) Log.남기기("", 새창설정기록);
            var 지우는법 = 기록다지우는법;
            // Records are cleared only before a fresh start; a running instance is left untouched.
            if (지우는법 != null && !RustDesk.본체가도나())
            {
                int 지운수 = 지우는법();
                if (지운수 > 0) Log.남기기("RustDesk 최근 세션 기록", "RustDesk 를 켜기 전에 " + 지운수 + "개 지움");
            }
            string 결과 = RustDesk.본체띄우기(자리);
            if (결과 == null) RustDesk함께끄기.본체창내리기맡기기();
            return 결과;
        }

        public event EventHandler 다시로그인;

        public MainWindow(Session 세션)
        {
            InitializeComponent();
            Title = AppInfo.WindowTitle(null);
            _세션 = 세션;

            새판단추.Content = "지금 바꾸기";
            // The just-updated version is consumed once: clearing it first means a later
            // MainWindow does not repeat the message.
            string 받은판 = 새판하기.방금바꾼판;
            if (받은판 != null)
            {
                새판하기.방금바꾼판 = null;
                새판줄보이기(새판하기.문구.바꿨다(받은판), false);
            }

            화면에맞춰줄이기();
            내정보그리기();
            // The preparation starts before the window is loaded; keeping its task on the session
            // lets other code observe or await it.
            _세션.준비 = 시작순서();
        }

        /// <summary>
        /// Picks a path from the configured setting and the found candidates, and returns it only
        /// when 본체를띄울까 agrees given whether RustDesk is already running; null means do not launch.
        /// </summary>
        private static string 본체자리고르기(string 설정경로)
        {
            string 자리 = RustDesk.고른자리(설정경로, RustDesk.FindCandidates());
            return RustDesk.본체를띄울까(RustDesk.본체가도나(), 자리) ? 자리 : null;
        }

        // ---- 준비하기: RustDesk 를 이미 받아 두었나, 새 판이 나왔나 ----

        private async Task 시작순서()
        {
            // The order matters: reading this PC's RustDesk ID in the registration check depends
            // on RustDesk having been prepared first. Exceptions are logged, not rethrown, so
            // _세션.준비 always completes normally.
            try
            {
                await RustDesk준비하기();
                if (멈춰야하나) return;
                await 내PC등록확인하기();
                if (멈춰야하나) return;
                방금켜진.Reload();
            }
            catch (Exception 오류)
            {
                Log.남기기("로그인 준비를 못 마쳤다", 오류.ToString());
            }
        }

        /// <summary>
        /// Decides whether the RustDesk binary needs a download or replacement by comparing the
        /// local file with a server note, applies the result, then launches RustDesk and reports
        /// both outcomes in the preparation bar.
        /// </summary>
        private async Task RustDesk준비하기()
        {
            if (_세션 == null) return;
            try
            {
                string 지금설정 = _세션.Settings.RustDeskPath;
                // File lookup and the running-process check run on the thread pool so the UI
                // thread stays responsive.
                string 견줄 = await Task.Run(() => RustDeskFetch.견줄파일(지금설정, RustDesk.FindCandidates()));
                bool 도나 = await Task.Run(() => RustDesk.본체가도나());
                if (멈춰야하나) return;

                string 바꾼말 = null;
                // When the running program is the bundled launcher, only its path is logged and
                // the flow goes on unchanged.
                if (견줄 != null && 도나 && RustDesk.IsBundledLauncher(견줄))
                {
                    Log.남기기("", 견줄);
                }

                // The server note is fetched only when 쪽지가필요한가 says the local state calls for it;
                // otherwise the flow goes straight to launching.
                if (RustDeskFetch.쪽지가필요한가(견줄, 도나))
                {
                    var 쪽지받은결과 = await 쪽지받는법.Invoke(_세션.Settings.ServerUrl, _세션.준비멈춤.Token);
                    if (멈춰야하나) return;
                    if (쪽지받은결과.쪽지 == null && !string.IsNullOrEmpty(쪽지받은결과.기록줄)) Log.남기기("RustDesk 판 쪽지를 못 읽었다", 쪽지받은결과.기록줄);
                    var 쪽지 = 쪽지받은결과.쪽지;
                    // Short-circuits to false without a note or a local file, so the size and
                    // fingerprint check runs only when both exist.
                    bool 맞나 = 쪽지 != null && 견줄 != null &&
                        await Task.Run(() => RustDeskFetch.맞는파일인가(견줄, 쪽지.크기, 쪽지.지문));
                    if (멈춰야하나) return;
                    할일 할것 = RustDeskFetch.무엇을할까(쪽지, 견줄, 맞나, 도나);
                    // 다음에 means a newer build exists but RustDesk is running, so nothing is
                    // replaced this time.
                    if (할것 == 할일.다음에) Log.남기기("RustDesk 새 판이 있으나 본체가 돌아 다음에 바꾼다", (쪽지 != null ? 쪽지.판 : "") + " " + 견줄);

                    // Both actions download; 바꾸기 also repoints the settings and tells the user,
                    // while on failure 받기 shows the error message and 바꾸기 just hides the bar.
                    if (할것 == 할일.받기 || 할것 == 할일.바꾸기)
                    {
                        _받기멈춤 = CancellationTokenSource.CreateLinkedTokenSource(_세션.준비멈춤.Token);
                        준비줄보이기(자동받기문구.받는중(0, -1));
                        // The progress callback is posted to the dispatcher with BeginInvoke so
                        // the bar is updated on the UI thread.
                        var 결과 = await RustDeskFetch.받기(_세션.Settings.ServerUrl, Paths.DataDir, 쪽지,
                            (받음, 전체) => Dispatcher.BeginInvoke(new Action(() => 준비줄보이기(자동받기문구.받는중(받음, 전체)))),
                            _받기멈춤.Token);
                        // A cancelled download returns at once without touching the bar, since the
                        // window may already be closed.
                        if (_받기멈춤.IsCancellationRequested) return;
                        if (결과.Ok)
                        {
                            준비줄숨기기();
                            if (할것 == 할일.바꾸기)
                            {
                                string 바꾼경로 = RustDeskFetch.바꾼뒤설정경로(지금설정, 견줄, 결과.자리);
                                // The settings file is saved only when the path after replacement
                                // actually differs, compared ordinally.
                                if (!string.Equals(바꾼경로, 지금설정, StringComparison.Ordinal))
                                {
                                    _세션.Settings.RustDeskPath = 바꾼경로;
                                    string 저장기록 = _세션.Settings.Save();
                                    if (저장기록 != null) Log.남기기("", 저장기록);
                                }
                                Log.남기기("RustDesk 를 새 판으로 바꿨다", 쪽지.판 + " " + 결과.자리);
                                바꾼말 = 자동받기문구.새판으로바꿨다(쪽지.판);
                                준비줄보이기(바꾼말);
                            }
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(결과.기록줄)) Log.남기기("RustDesk 를 못 받았다", 결과.기록줄);
                            if (할것 == 할일.받기 && !string.IsNullOrEmpty(결과.Message)) 준비줄보이기(결과.Message);
                            else 준비줄숨기기();
                        }
                    }
                }

                if (멈춰야하나) return;
                // Reads the setting again, so a path changed by the replacement above is the one
                // launched.
                string 띄울자리 = await Task.Run(() => 본체자리고르는법(_세션.Settings.RustDeskPath));
                if (멈춰야하나 || 띄울자리 == null) return;
                string 켜기실패글 = await Task.Run(() => 본체켜는법(띄울자리));
                if (멈춰야하나) return;

                // A null launch result counts as success and shows the default notice; any
                // replacement message is prefixed to it.
                준비줄보이기(자동받기문구.이어붙이기(바꾼말, 켜기실패글 ?? "원격 프로그램(RustDesk)을 켰습니다. 접속하려면 켜 둔 채로 두세요."));
            }
            catch (Exception 오류)
            {
                Log.남기기("RustDesk 를 못 받았다", 오류.ToString());
            }
        }

        /// <summary>
        /// Null or empty text collapses the bar, so callers can pass a missing message directly.
        /// </summary>
        private void 준비줄보이기(string 글)
        {
            준비글.Text = 글 ?? "";
            준비띠.Visibility = string.IsNullOrEmpty(글) ? Visibility.Collapsed : Visibility.Visible;
        }
        private void 준비줄숨기기() { 준비글.Text = ""; 준비띠.Visibility = System.Windows.Visibility.Collapsed; }

        // ---- 새 판이 나왔나 ----

        private bool _새판살피는중;
        /// <summary>
        /// Blocks checks while an app update is being applied, since the cached file is in use
        /// then.
        /// </summary>
        private bool _새판바꾸는중;
        /// <summary>
        /// Cached downloaded update: the note and file path are set together after a good download
        /// and cleared together on any failure.
        /// </summary>
        private SupportConsole.Core.판쪽지 _받아둔쪽지;
        private string _받아둔파일;

        /// <summary>
        /// Called by the timer and by the update button. The guard flags keep checks from
        /// overlapping each other or an update in progress.
        /// </summary>
        public async Task 새판살피기()
        {
            if (_세션 == null || 멈춰야하나 || _새판살피는중 || _새판바꾸는중) return;
            _새판살피는중 = true;
            try
            {
                새판하기.새판판단 결과 = await 새판하기.살피기(_세션.Settings.ServerUrl, AppInfo.Version, 내자리(), _세션.준비멈춤.Token);
                if (멈춰야하나) return;

                switch (결과.할일)
                {
                    case SupportConsole.Core.새판할일.만드는곳:
                        새판줄보이기(새판하기.문구.만드는곳(결과.쪽지.판), false);
                        break;

                    case SupportConsole.Core.새판할일.못쓰는자리:
                        새판줄보이기(새판하기.문구.못쓰는자리, false);
                        break;

                    case SupportConsole.Core.새판할일.받기:
                        SupportConsole.Core.판쪽지 쪽지 = 결과.쪽지;
                        // Same version and fingerprint with the file still on disk reuses the
                        // earlier download instead of fetching it again.
                        if (_받아둔쪽지 != null && _받아둔쪽지.판 == 쪽지.판 && _받아둔쪽지.지문 == 쪽지.지문
                            && System.IO.File.Exists(_받아둔파일))
                        {
                            새판줄보이기(새판하기.문구.준비됐다(쪽지.판), true);
                            break;
                        }
                        // The cache is cleared before downloading so a failed download leaves
                        // nothing stale to install.
                        _받아둔쪽지 = null;
                        _받아둔파일 = null;
                        SupportConsole.Core.새판받기결과 받음 = await 새판하기.받아두는법(
                            _세션.Settings.ServerUrl, 쪽지, null, _세션.준비멈춤.Token);
                        if (멈춰야하나) return;
                        if (받음 == null || !받음.Ok)
                        {
                            string 기록 = 받음 == null ? "답 없음" : 받음.기록줄;
                            // 고장은 조용히 숨기지 않는다 — 무엇이 다른지 벽에 적는다
                            if (받음 != null && 받음.고장)
                            {
                                // A downloaded file that does not match its note is remembered as
                                // broken and reported through 고장알리는법; other failures are only
                                // logged and the bar is hidden.
                                새판하기.고장기억(쪽지);
                                새판하기.고장알리는법("받은 새 판이 쪽지와 다르다", 기록);
                            }
                            else if (!string.IsNullOrEmpty(기록)) SupportConsole.Core.Log.남기기("", 기록);
                            새판줄숨기기();
                            break;
                        }
                        _받아둔쪽지 = 쪽지;
                        _받아둔파일 = 받음.자리;
                        새판줄보이기(새판하기.문구.준비됐다(쪽지.판), true);
                        break;

                    default:
                        새판줄숨기기();
                        break;
                }
            }
            catch (Exception 오류) { if (!멈춰야하나) SupportConsole.Core.Log.남기기("", 오류); }
            finally { _새판살피는중 = false; }
        }

        /// <summary>
        /// Applies the cached update. It ignores the click while a check or update runs, when
        /// nothing is cached, or once the window is stopping.
        /// </summary>
        private async void 새판단추눌림(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_새판바꾸는중 || _새판살피는중 || _받아둔파일 == null || 멈춰야하나) return;

            // Unsent text in a connect window would be lost on restart, so the update waits and
            // the button stays for a later click.
            if (적던글있나())
            {
                새판줄보이기(새판하기.문구.열린창, true);    // 치는 중에는 끊지 않고 다음 확인에 다시 맡긴다
                return;
            }
            // When the cached file vanished, the cache is reset and a fresh check runs; it can
            // proceed because neither guard flag is set at this point.
            if (!System.IO.File.Exists(_받아둔파일))
            {
                _받아둔쪽지 = null; _받아둔파일 = null;
                새판줄숨기기();
                await 새판살피기();
                return;
            }

            _새판바꾸는중 = true;
            새판단추.IsEnabled = false;
            새판단추.Content = "바꾸는 중…";
            string 지금exe = 내자리();
            string 받은것 = _받아둔파일;
            string 옛판 = AppInfo.Version;
            string 실패;
            // Exceptions are turned into failure text so that both failure paths share the
            // handling below.
            try { 실패 = await Task.Run(() => 새판하기.바꾸고띄우는법(지금exe, 받은것, 옛판)); }
            catch (Exception 오류) { 실패 = 오류.GetType().Name + ": " + 오류.Message; }

            // Null means the new version was swapped in and started, so this instance ends through
            // 새판으로끝내는법.
            if (실패 == null)
            {
                새판으로끝내는법(this);
                return;
            }

            // After a failed swap the note is marked broken and the cache is dropped, so the same
            // file is not offered again.
            새판하기.고장기억(_받아둔쪽지);
            _새판바꾸는중 = false;
            _받아둔쪽지 = null; _받아둔파일 = null;
            새판단추.IsEnabled = true;
            새판단추.Content = "지금 바꾸기";
            if (!_닫혔다) 새판줄보이기(새판하기.문구.못바꿨다, false);
        }

        /// <summary>
        /// The button is shown only when asked, and the whole bar collapses for empty text.
        /// </summary>
        private void 새판줄보이기(string 글, bool 단추보이기)
        {
            새판글.Text = 글 ?? "";
            새판단추.Visibility = 단추보이기 ? Visibility.Visible : Visibility.Collapsed;
            새판띠.Visibility = string.IsNullOrEmpty(글) ? Visibility.Collapsed : Visibility.Visible;
        }
        private void 새판줄숨기기() { 새판글.Text = ""; 새판단추.Visibility = System.Windows.Visibility.Collapsed; 새판띠.Visibility = System.Windows.Visibility.Collapsed; }

        // ---- 내 PC 가 접속받을 수 있는 상태인지 ----

        private async Task 내PC등록확인하기(bool 읽기허용 = true)
        {
            // Shows whether this PC's RustDesk ID is registered. With 읽기허용 false, which 이PC등록누름
            // passes after a dialog registration, it never reads the ID from RustDesk and only
            // uses the saved one.
            if (_세션 == null) return;
            try
            {
                string 내번호 = _세션.Settings.MyRustDeskId;
                if (string.IsNullOrEmpty(내번호))
                {
                    // With no saved ID, reading it from RustDesk is tried once; if that also fails
                    // the bar asks the user to register.
                    if (읽기허용)
                    {
                        내번호 = await 배경에서번호읽고저장하기();
                        if (멈춰야하나) return;
                    }
                    if (string.IsNullOrEmpty(내번호))
                    {
                        이PC상태글.Text = "확인하지 못했습니다";
                        등록줄보이기();
                        return;
                    }
                }
                if (멈춰야하나) return;
                var 결과 = await _세션.Api.GetMyPcsAsync();
                if (멈춰야하나) return;
                // An expired login sends the user back to the sign-in screen instead of showing a
                // status.
                if (결과.NeedLogin) { 로그인화면으로보내기(); return; }
                if (!결과.Ok)
                {
                    이PC상태글.Text = "확인하지 못했습니다";
                    return;
                }

                var 상태 = 내PC등록.내PC가등록됐나(내번호, 결과.Value);
                // When 다시읽을까 asks for it, the ID is read again, and the state is recomputed only
                // if the fresh ID differs from the saved one.
                if (읽기허용 && 내PC등록.다시읽을까(상태))
                {
                    string 확인한번호 = await 배경에서번호읽고저장하기();
                    if (멈춰야하나) return;
                    if (!string.IsNullOrEmpty(확인한번호) && 확인한번호 != 내번호)
                    {
                        내번호 = 확인한번호;
                        상태 = 내PC등록.내PC가등록됐나(내번호, 결과.Value);
                    }
                }

                이PC상태글.Text = 내PC등록상태문구.문구(내번호, 결과.Value, false);
                // Only the expired state shows the registration bar here; other states hide it.
                if (상태 == 내PC등록상태.만료됨) 등록줄보이기();
                else 등록줄숨기기();
            }
            catch (Exception 오류)
            {
                Log.남기기("내 PC 등록 확인을 못 했다", 오류.ToString());
                // Skips the UI write after closing, since the controls are then gone.
                if (!_닫혔다) 이PC상태글.Text = "확인하지 못했습니다";
            }
        }

        /// <summary>
        /// Reads the ID on the thread pool, logs success and elapsed milliseconds, and saves a
        /// non-empty result. It always returns the saved setting, so a failed read yields the
        /// previous ID or null.
        /// </summary>
        private async Task<string> 배경에서번호읽고저장하기()
        {
            var 시계 = Stopwatch.StartNew();
            string 읽은번호 = await Task.Run(() =>
                RustDesk.번호읽기(RustDesk.고른자리(_세션.Settings.RustDeskPath, RustDesk.FindCandidates()), 20));
            시계.Stop();
            // When stopping, it returns the saved ID without logging or saving.
            if (멈춰야하나) return _세션.Settings.MyRustDeskId;
            Log.남기기("이 PC 번호 읽기", (string.IsNullOrEmpty(읽은번호) ? "실패" : "성공") + " (" + 시계.ElapsedMilliseconds + "ms)");

            if (!string.IsNullOrEmpty(읽은번호))
            {
                _세션.Settings.MyRustDeskId = 읽은번호;
                string 저장기록 = _세션.Settings.Save();
                if (저장기록 != null) Log.남기기("", 저장기록);
            }
            return _세션.Settings.MyRustDeskId;
        }

        /// <summary>
        /// Opens the registration dialog modally, then sets the bar from its result: hidden only if
        /// the dialog registered the PC.
        /// </summary>
        private void 등록창열기(string 미리채울번호)
        {
            var 창 = new MyPcWindow(_세션, 미리채울번호);
            창.Owner = this;
            창.ShowDialog();
            if (_닫혔다) return;
            if (창.NeedLogin) { 로그인화면으로보내기(); return; }
            if (창.등록했다) 등록줄숨기기();
            else 등록줄보이기();
        }

        /// <summary>
        /// Bar text and button caption both come from the saved ID, which may be empty.
        /// </summary>
        private void 등록줄보이기()
        {
            string 번호 = _세션.Settings.MyRustDeskId;
            등록글.Text = 등록띠상태.안내(번호);
            등록띠단추.Content = 등록띠상태.단추글(번호);
            등록띠.Visibility = System.Windows.Visibility.Visible;
        }

        private void 등록줄숨기기()
        {
            등록띠.Visibility = System.Windows.Visibility.Collapsed;
        }

        private bool _등록띠도는중;

        /// <summary>
        /// Without a saved ID it opens the registration dialog; otherwise it registers the saved ID
        /// directly, using its digits only.
        /// </summary>
        private async void 등록띠단추눌림(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_등록띠도는중 || _세션 == null) return;
            try
            {
                string 번호 = _세션.Settings.MyRustDeskId;
                if (string.IsNullOrEmpty(번호))
                {
                    등록창열기(null);
                    return;
                }

                _등록띠도는중 = true;
                등록띠단추.IsEnabled = false;
                // The wait cursor and disabled button are restored in the finally block, except
                // after closing, when OnClosed has already reset the cursor.
                Mouse.OverrideCursor = Cursors.Wait;
                try
                {
                    var 결과 = await _세션.Api.RegisterMyPcAsync(Fmt.Digits(번호));
                    if (_닫혔다) return;
                    if (결과.NeedLogin) { 로그인화면으로보내기(); return; }
                    if (!결과.Ok) { 등록글.Text = 결과.Message; return; }

                    등록줄숨기기();
                    // The status is built from the single registered PC the server returned.
                    이PC상태글.Text = 내PC등록상태문구.문구(번호, new List<StaffPc> { 결과.Value }, false);
                }
                finally
                {
                    if (!_닫혔다)
                    {
                        등록띠단추.IsEnabled = true;
                        Mouse.OverrideCursor = null;
                    }
                    _등록띠도는중 = false;
                }
            }
            catch (Exception 오류)
            {
                Log.남기기("이 PC 다시 등록을 못 했다", 오류.ToString());
            }
        }

        /// <summary>
        /// Shrinks the design-time size to fit the screen's work area.
        /// </summary>
        private void 화면에맞춰줄이기()
        {
            var 영역 = SystemParameters.WorkArea;
            var 맞춤 = 창크기.작업영역에맞추기(new Size(Width, Height), new Size(영역.Width, 영역.Height));
            Width = 맞춤.Width;
            Height = 맞춤.Height;
        }

        /// <summary>
        /// Non-admins lose the staff-management tab, and selection moves to the first tab if it was
        /// on that tab.
        /// </summary>
        private void 내정보그리기()
        {
            내이름.Text = (_세션.Me != null ? _세션.Me.Name : "") + " 님";
            bool 관리자 = _세션.Me != null && _세션.Me.IsAdmin;
            직원관리탭.Visibility = 관리자 ? Visibility.Visible : Visibility.Collapsed;
            if (!관리자 && 탭.SelectedItem == 직원관리탭) 탭.SelectedIndex = 0;
        }

        /// <summary>
        /// Each tab control gets the session and sends 다시로그인 back to the sign-in screen; 방금켜진
        /// events also update its tab header and refresh or schedule a refresh of the customer
        /// list.
        /// </summary>
        private void 창이뜨면(object sender, RoutedEventArgs e)
        {
            고객목록.준비(_세션);
            고객목록.다시로그인 += (s2, e2) => 로그인화면으로보내기();
            접속기록.준비(_세션);
            접속기록.다시로그인 += (s2, e2) => 로그인화면으로보내기();
            직원관리.준비(_세션);
            직원관리.다시로그인 += (s2, e2) => 로그인화면으로보내기();

            방금켜진.준비(_세션);
            방금켜진.다시로그인 += (s2, e2) => 로그인화면으로보내기();
            방금켜진.개수가바뀌면 += (n) => 방금켜진탭.Header = 방금켜진문구.탭이름(n);
            방금켜진.거래처가바뀌면 += (s2, e2) => 고객목록.Reload();
            방금켜진.접속창이닫히면 += (s2, e2) => 고객목록.지운뒤다시읽기예약();

            // 방금켜진 polls only while its tab is selected, so it starts here only if that tab is
            // already showing.
            if (탭.SelectedItem == 방금켜진탭) 방금켜진.읽기시작();

            _새판보기 = new DispatcherTimer { Interval = 새판.보는간격 };
            // Each tick awaits a check; the guard flags in 새판살피기 drop ticks that arrive while one
            // is still running.
            _새판보기.Tick += async (s2, e2) => await 새판살피기();
            _새판보기.Start();

            고객목록.Reload();
        }

        private void 탭이바뀌면(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!ReferenceEquals(e.OriginalSource, 탭)) return; // 중첩 탭(직원 상세 등)의 선택도 버블링해 온다
            // Selecting another tab stops 방금켜진's reading, and reselecting its tab restarts it.
            if (탭.SelectedItem == 방금켜진탭) 방금켜진.읽기시작();
            else 방금켜진.읽기멈춤();
            if (탭.SelectedItem == 접속기록탭)
            {
                if (_접속기록을읽었나) return;
                _접속기록을읽었나 = true;
                접속기록.Reload();
            }
            else if (탭.SelectedItem == 직원관리탭)
            {
                if (_직원목록을읽었나) return;
                _직원목록을읽었나 = true;
                직원관리.Reload();
            }
        }

        private void 설정누름(object sender, RoutedEventArgs e)
        {
            var 창 = new SettingsWindow(_세션.Settings, _세션);
            창.Owner = this;
            // A changed server address invalidates the session, so the user is told and sent back
            // to sign in.
            if (창.ShowDialog() == true && 창.서버주소가바뀌었다)
            {
                Say.Tell(this, "서버 주소를 바꿨습니다. 다시 로그인해 주세요.");
                로그인화면으로보내기();
            }
        }

        private bool _이PC등록도는중;

        /// <summary>
        /// The flag keeps a second click from opening another dialog while one is open.
        /// </summary>
        private async void 이PC등록누름(object sender, RoutedEventArgs e)
        {
            if (_이PC등록도는중 || _세션 == null) return;
            _이PC등록도는중 = true;
            try
            {
                var 창 = new MyPcWindow(_세션, _세션.Settings.MyRustDeskId);
                창.Owner = this;
                창.ShowDialog();
                if (_닫혔다) return;
                if (창.NeedLogin) { 로그인화면으로보내기(); return; }
                // Passes false because the dialog already handled the ID; the check only refreshes
                // the status from the server.
                if (창.등록했다) await 내PC등록확인하기(false);
            }
            catch (Exception 오류)
            {
                Log.남기기("이 PC 등록 창을 못 열었다", 오류.ToString());
            }
            finally
            {
                _이PC등록도는중 = false;
            }
        }
        private void 깨끗이지우기누름(object sender, RoutedEventArgs e)
        {
            if (_세션 == null) return;
            // The wipe dialog receives the app data folder and both per-user AppData roots to work
            // on.
            new WipeWindow(
                _세션,
                SupportConsole.Core.Paths.DataDir,
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData))
            { Owner = this }.ShowDialog();
        }

        private void 비밀번호바꾸기누름(object sender, RoutedEventArgs e)
        {
            var 창 = new PasswordWindow(_세션, false);
            창.Owner = this;
            창.ShowDialog();
            // Redraws the user's info after the dialog unless the session expired.
            if (창.NeedLogin) { 로그인화면으로보내기(); return; }
            내정보그리기();
        }

        private async void 로그아웃누름(object sender, RoutedEventArgs e)
        {
            if (_닫는중) return;
            _닫는중 = true;
            로그아웃단추.IsEnabled = false;
            로그아웃단추.Content = "로그아웃 중…";
            비밀번호단추.IsEnabled = false;
            // The local token is cleared and the window closes even if the server logout call
            // fails.
            try { await _세션.Api.LogoutAsync(); }
            catch (Exception) { /* 서버까지 못 닿아도 이쪽은 떠나야 한다 */ }
            _세션.Api.Token = null;
            로그인화면으로보내기();
        }

        private void 로그인화면으로보내기()
        {
            _로그인화면으로 = true;
            Close();
        }

        // 로그아웃 같은 돌려보냄 닫기는 접속창을 다룰 일이 아니라 그냥 보낸다.
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // The base runs first so any Closing handlers can cancel; the exit question is then
            // asked only for a close not meant to go back to sign in.
            base.OnClosing(e);
            if (e.Cancel || _로그인화면으로) return;
            if (!끝내기.물어보기(this)) e.Cancel = true;
        }

        private bool _닫혔다;

        protected override void OnClosed(System.EventArgs e)
        {
            // Setting this first makes every pending continuation see 멈춰야하나 as true and leave the
            // UI alone.
            _닫혔다 = true;
            if (_새판보기 != null) _새판보기.Stop();
            Mouse.OverrideCursor = null;
            var 받기멈춤 = _받기멈춤;
            // Cancelling stops an active RustDesk download; an ObjectDisposedException from Cancel
            // is ignored.
            if (받기멈춤 != null) { try { 받기멈춤.Cancel(); } catch (ObjectDisposedException) { } }
            base.OnClosed(e);
            // Going back to sign in returns here without stopping RustDesk or the application,
            // provided someone listens to 다시로그인.
            if (_로그인화면으로)
            {
                var 받는이 = 다시로그인;
                if (받는이 != null)
                {
                    // 이 창을 띄운 쪽이 아직 Show() 를 부르는 도중일 수 있다 —
                    // 창이 완전히 닫힌 다음 순서에 건다
                    Dispatcher.BeginInvoke(new Action(() => 받는이(this, EventArgs.Empty)));
                    return;
                }
            }
            // Any other close, including going back to sign in with no 다시로그인 subscriber, stops
            // RustDesk and ends the application.
            끝내기.RustDesk끄기();
            Application.Current.Shutdown();
        }
    }
}
