/*
 * Integration tests that drive ApiClient against one shared ServerStub, in the order the windows
 * call it. They cover customer lists and cache, limits, hiding, access logs, offline queueing,
 * unattended passwords, install reports, online PCs and wiped customers. Each test makes its own
 * customers with random IDs through 서버걸음, so tests on the same server don't see each other's data.
 * Events from a customer PC are simulated with _서버.알리기. Cache files go to a temp folder per
 * instance, removed in Dispose.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using SupportConsole.Core;
using SupportConsole.Ui;
using Xunit;

namespace SupportConsole.Tests
{
    [Collection("서버 대역")]
    public class ServerCustomerTests : IDisposable
    {
        private readonly ServerStub _서버;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own cache folder.
        /// </summary>
        private readonly string _폴더 = Path.Combine(Path.GetTempPath(), "h8-cache-" + Guid.NewGuid().ToString("N"));

        public ServerCustomerTests(ServerStub 서버) { _서버 = 서버; }

        public void Dispose()
        {
            // The check is needed because only some tests write to the cache.
            if (Directory.Exists(_폴더)) Directory.Delete(_폴더, true);
        }

        private Task<ApiClient> 관리자로() => 서버걸음.관리자로(_서버);

        /// <summary>
        /// SingleOrDefault returns null once the PC has been removed from the recent list.
        /// </summary>
        private async Task<RecentPeer> 켜진PC(ApiClient api, string 번호) =>
            (await api.GetRecentPeersAsync()).Value.Peers.SingleOrDefault(p => p.RustdeskId == 번호);

        [Fact]
        public async Task 고객목록을_받아_Cache에_두고_거르고_줄세운다()
        {
            // A fresh staff member owns only the two customers made below, so the count of 2 is
            // exact.
            var (api, 나) = await 서버걸음.새직원으로(_서버, await 관리자로());
            var 나무 = await 서버걸음.거래처넣기(api, "나무 가게");
            var 가나 = await 서버걸음.거래처넣기(api, "가나 상사");
            // Only 나무 has an access, so it comes first when sorted by recent use.
            await api.RecordAccessAsync(나무.Id);

            var 목록 = (await api.GetCustomersAsync()).Value;   // 직원은 자기가 맡은 것만 본다
            Assert.Equal(2, 목록.Count);
            // SaveCustomers returns null on success. Each Cache reads the same folder, keyed by
            // staff id.
            Assert.Null(new Cache(_폴더, 나.Id).SaveCustomers(목록));
            var 읽음 = new Cache(_폴더, 나.Id).LoadCustomers();
            // The cache is kept per staff id, so another id reads an empty list.
            Assert.Empty(new Cache(_폴더, 나.Id + 1000).LoadCustomers());
            Assert.Equal(new[] { 나무.Id, 가나.Id }, CustomerFilter.Sort(읽음, CustomerSort.Recent).Select(c => c.Id));
            // By name, 가나 sorts before 나무 (ㄱ before ㄴ), which is the reverse of the recent order
            // above.
            Assert.Equal(new[] { 가나.Id, 나무.Id }, CustomerFilter.Sort(읽음, CustomerSort.Name).Select(c => c.Id));
            Assert.Equal(나무.Id, CustomerFilter.Apply(읽음, "나무").Single().Id);
            // The filter also matches the customer's ID in its formatted display form.
            Assert.Equal(가나.Id, CustomerFilter.Apply(읽음, Fmt.RustdeskId(가나.RustdeskId)).Single().Id);
        }

        [Fact]
        public async Task 고객을_넣고_고친다_한도를_넘으면_거절한다()
        {
            var 관리자 = await 관리자로();
            // A limit of 1 means the second add below must fail.
            var (api, 나) = await 서버걸음.새직원으로(_서버, 관리자, 한도: 1);
            var 번호칸 = Fmt.RustdeskId(서버걸음.새번호());
            // The check runs on the formatted field text, and only the digits are sent to the
            // server.
            Assert.True(CustomerInputCheck.Apply("한빛 상회", 번호칸, "").Ok);
            var 넣음 = (await api.AddCustomerAsync(new CustomerInput { Name = "한빛 상회", RustdeskId = Fmt.Digits(번호칸), Memo = "" })).Value;
            Assert.Equal(나.Id, 넣음.OwnerStaffId);
            var 넘침 = await api.AddCustomerAsync(new CustomerInput { Name = "둘째", RustdeskId = 서버걸음.새번호(), Memo = "" });
            // The refusal message states the limit ("1곳").
            Assert.False(넘침.Ok);
            Assert.Contains("1곳", 넘침.Message);

            var 고침 = await api.EditCustomerAsync(넣음.Id, new CustomerInput { Name = "한빛 본점", RustdeskId = Fmt.Digits(번호칸), Memo = "2층" });
            Assert.Equal("한빛 본점", 고침.Value.Name);

            // 관리자가 담당을 바꿀 때(CustomerOwnerInput): 한도가 찬 직원에게는 못 넘기고, 담당 없음(null)은 그대로 간다
            var 관리자것 = await 서버걸음.거래처넣기(관리자, "관리자 거래처");
            CustomerOwnerInput 담당(int? 누구) => new CustomerOwnerInput { Name = 관리자것.Name, RustdeskId = 관리자것.RustdeskId, Memo = "", OwnerStaffId = 누구 };
            // An admin cannot hand a customer to a staff member who is at their limit. A null
            // owner is accepted and stays null.
            Assert.False((await 관리자.EditCustomerAsync(관리자것.Id, 담당(나.Id))).Ok);
            Assert.Null((await 관리자.EditCustomerAsync(관리자것.Id, 담당(null))).Value.OwnerStaffId);
        }

        [Fact]
        public async Task 고객을_숨기면_목록에서_빠지고_무인접속이_지워졌다고_알린다()
        {
            var api = await 관리자로();
            var 고객 = await 서버걸음.거래처넣기(api, "숨길 곳");
            await api.RecordAccessAsync(고객.Id);
            await api.SetUnattendedAsync(고객.Id, true);
            // One recorded access gives a log count of 1.
            Assert.Equal(1, (await api.GetLogCountAsync(고객.Id)).Value.Count);
            // The hide response reports the number of logs kept and that unattended access was
            // switched off.
            var 숨김 = (await api.HideCustomerAsync(고객.Id)).Value;
            Assert.True(숨김.Hidden);
            Assert.Equal(1, 숨김.LogCount);
            Assert.True(숨김.UnattendedCleared);
            Assert.DoesNotContain((await api.GetCustomersAsync()).Value, c => c.Id == 고객.Id);
        }

        [Fact]
        public async Task 접속은_거래처로도_번호로도_기록되고_최근것이_앞이다()
        {
            var api = await 관리자로();
            var 고객 = await 서버걸음.거래처넣기(api, "접속할 곳");
            var 기록 = (await api.RecordAccessAsync(고객.Id)).Value;
            // A successful record gets a positive id. Its time becomes the customer's
            // LastAccessAt.
            Assert.True(기록.Ok && 기록.Id > 0);
            Assert.Equal(기록.At, (await api.GetCustomersAsync()).Value.Single(c => c.Id == 고객.Id).LastAccessAt);
            var 낯선번호 = 서버걸음.새번호();
            // An access by a formatted number not tied to any customer is still accepted.
            Assert.True((await api.RecordAccessByNumberAsync(Fmt.RustdeskId(낯선번호))).Ok);

            var 지난것 = (await api.GetAccessLogAsync(null, null, 고객.Id, 10)).Value.Rows;   // ConnectWindow.지난접속불러오기
            // 고르기 with 5 returns this customer's single row, credited to the logged-in staff
            // member.
            Assert.Equal((await api.GetMeAsync()).Value.Name, Assert.Single(지난접속줄.고르기(지난것, 5)).직원);
            // Across all logs the newest comes first. That is the number-only access, which has no
            // CustomerId.
            var 맨앞 = (await api.GetAccessLogAsync(null, null)).Value.Rows[0];
            Assert.Equal(낯선번호, 맨앞.RustdeskId);
            Assert.Null(맨앞.CustomerId);
        }

        [Fact]
        public async Task 서버에_못닿은_접속은_Cache에_쌓았다가_PendingFlush가_보낸다()
        {
            var api = await 관리자로();
            var 나 = (await api.GetMeAsync()).Value;
            var 고객 = await 서버걸음.거래처넣기(api, "밀린 곳");
            var 듣개 = new TcpListener(IPAddress.Loopback, 0);
            듣개.Start();
            // The client is built while the port is held, and the listener stops next. Every call
            // then fails to connect.
            var 죽은 = new ApiClient("http://127.0.0.1:" + ((IPEndPoint)듣개.LocalEndpoint).Port + "/api");
            듣개.Stop();

            // A refused connection is reported as Offline, not as a server error.
            Assert.True((await 죽은.RecordAccessAsync(고객.Id)).Offline);
            var cache = new Cache(_폴더, 나.Id);   // ConnectWindow.기록남기기: 못 보낸 기록은 적어 둔다
            Assert.Null(cache.QueueAccess(고객.Id));
            Assert.Null(cache.QueueAccessByNumber(서버걸음.새번호()));
            // SendAsync returns how many it sent: 0 while the server is unreachable, and both
            // entries stay queued.
            Assert.Equal(0, await PendingFlush.SendAsync(cache, 죽은.RecordAccessAsync, 죽은.RecordAccessByNumberAsync));
            Assert.Equal(2, cache.PendingCount());

            // 보내기 전에 거래처를 숨겨도 그 기록과 뒤에 밀린 기록이 함께 올라간다
            Assert.True((await api.HideCustomerAsync(고객.Id)).Value.Hidden);
            // Both entries go up even though the customer is now hidden, and the queue empties.
            Assert.Equal(2, await PendingFlush.SendAsync(cache, api.RecordAccessAsync, api.RecordAccessByNumberAsync));
            Assert.Equal(0, cache.PendingCount());
            // Only one row belongs to the customer, since the other queued entry was by number.
            Assert.Single((await api.GetAccessLogAsync(null, null, 고객.Id, 10)).Value.Rows);
        }

        [Fact]
        public async Task 접속기록에_적어둔다()
        {
            var api = await 관리자로();
            var 고객 = await 서버걸음.거래처넣기(api, "적을 곳");
            var id = (await api.RecordAccessAsync(고객.Id)).Value.Id;
            // 다듬기 trims and joins lines: "  프린터\n고침 " becomes "프린터 고침", and the server stores that
            // note.
            Assert.Equal("프린터 고침", (await api.SetAccessNoteAsync(id, 적기.다듬기("  프린터\n고침 "))).Value.Note);
            var 줄 = (await api.GetAccessLogAsync(null, null, 고객.Id, 10)).Value.Rows.Single();
            Assert.Equal("프린터 고침", new 지난접속줄(줄).내용);
        }

        [Fact]
        public async Task 무인접속을_켜면_새비밀번호가_오고_보면_기록에_남는다()
        {
            var api = await 관리자로();
            var 고객 = await 서버걸음.거래처넣기(api, "무인 곳");
            // Turning unattended access on returns a new password. Reading it again logs a
            // "password viewed" entry at the top of the log.
            var 켬 = (await api.SetUnattendedAsync(고객.Id, true)).Value;
            Assert.True(켬.Unattended);
            Assert.False(string.IsNullOrEmpty(켬.Password));
            Assert.Equal(켬.Password, (await api.GetUnattendedPasswordAsync(고객.Id)).Value.Password);
            var 맨앞 = (await api.GetAccessLogAsync(null, null, 고객.Id, 1)).Value.Rows[0];
            Assert.Equal("비밀번호 열어 봄", 접속기록문구.한일(맨앞.Kind));
            // Turning it on again issues a different password.
            Assert.NotEqual(켬.Password, (await api.SetUnattendedAsync(고객.Id, true)).Value.Password);

            // When it is off, the password is null and fetching it fails.
            var 끔 = (await api.SetUnattendedAsync(고객.Id, false)).Value;
            Assert.False(끔.Unattended);
            Assert.Null(끔.Password);
            Assert.False((await api.GetUnattendedPasswordAsync(고객.Id)).Ok);
        }

        [Fact]
        public async Task 설치소식을_읽어_다시연결할때를_고른다()
        {
            var api = await 관리자로();
            var 고객 = await 서버걸음.거래처넣기(api, "설치할 곳");
            await api.RecordAccessAsync(고객.Id);
            var 없음 = await api.GetInstallStatusAsync(고객.RustdeskId);
            // With no install events yet, a failed status is passed as null and the decision is to
            // leave things as they are.
            Assert.Equal(설치다음.그대로, 설치다시연결.판단(3, 없음.Ok ? 없음.Value : null, false));

            // After install-start, the status is found even when queried with the formatted ID,
            // and the decision is "installing".
            _서버.알리기("install-start", 고객.RustdeskId);
            var 도는중 = (await api.GetInstallStatusAsync(Fmt.RustdeskId(고객.RustdeskId))).Value;
            Assert.Equal(설치다음.설치중, 설치다시연결.판단(5, 도는중, false));

            var 새번호 = 서버걸음.새번호();
            // install-end with a new ID leads to a reconnect. The customer's stored ID is replaced
            // and an unattended password exists.
            _서버.알리기("install-end", 고객.RustdeskId, 새번호);
            var 끝 = (await api.GetInstallStatusAsync(고객.RustdeskId)).Value;
            Assert.Equal(설치다음.다시연결, 설치다시연결.판단(8, 끝, false));
            Assert.Equal(새번호, 끝.NewId);
            Assert.Equal(고객.Id, 끝.CustomerId);
            Assert.False(string.IsNullOrEmpty((await api.GetUnattendedPasswordAsync(끝.CustomerId)).Value.Password));
            Assert.Equal(새번호, (await api.GetCustomersAsync()).Value.Single(c => c.Id == 고객.Id).RustdeskId);
        }

        [Fact]
        public async Task 켜진PC를_읽고_지원중_지원끝을_보이고_빼면_사라진다()
        {
            var api = await 관리자로();
            var 번호 = 서버걸음.새번호();
            // An "on" report shows as available and "방금". With no customer it gets the unknown-PC
            // label, and the PC name is kept.
            _서버.알리기("on", 번호, PC이름: "경리-PC");
            var 답 = (await api.GetRecentPeersAsync()).Value;
            var 피 = 답.Peers.Single(p => p.RustdeskId == 번호);
            Assert.True(답.Available);
            Assert.Equal("방금", 방금켜진문구.몇분전(피.Since, 답.Now));
            Assert.Equal(방금켜진문구.처음보는PC, 방금켜진문구.이름(피));
            Assert.Equal("경리-PC", 피.PcName);

            var 내이름 = (await api.GetMeAsync()).Value.Name;
            // Accessing the number marks the PC as being supported by the caller. Done with true
            // switches it to finished.
            await api.RecordAccessByNumberAsync(번호);
            Assert.Equal("지원 중 · " + 내이름, 방금켜진문구.지원줄(await 켜진PC(api, 번호)));
            await api.DoneRecentPeerAsync(번호, true);   // 접속 창을 닫을 때
            Assert.Equal("지원 끝 · " + 내이름, 방금켜진문구.지원줄(await 켜진PC(api, 번호)));
            // Done without the flag removes the PC from the list.
            Assert.True((await api.DoneRecentPeerAsync(번호)).Ok);   // 「빼기」
            Assert.Null(await 켜진PC(api, 번호));
        }

        [Fact]
        public async Task 켜진PC를_거래처로_저장한다()
        {
            var api = await 관리자로();
            var 번호 = 서버걸음.새번호();
            _서버.알리기("on", 번호);
            var 피 = await 켜진PC(api, 번호);
            // The PC matches no customer, so saving it as one is offered with its ID pre-filled.
            Assert.Null(피.Customer);
            Assert.True(거래처로저장.권할수있나(피.RustdeskId));
            var 번호칸 = 거래처로저장.미리채울글(피.RustdeskId);   // CustomerEditWindow 가 미리 채운다
            Assert.True(CustomerInputCheck.Apply("새 거래처", 번호칸, "").Ok);
            Assert.True((await api.AddCustomerAsync(new CustomerInput { Name = "새 거래처", RustdeskId = Fmt.Digits(번호칸), Memo = "" })).Ok);
            // Once a customer has that ID, the online PC shows the customer name.
            Assert.Equal("새 거래처", 방금켜진문구.이름(await 켜진PC(api, 번호)));
        }

        [Fact]
        public async Task 접속기록을_기간으로_보고_많으면_잘렸다고_안다()
        {
            var api = await 관리자로();
            var 고객 = await 서버걸음.거래처넣기(api, "기간 곳");
            var 첫째 = (await api.RecordAccessAsync(고객.Id)).Value.Id;
            var 둘째 = (await api.RecordAccessAsync(고객.Id)).Value.Id;
            var 오늘 = 기간.한국오늘();
            // The default range ends today, so both accesses are listed, newest first.
            Assert.True(기간.보낼값(기간.기본시작(오늘), 오늘, out var from, out var to, out _));
            var 쪽 = (await api.GetAccessLogAsync(from, to)).Value;
            Assert.Equal(new[] { 둘째, 첫째 }, 쪽.Rows.Where(r => r.CustomerId == 고객.Id).Select(r => r.Id));
            // A range wholly in the future returns no rows.
            Assert.True(기간.보낼값(오늘.AddDays(1), 오늘.AddDays(2), out from, out to, out _));
            Assert.Empty((await api.GetAccessLogAsync(from, to)).Value.Rows);

            // A limit of 1 returns the newest row and sets Truncated, since more exist.
            var 하나만 = (await api.GetAccessLogAsync(null, null, 고객.Id, 1)).Value;
            Assert.Equal(둘째, Assert.Single(하나만.Rows).Id);
            Assert.True(하나만.Truncated);

            // 서버가 UTC(Z)로 보낸 때는 한국 시각(+9)으로 보인다
            var 밤 = new AccessLogRow { At = "2026-07-15T20:05:11Z" };
            Assert.Equal("2026-07-16 05:05", new 접속기록줄(밤).시각);
            Assert.Equal("2026-07-16", new 지난접속줄(밤).날짜);
        }

        [Fact]
        public async Task 프로그램을_지운_거래처를_묻고_두거나_뺀다()
        {
            var api = await 관리자로();
            var 둘곳 = await 서버걸음.거래처넣기(api, "둘 곳");
            var 뺄곳 = await 서버걸음.거래처넣기(api, "뺄 곳");
            // A "removed" report marks both customers, so both are asked about.
            _서버.알리기("removed", 둘곳.RustdeskId);
            _서버.알리기("removed", 뺄곳.RustdeskId);
            var 물을것 = 지운거래처고르기.물을것((await api.GetCustomersAsync()).Value).Select(c => c.Id).ToList();
            Assert.Contains(둘곳.Id, 물을것);
            Assert.Contains(뺄곳.Id, 물을것);

            // Keeping sets WipeKept and hiding removes the other. Neither is asked about again.
            Assert.True((await api.KeepWipedAsync(둘곳.Id)).Value.WipeKept);   // 지운거래처창.두기누름
            Assert.True((await api.HideCustomerAsync(뺄곳.Id)).Value.Hidden);  // 빼기누름
            var 목록 = (await api.GetCustomersAsync()).Value;
            Assert.DoesNotContain(지운거래처고르기.물을것(목록), c => c.Id == 둘곳.Id || c.Id == 뺄곳.Id);
            // The kept customer still carries WipedAt until ClearWiped clears it.
            Assert.NotNull(목록.Single(c => c.Id == 둘곳.Id).WipedAt);
            Assert.Null((await api.ClearWipedAsync(둘곳.Id)).Value.WipedAt);   // CustomerEditWindow.떼기누름
        }
    }
}
