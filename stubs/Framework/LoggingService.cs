// Stand-in for the maker's framework (GALREVAN.Framework.Logging): the audit log that services and
// interceptors write to. The stand-in keeps the entries in memory, in the order written.
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Logging.Models.Enums;

namespace GALREVAN.Framework.Logging.Models.Enums
{
    public enum ActionEvent
    {
        Insert,
        Update,
        Delete
    }
}

namespace GALREVAN.Framework.Logging
{
    public interface ILoggingService
    {
        Task TrackEventAsync(Guid applicationId, RequestUser actor, string action, ActionEvent actionEvent, string objectType,
            string objectCode, string value, string updateInfo = null, string oldInfo = null);
    }

    public record TrackedEvent(Guid ApplicationId, Guid UserId, string Action, ActionEvent ActionEvent, string ObjectType,
        string ObjectCode, string Description, string NewValue, string OldValue);

    public class LoggingService : ILoggingService
    {
        public List<TrackedEvent> Events { get; } = new();

        public Task TrackEventAsync(Guid applicationId, RequestUser actor, string action, ActionEvent actionEvent, string objectType,
            string objectCode, string value, string updateInfo = null, string oldInfo = null)
        {
            lock (Events)
                Events.Add(new TrackedEvent(applicationId, actor?.UserId ?? Guid.Empty, action, actionEvent, objectType, objectCode, value, updateInfo, oldInfo));
            return Task.CompletedTask;
        }
    }
}
