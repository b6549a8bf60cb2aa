namespace GALREVAN.ZalroLio.Business.BillingReport
{
    /// <summary>
    /// Connection settings for the report server, bound from configuration; Domain may be empty.
    /// </summary>
    public class SSRSConfig
    {
        public string ServerUrl { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Domain { get; set; }
    }
}
