/*
 * Passes fee detail reads, saves and deletes straight to the repository with no extra checks, so
 * the repository's application scoping and insert-or-update rules apply unchanged.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Entities.Fee;
using GALREVAN.ZalroLio.Entities.FeeDeatail;

namespace GALREVAN.ZalroLio.Business.FeeDetail
{
    public class FeeDetailServices : IFeeDetailServices
    {
        private readonly IFeeDetailRepository _feeDetailRepository;

        public FeeDetailServices(IFeeDetailRepository feeDetailRepository)
        {
            _feeDetailRepository = feeDetailRepository;
        }

        public async Task<Pagination<ListFeeDetail>> GetAllAsync(Guid applicationId, FeeDetailQueryModel model)
        {
            // The paging values must be set, because the repository reads them with Value.
            return await _feeDetailRepository.GetAllAsync(applicationId, model);
        }

        public async Task<ListFeeDetail> FindAsync(Guid applicationId, Guid id)
        {
            return await _feeDetailRepository.FindAsync(applicationId, id);
        }

        /// <summary>
        /// Only the actor's UserId is forwarded as the audit user, so a null actor throws before
        /// the repository is called.
        /// </summary>
        public async Task<ListFeeDetail> SaveAsync(Guid applicationId, ListFeeDetail model, RequestUser actor)
        {
            return await _feeDetailRepository.SaveAsync(applicationId, model, actor.UserId);
        }

        public async Task<ListFeeDetail> DeleteAsync(Guid applicationId, Guid id)
        {
            return await _feeDetailRepository.DeleteAsync(applicationId, id);
        }

    }
}
