// Stand-in for the maker's framework (GALREVAN.Framework.Entities.Metadata.MetadataValue): one
// named value of a record's metadata, stored as JSON in its MetadataContent column.
namespace GALREVAN.Framework.Entities.Metadata
{
    public class MetadataValue
    {
        public MetadataValue()
        {
        }

        public MetadataValue(Guid id, string fieldName, string fieldValues)
        {
            Id = id;
            FieldName = fieldName;
            FieldValues = fieldValues;
        }

        public Guid Id { get; set; }
        public string FieldName { get; set; }
        public string FieldValues { get; set; }
        public List<string> FieldValueTexts { get; set; } = new();
    }
}
