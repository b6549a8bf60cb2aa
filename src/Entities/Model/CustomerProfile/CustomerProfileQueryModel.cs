/*
 * Carries the filters of a customer-profile search: a single Id or an Id list, the code, customer
 * fields, the two nullable flags, free text as a string or a list, and paging that defaults to
 * page 1 of 20.
 */
using System;
using System.Collections.Generic;

namespace GALREVAN.ZalroLio.Entities.Model.CustomerProfile
{
    public class CustomerProfileQueryModel
    {
        public Guid? Id { get; set; }
        public IEnumerable<Guid> ListId { get; set; }
        public string Code { get; set; }
        public Guid? CustomerId { get; set; }
        public string Customer { get; set; }
        public string CustomerCode { get; set; }
        public bool? IsDefault { get; set; }
        public bool? IsDivided { get; set; }
        public List<string> ListTextSearch { get; set; }
        public string FullTextSearch { get; set; }
        public int? CurrentPage { get; set; } = 1;
        public int? PageSize { get; set; } = 20;
        public string Sort { get; set; }
    }
}
