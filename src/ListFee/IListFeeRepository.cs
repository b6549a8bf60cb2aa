/*
 * Declares storage access for list fees, and every member is scoped by an applicationId. Most
 * members read or write ListFeeEntity, but ListAllAsync and GetAllHistoryAsync return FeeModel.
 * Two members look records up by a package fee id together with a type string.
 */
using Microsoft.Extensions.Configuration;
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Entities.Fee;
using GALREVAN.ZalroLio.Entities.FeeDeatail;
using GALREVAN.ZalroLio.DB;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using GALREVAN.ZalroLio.Models.ListFee;
namespace GALREVAN.ZalroLio.Business.ListFee
{
    public interface IListFeeRepository
    {
        Task<Pagination<ListFeeEntity>> GetAllAsync(Guid applicationId, ListFeeQueryModel model);
        Task<List<FeeModel>> ListAllAsync(Guid applicationId, ListFeeQueryModel queryModel);
        Task<Pagination<FeeModel>> GetAllHistoryAsync(Guid applicationId, ListFeeQueryModel queryModel);
        Task<ListFeeEntity> FindAsync(Guid applicationId, Guid id);
        Task<ListFeeEntity> SaveAsync(Guid applicationId,ListFeeEntity model,Guid actorId);
        /// <summary>
        /// This method returns a single entity for the package fee id and type pair.
        /// ListByPackageFeeId below takes the same keys and returns a list.
        /// </summary>
        Task<ListFeeEntity> FindByPackageFeeId(Guid applicationId,Guid packageFeeId,string type);
        Task<List<ListFeeEntity>> ListByPackageFeeId(Guid applicationId, Guid packageFeeId, string type);
        Task<ListFeeEntity> DeleteAsync(Guid applicationId, Guid id);
    }
}
