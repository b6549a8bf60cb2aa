/*
 * Converts between the IMN request, patch and view models and IMNEntity with AutoMapperUtils
 * around each repository call. Requests are mapped to entities before saving, and every result is
 * mapped back to IMNModel. The single-item find, patch and save turn a null repository result into
 * an ArgumentException with the message "NotFound". The deletes and the list calls map whatever
 * the repository returns.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Entities.ContractCategory;
using GALREVAN.ZalroLio.Entities.Model.ContractCategory;

namespace GALREVAN.ZalroLio.Business.IMN
{
    public class IMNService : IIMNService
    {
        private readonly IIMNRepository _repository;

        public IMNService(IIMNRepository repository)
        {
            _repository = repository;
        }

        public async Task<IMNModel> DeleteAsync(Guid applicationId, Guid id)
        {
            // Unlike FindAsync, a missing item is not raised as an error here, and the repository
            // result is mapped as it is returned.
            IMNEntity res = await _repository.DeleteAsync(applicationId, id);
            return AutoMapperUtils.AutoMap<IMNEntity, IMNModel>(res);
        }

        public async Task<IEnumerable<IMNModel>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            IEnumerable<IMNEntity> res = await _repository.DeleteAsync(applicationId, ids);
            // ToList materialises the repository's sequence once before mapping.
            return AutoMapperUtils.AutoMap<IMNEntity, IMNModel>(res.ToList());
        }

        /// <summary>
        /// Looks the item up by id alone, with no application scope.
        /// </summary>
        public async Task<IMNModel> FindAsync(Guid id)
        {
            IMNEntity rs = await _repository.FindAsync(id);
            if (rs == null)
            {
                throw new ArgumentException("NotFound");
            }
            return AutoMapperUtils.AutoMap<IMNEntity, IMNModel>(rs);
        }

        public async Task<Pagination<IMNModel>> GetPageAsync(Guid applicationId, IMNQueryModel model)
        {
            var page = await _repository.GetPageAsync(applicationId, model);
            return AutoMapperUtils.AutoMap<IMNEntity, IMNModel>(page);
        }

        public async Task<IMNModel> PatchUpdateAsync(Guid applicationId, IMNPatchModel model, Guid actorId)
        {
            // A null result is treated as the item not being found and becomes an
            // ArgumentException.
            IMNEntity item = await _repository.PatchUpdateAsync(applicationId, model, actorId);
            if (item == null)
            {
                throw new ArgumentException("NotFound");
            }
            return AutoMapperUtils.AutoMap<IMNEntity, IMNModel>(item);
        }

        public async Task<IEnumerable<IMNModel>> PatchUpdateAsync(Guid applicationId, IEnumerable<IMNPatchModel> models, Guid actorId)
        {
            IEnumerable<IMNEntity> res = await _repository.PatchUpdateAsync(applicationId, models, actorId);
            return AutoMapperUtils.AutoMap<IMNEntity, IMNModel>(res.ToList());
        }

        public async Task<IMNModel> SaveAsync(Guid applicationId, IMNRequestModel model, Guid actorId)
        {
            // The request is mapped to an entity first, so the repository only sees IMNEntity, and
            // the stored result is mapped back to IMNModel.
            var entity = AutoMapperUtils.AutoMap<IMNRequestModel, IMNEntity>(model);
            var res = await _repository.SaveAsync(applicationId, entity, actorId);
            if (res == null)
            {
                throw new ArgumentException("NotFound");
            }
            return AutoMapperUtils.AutoMap<IMNEntity, IMNModel>(res);
        }

        public async Task<IEnumerable<IMNModel>> SaveAsync(Guid applicationId, IEnumerable<IMNRequestModel> models, Guid actorId)
        {
            // Maps the whole list in one call, and unlike the single save, no null check is made
            // on the result.
            var entities = AutoMapperUtils.AutoMap<IMNRequestModel, IMNEntity>(models.ToList());
            var res = await _repository.SaveAsync(applicationId, entities, actorId);
            return AutoMapperUtils.AutoMap<IMNEntity, IMNModel>(res.ToList());
        }
    }
}
