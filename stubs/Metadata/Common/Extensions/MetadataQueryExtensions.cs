// Stand-in for the metadata module (GALREVAN.Metadata.Common.Extensions): the SQL condition that a
// record's MetadataContent (a JSON array of FieldName/FieldValues) holds the queried values. It
// reads the JSON with OPENJSON, so it runs on SQL Server only.
using GALREVAN.Framework.Entities.Metadata;

namespace GALREVAN.Metadata.Common.Extensions
{
    public static class MetadataQueryExtensions
    {
        /// <summary>
        /// One EXISTS per query, ANDed: a field of that name whose values contain the query's
        /// FieldValues. <typeparamref name="T"/> is the record type whose table is filtered.
        /// </summary>
        public static string BuildMetadataQuery<T>(this IEnumerable<MetadataValue> queries, Dictionary<string, object> conditionParameters)
        {
            return string.Join(" AND ", queries.Select((query, i) =>
            {
                conditionParameters.TryAdd($"@MetadataFieldName{i}", query.FieldName);
                conditionParameters.TryAdd($"@MetadataFieldValues{i}", query.FieldValues);
                return $@"EXISTS (
    SELECT 1
    FROM OPENJSON([MetadataContent])
    WITH (FieldName NVARCHAR(100), FieldValues NVARCHAR(100)) AS Meta
    WHERE Meta.FieldName = @MetadataFieldName{i} AND Meta.FieldValues LIKE N'%' + @MetadataFieldValues{i} + '%')";
            }));
        }
    }
}
