/*
 * Outcome of loading a report: success flag, the execution ID the server assigned, and a message.
 */
namespace GALREVAN.ZalroLio.Business.BillingReport
{
    public class LoadReportResponse
    {
        public bool Success { get; set; }
        public string ExecutionId { get; set; }
        public string Message { get; set; }
    }
}
