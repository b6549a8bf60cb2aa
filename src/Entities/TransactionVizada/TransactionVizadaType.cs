namespace GALREVAN.ZalroLio.Entities
{
    /// <summary>
    /// Kind of a "02" line of a Vizada file.
    /// </summary>
    public enum TransactionVizadaType
    {
        CallEvent,
        SubFee,
        OnetimeFee
    }
}
