/*
 * Holds an optional InvoiceDate, with paging that defaults to page 1 of size 20.
 */
using System;

namespace GALREVAN.ZalroLio.Models
{
    public class TransactionSummariesQueryModel
    {
        public DateTime? InvoiceDate { get; set; }
        public int? CurrentPage { get; set; } = 1;
        public int? PageSize { get; set; } = 20;
    }
}
