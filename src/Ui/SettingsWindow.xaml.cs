using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SupportConsole.Core;

namespace SupportConsole.Ui
{
    // 설정 창. 서버 주소를 바꾸거나, RustDesk 프로그램의 위치를 바꾼다.
    // 로그인한 뒤에 열면 회사 전체의 바탕화면 아이콘 설정도 보여 주고, 관리자는 그것을 바꿀 수 있다.
    // 저장하면 settings.json에 그대로 쓴다(Save()의 돌려주는 글).
    public partial class SettingsWindow : Window
    {
        private readonly SupportConsole.Core.Settings _설정;
        private readonly string _처음주소;   // 저장할 때 「바뀌었나」를 보려고 처음 값을 기억한다
        private readonly Session _세션;
        private bool _회사설정읽음;     // 읽지 못했으면 저장해도 아이콘 설정은 건드리지 않는다
        private bool _처음켬;          // 처음 값(바뀌었나 보려고)
        private string _처음이름;
        private bool _저장중;
        private bool _닫혔다;   // 창이 닫힌 뒤에 끝난 비동기 작업이 창을 건드리지 않게

        protected override void OnClosed(EventArgs e)
        {
            _닫혔다 = true;
            base.OnClosed(e);
        }

        // 저장하면서 주소가 바뀌었으면 true — 호출한 쪽이 세션을 끊고 다시 로그인하게 한다.
        public bool 서버주소가바뀌었다 { get; private set; }

        public SettingsWindow(SupportConsole.Core.Settings 설정, Session 세션 = null)
        {
            InitializeComponent();
            Title = AppInfo.WindowTitle("설정");
            _설정 = 설정;
            _세션 = 세션;
            _처음주소 = (설정.ServerUrl ?? "").Trim();
            서버주소칸.Text = _처음주소;
            위치칸.Text = 설정.RustDeskPath ?? "";
            // 아이콘 설정: 바뀌면 서버에 쓰인다(회사에 하나), 이름은 켜야 쓰인다
            아이콘상자.Content = "직원이 접속하면 고객 바탕화면에 아이콘 만들기";
            아이콘상자설명.설명 = "고객 PC 바탕화면에 아이콘을 만듭니다. 고객이 다음에 그것만 누르면 원격지원을 받을 수 있습니다. 이미 있으면 만들지 않고, 깨끗이 지우면 같이 지웁니다. 이름을 바꾸면 새로 만드는 아이콘부터 바뀝니다. 회사 전체에 하나뿐인 설정입니다.";
            아이콘이름글.Text = "아이콘 이름";
            형편쓰기(세션 == null ? "로그인한 뒤에 바꿀 수 있습니다." : "불러오는 중…");
            창자리.화면안에두기(this);
        }

        // 로그인해서 연 설정 창이면 회사 설정도 채운다(로그인 화면에서 여는 설정은 세션이 없다).
        // 창이 뜬 뒤(Loaded)에 읽기 시작한다.
        private void 창이뜨면(object sender, RoutedEventArgs e)
        {
            커서두기(서버주소칸);
            // Without a session, such as when opened from the login screen, the company part stays
            // unread and save never touches it.
            if (_세션 != null) _ = 회사설정읽기();
        }

        private async Task 회사설정읽기()
        {
            ApiResult<CompanySettings> 결과;
            try { 결과 = await _세션.Api.GetCompanySettingsAsync(); }
            catch (Exception) { 결과 = null; }   // 어떤 예외도 — 설정 창에 찢김이 번지지 않게
            // The request outlives the window. Once closed, the result is dropped instead of
            // touching controls.
            if (_닫혔다) return;    // 읽는 동안 창이 닫혔으면 아무것도 하지 않는다
            if (결과 == null || !결과.Ok || 결과.Value == null)
            {
                형편쓰기("서버에서 읽지 못했습니다. 잠시 뒤 다시 열어 주세요.");
                return;        // 읽지 못했으면 저장해도 건드리지 않는다 — 가짜 값으로 덮지 않음
            }
            // A blank name from the server is shown as the default name. If the admin leaves it
            // unchanged, the default counts as the loaded value for comparison.
            _처음켬 = 결과.Value.DesktopShortcut;
            _처음이름 = string.IsNullOrWhiteSpace(결과.Value.DesktopShortcutName)
                ? "solrilio 원격지원" : 결과.Value.DesktopShortcutName;
            아이콘이름칸.Text = _처음이름;
            아이콘상자.IsChecked = _처음켬;
            _회사설정읽음 = true;
            이름줄보이기();
            bool 관리자 = _세션.Me != null && _세션.Me.IsAdmin;
            // Non-admins see the loaded values but cannot change them. Save also rechecks admin
            // rights separately.
            아이콘상자.IsEnabled = 아이콘이름칸.IsEnabled = 아이콘이름기본값단추.IsEnabled = 관리자;
            형편쓰기(관리자 ? null : "관리자만 바꿀 수 있습니다.");
        }

