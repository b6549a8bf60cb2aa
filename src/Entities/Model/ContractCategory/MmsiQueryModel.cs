/*
 * Carries the filters of an MMSI search: an Id list, customer, code, name, ShipMMSI, application,
 * free text as one string or as a list, and paging that defaults to page 1 of 20.
 */
using System;
using System.Collections.Generic;

namespace GALREVAN.ZalroLio.Entities.Model.ContractCategory
{
    public class MmsiQueryModel
    {
        public IEnumerable<Guid> ListId { get; set; }
        public Guid? CustomerId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string ShipMMSI { get; set; }
        public Guid? ApplicationId { get; set; }
        public string FullTextSearch { get; set; }
        public List<string> ListTextSearch { get; set; }
        public int? CurrentPage { get; set; } = 1;
        public int? PageSize { get; set; } = 20;
        public string Sort { get; set; }
    }
}
