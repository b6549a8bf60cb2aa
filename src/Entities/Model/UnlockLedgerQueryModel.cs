/*
 * Carries the filters of a ledger-month query: application, year, one month or a list of months,
 * an exchange rate, a lock flag, and paging that defaults to page 1 of 20.
 */
using System;
using System.Collections.Generic;

namespace GALREVAN.ZalroLio.Entities.Model
{
    public class UnlockLedgerQueryModel
    {
        public Guid? ApplicationId { get; set; }
        public int? Year { get; set; }
        public DateTime? Month { get; set; }
        public List<DateTime> Months { get; set; }
        public decimal? ExchangeRate { get; set; }
        public bool? Lock { get; set; }
        public int? CurrentPage { get; set; } = 1;
        public int? PageSize { get; set; } = 20;
        public string Sort { get; set; }
    }
}
