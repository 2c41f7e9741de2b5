/*
 * Lets a scheduler skip a run while the task's previous run is still going.
 */
namespace FenmeZo
{
    public class ScheduledTaskWrapper(IScheduledTask scheduledTask)
    {
        public bool ShouldRun() => !scheduledTask.IsRunning;

        public Task ExecuteAsync(CancellationToken cancellationToken) => scheduledTask.ExecuteAsync(cancellationToken);
    }
}
