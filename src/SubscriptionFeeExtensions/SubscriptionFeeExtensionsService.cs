/*
 * Passes subscription fee extension requests to the repository and back, converting between the
 * base model and the entity with AutoMapperUtils on the way in and on the way out. It adds no
 * checks of its own: caching, paging defaults and not-found exceptions all come from the
 * repository calls it wraps.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Entities.SubscriptionFeeExtensions;
using GALREVAN.ZalroLio.Models.SubscriptionFeeExtensions;

namespace GALREVAN.ZalroLio.Business.SubscriptionFeeExtensions;

public class SubscriptionFeeExtensionsService : ISubscriptionFeeExtensionsService
{
    private readonly ISubscriptionFeeExtensionsRepository _iSubscriptionFeeExtensionsRepository;

    public SubscriptionFeeExtensionsService(
        ISubscriptionFeeExtensionsRepository iSubscriptionFeeExtensionsRepository)
    {
        _iSubscriptionFeeExtensionsRepository = iSubscriptionFeeExtensionsRepository;
    }

    public virtual async Task<SubscriptionFeeExtensionsBaseModel> FindAsync(Guid applicationId, Guid id)
    {
        var exist = await _iSubscriptionFeeExtensionsRepository.FindAsync(applicationId, id);
        // The repository result goes straight to the mapper, so a missing record raises nothing
        // here.
        return AutoMapperUtils.AutoMap<SubscriptionFeeExtensionsEntity, SubscriptionFeeExtensionsBaseModel>(exist);
    }

    public virtual async Task<Pagination<SubscriptionFeeExtensionsBaseModel>> GetPageAsync(Guid applicationId, SubscriptionFeeExtensionsQueryModel queryModel)
    {
        // The repository fills in the paging defaults and also writes them into the caller's
        // queryModel.
        var entities = await _iSubscriptionFeeExtensionsRepository.GetPageAsync(applicationId, queryModel);
        return AutoMapperUtils.AutoMap<SubscriptionFeeExtensionsEntity, SubscriptionFeeExtensionsBaseModel>(entities);
    }

    public virtual async Task<IEnumerable<SubscriptionFeeExtensionsBaseModel>> ListAllAsync(Guid applicationId, SubscriptionFeeExtensionsQueryModel queryModel)
    {
        var entities = await _iSubscriptionFeeExtensionsRepository.ListAllAsync(applicationId, queryModel);
        return AutoMapperUtils.AutoMap<IEnumerable<SubscriptionFeeExtensionsEntity>, IEnumerable<SubscriptionFeeExtensionsBaseModel>>(entities);
    }

    /// <summary>
    /// Only the actor's UserId is passed down, where it becomes the created or modified user id;
    /// the result is mapped from the object that the repository hands back.
    /// </summary>
    public virtual async Task<SubscriptionFeeExtensionsBaseModel> SaveAsync(Guid applicationId, SubscriptionFeeExtensionsBaseModel entity, RequestUser actor)
    {
        // Mapping model to entity
        var extensionEntity = AutoMapperUtils.AutoMap<SubscriptionFeeExtensionsBaseModel, SubscriptionFeeExtensionsEntity>(entity);

        // Execute save operation
        var saveResult = await _iSubscriptionFeeExtensionsRepository.SaveAsync(applicationId, extensionEntity, actor.UserId);

        // Mapping entity back to model
        return AutoMapperUtils.AutoMap<SubscriptionFeeExtensionsEntity, SubscriptionFeeExtensionsBaseModel>(saveResult);
    }

    public virtual async Task<SubscriptionFeeExtensionsBaseModel> DeleteAsync(Guid applicationId, Guid id)
    {
        var result = await _iSubscriptionFeeExtensionsRepository.DeleteAsync(applicationId, id);
        return AutoMapperUtils.AutoMap<SubscriptionFeeExtensionsEntity, SubscriptionFeeExtensionsBaseModel>(result);
    }

    public virtual async Task<IEnumerable<SubscriptionFeeExtensionsBaseModel>> DeleteManyAsync(Guid applicationId, IEnumerable<Guid> ids, RequestUser actor)
    {
        var deletedEntities = await _iSubscriptionFeeExtensionsRepository.DeleteManyAsync(applicationId, ids);
        // The deleted records are mapped as a list; ids that matched nothing are absent from the
        // result.
        return AutoMapperUtils.AutoMap<SubscriptionFeeExtensionsEntity, SubscriptionFeeExtensionsBaseModel>(deletedEntities.ToList());
    }
}
