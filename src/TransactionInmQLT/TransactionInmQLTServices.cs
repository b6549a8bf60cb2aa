/*
 * Exposes these transaction records to callers by handing each request to the injected
 * ITransactionInmQLTRepository. Most methods convert between models and entities with
 * AutoMapperUtils: models going in become entities, and entities coming back become models. The
 * service keeps no state of its own between calls apart from the injected repositories.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Business.Transaction;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;

namespace GALREVAN.ZalroLio.Business.TransactionInmQLT
{
    public class TransactionInmQLTServices : ITransactionInmQLTServices
    {
        /// <summary>
        /// The repository that every method in this class calls.
        /// </summary>
        private readonly ITransactionInmQLTRepository _repository;
        private readonly ITransactionRepository _repositoryTransaction;

        public TransactionInmQLTServices(ITransactionInmQLTRepository repository, ITransactionRepository repositoryTransaction)
        {
            _repository = repository;
            _repositoryTransaction = repositoryTransaction;
        }

        /// <summary>
        /// Returns the repository's page as it comes back, with no entity-to-model mapping, unlike
        /// GetPageAsync.
        /// </summary>
        public virtual async Task<Pagination<TransactionInmQLTModel>> GetPageDetailsAsync(Guid applicationId, TransactionInmQLTQueryModel model)
        {
            return await _repository.GetPageDetailsAsync(applicationId, model);
        }

        public virtual async Task<Pagination<TransactionInmQLTModel>> GetPageAsync(Guid applicationId, TransactionInmQLTQueryModel model)
        {
            return AutoMapperUtils.AutoMap<TransactionInmQLTEntity, TransactionInmQLTModel>(await _repository.GetPageAsync(applicationId, model));
        }

        public virtual async Task<TransactionInmQLTModel> FindAsync(Guid applicationId, Guid id)
        {
            return AutoMapperUtils.AutoMap<TransactionInmQLTEntity, TransactionInmQLTModel>(await _repository.FindAsync(applicationId, id));
        }

        /// <summary>
        /// The input model is mapped to an entity before saving, and the entity the repository
        /// returns is mapped back, so the result shows what the repository stored rather than
        /// simply echoing the input.
        /// </summary>
        public virtual async Task<TransactionInmQLTModel> SaveAsync(Guid applicationId, TransactionInmQLTModel model, Guid actorId)
        {
            var entity = AutoMapperUtils.AutoMap<TransactionInmQLTModel, TransactionInmQLTEntity>(model);
            return AutoMapperUtils.AutoMap<TransactionInmQLTEntity, TransactionInmQLTModel>(await _repository.SaveAsync(applicationId, entity, actorId));
        }

        public virtual async Task<IEnumerable<TransactionInmQLTModel>> SaveAsync(Guid applicationId, IEnumerable<TransactionInmQLTModel> models, Guid actorId)
        {
            // ToList reads the input sequence once, and the list is mapped to entities in one
            // call.
            var entities = AutoMapperUtils.AutoMap<TransactionInmQLTModel, TransactionInmQLTEntity>(models.ToList());
            // The cast makes the call bind to the repository's collection overload of SaveAsync;
            // the returned entities are materialized before being mapped back to models.
            return AutoMapperUtils.AutoMap<TransactionInmQLTEntity, TransactionInmQLTModel>((await _repository.SaveAsync(applicationId, (IEnumerable<TransactionInmQLTEntity>)entities, actorId)).ToList());
        }

        public virtual async Task<TransactionInmQLTModel> PatchUpdateAsync(Guid applicationId, TransactionInmQLTPatchModel model, Guid actorId)
        {
            // Patch models are passed to the repository without mapping; only the updated entity
            // that comes back is mapped to a model.
            return AutoMapperUtils.AutoMap<TransactionInmQLTEntity, TransactionInmQLTModel>(await _repository.PatchUpdateAsync(applicationId, model, actorId));
        }

        public virtual async Task<IEnumerable<TransactionInmQLTModel>> PatchUpdateAsync(Guid applicationId, IEnumerable<TransactionInmQLTPatchModel> models, Guid actorId)
        {
            return AutoMapperUtils.AutoMap<TransactionInmQLTEntity, TransactionInmQLTModel>((await _repository.PatchUpdateAsync(applicationId, models, actorId)).ToList());
        }

        /// <summary>
        /// Returns the removed record, mapped to a model.
        /// </summary>
        public virtual async Task<TransactionInmQLTModel> DeleteAsync(Guid applicationId, Guid id)
        {
            return AutoMapperUtils.AutoMap<TransactionInmQLTEntity, TransactionInmQLTModel>(await _repository.DeleteAsync(applicationId, id));
        }

        public virtual async Task<IEnumerable<TransactionInmQLTModel>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            return AutoMapperUtils.AutoMap<TransactionInmQLTEntity, TransactionInmQLTModel>((await _repository.DeleteAsync(applicationId, ids)).ToList());
        }

        /// <summary>
        /// Has no result to map; applicationId is the third parameter here rather than the first as
        /// in the other methods, so callers must keep that argument order.
        /// </summary>
        public virtual async Task MapTransactionAsync(DateTime invoiceDate, Guid billingPeriodId, Guid applicationId, Guid actorId)
        {
            await _repository.MapTransactionAsync(invoiceDate, billingPeriodId, applicationId, actorId);
        }
    }
}
