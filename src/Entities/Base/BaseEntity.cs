using System;

namespace GALREVAN.ZalroLio.Entities.Base
{
    /// <summary>
    /// Key, application and audit fields that every ZalroLio record carries.
    /// </summary>
    public abstract class BaseEntity
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public Guid CreatedByUserId { get; set; }
        public Guid LastModifiedByUserId { get; set; }
        public DateTime CreatedOnDate { get; set; }
        public DateTime LastModifiedOnDate { get; set; }
    }
}
