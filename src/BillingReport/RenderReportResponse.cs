/*
 * Outcome of rendering an execution: on success it carries format, MIME type, decoded byte count
 * and content, otherwise only Message.
 */
namespace GALREVAN.ZalroLio.Business.BillingReport
{
    public class RenderReportResponse
    {
        public bool Success { get; set; }
        public string ExecutionId { get; set; }
        public string Format { get; set; }
        public string ContentType { get; set; }
        /// <summary>
        /// Counts the decoded bytes, not the characters of Content.
        /// </summary>
        public int ContentLength { get; set; }
        public string Content { get; set; } // Base64-encoded content
        public string Message { get; set; }
    }
}
