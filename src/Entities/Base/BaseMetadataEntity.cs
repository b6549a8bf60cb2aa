using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using GALREVAN.Framework.Entities.Metadata;
using Newtonsoft.Json;

namespace GALREVAN.ZalroLio.Entities.Base
{
    /// <summary>
    /// A record with metadata values, stored as JSON in MetadataContent and read or written as a
    /// list through MetadataContentObjs.
    /// </summary>
    public abstract class BaseMetadataEntity : BaseEntity
    {
        public string MetadataContent { get; set; }

        [NotMapped]
        public List<MetadataValue> MetadataContentObjs
        {
            get => string.IsNullOrEmpty(MetadataContent) ? null : JsonConvert.DeserializeObject<List<MetadataValue>>(MetadataContent);
            set => MetadataContent = value == null ? null : JsonConvert.SerializeObject(value);
        }
    }
}
