// TEMPORARY placeholders while other branches are merged; to be removed.
namespace GALREVAN.ZalroLio.Entities.Transaction.Excel { class _P { } }
namespace GALREVAN.ZalroLio.Models.Transaction { class _P { } }
namespace GALREVAN.ZalroLio.Models.Transaction.VT02 { class _P { } }
namespace GALREVAN.ZalroLio.Models.Transaction.Singtel { class _P { } }
namespace GALREVAN.ZalroLio.Models.ProcessLedger { class _P { } }
namespace GALREVAN.ZalroLio.Entities.ProductConfigType { class _P { } }
