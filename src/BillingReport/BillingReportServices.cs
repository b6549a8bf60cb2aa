/*
 * Exposes billing report reads and writes by converting between models and entities around a
 * repository that does the storage work. Every method passes the application id straight through
 * to the repository, so scoping to an application happens there. Writes map the incoming model to
 * an entity (patches pass their patch model as is), call the repository, then map what it returns
 * back to a model. Single-item find, save and patch turn a null repository result into an
 * ArgumentException with the message NotFound, while the batch methods and single delete map the
 * result without that check.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;
using System.Linq;

namespace GALREVAN.ZalroLio.Business.BillingReport
{
    public sealed class BillingReportServices : IBillingReportServices
    {
        /// <summary>
        /// The only dependency, set once in the constructor and shared by every method.
        /// </summary>
        private readonly IBillingReportRepository _repository;

        public BillingReportServices(IBillingReportRepository repository)
        {
            _repository = repository;
        }

        public async Task<Pagination<BillingReportModel>> GetPageAsync(Guid applicationId, BillingReportQueryModel model)
        {
            var entities = await _repository.GetPageAsync(applicationId, model);
            var result = AutoMapperUtils.AutoMap<BillingReportEntity, BillingReportModel>(entities);
            return result;
        }

        public async Task<BillingReportModel> FindAsync(Guid applicationId, Guid id)
        {
            var entity = await _repository.FindAsync(applicationId, id);
            // A missing record surfaces as ArgumentException NotFound rather than a null model, so
            // callers tell absence from success by catching it.
            if (entity is null)
            {
                throw new ArgumentException("NotFound");
            }

            var model = AutoMapperUtils.AutoMap<BillingReportEntity, BillingReportModel>(entity);
            return model;
        }

        public async Task<BillingReportModel> SaveAsync(Guid applicationId, BillingReportModel model, Guid actorId)
        {
            var entity = AutoMapperUtils.AutoMap<BillingReportModel, BillingReportEntity>(model);

            // The repository's return value, not the input entity, is mapped back, so values set
            // during storage reach the caller.
            var updatedEntity = await _repository.SaveAsync(applicationId, entity, actorId);

            if (updatedEntity is null)
            {
                throw new ArgumentException("NotFound");
            }

            var result = AutoMapperUtils.AutoMap<BillingReportEntity, BillingReportModel>(updatedEntity);
            return result;
        }

        public async Task<IEnumerable<BillingReportModel>> SaveAsync(Guid applicationId, IEnumerable<BillingReportModel> models, Guid actorId)
        {
            // The input sequence is materialized into a list before mapping, so a lazy sequence is
            // enumerated once here.
            var entities = AutoMapperUtils.AutoMap<BillingReportModel, BillingReportEntity>(models.ToList());
            var updatedEntities = await _repository.SaveAsync(applicationId, entities, actorId);
            var result = AutoMapperUtils.AutoMap< BillingReportEntity, BillingReportModel >(updatedEntities.ToList());
            return result;
        }

        public async Task<BillingReportModel> PatchUpdateAsync(Guid applicationId, BillingReportPatchModel model, Guid actorId)
        {
            // The patch model goes to the repository unmapped, and which fields change is decided
            // there.
            var updatedEntity = await _repository.PatchUpdateAsync(applicationId, model, actorId);

            if (updatedEntity is null)
            {
                throw new ArgumentException("NotFound");
            }

            var result = AutoMapperUtils.AutoMap<BillingReportEntity, BillingReportModel>(updatedEntity);
            return result;
        }

        public async Task<IEnumerable<BillingReportModel>> PatchUpdateAsync(Guid applicationId, IEnumerable<BillingReportPatchModel> models, Guid actorId)
        {
            var updatedEntities = await _repository.PatchUpdateAsync(applicationId, models, actorId);
            // Maps whole list types in one call, where the other batch methods map by element
            // type.
            return AutoMapperUtils.AutoMap<List<BillingReportEntity>, List<BillingReportModel>>(updatedEntities.ToList());
        }

        public async Task<BillingReportModel> DeleteAsync(Guid applicationId, Guid id)
        {
            // The entity the repository returns for the removed record is mapped back to a model.
            var entity = await _repository.DeleteAsync(applicationId, id);
            var result = AutoMapperUtils.AutoMap<BillingReportEntity, BillingReportModel>(entity);
            return result;
        }

        public async Task<IEnumerable<BillingReportModel>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            var entities = await _repository.DeleteAsync(applicationId, ids);
            var result = AutoMapperUtils.AutoMap<BillingReportEntity, BillingReportModel>(entities.ToList());
            return result;
        }
    }
}
