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
        bool IsProcess { get; set; } = false;

        /// <summary>
        /// Huỷ bỏ tác vụ trước đó
        /// </summary>
        /// <param name="token"></param>
        protected static void RefreshToken(ref CancellationTokenSource token)
        {
            // Disposing the old source before replacing it releases its resources; callers holding
            // the old token keep the old instance, which is not cancelled here, only disposed.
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
            if (IsProcess)
            {
                int _time = 0;
                while (IsProcess && _time < 600)
                {
                    // Polls every 25 ms for at most 600 rounds, so a caller waits about 15 seconds
                    // and then runs anyway even if the flag is still set.
                    await Task.Delay(25);
                    _time++;
                }
            }

            // The flag is checked and set without a lock, so two callers that both see it false
            // can run together.
            IsProcess = true;
            R response = await FuncAsync();
            // If FuncAsync throws, this line is skipped and the flag stays true, making later
            // callers wait the full 15 seconds.
            IsProcess = false;
            return response;
        }
    }
}
