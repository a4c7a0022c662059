namespace SupportConsole.Ui;

/// <summary>
/// 원격 프로그램을 자동으로 받고 켤 때 보이는 안내 문구.
/// </summary>
public static class 자동받기문구
{
    public const string 본체를켰다 = "원격 프로그램(RustDesk)을 켰습니다. 접속하려면 켜 둔 채로 두세요.";

    public static string 받는중(long 받음, long 전체)
    {
        var 글 = "원격 프로그램을 준비하는 중입니다… (" + 크기글(받음);
        if (전체 > 0)
        {
            return 글 + " / " + 크기글(전체) + ")";
        }
        return 글 + ")";
    }

    /// <summary>바이트 수를 MB 글로 바꾼다. 1MB 미만은 소수 한 자리까지 쓴다.</summary>
    public static string 크기글(long 바이트)
    {
        if (바이트 < 0)
        {
            return "0MB";
        }
        var 메가 = 바이트 / 1024.0 / 1024.0;
        return 메가 < 1 ? 메가.ToString("0.#") + "MB" : ((long)메가).ToString() + "MB";
    }

    public static string 새판으로바꿨다(string 판)
    {
        return "원격 프로그램을 새 판(" + 판 + ")으로 바꿨습니다.";
    }

    /// <summary>글 조각을 한 줄로 이어 붙인다. 비어 있는 조각은 건너뛴다.</summary>
    public static string 이어붙이기(string 앞, string 뒤)
    {
        if (string.IsNullOrEmpty(앞))
        {
            return string.IsNullOrEmpty(뒤) ? null : 뒤;
        }
        if (string.IsNullOrEmpty(뒤))
        {
            return 앞;
        }
        return 앞 + " " + 뒤;
    }
}
