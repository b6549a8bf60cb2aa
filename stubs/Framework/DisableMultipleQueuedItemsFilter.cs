// Stand-in for the maker's framework (GALREVAN.Framework.Hangfire): a Hangfire job filter that
// does not create a job while the same job (same method, same arguments) is still waiting or
// running in this process.
using System.Collections.Concurrent;
using System.Text.Json;
using Hangfire.Client;
using Hangfire.Common;
using Hangfire.Server;

namespace GALREVAN.Framework.Hangfire
{
    public class DisableMultipleQueuedItemsFilterAttribute : JobFilterAttribute, IClientFilter, IServerFilter
    {
        private static readonly ConcurrentDictionary<string, byte> PendingJobs = new();

        public void OnCreating(CreatingContext context)
        {
            if (!PendingJobs.TryAdd(Fingerprint(context.Job), 0))
                context.Canceled = true;
        }

        public void OnCreated(CreatedContext context)
        {
        }

        public void OnPerforming(PerformingContext context)
        {
        }

        public void OnPerformed(PerformedContext context)
        {
            PendingJobs.TryRemove(Fingerprint(context.BackgroundJob.Job), out _);
        }

        private static string Fingerprint(Job job) =>
            $"{job.Type.FullName}.{job.Method.Name}({string.Join(",", job.Args.Select(x => JsonSerializer.Serialize(x)))})";
    }
}