        private void 아이콘상자바뀜(object sender, RoutedEventArgs e) => 이름줄보이기();

        // 아이콘을 만드는 동안만 이름 칸을 보여 준다(끄면 이름도 의미가 없다)
        private void 이름줄보이기()
        {
            // The name row appears only after a successful read and while the box is ticked.
            아이콘이름줄.Visibility = _회사설정읽음 && 아이콘상자.IsChecked == true
                ? Visibility.Visible : Visibility.Collapsed;
        }

        private void 아이콘이름기본값누름(object sender, RoutedEventArgs e)
        {
            문구숨기기();
            아이콘이름칸.Text = "solrilio 원격지원";
            커서두기(아이콘이름칸);
        }

        private void 형편쓰기(string 글)
        {
            아이콘형편.Text = 글 ?? "";
            아이콘형편.Visibility = string.IsNullOrEmpty(글) ? Visibility.Collapsed : Visibility.Visible;
        }

        private void 기본값누름(object sender, RoutedEventArgs e)
        {
            문구숨기기();
            서버주소칸.Text = Settings.DefaultServerUrl;
            커서두기(서버주소칸);
        }

        private void 찾아보기누름(object sender, RoutedEventArgs e)
        {
            string 고른파일 = RustDesk고르기.고르기(this);
            if (고른파일 == null) return;                       // 아무 것도 안 고름
            // Such a file is refused before it reaches the path box, so it cannot be saved.
            if (RustDesk.망가진긴이름인가(고른파일))
            {
                알리기("이름 끝에 (1) 이 붙은 파일은 쓸 수 없습니다 — 처음 받은 파일을 고르거나 안내 페이지에서 다시 받아 주세요.");
                return;
            }
            문구숨기기();
            위치칸.Text = 고른파일;
        }

