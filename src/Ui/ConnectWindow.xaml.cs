/*
 * Runs one connection to a customer PC through RustDesk, either for a saved customer or for a bare
 * number. A connect attempt records the access on the server, finds the RustDesk executable,
 * launches it (passing an unattended-access password when one can be fetched first), then watches
 * the remote window and polls the server for install status. When the server reports an install
 * has finished, the window closes the dropped remote window and reconnects on its own. Alongside
 * this it shows or copies the unattended password, lets staff attach a note to the access record,
 * and offers saving a bare number as a customer. All open windows share the static list _열린창들,
 * which keeps one window per number, counts windows watching the same remote window, and lets a
 * deferred history wipe see reopened numbers. Every async step rechecks _닫혔다 after each await, and
 * 잠그기 sets _도는중 so that only one operation runs at a time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SupportConsole.Core;

namespace SupportConsole.Ui
{
    public partial class ConnectWindow : Window
    {
        /// <summary>
        /// Seconds a revealed password stays visible; this is the interval of _감추개, whose tick
        /// hides the password and also discards the value.
        /// </summary>
        private const int 감추기초 = 60;
        /// <summary>
        /// Fixed mask put in 비밀번호칸 while hidden, so the box does not change with the length of the
        /// real password.
        /// </summary>
        private const string 가림글 = "●●●●●●●●●●●●";
        /// <summary>
        /// 설치뒤다시연결 compares 문구.Text to this exact constant, so it clears only this notice and
        /// leaves any other message in place.
        /// </summary>
        private const string 설치중안내 = "고객 PC 에 설치하는 중입니다.\n원격 창에 「잘못된 비밀번호」가 잠깐 떠도 그대로 두세요.\n끝나면 저절로 다시 연결합니다.";

        private readonly Session _세션;
        private readonly Customer _고객;               // null 이면 번호만으로 띄운 창이다
        private string _번호;                          // 접속할 RustDesk 번호(설치로 번호가 바뀌면 새 번호로 바꾼다)
        private readonly DispatcherTimer _감추개;      // 무인 접속 비밀번호를 얼마 뒤 가리는 시계
        private string _비밀번호;                      // 끄면 null 로 돌려놓는다
        private string _클립보드에넣은것;             // 닫을 때 클립보드에서 지울 값
        /// <summary>
        /// True only while 비밀번호칸 holds the real value; 보기누름 uses it to decide between hiding and
        /// revealing.
        /// </summary>
        private bool _드러남;
        private bool _무인접속;                        // 서버에 보낼 값이 아니라 화면이 갖는 값(바꾸려면 서버에서 온 대답이 필요하다)
        /// <summary>
        /// Set only through 잠그기; while true, handlers, 적어두기, 설치소식묻기 and 설치뒤다시연결 return early
        /// instead of running alongside the current operation.
        /// </summary>
        private bool _도는중;
        /// <summary>
        /// Set first in OnClosed; async methods check it after each await so results that arrive
        /// after closing are dropped.
        /// </summary>
        private bool _닫혔다;
        private bool _띄웠다;                          // 이 창에서 RustDesk 를 띄운 적이 있다
        private bool _이번접속띄움;                   // 이번 접속 시도가 새 RustDesk 창을 띄웠다(다시 연결 판단에 쓴다)
        /// <summary>
        /// Handle of the RustDesk remote window matched to this number; zero until 원격창지켜보기시작 finds
        /// one. Other windows compare it to count siblings.
        /// </summary>
        private IntPtr _원격창;
        private 원격창지켜보기 _눈;
        private DispatcherTimer _지켜보는시계;
        /// <summary>
        /// Set when 원격창살피기 sees the remote window go away, so OnClosed does not send it a close
        /// signal.
        /// </summary>
        private bool _원격이먼저닫혔다;
        /// <summary>
        /// Set by the owner's Closing handler from 열기; suppresses both the close signal in OnClosed
        /// and the 닫힌뒤 callback.
        /// </summary>
        private bool _주인닫는중;
        private Task<bool> _원격창찾기;                // 접속이 건 원격 창 찾기(설치 뒤 다시 연결이 기다린다. 찾으면 true)
        private DispatcherTimer _설치묻는시계;
        /// <summary>
        /// Restarted on every launch; null means nothing was launched yet, so install polling
        /// returns at once and 원격창살피기 skips its wait.
        /// </summary>
        private Stopwatch _접속뒤;
        /// <summary>
        /// Re-entry guard for 설치소식묻기. It stays true across a whole reconnect, because 설치뒤다시연결 is
        /// awaited inside it.
        /// </summary>
        private bool _설치묻는중;
        private 설치다음 _설치상태;
        /// <summary>
        /// Set once a reconnect starts and never cleared for the life of the window; it is passed
        /// to 설치다시연결.판단 on every poll.
        /// </summary>
        private bool _설치끝처리함;
        private bool _설치끝을봤다;                    // 설치가 끝나 끊긴 원격 창을 다음 접속 전에 닫아야 한다
        /// <summary>
        /// One-shot flags, reset on each launch, so each notice is shown once per attempt.
        /// </summary>
        private bool _설치중알림;
        private bool _끝소식없음알림;
        /// <summary>
        /// True during the wait-and-close part of 설치뒤다시연결; it is cleared before the nested 접속하기,
        /// and 설치때문에닫지않나 reads it.
        /// </summary>
        private bool _다시연결중;
        private int? _설치거래처id;                    // 설치가 알린 거래처(있으면 이 거래처로 비밀번호를 받는다)
        /// <summary>
        /// 원격창살피기 keeps a copy across its waits; if the number changed, a newer launch happened and
        /// the old close decision is dropped.
        /// </summary>
        private int _띄운수;                           // 띄울 때마다 올린다(기다리는 사이에 다시 띄웠으면 이어가지 않는다)
        // 지난 접속 기록과 그 위에 적는 짧은 글
        private int _기록번호;                         // 이번에 남긴 기록의 번호(아직 못 남겼으면 0)
        /// <summary>
        /// Together with _적어둔글, lets 저장안한글이있나 tell whether the text in the box already matches what
        /// the server holds for the current record.
        /// </summary>
        private int _적어둔기록번호;                   // 서버에 적어 둔 것이 어느 기록의 것인지
        private string _적어둔글;                      // 서버에 적어 둔 글(다듬은 것)
        private bool _적는중;
        private bool _저장제안을접었다;                // 이번에 저장을 권한 걸 안 한다고 말한 뒤에는 권하지 않는다(창을 다시 열면 다시 권한다)
        /// <summary>
        /// Number of close signals 끊긴원격창닫기 sends, each followed by up to 닫기신호뒤기다림 of polling,
        /// before it reports the window as still there.
        /// </summary>
        public const int 끊긴창닫기신호수 = 3;
        private const int 지난접속보여줄수 = 5;
        private const int 지난접속받을수 = 20;  // 보여 줄 수보다 넉넉히 받는다
        /// <summary>
        /// True when the window was opened from a number with no Customer; this hides the
        /// unattended and history panels and changes several texts.
        /// </summary>
        private bool 번호만 { get { return _고객 == null; } }

        /// <summary>
        /// Static and reached from UI handlers and DispatcherTimer ticks. Added in the constructor,
        /// removed in OnClosed.
        /// </summary>
        private static readonly List<ConnectWindow> _열린창들 = new List<ConnectWindow>();

        /// <summary>RustDesk 최근 세션 기록에서 번호를 지우는 법(결과 글을 돌려준다). 비어 있으면 지우지 않는다</summary>
        public static Func<string, string> 기록지우는법 { get; set; }

        /// <summary>
        /// Settable static hooks with RustDesk and 원격창 defaults; a value set here applies to every
        /// window.
        /// </summary>
        public static Func<List<string>> 후보찾는법 { get; set; } = RustDesk.FindCandidates;
        public static Func<string, string, string, string> 띄우는법 { get; set; } = RustDesk.Launch;
        public static Func<bool> 본체도나보는법 { get; set; } = RustDesk.본체가도나;
        public static Func<bool> 본체창있나보는법 { get; set; } = 원격창.본체창이있나;
        public static Func<string, IntPtr> 원격창찾는법 { get; set; } = 원격창.찾기;
        public static Func<IntPtr, bool> 원격창살았나보는법 { get; set; } = 원격창.살아있나;
        public static Func<IntPtr, string> 원격창제목보는법 { get; set; } = 원격창.제목;
        /// <summary>
        /// Base poll interval; 설치소식묻기 uses six times this while the server does not answer.
        /// </summary>
        public static TimeSpan 설치묻기간격 { get; set; } = TimeSpan.FromSeconds(설치다시연결.묻는간격초);
        public static TimeSpan 다시연결전기다림 { get; set; } = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Upper bound 끊긴창사라지길기다리기 waits for staff to close a remote window that ignored close
        /// signals.
        /// </summary>
        public static TimeSpan 끊긴창기다림 { get; set; } = TimeSpan.FromSeconds(60);
        public static Func<IntPtr, bool> 원격창닫는법 { get; set; } = 원격창.닫기신호;
        public static TimeSpan 닫기신호뒤기다림 { get; set; } = TimeSpan.FromSeconds(3);
        /// <summary>
        /// With 1 s ticks and a 15 s limit, 기록지우기 checks about fifteen times. Two absent checks in
        /// a row are needed, so the earliest wipe comes on the second tick.
        /// </summary>
        public static TimeSpan 기록지우기간격 { get; set; } = TimeSpan.FromSeconds(1);
        public static Func<int> 원격창세는법 { get; set; } = () => 끝내기.원격창세는법();
        public static TimeSpan 기록지우기기다림 { get; set; } = TimeSpan.FromSeconds(15);

        /// <summary>로그인이 풀렸다(이 창을 닫은 뒤 메인 창이 로그인으로 돌아간다)</summary>
        public bool NeedLogin { get; private set; }

        /// <summary>이 창에서 거래처 목록에 손댔다(무인 접속 켜기·끄기, 거래처 저장, 설치 뒤 다시 연결) — 목록을 다시 읽어야 한다</summary>
        public bool 목록다시읽기필요 { get; private set; }

        /// <summary>이 창에서 RustDesk 를 띄웠나</summary>
        public bool 띄웠나 { get { return _띄웠다; } }

        /// <summary>고객 한 명으로 연다</summary>
        public ConnectWindow(Session 세션, Customer 고객)
            : this(세션, 고객, null)
        {
        }

        /// <summary>저장하지 않고 받은 번호만으로 연다</summary>
        public ConnectWindow(Session 세션, string rustdeskId)
            : this(세션, null, rustdeskId)
        {
        }

        /// <summary>
        /// Registers in _열린창들 before anything else, so 열기 can find this window even while the
        /// history request is pending.
        /// </summary>
        private ConnectWindow(Session 세션, Customer 고객, string 번호글)
        {
            InitializeComponent();
            _열린창들.Add(this);

            _세션 = 세션;
            _고객 = 고객;
            // The working number comes from the customer's RustdeskId or from the given text.
            // 번호바꾸기 may later replace it with digits only.
            _번호 = 고객 != null ? 고객.RustdeskId : 번호글;
            // After this, only server responses (SetUnattendedAsync) change _무인접속.
            _무인접속 = 고객 != null && 고객.Unattended;
            Title = AppInfo.WindowTitle(번호만 ? "미등록 번호 접속" : "접속");

            if (번호만)
            {
                이름.Text = 접속문구.미등록머리(_번호);
                번호.Text = "거래처로 등록되지 않은 번호입니다.";
                메모.Text = "접속 기록은 이 번호로 남습니다.";
                메모.Visibility = Visibility.Visible;
            }
            else
            {
                이름.Text = 고객.Name ?? "";
                번호.Text = "RustDesk 번호 " + Fmt.RustdeskId(고객.RustdeskId);
                string 메모글 = (고객.Memo ?? "").Trim();
                if (메모글.Length > 0)
                {
                    메모.Text = 메모글;
                    메모.Visibility = Visibility.Visible;
                }
                if (!string.IsNullOrEmpty(고객.WipedAt))
                {
                    지움알림.Text = 접속문구.지운PC(Fmt.KstDate(고객.WipedAt));
                    지움알림.Visibility = Visibility.Visible;
                }
            }

            넣는곳안내.Text = "RustDesk 창이 비밀번호를 물으면 이 값을 넣으세요.";
            복사안내.Text = "복사한 값은 이 창을 닫으면 지워집니다.";
            저장제안물음.Text = "이 번호를 거래처로 저장해 둘까요?";
            저장제안곁들임.Text = "다음에 바로 찾을 수 있습니다";

            창자리.화면안에두기(this);
            // One timer per window; 드러내기 restarts it and each hide path stops it.
            _감추개 = new DispatcherTimer { Interval = TimeSpan.FromSeconds(감추기초) };
            _감추개.Tick += (s, e) => 시간이지나감추기();
            // Also collapses the unattended and history panels for bare-number windows, which is
            // why history is loaded only for customers below.
            상태그리기();
            if (!번호만)
            {
                지난접속불러오기();
            }
        }

        /// <summary>
        /// The order matters. _닫혔다 goes first so pending awaits stop; removal from _열린창들 means the
        /// sibling count below covers only other windows. The close signal goes out only if this
        /// window found a remote window, that window did not close first, the owner is not closing,
        /// and 닫아도되나 agrees given liveness, title, number and sibling count.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            _닫혔다 = true; // 기다리는 동안 창이 닫혔으면 되돌리지도, 알리지도 않는다
            _열린창들.Remove(this);
            _지켜보는시계?.Stop();
            _설치묻는시계?.Stop();
            if (!_원격이먼저닫혔다 && !_주인닫는중 && _원격창 != IntPtr.Zero) // 원격이 먼저 닫혔으면 닫기 신호도 안 보낸다
            {
                int 형제수 = 0; // 같은 원격 창을 보는 열린 접속 창 수
                foreach (ConnectWindow 형제 in _열린창들)
                {
                    if (형제._원격창 == _원격창) { 형제수++; }
                }
                if (원격창.닫아도되나(원격창.살아있나(_원격창), 원격창.제목(_원격창), _번호, 형제수))
                {
                    원격창.닫기신호(_원격창);
                }
            }
            if (_띄웠다 && _세션 != null)
            {
                // Copied into a local so the background call uses the number as it was at close.
                string 번호 = _번호;
                // Fire-and-forget on the thread pool; every exception is swallowed, so closing
                // never waits on or fails because of the server.
                Task.Run(async () => { try { await _세션.Api.DoneRecentPeerAsync(번호, true).ConfigureAwait(false); } catch (Exception) { } });
            }
            if (_띄웠다 && 기록지우는법 != null)
            {
                // Runs only if this window launched RustDesk. The handle may be zero when no
                // remote window was ever matched.
                기록지우기(RustDesk.Digits(_번호), _원격창);
            }
            _감추개.Stop();
            // Clears the clipboard before the copied value is forgotten, because 클립보드비우기 needs
            // _클립보드에넣은것 to know what it placed.
            클립보드비우기();
            _비밀번호 = null;
            _클립보드에넣은것 = null;
            비밀번호칸.Text = "";
            base.OnClosed(e);
        }

        /// <summary>원격 창이 닫힌 것을 두 번 이어 보면 RustDesk 최근 세션 기록에서 번호를 지운다. 기다림이 지나도록 창이 열려 있으면 지우지 않는다</summary>
        private static void 기록지우기(string 번호, IntPtr 원격)
        {
            // Polls on a dispatcher timer that outlives the closed window. It gives up at once if
            // a window for the same digits is open again, wipes after two consecutive ticks with
            // no visible remote window, and stops without wiping at the deadline. Example: ticks
            // at 1 s (visible, count 0), 2 s (gone, 1), 3 s (gone, 2) wipe at 3 s; a window seen
            // at 2 s resets the count.
            Func<string, string> 지우는법 = 기록지우는법;
            if (지우는법 == null || string.IsNullOrEmpty(번호)) { return; }
            DateTime 끝 = DateTime.UtcNow + 기록지우기기다림;
            int 안보인수 = 0;
            DispatcherTimer 시계 = new DispatcherTimer { Interval = 기록지우기간격 };
            시계.Tick += (s, e) =>
            {
                try
                {
                    foreach (ConnectWindow 창 in _열린창들)
                    {
                        if (RustDesk.Digits(창._번호) == 번호) { 시계.Stop(); return; } // 같은 번호로 다시 열렸으면 지우지 않는다
                    }
                    // With a known handle, that window being alive counts. A window found by
                    // number also counts. With no handle, any counted remote window keeps it
                    // waiting.
                    bool 보인다 = (원격 != IntPtr.Zero && 원격창살았나보는법(원격))
                                  || 원격창찾는법(번호) != IntPtr.Zero
                                  || (원격 == IntPtr.Zero && 원격창세는법() > 0);
                    안보인수 = 보인다 ? 0 : 안보인수 + 1;
                    if (안보인수 >= 2)
                    {
                        시계.Stop();
                        Log.남기기("RustDesk 최근 세션 기록", Fmt.RustdeskId(번호) + " " + 지우는법(번호));
                        return;
                    }
                    if (DateTime.UtcNow >= 끝)
                    {
                        시계.Stop();
                        Log.남기기("RustDesk 최근 세션 기록", Fmt.RustdeskId(번호) + " 안 지움 — 원격 창이 아직 열려 있다(다음에 관리 프로그램이 RustDesk 를 켤 때 지운다)");
                    }
                }
                catch (Exception 오류)
                {
                    // Any exception stops the timer, so a failing hook is not retried every
                    // second.
                    시계.Stop();
                    // Logging is wrapped too, so nothing escapes the tick handler.
                    try { Log.남기기("RustDesk 최근 세션 기록을 못 지웠다(" + 번호 + ")", 오류); } catch (Exception) { }
                }
            };
            시계.Start();
        }

        /// <summary>접속 창은 번호마다 하나만 연다. 이미 떠 있으면 그 창을 앞으로 가져오고 새 창을 띄우지 않는다.</summary>
        public static ConnectWindow 열기(Window 주인, Session 세션, Customer 고객, string 번호, Action<ConnectWindow> 닫힌뒤)
        {
            // Matches on RustDesk.Digits of both numbers. An empty digit string never matches, so
            // an unusable number gets a fresh window that then reports the error on 접속.
            string 찾을숫자 = RustDesk.Digits(고객 != null ? 고객.RustdeskId : 번호);
            foreach (ConnectWindow 떠있는 in _열린창들)
            {
                if (!떠있는._닫혔다 && 찾을숫자.Length > 0 && RustDesk.Digits(떠있는._번호) == 찾을숫자)
                {
                    if (떠있는.WindowState == WindowState.Minimized) { 떠있는.WindowState = WindowState.Normal; }
                    떠있는.Activate();
                    return 떠있는;
                }
            }
            ConnectWindow 창 = 고객 != null ? new ConnectWindow(세션, 고객) : new ConnectWindow(세션, 번호);
            창.Owner = 주인;
            // Marks the window only when Closing has not been cancelled by the time this handler
            // runs. A cancelled owner close leaves the remote window and callback behaviour
            // unchanged.
            CancelEventHandler 주인닫힘 = (s, e) => { if (!e.Cancel) { 창._주인닫는중 = true; } };
            if (주인 != null) { 주인.Closing += 주인닫힘; }
            창.Closed += (s, e) =>
            {
                // Unsubscribes so the owner does not keep calling into a closed window.
                if (주인 != null) { 주인.Closing -= 주인닫힘; }
                if (!창._주인닫는중) { 닫힌뒤?.Invoke(창); }
            };
            창.Show();
            return 창;
        }

        private void 닫기누름(object sender, RoutedEventArgs e) { Close(); }

        /// <summary>
        /// Returns true once a remote window is being watched; the Task is kept in _원격창찾기 so
        /// 설치뒤다시연결 can await it. An existing handle is reused if it is alive and its title still
        /// matches this number. Otherwise it searches up to 30 times at 500 ms intervals (15 s) on
        /// the thread pool, stopping early if the window closes.
        /// </summary>
        private async Task<bool> 원격창지켜보기시작()
        {
            try
            {
                // 이미 잡은 창이 아직 이 고객의 것이면 그 창을 계속 지켜본다
                if (_원격창 != IntPtr.Zero && 원격창.살아있나(_원격창) && 원격창.이고객창인가(원격창.제목(_원격창), _번호))
                {
                    // A timer stopped by 원격창살피기 or 끊긴원격창닫기 is restarted here with a new 원격창지켜보기.
                    if (_지켜보는시계 != null && !_지켜보는시계.IsEnabled)
                    {
                        _눈 = new 원격창지켜보기();
                        _지켜보는시계.Start();
                    }
                    return true;
                }
                string 번호 = _번호;
                IntPtr 찾은창 = IntPtr.Zero;
                // 막 띄운 중에는 창이 아직 없을 수 있어 잠깐 기다렸다가 잡는다(15초)
                for (int 번째 = 0; 번째 < 30 && !_닫혔다; 번째++)
                {
                    찾은창 = await Task.Run(() => 원격창.찾기(번호));
                    if (찾은창 != IntPtr.Zero) { break; }
                    await Task.Delay(500);
                }
                if (_닫혔다) { return false; }
                if (찾은창 == IntPtr.Zero)
                {
                    Log.남기기("RustDesk 원격 창 지켜보기", "15초 안에 이 번호의 원격 창을 못 찾았다");
                    return false;
                }
                _원격창 = 찾은창;
                _눈 = new 원격창지켜보기();
                // The timer is created once per window and reused on later launches.
                if (_지켜보는시계 == null)
                {
                    _지켜보는시계 = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                    _지켜보는시계.Tick += (s, e) => 원격창살피기();
                }
                _지켜보는시계.Start();
                return true;
            }
            catch (Exception 오류) { Log.남기기("", 오류); return false; }
        }

        /// <summary>
        /// Runs every second. Once _눈.한번보기 returns true, it stops watching and decides whether to
        /// close.
        /// </summary>
        private async void 원격창살피기()
        {
            if (_닫혔다 || _눈 == null) { _지켜보는시계?.Stop(); return; }
            if (!_눈.한번보기(원격창.살아있나(_원격창))) { return; }
            _지켜보는시계.Stop();
            // An install or reconnect in progress takes over, and the window stays open.
            if (설치때문에닫지않나()) { return; } // 설치 때문에 원격이 잠깐 끊겼다 — 다시 연결하는 흐름이 이어받는다
            if (_접속뒤 != null)
            {
                int 띄운수 = _띄운수; // 기다리는 사이 창이 닫히거나 다시 띄웠으면 이어가지 않는다
                // Waits up to 250 × 100 ms = 25 s for an in-flight install poll, then polls once
                // more, so a just-finished install is seen before the window closes.
                for (int 번째 = 0; 번째 < 250 && _설치묻는중 && !_닫혔다; 번째++) { await Task.Delay(100); }
                await 설치소식묻기();
                // Stops if the window closed, install handling now holds, or _띄운수 changed because
                // a newer launch superseded this close.
                if (_닫혔다 || 설치때문에닫지않나() || _띄운수 != 띄운수) { return; }
            }
            _원격이먼저닫혔다 = true;
            // An unsaved note keeps the window open, with a prompt to save it first.
            if (저장안한글이있나())
            {
                적기알림쓰기("원격 화면이 닫혔습니다. 적으신 내용을 저장한 뒤 이 창을 닫아 주세요.");
                return;
            }
            Close();
        }

        /// <summary>설치를 진행 중이거나 다시 연결 중이라 원격이 잠깐 끊겼나 — 원격 창 지켜보기가 창을 닫지 않는다</summary>
        private bool 설치때문에닫지않나()
        {
            return _다시연결중 || _설치상태 == 설치다음.설치중 || _설치상태 == 설치다음.다시연결 || _설치상태 == 설치다음.끝소식없음;
        }

        /// <summary>열려 있는 접속 창 중 저장하지 않은 글이 남아 있는 게 있나</summary>
        public static bool 적던글있는창이있나()
        {
            // Considers only windows not yet closed.
            foreach (ConnectWindow 창 in _열린창들)
            {
                if (!창._닫혔다 && 창.저장안한글이있나()) { return true; }
            }
            return false;
        }

        /// <summary>이번 기록에 적을 글을 서버에 보내지 않은 게 있나</summary>
        private bool 저장안한글이있나()
        {
            // A save still in flight counts as unsaved.
            if (_적는중) { return true; }
            if (적기칸.Visibility != Visibility.Visible) { return false; }
            string 글 = 적기.다듬기(적을내용.Text);
            // Trimmed text counts as unsaved when it is non-empty and either belongs to a
            // different record or differs from what was stored. Example: "abc" saved on record 7,
            // then a relaunch makes record 8, so the same text is unsaved again. Empty text never
            // counts.
            return 글.Length > 0 && (_적어둔기록번호 != _기록번호 || 글 != _적어둔글);
        }

        private async void 접속누름(object sender, RoutedEventArgs e)
        {
            if (_도는중) { return; }
            await 접속하기();
        }

        private async Task 접속하기()
        {
            // Checked again here because 설치뒤다시연결 calls this directly rather than through 접속누름.
            if (_도는중) { return; }
            // Cleared up front so 설치뒤다시연결 can tell afterwards whether this attempt actually
            // launched.
            _이번접속띄움 = false;
            문구숨기기();
            조용한문구숨기기();

            // BuildArguments returning null is treated as an invalid number, and nothing is locked
            // or recorded.
            if (RustDesk.BuildArguments(_번호, null) == null)
            {
                알리기(번호만
                    ? "고객 번호가 올바르지 않습니다. RustDesk 화면에 보이는 숫자를 그대로 넣어 주세요."
                    : "고객 번호가 올바르지 않습니다. 고객 정보에서 번호를 확인해 주세요.");
                결과를화면안으로();
                return;
            }
            잠그기(true, "");
            try
            {
                // A remote window left over from a finished install is closed before relaunch. The
                // flag is cleared first so a failure does not repeat the close on every attempt.
                if (_설치끝을봤다) // 설치가 끝나 끊긴 원격 창이 남아 있으면 먼저 닫는다
                {
                    _설치끝을봤다 = false;
                    await 끊긴원격창닫기();
                }
                if (_닫혔다) { return; }
                // The access is recorded before launch. A failed record is queued locally and does
                // not stop the launch; the returned Offline value only blocks the pre-launch
                // password fetch.
                bool 서버대답없음 = await 기록남기기();
                if (_닫혔다) { return; } // 기록을 남기는 동안 창을 닫았으면 띄우지 않는다
                접속단추.Content = "RustDesk 를 찾는 중…";
                string 경로 = RustDesk위치();
                if (경로 == null) { return; }
                if (!RustDesk.IsBundledLauncher(경로))
                {
                    조용히알리기("이 RustDesk 파일엔 우리 서버 주소가 없습니다 — 설정에서 긴 이름 파일을 골라 주세요.");
                }
                bool 본체도난다 = 본체도나보는법();
                if (!본체도난다)
                {
                    조용히알리기("RustDesk 가 꺼져 있어 접속이 막힐 수 있습니다.\n켜 두고 다시 눌러 주세요.");
                }
                string 띄울비밀번호 = null;
                int? 비밀번호거래처 = 비밀번호받을거래처();
                // The password is fetched before launch only when there is a target customer, the
                // RustDesk service is running, the server answered the record call, and the main
                // RustDesk window exists.
                bool 비밀번호를물었다 = 비밀번호거래처.HasValue && 본체도난다 && !서버대답없음 && 본체창있나보는법();
                if (비밀번호를물었다)
                {
                    접속단추.Content = "무인 접속 비밀번호를 받는 중…";
                    띄울비밀번호 = await 띄울비밀번호받기(비밀번호거래처.Value);
                    if (_닫혔다) { return; }
                }
                접속단추.Content = "RustDesk 를 띄우는 중…";
                // Snapshots existing windows only when 앞으로 is enabled, so 새창을앞으로 can pick out the
                // new one.
                List<IntPtr> 띄우기전창들 = 앞으로.켜짐 ? 앞으로.지금창들() : null;
                // The main window is checked again right before launch; if it has gone, the launch
                // proceeds without the password.
                if (띄울비밀번호 != null && !본체창있나보는법())
                {
                    띄울비밀번호 = null;
                }
                string 띄우기오류 = 띄우는법(경로, _번호, 띄울비밀번호);
                // The local copy is dropped right after launch; for customer windows the value
                // still sits in _비밀번호 via 비밀번호넣기.
                띄울비밀번호 = null;
                if (띄우기오류 != null)
                {
                    알리기(띄우기오류);
                    return;
                }
                _띄웠다 = true;
                _이번접속띄움 = true;
                // Counts successful launches so pending close decisions from earlier launches can
                // detect they are stale.
                _띄운수++;
                조용히알리기("RustDesk 를 띄웠습니다. RustDesk 창에서 연결되는지 확인해 주세요.");
                // Restarts the install stopwatch and polling for this launch.
                설치지켜보기시작();
                if (앞으로.켜짐)
                {
                    Task.Run(() =>
                    {
                        try
                        {
                            switch (앞으로.새창을앞으로(띄우기전창들, 8))
                            {
                                case 앞으로결과.못찾음: Log.남기기("RustDesk 창 앞으로", "새 창을 못 찾았다(8초 안에 안 떴거나 띄우기 전 목록을 못 세었다)"); break;
                                case 앞으로결과.막힘: Log.남기기("RustDesk 창 앞으로", "새 창은 찾았지만 SetForegroundWindow 가 거절했다(포그라운드 잠금 등)"); break;
                            }
                        }
                        catch (Exception 오류) { Log.남기기("", 오류); }
                    });
                    // Remote-window watching starts only when 앞으로 is enabled. Otherwise _원격창찾기 is
                    // null, and 설치뒤다시연결 ends quietly after relaunch.
                    _원격창찾기 = 원격창지켜보기시작();
                }
                else { _원격창찾기 = null; }
                적기칸보이기();     // 지난 접속 기록에 적는다(기록 번호가 없으면 못 적는다)
                저장제안보이기();   // 번호만으로 띄운 창이면 거래처로 저장해 둘지 권한다
                // Unattended customers whose password was not fetched before launch get it
                // afterwards, masked, for manual entry or copy.
                if (_무인접속 && !비밀번호를물었다)
                {
                    접속단추.Content = "무인 접속 비밀번호를 받는 중…";
                    await 비밀번호받기(false);
                }
            }
            finally
            {
                잠그기(false);
                결과를화면안으로();
            }
        }

        /// <summary>보이는 글 상자를 화면 안으로 가져온다(마지막 상자부터, 그다음 첫 상자)</summary>
        private void 결과를화면안으로()
        {
            if (_닫혔다) { return; }
            this.UpdateLayout();

            FrameworkElement 첫째글상자 = null;
            FrameworkElement 마지막글상자 = null;
            foreach (FrameworkElement 글상자 in new FrameworkElement[] { 비밀번호자리, 문구, 조용한문구, 저장제안칸, 적기칸 })
            {
                if (글상자 != null && 글상자.Visibility == Visibility.Visible)
                {
                    if (첫째글상자 == null) { 첫째글상자 = 글상자; }
                    마지막글상자 = 글상자;
                }
            }
            if (마지막글상자 == null) { return; }

            마지막글상자.BringIntoView();
            if (첫째글상자 == 마지막글상자) { return; }
            this.UpdateLayout();
            첫째글상자.BringIntoView();
        }

        /// <summary>접속 기록을 남긴다. 서버가 아예 대답하지 않았으면(Offline) true</summary>
        private async Task<bool> 기록남기기()
        {
            // Reset first, so a failed record leaves notes disabled for this attempt.
            _기록번호 = 0;
            ApiResult<AccessRecorded> 응답;
            if (번호만)
            {
                응답 = await _세션.Api.RecordAccessByNumberAsync(_번호);
            }
            else
            {
                응답 = await _세션.Api.RecordAccessAsync(_고객.Id);
            }
            // A close while awaiting also skips local queueing.
            if (_닫혔다) { return false; } // 기다리는 동안 창을 닫았으면 되돌리지도, 알리지도 않는다
            // NeedLogin is only flagged here; the connect flow still continues.
            if (응답.NeedLogin) { NeedLogin = true; }
            if (응답.Ok)
            {
                if (응답.Value != null) { _기록번호 = 응답.Value.Id; }
                return false;
            }
            // 못 보낸 기록은 이 PC 에 적어 둔다
            string 적어둔글 = 번호만 ? _세션.Cache.QueueAccessByNumber(_번호) : _세션.Cache.QueueAccess(_고객.Id);
            조용히알리기(적어둔글 ?? "서버에 접속 기록을 남기지 못해 이 PC 에 적어 두었습니다. 서버에 다시 연결되면 저절로 올라갑니다.");
            return 응답.Offline;
        }

        private string RustDesk위치()
        {
            // Tried in order: the configured path if 설정자리를쓸까 accepts it, then a choice among the
            // discovered candidates, then the user's pick. A null return tells 접속하기 to stop, and
            // every null path here has already shown a message.
            string 바른자리 = _세션.Settings.RustDeskPath;
            if (RustDesk.설정자리를쓸까(바른자리)) { return 바른자리; }
            string 고른자리 = RustDesk.고른자리(바른자리, 후보찾는법());
            // Logged whenever the configured file has a broken long name, whether or not a
            // replacement was found.
            if (RustDesk.망가진긴이름인가(바른자리))
            {
                Log.남기기("RustDesk 자리를 바꿨다", "설정에 적힌 파일이 이름이 망가진 사본이라 안 썼다 | " + 기록용이름(바른자리) + " → " + (고른자리 == null ? "후보 없음(직접 고르게 함)" : 기록용이름(고른자리)));
            }
            if (고른자리 != null)
            {
                경로적어두기(고른자리);
                return 고른자리;
            }
            string 직접고른자리 = RustDesk고르기.고르기(this);
            if (직접고른자리 == null)
            {
                알리기("RustDesk 를 찾지 못했습니다 — 설치한 뒤 다시 누르거나, rustdesk.exe 자리를 직접 골라 주세요.");
                return null;
            }
            // A user pick with a broken name is rejected rather than saved.
            if (RustDesk.망가진긴이름인가(직접고른자리))
            {
                알리기("이름 끝에 (1) 이 붙은 파일은 쓸 수 없습니다 — 처음 받은 파일을 고르거나 안내 페이지에서 다시 받아 주세요.");
                return null;
            }
            경로적어두기(직접고른자리);
            return 직접고른자리;
        }

        private static string 기록용이름(string 경로)
        {
            // Only the file name is logged; a path that throws gives an empty string.
            try { return Path.GetFileName(경로) ?? ""; } catch (Exception) { return ""; }
        }

        private void 경로적어두기(string 경로)
        {
            // The in-memory setting changes before Save, so this session keeps the new path even
            // when Save returns an error message.
            _세션.Settings.RustDeskPath = 경로;
            string 글 = _세션.Settings.Save();
            if (글 != null) { 조용히알리기(글); } // 경로를 못 적어 두어도 지금 띄울 RustDesk 는 그대로 쓴다
        }

        // ----- 지난 접속 기록 불러오기 -----------------------------------

        private async void 지난접속불러오기()
        {
            // Started from the constructor as async void. It asks for 20 rows for this customer;
            // failures only change the one-line message.
            지난접속한마디("불러오는 중…");
            ApiResult<AccessLogPage> 응답 = await _세션.Api.GetAccessLogAsync(null, null, _고객.Id, 지난접속받을수);
            if (_닫혔다) { return; }
            if (응답.NeedLogin) { NeedLogin = true; }
            if (!응답.Ok)
            {
                지난접속한마디("지난 기록을 불러올 수 없습니다. 접속에는 지장이 없습니다.");
                return;
            }
            지난접속그리기(응답.Value);
        }

        private void 지난접속그리기(AccessLogPage 페이지)
        {
            // A null page or row list is treated as empty.
            List<AccessLogRow> 전체 = 페이지 != null && 페이지.Rows != null ? 페이지.Rows : new List<AccessLogRow>();
            List<지난접속줄> 묶음 = 지난접속줄.고르기(전체, 지난접속보여줄수);
            if (묶음.Count > 0)
            {
                지난접속표.ItemsSource = 묶음;
                지난접속보이기(true);
                지난접속한마디(null);
                return;
            }
            지난접속보이기(false);
            // The message separates a customer with no rows at all from one whose rows contain
            // nothing 고르기 picked.
            지난접속한마디(전체.Count == 0 ? "처음 접속하는 거래처입니다." : "최근 기록 중에는 접속한 것이 없습니다.");
        }

        private void 지난접속보이기(bool 보일까)
        {
            Visibility 할값 = 보일까 ? Visibility.Visible : Visibility.Collapsed;
            지난접속머리.Visibility = 할값;
            지난접속선.Visibility = 할값;
            지난접속표.Visibility = 할값;
        }

        private void 지난접속한마디(string 글)
        {
            // Null hides the line, and any string shows it.
            지난접속한마디칸.Text = 글 ?? "";
            지난접속한마디칸.Visibility = 글 == null ? Visibility.Collapsed : Visibility.Visible;
        }

        // ----- 적기 -----------------------------------------------------

        private void 적기칸보이기()
        {
            // Shown after every launch. Without a record id the input row stays hidden and only
            // the notice appears.
            적기칸.Visibility = Visibility.Visible;
            if (_기록번호 == 0)
            {
                적는줄.Visibility = Visibility.Collapsed; // 적을 대상이 없는 글상자를 띄우지 않는다
                적기알림쓰기("기록이 서버에 올라간 뒤에 적을 수 있습니다.");
            }
            else
            {
                적는줄.Visibility = Visibility.Visible;
                적기알림숨기기();
            }
        }

        private void 적기저장누름(object sender, RoutedEventArgs e) { 적어두기(); }

        private void 적을내용키(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) { return; }
            e.Handled = true; // 여러 줄이 아니어서 줄바꿈을 넣지 않는다 — 대신 저장한다
            적어두기();
        }

        private void 적을내용바뀜(object sender, TextChangedEventArgs e)
        {
            // Checked against null because TextChanged can fire before 적기알림 exists.
            if (적기알림 == null) { return; } // 글상자가 알림 줄보다 먼저 만들어진다(InitializeComponent)
            // The length is taken after 적기.다듬기, the same trimming used when saving.
            int 글길이 = 적기.다듬기(적을내용.Text).Length;
            if (글길이 > 적기.한도)
            {
                적기알림쓰기(접속문구.너무길다(글길이));
            }
            else if (적기알림.Text.StartsWith("너무 깁니다. 200자 안으로 줄여 주세요.", StringComparison.Ordinal))
            {
                적기알림숨기기(); // 지워서 되돌린 뒤에도 경고가 남아 있으면 다시 눌러야 할 것처럼 보인다
            }
        }

        private async void 적어두기()
        {
            // Guard order: a save already running, a connect in progress, no record, over the
            // limit, then empty text. Empty text is sent only when this record already has a
            // stored note, which clears it on the server.
            if (_적는중) { return; }
            if (_도는중) { 적기알림쓰기("접속하는 중입니다. 잠시 뒤에 다시 저장해 주세요."); return; }
            if (_기록번호 == 0) { 적기알림쓰기("기록이 서버에 올라간 뒤에 적을 수 있습니다."); return; }
            string 글 = 적기.다듬기(적을내용.Text);
            if (글.Length > 적기.한도) { 적기알림쓰기(접속문구.너무길다(글.Length)); return; }
            if (글.Length == 0 && _적어둔기록번호 != _기록번호) { 적기알림쓰기("적을 내용을 먼저 써 주세요."); return; }
            _적는중 = true;
            적기저장단추.IsEnabled = false;
            적기저장단추.Content = "저장하는 중…";
            try
            {
                ApiResult<AccessLogRow> 응답 = await _세션.Api.SetAccessNoteAsync(_기록번호, 글);
                if (_닫혔다) { return; } // 기다리는 동안 창을 닫았으면 되돌리지도, 알리지도 않는다
                if (응답.NeedLogin) { NeedLogin = true; }
                if (!응답.Ok) { 적기알림쓰기(응답.Message); return; }
                // A cleared note stores 0, so a later empty box is not treated as a pending save.
                // Example: saving "" for record 8 leaves _적어둔기록번호 = 0.
                _적어둔기록번호 = 글.Length > 0 ? _기록번호 : 0;
                // The server's returned note replaces the box text, so _적어둔글 reflects what the
                // server kept.
                if (응답.Value != null) { 적을내용.Text = 응답.Value.Note ?? ""; }
                _적어둔글 = 적기.다듬기(적을내용.Text);
                적기알림쓰기(글.Length > 0 ? "적어 두었습니다." : "적어 둔 내용을 지웠습니다.");
            }
            finally
            {
                _적는중 = false;
                // Re-enabled only when no connect has locked the window meanwhile.
                적기저장단추.IsEnabled = !_도는중;
                적기저장단추.Content = "저장";
            }
        }

        private void 적기알림쓰기(string 글)
        {
            적기알림.Text = 글 ?? "";
            적기알림.Visibility = 글 == null ? Visibility.Collapsed : Visibility.Visible;
        }

        private void 적기알림숨기기()
        {
            적기알림쓰기(null);
        }

        // ----- 거래처로 저장하기(번호만으로 띄운 창) ----

        private void 저장제안보이기()
        {
            // The offer is shown only for bare-number windows, not dismissed in this window, and
            // when 거래처로저장.권할수있나 allows the number.
            if (!번호만) { return; } // 이미 거래처가 있는 PC 다
            if (_저장제안을접었다) { return; }            // 안 한다고 말했으면 같은 창에서 다시 권하지 않는다
            if (!거래처로저장.권할수있나(_번호)) { return; }
            저장제안칸.Visibility = Visibility.Visible;
        }

        private void 거래처로저장누름(object sender, RoutedEventArgs e)
        {
            if (_도는중) { return; }              // 접속이 도는 사이에는 거래처 화면을 열지 않는다
            // Modal dialog. Its NeedLogin and list-reload flags are copied back even when it is
            // cancelled.
            CustomerEditWindow 창 = new CustomerEditWindow(_세션, null, _번호) { Owner = this };
            bool? 됐나 = 창.ShowDialog();
            if (창.NeedLogin) { NeedLogin = true; }
            if (창.목록다시읽기필요) { 목록다시읽기필요 = true; }
            if (_닫혔다) { return; }              // 거래처 화면을 여는 동안 이 창이 닫혔으면 저장 글을 붙일 자리가 없다
            if (됐나 != true) { return; }         // 저장하지 않고 닫았다
            저장제안접기();
            조용히알리기("거래처로 저장했습니다. 이번 접속 기록은 「미등록」으로 남고, 다음 접속부터 이 거래처로 남습니다.");
        }

        private void 이번만누름(object sender, RoutedEventArgs e)
        {
            저장제안접기();
        }

        private void 저장제안접기()
        {
            // The dismissal lasts only for this window instance.
            _저장제안을접었다 = true;
            저장제안칸.Visibility = Visibility.Collapsed;
        }

        // ----- 접속 직후 설치 소식 묻기(설치 → 고객 확인 → 다시 연결) -----

        /// <summary>비밀번호를 받을 거래처. 설치가 알린 거래처가 있으면 그 거래처, 아니면 무인 접속이 켜진 이 고객</summary>
        private int? 비밀번호받을거래처()
        {
            // A customer reported by an install wins over this window's own customer, and also
            // applies to bare-number windows.
            if (_설치거래처id.HasValue) { return _설치거래처id; }
            if (번호만 || !_무인접속) { return null; }
            return _고객.Id;
        }

        /// <summary>RustDesk 를 띄울 때 넘길 무인 접속 비밀번호를 받는다(못 받으면 null)</summary>
        private async Task<string> 띄울비밀번호받기(int 거래처id)
        {
            ApiResult<PasswordBody> 응답 = await _세션.Api.GetUnattendedPasswordAsync(거래처id);
            if (_닫혔다) { return null; }
            if (응답.NeedLogin) { NeedLogin = true; }
            if (!응답.Ok)
            {
                알리기(응답.Message);
                return null;
            }
            string 값 = 응답.Value == null ? null : 응답.Value.Password;
            if (string.IsNullOrEmpty(값))
            {
                알리기("서버가 무인 접속 비밀번호를 주지 않았습니다. 무인 접속을 껐다가 다시 켜 주세요.");
                return null;
            }
            // Bare-number windows do not show the value; it is used only for the launch.
            if (!번호만)
            {
                비밀번호넣기(값, false);
            }
            return 값;
        }

        private void 설치지켜보기시작()
        {
            // Resets per-launch state. _설치끝처리함 is kept, so a reconnect is handled once per window.
            _접속뒤 = Stopwatch.StartNew();
            _설치상태 = 설치다음.그대로;
            _설치중알림 = false;
            _끝소식없음알림 = false;
            if (_설치묻는시계 == null)
            {
                // The timer is created once; each launch only resets its interval.
                _설치묻는시계 = new DispatcherTimer();
                _설치묻는시계.Tick += async (s, e) => await 설치소식묻기();
            }
            _설치묻는시계.Interval = 설치묻기간격;
            _설치묻는시계.Start();
        }

        private async Task 설치소식묻기()
        {
            // Skips while closed, already polling, reconnecting, locked, or before any launch.
            if (_닫혔다 || _설치묻는중 || _다시연결중 || _도는중 || _접속뒤 == null) { return; }
            _설치묻는중 = true;
            try
            {
                ApiResult<InstallStatus> 응답 = await _세션.Api.GetInstallStatusAsync(_번호);
                if (_닫혔다) { return; }
                // A lost login stops polling for good in this window.
                if (응답.NeedLogin) { NeedLogin = true; _설치묻는시계?.Stop(); return; }
                if (_설치묻는시계 != null)
                {
                    // While the server does not answer, it polls six times less often; with a 10 s
                    // base that would be 60 s. The interval drops back on the next answer.
                    _설치묻는시계.Interval = 응답.Offline ? TimeSpan.FromTicks(설치묻기간격.Ticks * 6) : 설치묻기간격; // 서버가 대답하지 않으면 드물게 묻는다
                }
                InstallStatus 상태 = 응답.Ok ? 응답.Value : null;
                // Passes whole seconds since launch, the status (null when the call failed), and
                // whether a reconnect was already handled.
                설치다음 다음 = 설치다시연결.판단((int)_접속뒤.Elapsed.TotalSeconds, 상태, _설치끝처리함);
                _설치상태 = 다음;
                switch (다음)
                {
                    case 설치다음.설치중:
                        if (!_설치중알림)
                        {
                            _설치중알림 = true;
                            // Shown once per launch, then scrolled into view.
                            알리기(설치중안내);
                            결과를화면안으로();
                        }
                        break;
                    case 설치다음.끝소식없음:
                        if (!_끝소식없음알림)
                        {
                            _끝소식없음알림 = true;
                            알리기("설치가 끝났다는 소식이 아직 없습니다. 원격이 끊겼으면 RustDesk 원격 창을 닫고 「접속」을 눌러 주세요.");
                        }
                        break;
                    case 설치다음.다시연결:
                        // Set before reconnecting so the next 접속하기, including the one inside
                        // 설치뒤다시연결, first closes any dropped remote window still left.
                        _설치끝을봤다 = true;
                        // Awaited, so _설치묻는중 stays true for the whole reconnect and no poll runs
                        // alongside it.
                        await 설치뒤다시연결(상태);
                        break;
                    case 설치다음.그만:
                        _설치묻는시계?.Stop();
                        break;
                }
            }
            catch (Exception 오류)
            {
                Log.남기기("", 오류);
            }
            finally
            {
                _설치묻는중 = false;
            }
        }

        private async Task 설치뒤다시연결(InstallStatus 상태)
        {
            // Does nothing while locked or already reconnecting. After this point _설치끝처리함 is set
            // even if the reconnect later fails.
            if (_다시연결중 || _도는중 || 상태 == null) { return; }
            _다시연결중 = true;
            _설치끝처리함 = true;
            목록다시읽기필요 = true;
            // A reported CustomerId becomes the password target via 비밀번호받을거래처. Zero or below
            // clears any earlier one.
            _설치거래처id = 상태.CustomerId > 0 ? 상태.CustomerId : (int?)null;
            bool 닫음 = false;
            잠그기(true, "");
            try
            {
                if (문구.Text == 설치중안내)
                {
                    문구숨기기();
                }
                조용히알리기("설치가 끝났습니다. 다시 연결하는 중입니다…");
                // Waits 다시연결전기다림 before touching the remote window.
                await Task.Delay(다시연결전기다림);
                if (_닫혔다) { return; }
                끊긴창결과 끊긴창 = await 끊긴원격창닫기();
                if (_닫혔다) { return; }
                // When signals fail, staff are asked to close the window; this window is restored
                // and kept topmost during the wait, and Topmost is always reset.
                if (끊긴창 == 끊긴창결과.닫기신호에도남았다)
                {
                    Log.남기기("설치 뒤 다시 연결", "끊긴 원격 창이 닫기 신호로 안 닫혀 직원에게 닫아 달라고 알림");
                    알리기("설치가 끝났습니다. 끊긴 RustDesk 원격 창을 닫아 주세요 — 닫으시면 바로 다시 연결합니다.");
                    결과를화면안으로();
                    if (WindowState == WindowState.Minimized) { WindowState = WindowState.Normal; }
                    Topmost = true;
                    try
                    {
                        if (await 끊긴창사라지길기다리기()) { 끊긴창 = 끊긴창결과.없다; }
                    }
                    finally
                    {
                        Topmost = false;
                    }
                    if (_닫혔다) { return; }
                    Log.남기기("설치 뒤 다시 연결", 끊긴창 == 끊긴창결과.없다
                        ? "직원이 원격 창을 닫아 이어서 다시 연결"
                        : "끊긴 원격 창이 " + (int)끊긴창기다림.TotalSeconds + "초 안에 안 닫혀 다시 연결 못함");
                }
                else if (끊긴창 == 끊긴창결과.건드리면안된다)
                {
                    Log.남기기("설치 뒤 다시 연결", "끊긴 원격 창을 다른 접속 창도 보고 있어 닫지 않음 — 다시 연결 못함");
                }
                // Only a confirmed-gone remote window lets the reconnect go ahead.
                닫음 = 끊긴창 == 끊긴창결과.없다;
                // The number changes only after the old window was closed, because those lookups
                // match titles against the old number.
                if (!string.IsNullOrEmpty(상태.NewId) && RustDesk.Digits(상태.NewId) != RustDesk.Digits(_번호))
                {
                    번호바꾸기(상태.NewId);
                }
                // An install-assigned customer makes the save offer pointless for a bare number.
                if (번호만 && 상태.CustomerId > 0)
                {
                    저장제안접기(); // 설치가 거래처를 정했으니 저장을 권하지 않는다
                }
                // Returning here still runs the finally block, which shows the failure notice.
                if (!닫음) { return; }
            }
            finally
            {
                _다시연결중 = false;
                // Unlocks before calling 접속하기, because 접속하기 returns at once while _도는중 is set.
                if (!_닫혔다) { 잠그기(false); }
                if (!_닫혔다 && !닫음)
                {
                    알리기("끊긴 RustDesk 원격 창이 닫히지 않아 저절로 다시 연결하지 못했습니다. 그 창을 닫고 「접속」을 눌러 주세요.");
                    결과를화면안으로();
                }
            }
            await 접속하기();
            if (_닫혔다) { return; }
            // 접속하기 can return early without launching (invalid path, launch error, window closed),
            // which this check catches.
            if (!_이번접속띄움)
            {
                알리기("저절로 다시 연결하지 못했습니다. 「접속」을 눌러 주세요.");
                return;
            }
            Task<bool> 찾기 = _원격창찾기;
            if (찾기 == null) { return; }
            // Waits for the window search started by the new launch. False means no matching
            // remote window appeared within 15 s.
            bool 찾았다 = await 찾기;
            if (_닫혔다) { return; }
            if (찾았다)
            {
                조용히알리기("다시 연결했습니다.");
            }
            else
            {
                알리기("저절로 다시 연결하지 못했습니다. 「접속」을 눌러 주세요.");
            }
        }

        /// <summary>설치로 끊긴 이 고객의 원격 창에 닫기 신호를 보낸다. 다른 접속 창도 보는 창이면 건드리지 않는다</summary>
        private async Task<끊긴창결과> 끊긴원격창닫기()
        {
            IntPtr 창;
            // Prefers the known handle when it is alive and its title matches this number;
            // otherwise it searches on the thread pool.
            if (_원격창 != IntPtr.Zero && 원격창살았나보는법(_원격창) && 원격창.이고객창인가(원격창제목보는법(_원격창), _번호))
            {
                창 = _원격창;
            }
            else
            {
                창 = await Task.Run(() => 원격창찾는법(_번호));
            }
            // No matching live window counts as already closed.
            if (창 == IntPtr.Zero || !원격창살았나보는법(창) || !원격창.이고객창인가(원격창제목보는법(창), _번호))
            {
                return 끊긴창결과.없다;
            }
            int 형제수 = 0;
            foreach (ConnectWindow 형제 in _열린창들)
            {
                // Counts other windows holding the same handle; 닫아도되나 decides with that count and
                // the title.
                if (형제 != this && 형제._원격창 == 창) { 형제수++; }
            }
            if (!원격창.닫아도되나(true, 원격창제목보는법(창), _번호, 형제수))
            {
                return 끊긴창결과.건드리면안된다;
            }
            // Stops watching first, so the intended close is not seen by 원격창살피기 as the remote side
            // closing on its own.
            _지켜보는시계?.Stop();
            // Up to 3 signals, each followed by up to 3 s of 100 ms polls, about 9 s at worst. A
            // window that dies or whose title stops matching counts as closed. Example: closing
            // after the second signal logs "2번째" and returns 없다.
            for (int 보낸수 = 1; 보낸수 <= 끊긴창닫기신호수 && !_닫혔다; 보낸수++)
            {
                원격창닫는법(창);
                Stopwatch 잰것 = Stopwatch.StartNew();
                while (잰것.Elapsed < 닫기신호뒤기다림 && 원격창살았나보는법(창) && !_닫혔다)
                {
                    await Task.Delay(100);
                }
                if (!원격창살았나보는법(창) || !원격창.이고객창인가(원격창제목보는법(창), _번호))
                {
                    if (보낸수 > 1)
                    {
                        Log.남기기("설치 뒤 다시 연결", "끊긴 원격 창이 닫기 신호 " + 보낸수 + "번째에 닫힘");
                    }
                    return 끊긴창결과.없다;
                }
            }
            return 끊긴창결과.닫기신호에도남았다;
        }

        /// <summary>직원이 끊긴 원격 창을 닫을 때까지 기다린다(닫히면 true)</summary>
        private async Task<bool> 끊긴창사라지길기다리기()
        {
            // Polls every 200 ms on the thread pool until the window is gone (true), this window
            // closes (false), or 끊긴창기다림 elapses (false).
            Stopwatch 잰것 = Stopwatch.StartNew();
            while (!_닫혔다)
            {
                IntPtr 창 = await Task.Run(() => 원격창찾는법(_번호));
                if (_닫혔다) { return false; }
                if (창 == IntPtr.Zero || !원격창살았나보는법(창) || !원격창.이고객창인가(원격창제목보는법(창), _번호))
                {
                    return true;
                }
                if (잰것.Elapsed >= 끊긴창기다림) { return false; }
                await Task.Delay(200);
            }
            return false;
        }

        private void 번호바꾸기(string 새번호)
        {
            // Stored as digits only. Later lookups, title checks, server calls and 열기's duplicate
            // check all use the new number.
            _번호 = RustDesk.Digits(새번호);
            if (번호만)
            {
                이름.Text = 접속문구.미등록머리(_번호);
            }
            else
            {
                번호.Text = "RustDesk 번호 " + Fmt.RustdeskId(_번호);
            }
            Log.남기기("설치로 고객 번호가 바뀌어 새 번호로 다시 연결", "서버가 같은 주소에서 확인한 새 번호(살림 기록 「고객수정」)");
        }

        // ----- 무인 접속 비밀번호 -----------------------------------------

        private async void 비밀번호보기누름(object sender, RoutedEventArgs e)
        {
            if (_도는중) { return; }
            문구숨기기();
            // A password already held is revealed without asking the server.
            if (_비밀번호 != null)
            {
                드러내기();
                return;
            }
            잠그기(true, null);
            try
            {
                await 비밀번호받기(true);
            }
            finally
            {
                잠그기(false);
            }
        }

        /// <summary>
        /// Customer windows only. It always asks the server, and on success either reveals or masks
        /// the value.
        /// </summary>
        private async Task 비밀번호받기(bool 드러낼까)
        {
            if (번호만) { return; }
            ApiResult<PasswordBody> 응답 = await _세션.Api.GetUnattendedPasswordAsync(_고객.Id);
            if (_닫혔다) { return; }
            if (응답.NeedLogin) { NeedLogin = true; }
            if (!응답.Ok)
            {
                알리기(응답.Message);
                return;
            }
            string 값 = 응답.Value == null ? null : 응답.Value.Password;
            if (string.IsNullOrEmpty(값))
            {
                알리기("서버가 무인 접속 비밀번호를 주지 않았습니다. 무인 접속을 껐다가 다시 켜 주세요.");
                return;
            }
            비밀번호넣기(값, 드러낼까);
        }

        private void 비밀번호넣기(string 값, bool 드러낼까)
        {
            _비밀번호 = 값;
            // Makes the password area visible and clears any earlier notice before showing the
            // value.
            비밀번호자리.Visibility = Visibility.Visible;
            비밀번호알림숨기기();
            if (드러낼까)
            {
                드러내기();
                return;
            }
            가리기();
        }

        private void 보기누름(object sender, RoutedEventArgs e)
        {
            if (_도는중) { return; }
            // Hiding from the button also discards the value, so the next reveal fetches it from
            // the server again.
            if (_드러남)
            {
                값까지지우고가리기();
                비밀번호알림숨기기();
                return;
            }
            if (_비밀번호 == null)
            {
                다시받아드러내기();
                return;
            }
            드러내기();
        }

        private async void 다시받아드러내기()
        {
            잠그기(true, null);
            try
            {
                await 비밀번호받기(true);
            }
            finally
            {
                잠그기(false);
            }
        }

        private void 드러내기()
        {
            if (_비밀번호 == null) { return; }
            _드러남 = true;
            비밀번호칸.Text = _비밀번호;
            보기단추.Content = "가리기";
            _감추개.Stop();
            // Each reveal restarts the timer, so the value stays visible a full 감추기초 after the
            // latest reveal.
            _감추개.Start();
        }

        private void 가리기()
        {
            // Masks only and keeps _비밀번호, so copying still works; 값까지지우고가리기 is the path that also
            // drops it.
            _드러남 = false;
            비밀번호칸.Text = 가림글;
            보기단추.Content = "보기";
            _감추개.Stop();
        }

        private void 시간이지나감추기()
        {
            값까지지우고가리기();
            비밀번호알림쓰기("시간이 지나 감췄습니다. 다시 보시려면 「보기」를 눌러 주세요.");
        }

        private void 값까지지우고가리기()
        {
            _감추개.Stop();
            _비밀번호 = null;
            가리기();
        }

        private async void 복사누름(object sender, RoutedEventArgs e)
        {
            if (_도는중) { return; }
            // Fetches the password without revealing it when none is held, and stops if the fetch
            // failed or the window closed.
            if (_비밀번호 == null)
            {
                잠그기(true, null);
                try
                {
                    await 비밀번호받기(false);
                }
                finally
                {
                    잠그기(false);
                }
                if (_닫혔다 || _비밀번호 == null) { return; }
            }
            // Recorded before the clipboard call, so the value is cleared at close even if 넣기
            // reports failure.
            _클립보드에넣은것 = _비밀번호;
            bool 됐나 = await 클립보드.넣기(_비밀번호);
            if (_닫혔다) { return; }
            비밀번호알림쓰기(됐나
                ? "복사했습니다. RustDesk 창에 붙여넣으세요."
                : "비밀번호를 복사하지 못했습니다. 다른 프로그램이 클립보드를 쓰고 있을 수 있습니다. 화면에 보이는 값을 직접 입력해 주세요.");
        }

        private void 클립보드비우기()
        {
            // Passes the value this window placed, and forgets it only when 비우기 returns true, so a
            // later call can try again.
            if (클립보드.비우기(_클립보드에넣은것))
            {
                _클립보드에넣은것 = null;
            }
        }

        private async void 무인접속켜기누름(object sender, RoutedEventArgs e)
        {
            if (번호만) { return; }
            if (_도는중) { return; }
            if (_무인접속) { return; }
            // Asks for confirmation first; a refusal changes nothing.
            if (!Say.Ask(this, "무인 접속을 켜면 고객이 자리에 없어도 이 PC 에 들어갈 수 있습니다. 켠 뒤 나오는 비밀번호를 고객 PC 의 RustDesk 에 직접 넣어 주셔야 합니다. 켤까요?")) { return; }
            문구숨기기();
            // Flagged before the request, so the list is reread even if the call fails.
            목록다시읽기필요 = true;
            잠그기(true, null);
            try
            {
                ApiResult<UnattendedResult> 응답 = await _세션.Api.SetUnattendedAsync(_고객.Id, true);
                if (_닫혔다) { return; }
                if (응답.NeedLogin)
                {
                    로그인이필요하다(응답.Message);
                    return;
                }
                if (!응답.Ok)
                {
                    알리기(응답.Message);
                    return;
                }
                // The state comes from the server's reply, not from the requested value.
                _무인접속 = 응답.Value.Unattended;
                상태그리기();
                bool 비밀번호옴 = _무인접속 && !string.IsNullOrEmpty(응답.Value.Password);
                if (비밀번호옴)
                {
                    // A password included in the reply is shown revealed at once so staff can
                    // enter it on the customer PC.
                    비밀번호넣기(응답.Value.Password, true);
                }
                Say.Tell(this, 비밀번호옴
                    ? "이 비밀번호를 고객 PC 에 넣은 뒤 창을 닫아 주세요. 나중에 다시 보려면 「무인 접속 비밀번호 보기」를 누르세요."
                    : "무인 접속을 켰습니다. 다만 비밀번호가 함께 오지 않았습니다. 「무인 접속 비밀번호 보기」를 눌러 받아 주세요. 껐다 켜지 않으셔도 됩니다.");
            }
            finally
            {
                잠그기(false);
            }
        }

        private async void 무인접속끄기누름(object sender, RoutedEventArgs e)
        {
            if (번호만) { return; }
            if (_도는중) { return; }
            if (!_무인접속) { return; }
            if (!Say.Ask(this, 접속문구.끄기확인(_고객.Name))) { return; }
            문구숨기기();
            목록다시읽기필요 = true;
            잠그기(true, null);
            try
            {
                ApiResult<UnattendedResult> 응답 = await _세션.Api.SetUnattendedAsync(_고객.Id, false);
                if (_닫혔다) { return; }
                if (응답.NeedLogin)
                {
                    로그인이필요하다(응답.Message);
                    return;
                }
                if (!응답.Ok)
                {
                    알리기(응답.Message);
                    return;
                }
                _무인접속 = 응답.Value.Unattended;
                상태그리기();
                // After turning off, the password area is removed entirely and the clipboard is
                // cleared.
                비밀번호치우기();
                클립보드비우기();
                Say.Tell(this, "끄셨습니다. 고객 PC 쪽에서도 무인 접속을 꺼 주세요 — 그 PC 에는 아직 설정이 남아 있습니다.");
            }
            finally
            {
                잠그기(false);
            }
        }

        private void 로그인이필요하다(string 문구글)
        {
            // Flags the main window to return to login, shows the server's message, and closes.
            NeedLogin = true;
            Say.Tell(this, 문구글);
            Close();
        }

        private void 비밀번호치우기()
        {
            // Unlike 가리기, this stops the timer, drops the value, empties the box and collapses the
            // whole area.
            _감추개.Stop();
            _비밀번호 = null;
            _드러남 = false;
            비밀번호칸.Text = "";
            비밀번호자리.Visibility = Visibility.Collapsed;
            비밀번호알림숨기기();
        }

        // ----- 화면 -----------------------------------------------------

        private void 상태그리기()
        {
            // Bare-number windows hide the unattended and history sections, and nothing else is
            // drawn for them.
            if (번호만)
            {
                무인접속표시.Visibility = Visibility.Collapsed;
                무인접속칸.Visibility = Visibility.Collapsed;
                지난접속칸.Visibility = Visibility.Collapsed;
                return;
            }
            무인접속글.Text = _무인접속 ? "무인 접속 켜짐" : "무인 접속 꺼짐";
            무인접속표시.Background = 색깔(_무인접속 ? "색.켜짐바탕" : "색.꺼짐표시바탕");
            무인접속글.Foreground = 색깔(_무인접속 ? "색.켜짐" : "색.꺼짐");
            무인접속설명.Text = _무인접속
                ? "고객이 자리에 없어도 이 PC 에 들어갈 수 있습니다. 비밀번호는 서버에만 있고, 볼 때마다 새로 받아 옵니다."
                : "지금은 고객이 RustDesk 창에서 허락해 주셔야 들어갈 수 있습니다.";
            비밀번호보기단추.Visibility = _무인접속 ? Visibility.Visible : Visibility.Collapsed;
            무인접속끄기단추.Visibility = _무인접속 ? Visibility.Visible : Visibility.Collapsed;
            무인접속켜기단추.Visibility = _무인접속 ? Visibility.Collapsed : Visibility.Visible;
        }

        private Brush 색깔(string 이름)
        {
            // FindResource throws when the key is missing, so each key used here must exist in the
            // window's resources.
            return (Brush)this.FindResource(이름);
        }

        private void 잠그기(bool 잠글까, string 하는일)
        {
            // The only place _도는중 changes. Locking with null text leaves the button reading "접속",
            // and unlocking always restores it.
            _도는중 = 잠글까;
            접속단추.IsEnabled = !잠글까;
            접속단추.Content = 잠글까 && 하는일 != null ? 하는일 : "접속";
            비밀번호보기단추.IsEnabled = !잠글까;
            무인접속켜기단추.IsEnabled = !잠글까;
            무인접속끄기단추.IsEnabled = !잠글까;
            보기단추.IsEnabled = !잠글까;
            복사단추.IsEnabled = !잠글까;
            // The save button stays disabled while a note save is still in flight, even after
            // unlocking.
            적기저장단추.IsEnabled = !잠글까 && !_적는중;
            거래처로저장단추.IsEnabled = !잠글까;
            이번만단추.IsEnabled = !잠글까;
        }

        private void 잠그기(bool 잠글까)
        {
            잠그기(잠글까, null);
        }

        private void 알리기(string 글)
        {
            // Replaces the main message. 조용히알리기 instead appends lines, and 접속하기 clears both at its
            // start.
            문구.Text = 글;
            문구.Visibility = Visibility.Visible;
        }

        private void 문구숨기기()
        {
            문구.Text = "";
            문구.Visibility = Visibility.Collapsed;
        }

        private void 조용히알리기(string 글)
        {
            // Each quiet notice is added on a new line rather than replacing the previous one.
            조용한문구.Text = 조용한문구.Text.Length == 0 ? 글 : 조용한문구.Text + "\n" + 글;
            조용한문구.Visibility = Visibility.Visible;
        }

        private void 조용한문구숨기기()
        {
            조용한문구.Text = "";
            조용한문구.Visibility = Visibility.Collapsed;
        }

        private void 비밀번호알림쓰기(string 글)
        {
            비밀번호알림.Text = 글 ?? "";
            비밀번호알림.Visibility = 글 == null ? Visibility.Collapsed : Visibility.Visible;
        }

        private void 비밀번호알림숨기기()
        {
            비밀번호알림쓰기(null);
        }

        /// <summary>
        /// Outcome of 끊긴원격창닫기: no matching live window, window still there after all signals, or
        /// window left alone because 닫아도되나 refused.
        /// </summary>
        private enum 끊긴창결과
        {
            없다,
            닫기신호에도남았다,
            건드리면안된다,
        }
    }
}
