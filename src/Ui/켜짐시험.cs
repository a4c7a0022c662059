using System;
using System.IO;
using SupportConsole.Core;

namespace SupportConsole.Ui;

/// <summary>
/// 「켜짐 시험」. 판을 올리기 전에 <c>SupportConsole --startup-check 쪽지.json</c> 으로 띄워,
/// 이 빌드가 켜지는지와 판 쪽지가 이 빌드의 것인지를 본다. 창은 띄우지 않는다.
/// <para>
/// 쪽지는 넘겨받은 열쇠로 도장이 맞아야 하고, 판이 이 빌드의 판이어야 하며, 크기와 SHA-256 이 이 exe 와 같아야 한다.
/// 결과는 명령창에 찍고, 다 맞으면 0, 하나라도 어긋나면 1 로 끝낸다.
/// </para>
/// </summary>
public static class 켜짐시험
{
    public const string 스위치 = "--startup-check";
    /// <summary>넘겨받은 인수 가운데 <c>--startup-check</c> 가 있는지.</summary>
    public static bool 켜졌나(string[] 인수들)
    {
        if (인수들 == null) return false;
        foreach (var 인수 in 인수들)
            if (인수 != null && 인수.Trim().Equals(스위치, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// 스위치 뒤의 쪽지 파일을 읽어 이 빌드와 맞춰 보고 결과를 콘솔에 한 줄 찍는다.
    /// 종료 코드를 돌려준다(0=다 맞음, 1=어긋난 것이 있다).
    /// </summary>
    public static int 실행(string[] 인수들, string 지금판, string exe자리, string 공개열쇠,
        Func<string, string, 판쪽지> 쪽지읽기)
    {
        var 어긋난것 = 맞춰보기(인수들, 지금판, exe자리, 공개열쇠, 쪽지읽기);
        var 결과글 = 어긋난것 == null
            ? "[통과] 켜짐 시험: 판 " + 지금판 + " 이 켜졌고 판 쪽지가 이 exe 와 맞습니다. (" + exe자리 + ")"
            : "[실패] 켜짐 시험: " + 어긋난것;
        자가점검.콘솔에붙기();
        try { Console.Out.WriteLine(결과글); Console.Out.Flush(); } catch (Exception) { }
        return 어긋난것 == null ? 0 : 1;
    }

    /// <summary>어긋난 것을 한 마디로 돌린다. 다 맞으면 null.</summary>
    private static string 맞춰보기(string[] 인수들, string 지금판, string exe자리, string 공개열쇠,
        Func<string, string, 판쪽지> 쪽지읽기)
    {
        var 쪽지자리 = 스위치뒤(인수들);
        if (쪽지자리 == null)
            return 스위치 + " 뒤에 판 쪽지 파일 자리가 없습니다.";
        string 글;
        try { 글 = File.ReadAllText(쪽지자리); }
        catch (Exception) { return "판 쪽지 파일을 읽지 못했습니다. (" + 쪽지자리 + ")"; }

        var 쪽지 = 쪽지읽기(글, 공개열쇠);
        if (쪽지 == null)
            return "판 쪽지를 읽지 못했거나 도장이 열쇠와 맞지 않습니다. (" + 쪽지자리 + ")";
        if (!string.Equals(쪽지.판, 지금판, StringComparison.Ordinal))
            return "쪽지의 판(" + 쪽지.판 + ")이 이 빌드의 판(" + 지금판 + ")과 다릅니다.";
        if (!RustDeskFetch.맞는파일인가(exe자리, 쪽지.크기, 쪽지.지문))
            return "쪽지의 크기·SHA-256 이 이 exe 와 맞지 않습니다. (" + exe자리 + ")";
        return null;
    }

    /// <summary>스위치 바로 뒤의 인수(쪽지 파일 자리). 없거나 비었으면 null.</summary>
    private static string 스위치뒤(string[] 인수들)
    {
        if (인수들 == null) return null;
        for (int i = 0; i + 1 < 인수들.Length; i++)
            if (인수들[i] != null && 인수들[i].Trim().Equals(스위치, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(인수들[i + 1]))
                return 인수들[i + 1].Trim();
        return null;
    }
}
