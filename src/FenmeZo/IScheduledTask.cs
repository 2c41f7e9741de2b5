/*
 * Contract for a cancellable asynchronous job that reports whether it is running.
 */
using System.Threading.Tasks;
using System.Threading;

namespace FenmeZo
{
    public interface IScheduledTask
    {
        public bool IsRunning { get; }

        Task ExecuteAsync(CancellationToken cancellationToken);
    }
}
