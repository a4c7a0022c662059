/*
 * Changes the signed-in staff member's password through the session API. In forced mode (temporary
 * password) the current-password row and Cancel are hidden, null is sent as the current password,
 * and OnClosing cancels every close until _닫아도된다 is set. That flag is set by a successful change,
 * a login-expired result, or the user confirming Quit. Checks run before the request: a current
 * password is required unless forced, the new one needs at least 8 characters, and both new
 * entries must match. DialogResult true means changed; false means the user quit or a login is
 * needed.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using SupportConsole.Core;

namespace SupportConsole.Ui;

/// <summary>
/// 비밀번호 바꾸기 창. 관리자가 준 임시 비밀번호를 쓰는 동안에는
/// 새로 정하거나 끝내기를 고르기 전까지 이 창을 닫을 수 없다.
/// 평소에는 취소할 수 있다.
/// </summary>
public partial class PasswordWindow : Window
{
    /// <summary>
    /// Length rule enforced only here, before the request.
    /// </summary>
    private const int 최소길이 = 8;

    private readonly Session _세션;
    private readonly bool _강제;
    /// <summary>
    /// Must be set before DialogResult is assigned, because assigning it closes the window and
    /// triggers OnClosing.
    /// </summary>
    private bool _닫아도된다;
    private bool _닫혔다;

    public bool NeedLogin { get; private set; }

    public PasswordWindow(Session 세션, bool forced)
    {
        InitializeComponent();
        Title = AppInfo.WindowTitle("비밀번호 바꾸기");
        _세션 = 세션;
        _강제 = forced;
        if (_강제)
        {
            안내문구.Text = "관리자가 준 임시 비밀번호를 쓰고 계십니다. 쓰시던 비밀번호를 새로 정해 주세요.";
            지금비밀번호줄.Visibility = Visibility.Collapsed;
            취소단추.Visibility = Visibility.Collapsed;
            끝내기단추.Visibility = Visibility.Visible;
        }
        else
        {
            안내문구.Text = "비밀번호를 바꿉니다.";
            끝내기단추.Visibility = Visibility.Collapsed;
        }
    }

    private void 창이뜨면(object sender, RoutedEventArgs e)
    {
        if (_강제)
        {
            새비밀번호칸.Focus();
        }
        else
        {
            지금비밀번호칸.Focus();
        }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (_강제 && !_닫아도된다)
        {
            // Set after base.OnClosing, so the block holds whatever Closing handlers decided.
            e.Cancel = true;
            Say.Tell(this, "먼저 새 비밀번호를 정해 주세요.");
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        _닫혔다 = true;
        // Empties the password boxes so typed passwords do not stay in the controls after closing.
        칸비우기();
        base.OnClosed(e);
    }

    private async void 바꾸기누름(object sender, RoutedEventArgs e)
    {
        // Forced mode skips this check because the current-password row is hidden.
        if (!_강제 && 지금비밀번호칸.Password.Length == 0)
        {
            알리기("지금 쓰는 비밀번호를 입력해 주세요.");
            지금비밀번호칸.Focus();
            return;
        }
        if (새비밀번호칸.Password.Length < 최소길이)
        {
            알리기("비밀번호가 너무 짧습니다. " + 최소길이.ToString() + "자 이상으로 정해 주세요.");
            새비밀번호칸.Focus();
            return;
        }
        if (새비밀번호칸.Password != 새비밀번호확인칸.Password)
        {
            알리기("새 비밀번호 두 칸이 서로 다릅니다. 다시 확인해 주세요.");
            새비밀번호확인칸.Focus();
            return;
        }

        문구숨기기();
        잠그기(true);
        try
        {
            var 결과 = await _세션.Api.ChangeMyPasswordAsync(
                _강제 ? null : 지금비밀번호칸.Password,
                새비밀번호칸.Password);
            // Cleared right after any response, so the user retypes every field after a failure.
            칸비우기();
            if (_닫혔다)
            {
                return;
            }
            if (!결과.Ok)
            {
                if (결과.NeedLogin)
                {
                    NeedLogin = true;
                    Say.Tell(this, 결과.Message);
                    // Lets even a forced window close so the caller can send the user back to
                    // login.
                    _닫아도된다 = true;
                    DialogResult = false;
                    return;
                }
                알리기(결과.Message);
                (_강제 ? 새비밀번호칸 : 지금비밀번호칸).Focus();
                return;
            }
            // Prefers the staff record returned by the server; otherwise it only clears the flag
            // on the existing record.
            if (결과.Value.Staff != null)
            {
                _세션.Me = 결과.Value.Staff;
            }
            else if (_세션.Me != null)
            {
                _세션.Me.MustChangePw = false;
            }
            Say.Tell(this, "비밀번호를 바꿨습니다. 다음부터는 새 비밀번호로 로그인해 주세요.");
            _닫아도된다 = true;
            DialogResult = true;
        }
        finally
        {
            // Runs even after close; it only restores the button.
            잠그기(false);
        }
    }

    private void 끝내기누름(object sender, RoutedEventArgs e)
    {
        if (!Say.Ask(this, "비밀번호를 바꾸지 않고 프로그램을 끝냅니다. 다음에 열 때도 이 화면이 먼저 나옵니다. 끝낼까요?"))
        {
            return;
        }
        _닫아도된다 = true;
        DialogResult = false;
    }

    private void 잠그기(bool 잠글까)
    {
        바꾸기단추.IsEnabled = !잠글까;
        바꾸기단추.Content = 잠글까 ? "바꾸는 중…" : "바꾸기";
    }

    private void 칸비우기()
    {
        지금비밀번호칸.Clear();
        새비밀번호칸.Clear();
        새비밀번호확인칸.Clear();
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
