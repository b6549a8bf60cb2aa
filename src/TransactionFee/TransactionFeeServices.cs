/*
 * Exposes transaction fee operations by forwarding each call to a transaction fee repository and
 * converting between TransactionFeeEntity and TransactionFeeModel with AutoMapperUtils.
 * Single-item and batch overloads share one pattern: map the input if needed, await the
 * repository, then map the returned entities back into models. Every method passes the
 * applicationId it receives to the repository. The billing-period methods return nothing and only
 * await the repository. All public methods are virtual, so a subclass can replace any single step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GALREVAN.BaseCategory.Business;
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Business.ProductConfig;
using GALREVAN.ZalroLio.Business.Transaction;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;

namespace GALREVAN.ZalroLio.Business.TransactionFee
{
    public class TransactionFeeServices : GALREVAN.ZalroLio.Business.TransactionFee.ITransactionFeeServices
    {
        /// <summary>
        /// Repository that every public method in this class delegates to; fees are read, saved,
        /// patched and deleted only through it.
        /// </summary>
        private readonly GALREVAN.ZalroLio.Business.TransactionFee.ITransactionFeeRepository _repository;
        private readonly GALREVAN.ZalroLio.Business.Transaction.ITransactionRepository _repositoryTransaction;

        private readonly GALREVAN.BaseCategory.Business.IBaseCategoryService _baseCategoryService;
        public TransactionFeeServices(
            ITransactionFeeRepository repository,
            ITransactionRepository repositoryTransaction,
            IProductConfigRepository productConfigRepository,
            IBaseCategoryService baseCategoryService)
        {
            _repository = repository;
            _repositoryTransaction = repositoryTransaction;

            _baseCategoryService = baseCategoryService;
        }

        /// <summary>
        /// Returns the repository's page of models as is, with no mapping step, unlike
        /// GetPageAsync, which receives entities and must map them.
        /// </summary>
        public virtual async Task<Pagination<TransactionFeeModel>> GetPageDetailsAsync(Guid applicationId, TransactionFeeQueryModel model)
        {
            return await _repository.GetPageDetailsAsync(applicationId, model);
        }
        public virtual async Task<Pagination<TransactionFeeModel>> GetPageAsync(Guid applicationId, TransactionFeeQueryModel model)
        {
            var query = await _repository.GetPageAsync(applicationId, model);
            // The generic arguments name the element types, yet the result is returned as a
            // Pagination of models, so this overload maps the whole page rather than a single
            // item.
            var dtos = GALREVAN.Framework.Common.AutoMapperUtils.AutoMap<TransactionFeeEntity, TransactionFeeModel>(query);
            return dtos;
        }

        public virtual async Task<TransactionFeeModel> FindAsync(Guid applicationId, Guid id)
        {
            var item = await _repository.FindAsync(applicationId, id);
            var dto = GALREVAN.Framework.Common.AutoMapperUtils.AutoMap<TransactionFeeEntity, TransactionFeeModel>(item);
            return dto;
        }

        public virtual async Task<TransactionFeeModel> SaveAsync(Guid applicationId, TransactionFeeModel model, Guid actorId)
        {
            // The incoming model is mapped to an entity before saving, and the saved entity is
            // mapped back, so the caller gets what the repository returned rather than its own
            // input.
            TransactionFeeEntity entity = GALREVAN.Framework.Common.AutoMapperUtils.AutoMap<TransactionFeeModel, TransactionFeeEntity>(model);
            var item = await _repository.SaveAsync(applicationId, entity, actorId);
            var dto = GALREVAN.Framework.Common.AutoMapperUtils.AutoMap<TransactionFeeEntity, TransactionFeeModel>(item);
            return dto;
        }
        public virtual async Task<IEnumerable<TransactionFeeModel>> SaveAsync(Guid applicationId, IEnumerable<TransactionFeeModel> models, Guid actorId)
        {
            // ToList enumerates the incoming sequence once, so a deferred query is not evaluated
            // again during mapping.
            var entities = AutoMapperUtils.AutoMap<TransactionFeeModel, TransactionFeeEntity>(models.ToList());
            var items = await _repository.SaveAsync(applicationId, entities, actorId);
            // ToList materializes the repository result before mapping, in the same way as the
            // input.
            var dtos = AutoMapperUtils.AutoMap<TransactionFeeEntity, TransactionFeeModel>(items.ToList());
            return dtos;
        }

        public virtual async Task<TransactionFeeModel> PatchUpdateAsync(Guid applicationId, TransactionFeePatchModel model, Guid actorId)
        {
            // Patch models go to the repository unmapped; only the entity it returns is converted
            // to a model.
            var item = await _repository.PatchUpdateAsync(applicationId, model, actorId);
            var dto = GALREVAN.Framework.Common.AutoMapperUtils.AutoMap<TransactionFeeEntity, TransactionFeeModel>(item);
            return dto;
        }

        public virtual async Task<IEnumerable<TransactionFeeModel>> PatchUpdateAsync(Guid applicationId, IEnumerable<TransactionFeePatchModel> models, Guid actorId)
        {
            var items = await _repository.PatchUpdateAsync(applicationId, models, actorId);
            return GALREVAN.Framework.Common.AutoMapperUtils.AutoMap<TransactionFeeEntity, TransactionFeeModel>(items.ToList());
        }

        public virtual async Task<TransactionFeeModel> DeleteAsync(Guid applicationId, Guid id)
        {
            // The entity returned by the repository is mapped, so the caller receives the deleted
            // record as a model.
            var item = await _repository.DeleteAsync(applicationId, id);
            var dto = GALREVAN.Framework.Common.AutoMapperUtils.AutoMap<TransactionFeeEntity, TransactionFeeModel>(item);
            return dto;
        }

        public virtual async Task<IEnumerable<TransactionFeeModel>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            var items = await _repository.DeleteAsync(applicationId, ids);
            return GALREVAN.Framework.Common.AutoMapperUtils.AutoMap<TransactionFeeEntity, TransactionFeeModel>(items.ToList());
        }
        /// <summary>
        /// Passes the date range, invoice date and billing period to the repository unchanged; none
        /// of the work is done in this class.
        /// </summary>
        public virtual async Task MapTransactionAsync(DateTime startDate, DateTime endDate, DateTime invoiceDate, Guid billingPeriodId, Guid applicationId, Guid actorId)
        {
            await _repository.MapTransactionAsync(startDate, endDate, invoiceDate, billingPeriodId, applicationId, actorId);
        }
        public virtual async Task DeleteOldTransactionAsync(Guid applicationId, Guid billingPeriodId)
        {
            await _repository.DeleteOldTransactionAsync(applicationId, billingPeriodId);
        }
        /// <summary>
        /// Batch form of the overload above, taking several billing period ids in a single
        /// repository call.
        /// </summary>
        public virtual async Task DeleteOldTransactionAsync(Guid applicationId, IEnumerable<Guid> billingPeriodIds)
        {
            await _repository.DeleteOldTransactionAsync(applicationId, billingPeriodIds);
        }
    }
}
