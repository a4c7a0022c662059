/*
 * Sets up the collection that shares one ServerStub, the 서버걸음 helpers used by the server tests,
 * and tests of the session and admin flows. Those flows are login, forced password change, logout,
 * staff management, staff backup PCs, registering this PC, and company settings. Staff logins are
 * random per test, so tests can share the one server.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using SupportConsole.Core;
using SupportConsole.Ui;
using Xunit;

namespace SupportConsole.Tests
{
    /// <summary>서버 대역 하나를 이 모음의 시험들이 함께 쓴다(차례로 돈다).</summary>
    [CollectionDefinition("서버 대역")]
    public class 서버대역모음 : ICollectionFixture<ServerStub> { }

    /// <summary>서버 시험들이 함께 쓰는 걸음 — 창이 하는 차례 그대로 ApiClient 를 부른다.</summary>
    internal static class 서버걸음
    {
        /// <summary>
        /// Every forced password change in these tests sets this value.
        /// </summary>
        public const string 새비밀번호 = "new-password-1";

        /// <summary>
        /// The upper bound of Next is exclusive, so IDs run from 100000000 to 999999998 and always
        /// have nine digits.
        /// </summary>
        public static string 새번호() => Random.Shared.Next(100_000_000, 999_999_999).ToString();

        public static async Task<ApiClient> 관리자로(ServerStub 서버)
        {
            var api = new ApiClient(서버.ServerUrl);
            // Logs in with the admin account the stub was started with. The assert stops a test
            // early if the stub rejects it.
            Assert.True((await api.LoginAsync(ServerStub.관리자아이디, ServerStub.관리자비밀번호)).Ok);
            return api;
        }

        /// <summary>관리자가 직원을 넣고, 그 직원이 임시 비밀번호로 들어와 새 비밀번호를 정한다(App.로그인화면부터).</summary>
        public static async Task<(ApiClient api, Staff 나)> 새직원으로(ServerStub 서버, ApiClient 관리자, int? 한도 = null)
        {
            // "s" plus 10 hex characters from a Guid makes a login id unique across tests.
            var 아이디 = "s" + Guid.NewGuid().ToString("N").Substring(0, 10);
            var 넣음 = (await 관리자.AddStaffAsync(new StaffInput { LoginId = 아이디, Name = "직원 " + 아이디 })).Value;
            // The limit is set only when given, so leaving it out keeps the server's default.
            if (한도 != null) await 관리자.SetCustomerLimitAsync(넣음.Staff.Id, 한도);
            var api = new ApiClient(서버.ServerUrl);
            // A login with the temporary password must demand a change. A null current password is
            // then accepted.
            Assert.True((await api.LoginAsync(아이디, 넣음.TempPassword)).Value.Staff.MustChangePw);
            var 바꿈 = await api.ChangeMyPasswordAsync(null, 새비밀번호);
            // The Staff returned by the change reflects the cleared must-change flag.
            return (api, 바꿈.Value.Staff);
        }

        public static async Task<Customer> 거래처넣기(ApiClient api, string 이름)
        {
            var 답 = await api.AddCustomerAsync(new CustomerInput { Name = 이름, RustdeskId = 새번호(), Memo = "" });
            // The server's message is the assert text, so a failed add says why.
            Assert.True(답.Ok, 답.Message);
            return 답.Value;
        }
    }

    [Collection("서버 대역")]
    public class ServerSessionTests
    {
        private readonly ServerStub _서버;

        public ServerSessionTests(ServerStub 서버) { _서버 = 서버; }

        [Fact]
        public async Task 로그인_틀린비밀번호는_틀렸다고만_알리고_맞으면_표식을_쥔다()
        {
            var api = new ApiClient(_서버.ServerUrl);
            var 틀림 = await api.LoginAsync(ServerStub.관리자아이디, "wrong");
            Assert.False(틀림.Ok);
            // A wrong password is not Ok but also not NeedLogin, comes with a message, and leaves
            // Token null.
            Assert.False(틀림.NeedLogin);
            Assert.False(string.IsNullOrEmpty(틀림.Message));
            Assert.Null(api.Token);

            var 답 = await api.LoginAsync(ServerStub.관리자아이디, ServerStub.관리자비밀번호);
            Assert.True(답.Value.Staff.IsAdmin);
            // A successful login stores the token on the client, and later calls use it.
            Assert.Equal(답.Value.Token, api.Token);
            Assert.Equal(답.Value.Staff.Id, (await api.GetMeAsync()).Value.Id);
        }

        [Fact]
        public async Task 임시비밀번호면_먼저_새로정해야하고_옛표식과_임시비밀번호는_못쓴다()
        {
            var 관리자 = await 서버걸음.관리자로(_서버);
            var 아이디 = "t" + Guid.NewGuid().ToString("N").Substring(0, 10);
            var 임시 = (await 관리자.AddStaffAsync(new StaffInput { LoginId = 아이디, Name = "김임시" })).Value.TempPassword;
            var api = new ApiClient(_서버.ServerUrl);
            Assert.True((await api.LoginAsync(아이디, 임시)).Value.Staff.MustChangePw);
            var 막힘 = await api.GetCustomersAsync();
            // Until the password is changed, calls report MustChangePw rather than NeedLogin.
            Assert.True(막힘.MustChangePw);
            Assert.False(막힘.NeedLogin);

            // A second client holding a copy of the token shows whether the change revokes the old
            // token.
            var 옛표식 = new ApiClient(_서버.ServerUrl) { Token = api.Token };
            var 바꿈 = await api.ChangeMyPasswordAsync(null, 서버걸음.새비밀번호);   // PasswordWindow(forced)
            Assert.False(바꿈.Value.Staff.MustChangePw);
            Assert.True((await api.GetCustomersAsync()).Ok);
            // After the change, the old token needs a new login and the temporary password no
            // longer works.
            Assert.True((await 옛표식.GetCustomersAsync()).NeedLogin);
            Assert.False((await new ApiClient(_서버.ServerUrl).LoginAsync(아이디, 임시)).Ok);

            // 평소에 바꿀 때는 지금 비밀번호가 맞아야 하고, 틀려도 로그인이 풀리지는 않는다
            var 틀림 = await api.ChangeMyPasswordAsync("not-it", "another-pass-2");
            // A wrong current password fails without ending the session.
            Assert.False(틀림.Ok);
            Assert.False(틀림.NeedLogin);
        }

        [Fact]
        public async Task 로그아웃하면_그_표식은_더_못쓴다()
        {
            var api = await 서버걸음.관리자로(_서버);
            var 옛표식 = new ApiClient(_서버.ServerUrl) { Token = api.Token };
            Assert.True((await api.LogoutAsync()).Ok);
            // Logout does not clear the token on the client, so it is cleared by hand. Both the
            // copy and the original then need a login.
            api.Token = null;   // MainWindow.로그아웃누름
            Assert.True((await 옛표식.GetCustomersAsync()).NeedLogin);
            Assert.True((await api.GetCustomersAsync()).NeedLogin);
        }

        [Fact]
        public async Task 직원을_넣고_초기화_중지_관리자_한도_삭제한다()
        {
            var 관리자 = await 서버걸음.관리자로(_서버);
            var 아이디 = "p" + Guid.NewGuid().ToString("N").Substring(0, 10);
            Assert.True(StaffInputCheck.Apply(아이디, "박직원").Ok);
            var 넣음 = (await 관리자.AddStaffAsync(new StaffInput { LoginId = 아이디, Name = "박직원" })).Value;
            // A duplicate login id is refused.
            Assert.False((await 관리자.AddStaffAsync(new StaffInput { LoginId = 아이디, Name = "또" })).Ok);
            int id = 넣음.Staff.Id;
            Assert.Equal("임시 비밀번호", 직원문구.상태글(넣음.Staff.Disabled, 넣음.Staff.MustChangePw));

            // A reset makes the old temporary password invalid. Disabling blocks the new one until
            // the account is enabled again.
            var 새임시 = (await 관리자.ResetStaffPasswordAsync(id)).Value.TempPassword;
            Assert.False((await new ApiClient(_서버.ServerUrl).LoginAsync(아이디, 넣음.TempPassword)).Ok);
            Assert.True((await 관리자.SetStaffDisabledAsync(id, true)).Ok);
            Assert.False((await new ApiClient(_서버.ServerUrl).LoginAsync(아이디, 새임시)).Ok);
            Assert.True((await 관리자.SetStaffDisabledAsync(id, false)).Ok);

            var 그 = new ApiClient(_서버.ServerUrl);
            await 그.LoginAsync(아이디, 새임시);
            await 그.ChangeMyPasswordAsync(null, 서버걸음.새비밀번호);
            var 거절 = await 그.SetCustomerLimitAsync(id, null);   // 관리자가 아니면 403
            Assert.False(거절.Ok);
            // A 403 is reported as a failure with a message, not as NeedLogin.
            Assert.False(거절.NeedLogin);
            Assert.False(string.IsNullOrEmpty(거절.Message));

            Assert.True((await 관리자.SetStaffAdminAsync(id, true)).Value.IsAdmin);
            Assert.False((await 관리자.SetStaffAdminAsync(id, false)).Value.IsAdmin);
            Assert.Equal(5, (await 관리자.SetCustomerLimitAsync(id, 5)).Value.CustomerLimit);
            var 고객 = await 서버걸음.거래처넣기(그, "박직원 거래처");
            var 줄 = (await 관리자.GetStaffAsync()).Value.Single(s => s.Id == id);
            // Count over limit: one customer against a limit of 5 gives "1 / 5곳".
            Assert.Equal("1 / 5곳", 거래처한도문구.칸글(줄.CustomerCount, 줄.CustomerLimit, 줄.IsAdmin));
            Assert.Equal(1, (await 관리자.GetStaffCountsAsync(id)).Value.CustomerCount);

            Assert.True((await 관리자.DeleteStaffAsync(id)).Ok);
            Assert.DoesNotContain((await 관리자.GetStaffAsync()).Value, s => s.Id == id);
            // Deleting a staff member leaves their customers unowned and ends their session.
            Assert.Null((await 관리자.GetCustomersAsync()).Value.Single(c => c.Id == 고객.Id).OwnerStaffId);
            Assert.True((await 그.GetMeAsync()).NeedLogin);
        }

        [Fact]
        public async Task 직원의_백업PC를_넣고_고치고_뺀다()
        {
            var 관리자 = await 서버걸음.관리자로(_서버);
            var (_, 그) = await 서버걸음.새직원으로(_서버, 관리자);
            var 번호 = Fmt.RustdeskId(서버걸음.새번호());
            // This check returns null when the input is valid.
            Assert.Null(직원PC입력검사.Apply(번호, "사무실"));
            var 보낼것 = new StaffPcInput { RustdeskId = Fmt.Digits(번호), Memo = "사무실" };   // StaffPcWindow.저장누름
            var 넣음 = (await 관리자.AddStaffPcAsync(그.Id, 보낼것)).Value;
            // The same number cannot be added twice for one staff member.
            Assert.False((await 관리자.AddStaffPcAsync(그.Id, 보낼것)).Ok);

            var 줄 = new 직원PC줄((await 관리자.GetStaffPcsAsync(그.Id)).Value.Single());
            Assert.Equal(번호, 줄.번호);
            Assert.Equal(기간.글자(기간.한국오늘()), 줄.등록한날);
            // A backup PC added by an admin has no expiry.
            Assert.Null(줄.원본.ExpiresAt);
            Assert.Equal("PC 1대", 직원PC문구.PC칸글((await 관리자.GetStaffAsync()).Value.Single(s => s.Id == 그.Id).PcCount));

            보낼것.Memo = "집";
            Assert.Equal("집", (await 관리자.EditStaffPcAsync(그.Id, 넣음.Id, 보낼것)).Value.Memo);
            Assert.True((await 관리자.DeleteStaffPcAsync(그.Id, 넣음.Id)).Ok);
            Assert.Empty((await 관리자.GetStaffPcsAsync(그.Id)).Value);
        }

        [Fact]
        public async Task 이PC를_등록하면_7일까지_등록됨이고_빼면_다시_만료됨()
        {
            var (api, _) = await 서버걸음.새직원으로(_서버, await 서버걸음.관리자로(_서버));
            var 내번호 = 서버걸음.새번호();
            Assert.Equal(내PC등록상태.만료됨, 내PC등록.내PC가등록됐나(내번호, (await api.GetMyPcsAsync()).Value));

            var 등록 = (await api.RegisterMyPcAsync(Fmt.Digits(Fmt.RustdeskId(내번호)))).Value;   // MyPcWindow.등록누름
            // Registration expires seven days after today's Korean date.
            Assert.Equal(기간.글자(기간.한국오늘().AddDays(7)), Fmt.KstDate(등록.ExpiresAt));
            // Registering the raw number again does not add a second entry.
            await api.RegisterMyPcAsync(내번호);
            var 목록 = (await api.GetMyPcsAsync()).Value;
            Assert.Single(목록);
            Assert.Equal(내PC등록상태.등록됨, 내PC등록.내PC가등록됐나(내번호, 목록));
            Assert.Equal(내PC등록문구.등록됨까지(등록.ExpiresAt), 내PC등록상태문구.문구(내번호, 목록, false));

            // Deleting the entry makes the status expired again.
            Assert.True((await api.DeleteMyPcAsync(목록[0].Id)).Ok);   // WipeWindow
            Assert.Equal(내PC등록상태.만료됨, 내PC등록.내PC가등록됐나(내번호, (await api.GetMyPcsAsync()).Value));
        }

        [Fact]
        public async Task 회사설정은_관리자가_저장하고_누구나_다시_읽는다()
        {
            var 관리자 = await 서버걸음.관리자로(_서버);
            var (직원, _) = await 서버걸음.새직원으로(_서버, 관리자);
            // Going from off with no name to on with a name counts as a change.
            Assert.True(회사설정판단.바꿨나(false, null, true, "우리 원격"));
            Assert.True((await 관리자.SaveCompanySettingsAsync(true, "우리 원격")).Value.DesktopShortcut);
            var 읽음 = (await 직원.GetCompanySettingsAsync()).Value;
            Assert.True(읽음.DesktopShortcut);
            Assert.Equal("우리 원격", 읽음.DesktopShortcutName);

            // A non-admin is refused without being logged out.
            var 거절 = await 직원.SaveCompanySettingsAsync(false, null);
            Assert.False(거절.Ok);
            Assert.False(거절.NeedLogin);
            // 끌 때는 이름을 보내지 않는다(SettingsWindow) — 이름은 그대로 남는다
            var 끔 = (await 관리자.SaveCompanySettingsAsync(false, null)).Value;
            Assert.False(끔.DesktopShortcut);
            Assert.Equal("우리 원격", (await 관리자.GetCompanySettingsAsync()).Value.DesktopShortcutName);
        }
    }
}
