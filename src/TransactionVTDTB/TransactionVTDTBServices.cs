using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Business.Transaction;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;

namespace GALREVAN.ZalroLio.Business.TransactionVTDTB;

/// <summary>
/// Thin service layer over ITransactionVTDTBRepository. Every method scopes its call by
/// applicationId and converts entities to models with AutoMap, leaving data access to the
/// repository.
/// </summary>
public class TransactionVTDTBServices : ITransactionVTDTBServices
{
    private readonly ITransactionVTDTBRepository _repository;
    private readonly ITransactionRepository _repositoryTransaction;

    /// <summary>
    /// Both repositories come from dependency injection, and the constructor stores them as given.
    /// </summary>
    public TransactionVTDTBServices(
        ITransactionVTDTBRepository repository
        , ITransactionRepository repositoryTransaction)
    {
        _repository = repository;
        _repositoryTransaction = repositoryTransaction;
    }

    /// <summary>
    /// Unlike GetPageAsync, the repository already returns TransactionVTDTBModel items here, so the
    /// page is passed through with no AutoMap step. Any change to the repository's return type must
    /// be matched here.
    /// </summary>
    public virtual async Task<Pagination<TransactionVTDTBModel>> GetPageDetailsAsync(Guid applicationId, TransactionVTDTBQueryModel model)
    {
        return await _repository.GetPageDetailsAsync(applicationId, model);
    }

    /// <summary>
    /// Retrieves a paginated list of <see cref="TransactionVTDTB"/> models based on the specified query parameters.
    /// </summary>
    /// <param name="applicationId">The ID of the application.</param>
    /// <param name="model">The query parameters to filter the results.</param>
    /// <returns>A paginated list of TransactionVTDTB models.</returns>
    public virtual async Task<Pagination<TransactionVTDTBModel>> GetPageAsync(Guid applicationId, TransactionVTDTBQueryModel model)
    {
        var qaResult = await _repository.GetPageAsync(applicationId, model);
        return qaResult.AutoMap<TransactionVTDTBEntity, TransactionVTDTBModel>();
    }

    /// <summary>
    /// Asynchronously retrieves a <see cref="TransactionVTDTB"/> model by its unique identifier.
    /// </summary>
    /// <param name="applicationId">The unique identifier of the application.</param>
    /// <param name="id">The unique identifier of the <see cref="TransactionVTDTB"/>.</param>
    /// <returns>A <see cref="TransactionVTDTB"/> model.</returns>
    public virtual async Task<TransactionVTDTBModel> FindAsync(Guid applicationId, Guid id)
    {
        var qaResult = await _repository.FindAsync(applicationId, id);
        return qaResult.AutoMap<TransactionVTDTBEntity, TransactionVTDTBModel>();
    }

    /// <summary>
    /// Saves a <see cref="TransactionVTDTB"/> model asynchronously.
    /// </summary>
    /// <param name="applicationId">The unique identifier of the application.</param>
    /// <param name="model">The <see cref="TransactionVTDTB"/> model to be saved.</param>
    /// <param name="actorId">The unique identifier of the actor performing the save operation.</param>
    /// <returns>The saved <see cref="TransactionVTDTB"/> model.</returns>
    public virtual async Task<TransactionVTDTBModel> SaveAsync(Guid applicationId, TransactionVTDTBModel model, Guid actorId)
    {
        // The model is converted to an entity before saving and the repository's result is mapped
        // back. Values set during the save are returned, not the caller's original model.
        var entity = model.AutoMap<TransactionVTDTBModel, TransactionVTDTBEntity>();
        var qaResult = await _repository.SaveAsync(applicationId, entity, actorId);
        return qaResult.AutoMap<TransactionVTDTBEntity, TransactionVTDTBModel>();
    }

    /// <summary>
    /// Saves multiple <see cref="TransactionVTDTB"/> models asynchronously.
    /// </summary>
    /// <param name="applicationId">The unique identifier of the application.</param>
    /// <param name="models">The collection of <see cref="TransactionVTDTB"/> models to be saved.</param>
    /// <param name="actorId">The unique identifier of the actor performing the save operation.</param>
    /// <returns>A collection of the saved <see cref="TransactionVTDTB"/> models.</returns>
    public virtual async Task<IEnumerable<TransactionVTDTBModel>> SaveAsync(Guid applicationId, IEnumerable<TransactionVTDTBModel> models, Guid actorId)
    {
        // The incoming sequence is materialized once with ToList before mapping. A lazily built
        // sequence is therefore enumerated only once, and the list form of AutoMap is used rather
        // than the single-object form.
        var entities = models.ToList().AutoMap<TransactionVTDTBModel, TransactionVTDTBEntity>();
        var qaResult = await _repository.SaveAsync(applicationId, entities, actorId);
        // The repository result is also copied into a list before mapping back, so the returned
        // collection no longer depends on the repository's enumerable.
        return qaResult.ToList().AutoMap<TransactionVTDTBEntity, TransactionVTDTBModel>();
    }

