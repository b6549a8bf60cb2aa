/*
 * Declares report execution operations keyed by strings and file ids rather than by applicationId.
 * It loads a report by path, sets parameters and renders output against an executionId, and
 * fetches a report as bytes for download. It can also generate and send a report, send one, or
 * delete a stored file.
 */
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;

namespace GALREVAN.ZalroLio.Business.BillingReport
{
    public interface IBillingReportExecutionServices
    {
        Task<RenderReportResponse> RenderReportToJsonAsync(string executionId, string format);
        /// <summary>
        /// The parameter dictionary is nullable, so implementations must accept null.
        /// </summary>
        Task<SetParametersResponse> SetReportParametersAsync(string executionId, Dictionary<string, string>? parameters);
        Task<LoadReportResponse> LoadReportAsync(string reportPath);
        /// <summary>
        /// Returns a named tuple of raw bytes, a file name and a content type; the parameters and
        /// format are nullable.
        /// </summary>
        Task<(byte[] Data, string FileName, string ContentType)> GetReportForDownloadAsync(
            string reportPath,
            Dictionary<string, string>? parameters,
            string? format);
        /// <summary>
        /// Returns a nullable FileEntity from the file management service namespace, so callers
        /// must handle a null result.
        /// </summary>
        Task<GALREVAN.FileManagementService.Entities.FileEntity?> GenerateAndSendReportAsync(
            Guid applicationId,
            Guid actorId,
            string fileName,
            string reportPath,
            Dictionary<string, string>? parameters,
            BillingReportModel request);
        /// <summary>
        /// Here actorId is nullable, unlike the Guid actorId taken by the other interfaces here.
        /// </summary>
        Task<bool> SendReportAsync(BillingReportModel request, Guid applicationId, Guid? actorId);
        /// <summary>
        /// Takes only a file id, with no applicationId.
        /// </summary>
        Task<bool> DeleteReportAsync(Guid fileId);
    }
}
