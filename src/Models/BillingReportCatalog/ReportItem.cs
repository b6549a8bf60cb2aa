namespace GALREVAN.ZalroLio.Models
{
    /// <summary>
    /// A report on the report server, as the catalogue lists it.
    /// </summary>
    public class ReportItem
    {
        public string Name { get; set; }
        public string Path { get; set; }
    }
}
