/*
 * Converts between the subscription database entity and the subscription model, copying properties
 * one by one. Both directions return null for a null input, so a lookup that found nothing can be
 * passed straight through.
 */
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models.Subscription;

namespace GALREVAN.ZalroLio.Business.Subscription
{
    public static class SubscriptionModelFactory
    {
        /// <summary>
        /// Copies the entity's fields into a new model.
        /// </summary>
        public static SubscriptionBaseModel? ToModel(SubscriptionEntity? entity)
        {
            if (entity is null)
            {
                return default;
            }

            // SubgroupCode is the only field that is converted on the way: the model gets the
            // entity's SubgroupCode as a string through ToString(). Every other property is
            // assigned as is.
            return new SubscriptionBaseModel
            {
                Id = entity.Id,
                Code = entity.Code,
                Name = entity.Name,
                Number = entity.Number,
                SubgroupId = entity.SubgroupId,
                SubgroupCode = entity.SubgroupCode.ToString(),
                SubgroupName = entity.SubgroupName,
                Classify = entity.Classify,

                CustomerId = entity.CustomerId,
                CustomerCode = entity.CustomerCode,
                CustomerName = entity.CustomerName,

                StartDate = entity.StartDate,
                EndDate = entity.EndDate,

                ChargeTypeId = entity.ChargeTypeId,
                ChargeTypeCode = entity.ChargeTypeCode,
                ChargeTypeName = entity.ChargeTypeName,

                RecordId = entity.RecordId,
                RecordCode = entity.RecordCode,
                RecordName = entity.RecordName,
                ExpiryDate = entity.ExpiryDate,

                Device = entity.Device,
                Serial = entity.Serial,
                ImsiCode = entity.ImsiCode,
                IsActive = entity.IsActive,

                MarketId = entity.MarketId,
                MarketName = entity.MarketName,

                CreatedOnDate = entity.CreatedOnDate,

                SubscriptionFees = entity.SubscriptionFees,
                MetadataObj = entity.MetadataObj,
                Description = entity.Description,
                MaKT = entity.MaKT
            };
        }

        /// <summary>
        /// The reverse of ToModel, but it does not copy every field back.
        /// </summary>
        public static SubscriptionEntity? ToEntity(SubscriptionBaseModel? model)
        {
            if (model is null)
            {
                return null;
            }

            // SubgroupCode, CustomerCode, ChargeTypeCode, IsActive and MaKT are not assigned here,
            // so the returned entity keeps whatever its own initializers give those properties.
            // ApplicationId and the modified-by and created-by audit fields are not set either;
            // the repository's SaveAsync fills them in.
            return new SubscriptionEntity
            {
                Id = model.Id,
                Code = model.Code,
                Name = model.Name,
                Number = model.Number,
                SubgroupId = model.SubgroupId,
                SubgroupName = model.SubgroupName,
                Classify = model.Classify,

                CustomerId = model.CustomerId,
                CustomerName = model.CustomerName,

                StartDate = model.StartDate,
                EndDate = model.EndDate,

                ChargeTypeId = model.ChargeTypeId,
                ChargeTypeName = model.ChargeTypeName,

                RecordId = model.RecordId,
                RecordName = model.RecordName,
                RecordCode = model.RecordCode,
                ExpiryDate = model.ExpiryDate,

                Device = model.Device,
                Serial = model.Serial,
                ImsiCode = model.ImsiCode,

                MarketId = model.MarketId,
                MarketName = model.MarketName,

                CreatedOnDate = model.CreatedOnDate,

                SubscriptionFees = model.SubscriptionFees,
                MetadataObj = model.MetadataObj,
                Description = model.Description
            };
        }
    }
}
