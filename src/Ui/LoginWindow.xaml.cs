/*
 * Runs the login dialog: the id and password are checked for emptiness, then sent through the
 * current ApiClient. A failure or missing staff data shows a message in the status text. On
 * success a Session is built from the client, settings and returned staff, and DialogResult true
 * closes the window so the caller can read Session. The settings button can replace the client
 * when the server address changes.
 */
using System.Windows;
using SupportConsole.Core;

namespace SupportConsole.Ui
{
    public partial class LoginWindow : Window
    {
        private readonly Settings _설정;
        /// <summary>
        /// Not readonly: replaced after a server-address change, so the next login uses the new
        /// address.
        /// </summary>
        private ApiClient _api;
        /// <summary>
        /// Set on close so a login that finishes after the window has gone touches nothing and sets
        /// no DialogResult.
        /// </summary>
        private bool _닫혔다;

        public Session Session { get; private set; }

        public LoginWindow(Settings 설정)
        {
            InitializeComponent();
            Title = AppInfo.WindowTitle("로그인");
            _설정 = 설정;
            _api = new ApiClient(설정.ServerUrl);
            서버주소보이기();
        }

        private void 서버주소보이기()
        {
            서버주소.Text = "서버 주소  " + _설정.ServerUrl;
        }

        private void 설정누름(object sender, RoutedEventArgs e)
        {
            var 창 = new SettingsWindow(_설정, null) { Owner = this };
            if (창.ShowDialog() != true) return;
            if (!창.서버주소가바뀌었다) return;        // 서버 주소가 그대로면 다시 만들 것 없음
            _api = new ApiClient(_설정.ServerUrl);
            서버주소보이기();
            문구숨기기();
            Say.Tell(this, "서버 주소를 바꿨습니다. 다시 로그인해 주세요.");
        }

        private void 창이뜨면(object sender, RoutedEventArgs e) => 아이디칸.Focus();

        protected override void OnClosed(System.EventArgs e)
        {
            _닫혔다 = true;
            base.OnClosed(e);
        }

        private async void 로그인누름(object sender, RoutedEventArgs e)
        {
            string 아이디 = 아이디칸.Text.Trim();
            if (아이디.Length == 0) { 알리기("아이디를 입력해 주세요."); 아이디칸.Focus(); return; }
            if (비밀번호칸.Password.Length == 0) { 알리기("비밀번호를 입력해 주세요."); 비밀번호칸.Focus(); return; }

            문구숨기기();
            잠그기(true);
            try
            {
                var 답 = await _api.LoginAsync(아이디, 비밀번호칸.Password);
                // Cleared once the call returns, whether the login succeeded or failed.
                비밀번호칸.Clear();
                if (_닫혔다) return;
                if (!답.Ok)
                {
                    string 알림 = 답.Message;
                    if (답.RetryAfterSec > 0)
                    {
                        // Rounds up to whole minutes: 61 s gives (61+59)/60 = 2, and 60 s gives 1.
                        int 분 = (답.RetryAfterSec + 59) / 60;
                        알림 += System.Environment.NewLine + "약 " + 분 + "분 뒤에 다시 해 주세요.";
                    }
                    알리기(알림);
                    비밀번호칸.Focus();
                    return;
                }
                // Checked before building the Session, because Cache and Me both use Staff.
                if (답.Value.Staff == null) { 알리기("로그인은 됐는데 서버가 필요한 정보를 주지 않았습니다. 잠시 뒤 다시 시도해 주세요."); return; }

                Session = new Session
                {
                    Api = _api,
                    Cache = new Cache(Paths.DataDir, 답.Value.Staff.Id),
                    Settings = _설정,
                    Me = 답.Value.Staff
                };
                // Setting DialogResult closes the modal dialog, and the caller then reads Session.
                DialogResult = true;
            }
            finally
            {
                // Runs on every exit path, including early returns and exceptions, so the button
                // is never left disabled.
                잠그기(false);
            }
        }

        private void 잠그기(bool 잠글까)
        {
            로그인단추.IsEnabled = !잠글까;
            로그인단추.Content = 잠글까 ? "로그인 중…" : "로그인";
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
}
