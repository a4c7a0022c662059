using SupportConsole.Core;

namespace SupportConsole.Ui;

/// <summary>RustDesk 번호를 넣으라 할 때 자릿수를 검사한다.</summary>
public static class RustdeskIdCheck
{
    public const int 최소자리 = 6;
    public const int 최대자리 = 16;
    public const string 비었다 = "RustDesk 번호를 넣어 주세요. 숫자만 넣으시면 됩니다.";
    public const string 자릿수가틀렸다 = "RustDesk 번호가 자릿수에 맞지 않습니다. 프로그램 화면의 번호를 그대로 넣어 주세요.";

    /// <summary>문제가 없으면 <c>null</c>. 숫자만 본다(<see cref="Fmt.Digits"/>).</summary>
    public static string? 문제(string? rustdeskId)
    {
        var 숫자 = Fmt.Digits(rustdeskId);
        if (숫자.Length == 0) return 비었다;
        if (숫자.Length < 최소자리 || 숫자.Length > 최대자리) return 자릿수가틀렸다;
        return null;
    }
}
