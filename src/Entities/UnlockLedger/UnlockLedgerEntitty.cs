using System;
using System.ComponentModel.DataAnnotations.Schema;
using GALREVAN.ZalroLio.Entities.Base;

namespace GALREVAN.ZalroLio.Entities.UnlockLedger
{
    /// <summary>
    /// A ledger month: its exchange rate, whether it is locked, and the progress of its calculation.
    /// </summary>
    [Table("UnlockLedgers")]
    public class UnlockLedgerEntitty : BaseEntity
    {
        public int? Year { get; set; }
        public DateTime? Month { get; set; }
        public decimal? ExchangeRate { get; set; }
        public bool? Lock { get; set; }
        public Guid? ProcessId { get; set; }
        public bool IsProcessed { get; set; }
        public int ProcessedPercent { get; set; }
    }
}
