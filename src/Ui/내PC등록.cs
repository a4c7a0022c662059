using System.Collections.Generic;
using SupportConsole.Core;

namespace SupportConsole.Ui;

/// <summary>
/// 직원 화면의 "이 PC 등록"이 쓰는 계산.
/// </summary>
public static class 내PC등록
{
    /// <summary>
    /// 직원 PC 목록에서 이 PC의 등록 행을 고른다. RustDesk 번호의 숫자가 다 같을 때만
    /// 내 PC로 본다. 내 번호가 비어 있거나 목록이 없거나 목록에 없으면 null.
    /// </summary>
    public static StaffPc 내PC찾기(string 내번호, List<StaffPc> 목록)
    {
        var 찾을번호 = Fmt.Digits(내번호);
        if (찾을번호.Length == 0 || 목록 == null)
        {
            return null;
        }
        foreach (var s in 목록)
        {
            if (s != null && Fmt.Digits(s.RustdeskId) == 찾을번호)
            {
                return s;
            }
        }
        return null;
    }

    /// <summary>
    /// 목록과 견줘 본 이 PC의 상태. 내 번호가 비었거나 목록이 없으면 모름,
    /// 목록에 없으면 만료됨, 있으면 등록됨.
    /// </summary>
    public static 내PC등록상태 내PC가등록됐나(string 내번호, List<StaffPc> 목록)
    {
        if (Fmt.Digits(내번호).Length == 0)
        {
            return 내PC등록상태.모름;
        }
        if (목록 == null)
        {
            return 내PC등록상태.모름;
        }
        return 내PC찾기(내번호, 목록) == null ? 내PC등록상태.만료됨 : 내PC등록상태.등록됨;
    }

    /// <summary>
    /// 목록을 다시 읽을까 — 만료됨일 때만 그렇다.
    /// </summary>
    public static bool 다시읽을까(내PC등록상태 상태)
    {
        return 상태 == 내PC등록상태.만료됨;
    }
}
