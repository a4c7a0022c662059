using System.Collections.Generic;

namespace SupportConsole.Core
{
    /// <summary>켜진 것을 끈 결과 - 끈 뒤에도 돌고 있는 것</summary>
    public class 끈결과
    {
        /// <summary>
        /// Starts empty, so callers can read it without a null check.
        /// </summary>
        public List<도는것> 남은것 { get; set; } = new List<도는것>();
    }
}
