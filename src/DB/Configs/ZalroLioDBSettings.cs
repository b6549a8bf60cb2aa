namespace GALREVAN.ZalroLio.DB.Configs
{
    /// <summary>
    /// Connection settings of the ZalroLio database.
    /// </summary>
    public class ZalroLioDBSettings
    {
        public string ConnectionString { get; set; }
    }
}
