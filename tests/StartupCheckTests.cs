using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using SupportConsole.Core;
using SupportConsole.Ui;
using Xunit;

namespace SupportConsole.Tests
{
    public class StartupCheckTests : IDisposable
    {
        private readonly string _폴더 = Path.Combine(Path.GetTempPath(), "h6-startup-" + Guid.NewGuid().ToString("N"));
        private readonly RSA _열쇠 = RSA.Create(2048);
        private readonly string _exe;
        private readonly string _지문;

        public StartupCheckTests()
        {
            Directory.CreateDirectory(_폴더);
            _exe = Path.Combine(_폴더, "SupportConsole.exe");
            // Only the file's bytes matter, for its hash and its length.
            File.WriteAllBytes(_exe, Encoding.UTF8.GetBytes("켜짐 시험용 exe 대신"));
            using (var 해시 = SHA256.Create())
                _지문 = Convert.ToHexString(해시.ComputeHash(File.ReadAllBytes(_exe))).ToLowerInvariant();
        }

        public void Dispose()
        {
            _열쇠.Dispose();
            try { Directory.Delete(_폴더, true); } catch (Exception) { }
        }

        private string 쪽지쓰기(string 판, long 크기, RSA 찍을열쇠)
        {
            // The signature covers the text from 새판.도장글, with the size formatted in the invariant
            // culture, so signing and checking must build that text identically.
            var 도장 = 찍을열쇠.SignData(
                Encoding.UTF8.GetBytes(새판.도장글(판, 크기.ToString(CultureInfo.InvariantCulture), _지문)),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var 자리 = Path.Combine(_폴더, Guid.NewGuid().ToString("N") + ".json");
            // The JSON is concatenated by hand; version, digits, hex and base64 contain no quotes,
            // so nothing needs escaping.
            File.WriteAllText(자리, "{\"version\":\"" + 판 + "\",\"size\":" + 크기 + ",\"sha256\":\"" + _지문
                + "\",\"signature\":\"" + Convert.ToBase64String(도장) + "\"}");
            return 자리;
        }

        /// <summary>
        /// ToXmlString(false) exports only the public key, so the check can verify signatures but
        /// cannot make them.
        /// </summary>
        private int 돌리기(params string[] 인수들) =>
            켜짐시험.실행(인수들, "1.2.3", _exe, _열쇠.ToXmlString(false), 새판.쪽지읽기);

        [Fact]
        public void 맞는_쪽지면_0으로_끝난다()
        {
            var 인수들 = new[] { 켜짐시험.스위치, 쪽지쓰기("1.2.3", new FileInfo(_exe).Length, _열쇠) };
            Assert.True(켜짐시험.켜졌나(인수들));
            Assert.Equal(0, 돌리기(인수들));
        }

        [Fact]
        public void 판_크기_열쇠가_어긋나거나_쪽지가_없으면_1로_끝난다()
        {
            long 크기 = new FileInfo(_exe).Length;
            // Each case changes exactly one thing from the passing note: version 1.2.4, size plus
            // one, a different signing key, and finally the switch with no note path.
            Assert.Equal(1, 돌리기(켜짐시험.스위치, 쪽지쓰기("1.2.4", 크기, _열쇠)));
            Assert.Equal(1, 돌리기(켜짐시험.스위치, 쪽지쓰기("1.2.3", 크기 + 1, _열쇠)));
            using (var 다른열쇠 = RSA.Create(2048))
                Assert.Equal(1, 돌리기(켜짐시험.스위치, 쪽지쓰기("1.2.3", 크기, 다른열쇠)));
            Assert.Equal(1, 돌리기(켜짐시험.스위치));
        }
    }
}
