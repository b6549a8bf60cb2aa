/*
 * Declares the list-fee service. It has paged reads over entities, fee history and product
 * history, lookups by type and id, and an availability check for a package fee id that takes a
 * type string and an optional user id. Saves, history saves and deletes name the acting user as a
 * RequestUser rather than a bare actor id.
 */
using GALREVAN.Framework.Business;
using System;
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Entities.Fee;
using GALREVAN.ZalroLio.Entities.FeeDeatail;
using System.Threading.Tasks;
using GALREVAN.ZalroLio.Models.ListFee;

namespace GALREVAN.ZalroLio.Business.ListFee
{
    public interface IListFeeServices
    {
        Task<Pagination<ListFeeEntity>> GetAllAsync(Guid applicationId, ListFeeQueryModel queryModel);
        Task<Pagination<FeeModel>> GetAllHistoryAsync(Guid applicationId, ListFeeQueryModel queryModel);
        Task<Pagination<ListFeeDetail>> GetAllHistoryProductAsync(Guid applicationId, FeeDetailQueryModel queryModel);
        Task<FeeModel> FindAsync(Guid applicationId, string type, Guid id);
        /// <summary>
        /// This overload adds a nullable Isactive argument to the type-and-id lookup, which the
        /// other FindAsync overload does not have.
        /// </summary>
        Task<FeeModel> FindAsync(Guid applicationId, string type, Guid id,bool? Isactive);
        Task<FeeModel> SaveAsync (Guid applicationId,FeeModel model, RequestUser actor);
        Task<bool> IsPackageFeeIdAvailability(Guid applicationId, Guid packageFeeId,string stype, Guid? userId);
        Task<ListFeeEntity> DeleteAsync(Guid applicationId, Guid id, RequestUser actor);
        Task<FeeModel> SaveHistoryAsync(Guid applicationId, FeeModel feeModel, RequestUser actor);
    }
}
