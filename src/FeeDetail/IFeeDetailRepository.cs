/*
 * Declares persistence for ListFeeDetail records: a paged read, an unpaged read as a List, lookup
 * by id, single and batch save, and single delete. Every method takes an applicationId first.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Entities.Fee;
using GALREVAN.ZalroLio.Entities.FeeDeatail;

namespace GALREVAN.ZalroLio.Business.FeeDetail
{
    public interface IFeeDetailRepository
    {
        /// <summary>
        /// Fully qualified names are used here, while the other members use the short names for the
        /// same types.
        /// </summary>
        Task<GALREVAN.Framework.Common.Pagination<GALREVAN.ZalroLio.Entities.Fee.ListFeeDetail>> GetAllAsync(Guid applicationId, FeeDetailQueryModel model);
        /// <summary>
        /// Returns a concrete List rather than IEnumerable, and takes the same query model type as
        /// GetAllAsync.
        /// </summary>
        Task<List<GALREVAN.ZalroLio.Entities.Fee.ListFeeDetail>> ListAllAsync(Guid applicationId, FeeDetailQueryModel filter);
        Task<ListFeeDetail> FindAsync(Guid applicationId, Guid id);
        Task<ListFeeDetail> SaveAsync(Guid applicationId, ListFeeDetail model, Guid actorId);
        /// <summary>
        /// Batch save takes a concrete List but returns an IEnumerable.
        /// </summary>
        Task<IEnumerable<ListFeeDetail>> SaveAsync(Guid applicationId, List<ListFeeDetail> listFeeDetails, Guid actorId);
        Task<ListFeeDetail> DeleteAsync(Guid applicationId, Guid id);

    }
}
