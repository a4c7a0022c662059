using SupportConsole.Core;

namespace SupportConsole.Ui;

/// <summary>
/// "이 PC 등록" 화면들이 보여주는 고정 문구.
/// </summary>
public static class 내PC등록문구
{
    public const string 안내 = "RustDesk 화면에 보이는 아홉 자리 번호를 넣어 주세요.";
    public const string 안내작게 = "등록해야 거래처에 접속할 수 있습니다. 7일 뒤에는 저절로 풀립니다.";
    public const string RustDesk안내 = "RustDesk 창이 안 보이면 먼저 켜 주세요.";
    public const string 끝났다 = "등록했습니다.\n몇 초 뒤부터 이 PC 로 접속할 수 있습니다.";

    /// <summary>
    /// 이 PC가 목록에 없을 때의 안내.
    /// </summary>
    public const string 미등록_안내 = "이 PC 가 등록돼 있지 않습니다. 등록해야 거래처에 접속할 수 있습니다.";
    public const string 미등록_단추글 = "등록";
    /// <summary>이 PC의 등록이 만료됐다는 한 문장.</summary>
    public const string 만료_안내 = "이 PC 의 등록이 만료됐습니다. 등록해야 거래처에 접속할 수 있습니다.";
    public const string 만료_단추글 = "다시 등록";
    /// <summary>
    /// 이 PC가 등록돼 있는지 확인하지 못했을 때의 안내.
    /// </summary>
    public const string 모름_안내 = "이 PC 가 등록돼 있는지 확인하지 못했습니다. 접속이 막히면 [이 PC 등록]을 눌러 번호를 넣어 주세요.";
    public const string 모름_단추글 = "이 PC 등록";

    /// <summary>확인하는 중에 보이는 글.</summary>
    public const string 확인중 = "확인하는 중…";
    /// <summary>목록을 읽지 못했을 때.</summary>
    public const string 확인못함 = "확인하지 못했습니다";
    /// <summary>목록을 읽었는데 이 PC가 그 자리에 없을 때.</summary>
    public const string 등록안됨 = "등록 안 됨";
    /// <summary>기한이 없는 PC.</summary>
    public const string 안빠짐 = "등록됨 (안 풀림)";

    /// <summary>기한이 정해진 등록됨 — "등록됨 (… 까지)" 꼴.</summary>
    public static string 등록됨까지(string expiresAtIso)
    {
        return "등록됨 (" + Fmt.KstDate(expiresAtIso) + " 까지)";
    }
}

/// <summary>
/// 직원 화면에 보이는 이 PC의 등록 상태 글.
/// </summary>
public static class 내PC등록상태문구
{
    public static string 문구(string 내번호, System.Collections.Generic.List<SupportConsole.Core.StaffPc> 목록, bool 확인실패)
    {
        if (확인실패)
        {
            return 내PC등록문구.확인못함;
        }
        var 찾음 = 내PC등록.내PC찾기(내번호, 목록);
        if (찾음 == null)
        {
            return 내PC등록문구.등록안됨;
        }
        if (찾음.ExpiresAt != null)
        {
            return 내PC등록문구.등록됨까지(찾음.ExpiresAt);
        }
        return 내PC등록문구.안빠짐;
    }
}

/// <summary>
/// 등록 띠가 보여주는 글.
/// </summary>
public static class 등록띠상태
{
    /// <summary>내 번호가 비었으면 모름 안내, 있으면 미등록 안내.</summary>
    public static string 안내(string 내번호)
    {
        return string.IsNullOrEmpty(내번호) ? 내PC등록문구.모름_안내 : 내PC등록문구.미등록_안내;
    }

    /// <summary>내 번호가 비었으면 "이 PC 등록", 있으면 "등록".</summary>
    public static string 단추글(string 내번호)
    {
        return string.IsNullOrEmpty(내번호) ? 내PC등록문구.모름_단추글 : 내PC등록문구.미등록_단추글;
    }
}
