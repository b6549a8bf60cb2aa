/*
 * Carries one nullable month, the only input of a ledger-month check.
 */
using System;

namespace GALREVAN.ZalroLio.Entities.Model
{
    public class LedgerMonthCheckModel
    {
        public DateTime? Month { get; set; }
    }
}
