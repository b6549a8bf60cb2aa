/*
 * Holds a server URL and an authentication key as plain settable strings.
 */
namespace GALREVAN.ZalroLio.Business.BillingReport
{
    public class GateInfoConfig
    {
        public string ServerUrl { get; set; }       
        public string AuthenKey { get; set; }
    }
}
