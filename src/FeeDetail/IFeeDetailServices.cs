/*
 * Declares the service-level contract for fee details: paged read, lookup by id, save and delete,
 * all on ListFeeDetail with applicationId first.
 */
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Business;
using GALREVAN.ZalroLio.Entities.Fee;
using GALREVAN.ZalroLio.Entities.FeeDeatail;

namespace GALREVAN.ZalroLio.Business.FeeDetail
{
    public interface IFeeDetailServices
    {

        Task<Pagination<ListFeeDetail>> GetAllAsync(Guid applicationId, FeeDetailQueryModel model);
        Task<ListFeeDetail> FindAsync(Guid applicationId, Guid id);
        /// <summary>
        /// Save takes a RequestUser, while the repository's save takes a Guid actorId.
        /// </summary>
        Task<ListFeeDetail> SaveAsync(Guid applicationId, ListFeeDetail model, RequestUser actor);
        /// <summary>
        /// Delete takes no actor, and there is no batch delete.
        /// </summary>
        Task<ListFeeDetail> DeleteAsync(Guid applicationId, Guid id);


    }
}
