/*
 * Shows one temporary password in a window, lets the user copy it to the clipboard, and clears
 * what was copied when the window closes. The copy handler and OnClosed coordinate through the
 * closed and busy flags, so a close during the copy still clears the value. The static class
 * builds the window's text, including a header that adapts to a missing name or login ID.
 */
using System;
using System.Windows;

namespace SupportConsole.Ui
{
    /// <summary>
    /// 지금 만들어진 임시 비밀번호를 한 번만 보여 주는 창.
    /// 복사한 값은 창을 닫을 때 클립보드에서 지운다.
    /// </summary>
    public partial class TempPasswordWindow : Window
    {
        private readonly string _비밀번호;
        /// <summary>
        /// Holds the value last put on the clipboard, so closing the window knows what to clear.
        /// </summary>
        private string _클립보드에넣은것;
        /// <summary>
        /// Set in OnClosed and checked after the await, so a copy that finishes late does not touch
        /// the closed window.
        /// </summary>
        private bool _닫혔다;
        private bool _도는중;

        public TempPasswordWindow(Window owner, string 이름, string 아이디, string 임시비밀번호)
        {
            InitializeComponent();
            Title = AppInfo.WindowTitle("임시 비밀번호");
            Owner = owner;

            // Null becomes an empty string, so the copy handler returns early and never puts
            // anything on the clipboard.
            _비밀번호 = 임시비밀번호 ?? "";

            누구.Text = 임시비밀번호문구.누구(이름, 아이디);
            한번만.Text = 임시비밀번호문구.한번만보여준다;
            설명표시.붙이기(넘겨주는법, 임시비밀번호문구.본인에게직접, 임시비밀번호문구.본인에게직접자세히);
            복사안내.Text = 임시비밀번호문구.창을닫으면지워진다;

            비밀번호칸.Text = _비밀번호;
            창자리.화면안에두기(this);
        }

        protected override void OnClosed(EventArgs e)
        {
            _닫혔다 = true;
            // Clears first and then forgets the value, so it is dropped even if clearing fails.
            클립보드비우기();
            _클립보드에넣은것 = null;
            base.OnClosed(e);
        }

        private async void 복사누름(object sender, RoutedEventArgs e)
        {
            if (_도는중) return;
            if (_비밀번호.Length == 0) return;

            _도는중 = true;
            복사단추.IsEnabled = false;
            try
            {
                // Recorded before the await, so closing mid-copy still clears this value.
                _클립보드에넣은것 = _비밀번호;
                bool 넣었다 = await 클립보드.넣기(_비밀번호);
                if (_닫혔다) { 클립보드.비우기(_비밀번호); return; }   // 그동안 창을 닫았으면 알리지 않고, 넣은 값을 지운다
                알리기(넣었다 ? 임시비밀번호문구.복사했다 : 임시비밀번호문구.복사못했다);
            }
            finally
            {
                _도는중 = false;
                // The button stays disabled once the window has closed.
                if (!_닫혔다) 복사단추.IsEnabled = true;
            }
        }

        private void 클립보드비우기()
        {
            if (클립보드.비우기(_클립보드에넣은것))
                _클립보드에넣은것 = null;
        }

        private void 알리기(string 글)
        {
            알림.Text = 글 ?? "";
            // Only null hides the notice, so an empty string shows a blank notice.
            알림.Visibility = 글 == null ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>
    /// 임시 비밀번호 창의 글귀를 만드는 곳.
    /// </summary>
    public static class 임시비밀번호문구
    {
        public const string 한번만보여준다 = "이 비밀번호는 지금 한 번만 보여 드립니다. 창을 닫으면 다시 볼 수 없습니다.";
        public const string 본인에게직접 = "본인에게 직접 알려 주세요.";
        public const string 본인에게직접자세히 =
            "그분이 처음 로그인하면 바로 새 비밀번호를 정하게 됩니다. " +
            "놓치셨으면 직원 목록에서 「비밀번호 초기화」를 다시 누르세요.";
        public const string 창을닫으면지워진다 = "복사한 값은 이 창을 닫으면 지워집니다.";
        public const string 복사했다 = "복사했습니다. 본인에게 전해 주세요.";
        public const string 복사못했다 = "비밀번호를 복사하지 못했습니다. 다른 프로그램이 클립보드를 쓰고 있을 수 있습니다. 화면에 보이는 값을 직접 알려 주세요.";

        public static string 누구(string 이름, string 아이디)
        {
            string 다듬은이름 = (이름 ?? "").Trim();
            string 다듬은아이디 = (아이디 ?? "").Trim();
            // For example, a blank name with ID "kim" gives "로그인 아이디 kim 의 임시 비밀번호입니다.".
            if (다듬은이름.Length == 0 && 다듬은아이디.Length == 0) return "새 직원의 임시 비밀번호입니다.";
            if (다듬은이름.Length == 0) return "로그인 아이디 " + 다듬은아이디 + " 의 임시 비밀번호입니다.";
            if (다듬은아이디.Length == 0) return 다듬은이름 + " 님의 임시 비밀번호입니다.";
            return 다듬은이름 + " 님 (로그인 아이디 " + 다듬은아이디 + ") 의 임시 비밀번호입니다.";
        }
    }
}
