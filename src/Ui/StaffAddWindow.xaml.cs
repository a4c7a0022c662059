using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using SupportConsole.Core;

namespace SupportConsole.Ui
{
    // 직원 추가 창(관리자)
    // 성공하면 목록을 다시 읽는다 — 임시 비밀번호는 저장되지 않으므로 목록에는 필드가 없다.
    // 임시 비밀번호는 넣은 직후 이 창에서 한 번만 보여 준다(TempPasswordWindow).
    public partial class StaffAddWindow : Window
    {
        private readonly Session _세션;
        private bool _닫혔다;   // 닫힌 뒤에 끝난 요청이 창을 건드리지 않게

        // 보낸 요청은 끝까지 가게 두고, 창이 닫혔다는 것만 적어 둔다
        protected override void OnClosed(System.EventArgs e)
        {
            _닫혔다 = true;
            base.OnClosed(e);
        }

        public bool NeedLogin { get; private set; }

        // 목록을 다시 읽어야 하나 — 요청을 보낸 뒤 닫히거나 실패해도 목록이 어긋나지 않게
        public bool 목록다시읽기필요 { get; private set; }

        public StaffAddWindow(Session 세션)
        {
            InitializeComponent();
            Title = AppInfo.WindowTitle("직원 추가");
            _세션 = 세션;
            안내문구.Text = "새 직원을 넣습니다. 임시 비밀번호는 넣은 뒤 한 번만 보여 드립니다.";
            아이디안내.Text = "영문·숫자 3~30자 · 나중에 바꿀 수 없습니다";
            // 관리자에 걸린 성질(직원 관리를 맡김)은 칸 이름에도 붙인다
            설명표시.붙이기(관리자안내, "직원 관리를 맡깁니다 — 필요한 분에게만",
                "관리자는 직원을 넣고, 비밀번호를 초기화하고, 중지·삭제할 수 있습니다.");
            창자리.화면안에두기(this);
        }

        // 창이 뜨면 아이디 칸에 커서를 둔다
        private void 창이뜨면(object sender, RoutedEventArgs e) => 커서두기(아이디칸);

        // 칸을 나서면 양쪽 끝의 공백을 떼 놓는다.
        // 앞이나 뒤에 공백이 끼이면 아이디·이름이 되지 않는데, 문구를 읽기 쉽지 않았다.
        private void 아이디칸떠남(object sender, RoutedEventArgs e) => 공백정리(아이디칸);
        private void 이름칸떠남(object sender, RoutedEventArgs e) => 공백정리(이름칸);

        private static void 공백정리(TextBox 칸)
        {
            string 다듬은것 = (칸.Text ?? "").Trim();
            // Written back only when trimming changed something, so an unchanged field is not
            // reassigned on every focus loss.
            if (칸.Text != 다듬은것) 칸.Text = 다듬은것;
        }

