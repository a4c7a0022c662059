// 회사 서버의 대역(stand-in) — 회사 서버를 쓸 수 없는 이곳에서 이 프로그램(원격지원 관리)을 돌려 보고
// 시험하려고 만든 작은 서버입니다. 진짜 서버가 아닙니다.
//   • 상태는 메모리에만 둡니다. 끄면 모두 사라집니다. 답은 모두 그 상태에서 셉니다.
//   • 길은 프로그램이 받는 서버 주소(…/api) 아래, ApiClient 의 메서드가 부르는 그대로입니다.
//   • 처음 관리자 한 명의 아이디·비밀번호는 명령줄(--admin-id, --admin-password) 또는
//     환경 변수(STUB_ADMIN_ID, STUB_ADMIN_PASSWORD)로 받습니다. 안에 박아 둔 값은 없습니다.
//   • /download/ 아래 파일은 --download(또는 STUB_DOWNLOAD_DIR) 로 준 폴더에서 내줍니다. 없으면 아무것도 없습니다.
//   • 고객 PC 의 원격 프로그램이 알리는 일(켜짐·설치 시작/끝·지움)은 POST /api/peer-report 하나로 대신 받습니다.
//   • 오류 보고(POST /api/error-report)는 받아 두고, GET /api/error-report 로 받은 차례대로 돌려줍니다.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
string 설정값(string 이름, string 환경) =>
    builder.Configuration[이름] is { Length: > 0 } 값 ? 값 : Environment.GetEnvironmentVariable(환경);
var 관리자아이디 = 설정값("admin-id", "STUB_ADMIN_ID");
var 관리자비밀번호 = 설정값("admin-password", "STUB_ADMIN_PASSWORD");
var 받을폴더 = 설정값("download", "STUB_DOWNLOAD_DIR");
if (string.IsNullOrEmpty(관리자아이디) || string.IsNullOrEmpty(관리자비밀번호))
{
    Console.Error.WriteLine("처음 관리자를 정해 주세요: --admin-id 아이디 --admin-password 비밀번호 (또는 STUB_ADMIN_ID, STUB_ADMIN_PASSWORD)");
    return 2;
}

var app = builder.Build();
var 판 = new 상태(관리자아이디, 관리자비밀번호);

if (!string.IsNullOrEmpty(받을폴더))
{
    app.UseStaticFiles(new StaticFileOptions
    {
        FileProvider = new PhysicalFileProvider(Path.GetFullPath(받을폴더)),
        RequestPath = "/download",
        ServeUnknownFileTypes = true,
    });
}

var api = app.MapGroup("/api");

// 표식을 보고 누구인지 가린 뒤, 잠근 채 일을 합니다(목록은 잠근 안에서 ToList 로 다 만들어 둡니다).
IResult 로그인한(HttpContext c, Func<직원, IResult> 일, bool 관리자만 = false, bool 바꾸기전에도 = false)
{
    lock (판)
    {
        var 나 = 판.표식주인(c);
        if (나 == null) return 상태.말(401, "로그인이 풀렸습니다. 다시 로그인해 주세요.");
        if (나.바꿔야함 && !바꾸기전에도)
            return Results.Json(new { message = "먼저 비밀번호를 새로 정해 주세요.", mustChangePw = true }, statusCode: 403);
        if (관리자만 && !나.관리자) return 상태.말(403, "관리자만 할 수 있습니다.");
        return 일(나);
    }
}

