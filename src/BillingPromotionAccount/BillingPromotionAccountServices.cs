/*
 * Exposes CRUD operations for billing promotion accounts by delegating each call to the repository
 * and mapping the returned entities to models with AutoMapperUtils. FindAsync, the single
 * SaveAsync and the single PatchUpdateAsync turn a null repository result into an
 * ArgumentException with message NotFound. The list overloads and both DeleteAsync methods map the
 * result without a null check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities;

using GALREVAN.ZalroLio.Business;

using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;
namespace GALREVAN.ZalroLio.Business.BillingPromotionAccount
{
    /// <summary>
    /// Holds only the injected repository, so calls share no state.
    /// </summary>
    public sealed class BillingPromotionAccountServices : IBillingPromotionAccountServices
    {
        private readonly IBillingPromotionAccountRepository _repository;

        #region Contructor

        public BillingPromotionAccountServices(IBillingPromotionAccountRepository repository)
        {
            _repository = repository;
        }

        #endregion

        #region Handle Actions
        /// <summary>
        /// The whole page result is handed to AutoMap, which yields a page of models.
        /// </summary>
        public async Task<Pagination<BillingPromotionAccountModel>> GetPageAsync(Guid applicationId, BillingPromotionAccountQueryModel model)
        {
             var result = await _repository.GetPageAsync(applicationId, model);
            return AutoMapperUtils.AutoMap<BillingPromotionAccountEntity, BillingPromotionAccountModel>(result);
        }

        public async Task<BillingPromotionAccountModel> FindAsync(Guid applicationId, Guid id)
        {
            var entity = await _repository.FindAsync(applicationId, id);
            // A missing record surfaces as an exception rather than a null model.
            if (entity == null )
            {
                throw new ArgumentException("NotFound");
            }
            return AutoMapperUtils.AutoMap<BillingPromotionAccountEntity, BillingPromotionAccountModel>(entity);
        }
        public async Task<BillingPromotionAccountModel> SaveAsync(Guid applicationId, BillingPromotionAccountModel model, Guid actorId)
        {
            // The incoming model is mapped to an entity first, because the repository works only
            // with entities.
            var entity = AutoMapperUtils.AutoMap<BillingPromotionAccountModel, BillingPromotionAccountEntity>(model);
            
            var result = await _repository.SaveAsync(applicationId, entity, actorId);
            // A null from the save is reported with the same NotFound exception as a failed
            // lookup.
            if (result == null )
            {
                throw new ArgumentException("NotFound");
            }
            return AutoMapperUtils.AutoMap<BillingPromotionAccountEntity, BillingPromotionAccountModel>(result);
        }
        public async Task<IEnumerable<BillingPromotionAccountModel>> SaveAsync(Guid applicationId, IEnumerable<BillingPromotionAccountModel> models, Guid actorId)
        {
            // Models are materialized with ToList before mapping, so the sequence is enumerated
            // once.
            var entities = AutoMapperUtils.AutoMap<BillingPromotionAccountModel, BillingPromotionAccountEntity>(models.ToList());
            var result = await _repository.SaveAsync(applicationId, entities, actorId);
            return AutoMapperUtils.AutoMap<BillingPromotionAccountEntity, BillingPromotionAccountModel>(result.ToList());
        }
        public async Task<BillingPromotionAccountModel> PatchUpdateAsync(Guid applicationId, BillingPromotionAccountPatchModel model, Guid actorId)
        {
            // The patch model goes to the repository unmapped; only the returned entity is
            // converted.
            var result = await _repository.PatchUpdateAsync(applicationId, model, actorId);
            if (result == null )
            {
                throw new ArgumentException("NotFound");
            }
            return AutoMapperUtils.AutoMap<BillingPromotionAccountEntity, BillingPromotionAccountModel>(result);
        }
        public async Task<IEnumerable<BillingPromotionAccountModel>> PatchUpdateAsync(Guid applicationId, IEnumerable<BillingPromotionAccountPatchModel> models, Guid actorId)
        {
            // No null check here; the repository's returned sequence is listed and mapped as is.
            var entities = await _repository.PatchUpdateAsync(applicationId, models, actorId);
            return AutoMapperUtils.AutoMap<BillingPromotionAccountEntity, BillingPromotionAccountModel>(entities.ToList());
        }
        public async Task<BillingPromotionAccountModel> DeleteAsync(Guid applicationId, Guid id)
        {
            // Unlike FindAsync, a missing id raises no exception here; whatever the repository
            // returns is mapped directly.
            var result = await _repository.DeleteAsync(applicationId, id);
            return AutoMapperUtils.AutoMap<BillingPromotionAccountEntity, BillingPromotionAccountModel>(result);
        }
        public async Task<IEnumerable<BillingPromotionAccountModel>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            // The deleted entities returned by the repository are listed and mapped back to
            // models.
            var result = await _repository.DeleteAsync(applicationId, ids);
            return AutoMapperUtils.AutoMap<BillingPromotionAccountEntity, BillingPromotionAccountModel>(result.ToList());
        }
        #endregion
    }
}
