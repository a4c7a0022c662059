using System;
using System.IO;
using SupportConsole.Core;
using Xunit;

namespace SupportConsole.Tests
{
    // 자료 폴더(Paths.DataDir)·오류 보고·새판하기의 바꿔 끼우는 자리는 프로세스 하나에 하나뿐이라
    // 이것들을 건드리는 시험은 이 모음 안에서 하나씩 돈다.
    [CollectionDefinition("자료폴더")]
    public class 자료폴더모음
    {
    }

    // 프로그램은 자료 폴더를 LocalApplicationData 아래에 둔다. Linux 에서 그 자리는 XDG_DATA_HOME 이라
    // 시험 동안 그것을 임시 폴더로 돌려 두고, 끝나면 되돌리고 지운다.
    internal sealed class 임시자료 : IDisposable
    {
        private readonly string _예전;

        public string 뿌리 { get; }

        public 임시자료()
        {
            뿌리 = Path.Combine(Path.GetTempPath(), "h9-" + Guid.NewGuid().ToString("N"));
            // 없는 폴더면 GetFolderPath 가 "" 를 돌려준다
            Directory.CreateDirectory(Path.Combine(뿌리, "Local"));
            _예전 = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(뿌리, "Local"));
            if (Paths.DataDir != Path.Combine(뿌리, "Local", "원격지원관리"))
            {
                Dispose();
                throw new InvalidOperationException("자료 폴더를 임시 폴더로 돌리지 못했습니다: " + Paths.DataDir);
            }
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _예전);
            try { Directory.Delete(뿌리, true); } catch (Exception) { }
        }
    }
}
