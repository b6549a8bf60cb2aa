using GALREVAN.ZalroLio.Models.ListFee;

namespace GALREVAN.ZalroLio.Business.Base
{
    /// <summary>
    /// Payload of the scheduled price change job: the version to close (null when it is already
    /// closed) and the version to apply.
    /// </summary>
    public class UpdateHistoryParams
    {
        public FeeModel OldFeeModel { get; set; }
        public FeeModel NewFeeModel { get; set; }
    }
}