// ── 로그인 ──
api.MapGet("/health", () => Results.Json(new { ok = true, at = 상태.때글(상태.지금()) }));
api.MapPost("/login", (로그인입력 입력) =>
{
    lock (판)
    {
        var 그 = 판.직원들.FirstOrDefault(s => string.Equals(s.아이디, (입력.LoginId ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        if (그 == null || 그.비밀번호 != 입력.Password) return 상태.말(401, "아이디나 비밀번호가 맞지 않습니다.");
        if (그.중지) return 상태.말(401, "중지된 계정입니다. 관리자에게 말해 주세요.");
        return Results.Json(new { token = 판.표식주기(그), staff = 판.직원글(그) });
    }
});
api.MapPost("/logout", (HttpContext c) => 로그인한(c, 나 =>
{
    판.표식들.Remove(상태.표식(c));
    return 상태.됐다();
}, 바꾸기전에도: true));
api.MapGet("/me", (HttpContext c) => 로그인한(c, 나 => Results.Json(판.직원글(나)), 바꾸기전에도: true));
api.MapPost("/me/password", (HttpContext c, 새비밀번호입력 입력) => 로그인한(c, 나 =>
{
    if (!나.바꿔야함 && 입력.CurrentPassword != 나.비밀번호) return 상태.말(400, "지금 쓰는 비밀번호가 맞지 않습니다.");
    if ((입력.NewPassword ?? "").Length < 8) return 상태.말(400, "비밀번호가 너무 짧습니다. 8자 이상으로 정해 주세요.");
    나.비밀번호 = 입력.NewPassword;
    나.바꿔야함 = false;
    판.표식거두기(나.Id);   // 앞서 준 표식은 모두 못 쓴다
    return Results.Json(new { ok = true, token = 판.표식주기(나), staff = 판.직원글(나) });
}, 바꾸기전에도: true));

// ── 고객 ──
api.MapGet("/customers", (HttpContext c) => 로그인한(c, 나 =>
    Results.Json(판.고객들.Where(g => 판.보이나(나, g)).Select(판.고객글).ToList())));
api.MapPost("/customers", (HttpContext c, JsonObject 입력) => 로그인한(c, 나 => 판.고객저장(나, null, 입력)));
api.MapPut("/customers/{id:int}", (HttpContext c, int id, JsonObject 입력) => 로그인한(c, 나 =>
    판.내고객(나, id) is { } 그 ? 판.고객저장(나, 그, 입력) : 상태.없다()));
api.MapDelete("/customers/{id:int}", (HttpContext c, int id) => 로그인한(c, 나 =>
{
    if (판.내고객(나, id) is not { } 그) return 상태.없다();
    bool 무인이었나 = 그.무인;
    그.숨김 = true;
    그.무인 = false;
    그.무인비번 = null;
    return Results.Json(new { hidden = true, logCount = 판.기록들.Count(r => r.고객Id == id), unattendedCleared = 무인이었나 });
}));
api.MapDelete("/customers/{id:int}/wiped", (HttpContext c, int id) => 로그인한(c, 나 =>
{
    if (판.내고객(나, id) is not { } 그) return 상태.없다();
    그.지운때 = null;
    그.남겨둠 = null;
    return Results.Json(판.고객글(그));
}));
api.MapPost("/customers/{id:int}/wiped/keep", (HttpContext c, int id) => 로그인한(c, 나 =>
{
    if (판.내고객(나, id) is not { } 그) return 상태.없다();
    if (그.지운때 == null) return 상태.말(409, "이 거래처는 프로그램을 지웠다는 소식이 없습니다.");
    그.남겨둠 = true;
    return Results.Json(판.고객글(그));
}));
api.MapGet("/customers/{id:int}/log-count", (HttpContext c, int id) => 로그인한(c, 나 =>
    판.내고객(나, id) == null ? 상태.없다() : Results.Json(new { count = 판.기록들.Count(r => r.고객Id == id) })));
api.MapPost("/customers/{id:int}/unattended", (HttpContext c, int id, 켬입력 입력) => 로그인한(c, 나 =>
{
    if (판.내고객(나, id) is not { } 그) return 상태.없다();
    그.무인 = 입력.On;
    그.무인비번 = 입력.On ? 상태.아무글(12) : null;   // 켤 때마다 새 비밀번호
    return Results.Json(new { unattended = 그.무인, password = 그.무인비번 });
}));
api.MapGet("/customers/{id:int}/password", (HttpContext c, int id) => 로그인한(c, 나 =>
{
    if (판.내고객(나, id) is not { } 그) return 상태.없다();
    if (!그.무인 || 그.무인비번 == null) return 상태.말(409, "무인 접속이 꺼져 있습니다. 먼저 켜 주세요.");
    판.기록남기기(나, "view_password", 그, 그.번호);
    return Results.Json(new { password = 그.무인비번 });
}));

// ── 접속 기록 ──
api.MapPost("/access-log", (HttpContext c, 기록입력 입력) => 로그인한(c, 나 =>
{
    고객 그;
    string 번호;
    if (입력.CustomerId.HasValue)
    {
        그 = 판.고객들.FirstOrDefault(g => g.Id == 입력.CustomerId.Value);   // 숨겼거나 남에게 넘긴 거래처도 밀린 기록은 받는다
        if (그 == null) return 상태.없다();
        번호 = 그.번호;
    }
    else
    {
        번호 = 상태.숫자만(입력.RustdeskId);
        if (번호.Length == 0) return 상태.말(400, "고객 번호가 올바르지 않습니다.");
        그 = 판.고객들.FirstOrDefault(g => !g.숨김 && g.번호 == 번호);   // 그때 그 번호의 거래처가 있으면 거기에 붙인다
    }
    var 줄 = 판.기록남기기(나, "connect", 그, 번호);
    if (그 != null) 그.마지막접속 = 줄.때;
    if (판.켜진PC들.TryGetValue(번호, out var 피)) { 피.지원중 = 나.이름; }
    return Results.Json(new { ok = true, at = 줄.때, id = 줄.Id });
}));
api.MapPost("/access-log/{id:int}/note", (HttpContext c, int id, 적기입력 입력) => 로그인한(c, 나 =>
{
    var 줄 = 판.기록들.FirstOrDefault(r => r.Id == id && (나.관리자 || r.직원Id == 나.Id));
    if (줄 == null) return 상태.없다();
    var 글 = (입력.Note ?? "").Trim();
    if (글.Length > 200) return 상태.말(400, "너무 깁니다. 200자 안으로 줄여 주세요.");
    줄.적은것 = 글;
    return Results.Json(판.기록글(줄));
}));
api.MapGet("/access-log", (HttpContext c, string from, string to, int? customerId, int? limit) => 로그인한(c, 나 =>
{
    int 몇 = Math.Clamp(limit ?? 500, 1, 500);
    var 고른것 = 판.기록들
        .Where(r => 나.관리자 || r.직원Id == 나.Id || (r.고객Id is int g && 판.내고객(나, g) != null))
        .Where(r => string.IsNullOrEmpty(from) || string.CompareOrdinal(r.때.Substring(0, 10), from) >= 0)
        .Where(r => string.IsNullOrEmpty(to) || string.CompareOrdinal(r.때.Substring(0, 10), to) <= 0)
        .Where(r => customerId == null || r.고객Id == customerId)
        .OrderByDescending(r => r.Id).ToList();
    return Results.Json(new { rows = 고른것.Take(몇).Select(판.기록글).ToList(), truncated = 고른것.Count > 몇 });
}));

// ── 직원 (관리자) ──
api.MapGet("/staff", (HttpContext c) => 로그인한(c, 나 => Results.Json(판.직원들.Select(판.직원글).ToList()), 관리자만: true));
api.MapPost("/staff", (HttpContext c, 직원입력 입력) => 로그인한(c, 나 =>
{
    var 아이디 = (입력.LoginId ?? "").Trim();
    var 이름 = (입력.Name ?? "").Trim();
    if (!Regex.IsMatch(아이디, @"^[A-Za-z0-9_.-]{3,30}$")) return 상태.말(400, "로그인 아이디는 영문·숫자로 3자에서 30자까지 넣어 주세요.");
    if (이름.Length == 0 || 이름.Length > 60) return 상태.말(400, "직원 이름을 60자 안으로 넣어 주세요.");
    if (판.직원들.Any(s => string.Equals(s.아이디, 아이디, StringComparison.OrdinalIgnoreCase)))
        return 상태.말(409, "이미 있는 아이디입니다. 다른 아이디를 넣어 주세요.");
    var 새 = new 직원 { Id = 판.다음번호(), 아이디 = 아이디, 이름 = 이름, 관리자 = 입력.IsAdmin, 비밀번호 = 상태.아무글(10), 바꿔야함 = true };
    판.직원들.Add(새);
    return Results.Json(new { staff = 판.직원글(새), tempPassword = 새.비밀번호 });
}, 관리자만: true));
api.MapPost("/staff/{id:int}/reset-password", (HttpContext c, int id) => 로그인한(c, 나 =>
{
    if (판.직원찾기(id) is not { } 그) return 상태.없다();
    그.비밀번호 = 상태.아무글(10);
    그.바꿔야함 = true;
    판.표식거두기(id);
    return Results.Json(new { tempPassword = 그.비밀번호 });
}, 관리자만: true));
api.MapPost("/staff/{id:int}/disabled", (HttpContext c, int id, 중지입력 입력) => 로그인한(c, 나 =>
{
    if (판.직원찾기(id) is not { } 그) return 상태.없다();
    if (그 == 나) return 상태.말(400, "자기 계정은 중지할 수 없습니다.");
    그.중지 = 입력.Disabled;
    if (그.중지) 판.표식거두기(id);
    return 상태.됐다();
}, 관리자만: true));
api.MapPost("/staff/{id:int}/admin", (HttpContext c, int id, 관리자입력 입력) => 로그인한(c, 나 =>
{
    if (판.직원찾기(id) is not { } 그) return 상태.없다();
    if (그 == 나) return 상태.말(400, "자기 관리자 권한은 바꿀 수 없습니다.");
    그.관리자 = 입력.IsAdmin;
    return Results.Json(판.직원글(그));
}, 관리자만: true));
api.MapPost("/staff/{id:int}/customer-limit", (HttpContext c, int id, 한도입력 입력) => 로그인한(c, 나 =>
{
    if (판.직원찾기(id) is not { } 그) return 상태.없다();
    if (입력.Limit < 0) return 상태.말(400, "한도는 0 이상이어야 합니다.");
    그.한도 = 입력.Limit;
    return Results.Json(판.직원글(그));
}, 관리자만: true));
api.MapGet("/staff/{id:int}/counts", (HttpContext c, int id) => 로그인한(c, 나 =>
    판.직원찾기(id) is not { } 그 ? 상태.없다() : Results.Json(new
    {
        logCount = 판.기록들.Count(r => r.직원Id == id),
        pcCount = 판.살아있는PC(id).Count(),
        customerCount = 판.맡은수(id),
    }), 관리자만: true));
api.MapDelete("/staff/{id:int}", (HttpContext c, int id) => 로그인한(c, 나 =>
{
    if (판.직원찾기(id) is not { } 그) return 상태.없다();
    if (그 == 나) return 상태.말(400, "자기 계정은 삭제할 수 없습니다.");
    판.직원들.Remove(그);
    판.PC들.RemoveAll(p => p.직원Id == id);
    판.표식거두기(id);
    foreach (var g in 판.고객들.Where(g => g.담당 == id)) g.담당 = null;   // 담당 없음(관리자만 봄)
    return 상태.됐다();
}, 관리자만: true));

// ── 직원 PC ──
api.MapGet("/staff/{id:int}/pcs", (HttpContext c, int id) => 로그인한(c, 나 =>
    판.직원찾기(id) == null ? 상태.없다() : Results.Json(판.살아있는PC(id).Select(상태.PC글).ToList()), 관리자만: true));
api.MapPost("/staff/{id:int}/pcs", (HttpContext c, int id, 번호입력 입력) => 로그인한(c, 나 =>
    판.직원찾기(id) == null ? 상태.없다() : 판.PC저장(id, null, 입력), 관리자만: true));
api.MapPut("/staff/{id:int}/pcs/{pcId:int}", (HttpContext c, int id, int pcId, 번호입력 입력) => 로그인한(c, 나 =>
    판.살아있는PC(id).FirstOrDefault(p => p.Id == pcId) is { } pc ? 판.PC저장(id, pc, 입력) : 상태.없다(), 관리자만: true));
api.MapDelete("/staff/{id:int}/pcs/{pcId:int}", (HttpContext c, int id, int pcId) => 로그인한(c, 나 =>
    판.PC들.RemoveAll(p => p.직원Id == id && p.Id == pcId) > 0 ? 상태.됐다() : 상태.없다(), 관리자만: true));
api.MapGet("/my-pcs", (HttpContext c) => 로그인한(c, 나 => Results.Json(판.살아있는PC(나.Id).Select(상태.PC글).ToList())));
api.MapPost("/my-pcs", (HttpContext c, 번호입력 입력) => 로그인한(c, 나 =>
{
    var 번호 = 상태.숫자만(입력.RustdeskId);
    if (번호.Length < 6 || 번호.Length > 16) return 상태.말(400, "RustDesk 번호가 자릿수에 맞지 않습니다.");
    var pc = 판.PC들.FirstOrDefault(p => p.직원Id == 나.Id && p.번호 == 번호);
    // 스스로 등록한 PC 는 7일 뒤에 풀린다. 다시 등록하면 오늘부터 7일, 관리자가 넣은 PC 는 그대로 안 풀린다.
    if (pc == null) 판.PC들.Add(pc = new PC { Id = 판.다음번호(), 직원Id = 나.Id, 번호 = 번호, 메모 = "", 만든때 = 상태.지금(), 끝나는때 = 상태.지금().AddDays(7) });
    else if (pc.끝나는때 != null) pc.끝나는때 = 상태.지금().AddDays(7);
    return Results.Json(상태.PC글(pc));
}));
api.MapDelete("/my-pcs/{pcId:int}", (HttpContext c, int pcId) => 로그인한(c, 나 =>
    판.PC들.RemoveAll(p => p.직원Id == 나.Id && p.Id == pcId) > 0 ? 상태.됐다() : 상태.없다()));

// ── 방금 켜진 PC · 설치 ──
api.MapGet("/recent-peers", (HttpContext c) => 로그인한(c, 나 => Results.Json(new
{
    available = true,
    now = 상태.지금().ToUnixTimeSeconds(),
    peers = 판.켜진PC들.Values.OrderByDescending(p => p.켜진때).Select(p => new
    {
        rustdeskId = p.번호, ip = p.Ip, localIps = p.LocalIps, winVer = p.WinVer, since = p.켜진때,
        customer = 판.고객들.FirstOrDefault(g => g.번호 == p.번호 && 판.보이나(나, g)) is { } g ? 판.고객글(g) : null,
        pcName = p.PcName, winUser = p.WinUser, supportingBy = p.지원중, supportedBy = p.지원끝,
    }).ToList(),
})));
api.MapPost("/recent-peers/done", (HttpContext c, 빼기입력 입력) => 로그인한(c, 나 =>
{
    var 번호 = 상태.숫자만(입력.RustdeskId);
    if (입력.Kind == "close")
    {
        if (판.켜진PC들.TryGetValue(번호, out var p)) { p.지원중 = null; p.지원끝 = 나.이름; }   // 접속 창을 닫았다: 지원 끝
    }
    else 판.켜진PC들.Remove(번호);
    return 상태.됐다();
}));
api.MapGet("/install-status", (HttpContext c, string rd_id) => 로그인한(c, 나 =>
{
    var 번호 = 상태.숫자만(rd_id);
    var 설치 = 판.설치들.LastOrDefault(s => s.번호 == 번호 || s.새번호 == 번호);
    if (설치 == null) return 상태.말(404, "이 번호의 설치 소식이 없습니다.");
    var 지금 = 상태.지금();
    return Results.Json(new
    {
        startedAgo = (int)(지금 - 설치.시작).TotalSeconds,
        finishedAgo = 설치.끝 is { } 끝 ? (int?)(지금 - 끝).TotalSeconds : null,
        newId = 설치.새번호,
        customerId = 설치.고객Id,
    });
}));

// 고객 PC 의 원격 프로그램이 알리는 일을 대신 받는 자리(진짜 서버에는 다른 길로 들어온다).
//   event: "on" (PC 가 켜짐) · "install-start" · "install-end" (newId 와 함께) · "removed" (프로그램을 지움)
api.MapPost("/peer-report", (알림입력 입력) =>
{
    lock (판)
    {
        var 번호 = 상태.숫자만(입력.RustdeskId);
        if (번호.Length == 0) return 상태.말(400, "rustdeskId 가 없습니다.");
        var 그고객들 = 판.고객들.Where(g => !g.숨김 && g.번호 == 번호).ToList();
        switch (입력.Event)
        {
            case "on":
                판.켜진PC들[번호] = new 켜진PC
                {
                    번호 = 번호, Ip = 입력.Ip, LocalIps = 입력.LocalIps, WinVer = 입력.WinVer,
                    PcName = 입력.PcName, WinUser = 입력.WinUser, 켜진때 = 상태.지금().ToUnixTimeSeconds(),
                };
                foreach (var g in 그고객들) { g.지운때 = null; g.남겨둠 = null; }   // 다시 켜면 지운 표시는 사라진다
                break;
            case "install-start":
                판.설치들.Add(new 설치 { 번호 = 번호, 시작 = 상태.지금() });
                break;
            case "install-end":
                var 그설치 = 판.설치들.LastOrDefault(s => s.번호 == 번호 && s.끝 == null);
                if (그설치 == null) return 상태.말(409, "시작한 설치가 없습니다.");
                var 새번호 = 상태.숫자만(입력.NewId);
                그설치.끝 = 상태.지금();
                그설치.새번호 = 새번호.Length > 0 ? 새번호 : null;
                var 그 = 그고객들.FirstOrDefault();
                if (그 != null)
                {
                    그설치.고객Id = 그.Id;
                    if (그설치.새번호 != null) 그.번호 = 그설치.새번호;
                    if (!그.무인) { 그.무인 = true; 그.무인비번 = 상태.아무글(12); }   // 설치한 프로그램은 무인 접속으로 다시 받는다
                }
                if (그설치.새번호 != null && 판.켜진PC들.Remove(번호, out var 켜진))
                {
                    켜진.번호 = 그설치.새번호;
                    판.켜진PC들[그설치.새번호] = 켜진;
                }
                break;
            case "removed":
                foreach (var g in 그고객들) { g.지운때 = 상태.때글(상태.지금()); g.남겨둠 = false; }
                판.켜진PC들.Remove(번호);
                break;
            default:
                return 상태.말(400, "모르는 event 입니다: on, install-start, install-end, removed");
        }
        return 상태.됐다();
    }
});

// ── 회사 설정 ──
api.MapGet("/settings", (HttpContext c) => 로그인한(c, 나 => Results.Json(판.회사설정글())));
api.MapPut("/settings", (HttpContext c, 회사설정입력 입력) => 로그인한(c, 나 =>
{
    판.바탕아이콘 = 입력.DesktopShortcut;
    if (입력.DesktopShortcutName != null) 판.바탕아이콘이름 = 입력.DesktopShortcutName.Trim();
    return Results.Json(판.회사설정글());
}, 관리자만: true));

// ── 오류 보고 ──
api.MapPost("/error-report", async (HttpContext c) =>
{
    var 글 = await new StreamReader(c.Request.Body).ReadToEndAsync();
    try { using (JsonDocument.Parse(글)) { } }
    catch (JsonException) { return 상태.말(400, "JSON 이 아닙니다."); }
    lock (판) 판.오류보고들.Add(글);
    return 상태.됐다();
});
api.MapGet("/error-report", () =>
{
    lock (판) return Results.Text("[" + string.Join(",", 판.오류보고들) + "]", "application/json");
});

app.Run();
return 0;

// ───────────────────────── 메모리 속 상태 ─────────────────────────

class 직원
{
    public int Id;
    public string 아이디, 이름, 비밀번호;
    public bool 관리자, 중지, 바꿔야함;
    public int? 한도;
}

class 고객
{
    public int Id;
    public string 이름, 번호, 메모, 무인비번, 마지막접속, 지운때;
    public bool 무인, 숨김;
    public bool? 남겨둠;
    public int? 담당;
}

class PC
{
    public int Id, 직원Id;
    public string 번호, 메모;
    public DateTimeOffset 만든때;
    public DateTimeOffset? 끝나는때;   // null 이면 풀리지 않음(관리자가 넣은 PC)
}

class 기록
{
    public int Id, 직원Id;
    public int? 고객Id;
    public string 때, 종류, 직원이름, 번호, 적은것;
}

class 켜진PC
{
    public string 번호, Ip, WinVer, PcName, WinUser, 지원중, 지원끝;
    public List<string> LocalIps;
    public long 켜진때;   // 유닉스 초 — 방금켜진문구.몇분전 이 초로 뺀다
}

class 설치
{
    public string 번호, 새번호;
    public DateTimeOffset 시작;
    public DateTimeOffset? 끝;
    public int 고객Id;
}

record 로그인입력(string LoginId, string Password);
record 새비밀번호입력(string CurrentPassword, string NewPassword);
record 번호입력(string RustdeskId, string Memo);
record 켬입력(bool On);
record 기록입력(int? CustomerId, string RustdeskId);
record 적기입력(string Note);
record 직원입력(string LoginId, string Name, bool IsAdmin);
record 중지입력(bool Disabled);
record 관리자입력(bool IsAdmin);
record 한도입력(int? Limit);
record 빼기입력(string RustdeskId, string Kind);
record 회사설정입력(bool DesktopShortcut, string DesktopShortcutName);
record 알림입력(string Event, string RustdeskId, string NewId, string Ip, List<string> LocalIps, string WinVer, string PcName, string WinUser);

class 상태
{
    public readonly List<직원> 직원들 = new();
    public readonly List<고객> 고객들 = new();
    public readonly List<PC> PC들 = new();
    public readonly List<기록> 기록들 = new();
    public readonly Dictionary<string, 켜진PC> 켜진PC들 = new();
    public readonly List<설치> 설치들 = new();
    public readonly Dictionary<string, int> 표식들 = new();
    public readonly List<string> 오류보고들 = new();
    public bool 바탕아이콘;
    public string 바탕아이콘이름;
    private int 마지막번호;

    public 상태(string 관리자아이디, string 관리자비밀번호)
    {
        직원들.Add(new 직원 { Id = 다음번호(), 아이디 = 관리자아이디, 이름 = "관리자", 비밀번호 = 관리자비밀번호, 관리자 = true });
    }

    public int 다음번호() => ++마지막번호;

    // 한국 시각(+09:00)의 ISO 줄. 접속 기록은 앞 10 글자(한국 날짜)로 거른다.
    public static DateTimeOffset 지금() => DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(9));
    public static string 때글(DateTimeOffset 때) => 때.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
    public static string 숫자만(string 글) => new string((글 ?? "").Where(char.IsAsciiDigit).ToArray());
    public static string 아무글(int 길이) => RandomNumberGenerator.GetString("abcdefghjkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789", 길이);

    public static IResult 말(int 코드, string 글) => Results.Json(new { message = 글 }, statusCode: 코드);
    public static IResult 없다() => 말(404, "찾을 수 없습니다. 목록을 새로 읽어 주세요.");
    public static IResult 됐다() => Results.Json(new { ok = true, at = 때글(지금()) });

    // ── 표식 ──
    public static string 표식(HttpContext c)
    {
        var 머리 = c.Request.Headers.Authorization.ToString();
        return 머리.StartsWith("Bearer ", StringComparison.Ordinal) ? 머리.Substring(7) : "";
    }
    public 직원 표식주인(HttpContext c) => 표식들.TryGetValue(표식(c), out var id) ? 직원찾기(id) : null;
    public string 표식주기(직원 그)
    {
        var 새 = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        표식들[새] = 그.Id;
        return 새;
    }
    public void 표식거두기(int 직원Id)
    {
        foreach (var k in 표식들.Where(kv => kv.Value == 직원Id).Select(kv => kv.Key).ToList()) 표식들.Remove(k);
    }

    // ── 직원 ──
    public 직원 직원찾기(int id) => 직원들.FirstOrDefault(s => s.Id == id);
    public IEnumerable<PC> 살아있는PC(int 직원Id) => PC들.Where(p => p.직원Id == 직원Id && (p.끝나는때 == null || p.끝나는때 > 지금()));
    public int 맡은수(int 직원Id) => 고객들.Count(g => !g.숨김 && g.담당 == 직원Id);
    public object 직원글(직원 s) => new
    {
        id = s.Id, loginId = s.아이디, name = s.이름, isAdmin = s.관리자, disabled = s.중지, mustChangePw = s.바꿔야함,
        pcCount = 살아있는PC(s.Id).Count(), customerLimit = s.한도, customerCount = 맡은수(s.Id),
    };
    public static object PC글(PC p) => new
    {
        id = p.Id, rustdeskId = p.번호, memo = p.메모, createdAt = 때글(p.만든때),
        expiresAt = p.끝나는때 is { } 끝 ? 때글(끝) : null,
    };

    public IResult PC저장(int 직원Id, PC 고칠것, 번호입력 입력)
    {
        var 번호 = 숫자만(입력.RustdeskId);
        var 메모 = (입력.Memo ?? "").Trim();
        if (번호.Length < 6 || 번호.Length > 16) return 말(400, "RustDesk 번호가 자릿수에 맞지 않습니다.");
        if (메모.Length > 60) return 말(400, "메모가 너무 깁니다. 60자 안으로 줄여 주세요.");
        if (살아있는PC(직원Id).Any(p => p != 고칠것 && p.번호 == 번호)) return 말(409, "이미 등록된 PC 번호입니다.");
        if (고칠것 == null) PC들.Add(고칠것 = new PC { Id = 다음번호(), 직원Id = 직원Id, 만든때 = 지금() });
        고칠것.번호 = 번호;
        고칠것.메모 = 메모;
        return Results.Json(PC글(고칠것));
    }

    // ── 고객: 관리자는 모두, 직원은 자기가 맡은 것만 본다 ──
    public bool 보이나(직원 나, 고객 g) => !g.숨김 && (나.관리자 || g.담당 == 나.Id);
    public 고객 내고객(직원 나, int id) => 고객들.FirstOrDefault(g => g.Id == id && 보이나(나, g));
    public object 고객글(고객 g) => new
    {
        id = g.Id, name = g.이름, rustdeskId = g.번호, memo = g.메모, unattended = g.무인, lastAccessAt = g.마지막접속,
        ownerStaffId = g.담당, ownerName = g.담당 is int d ? 직원찾기(d)?.이름 : null, wipedAt = g.지운때, wipeKept = g.남겨둠,
    };

    public IResult 고객저장(직원 나, 고객 고칠것, JsonObject 입력)
    {
        var 이름 = ((string)입력["name"] ?? "").Trim();
        var 번호 = 숫자만((string)입력["rustdeskId"]);
        var 메모 = ((string)입력["memo"] ?? "").Trim();
        if (이름.Length == 0 || 이름.Length > 60) return 말(400, "고객 이름을 60자 안으로 넣어 주세요.");
        if (번호.Length < 6 || 번호.Length > 16) return 말(400, "RustDesk 번호가 자릿수에 맞지 않습니다.");
        if (메모.Length > 200) return 말(400, "메모가 너무 깁니다. 200자 안으로 줄여 주세요.");
        if (고객들.Any(g => !g.숨김 && g != 고칠것 && g.번호 == 번호)) return 말(409, "이미 같은 번호의 거래처가 있습니다.");
        int? 담당 = 고칠것 != null ? 고칠것.담당 : 나.Id;
        if (나.관리자 && 입력.ContainsKey("ownerStaffId"))   // 담당은 관리자만 바꾼다(CustomerOwnerInput)
        {
            담당 = (int?)입력["ownerStaffId"];
            if (담당 is int d && 직원찾기(d) == null) return 말(400, "그 직원이 없습니다. 직원 목록을 새로 읽어 주세요.");
        }
        // 한도는 맡는 직원이 관리자가 아닐 때만 본다 — 이미 맡은 거래처를 고치는 것은 세지 않는다.
        if (담당 is int 맡을이 && 직원찾기(맡을이) is { 관리자: false, 한도: int 한도 } 그 && (고칠것 == null || 고칠것.담당 != 맡을이))
        {
            int 가진수 = 맡은수(맡을이);
            if (가진수 >= 한도)
                return 말(409, 그.이름 + " 님이 등록할 수 있는 거래처는 " + 한도 + "곳까지입니다(지금 " + 가진수 + "곳). 더 필요하면 관리자에게 한도를 늘려 달라고 말해 주세요.");
        }
        if (고칠것 == null) 고객들.Add(고칠것 = new 고객 { Id = 다음번호() });
        고칠것.이름 = 이름;
        고칠것.번호 = 번호;
        고칠것.메모 = 메모;
        고칠것.담당 = 담당;
        return Results.Json(고객글(고칠것));
    }

    // ── 접속 기록 ──
    public 기록 기록남기기(직원 나, string 종류, 고객 그, string 번호)
    {
        var 줄 = new 기록 { Id = 다음번호(), 때 = 때글(지금()), 종류 = 종류, 직원Id = 나.Id, 직원이름 = 나.이름, 고객Id = 그?.Id, 번호 = 번호 };
        기록들.Add(줄);
        return 줄;
    }
    public object 기록글(기록 r) => new
    {
        id = r.Id, at = r.때, kind = r.종류, staffId = r.직원Id, customerId = r.고객Id, rustdeskId = r.번호,
        staffName = r.직원이름, customerName = r.고객Id is int g ? 고객들.FirstOrDefault(x => x.Id == g)?.이름 : null, note = r.적은것,
    };

    public object 회사설정글() => new { desktopShortcut = 바탕아이콘, desktopShortcutName = 바탕아이콘이름 };
}
