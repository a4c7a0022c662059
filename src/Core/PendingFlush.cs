/*
 * Replays queued access records from the cache through two caller-supplied senders, in queue
 * order, stopping at the first failure, then tells the cache how many leading items went through.
 */
using System;
using System.Threading.Tasks;

namespace SupportConsole.Core
{
    public static class PendingFlush
    {
        public const int 한번에최대 = 50;

        public static async Task<int> SendAsync(
            Cache cache,
            Func<int, Task<ApiResult<AccessRecorded>>> 보내기,
            Func<string, Task<ApiResult<AccessRecorded>>> 번호로보내기)
        {
            if (cache == null || 보내기 == null || 번호로보내기 == null) { return 0; }

            var 밀린것 = cache.ReadPending();
            if (밀린것.Count == 0) { return 0; }

            // Caps one pass: 120 pending items gives 50 attempts, and the rest wait for a later
            // call.
            var 해볼개수 = Math.Min(밀린것.Count, 한번에최대);
            var 보낸수 = 0;

            for (var i = 0; i < 해볼개수; i++)
            {
                ApiResult<AccessRecorded> 결과;
                try
                {
                    var 밀린한건 = 밀린것[i];
                    var 고객번호 = 밀린한건.CustomerId;
                    // Items with a CustomerId go through 보내기; those without fall back to 번호로보내기
                    // with the RustdeskId.
                    결과 = await (고객번호.HasValue
                        ? 보내기(고객번호.Value)
                        : 번호로보내기(밀린한건.RustdeskId)).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    break;
                }

                // Stopping at the first failure keeps the count a contiguous prefix: if items 0
                // and 1 succeed and 2 fails, 보낸수 is 2 and items after 2 are not tried.
                if (결과 == null || !결과.Ok) { break; }
                보낸수++;
            }

            // Also called with 0 when the very first attempt fails.
            cache.ClearPending(보낸수);
            return 보낸수;
        }
    }
}
