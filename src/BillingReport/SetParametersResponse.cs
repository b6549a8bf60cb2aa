/*
 * Outcome of a parameter-setting call; on success Parameters echoes the submitted name/value
 * pairs, otherwise it stays null.
 */
using System.Collections.Generic;

namespace GALREVAN.ZalroLio.Business.BillingReport
{
    public class SetParametersResponse
    {
        public bool Success { get; set; }
        public string ExecutionId { get; set; }
        public string Message { get; set; }
        public List<KeyValuePair<string, string>> Parameters { get; set; }
    }
}
