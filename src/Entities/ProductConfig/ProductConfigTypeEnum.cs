namespace GALREVAN.ZalroLio.Entities
{
    /// <summary>
    /// Kinds of carrier files and transactions. Some kinds are spelled two ways in the code; each
    /// pair names one value.
    /// </summary>
    public enum ProductConfigTypeEnum
    {
        VT02,
        Vt02 = VT02,
        Singtel,
        SINGTEL = Singtel,
        SingtelFee,
        InmC,
        InmcDomain,
        Visadata,
        IntlTelephone,
        INTER,
        ISM,
        Vtdtb,
        ETL_TT_VTDTB,
        Dnt,
        Inmqlt,
        TransactionInmQLT,
        DTSO_VT02,
        FileKDDIDetailVisal
    }
}
