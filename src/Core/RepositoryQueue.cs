using System.Threading;
using System.Threading.Tasks;

namespace MIROVIA.Core
{
    /// <summary>
    /// Quản lý tránh nhiều request đồng thời
    /// </summary>
    public abstract class RepositoryQueue
    {
        /// <summary>
        /// Đang xử lý hay chưa
        /// </summary>
        bool IsProcess = false;

        /// <summary>
        /// Huỷ bỏ tác vụ trước đó
        /// </summary>
        /// <param name="token"></param>
        protected static void RefreshToken(ref CancellationTokenSource token)
        {
            // The old source is cancelled, so a task still holding its token stops, and disposed
            // before it is replaced.
            token?.Cancel();
            token?.Dispose();
            token = new CancellationTokenSource();
        }

        /// <summary>
        /// Xếp hàng đợi
        /// </summary>
        /// <typeparam name="R"></typeparam>
        /// <param name="FuncAsync"></param>
        /// <returns></returns>
        public async Task<R> Queue<R>(Func<Task<R>> FuncAsync)
        {
            if (Interlocked.Exchange(ref IsProcess, true))
            {
                int rounds = 0;
                while (Interlocked.Exchange(ref IsProcess, true) && rounds < 600)
                {
                    // Polls every 25 ms for at most 600 rounds, so a caller waits about 15 seconds
                    // and then runs anyway even if the flag is still set.
                    await Task.Delay(25);
                    rounds++;
                }
            }

            // The flag was checked and set in one step above, so of two callers that find it unset
            // only one goes on; the other waits.
            try
            {
                return await FuncAsync();
            }
            // The flag is cleared even when FuncAsync throws, so later callers do not wait.
            finally { IsProcess = false; }
        }
    }
}