        private async void 저장누름(object sender, RoutedEventArgs e)
        {
            if (_저장중) return;   // 연타로 저장 두 번 겹치지 않게(같은 patch가 서버에 두 번 간다)
            string 주소 = (서버주소칸.Text ?? "").Trim();
            string 오류 = 설정검사.서버주소확인(주소);
            if (오류 != null)
            {
                알리기(오류);
                커서두기(서버주소칸);
                return;
            }
            // Compared against the trimmed address captured at open. Whitespace-only edits
            // therefore do not count as a change.
            bool 주소가바뀌나 = 주소 != _처음주소;   // 저장한 뒤 호출한 쪽에 알린다
            // 회사 설정(서버 저장)을 settings.json 저장보다 앞에 한다.
            // 서버가 거부했는데 settings.json만 새 주소로 바뀌면, 다시 열었을 때 거부된 아이콘 설정을
            // 저장된 것처럼 보이게 된다.
            bool 켬 = 아이콘상자.IsChecked == true;
            string 이름 = (아이콘이름칸.Text ?? "").Trim();
            // The company setting is sent only when it was read successfully, the user is an
            // admin, and the checkbox or name actually differs from what was loaded. Otherwise
            // nothing goes to the server.
            if (_회사설정읽음 && _세션 != null && _세션.Me != null && _세션.Me.IsAdmin
                && 회사설정판단.바꿨나(_처음켬, _처음이름, 켬, 이름))
            {
                _저장중 = true;   // 저장 버튼·취소를 잠근다
                저장단추.IsEnabled = 취소단추.IsEnabled = false;
                문구숨기기();
                ApiResult<CompanySettings> 회사;
                // The name is sent only while the shortcut is on. Turning it off sends null, so a
                // half-edited name is never stored.
                try { 회사 = await _세션.Api.SaveCompanySettingsAsync(켬, 켬 ? 이름 : null); }
                finally
                {
                    // Unlocking runs in finally, so the buttons come back even when the request
                    // throws.
                    _저장중 = false;
                    저장단추.IsEnabled = 취소단추.IsEnabled = true;
                }
                if (_닫혔다) return;    // 저장하는 동안 창이 닫혔으면 더 하지 않는다
                // On refusal, settings.json is left as it was. The window stays open so the user
                // can correct the values and save again.
                if (!회사.Ok) { 알리기(회사.Message); return; }   // 설정은 그대로 둔다 — 고치고 다시 저장
                // After a successful save, the loaded values are moved up to the new state. A
                // second save in the same window then compares against what the server now holds.
                _처음켬 = 켬;
                if (켬) _처음이름 = 이름;   // 끌 때는 이름이 의미 없다 — 처음값을 건드리지 않는다(쓰이지도 않았고, 다시 켜면 그 이름으로 보임)
            }
            // settings.json is written only after the company setting succeeded or was skipped.
            // The order keeps the local file from getting ahead of a refused server change.
            _설정.ServerUrl = 주소;
            _설정.RustDeskPath = (위치칸.Text ?? "").Trim();
            string 저장오류 = _설정.Save();
            if (저장오류 != null)
            {
                // 실패해도 창을 닫지 않는다 — 고쳐서 다시 저장할 수 있게
                // (닫으면 「설정이 저장되었습니다」만 남고 조용히 안 남아 있던 일이 있었다)
                알리기(저장오류);
                return;
            }
            // This is set only after a successful file save, so a failed save never tells the
            // caller to drop the session.
            서버주소가바뀌었다 = 주소가바뀌나;
            DialogResult = true;
        }

        private static void 커서두기(TextBox 칸)
        {
            칸.Focus();
            칸.CaretIndex = (칸.Text ?? "").Length;
        }

        private void 알리기(string 글)
        {
            문구.Text = 글;
            문구.Visibility = Visibility.Visible;
        }

        private void 문구숨기기()
        {
            문구.Text = "";
            문구.Visibility = Visibility.Collapsed;
        }
    }

    // 설정 창의 서버 주소 검사.
    // 비었거나 http:// · https:// 로 시작하지 않는 주소는 저장하지 않는다 — 서버에 닿지 못하는 주소가
    // 파일에 남으면 로그인 창이 늘 실패한다.
    public static class 설정검사
    {
        public const string 주소를바꿨다 = "서버 주소를 바꿨습니다. 다시 로그인해 주세요.";   // 설정 창과 로그인 창의 「방금 바꿨다」 배지

        // 틀리면 화면에 띄울 글, 괜찮으면 null
        public static string 서버주소확인(string 주소)
        {
            string 주소값 = (주소 ?? "").Trim();
            if (주소값.Length == 0)
                return "서버 주소를 넣어 주세요. 모르시면 「기본값으로」를 눌러 주세요.";
            if (!주소값.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && !주소값.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return "서버 주소는 http:// 또는 https:// 로 시작해야 합니다. 모르시면 「기본값으로」를 눌러 주세요.";
            return null;
        }
    }

    // 회사 설정(서버에 하나)을 저장 버튼이 서버에 보내야 하는지
    // — 바뀌지 않았으면 보내지 않는다
    public static class 회사설정판단
    {
        public static bool 바꿨나(bool 처음켬, string 처음이름, bool 지금켬, string 지금이름)
        {
            // Turning the box on or off always counts as a change. With it off, name edits are
            // ignored because the name is not sent.
            if (처음켬 != 지금켬) return true;
            // 꺼져 있으면 이름 칸이 보이지 않으므로 이름은 비교하지 않는다
            if (지금켬) return (지금이름 ?? "").Trim() != (처음이름 ?? "").Trim();
            return false;
        }
    }
}
