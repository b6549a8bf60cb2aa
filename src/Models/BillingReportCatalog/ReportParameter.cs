namespace GALREVAN.ZalroLio.Models
{
    /// <summary>
    /// A parameter a report asks for; Type is the report server's type name (String, DateTime, ...).
    /// </summary>
    public class ReportParameter
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Prompt { get; set; }
    }
}