    /// <summary>
    /// Asynchronously patches the update of a TransactionVTDTB model.
    /// </summary>
    /// <param name="applicationId">The unique identifier of the application.</param>
    /// <param name="model">The TransactionVTDTB model to be updated.</param>
    /// <param name="actorId">The unique identifier of the actor performing the update.</param>
    /// <returns>The updated TransactionVTDTB model.</returns>
    public virtual async Task<TransactionVTDTBModel> PatchUpdateAsync(
        Guid applicationId
        , TransactionVTDTBPatchModel model
        , Guid actorId)
    {
        // The repository applies the patch and returns the stored entity, so the returned model
        // shows the persisted state rather than the incoming patch.
        var qaResult = await _repository.PatchUpdateAsync(applicationId, model, actorId);
        return qaResult.AutoMap<TransactionVTDTBEntity, TransactionVTDTBModel>();
    }

    /// <summary>
    /// Asynchronously patch updates the specified <see cref="TransactionVTDTB"/> models.
    /// </summary>
    /// <param name="applicationId">The unique identifier of the application.</param>
    /// <param name="models">The collection of <see cref="TransactionVTDTB"/> models to be updated.</param>
    /// <param name="actorId">The unique identifier of the actor performing the update.</param>
    /// <returns>A collection of updated <see cref="TransactionVTDTB"/> models.</returns>
    public virtual async Task<IEnumerable<TransactionVTDTBModel>> PatchUpdateAsync(
        Guid applicationId
        , IEnumerable<TransactionVTDTBPatchModel> models
        , Guid actorId)
    {
        // The patch models go to the repository unmapped, because the repository accepts
        // TransactionVTDTBPatchModel directly. Only the resulting entities are converted back to
        // models.
        var qaResult = await _repository.PatchUpdateAsync(applicationId, models, actorId);
        return qaResult.ToList().AutoMap<TransactionVTDTBEntity, TransactionVTDTBModel>();
    }

    /// <summary>
    /// Deletes a TransactionVTDTB asynchronously.
    /// </summary>
    /// <param name="applicationId">The unique identifier of the application.</param>
    /// <param name="id">The unique identifier of the TransactionVTDTB to be deleted.</param>
    /// <returns>The result of the delete operation.</returns>
    public virtual async Task<TransactionVTDTBModel> DeleteAsync(Guid applicationId, Guid id)
    {
        var qaResult = await _repository.DeleteAsync(applicationId, id);
        return qaResult.AutoMap<TransactionVTDTBEntity, TransactionVTDTBModel>();
    }

    /// <summary>
    /// Asynchronously deletes multiple instances of <see cref="TransactionVTDTB"/> from the specified collection of IDs.
    /// </summary>
    /// <param name="applicationId">The unique identifier of the application.</param>
    /// <param name="ids">The collection of IDs of the <see cref="TransactionVTDTB"/> instances to be deleted.</param>
    /// <returns>An enumerable collection of <see cref="TransactionVTDTBModel"/> representing the deleted instances.</returns>
    public virtual async Task<IEnumerable<TransactionVTDTBModel>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids)
    {
        // Deletion returns the removed entities, mapped to models, so callers can see what was
        // deleted. The list is materialized before mapping, as in the other multi-item methods.
        var qaResult = await _repository.DeleteAsync(applicationId, ids);
        return qaResult.ToList().AutoMap<TransactionVTDTBEntity, TransactionVTDTBModel>();
    }

    /// <summary>
    /// Matches transactions to the given billing period and invoice date by passing every argument
    /// unchanged to the repository; nothing is mapped or returned. When loaiGiaoDich is omitted,
    /// the default "1234" is sent, so callers that need another value must pass it explicitly.
    /// </summary>
    public virtual async Task MapTransactionAsync(DateTime invoiceDate, Guid billingPeriodId, Guid applicationId, Guid actorId, string loaiGiaoDich = "1234")
    {
        await _repository.MapTransactionAsync(invoiceDate, billingPeriodId, applicationId, actorId, loaiGiaoDich);
    }
}
