// Stand-in for the maker's SMS module (GALREVAN.SMSService.Business.ISMSService): it records what it
// was asked to send and sends nothing.
namespace GALREVAN.SMSService.Business
{
    public interface ISMSService
    {
        Task SendAsync(string phoneNumber, string message);
    }

    public class SMSService : ISMSService
    {
        public List<(string PhoneNumber, string Message)> Sent { get; } = new();

        public Task SendAsync(string phoneNumber, string message)
        {
            lock (Sent)
                Sent.Add((phoneNumber, message));
            return Task.CompletedTask;
        }
    }
}
