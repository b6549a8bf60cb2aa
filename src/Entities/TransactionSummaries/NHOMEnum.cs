namespace GALREVAN.ZalroLio.Entities
{
    /// <summary>
    /// Service groups of the monthly summary; each group is one line of a customer's order.
    /// </summary>
    public enum NHOMEnum
    {
        NONE,
        Inmarsat,
        VSAT,
        MobilePhone,
        UMC,
        PayForVTQT,
        GTGT,
        ViVutBiem
    }
}
