/*
 * Loads the staff list through the session's API and lets the user add staff, reset passwords,
 * disable or re-enable accounts, grant or revoke admin, set a customer limit and delete staff. 준비
 * stores the session and hooks the host window's Closed event; Reload fetches the list into _전체,
 * and 그리기 turns it into 직원줄 rows and chooses which notice to show. Every row action follows the
 * same path: confirm, bracket the API call with 줄작업시작/줄작업끝, stop if the window closed, hand
 * NeedLogin to the 다시로그인 event, report errors, then Reload. The _도는중 flag is shared by loading and
 * row actions, so only one runs at a time. 직원문구 supplies the text and 직원줄 precomputes each row's
 * display values.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SupportConsole.Core;

namespace SupportConsole.Ui
{
    public partial class StaffView : UserControl
    {
        /// <summary>
        /// Raised by 로그인화면으로보내기 only after the user has been told to log in again; what happens
        /// next is up to the subscriber.
        /// </summary>
        public event EventHandler 다시로그인;

        /// <summary>
        /// Null until 준비 runs, and every handler returns early while it is null.
        /// </summary>
        private Session _세션;

        // 읽는 일이 도는 동안 — 끝나기 전에 한 번 더 누르면 어지럽다.
        private bool _도는중;

        // 서버가 실제로 답을 했나 — "불러오는 중…" 을 언제까지고 띄워 두지 않으려고.
        private bool _답이왔나;

        // 받은 목록. 저장소로 드나드는 일과 그리는 일을 가른다.
        private List<Staff> _전체 = new List<Staff>();

        /// <summary>
        /// Holds the message from the last failed load and is null after a success; 그리기 shows it in
        /// place of the "empty list" text and hides the PC warning while it is set.
        /// </summary>
        private string _못불러온까닭;
        /// <summary>
        /// Set once the host window closes and never cleared; each handler checks it after an await
        /// so nothing is drawn or shown for a closed window.
        /// </summary>
        private bool _창이닫혔다;
        /// <summary>
        /// Keeps the Closed handler from being attached twice when 준비 is called more than once.
        /// </summary>
        private bool _창에걸었나;

        public StaffView()
        {
            InitializeComponent();
            설명표시.붙이기(화면설명, 직원문구.화면설명, 직원문구.화면설명자세히);
        }

        /// <summary>
        /// Call this before Reload, because Reload does nothing while the session is null; 준비
        /// itself does not load anything.
        /// </summary>
        public void 준비(Session 세션)
        {
            _세션 = 세션;
            창닫힘걸기();
        }

        private void 창닫힘걸기()
        {
            // Window.GetWindow returns null while the control is not yet inside a window.
            if (_창에걸었나) return;
            var 창 = Window.GetWindow(this);
            if (창 == null)
            {
                // 화면에 아직 안 붙었으면 붙은 뒤에 건다.
                Loaded += 붙은뒤걸기;
                return;
            }
            _창에걸었나 = true;
            // The flag is only ever set here; the lambda stays attached for the window's lifetime.
            창.Closed += (s, e) => { _창이닫혔다 = true; };
        }

        private void 붙은뒤걸기(object sender, RoutedEventArgs e)
        {
            // Unsubscribes first so a later Loaded does not run this again; if there is still no
            // window, 창닫힘걸기 subscribes once more.
            Loaded -= 붙은뒤걸기;
            창닫힘걸기();
        }

        // ───── 읽기 ─────

        public async void Reload()
        {
            // Ignores calls made before 준비, and calls made while a load or row action holds the
            // shared busy flag.
            if (_세션 == null) return;
            if (_도는중) return;
            _도는중 = true;
            // Cleared so that 그리기 shows "불러오는 중…" rather than "empty" until the server answers.
            _답이왔나 = false;
            잠그기(true);
            새로읽기단추.Content = 직원문구.불러오는중;
            // Hides any earlier failure notice before the new attempt.
            조용한알림숨기기();
            가운데알림(직원문구.불러오는중);

            try
            {
                var 결과 = await _세션.Api.GetStaffAsync();
                _답이왔나 = true;
                // The window closed while waiting, so nothing is drawn; the finally block still
                // runs.
                if (_창이닫혔다) return;

                // The order matters: a lost login is handled before offline and error results.
                if (결과.NeedLogin) { 로그인화면으로보내기(); return; }
                if (결과.Offline)
                {
                    못불러왔다(직원문구.서버에못닿음);
                    return;
                }
                if (!결과.Ok)
                {
                    못불러왔다(결과.Message);
                    return;
                }

                // A null Value is treated as an empty list, so 그리기 shows the 비었다 text.
                _전체 = 결과.Value ?? new List<Staff>();
                _못불러온까닭 = null;
                그리기();
            }
            finally
            {
                // Runs on every exit path, including the early returns above.
                _도는중 = false;
                잠그기(false);
                새로읽기단추.Content = "새로 읽기";
            }
        }

        /// <summary>
        /// Sets the reason before drawing, so 그리기 shows it in the centre notice instead of claiming
        /// the list is empty; the quiet notice shows it as well.
        /// </summary>
        private void 못불러왔다(string 문구)
        {
            // 직전 목록은 남기지 않는다.
            _전체 = new List<Staff>();
            _못불러온까닭 = 문구;
            조용한알림(문구);
            그리기();
        }

        // 가는 일과 그리는 일을 가른다 — 서버에 더 가지 않고 그리기만 한다.
        private void 그리기()
        {
            // Falls back to 0 when there is no session or no Me; 직원줄 treats 0 as "no row is mine".
            var 내번호 = _세션 != null && _세션.Me != null ? _세션.Me.Id : 0;
            var 줄들 = new List<직원줄>(_전체.Count);
            foreach (var 직원 in _전체) 줄들.Add(new 직원줄(직원, 내번호));

            표.ItemsSource = 줄들;
            셈줄쓰기(줄들.Count);

            // The warning appears only after a successful load; whether it shows is decided by
            // 직원PC문구 from the full list.
            bool 경고 = _못불러온까닭 == null && 직원PC문구.아무도못건다보일까(_전체);
            if (경고)
                PC경고글.Text = "등록된 직원 PC 가 없어 아무도 원격 접속을 걸 수 없습니다. 「PC」 칸에서 등록해 주세요.";
            else
                PC경고글.Text = "";
            PC경고띠.Visibility = 경고 ? Visibility.Visible : Visibility.Collapsed;

            // Decision order: any rows hide the notice; otherwise it shows loading, then a failure
            // reason, then the empty text. For example, after an offline load the list is empty
            // and the reason is set, so the centre shows 서버에못닿음.
            if (줄들.Count > 0)
            {
                가운데알림(null);
                return;
            }
            // 아직 답이 오기 전엔 "직원이 한 명도 없습니다" 가 거짓말 — 물어보는 중이다.
            if (_도는중 && !_답이왔나) { 가운데알림(직원문구.불러오는중); return; }
            // 못 불러온 것을 빈 목록으로 말하지 않는다.
            if (_못불러온까닭 != null) { 가운데알림(_못불러온까닭); return; }
            가운데알림(직원문구.비었다);
        }

        private void 셈줄쓰기(int 개수)
        {
            셈.Text = 직원문구.셈글(개수);
        }

        // ───── 각자 줄의 단추 ─────

        private void 직원추가누름(object sender, RoutedEventArgs e)
        {
            // Modal dialog; its flags are read only after ShowDialog returns.
            if (_세션 == null || _도는중) return;
            var 창 = new StaffAddWindow(_세션);
            창.Owner = Window.GetWindow(this);
            창.ShowDialog();
            if (창.NeedLogin) { 로그인화면으로보내기(); return; }
            // Reloads only when the dialog reports that the list changed.
            if (창.목록다시읽기필요) Reload();
        }

        private void PC누름(object sender, RoutedEventArgs e)
        {
            var 줄 = 누른줄(sender);
            if (줄 == null || _세션 == null || _도는중) return;
            // Hands over the original Staff object kept on the row.
            var 창 = new StaffPcWindow(_세션, 줄.원본);
            창.Owner = Window.GetWindow(this);
            창.ShowDialog();
            if (창.NeedLogin) { 로그인화면으로보내기(); return; }
            if (창.목록다시읽기필요) Reload();
        }

        private async void 초기화누름(object sender, RoutedEventArgs e)
        {
            var 줄 = 누른줄(sender);
            if (줄 == null || _세션 == null || _도는중) return;
            Window 창 = Window.GetWindow(this);

            // The user's own row gets a different warning, because resetting one's own password
            // also logs this program out.
            string 설명 = 줄.내줄인가 ? 직원문구.내초기화확인(줄.진짜이름) : 직원문구.초기화확인(줄.진짜이름);
            if (!Say.Ask(창, 설명)) return;

            // Marks the view busy; the finally block below unlocks it even if the call throws.
            줄작업시작(직원문구.초기화하는중);
            ApiResult<TempPasswordBody> 결과;
            try { 결과 = await _세션.Api.ResetStaffPasswordAsync(줄.Id); }
            finally { 줄작업끝(); }

            if (_창이닫혔다) return;
            if (결과.NeedLogin) { 로그인화면으로보내기(); return; }
            // On failure the list is reloaded so the rows match the server again.
            if (!결과.Ok) { Say.Tell(창, 결과.Message); Reload(); return; }

            // A null body or an empty password both lead to the "reset, but no password came"
            // message.
            string 임시 = 결과.Value != null ? 결과.Value.TempPassword : null;
            if (string.IsNullOrEmpty(임시))
                Say.Tell(창, 직원문구.초기화했는데비밀번호가안왔다);
            else
            {
                var 비밀번호창 = new TempPasswordWindow(창, 줄.진짜이름, 줄.아이디, 임시);
                비밀번호창.ShowDialog();
            }
            // Checked again because the window can close while the password dialog is open.
            if (_창이닫혔다) return;
            Reload();
        }

        private async void 중지누름(object sender, RoutedEventArgs e)
        {
            var 줄 = 누른줄(sender);
            if (줄 == null || _세션 == null || _도는중) return;
            // 화면에도 내 줄엔 이 단추를 두지 않지만, 만에 하나에 대비해 여기서도 막는다.
            if (줄.내줄인가) return;
            Window 창 = Window.GetWindow(this);

            // The direction comes from the row's current state: a disabled row is re-enabled, any
            // other row is disabled.
            bool 중지시킨다 = !줄.중지됨;
            string 설명 = 중지시킨다 ? 직원문구.중지확인(줄.진짜이름) : 직원문구.다시쓰기확인(줄.진짜이름);
            if (!Say.Ask(창, 설명)) return;

            줄작업시작(중지시킨다 ? 직원문구.중지하는중 : 직원문구.다시쓰게하는중);
            ApiResult<OkBody> 결과;
            try { 결과 = await _세션.Api.SetStaffDisabledAsync(줄.Id, 중지시킨다); }
            finally { 줄작업끝(); }

            if (_창이닫혔다) return;
            if (결과.NeedLogin) { 로그인화면으로보내기(); return; }
            // Reloads on success and on failure alike, so the row shows the server's state.
            if (!결과.Ok) Say.Tell(창, 결과.Message);
            Reload();
        }

        private async void 관리자누름(object sender, RoutedEventArgs e)
        {
            var 줄 = 누른줄(sender);
            if (줄 == null || _세션 == null || _도는중) return;
            if (줄.내줄인가) return;
            Window 창 = Window.GetWindow(this);

            // Toggles: an admin row is demoted, any other row is promoted.
            bool 주기로 = !줄.관리자인가;
            string 설명 = 주기로 ? 직원문구.관리자지정확인(줄.진짜이름) : 직원문구.관리자해제확인(줄.진짜이름);
            if (!Say.Ask(창, 설명)) return;

            줄작업시작(주기로 ? 직원문구.관리자주는중 : 직원문구.관리자내리는중);
            ApiResult<Staff> 결과;
            try { 결과 = await _세션.Api.SetStaffAdminAsync(줄.Id, 주기로); }
            finally { 줄작업끝(); }

            if (_창이닫혔다) return;
            if (결과.NeedLogin) { 로그인화면으로보내기(); return; }
            if (!결과.Ok) Say.Tell(창, 결과.Message);
            Reload();
        }

        // 고른 값이 곧 답이다 — 고르기 창으로 넘기지 않는다.
        private void 한도누름(object sender, RoutedEventArgs e)
        {
            var 줄 = 누른줄(sender);
            // Only rows that are not admin and have a known customer count can change their limit,
            // the same test as 한도바꿀수있나.
            if (줄 == null || _세션 == null || _도는중 || !줄.한도바꿀수있나) return;

            var 칸 = sender as FrameworkElement;
            var 메뉴 = new ContextMenu();
            // One item per choice in 고를값, null included; the item equal to the row's current limit
            // is shown checked.
            foreach (int? 값 in 거래처한도문구.고를값)
            {
                var 항목 = new MenuItem
                {
                    Header = 거래처한도문구.고를값글(값),
                    IsCheckable = false,
                    IsChecked = (값 == 줄.거래처한도),
                    Tag = 값,
                };
                // Copies the Id into a local so the lambda does not hold on to the row.
                int 줄id = 줄.Id;
                // Reads the choice back from Tag; a boxed null casts back to a null int?.
                항목.Click += (s2, e2) => 한도바꾸기(줄id, (int?)((MenuItem)s2).Tag);
                메뉴.Items.Add(항목);
            }
            // The menu is attached to the clicked element and opened directly below it.
            if (칸 != null) 칸.ContextMenu = 메뉴;
            메뉴.PlacementTarget = sender as UIElement;
            메뉴.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            메뉴.IsOpen = true;
        }

        private async void 한도바꾸기(int 직원번호, int? 한도)
        {
            // Checked again because the menu click arrives later, when another action may already
            // be running.
            if (_세션 == null || _도는중) return;
            Window 창 = Window.GetWindow(this);

            줄작업시작(직원문구.한도바꾸는중);
            ApiResult<Staff> 결과;
            try { 결과 = await _세션.Api.SetCustomerLimitAsync(직원번호, 한도); }
            finally { 줄작업끝(); }

            if (_창이닫혔다) return;
            if (결과.NeedLogin) { 로그인화면으로보내기(); return; }
            if (!결과.Ok) Say.Tell(창, 결과.Message);
            Reload();
        }

        private async void 삭제누름(object sender, RoutedEventArgs e)
        {
            var 줄 = 누른줄(sender);
            if (줄 == null || _세션 == null || _도는중) return;
            if (줄.내줄인가) return;
            Window 창 = Window.GetWindow(this);

            // 지워질 기록의 수를 먼저 세어 확인 글에 넣는다.
            줄작업시작(직원문구.세는중);
            ApiResult<StaffCounts> 센결과;
            // The first of two awaited calls; each one is bracketed by its own busy start and end.
            try { 센결과 = await _세션.Api.GetStaffCountsAsync(줄.Id); }
            finally { 줄작업끝(); }

            if (_창이닫혔다) return;
            if (센결과.NeedLogin) { 로그인화면으로보내기(); return; }
            if (!센결과.Ok) { Say.Tell(창, 센결과.Message); Reload(); return; }

            // The counts from the server go into the confirmation text, so the user sees what the
            // delete will affect.
            string 설명 = 직원문구.삭제확인(줄.진짜이름, 줄.아이디, 줄.중지됨,
                센결과.Value.PcCount, 센결과.Value.LogCount, 센결과.Value.CustomerCount);
            if (!Say.Ask(창, 설명)) return;

            줄작업시작(직원문구.삭제하는중);
            ApiResult<OkBody> 결과;
            try { 결과 = await _세션.Api.DeleteStaffAsync(줄.Id); }
            finally { 줄작업끝(); }

            if (_창이닫혔다) return;
            if (결과.NeedLogin) { 로그인화면으로보내기(); return; }
            if (!결과.Ok) Say.Tell(창, 결과.Message);
            Reload();
        }

        private void 새로읽기누름(object sender, RoutedEventArgs e)
        {
            Reload();
        }

        // 누른 단추가 놓인 줄.
        private static 직원줄 누른줄(object sender)
        {
            var 칸 = sender as FrameworkElement;
            // Returns the row object bound to the clicked element, or null when the sender is not
            // an element or is bound to something else.
            return 칸 != null ? 칸.DataContext as 직원줄 : null;
        }

        // 로그인이 풀렸으면 갈 곳은 한 곳뿐이다 — 다시 로그인.
        private void 로그인화면으로보내기()
        {
            Say.Tell(Window.GetWindow(this), "다시 로그인해 주세요.");
            // Copies the event to a local before the null check, so a handler removed in between
            // cannot cause a null call.
            var 알림 = 다시로그인;
            if (알림 != null) 알림(this, EventArgs.Empty);
        }

        private void 줄작업시작(string 무엇하는중)
        {
            // Uses the same flag as Reload, so refreshes and other row actions are refused until
            // 줄작업끝.
            _도는중 = true;
            잠그기(true);
            // 무엇을 하는 중인지 말한다 — 그동안 굳어진 목록으로 보이지 않게.
            셈.Text = 무엇하는중;
            // Shows the wait cursor across the whole application; 줄작업끝 clears it.
            Mouse.OverrideCursor = Cursors.Wait;
        }

        private void 줄작업끝()
        {
            Mouse.OverrideCursor = null;
            _도는중 = false;
            잠그기(false);
            // Replaces the progress text with the count from _전체, which is still the list from
            // before the action.
            셈줄쓰기(_전체.Count);
        }

        /// <summary>
        /// Only the refresh and add buttons are disabled; row buttons stay enabled and rely on the
        /// _도는중 checks in their handlers.
        /// </summary>
        private void 잠그기(bool 잠글까)
        {
            새로읽기단추.IsEnabled = !잠글까;
            직원추가단추.IsEnabled = !잠글까;
        }

        // 가운데 알림칸 — 목록 대신 보이는 안내. 글이 없으면 숨는다.
        private void 가운데알림(string 글)
        {
            // Null or empty text hides the notice instead of showing a blank box.
            if (string.IsNullOrEmpty(글))
            {
                가운데알림칸.Text = "";
                가운데알림칸.Visibility = Visibility.Collapsed;
                return;
            }
            가운데알림칸.Text = 글;
            가운데알림칸.Visibility = Visibility.Visible;
        }

        // 조용한 알림칸 — 불러오기 알림.
        private void 조용한알림(string 글)
        {
            // A null message becomes empty text, but the notice stays visible.
            조용한알림칸.Text = 글 ?? "";
            조용한알림칸.Visibility = Visibility.Visible;
        }

        private void 조용한알림숨기기()
        {
            조용한알림칸.Text = "";
            조용한알림칸.Visibility = Visibility.Collapsed;
        }
    }

    // 직원 목록 화면의 글귀.
    public static class 직원문구
    {
        public const string 화면설명 = "직원 넣기 · 비밀번호 초기화 · 중지 · 삭제 (관리자 화면)";
        public const string 화면설명자세히 =
            "「PC」 칸에서 직원이 원격 접속을 거는 PC 를, 「거래처」 칸에서 직원이 등록할 수 있는 거래처 수를 정합니다.";

        // ---- 읽기 ----
        public const string 불러오는중 = "불러오는 중…";
        public const string 초기화하는중 = "비밀번호를 초기화하는 중…";
        public const string 중지하는중 = "중지하는 중…";
        public const string 다시쓰게하는중 = "다시 쓰게 하는 중…";
        public const string 관리자주는중 = "관리자 권한을 주는 중…";
        public const string 관리자내리는중 = "관리자 권한을 내리는 중…";
        public const string 세는중 = "기록을 세는 중…";
        public const string 한도바꾸는중 = "등록 한도를 바꾸는 중…";
        public const string 삭제하는중 = "삭제하는 중…";

        public const string 비었다 = "직원이 한 명도 없습니다. 「+ 직원 추가」로 넣어 주세요.";

        public const string 서버에못닿음 =
            "서버에 연결할 수 없어 직원 목록을 볼 수 없습니다. 인터넷 연결을 확인한 뒤 「새로 읽기」를 눌러 주세요.";

        public const string 추가안내 = "새 직원을 넣습니다. 임시 비밀번호는 넣은 뒤 한 번만 보여 드립니다.";
        public const string 아이디안내 = "영문·숫자 3~30자 · 나중에 바꿀 수 없습니다";

        public const string 관리자설명 = "직원 관리를 맡깁니다 — 필요한 분에게만";
        public const string 관리자설명자세히 = "관리자는 직원을 넣고, 비밀번호를 초기화하고, 중지·삭제할 수 있습니다.";

        public const string 추가했는데비밀번호가안왔다 =
            "직원은 넣었습니다. 다만 임시 비밀번호가 함께 오지 않았습니다. 목록에서 그분의 「비밀번호 초기화」를 눌러 새 임시 비밀번호를 받아 주세요.";
        public const string 초기화했는데비밀번호가안왔다 =
            "비밀번호를 초기화했습니다. 다만 새 임시 비밀번호가 오지 않았습니다. 「비밀번호 초기화」를 한 번 더 눌러 주세요.";

        /// <summary>
        /// For example, 셈글(3) gives "모두 3명".
        /// </summary>
        public static string 셈글(int 개수) { return "모두 " + 개수 + "명"; }

        public static string 권한글(bool 관리자인가) { return 관리자인가 ? "관리자" : "직원"; }

        /// <summary>
        /// Disabled takes precedence: a disabled account that also has a temporary password reads
        /// "중지됨".
        /// </summary>
        public static string 상태글(bool 중지됨, bool 임시비밀번호인가)
        {
            if (중지됨) return "중지됨";
            if (임시비밀번호인가) return "임시 비밀번호";
            return "쓰는 중";
        }

        /// <summary>
        /// Uses the same precedence as 상태글 but returns the short kind word.
        /// </summary>
        public static string 상태종류(bool 중지됨, bool 임시비밀번호인가)
        {
            if (중지됨) return "중지";
            if (임시비밀번호인가) return "임시";
            return "씀";
        }

        public static string 초기화확인(string 이름)
        {
            return 사람(이름) + " 님의 비밀번호를 초기화합니다. 지금 쓰던 비밀번호는 못 쓰게 되고, 그분이 로그인해 있으면 바로 끊깁니다. 새 임시 비밀번호를 알려 주셔야 합니다. 할까요?";
        }

        public static string 내초기화확인(string 이름)
        {
            return "내 계정(" + 사람(이름) + ") 의 비밀번호를 초기화합니다. 지금 쓰는 비밀번호는 못 쓰게 되고, 이 프로그램에서도 바로 로그아웃됩니다. 새 임시 비밀번호로 다시 로그인하셔야 합니다. 할까요?";
        }

        public static string 중지확인(string 이름)
        {
            return 사람(이름) + " 님을 중지합니다. 그분은 로그인할 수 없게 됩니다. 접속 기록은 그대로 남습니다. 할까요?";
        }

        public static string 다시쓰기확인(string 이름)
        {
            return 사람(이름) + " 님을 다시 쓰게 합니다. 그분은 쓰던 비밀번호로 다시 로그인할 수 있습니다. 할까요?";
        }

        public static string 관리자지정확인(string 이름)
        {
            return 사람(이름) + " 님에게 관리자 권한을 줍니다. 그분도 직원을 넣고, 비밀번호를 초기화하고, 중지·삭제할 수 있게 됩니다. 할까요?";
        }

        public static string 관리자해제확인(string 이름)
        {
            return 사람(이름) + " 님의 관리자 권한을 내립니다. 그분은 직원 관리를 할 수 없게 됩니다. 고객 접속과 접속 기록은 그대로 쓸 수 있습니다. 할까요?";
        }

        /// <summary>
        /// Builds multi-line text in which each bullet appears only when it applies. For example,
        /// with an active account, id "kim", 2 PCs, 0 logs and 1 customer, it adds the login line,
        /// the PC line and the customer line, skips the log line, and ends with the advice to use
        /// 중지 and then "삭제할까요?".
        /// </summary>
        public static string 삭제확인(string 이름, string 아이디, bool 중지됨, int PC수, int 기록수, int 거래처수 = 0)
        {
            // An id that is null or only whitespace is left out, parentheses included.
            string 아이디글 = (아이디 ?? "").Trim();
            string 문구 = 사람(이름) + (아이디글.Length == 0 ? "" : " (" + 아이디글 + ")") + " 님을 직원 목록에서 삭제합니다.";
            if (!중지됨) 문구 += "\n· 그분은 바로 로그인할 수 없게 됩니다.";
            if (PC수 > 0) 문구 += "\n· 등록된 PC " + PC수 + "대도 함께 빠집니다.";
            // 담당이 비는 줄을 숨기지 않는다 — 빠진 뒤에 「누가 맡았지?」 가 되지 않게.
            if (거래처수 > 0) 문구 += "\n· 담당 거래처 " + 거래처수 + "곳은 「담당 없음」(관리자만 봄)이 됩니다. 다른 분께 넘기려면 고객 목록에서 담당을 바꿔 주세요.";
            if (기록수 > 0) 문구 += "\n· 접속 기록 " + 기록수 + "건은 지워지지 않고 그대로 남습니다.";
            문구 += 중지됨 ? "\n· 삭제한 직원은 되살릴 수 없습니다." : "\n· 삭제한 직원은 되살릴 수 없습니다. 잠시 막으려면 「중지」를 쓰세요.";
            return 문구 + "\n삭제할까요?";
        }

        private static string 사람(string 이름)
        {
            // Trims the name and falls back to "이름 없는 직원" when nothing remains.
            string 보인이름 = (이름 ?? "").Trim();
            return 보인이름.Length == 0 ? "이름 없는 직원" : 보인이름;
        }
    }

    // 직원 목록에 놓이는 한 줄.
    //
    // 이름은 두 갈래다 — 보일 글에는 「(나)」가 붙은 것을,
    // 진짜이름에는 손대지 않은 이름을 둔다.
    public class 직원줄
    {
        /// <summary>
        /// Kept so the PC window can receive the unchanged Staff object.
        /// </summary>
        public Staff 원본 { get; private set; }
        public int Id { get; private set; }

        public string 이름 { get; private set; }
        public string 진짜이름 { get; private set; }
        public string 이름전체 { get; private set; }

        public string 아이디 { get; private set; }
        public string 아이디전체 { get; private set; }

        public string 권한 { get; private set; }
        public string 상태 { get; private set; }
        public string 상태종류 { get; private set; }

        public bool 내줄인가 { get; private set; }
        public bool 관리자인가 { get; private set; }
        public bool 중지됨 { get; private set; }

        public string 관리자단추글 { get; private set; }
        public string 중지단추글 { get; private set; }
        public string PC글 { get; private set; }

        public string 거래처글 { get; private set; }
        public int? 거래처한도 { get; private set; }
        public bool 한도바꿀수있나 { get; private set; }

        public Visibility 관리자단추보이기 { get; private set; }
        public Visibility 중지단추보이기 { get; private set; }
        public Visibility 삭제단추보이기 { get; private set; }

        public 직원줄(Staff 직원, int 내번호)
        {
            // A null Staff becomes an empty one, so the row still builds.
            if (직원 == null) 직원 = new Staff();
            원본 = 직원;
            Id = 직원.Id;
            진짜이름 = 직원.Name ?? "";
            아이디 = 직원.LoginId ?? "";
            관리자인가 = 직원.IsAdmin;
            중지됨 = 직원.Disabled;
            // 0 never counts as a match, so when there is no known user no row is marked as the
            // user's own.
            내줄인가 = (내번호 != 0 && 직원.Id == 내번호);

            // 내 줄은 「(나)」를 덧붙인다.
            이름 = 내줄인가 ? 진짜이름 + " (나)" : 진짜이름;
            권한 = 직원문구.권한글(관리자인가);
            상태 = 직원문구.상태글(중지됨, 직원.MustChangePw);
            상태종류 = 직원문구.상태종류(중지됨, 직원.MustChangePw);

            관리자단추글 = 관리자인가 ? "관리자 해제" : "관리자 지정";
            중지단추글 = 중지됨 ? "다시 쓰기" : "중지";
            PC글 = 직원PC문구.PC칸글(직원.PcCount);
            거래처글 = 거래처한도문구.칸글(직원.CustomerCount, 직원.CustomerLimit, 관리자인가);
            거래처한도 = 직원.CustomerLimit;
            // Admins cannot have a limit changed, and neither can rows whose customer count is
            // null.
            한도바꿀수있나 = !관리자인가 && 직원.CustomerCount.HasValue;

            // 자기 줄에는 관리자·중지·삭제 단추를 두지 않는다.
            관리자단추보이기 = 내줄인가 ? Visibility.Collapsed : Visibility.Visible;
            중지단추보이기 = 내줄인가 ? Visibility.Collapsed : Visibility.Visible;
            삭제단추보이기 = 내줄인가 ? Visibility.Collapsed : Visibility.Visible;

            // Null rather than an empty string when the value is empty.
            이름전체 = 이름.Length == 0 ? null : 이름;
            아이디전체 = 아이디.Length == 0 ? null : 아이디;
        }
    }
}
