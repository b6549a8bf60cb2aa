using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Business.Transaction;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;

namespace GALREVAN.ZalroLio.Business.TransactionDNT
{
    /// <summary>
    /// TransactionDNTService
    /// </summary>
    public class TransactionDNTServices : ITransactionDNTServices
    {
        private readonly ITransactionDNTRepository _repository;
        private readonly ITransactionRepository _repositoryTransaction;
        /// <summary>
        /// Only the transaction-DNT repository and the base category service are kept; the product
        /// config repository is accepted for injection but never stored.
        /// </summary>
        private readonly GALREVAN.BaseCategory.Business.IBaseCategoryService _baseCategoryService;

        /// <summary>
        /// Thin service over the transaction-DNT repository: every method forwards to it, and the
        /// CRUD methods map between entity and model on the way in and out.
        /// </summary>
        public TransactionDNTServices(ITransactionDNTRepository repository,
            ITransactionRepository repositoryTransaction,
            ProductConfig.IProductConfigRepository productConfigRepository,
            GALREVAN.BaseCategory.Business.IBaseCategoryService baseCategoryService)
        {
            _repository = repository;
            _repositoryTransaction = repositoryTransaction;
            _baseCategoryService = baseCategoryService;
        }

        /// <summary>
        /// Tìm kiếm danh sách 
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="model"></param>
        /// <returns></returns>
        public virtual async Task<Pagination<TransactionDNTModel>> GetPageDetailsAsync(Guid applicationId, TransactionDNTQueryModel model)
        {
            // Detail pages come back from the repository already as models, so no mapping happens
            // here, unlike the plain page lookup.
            return await _repository.GetPageDetailsAsync(applicationId, model);
        }

        /// <summary>
        /// Tìm kiếm danh sách 
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="model"></param>
        /// <returns></returns>
        public virtual async Task<Pagination<TransactionDNTModel>> GetPageAsync(Guid applicationId, TransactionDNTQueryModel model)
        {
            // The page is fetched as entities and mapped to models as a whole page after the query
            // finishes.
            return AutoMapperUtils.AutoMap<TransactionDNTEntity, TransactionDNTModel>(await _repository.GetPageAsync(applicationId, model));
        }

        /// <summary>
        /// Tìm kiếm theo Id 
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public virtual async Task<TransactionDNTModel> FindAsync(Guid applicationId, Guid id)
        {
            // The repository result is passed straight to the mapper, so whatever it returns for
            // an unknown id is what the mapper receives.
            return AutoMapperUtils.AutoMap<TransactionDNTEntity, TransactionDNTModel>(await _repository.FindAsync(applicationId, id));
        }

        /// <summary>
        /// Tạo mới, cập nhật 
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="model"></param>
        /// <param name="actorId"></param>
        /// <returns></returns>
        public virtual async Task<TransactionDNTModel> SaveAsync(Guid applicationId, TransactionDNTModel model, Guid actorId)
        {
            // The model is mapped to a fresh entity; whether this creates or updates a record is
            // decided by the repository, not here.
            var entity = AutoMapperUtils.AutoMap<TransactionDNTModel, TransactionDNTEntity>(model);
            return AutoMapperUtils.AutoMap<TransactionDNTEntity, TransactionDNTModel>(await _repository.SaveAsync(applicationId, entity, actorId));
        }

        /// <summary>
        /// Tạo mới, cập nhật 
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="models"></param>
        /// <param name="actorId"></param>
        /// <returns></returns>
        public virtual async Task<IEnumerable<TransactionDNTModel>> SaveAsync(Guid applicationId, IEnumerable<TransactionDNTModel> models, Guid actorId)
        {
            // The input is materialised with ToList before mapping, so a lazy sequence is
            // enumerated exactly once here.
            var entites = AutoMapperUtils.AutoMap<TransactionDNTModel, TransactionDNTEntity>(models.ToList());
            // The saved entities are listed before mapping back, so the caller gets a list of
            // models in the order the repository returned them.
            return AutoMapperUtils.AutoMap<TransactionDNTEntity, TransactionDNTModel>((await _repository.SaveAsync(applicationId, entites, actorId)).ToList());
        }

        /// <summary>
        /// Cập nhật một phần 
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="model"></param>
        /// <param name="actorId"></param>
        /// <returns></returns>
        public virtual async Task<TransactionDNTModel> PatchUpdateAsync(Guid applicationId, TransactionDNTPatchModel model, Guid actorId)
        {
            // Partial updates pass the patch model unmapped; only the repository knows which
            // fields it applies.
            return AutoMapperUtils.AutoMap<TransactionDNTEntity, TransactionDNTModel>(await _repository.PatchUpdateAsync(applicationId, model, actorId));
        }

        /// <summary>
        /// Cập nhật một phần 
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="models"></param>
        /// <param name="actorId"></param>
        /// <returns></returns>
        public virtual async Task<IEnumerable<TransactionDNTModel>> PatchUpdateAsync(Guid applicationId, IEnumerable<TransactionDNTPatchModel> models, Guid actorId)
        {
            return AutoMapperUtils.AutoMap<TransactionDNTEntity, TransactionDNTModel>((await _repository.PatchUpdateAsync(applicationId, models, actorId)).ToList());
        }

        /// <summary>
        /// Xóa 
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public virtual async Task<TransactionDNTModel> DeleteAsync(Guid applicationId, Guid id)
        {
            // The removed entity is returned as a model, so callers can still read the deleted
            // record's values.
            return AutoMapperUtils.AutoMap<TransactionDNTEntity, TransactionDNTModel>(await _repository.DeleteAsync(applicationId, id));
        }

        /// <summary>
        /// Xóa 
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="ids"></param>
        /// <returns></returns>
        public virtual async Task<IEnumerable<TransactionDNTModel>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            return AutoMapperUtils.AutoMap<TransactionDNTEntity, TransactionDNTModel>((await _repository.DeleteAsync(applicationId, ids)).ToList());
        }

        /// <summary>
        /// Tạo giao dịch 
        /// </summary>
        /// <param name="startDate"></param>
        /// <param name="endDate"></param>
        /// <param name="invoiceDate"></param>
        /// <param name="applicationId"></param>
        /// <returns></returns>
        public virtual async Task MapTransactionAsync(DateTime startDate, DateTime endDate, DateTime invoiceDate, Guid billingPeriodId, Guid applicationId, Guid actorId)
        {
            // Tạo giao dịch 
            await _repository.MapTransactionAsync(
                startDate,
                endDate,
                invoiceDate,
                billingPeriodId,
                applicationId,
                actorId);

            // Links call-detail transactions dated between startDate and endDate to the billing
            // period, using invoiceDate and recording actorId; the work is done entirely by the
            // repository.
            return;
        }

        /// <summary>
        /// Xóa giao dịch cũ 
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="billingPeriodId"></param>
        /// <returns></returns>
        public virtual async Task DeleteOldTransactionAsync(Guid applicationId, Guid billingPeriodId)
        {
            // Clears the period's previously linked transactions so that mapping the same period
            // again does not leave the earlier ones behind.
            await _repository.DeleteOldTransactionAsync(applicationId, billingPeriodId);
        }

        /// <summary>
        /// Xóa giao dịch cũ 
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="billingPeriodIds"></param>
        /// <returns></returns>
        public virtual async Task DeleteOldTransactionAsync(Guid applicationId, IEnumerable<Guid> billingPeriodIds)
        {
            // Same clearing step for several billing periods in one repository call.
            await _repository.DeleteOldTransactionAsync(applicationId, billingPeriodIds);

            return;
        }
    }
}
