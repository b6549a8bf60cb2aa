using Hangfire;
using Hangfire.Common;

namespace GALREVAN.ZalroLio.Business.Tests.Periods
{
    /// <summary>
    /// Short bounded waits (at most ~10 s) for what a queued Hangfire job leaves behind.
    /// </summary>
    internal static class Jobs
    {
        /// <summary>
        /// The stored job of this method whose arguments hold the value, in whatever state it is.
        /// </summary>
        public static Task<Job> WaitFor(string method, object arg) =>
            Until(() => Task.FromResult(All().FirstOrDefault(x => x.Method.Name == method && x.Args.Contains(arg))), x => x != null);

        /// <summary>
        /// Whether the stored job of this method whose arguments hold the value has failed, kept
        /// as failed or scheduled again for a retry.
        /// </summary>
        public static Task<bool> Failed(string method, object arg)
        {
            var api = JobStorage.Current.GetMonitoringApi();
            return Until(() => Task.FromResult(api.FailedJobs(0, 1000).Select(x => x.Value.Job).Concat(api.ScheduledJobs(0, 1000).Select(x => x.Value.Job))
                .Any(x => x != null && x.Method.Name == method && x.Args.Contains(arg))), x => x);
        }

        /// <summary>
        /// Reads again until the value is done or the time is up; gives the last value read.
        /// </summary>
        public static async Task<T> Until<T>(Func<Task<T>> read, Func<T, bool> done)
        {
            var value = await read();
            for (var i = 0; i < 100 && !done(value); i++)
            {
                await Task.Delay(100);
                value = await read();
            }
            return value;
        }

        private static IEnumerable<Job> All()
        {
            var api = JobStorage.Current.GetMonitoringApi();
            return api.Queues().SelectMany(q => api.EnqueuedJobs(q.Name, 0, 1000).Select(x => x.Value.Job))
                .Concat(api.ProcessingJobs(0, 1000).Select(x => x.Value.Job))
                .Concat(api.ScheduledJobs(0, 1000).Select(x => x.Value.Job))
                .Concat(api.SucceededJobs(0, 1000).Select(x => x.Value.Job))
                .Concat(api.FailedJobs(0, 1000).Select(x => x.Value.Job))
                .Where(x => x != null)
                .ToList();
        }
    }
}
