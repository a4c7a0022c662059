/*
 * Plain holders for wiping: one candidate item, and the lists of names removed and not removed.
 */
using System.Collections.Generic;

namespace SupportConsole.Core
{
    // 지울 수 있는 것 하나
    public class 지울것
    {
        public string 이름 { get; set; }

        public string 자리 { get; set; }

        public long 크기바이트 { get; set; }

        public int 개수 { get; set; }

        public string 설명 { get; set; } = "";
    }

    // 지운 결과
    public class 지운결과
    {
        /// <summary>
        /// True whenever the failure list is empty, so a result where nothing was attempted also
        /// counts as complete.
        /// </summary>
        public bool 전부지웠나
        {
            get { return 못지운것.Count == 0; }
        }

        public List<string> 지운것 { get; } = new List<string>();

        public List<string> 못지운것 { get; } = new List<string>();
    }
}