        // 글자 조건을 맞춘 뒤 보낸다(조건과 문구는 StaffInputCheck)
        private async void 추가누름(object sender, RoutedEventArgs e)
        {
            StaffInputCheck.Result 형편 = StaffInputCheck.Apply(아이디칸.Text, 이름칸.Text);
            if (!형편.Ok)
            {
                알리기(형편.Message);
                커서두기(형편.Bad == StaffInputCheck.Field.LoginId ? 아이디칸 : 이름칸);
                return;
            }

            문구숨기기();
            잠그기(true);
            try
            {
                StaffInput 보낼것 = new StaffInput
                {
                    LoginId = (아이디칸.Text ?? "").Trim(),
                    Name = (이름칸.Text ?? "").Trim(),
                    IsAdmin = 관리자칸.IsChecked == true,
                };

                // Set before awaiting, so even if the window closes or the request fails, the
                // caller still reloads the list.
                목록다시읽기필요 = true;   // 보내는 순간부터 — 닫혀도 목록을 다시 읽게
                ApiResult<StaffCreated> 결과 = await _세션.Api.AddStaffAsync(보낼것);
                // The window may have closed during the request. The reload flag above is already
                // set, so only the UI is skipped.
                if (_닫혔다) return;   // 닫힌 창은 건드리지 않는다(목록 다시 읽기는 위에서 이미 정했다)

                if (!결과.Ok)
                {
                    // A login failure closes this window with NeedLogin set. The caller can then
                    // send the user back to log in.
                    if (결과.NeedLogin)
                    {
                        NeedLogin = true;
                        Say.Tell(this, 결과.Message);
                        DialogResult = false;
                        return;
                    }
                    알리기(결과.Message);
                    return;
                }

                // 임시 비밀번호는 다시 보여 주지 않는다. 모르고 닫으면 「비밀번호 초기화」로 새로 받아야 한다.
                // 이름·아이디는 서버가 돌려준 직원에서 읽는다(없으면 보낸 값)
                Staff 새직원 = 결과.Value != null ? 결과.Value.Staff : null;
                // Prefer the server's copy of the name and ID. Fall back to what was sent when no
                // staff object came back.
                string 보일이름 = 새직원 != null ? 새직원.Name : 보낼것.Name;
                string 보일아이디 = 새직원 != null ? 새직원.LoginId : 보낼것.LoginId;
                string 임시 = 결과.Value != null ? 결과.Value.TempPassword : null;
                // A missing or empty password opens no password window. The user is told to reset
                // the password from the list instead.
                if (string.IsNullOrEmpty(임시))
                {
                    // 서버가 비밀번호를 붙이지 않았다 — 빈 비밀번호 창을 띄우지 않는다
                    Say.Tell(this, "직원은 넣었습니다. 다만 임시 비밀번호가 함께 오지 않았습니다. 목록에서 그분의 「비밀번호 초기화」를 눌러 새 임시 비밀번호를 받아 주세요.");
                }
                else
                {
                    TempPasswordWindow 비밀번호창 = new TempPasswordWindow(this, 보일이름, 보일아이디, 임시);
                    비밀번호창.ShowDialog();
                }
                // Checked again because the password dialog is modal, and this window may close
                // while it is open.
                if (_닫혔다) return;   // 비밀번호 창을 보는 동안 닫혔으면
                DialogResult = true;
            }
            finally
            {
                // Always unlocks, including after an error message, so the user can edit and
                // retry.
                잠그기(false);
            }
        }

        private void 잠그기(bool 잠글까)
        {
            추가단추.IsEnabled = !잠글까;
            추가단추.Content = 잠글까 ? "넣는 중…" : "추가";
            취소단추.IsEnabled = !잠글까;
            관리자칸.IsEnabled = !잠글까;
        }

        // 잠겨 있는 칸에는 포커스를 주지 않는다
        private static void 커서두기(TextBox 칸)
        {
            // While locked during a request, the fields keep their state and focus is not moved.
            if (!칸.IsEnabled) return;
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

    // 추가 창의 글자 수·문구
    public static class StaffInputCheck
    {
        public const int 이름최대 = 60;
        public const int 아이디최소 = 3;
        public const int 아이디최대 = 30;

        /// <summary>
        /// The pattern bounds length at 3 to 30, the same as the ID minimum and maximum. The input
        /// is trimmed first.
        /// </summary>
        private static readonly Regex 아이디꼴 = new Regex(@"^[A-Za-z0-9_.-]{3,30}$");

        public enum Field { None, LoginId, Name }

        public class Result
        {
            public bool Ok { get; set; }
            public string Message { get; set; }
            public Field Bad { get; set; }
        }

        public static Result Apply(string loginId, string name)
        {
            string 아이디 = (loginId ?? "").Trim();
            string 이름 = (name ?? "").Trim();

            if (!아이디꼴.IsMatch(아이디))
                return 틀림(Field.LoginId, "로그인 아이디는 영문·숫자로 3자에서 30자까지 넣어 주세요.");

            if (이름.Length == 0)
                return 틀림(Field.Name, "직원 이름을 넣어 주세요.");

            // Length is counted after trimming. For example, 61 characters is refused, and 60 is
            // accepted.
            if (이름.Length > 이름최대)
                return 틀림(Field.Name, $"직원 이름이 너무 깁니다. {이름최대}자 안으로 줄여 주세요.");

            return new Result { Ok = true, Bad = Field.None };
        }

        private static Result 틀림(Field 칸, string 문구) => new Result { Ok = false, Bad = 칸, Message = 문구 };
    }
}
