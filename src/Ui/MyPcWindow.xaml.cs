/*
 * Lets staff enter this PC's RustDesk number, shows a formatted preview as they type, and sends
 * only the digits to the server through the session's API. The register button runs a small state
 * flow: _도는중 blocks repeat clicks while the request is pending, _끝났다 turns the same button into a
 * close button after success, and _닫혔다 stops code that resumes after the await from touching a
 * closed window. On success the digits are also saved to this device's settings, and a failed save
 * is only logged. Callers read 등록했다 and NeedLogin after the window closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SupportConsole.Core;

namespace SupportConsole.Ui;

/// <summary>
/// 직원이 이 PC의 RustDesk 아홉 자리 번호를 서버에 등록하는 화면.
/// </summary>
public partial class MyPcWindow : Window
{
    /// <summary>서버에 등록했을 때 true.</summary>
    public bool 등록했다 { get; private set; }

    /// <summary>등록 중 로그인이 풀려 알렸을 때 true.</summary>
    public bool NeedLogin { get; private set; }

    private readonly Session _세션;
    /// <summary>
    /// True while a registration request is pending; it is set and cleared only through 잠그기.
    /// </summary>
    private bool _도는중;
    private bool _끝났다;
    /// <summary>
    /// Set on close so the handler resuming after its await can tell the window is gone.
    /// </summary>
    private bool _닫혔다;

    /// <param name="미리채울번호">번호 칸에 미리 채워 둘 번호.</param>
    public MyPcWindow(Session 세션, string 미리채울번호 = null)
    {
        InitializeComponent();
        _세션 = 세션;
        Title = AppInfo.WindowTitle("PC 등록");
        안내문구.Text = 내PC등록문구.안내;
        안내작게문구.Text = 내PC등록문구.안내작게;
        RustDesk안내문구.Text = 내PC등록문구.RustDesk안내;
        번호안내.Text = "띄어쓰기나 하이픈이 섞여도 됩니다. 숫자만 저장합니다.";
        if (!string.IsNullOrEmpty(미리채울번호))
        {
            번호칸.Text = Fmt.RustdeskId(미리채울번호);
        }
        번호미리보기갱신();
    }

    private void 창이뜨면(object sender, RoutedEventArgs e)
    {
        창자리.화면안에두기(this);
        번호칸.Focus();
        // Puts the caret at the end so the user can keep typing after a prefilled number; a null
        // Text counts as empty.
        번호칸.CaretIndex = (번호칸.Text ?? "").Length;
    }

    private void 창이닫히면(object sender, EventArgs e)
    {
        _닫혔다 = true;
        // Mouse.OverrideCursor applies to the whole app, and the finally block skips 잠그기(false)
        // once the window is closed, so the wait cursor is reset here instead.
        Mouse.OverrideCursor = null;
    }

    private void 번호칸글자바뀜(object sender, TextChangedEventArgs e)
    {
        번호미리보기갱신();
    }

    private void 번호미리보기갱신()
    {
        var 숫자만 = Fmt.Digits(번호칸.Text);
        // With no digits the preview is blank rather than a formatted empty value.
        번호미리보기.Text = 숫자만.Length == 0 ? "" : Fmt.RustdeskId(숫자만) + " 로 저장됩니다";
    }

    /// <summary>칸에서 나가면 숫자만 남기고 보기 좋게 다시 씁니다.</summary>
    private void 번호칸떠남(object sender, RoutedEventArgs e)
    {
        var 숫자만 = Fmt.Digits(번호칸.Text);
        if (숫자만.Length == 0)
        {
            // A field with no digits is left as typed, so the user's text is not erased.
            return;
        }
        var 보기좋게 = Fmt.RustdeskId(숫자만);
        // Compares first so text that is already formatted is not rewritten.
        if (번호칸.Text != 보기좋게)
        {
            번호칸.Text = 보기좋게;
        }
    }

    private async void 등록누름(object sender, RoutedEventArgs e)
    {
        // After success this button reads "확인" and only closes the window.
        if (_끝났다)
        {
            Close();
            return;
        }
        if (_도는중)
        {
            return;
        }
        // Validates the raw text; a non-null result is the message to show.
        var 틀림 = RustdeskIdCheck.문제(번호칸.Text);
        if (틀림 != null)
        {
            알리기(틀림);
            return;
        }
        문구숨기기();
        잠그기(true);
        try
        {
            // Only digits are sent, e.g. "123 456-789" becomes "123456789".
            var 번호 = Fmt.Digits(번호칸.Text);
            var 결과 = await _세션.Api.RegisterMyPcAsync(번호);
            // The window may have closed during the await; then nothing else is done.
            if (_닫혔다)
            {
                return;
            }
            if (결과.NeedLogin)
            {
                로그인이필요하다();
                return;
            }
            if (!결과.Ok)
            {
                알리기(결과.Message);
                return;
            }
            // The server registration already stands, so a local save failure is only logged.
            var 저장오류 = 저장하기(번호);
            if (저장오류 != null)
            {
                Log.남기기("", 저장오류);
            }
            등록했다 = true;
            끝났다고알리기();
        }
        finally
        {
            // Skipped after close (including the NeedLogin path, which calls Close) so a closed
            // window's controls are not changed.
            if (!_닫혔다)
            {
                잠그기(false);
            }
        }
    }

    private void 끝났다고알리기()
    {
        _끝났다 = true;
        입력부.Visibility = Visibility.Collapsed;
        끝안내.Text = 내PC등록문구.끝났다;
        끝안내.Visibility = Visibility.Visible;
        등록단추.Content = "확인";
        닫기단추.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// 번호를 이 기기 설정에 남긴다. 못 남겨도 서버 등록은 그대로다.
    /// </summary>
    private string 저장하기(string 번호)
    {
        _세션.Settings.MyRustDeskId = 번호;
        // Returns an error text, or null when the save succeeded.
        return _세션.Settings.Save();
    }

    private void 로그인이필요하다()
    {
        NeedLogin = true;
        Close();
    }

    private void 잠그기(bool 잠글까)
    {
        _도는중 = 잠글까;
        등록단추.IsEnabled = !잠글까;
        닫기단추.IsEnabled = !잠글까;
        번호칸.IsEnabled = !잠글까;
        Mouse.OverrideCursor = 잠글까 ? Cursors.Wait : null;
    }

    private void 알리기(string 글)
    {
        문구.Text = 글 ?? "";
        문구.Visibility = Visibility.Visible;
    }

    private void 문구숨기기()
    {
        문구.Text = "";
        문구.Visibility = Visibility.Collapsed;
    }
}
