using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SupportConsole.Core;

namespace SupportConsole.Ui;

/// <summary>한 줄짜리 점검 결과. 통과한 것과 실패한 것, 실패해도 치명적이지 않은 것으로 나뉜다.</summary>
public class 점검결과
{
    public string 이름 { get; set; }
    public bool 통과 { get; set; }
    /// <summary>점검 결과를 사람에게 알리는 한 마디.</summary>
    public string 한말 { get; set; }
    /// <summary>실패해도 종료 코드를 0 으로 둔다. RustDesk 찾기처럼 이 PC 에 없어도 프로그램이 도는 점검.</summary>
    public bool 참고만 { get; set; }
}

/// <summary>
/// 「자가 점검」. 실행파일을 <c>SupportConsole --selftest</c> 로 띄우면 도는 점검.
/// <para>
/// 결과는 표준 출력으로도 찍고(명령창에 붙어서 돌렸을 때), 자료 폴더의 <c>selftest.txt</c> 에도 적는다.
/// 통과가 빠진 것이 하나라도 있으면 프로그램을 0 이 아닌 값으로 끝낸다.
/// </para>
/// </summary>
public static class 자가점검
{
    public const string 스위치 = "--selftest";
    public const string 보고종류 = "자가점검";
    /// <summary>보고의 제목.</summary>
    public const string 보고작업 = "자가 점검 - 실제 오류가 아닙니다";
    /// <summary>보고의 본문. 실제 오류로 오인하지 않도록 안내한다.</summary>
    public const string 보고내용 = "자가 점검입니다. 실제 오류가 아닙니다. 오류 보고 경로가 살아 있는지 확인하려고 프로그램이 스스로 한 건 보냈습니다.";
    public const string 결과파일이름 = "selftest.txt";
    private const string 점검폴더이름 = "selftest-tmp";
    private const int 보고기다리는밀리초 = 9000;
    private const int 부모의콘솔 = -1;

    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int 프로세스번호);

    /// <summary>넘겨받은 인수 가운데 <c>--selftest</c> 가 있는지.</summary>
    public static bool 켜졌나(string[]? 인수들)
    {
        if (인수들 == null) return false;
        foreach (var 인수 in 인수들)
            if (인수 != null && 인수.Trim().Equals(스위치, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>실패만 없으면 참. 참고만 은 실패로 치지 않고, 결과가 하나도 없으면 실패로 친다.</summary>
    public static bool 전부통과(IEnumerable<점검결과>? 결과들)
    {
        if (결과들 == null) return false;
        var 모인것 = 결과들.ToList();
        if (모인것.Count == 0) return false;
        return !모인것.Any(하나 => !하나.통과 && !하나.참고만);
    }

    public static int 종료코드(IEnumerable<점검결과>? 결과들) => 전부통과(결과들) ? 0 : 1;

    /// <summary>결과를 파일·콘솔에 찍을 글 한 벌을 만든다.</summary>
    public static string 결과글(IEnumerable<점검결과>? 결과들)
    {
        var 모인것 = (결과들 ?? new List<점검결과>()).ToList();
        var 글 = new StringBuilder();
        var 지금 = DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(9)).ToString("yyyy-MM-dd HH:mm:ss");
        글.AppendLine("=== 원격지원 관리 v" + AppInfo.Version + " 자가 점검 ===");
        글.AppendLine(지금 + " (한국시간)");
        글.AppendLine();
        foreach (var 하나 in 모인것)
        {
            var 표시 = 하나.통과 ? "[통과]" : 하나.참고만 ? "[참고]" : "[실패]";
            글.AppendLine(표시 + " " + 하나.이름 + " : " + 하나.한말);
        }
        var 실패한것 = 모인것.Where(하나 => !하나.통과 && !하나.참고만).Select(하나 => 하나.이름).ToList();
        var 통과수 = 모인것.Count(하나 => 하나.통과);
        글.AppendLine();
        글.AppendLine("모두 " + 모인것.Count + "개 중 " + 통과수 + "개 통과, " + 실패한것.Count + "개 실패");
        글.AppendLine(실패한것.Count == 0
            ? "결과: 전부 통과"
            : "결과: 실패 - 안 된 항목: " + string.Join(", ", 실패한것));
        return 글.ToString();
    }

    /// <summary>
    /// 점검을 돌리고 결과를 콘솔·파일에 적는다. 종료 코드를 돌려준다(0=전부 통과, 1=실패가 있다).
    /// 명령창에서 띄웠을 때 결과가 보이도록 부모의 콘솔에 붙는다. 붙지 않아도 파일의 결과를 보고 판단할 수 있다.
    /// </summary>
    public static int 실행()
    {
        var 콘솔에붙은것 = 콘솔에붙기();
        List<점검결과> 결과들;
        try { 결과들 = 모두점검(); }
        catch (Exception) { 결과들 = new List<점검결과> { new 점검결과 { 이름 = "자가 점검", 통과 = false, 한말 = "점검을 마치지 못했습니다. 프로그램을 다시 실행해 주세요." } }; }

        var 결과글 = 자가점검.결과글(결과들);
        var 적은곳 = 파일에적기(결과글);
        if (적은곳 != null) 결과글 = 결과글 + System.Environment.NewLine + "이 결과를 파일에도 적었습니다: " + 적은곳;
        if (콘솔에붙은것)
        {
            try { Console.Out.WriteLine(결과글); Console.Out.Flush(); } catch (Exception) { }
        }
        return 종료코드(결과들);
    }

    private static List<점검결과> 모두점검()
    {
        var 결과들 = new List<점검결과>();
        var 점검폴더 = Path.Combine(Paths.DataDir, 점검폴더이름); // 자료 폴더를 더럽히지 않으려고 따로 쓰고 바로 지운다.

        결과들.Add(감싸서("자료 폴더", 자료폴더점검));
        결과들.Add(감싸서("설정 저장·읽기", () => 설정점검(점검폴더)));
        결과들.Add(감싸서("고객 목록 사본", () => 사본점검(점검폴더)));
        결과들.Add(감싸서("서버 연결", () => 서버점검()));
        결과들.Add(감싸서("오류 보고", () => 보고점검()));
        결과들.Add(감싸서("RustDesk 찾기", () => RustDesk점검(), 참고만: true));

        try { if (Directory.Exists(점검폴더)) Directory.Delete(점검폴더, true); }
        catch (Exception) { }
        return 결과들;
    }

    /// <summary>한 점검을 감싸 돌린다. 도는 동안 터진 예외도 「실패」 한 줄로 잡는다.</summary>
    private static 점검결과 감싸서(string 이름, Func<점검결과> 일, bool 참고만 = false)
    {
        try
        {
            var 결과 = 일() ?? new 점검결과 { 통과 = false, 한말 = "확인하지 못했습니다." };
            결과.이름 = 이름;
            결과.참고만 = 참고만;
            return 결과;
        }
        catch (Exception)
        {
            return new 점검결과 { 이름 = 이름, 통과 = false, 참고만 = 참고만, 한말 = "점검하다 문제가 생겨 확인하지 못했습니다." };
        }
    }

    // ---- 점검 낱낱 ----

    /// <summary>자료 폴더를 실제로 만들고, 안에 임시 파일을 쓰고 다시 읽고 지운다.</summary>
    private static 점검결과 자료폴더점검()
    {
        var 폴더 = Paths.DataDir;
        if (!Directory.Exists(폴더)) Directory.CreateDirectory(폴더);
        var 임시파일 = Path.Combine(폴더, "selftest-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp");
        File.WriteAllText(임시파일, "점검용 글자", new UTF8Encoding(true));
        var 되읽은것 = File.ReadAllText(임시파일);
        File.Delete(임시파일);
        if (되읽은것 != "점검용 글자")
            return new 점검결과 { 통과 = false, 한말 = "자료 폴더에 쓴 글을 다시 읽었더니 달랐습니다." };
        return new 점검결과 { 통과 = true, 한말 = "쓰고 다시 읽고 지웠습니다. (" + 폴더 + ")" };
    }

    /// <summary>설정을 따로 만든 폴더에 쓰고 다시 읽는다. PC 에 새겨 두는 경로가 도는지 확인한다.</summary>
    private static 점검결과 설정점검(string 점검폴더)
    {
        var 설정 = new Settings(점검폴더) { RustDeskPath = "C:\\점검용\\rustdesk.exe" };
        var 실패글 = 설정.Save();
        if (실패글 != null) return new 점검결과 { 통과 = false, 한말 = 실패글 };

        var 다시 = new Settings(점검폴더);
        다시.Load();
        if (다시.RustDeskPath != "C:\\점검용\\rustdesk.exe")
            return new 점검결과 { 통과 = false, 한말 = "저장한 설정을 다시 읽었더니 값이 달랐습니다." };
        return new 점검결과 { 통과 = true, 한말 = "저장했다 그대로 다시 읽었습니다." };
    }

    /// <summary>고객 목록 사본을 따로 만든 폴더에 쓰고 다시 읽는다(한글 이름도 확인).</summary>
    private static 점검결과 사본점검(string 점검폴더)
    {
        var 사본 = new Cache(점검폴더);
        var 저장된글 = 사본.SaveCustomers(new List<Customer>
        {
            new Customer { Id = 1, Name = "점검용 고객 가나다", RustdeskId = "123456789" },
        });
        if (저장된글 != null) return new 점검결과 { 통과 = false, 한말 = 저장된글 };

        var 되읽은것 = 사본.LoadCustomers();
        if (되읽은것.Count != 1 || 되읽은것[0].Name != "점검용 고객 가나다")
            return new 점검결과 { 통과 = false, 한말 = "저장한 고객 목록을 다시 읽었더니 달랐습니다." };
        return new 점검결과 { 통과 = true, 한말 = "저장했다 그대로 다시 읽었습니다. (한글도 안 깨졌습니다)" };
    }

    private static 점검결과 서버점검()
    {
        var 설정 = new Settings(Paths.DataDir);
        설정.Load();
        var 잘못된글 = 설정검사.서버주소확인(설정.ServerUrl);
        if (잘못된글 != null) return new 점검결과 { 통과 = false, 한말 = 잘못된글 };

        var 답 = Task.Run(() => new ApiClient(설정.ServerUrl).HealthAsync()).GetAwaiter().GetResult();
        if (!답.Ok) return new 점검결과 { 통과 = false, 한말 = 답.Message };
        return new 점검결과 { 통과 = true, 한말 = "서버가 살아 있다고 답했습니다. (" + 설정.ServerUrl + ")" };
    }

    /// <summary>
    /// 오류 보고를 한 건 보내 보고, 서버가 받았는지 본다.
    /// 서버에 닿지 않으면 보고가 이 PC 의 <c>error_reports</c> 에 JSON 으로 쌓이므로, 보낸 뒤 새 파일이 생기면 실패로 친다.
    /// 받는 쪽 화면에 떴는지는 사람이 본다.
    /// </summary>
    private static 점검결과 보고점검()
    {
        var 보관폴더 = Path.Combine(Paths.DataDir, "error_reports");
        if (!Directory.Exists(보관폴더))
            return new 점검결과 { 통과 = false, 한말 = "보고를 쌓아 둘 자리를 만들지 못했습니다. 디스크 공간과 폴더 권한을 확인해 주세요." };
        // 기다리기 전에 있던 파일을 적어 두고, 그 밖에 생긴 것만 보낸 보고가 쌓인 것으로 친다.
        var 보내기전 = new HashSet<string>(Directory.GetFiles(보관폴더, "*.json"));

        ErrorReporter.Report(보고종류, 보고작업, 보고내용, "");

        // 서버가 받았으면 쌓이지 않는다. 보낸 뒤 새로 생긴 파일이 없으면 받은 것이다.
        string? 쌓인것 = null;
        var 시계 = Stopwatch.StartNew();
        while (시계.ElapsedMilliseconds < 보고기다리는밀리초)
        {
            Thread.Sleep(200);
            쌓인것 = Directory.GetFiles(보관폴더, "*.json").FirstOrDefault(하나 => !보내기전.Contains(하나));
            if (쌓인것 != null) break;
        }
        if (쌓인것 != null)
            return new 점검결과 { 통과 = false, 한말 = "보고가 서버에 닿지 않아 이 PC 에 쌓아 두었습니다. 인터넷 연결을 확인해 주세요. (다음에 프로그램을 열 때 다시 보냅니다)" };
        return new 점검결과 { 통과 = true, 한말 = "보고 한 건을 보냈고 서버가 받았습니다(이 PC 에 쌓이지 않았습니다). 받는 쪽 화면에 「" + 보고종류 + "」으로 떴는지는 사람이 확인해야 합니다." };
    }

    /// <summary>RustDesk 를 돌리지 않고 찾기만 한다. 이 PC 에 없어도 프로그램이 못 돌리는 것은 아니라 참고만 이다.</summary>
    private static 점검결과 RustDesk점검()
    {
        var 찾은것 = RustDesk.FindCandidates();
        if (찾은것.Count == 0)
            return new 점검결과 { 통과 = false, 한말 = "흔히 깔리는 자리에서는 못 찾았습니다. 설정에서 RustDesk 위치를 지정하면 됩니다." };
        return new 점검결과 { 통과 = true, 한말 = 찾은것.Count + "곳에서 찾았습니다: " + string.Join(" · ", 찾은것) };
    }

    // ---- 결과를 파일·콘솔에 남기기 ----

    /// <summary>자료 폴더에 결과를 적는다. 못 적어도 점검을 막지 않는다.</summary>
    private static string? 파일에적기(string 글)
    {
        try
        {
            var 폴더 = Paths.DataDir;
            if (!Directory.Exists(폴더)) Directory.CreateDirectory(폴더);
            var 파일 = Path.Combine(폴더, 결과파일이름);
            File.WriteAllText(파일, 글, new UTF8Encoding(true));
            return 파일;
        }
        catch (Exception) { return null; }
    }

    /// <summary>명령창(cmd/PowerShell)에서 띄웠을 때 결과가 보이도록 부모의 콘솔에 붙는다. WinExe 라 그냥은 아무것도 보이지 않는다.</summary>
    internal static bool 콘솔에붙기()
    {
        try
        {
            if (!AttachConsole(부모의콘솔)) return false;
            var 한글쓰는법 = Encoding.Default;
            try { var utf8 = new UTF8Encoding(false); Console.OutputEncoding = utf8; 한글쓰는법 = utf8; }
            catch (Exception) { }
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), 한글쓰는법) { AutoFlush = true });
            return true;
        }
        catch (Exception) { return false; }
    }
}
