/*
 * Holds optional filters: Code, Name, Type, an active flag, two dates, a package id and search
 * terms, plus paging that defaults to page 1 of size 20 and a sort string.
 */
using System;
using System.Collections.Generic;

namespace GALREVAN.ZalroLio.Models.ListFee
{
    public class ListFeeQueryModel
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public bool? IsActive { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndtDate { get; set; }
        public Guid? PackageFeeId { get; set; }
        public List<string> ListTextSearch { get; set; }
        public int? CurrentPage { get; set; } = 1;
        public int? PageSize { get; set; } = 20;
        public string Sort { get; set; }
    }
}
