using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace SupportConsole.Core
{
    /// <summary>
    /// 서버 API 에 말을 거는 도구. 화면의 어디에서든 이 도구를 쓰고, 도구는 다시
    /// ApiResult 를 돌려줘서 화면은 "성공/실패" 만 알면 됩니다.
    ///
    ///   네트워크가 안 되거나 서버가 꺼져 있어도 프로그램이 멈추거나 죽으면
    ///   안 됩니다. 그래서 통신 실패는 예외 대신 실패 결과로 돌려줍니다.
    /// </summary>
    public class ApiClient
    {
        private readonly HttpClient _http;
        private readonly string _baseUrl;     // 끝의 / 없음

        /// <summary>로그인 뒤 받은 표식. 이후 모든 요청에 실려 갑니다.</summary>
        public string Token { get; set; }

        /// <summary>
        /// 통신 실패를 한 줄로 남기는 자리. 이 줄이 어디로 갈지는 화면이 정하고,
        /// 줄의 꼴은 실패한줄 이 정합니다. null 이면 조용히 지나갑니다.
        /// </summary>
        public static Action<string> 실패기록 { get; set; }

        public ApiClient(string baseUrl)
        {
            _baseUrl = baseUrl.TrimEnd('/');
            // .NET 4.x 는 기본이 TLS1.0/1.1 일 수 있어 Tls12 를 켜 둡니다.
            try
            {
                // The |= adds TLS 1.2 to whatever protocols are already enabled; the setting is
                // process-wide, so it also affects every other HTTP caller in the program.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
            catch (NotSupportedException) { }
            // One HttpClient per ApiClient, reused for every request; a server that has not
            // answered within 20 seconds ends up in the Offline branch of Send.
            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        }

        private HttpRequestMessage Build(HttpMethod m, string path, object body)
        {
            // 본문은 먼저 글(JSON 문자열)로 만들어 StringContent 에 담습니다.
            // 글로 만들지 못하면 null 을 돌려줍니다.
            string json = null;
            if (body != null)
            {
                json = Json.From(body);
                // A null here means the body could not be serialized; Send turns this into a
                // non-offline failure, so it is never queued as an unreachable-server case.
                if (json == null) return null;
            }
            var req = new HttpRequestMessage(m, _baseUrl + path);
            // The header is added only when a token exists, so /login and /health go out without
            // one.
            if (!string.IsNullOrEmpty(Token))
                req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Token);
            if (json != null)
                req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            return req;
        }

        // 통신 실패를 남기는 줄. 남기는 일은 콜백에 맡기고, 여기는 만들기만 합니다.
        private static void 실패를기록에(HttpMethod m, string path, Exception 예외)
        {
            // The callback belongs to the UI and may throw; swallowing here keeps a logging
            // failure from replacing the Offline result that Send is about to return.
            try
            {
                // Reading the static into a local first means a concurrent reset to null between
                // the check and the call cannot cause a NullReferenceException.
                var f = 실패기록;
                if (f != null) f(실패한줄(m, path, 예외));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// 실패를 남기는 줄을 만듭니다.
        ///
        /// 줄의 꼴: <c>"GET /health | WebException: ... [SecureChannelFailure]"</c>
        ///  • <b>메서드</b> + 한 칸 + <b>경로</b>.
        ///  • <b>쿼리(?)는 자릅니다</b>: 경로만 남깁니다.
        ///  • <b>예외 사슬을 | 로 잇습니다</b>: InnerException 까지 남기고,
        ///    WebException 이면 Status 를 덧붙입니다.
        /// </summary>
        public static string 실패한줄(HttpMethod m, string path, Exception 예외)
        {
            var sb = new StringBuilder();
            var p = path ?? "";
            int q = p.IndexOf('?');
            // The query is cut so values such as rd_id or date ranges never reach the log;
            // "/install-status?rd_id=123" becomes "/install-status?…".
            if (q >= 0) p = p.Substring(0, q) + "?…";
            sb.Append(m == null ? "?" : m.Method).Append(' ').Append(p);
            // 예외 사슬(한 줄, 깊이 5 — 비정상 사슬에도 줄이 끝남을 보장).
            Exception e = 예외;
            // The depth cap of 5 keeps the line bounded even for a very long or self-referencing
            // InnerException chain.
            for (int depth = 0; e != null && depth < 5; e = e.InnerException, depth++)
            {
                sb.Append(" | ").Append(e.GetType().Name).Append(": ")
                  .Append((e.Message ?? "").Replace("\r\n", " ").Replace("\n", " "));
                var w = e as WebException;
                if (w != null) sb.Append(" [").Append(w.Status).Append(']');
            }
            return sb.ToString();
        }

        private async Task<ApiResult<T>> Send<T>(HttpMethod m, string path, object body)
            where T : class
        {
            HttpResponseMessage res;
            string text;
            try
            {
                var req = Build(m, path, body);
                // 글로 못 만든 본문은 오프라인이 *아닌* 실패로 돌려줍니다.
                if (req == null)
                    return ApiResult<T>.Bad("보낼 내용을 만들지 못했습니다. 입력한 내용을 확인한 뒤 다시 눌러 주세요.");
                // ConfigureAwait(false) lets this run without the WPF dispatcher; callers that
                // touch UI after awaiting must return to the UI thread themselves.
                res = await _http.SendAsync(req).ConfigureAwait(false);
                text = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // 통신·서버 장애는 실패 줄을 남기고 Offline 결과로 돌려줍니다.
                실패를기록에(m, path, e);
                return new ApiResult<T>
                {
                    Ok = false, Offline = true,
                    Message = "서버에 연결할 수 없습니다. 인터넷 연결과 설정의 서버 주소를 확인한 뒤 다시 눌러 주세요."
                };
            }
            // Only exceptions count as Offline; any HTTP response, including 500, is treated as a
            // server answer and gets Offline = false.
            if (res.IsSuccessStatusCode)
            {
                var v = Json.To<T>(text);
                // 성공 코드인데 내용을 읽지 못하면 실패로 돌려줍니다.
                if (v == null) return ApiResult<T>.Bad("서버가 보낸 내용을 읽지 못했습니다. 잠시 뒤 다시 시도해 주세요.");
                return ApiResult<T>.Good(v);
            }
            // Error bodies are parsed on a best-effort basis; if the text is not JSON, err is null
            // and the generic message with RetryAfterSec 0 is used.
            var err = Json.To<ErrorBody>(text);
            var ret = new ApiResult<T>
            {
                Ok = false,
                Message = err != null && !string.IsNullOrEmpty(err.Message)
                    ? err.Message : "처리하지 못했습니다. 잠시 뒤 다시 시도해 주세요.",
                RetryAfterSec = err != null ? err.RetryAfterSec : 0,
                MustChangePw = err != null && err.MustChangePw,
            };
            // Only 401 sets NeedLogin; 403 and other codes stay ordinary failures.
            if (res.StatusCode == HttpStatusCode.Unauthorized) ret.NeedLogin = true;
            return ret;
        }

        public Task<ApiResult<OkBody>> HealthAsync()
        {
            return Send<OkBody>(HttpMethod.Get, "/health", null);
        }

        public async Task<ApiResult<LoginResult>> LoginAsync(string loginId, string password)
        {
            // 표식은 응답에서 받아 저장합니다.
            var r = await Send<LoginResult>(HttpMethod.Post, "/login",
                new LoginInput { LoginId = loginId, Password = password }).ConfigureAwait(false);
            // 틀린 비밀번호(401)는 "다시 로그인하세요"가 아니라 "비밀번호가 틀렸어요"
            // 입니다.
            r.NeedLogin = false;
            if (!r.Ok) return r;
            // 서버가 표식을 안 주면 로그인이 안 된 것입니다.
            if (string.IsNullOrEmpty(r.Value.Token))
                return ApiResult<LoginResult>.Bad("로그인은 됐는데 서버가 필요한 정보를 주지 않았습니다. 잠시 뒤 다시 시도해 주세요.");
            // The token is stored only after a successful response that actually carries one; a
            // failed login leaves any earlier token in place.
            Token = r.Value.Token;
            return r;
        }

        // 서버에 로그아웃을 알립니다.
        public Task<ApiResult<OkBody>> LogoutAsync()
        {
            return Send<OkBody>(HttpMethod.Post, "/logout", null);
        }

        public Task<ApiResult<Staff>> GetMeAsync()
        {
            return Send<Staff>(HttpMethod.Get, "/me", null);
        }

        public async Task<ApiResult<PasswordChanged>> ChangeMyPasswordAsync(
            string currentPassword, string newPassword)
        {
            // 현재 비밀번호는 있을 때만 싣습니다.
            var body = new NewPasswordInput { NewPassword = newPassword };
            // The field is left null rather than set to "" when no current password is given,
            // which covers forced changes after a reset.
            if (!string.IsNullOrEmpty(currentPassword)) body.CurrentPassword = currentPassword;
            var r = await Send<PasswordChanged>(HttpMethod.Post, "/me/password", body)
                .ConfigureAwait(false);
            if (!r.Ok) return r;
            if (!string.IsNullOrEmpty(r.Value.Token))
            {
                Token = r.Value.Token;   // 이 PC 는 바꾼 참에 새 표식을 받아 계속 씁니다.
            }
            else
            {
                // 응답에 표식이 없으면 옛 표식을 지우고 다시 로그인하게 합니다.
                Token = null;
                return new ApiResult<PasswordChanged>
                {
                    Ok = false, NeedLogin = true,
                    Message = "비밀번호를 바꿨습니다. 새 비밀번호로 다시 로그인해 주세요."
                };
            }
            return r;
        }

        public Task<ApiResult<System.Collections.Generic.List<Customer>>> GetCustomersAsync()
        {
            return Send<System.Collections.Generic.List<Customer>>(
                HttpMethod.Get, "/customers", null);
        }

        public Task<ApiResult<Customer>> AddCustomerAsync(CustomerInput c)
        {
            return Send<Customer>(HttpMethod.Post, "/customers", c);
        }

        public Task<ApiResult<Customer>> EditCustomerAsync(int id, CustomerInput c)
        {
            return Send<Customer>(HttpMethod.Put, "/customers/" + id, c);
        }

        public Task<ApiResult<DeleteResult>> HideCustomerAsync(int id)
        {
            return Send<DeleteResult>(HttpMethod.Delete, "/customers/" + id, null);
        }

        // 지운 PC — 비우기/남겨두기
        public Task<ApiResult<Customer>> ClearWipedAsync(int id)
        {
            return Send<Customer>(HttpMethod.Delete, "/customers/" + id + "/wiped", null);
        }

        public Task<ApiResult<Customer>> KeepWipedAsync(int id)
        {
            return Send<Customer>(HttpMethod.Post, "/customers/" + id + "/wiped/keep", null);
        }

        public Task<ApiResult<CountBody>> GetLogCountAsync(int id)
        {
            return Send<CountBody>(HttpMethod.Get, "/customers/" + id + "/log-count", null);
        }

        public Task<ApiResult<UnattendedResult>> SetUnattendedAsync(int id, bool on)
        {
            return Send<UnattendedResult>(HttpMethod.Post, "/customers/" + id + "/unattended",
                new UnattendedInput { On = on });
        }

        public Task<ApiResult<PasswordBody>> GetUnattendedPasswordAsync(int id)
        {
            return Send<PasswordBody>(HttpMethod.Get, "/customers/" + id + "/password", null);
        }

        public Task<ApiResult<InstallStatus>> GetInstallStatusAsync(string rustdeskId)
        {
            // 번호는 숫자만 남겨 보냅니다.
            return Send<InstallStatus>(HttpMethod.Get,
                "/install-status?rd_id=" + RustDesk.Digits(rustdeskId), null);
        }

        public Task<ApiResult<AccessRecorded>> RecordAccessAsync(int customerId)
        {
            return Send<AccessRecorded>(HttpMethod.Post, "/access-log",
                new AccessLogInput { CustomerId = customerId });
        }

        public Task<ApiResult<AccessRecorded>> RecordAccessByNumberAsync(string rustdeskId)
        {
            // 숫자가 하나도 없는 번호는 보내지 않고 바로 실패로 돌려줍니다.
            var rd = RustDesk.Digits(rustdeskId);
            // Checked before any network call, so this failure is neither Offline nor logged.
            if (rd.Length == 0)
                return Task.FromResult(ApiResult<AccessRecorded>.Bad(
                    "고객 번호가 올바르지 않습니다. RustDesk 화면에 보이는 숫자를 그대로 넣어 주세요."));
            return Send<AccessRecorded>(HttpMethod.Post, "/access-log",
                new AccessLogInput { RustdeskId = rd });
        }

        // 접속 기록에 메모를 붙입니다.
        public Task<ApiResult<AccessLogRow>> SetAccessNoteAsync(int logId, string note)
        {
            return Send<AccessLogRow>(HttpMethod.Post, "/access-log/" + logId + "/note",
                new NoteInput { Note = note ?? "" });
        }

        // 있는 조건만 쿼리로 붙입니다.
        private static string 조건붙이기(string path, string from, string to,
            int? customerId, int? limit)
        {
            var q = new System.Collections.Generic.List<string>();
            // Dates are escaped because they may contain ':' or '+'; customerId and limit are
            // integers and need no escaping.
            if (!string.IsNullOrEmpty(from)) q.Add("from=" + Uri.EscapeDataString(from));
            if (!string.IsNullOrEmpty(to))   q.Add("to=" + Uri.EscapeDataString(to));
            if (customerId.HasValue) q.Add("customerId=" + customerId.Value);
            if (limit.HasValue)      q.Add("limit=" + limit.Value);
            return path + (q.Count > 0 ? "?" + string.Join("&", q) : "");
        }

        // 조회 기간(from/to)만 붙입니다.
        private static string DateQuery(string path, string from, string to)
        {
            return 조건붙이기(path, from, to, null, null);
        }

        // 조회 기간·고객·개수 조건. 비어 있거나 null 인 조건은 붙이지 않습니다.
        public Task<ApiResult<AccessLogPage>> GetAccessLogAsync(
            string from, string to, int? customerId = null, int? limit = null)
        {
            return Send<AccessLogPage>(HttpMethod.Get,
                조건붙이기("/access-log", from, to, customerId, limit), null);
        }

        // 관리 활동 기록.
        public Task<ApiResult<AdminLogPage>> GetAdminLogAsync(string from, string to)
        {
            return Send<AdminLogPage>(HttpMethod.Get,
                DateQuery("/admin-log", from, to), null);
        }

        public Task<ApiResult<System.Collections.Generic.List<Staff>>> GetStaffAsync()
        {
            return Send<System.Collections.Generic.List<Staff>>(HttpMethod.Get, "/staff", null);
        }

        public Task<ApiResult<StaffCreated>> AddStaffAsync(StaffInput s)
        {
            return Send<StaffCreated>(HttpMethod.Post, "/staff", s);
        }

        public Task<ApiResult<TempPasswordBody>> ResetStaffPasswordAsync(int id)
        {
            return Send<TempPasswordBody>(HttpMethod.Post, "/staff/" + id + "/reset-password", null);
        }

        public Task<ApiResult<OkBody>> SetStaffDisabledAsync(int id, bool disabled)
        {
            return Send<OkBody>(HttpMethod.Post, "/staff/" + id + "/disabled",
                new DisabledInput { Disabled = disabled });
        }

        public Task<ApiResult<Staff>> SetStaffAdminAsync(int id, bool isAdmin)
        {
            return Send<Staff>(HttpMethod.Post, "/staff/" + id + "/admin",
                new AdminInput { IsAdmin = isAdmin });
        }

        // 이 직원의 고객 등록 한도. null 이면 한도 없음.
        public Task<ApiResult<Staff>> SetCustomerLimitAsync(int id, int? limit)
        {
            return Send<Staff>(HttpMethod.Post, "/staff/" + id + "/customer-limit",
                new CustomerLimitInput { Limit = limit });
        }

        // 이 직원이 만든 고객·백업 PC 의 수.
        public Task<ApiResult<StaffCounts>> GetStaffCountsAsync(int id)
        {
            return Send<StaffCounts>(HttpMethod.Get, "/staff/" + id + "/counts", null);
        }

        public Task<ApiResult<OkBody>> DeleteStaffAsync(int id)
        {
            return Send<OkBody>(HttpMethod.Delete, "/staff/" + id, null);
        }

        // 한 직원의 백업 PC 목록.
        public Task<ApiResult<System.Collections.Generic.List<StaffPc>>> GetStaffPcsAsync(int staffId)
        {
            return Send<System.Collections.Generic.List<StaffPc>>(
                HttpMethod.Get, "/staff/" + staffId + "/pcs", null);
        }

        public Task<ApiResult<StaffPc>> AddStaffPcAsync(int staffId, StaffPcInput pc)
        {
            return Send<StaffPc>(HttpMethod.Post, "/staff/" + staffId + "/pcs", pc);
        }

        public Task<ApiResult<StaffPc>> EditStaffPcAsync(int staffId, int pcId, StaffPcInput pc)
        {
            return Send<StaffPc>(HttpMethod.Put, "/staff/" + staffId + "/pcs/" + pcId, pc);
        }

        public Task<ApiResult<OkBody>> DeleteStaffPcAsync(int staffId, int pcId)
        {
            return Send<OkBody>(HttpMethod.Delete, "/staff/" + staffId + "/pcs/" + pcId, null);
        }

        // 자기 백업 PC 목록.
        public Task<ApiResult<System.Collections.Generic.List<StaffPc>>> GetMyPcsAsync()
        {
            return Send<System.Collections.Generic.List<StaffPc>>(HttpMethod.Get, "/my-pcs", null);
        }

        // 최근 PC 목록.
        public Task<ApiResult<RecentPeers>> GetRecentPeersAsync()
        {
            return Send<RecentPeers>(HttpMethod.Get, "/recent-peers", null);
        }

        // 최근 PC 목록에서 그 PC 를 지움 — 창닫기 이면 Kind 를 "close" 로 보냅니다.
        public Task<ApiResult<OkBody>> DoneRecentPeerAsync(string rustdeskId, bool 창닫기 = false)
        {
            return Send<OkBody>(HttpMethod.Post, "/recent-peers/done",
                new RecentPeerDone { RustdeskId = rustdeskId, Kind = 창닫기 ? "close" : null });
        }

        // 자기 백업 PC 를 지웁니다.
        public Task<ApiResult<OkBody>> DeleteMyPcAsync(int pcId)
        {
            return Send<OkBody>(HttpMethod.Delete, "/my-pcs/" + pcId, null);
        }

        // 자기 백업 PC 등록 — 번호만.
        public Task<ApiResult<StaffPc>> RegisterMyPcAsync(string rustdeskId)
        {
            return Send<StaffPc>(HttpMethod.Post, "/my-pcs",
                new MyPcInput { RustdeskId = rustdeskId });
        }

        // 회사 설정.
        public Task<ApiResult<CompanySettings>> GetCompanySettingsAsync()
        {
            return Send<CompanySettings>(HttpMethod.Get, "/settings", null);
        }

        // 저장한 뒤 서버가 돌려준 설정으로 돌아옵니다.
        public Task<ApiResult<CompanySettings>> SaveCompanySettingsAsync(
            bool desktopShortcut, string desktopShortcutName)
        {
            return Send<CompanySettings>(HttpMethod.Put, "/settings", new CompanySettingsInput
            {
                DesktopShortcut = desktopShortcut,
                DesktopShortcutName = desktopShortcutName,
            });
        }
    }

    /// <summary>서버 요청의 결과. 화면은 Ok 와 Message 만 보면 됩니다.</summary>
    public class ApiResult<T> where T : class
    {
        /// <summary>
        /// Value is set only by Good; when Ok is false it is null, and callers must check Ok before
        /// reading it.
        /// </summary>
        public bool Ok { get; set; }
        public T Value { get; set; }
        public string Message { get; set; }
        public bool NeedLogin { get; set; }
        public bool MustChangePw { get; set; }
        public bool Offline { get; set; }
        public int RetryAfterSec { get; set; }

        public static ApiResult<T> Good(T v)
        {
            return new ApiResult<T> { Ok = true, Value = v };
        }

        public static ApiResult<T> Bad(string message)
        {
            return new ApiResult<T> { Ok = false, Message = message };
        }
    }
}
