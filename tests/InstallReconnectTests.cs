using SupportConsole.Core;
using Xunit;

namespace SupportConsole.Tests
{
    public class InstallReconnectTests
    {
        [Fact]
        public void 판단은_설치상태마다_다음할일을_고른다()
        {
            // 이번 접속 뒤에 시작된 설치가 없다
            Assert.Equal(설치다음.그대로, 설치다시연결.판단(60, null, false));
            Assert.Equal(설치다음.그대로, 설치다시연결.판단(60, new InstallStatus { StartedAgo = 500 }, false));
            // 설치 중
            Assert.Equal(설치다음.설치중, 설치다시연결.판단(120, new InstallStatus { StartedAgo = 100 }, false));
            // 끝났고 아직 처리하지 않았다 / 이미 처리했다
            var 끝남 = new InstallStatus { StartedAgo = 100, FinishedAgo = 5 };
            Assert.Equal(설치다음.다시연결, 설치다시연결.판단(120, 끝남, false));
            Assert.Equal(설치다음.그만, 설치다시연결.판단(120, 끝남, true));
            // 600초가 지나도록 끝 소식이 없다
            Assert.Equal(설치다음.끝소식없음, 설치다시연결.판단(700, new InstallStatus { StartedAgo = 650 }, false));
            // 두 한도를 다 넘겼다
            Assert.Equal(설치다음.그만, 설치다시연결.판단(1900, new InstallStatus { StartedAgo = 1000 }, false));
            Assert.Equal(설치다음.그만, 설치다시연결.판단(1900, null, false));
        }
    }
}
