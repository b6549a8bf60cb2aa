// Stand-in for the maker's e-mail module (GALREVAN.EmailService.Business.IEmailService): it records
// what it was asked to send and sends nothing.
namespace GALREVAN.EmailService.Business
{
    public interface IEmailService
    {
        Task SendEmail(Guid applicationId, string to, string subject, string body);
    }

    public class EmailService : IEmailService
    {
        public List<(Guid ApplicationId, string To, string Subject, string Body)> Sent { get; } = new();

        public Task SendEmail(Guid applicationId, string to, string subject, string body)
        {
            lock (Sent)
                Sent.Add((applicationId, to, subject, body));
            return Task.CompletedTask;
        }
    }
}
