namespace GALREVAN.ZalroLio.Entities.Model
{
    /// <summary>
    /// Progress of a ledger month's calculation and of its orders.
    /// </summary>
    public class UnlockLedgerProcessStatus
    {
        public int TotalTransaction { get; set; }
        public int ProcessedTransaction { get; set; }
        public int TotalOrder { get; set; }
        public int TotalOrderSendEmail { get; set; }
        public int TotalOrderSendSMS { get; set; }
        public int TotalOrderReport { get; set; }
        public int TotalOrderReportDetail { get; set; }
    }
}
