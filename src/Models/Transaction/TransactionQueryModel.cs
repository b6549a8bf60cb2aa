/*
 * Holds the optional criteria for listing transactions: application and billing period scope, id
 * lists, transaction types, codes and text searches, skip and error flags, a time range and three
 * more dates, plus a sort string and paging that defaults to page 1 of size 20. Several per-source
 * query models derive from it, so any field added here reaches all of them.
 */
using System;
using System.Collections.Generic;
using GALREVAN.ZalroLio.Entities;

namespace GALREVAN.ZalroLio.Models
{
    public class TransactionQueryModel
    {
        public Guid? ApplicationId { get; set; }
        public Guid? BillingPeriodId { get; set; }
        public IEnumerable<Guid> ListId { get; set; }
        public List<Guid> ListTransactionId { get; set; }
        public List<ProductConfigTypeEnum> TransactionTypes { get; set; }
        public string Code { get; set; }
        public string FullTextSearch { get; set; }
        public List<string> ListTextSearch { get; set; }
        public string MATB { get; set; }
        public List<string> ListMATB { get; set; }
        public string MAKH { get; set; }
        public string MAKM { get; set; }
        public string MASP { get; set; }
        public string msgRef { get; set; }
        public bool? IsSkipped { get; set; }
        public bool? HasError { get; set; }
        public DateTime? NGAYGD { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public DateTime? InvoiceDate { get; set; }
        public DateTime? Month { get; set; }
        public int? CurrentPage { get; set; } = 1;
        public int? PageSize { get; set; } = 20;
        public string Sort { get; set; }
    }
}
