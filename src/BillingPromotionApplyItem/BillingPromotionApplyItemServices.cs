/*
 * Exposes apply-item reads as models: each method calls the repository with the same applicationId
 * and converts the returned entities with AutoMapperUtils, so the repository's filtering and
 * paging rules carry over unchanged.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;

namespace GALREVAN.ZalroLio.Business.BillingPromotionApplyItem
{
    public sealed class BillingPromotionApplyItemServices : IBillingPromotionApplyItemServices
    {
        private readonly IBillingPromotionApplyItemRepository _repository;

        public BillingPromotionApplyItemServices(IBillingPromotionApplyItemRepository repository)
        {
            _repository = repository;
        }

        public async Task<Pagination<BillingPromotionApplyItemModel>> GetPageAsync(Guid applicationId, BillingPromotionApplyItemQueryModel model)
        {
            return AutoMapperUtils.AutoMap<BillingPromotionApplyItemEntity, BillingPromotionApplyItemModel>(await _repository.GetPageAsync(applicationId, model));
        }

        public async Task<BillingPromotionApplyItemModel> FindAsync(Guid applicationId, Guid id)
        {
            var entity = await _repository.FindAsync(applicationId, id);
            if (entity == null)
            {
                // An item that is missing or belongs to another application surfaces as an
                // ArgumentException with message "NotFound" rather than as a null model.
                throw new ArgumentException("NotFound");
            }
            return AutoMapperUtils.AutoMap<BillingPromotionApplyItemEntity, BillingPromotionApplyItemModel>(entity);
        }
    }
}
