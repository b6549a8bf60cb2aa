namespace GALREVAN.ZalroLio.Entities
{
    /// <summary>
    /// Progress of a billing period, from the uploaded carrier file to the completed calculation.
    /// </summary>
    public enum BillingPeriodStatusEnum
    {
        Pending,
        Uploaded,
        KiemTraFile,
        Transaction,
        Processing,
        Processed,
        ProcessingSuccess,
        ProcessingError,
        ProcessingFail,
        ThanhToanTyLePhuongTienGroupCode,
        Mapping,
        MappingSuccess,
        Completed
    }
}
