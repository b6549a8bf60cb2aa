using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;

namespace GALREVAN.ZalroLio.Business.BillingPromotionRuleConditionConfig
{
    /// <summary>
    /// Service cho cấu hình điều kiện của quy tắc khuyến mãi
    /// </summary>
    public sealed class BillingPromotionRuleConditionConfigServices : IBillingPromotionRuleConditionConfigServices
    {
        private readonly IBillingPromotionRuleConditionConfigRepository _repository;

        /// <summary>
        /// Khởi tạo service
        /// </summary>
        /// <param name="repository"></param>
        public BillingPromotionRuleConditionConfigServices(IBillingPromotionRuleConditionConfigRepository repository)
        {
            _repository = repository;
        }





        /// <summary>
        /// Tìm kiếm cấu hình điều kiện quy tắc khuyến mãi theo điều kiện
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public async Task<Pagination<BillingPromotionRuleConditionConfigModel>> GetPageAsync(Guid applicationId, BillingPromotionRuleConditionConfigQueryModel model)
        {
            return AutoMapperUtils.AutoMap<BillingPromotionRuleConditionConfigEntity, BillingPromotionRuleConditionConfigModel>(await _repository.GetPageAsync(applicationId, model));
        }

        /// <summary>
        /// Tìm kiếm chi tiết cấu hình điều kiện quy tắc khuyến mãi theo Id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task<BillingPromotionRuleConditionConfigModel> FindAsync(Guid applicationId, Guid id)
        {
            var entity = await _repository.FindAsync(applicationId, id);
            // A missing row, including one under another application, surfaces as
            // ArgumentException("NotFound") rather than a null result, so callers must catch it.
            if (entity == null)
            {
                throw new ArgumentException("NotFound");
            }
            return AutoMapperUtils.AutoMap<BillingPromotionRuleConditionConfigEntity, BillingPromotionRuleConditionConfigModel>(entity);
        }

        /// <summary>
        /// Lưu cấu hình điều kiện quy tắc khuyến mãi
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public async Task<BillingPromotionRuleConditionConfigModel> SaveAsync(Guid applicationId, BillingPromotionRuleConditionConfigModel model, Guid actorId)
        {
            var entity = AutoMapperUtils.AutoMap<BillingPromotionRuleConditionConfigModel, BillingPromotionRuleConditionConfigEntity>(model);
            var snippetCodeDb = await _repository.SaveAsync(applicationId, entity, actorId);
            // A null from the repository save is reported as "NotFound", which points to a save of
            // an existing Id that matched no row.
            if (snippetCodeDb == null)
            {
                throw new ArgumentException("NotFound");
            }
            return AutoMapperUtils.AutoMap<BillingPromotionRuleConditionConfigEntity, BillingPromotionRuleConditionConfigModel>(snippetCodeDb);
        }

        /// <summary>
        /// Batch save with no null check; the result holds whatever entities the repository
        /// returns, which may be fewer than the models sent.
        /// </summary>
        public async Task<IEnumerable<BillingPromotionRuleConditionConfigModel>> SaveAsync(Guid applicationId, IEnumerable<BillingPromotionRuleConditionConfigModel> models, Guid actorId)
        {
            // ToList enumerates the input once before mapping, so a lazy sequence is not re-run.
            var entities = AutoMapperUtils.AutoMap<BillingPromotionRuleConditionConfigModel, BillingPromotionRuleConditionConfigEntity>(models.ToList());
            var result = await _repository.SaveAsync(applicationId, entities, actorId);
            return AutoMapperUtils.AutoMap<BillingPromotionRuleConditionConfigEntity, BillingPromotionRuleConditionConfigModel>(result.ToList());
        }

        /// <summary>
        /// Cập nhật từng field cấu hình điều kiện quy tắc khuyến mãi
        /// </summary>
        /// <param name="model"></param>
        /// <param name="actorId"></param>
        /// <returns></returns>
        public async Task<BillingPromotionRuleConditionConfigModel> PatchUpdateAsync(Guid applicationId, BillingPromotionRuleConditionConfigPatchModel model, Guid actorId)
        {
            var entity = await _repository.PatchUpdateAsync(applicationId, model, actorId);
            // The patch model is passed straight to the repository; a null entity means the Id was
            // not found for this application.
            if (entity == null)
            {
                throw new ArgumentException("NotFound");
            }
            return AutoMapperUtils.AutoMap<BillingPromotionRuleConditionConfigEntity, BillingPromotionRuleConditionConfigModel>(entity);
        }

        /// <summary>
        /// Unlike the single patch, ids that are not found produce no exception here.
        /// </summary>
        public async Task<IEnumerable<BillingPromotionRuleConditionConfigModel>> PatchUpdateAsync(Guid applicationId, IEnumerable<BillingPromotionRuleConditionConfigPatchModel> models, Guid actorId)
        {
            var entities = await _repository.PatchUpdateAsync(applicationId, models, actorId);
            return AutoMapperUtils.AutoMap<BillingPromotionRuleConditionConfigEntity, BillingPromotionRuleConditionConfigModel>(entities.ToList());
        }

        /// <summary>
        /// Xoá cấu hình điều kiện quy tắc khuyến mãi theo Id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task<BillingPromotionRuleConditionConfigModel> DeleteAsync(Guid applicationId, Guid id)
        {
            // No null check, so a missing Id is not turned into "NotFound" here and the mapped
            // result follows whatever the repository returns.
            return AutoMapperUtils.AutoMap<BillingPromotionRuleConditionConfigEntity, BillingPromotionRuleConditionConfigModel>(await _repository.DeleteAsync(applicationId, id));
        }

        /// <summary>
        /// Every lookup, save, patch and delete is scoped by applicationId, so ids from another
        /// application are not reached.
        /// </summary>
        public async Task<IEnumerable<BillingPromotionRuleConditionConfigModel>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            var entitys = await _repository.DeleteAsync(applicationId, ids);
            return AutoMapperUtils.AutoMap<BillingPromotionRuleConditionConfigEntity, BillingPromotionRuleConditionConfigModel>(entitys.ToList());
        }
    }
}
