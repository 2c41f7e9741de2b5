/*
 * Retries asynchronous operations with exponential backoff plus random jitter. Retry reports
 * failure by returning the last exception, or null on success, while RetryAsync returns the
 * operation's result and throws once the attempts run out.
 */
using System;
using System.Threading.Tasks;

namespace FenmeZo
{
    public static class RetryHelper<T>
    {
        private static readonly Random random = Random.Shared;

        public static async Task<Exception> Retry(Func<Task> action, int maxRetry = 5)
        {
            Exception exception = null;
            var count = 0;
            while (count < maxRetry)
            {
                try
                {
                    await action();
                    return null;
                }
                catch (Exception ex)
                {
                    exception = ex;
                }
                // A delay follows every failure, including the last one, so with five attempts the
                // waits are about 1, 2, 4, 8 and 16 seconds.
                await Task.Delay(TimeDelay(count));
                count++;
            }
            return exception;
        }

        public static async Task<T> RetryAsync(Func<Task<T>> operation, int maxRetry = 3, Action<Exception> onFailure = null)
        {
            var count = 0;
            while (count < maxRetry)
            {
                try
                {
                    return await operation();
                }
                catch (Exception ex)
                {
                    if (count == maxRetry - 1)
                    {
                        onFailure?.Invoke(ex);
                        var msg = ex?.Message ?? ex?.InnerException?.Message ?? "An error occurred during the retry operation.";
                        // Only the message is carried over, and onFailure receives the original
                        // exception first. A maxRetry of zero or less skips the loop and reaches
                        // the final throw.
                        throw new Exception(msg);
                    }
                    await Task.Delay(TimeDelay(count));
                }
                count++;
            }
            throw new Exception("Unexpected exception out of retry loop");
        }

        private static int TimeDelay(int retryAttempt)
        {
            // Waits 2^attempt seconds plus 0 to 999 ms, e.g. attempt 2 gives 4000 to 4999 ms.
            return (int)(TimeSpan.FromSeconds(Math.Pow(2, retryAttempt)) +
                                TimeSpan.FromMilliseconds(random.Next(0, 1000))).TotalMilliseconds;
        }
    }
}
