/*
 * Runs the RustDesk download and the self-update flows against a local ServerStub that serves one
 * folder. Each test writes a file plus a manifest signed by 쪽지올리기 with a throwaway RSA key, and
 * first shows that the built-in key rejects that signature. It then passes the test public key and
 * walks the decision, download and replace steps in the order MainWindow uses them. The second
 * test swaps static hooks on 새판하기 and 새판 and puts them back in finally.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SupportConsole.Core;
using SupportConsole.Ui;
using Xunit;

namespace SupportConsole.Tests
{
    /// <summary>
    /// xUnit never runs tests that share this collection name in parallel, so tests touching the
    /// data folder cannot overlap.
    /// </summary>
    [Collection("자료폴더")]
    public class DownloadUpdateTests
    {
        // 판에 올릴 쪽지: 올린 파일의 크기·지문에 시험이 만든 열쇠로 도장을 찍는다.
        private static void 쪽지올리기(string 자리, RSA 열쇠, Func<string, string, string, string> 도장글, string 판, byte[] 파일)
        {
            // The signed text is built from exactly the strings written into the manifest:
            // lowercase hex SHA-256 and an invariant-culture byte count. Signer and verifier
            // therefore see the same bytes whatever the machine locale.
            string 지문 = Convert.ToHexString(SHA256.HashData(파일)).ToLowerInvariant();
            string 크기 = 파일.Length.ToString(CultureInfo.InvariantCulture);
            // Signs with SHA-256 and PKCS#1 v1.5 padding over the UTF-8 bytes of whatever 도장글
            // returns for version, size and hash.
            byte[] 도장 = 열쇠.SignData(Encoding.UTF8.GetBytes(도장글(판, 크기, 지문)),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            File.WriteAllText(자리, "{\"version\":\"" + 판 + "\",\"size\":" + 크기 + ",\"sha256\":\"" + 지문
                + "\",\"signature\":\"" + Convert.ToBase64String(도장) + "\"}");
        }

        [Fact]
        public async Task RustDesk는_쪽지대로_받고_쪽지와_다른_파일은_버린다()
        {
            using (var 임시 = new 임시자료())
            using (RSA 열쇠 = RSA.Create(2048))
            {
                string 올린곳 = Directory.CreateDirectory(Path.Combine(임시.뿌리, "download")).FullName;
                byte[] 파일 = new byte[200000];
                // Seed 9 makes the 200000 random bytes identical on every run.
                new Random(9).NextBytes(파일);
                string 올린파일 = Path.Combine(올린곳, Path.GetFileName(RustDeskFetch.받는길));
                File.WriteAllBytes(올린파일, 파일);
                쪽지올리기(Path.Combine(올린곳, Path.GetFileName(RustDeskFetch.쪽지길)), 열쇠, RustDeskFetch.도장글, "1.4.2", 파일);

                using (var 서버 = ServerStub.켜기(올린곳))
                {
                    // 코드 속 열쇠로는 시험 열쇠의 도장이 맞지 않는다
                    Assert.Null((await RustDeskFetch.쪽지받기(서버.ServerUrl, CancellationToken.None)).쪽지);

                    // MainWindow.RustDesk준비하기 의 차례: 견줄 파일이 없으니 쪽지를 받아 받는다
                    string 견줄 = RustDeskFetch.견줄파일("", RustDesk.FindCandidates());
                    Assert.Null(견줄);
                    Assert.True(RustDeskFetch.쪽지가필요한가(견줄, false));
                    쪽지결과 받은쪽지 = await RustDeskFetch.쪽지받기(서버.ServerUrl, CancellationToken.None, 열쇠.ToXmlString(false));
                    Assert.NotNull(받은쪽지.쪽지);
                    Assert.Equal(할일.받기, RustDeskFetch.무엇을할까(받은쪽지.쪽지, 견줄, false, false));
                    받기결과 결과 = await RustDeskFetch.받기(서버.ServerUrl, Paths.DataDir, 받은쪽지.쪽지, null, CancellationToken.None);
                    Assert.True(결과.Ok, 결과.기록줄);
                    Assert.Equal(RustDeskFetch.받을자리(Paths.DataDir), 결과.자리);
                    Assert.Equal(파일, File.ReadAllBytes(결과.자리));

                    // 다음 로그인: 받아 둔 것이 쪽지와 같으니 그대로
                    견줄 = RustDeskFetch.견줄파일("", RustDesk.FindCandidates());
                    Assert.Equal(결과.자리, 견줄);
                    Assert.True(RustDeskFetch.맞는파일인가(견줄, 받은쪽지.쪽지.크기, 받은쪽지.쪽지.지문));
                    // The saved file now matches the manifest's size and hash, so the same
                    // manifest yields 그대로 instead of another download.
                    Assert.Equal(할일.그대로, RustDeskFetch.무엇을할까(받은쪽지.쪽지, 견줄, true, false));

                    // 판에 쪽지와 다른 파일이 올라 있다: 받은 것을 버리고 받아 둔 것은 그대로 둔다
                    byte[] 다른것 = (byte[])파일.Clone();
                    // Flipping every bit of byte 100 keeps the size at 200000 but changes the
                    // SHA-256, so this rejection comes from the hash check alone.
                    다른것[100] ^= 0xFF;
                    File.WriteAllBytes(올린파일, 다른것);
                    결과 = await RustDeskFetch.받기(서버.ServerUrl, Paths.DataDir, 받은쪽지.쪽지, null, CancellationToken.None);
                    Assert.False(결과.Ok);
                    Assert.True(결과.다른파일);
                    // Only the earlier good file remains, with its original bytes. The mismatching
                    // download neither replaced it nor left a stray file beside it.
                    Assert.Equal(new[] { RustDeskFetch.받을자리(Paths.DataDir) },
                        Directory.GetFiles(RustDeskFetch.받을폴더(Paths.DataDir)));
                    Assert.Equal(파일, File.ReadAllBytes(RustDeskFetch.받을자리(Paths.DataDir)));
                }
            }
        }

        [Fact]
        public async Task 새판은_더높은_쪽지만_받아_바꾸고_못띄우면_되돌린다()
        {
            // These hooks and the folder are static and shared, so their originals are kept here
            // and restored in finally even when an assertion fails.
            var 쪽지받는법 = 새판하기.쪽지받는법;
            var 띄우는법 = 새판하기.띄우는법;
            var 고장알리는법 = 새판하기.고장알리는법;
            string 받아둘폴더 = 새판.받아둘폴더;
            using (var 임시 = new 임시자료())
            using (RSA 열쇠 = RSA.Create(2048))
            {
                try
                {
                    // 올릴 새 판: 판이 1.0.0 으로 지어진 이 프로그램의 어셈블리
                    string 올린곳 = Directory.CreateDirectory(Path.Combine(임시.뿌리, "download")).FullName;
                    // The bytes of the assembly that defines 새판 are uploaded as version 1.0.0.
                    byte[] 새것 = File.ReadAllBytes(typeof(새판).Assembly.Location);
                    File.WriteAllBytes(Path.Combine(올린곳, Path.GetFileName(새판.받는길)), 새것);
                    쪽지올리기(Path.Combine(올린곳, Path.GetFileName(새판.쪽지길)), 열쇠, 새판.도장글, "1.0.0", 새것);
                    string 지금exe = Path.Combine(Directory.CreateDirectory(Path.Combine(임시.뿌리, "app")).FullName, "SupportConsole.exe");
                    byte[] 옛것 = Encoding.UTF8.GetBytes("옛 판");
                    File.WriteAllBytes(지금exe, 옛것);

                    string 공개열쇠 = 열쇠.ToXmlString(false);
                    새판하기.쪽지받는법 = (주소, 멈춤) => 새판.쪽지받기(주소, 멈춤, 공개열쇠);
                    새판.받아둘폴더 = Path.Combine(임시.뿌리, "받아둠");
                    var 알린것 = new List<string>();
                    새판하기.고장알리는법 = (무엇, 기록) => 알린것.Add(무엇);

                    using (var 서버 = ServerStub.켜기(올린곳))
                    {
                        // 코드 속 열쇠로는 도장이 맞지 않는다
                        Assert.True((await 새판.쪽지받기(서버.ServerUrl, CancellationToken.None)).도장틀림);

                        // 지금 판보다 낮은 쪽지는 받지 않는다
                        var 판단 = await 새판하기.살피기(서버.ServerUrl, "1.2.0", 지금exe, CancellationToken.None);
                        Assert.Equal(새판할일.그대로, 판단.할일);

                        판단 = await 새판하기.살피기(서버.ServerUrl, "0.9.0", 지금exe, CancellationToken.None);
                        Assert.Equal(새판할일.받기, 판단.할일);
                        새판받기결과 받음 = await 새판하기.받아두는법(서버.ServerUrl, 판단.쪽지, null, CancellationToken.None);
                        Assert.True(받음.Ok, 받음.기록줄);
                        Assert.Equal(새판.받아둘자리("1.0.0"), 받음.자리);

                        // 바꿨는데 띄우지 못했다: 옛 판으로 되돌리고 알린다
                        새판하기.띄우는법 = (exe, 옛판) => "못 띄웠다";
                        Assert.Contains("되돌렸다", 새판하기.바꾸고띄우는법(지금exe, 받음.자리, "0.9.0"));
                        Assert.Equal(옛것, File.ReadAllBytes(지금exe));
                        Assert.Equal(new[] { "새 판을 띄우지 못했다" }, 알린것);

                        // 띄웠다: 새 판이 제자리에 있고, 옛 것은 다음에 켤 때 지운다
                        새판하기.띄우는법 = (exe, 옛판) => null;
                        Assert.Null(새판하기.바꾸고띄우는법(지금exe, 받음.자리, "0.9.0"));
                        Assert.Equal(새것, File.ReadAllBytes(지금exe));
                        Assert.Equal(옛것, File.ReadAllBytes(지금exe + ".old"));
                        Assert.Equal(1, 새판바꾸기.옛파일지우기(지금exe));
                        Assert.Equal(new[] { 지금exe }, Directory.GetFiles(Path.GetDirectoryName(지금exe)));
                    }
                }
                finally
                {
                    새판하기.쪽지받는법 = 쪽지받는법;
                    새판하기.띄우는법 = 띄우는법;
                    새판하기.고장알리는법 = 고장알리는법;
                    새판.받아둘폴더 = 받아둘폴더;
                }
            }
        }
    }
}
