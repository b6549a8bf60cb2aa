/*
 * Maps subscription fee log models to entities and back around calls to the log repository, for
 * single reads, filtered lists and pages, and single or batch saves. Only FindAsync checks the
 * repository's answer, raising ArgumentException with "NotFound" when it gets null.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Entities.Logs;
using GALREVAN.ZalroLio.Entities.Model.Logs;

namespace GALREVAN.ZalroLio.Business.SubscriptionFeeLog;

public class SubscriptionFeeLogsService : ISubscriptionFeeLogsService
{
    private readonly ISubscriptionFeeLogsRepository _repository;

    public SubscriptionFeeLogsService(ISubscriptionFeeLogsRepository repository)
    {
        _repository = repository;
    }

    public async Task<SubscriptionFeeLogsModel> FindAsync(Guid id)
    {
        // The lookup is by id alone, with no application id.
        var subscriptionFeeLogs = await _repository.FindAsync(id);
        if (subscriptionFeeLogs == null)
        {
            throw new ArgumentException("NotFound");
        }

        return AutoMapperUtils.AutoMap<SubscriptionFeeLogsEntity, SubscriptionFeeLogsModel>(subscriptionFeeLogs);
    }

    public async Task<Pagination<SubscriptionFeeLogsModel>> GetPageAsync(Guid applicationId, SubscriptionFeeLogsQueryModel model)
    {
        var data = await _repository.GetPageAsync(applicationId, model);
        return AutoMapperUtils.AutoMap<SubscriptionFeeLogsEntity, SubscriptionFeeLogsModel>(data);

    }

    public async Task<IEnumerable<SubscriptionFeeLogsModel>> ListAllAsync(Guid applicationId, SubscriptionFeeLogsQueryModel model)
    {
        var data = await _repository.ListAllAsync(applicationId, model);
        // The repository result is materialized as a list before mapping.
        return AutoMapperUtils.AutoMap<SubscriptionFeeLogsEntity,SubscriptionFeeLogsModel>(data.ToList());
    }

    public async Task<SubscriptionFeeLogsModel> SaveAsync(Guid applicationId, SubscriptionFeeLogsModel model, Guid actorId)
    {
        //Mapping model to entity
        var subscriptionFeeLogs = AutoMapperUtils.AutoMap<SubscriptionFeeLogsModel, SubscriptionFeeLogsEntity>(model);

        //Mapping entity to model
        var result = await _repository.SaveAsync(applicationId, subscriptionFeeLogs, actorId);
        // The returned model comes from what the repository gives back after saving, not from the
        // model passed in.
        return AutoMapperUtils.AutoMap<SubscriptionFeeLogsEntity,SubscriptionFeeLogsModel>(result);
    }

    public async Task<IEnumerable<SubscriptionFeeLogsModel>> SaveAsync(Guid applicationId, IEnumerable<SubscriptionFeeLogsModel> models, Guid actorId)
    {
        // The batch overload maps all models in one call, saves them through one repository call
        // under the same application and actor, and maps the returned collection back as a list.
        var subscriptionFeeLogs = AutoMapperUtils.AutoMap<SubscriptionFeeLogsModel, SubscriptionFeeLogsEntity>(models.ToList());

        var result = await _repository.SaveAsync(applicationId, subscriptionFeeLogs, actorId);
        return AutoMapperUtils.AutoMap<SubscriptionFeeLogsEntity, SubscriptionFeeLogsModel>(result.ToList());
    }
}
