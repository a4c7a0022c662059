/*
 * Manages the PCs from which one staff member may start remote access. On load it fetches that
 * staff member's list through the session API and binds each item wrapped as a display row. A
 * single input area adds a new PC, or edits the row picked with its edit button. Save and delete
 * share one lock that disables the controls and shows a wait cursor; after every await the handler
 * stops if the window has closed, and a login-needed result closes the window. After a successful
 * change the list is fetched again rather than patched locally, and static helpers validate input,
 * hold the user-facing text and build the staff list's PC column.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using SupportConsole.Core;

namespace SupportConsole.Ui
{
    /// <summary>
    /// 한 직원이 원격 접속을 걸 수 있는 PC 번호를 손보는 창.
    /// 목록을 보여 주고, 추가·고치기·빼기를 한다.
    /// </summary>
    public partial class StaffPcWindow : Window
    {
        readonly Session _세션;
        readonly Staff _직원;
        /// <summary>
        /// Set only by 수정누름 and cleared only by 입력비우기; while set, its Id is the target of the next
        /// save.
        /// </summary>
        StaffPc _고치는PC; // null 이면 새로 추가
        /// <summary>
        /// Re-entry guard written by 잠그기: save, edit and delete handlers return at once while a
        /// request is in flight.
        /// </summary>
        bool _도는중;
        /// <summary>
        /// Set when the window closes so async continuations can stop after their await instead of
        /// touching the closed window.
        /// </summary>
        bool _닫혔다;

        /// <summary>
        /// Lets the caller tell, after the window closes, whether it closed because a server call
        /// asked for a new login.
        /// </summary>
        public bool NeedLogin { get; private set; }

        /// <summary>창 안에서 저장/빼기를 한 번이라도 시도했다 — 부른 쪽이
        /// 자기 목록의 «PC» 칸을 다시 읽을지 판단하는 신호.</summary>
        public bool 목록다시읽기필요 { get; private set; }

        public StaffPcWindow(Session 세션, Staff 직원)
        {
            InitializeComponent();
            _세션 = 세션;
            // A null staff becomes an empty Staff so later Name and Id reads do not throw.
            _직원 = 직원 ?? new Staff();
            Title = AppInfo.WindowTitle("직원 PC");

            제목글.Text = 직원PC문구.제목(_직원.Name);
            설명표시.붙이기(안내문구, 직원PC문구.안내, 직원PC문구.안내자세히);
            번호안내.Text = 직원PC문구.번호안내;
            // Runs once here so the preview matches the box's starting text before any TextChanged
            // event.
            번호미리보기갱신();
        }

        // ------------------------------------------------------------ 뜨고 닫히고

        void 창이뜨면(object sender, RoutedEventArgs e)
        {
            창자리.화면안에두기(this);
            목록읽기();
        }

        void 창이닫히면(object sender, System.EventArgs e)
        {
            _닫혔다 = true;
            // Clears the wait cursor here because the handlers' finally blocks skip unlocking once
            // the window is closed.
            Mouse.OverrideCursor = null;
        }

        // ------------------------------------------------------------ 가져오기

        async void 목록읽기()
        {
            목록알림.Text = 직원PC문구.불러오는중;
            var r = await _세션.Api.GetStaffPcsAsync(_직원.Id);
            // The window may have closed while the request ran; nothing on it is touched then.
            if (_닫혔다) return;
            if (r.NeedLogin) { 로그인이필요하다(); return; }
            if (!r.Ok)
            {
                목록.ItemsSource = null;
                목록알림.Text = r.Message;
                return;
            }
            var 붙인줄 = new List<직원PC줄>();
            // A null Value counts as an empty list, so a successful reply with no data shows the
            // empty message.
            foreach (var pc in r.Value ?? new List<StaffPc>())
                붙인줄.Add(new 직원PC줄(pc));
            목록.ItemsSource = 붙인줄;
            목록알림.Text = 붙인줄.Count == 0 ? 직원PC문구.비었다 : "";
        }

        // ------------------------------------------------------------ 입력칸

        void 번호칸글자바뀜(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            번호미리보기갱신();
        }

        void 번호미리보기갱신()
        {
            // Preview example: "123 456-789" keeps the digits "123456789", which Fmt.RustdeskId
            // then formats; with no digits the preview is blank.
            var 숫자만 = Fmt.Digits(번호칸.Text);
            번호미리보기.Text = 숫자만.Length == 0
                ? ""
                : Fmt.RustdeskId(숫자만) + " 로 저장됩니다";
        }

        // 손 떼면 모양을 잡는다.
        void 번호칸떠남(object sender, RoutedEventArgs e)
        {
            var 숫자만 = Fmt.Digits(번호칸.Text);
            // With no digits the typed text is left as is, so the validator can still report it on
            // save.
            if (숫자만.Length == 0) return;
            var 보기 = Fmt.RustdeskId(숫자만);
            // Rewrites the box only when formatting actually changes its text.
            if (번호칸.Text != 보기) 번호칸.Text = 보기;
        }

        void 메모칸떠남(object sender, RoutedEventArgs e)
        {
            var 다듬은 = (메모칸.Text ?? "").Trim();
            if (메모칸.Text != 다듬은) 메모칸.Text = 다듬은;
        }

        // ------------------------------------------------------------ 저장(추가/고치기)

        async void 저장누름(object sender, RoutedEventArgs e)
        {
            if (_도는중) return;
            // Validation runs on the raw box text; only the digits are sent below.
            var 문제 = 직원PC입력검사.Apply(번호칸.Text, 메모칸.Text);
            if (문제 != null) { 알리기(문제); return; }

            문구숨기기();
            잠그기(true);
            try
            {
                var 보낼것 = new StaffPcInput
                {
                    RustdeskId = Fmt.Digits(번호칸.Text),
                    Memo = (메모칸.Text ?? "").Trim(),
                };
                // Set before the call, so even a failed or interrupted save tells the caller to
                // reload its PC column.
                목록다시읽기필요 = true;
                // Adds when no row is being edited, otherwise edits that row's PC by its Id.
                var r = _고치는PC == null
                    ? await _세션.Api.AddStaffPcAsync(_직원.Id, 보낼것)
                    : await _세션.Api.EditStaffPcAsync(_직원.Id, _고치는PC.Id, 보낼것);
                if (_닫혔다) return;
                if (r.NeedLogin) { 로그인이필요하다(); return; }
                if (!r.Ok) { 알리기(r.Message); return; }

                입력비우기();
                // Fetches the list again from the server; this call is not awaited, so the lock is
                // released before the list arrives.
                목록읽기();
            }
            finally
            {
                // The finally also runs after the early returns above, so the lock is released on
                // failure too, unless the window is gone.
                if (!_닫혔다) 잠그기(false);
            }
        }

        // ------------------------------------------------------------ 고치기 버튼

        void 수정누름(object sender, RoutedEventArgs e)
        {
            var 줄 = 누른줄(sender);
            if (줄 == null || _도는중) return;

            // Keeps the row's original object so the save uses its server Id.
            _고치는PC = 줄.원본;
            번호칸.Text = 줄.번호;
            메모칸.Text = 줄.원본.Memo ?? "";
            입력제목.Text = 직원PC문구.고치는중제목(줄.번호);
            저장단추.Content = "고친 것 저장";
            고치기그만단추.Visibility = Visibility.Visible;
            문구숨기기();
            번호칸.Focus();
        }

        void 고치기그만누름(object sender, RoutedEventArgs e)
        {
            입력비우기();
        }

        void 입력비우기()
        {
            _고치는PC = null;
            번호칸.Text = "";
            메모칸.Text = "";
            입력제목.Text = "PC 추가";
            저장단추.Content = "추가";
            고치기그만단추.Visibility = Visibility.Collapsed;
            문구숨기기();
        }

        // ------------------------------------------------------------ 빼기 버튼

        async void 빼기누름(object sender, RoutedEventArgs e)
        {
            var 줄 = 누른줄(sender);
            if (줄 == null || _도는중) return;

            // The confirmation runs before locking; declining changes nothing.
            if (!Say.Ask(this, 직원PC문구.빼기확인(_직원.Name, 줄.원본.RustdeskId, 줄.원본.Memo)))
                return;

            잠그기(true);
            try
            {
                목록다시읽기필요 = true;
                var r = await _세션.Api.DeleteStaffPcAsync(_직원.Id, 줄.원본.Id);
                if (_닫혔다) return;
                if (r.NeedLogin) { 로그인이필요하다(); return; }
                if (!r.Ok) { 알리기(r.Message); return; }

                // If the deleted PC was the one being edited, the input is reset so a later save
                // cannot target a removed Id.
                if (_고치는PC != null && _고치는PC.Id == 줄.원본.Id) 입력비우기();
                목록읽기();
            }
            finally
            {
                if (!_닫혔다) 잠그기(false);
            }
        }

        static 직원PC줄 누른줄(object sender)
        {
            var 단추 = sender as FrameworkElement;
            // Buttons inside a list row inherit that row's object as their DataContext.
            return 단추 == null ? null : 단추.DataContext as 직원PC줄;
        }

        // ------------------------------------------------------------ 같은 일

        void 로그인이필요하다()
        {
            NeedLogin = true;
            Close();
        }

        void 잠그기(bool 잠글까)
        {
            _도는중 = 잠글까;
            저장단추.IsEnabled = !잠글까;
            고치기그만단추.IsEnabled = !잠글까;
            목록.IsEnabled = !잠글까;
            Mouse.OverrideCursor = 잠글까 ? Cursors.Wait : null;
        }

        void 알리기(string 글)
        {
            문구.Text = 글 ?? "";
            문구.Visibility = Visibility.Visible;
        }

        void 문구숨기기()
        {
            문구.Text = "";
            문구.Visibility = Visibility.Collapsed;
        }
    }

    // ======================================================================
    //   부품 — 입력 검사 / 문구 / 화면에 붙는 줄
    // ======================================================================

    /// <summary>
    /// 입력칸 검사 — 문제가 있으면 사람에게 보여 줄 한 줄짜리 이유를 돌려준다.
    /// RustDesk 번호는 `RustdeskIdCheck` 로 검사하고, 메모 길이만 여기서 따로 본다.
    /// </summary>
    public static class 직원PC입력검사
    {
        public const int 메모최대 = 60;

        /// <summary>문제면 사람에게 보여줄 한 줄, 맞으면 null.</summary>
        public static string Apply(string rustdeskId, string memo)
        {
            var 번호문제 = RustdeskIdCheck.문제(rustdeskId);
            if (번호문제 != null) return 번호문제;

            // Length is checked after trimming, matching the trimmed memo that is saved; 60
            // characters with surrounding spaces still passes.
            if ((memo ?? "").Trim().Length > 메모최대)
                return "메모가 너무 깁니다. " + 메모최대 + "자 안으로 줄여 주세요.";
            return null;
        }
    }

    /// <summary>«직원 PC» 창이 쓰는 말은 한 곳에 모은다.</summary>
    public static class 직원PC문구
    {
        public const string 안내 = "여기 등록한 PC 에서만 원격 접속을 걸 수 있습니다.";
        public const string 안내자세히 =
            "그 PC 의 RustDesk 창에 보이는 번호를 그대로 넣어 주세요.";
        public const string 번호안내 =
            "띄어쓰기나 하이픈이 섞여도 됩니다. 숫자만 저장합니다.";

        public const string 불러오는중 = "불러오는 중…";
        public const string 비었다 = "아직 등록된 PC 가 없습니다.";
        public const string 아무도못건다 =
            "등록된 직원 PC 가 없어 아무도 원격 접속을 걸 수 없습니다. 「PC」 칸에서 등록해 주세요.";

        /// <summary>목록·입력칸 위 제목 — 누구의 PC 인지 한눈에.</summary>
        public static string 제목(string 이름)
        {
            return "직원 PC — " + 사람(이름);
        }

        public static string 고치는중제목(string 번호)
        {
            return "PC 고치기 — " + 번호;
        }

        public static string 빼기확인(string 이름, string 번호, string 메모)
        {
            // The memo is shown in parentheses only when it is not blank.
            var 어딘지 = string.IsNullOrWhiteSpace(메모) ? "" : " (" + 메모.Trim() + ")";
            return 사람(이름) + " — " + Fmt.RustdeskId(번호) + 어딘지 +
                   "을 빼면 이 PC 에서는 더 이상 원격 접속을 걸 수 없습니다. 뺄까요?";
        }

        /// <summary>직원 목록의 «PC» 칸 — 대수를 모르면 「PC 보기」, 알면 대수.</summary>
        public static string PC칸글(int? 대수)
        {
            // A null count means the count is unknown, so the column offers to open the window
            // instead.
            return 대수 == null ? "PC 보기" : "PC " + 대수 + "대";
        }

        /// <summary>모든 직원의 PC 대수를 알고, 쓰는 직원 가운데 PC 가 있는 사람이
        /// 하나도 없을 때만 참 — 한 명이라도 대수를 모르면 알리지 않는다.</summary>
        public static bool 아무도못건다보일까(
            System.Collections.Generic.IEnumerable<Staff> 직원들)
        {
            // Example: A disabled with 2 PCs and B enabled with 0 gives true, because no enabled
            // staff has a PC; any null count or an empty list gives false, and null entries are
            // skipped.
            if (직원들 == null) return false;
            var 본직원있나 = false;
            foreach (var s in 직원들)
            {
                if (s == null) continue;
                if (s.PcCount == null) return false;
                본직원있나 = true;
                if (!s.Disabled && s.PcCount.Value > 0) return false;
            }
            return 본직원있나;
        }

        static string 사람(string 이름)
        {
            var 보인이름 = (이름 ?? "").Trim();
            // A blank name falls back to a fixed label so titles and prompts never read empty.
            return 보인이름.Length == 0 ? "이름 없는 직원" : 보인이름;
        }
    }

    /// <summary>직원 PC 한 줄이 화면에 직접 닿는 값.</summary>
    public class 직원PC줄
    {
        public StaffPc 원본 { get; private set; }
        public string 번호 { get; private set; }
        public string 메모 { get; private set; }
        public string 메모전체 { get; private set; }
        public string 등록한날 { get; private set; }

        public 직원PC줄(StaffPc pc)
        {
            // A null PC becomes an empty StaffPc so the fields below can still be read.
            if (pc == null) pc = new StaffPc();
            원본 = pc;
            번호 = Fmt.RustdeskId(pc.RustdeskId);
            메모 = pc.Memo ?? "";
            // Null rather than empty when there is no memo, so a binding to it gets no value.
            메모전체 = 메모.Length == 0 ? null : 메모;
            등록한날 = Fmt.KstDate(pc.CreatedAt);
        }
    }
}
