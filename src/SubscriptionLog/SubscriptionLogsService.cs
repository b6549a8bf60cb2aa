/*
 * Exposes subscription log operations in terms of SubscriptionLogsModel by mapping models to
 * entities on the way in and entities back to models on the way out. All storage, filtering,
 * paging and caching are handled by the repository. The only logic of its own is turning a missing
 * record in FindAsync into an error.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Entities.Model.Logs;

namespace GALREVAN.ZalroLio.Business.SubscriptionLog
{
    public class SubscriptionLogsService : ISubscriptionLogsService
    {
        private readonly ISubscriptionLogsRepository _repository;

        public SubscriptionLogsService(
            ISubscriptionLogsRepository repository
        )
        {
            _repository = repository;
        }
        public async Task<SubscriptionLogsModel> FindAsync(Guid id)
        {
            // A null result from the repository becomes an ArgumentException with the message
            // "NotFound" rather than a null model.
            var entity = await _repository.FindAsync(id) ??
                throw new ArgumentException("NotFound");

            return entity.AutoMap<Entities.Logs.SubscriptionLogsEntity, SubscriptionLogsModel>();
        }

        public async Task<Pagination<SubscriptionLogsModel>> GetPageAsync(Guid applicationId, SubscriptionLogsQueryModel model)
        {
            var pagedEntities = await _repository.GetPageAsync(applicationId, model);

            // Maps the entities of the page result to models.
            return pagedEntities.AutoMap<Entities.Logs.SubscriptionLogsEntity, SubscriptionLogsModel>();
        }

        public async Task<IEnumerable<SubscriptionLogsModel>> ListAllAsync(Guid applicationId, SubscriptionLogsQueryModel model)
        {
            // The sequence is materialised into a list before mapping to models.
            return (await _repository.ListAllAsync(applicationId, model))
                .ToList()
                .AutoMap<Entities.Logs.SubscriptionLogsEntity, SubscriptionLogsModel>();
        }

        public async Task<SubscriptionLogsModel> SaveAsync(Guid applicationId, SubscriptionLogsModel model, Guid actorId)
        {
            // The id on the model decides whether the repository inserts or updates: an empty id
            // means a new record.
            var entity = model.AutoMap<SubscriptionLogsModel, Entities.Logs.SubscriptionLogsEntity>();
            return (await _repository.SaveAsync(applicationId, entity, actorId))
                .AutoMap<Entities.Logs.SubscriptionLogsEntity, SubscriptionLogsModel>();
        }
        public async Task<IEnumerable<SubscriptionLogsModel>> SaveAsync(Guid applicationId, IEnumerable<SubscriptionLogsModel> models, Guid actorId)
        {
            // Results are returned in input order, one model per input model, each carrying its
            // assigned id and audit fields.
            var entities = models.ToList().AutoMap<SubscriptionLogsModel, Entities.Logs.SubscriptionLogsEntity>();
            return (await _repository.SaveAsync(applicationId, entities, actorId)).ToList().AutoMap<Entities.Logs.SubscriptionLogsEntity, SubscriptionLogsModel>();
        }
    }
}
