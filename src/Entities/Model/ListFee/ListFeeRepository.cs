/*
 * Reads and writes fee list rows in the context's ListFees set, and each lookup here is limited to
 * one application id. Query methods narrow an IQueryable with the optional filters in the query
 * model, then either page it through GetPagedOrderAsync or load it as a list. The history and
 * list-all paths wrap each row in a FeeModel and fill its detail list through the fee detail
 * repository. SaveAsync inserts or updates depending on what FindAsync returns, and DeleteAsync
 * removes a row together with its detail rows.
 */
using Microsoft.EntityFrameworkCore;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.ZalroLio.Business.FeeDetail;
using GALREVAN.ZalroLio.Business.ListFee;
using GALREVAN.ZalroLio.DB;
using GALREVAN.ZalroLio.Entities.Fee;
using GALREVAN.ZalroLio.Entities.FeeDeatail;
using GALREVAN.ZalroLio.Models.ListFee;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.ZalroLio.Entities.Model.ListFee
{
    public class ListFeeRepository : IListFeeRepository
    {
        /// <summary>
        /// Shared by every method; SaveAsync clears its change tracker after saving.
        /// </summary>
        private readonly ZalroLioDbContext _dbContext;
        /// <summary>
        /// Loads the detail rows that belong to a fee list row, and deletes them when that row is
        /// deleted.
        /// </summary>
        private readonly IFeeDetailRepository _feeDetailRepository;

        public ListFeeRepository(
            ZalroLioDbContext dbContext, IFeeDetailRepository feeDetailRepository)
        {
            _dbContext = dbContext;
            _feeDetailRepository = feeDetailRepository;
        }

        public async Task<ListFeeEntity> FindByPackageFeeId(Guid applicationId, Guid packageFeeId, string type)
        {
            // There is no ordering, so if several rows share this package, application and type,
            // which one is returned is not fixed; null when none match.
            return await _dbContext.ListFees.AsNoTracking().FirstOrDefaultAsync(x => x.PackageFeeId == packageFeeId && x.ApplicationId == applicationId && x.Type == type);
        }

        public async Task<List<ListFeeEntity>> ListByPackageFeeId(Guid applicationId, Guid packageFeeId, string type)
        {
            return await _dbContext.ListFees.AsNoTracking().Where(x => x.PackageFeeId == packageFeeId && x.ApplicationId == applicationId && x.Type == type).ToListAsync();
        }

        public async Task<Pagination<FeeModel>> GetAllHistoryAsync(Guid applicationId, ListFeeQueryModel queryModel)
        {
            var queryPaging = _dbContext.ListFees.Where(x => x.ApplicationId == applicationId && x.Type == queryModel.Type);

            // CurrentPage and PageSize must be set, because the null-forgiving .Value throws
            // InvalidOperationException when either is null.
            var res = await (await BuildQueryAsync(applicationId, queryPaging, queryModel)).GetPagedOrderAsync(queryModel.CurrentPage!.Value, queryModel.PageSize!.Value, queryModel.Sort);

            // Details are fetched with one repository call per row on the page, so a page of 20
            // rows makes 20 extra calls.
            foreach (var item in res.Content)
            {
                // lấy chi tiết
                var listFeeDetail = await _feeDetailRepository.ListAllAsync(applicationId, filter: new FeeDetailQueryModel
                {
                    ListFeeId = item.FeeEntity.Id,
                    Type = item.FeeEntity.Type
                });
                // The details are matched by both the row's id and its type.
                item.ListFeeDetail = listFeeDetail;
            }

            return res;
        }

        /// <summary>
        /// Applies the optional filters to the query it is given and projects each row into a
        /// FeeModel with only FeeEntity set. ListFeeDetail stays empty until the caller fills it,
        /// and the application scoping comes from the query passed in.
        /// </summary>
        public async Task<IQueryable<FeeModel>> BuildQueryAsync(Guid applicationId, IQueryable<ListFeeEntity> query, ListFeeQueryModel queryModel)
        {
            if (queryModel.IsActive.HasValue)
            {
                query = query.Where(x => x.IsActive == queryModel.IsActive);
            }
            if (queryModel.StartDate.HasValue)
            {
                // Here StartDate must match exactly, while GetAllAsync treats it as a lower bound.
                query = query.Where(x => x.StartDate == queryModel.StartDate);
            }
            if (queryModel.PackageFeeId.HasValue)
            {
                query = query.Where(x => x.PackageFeeId == queryModel.PackageFeeId);
            }

            // Tìm theo từ khóa
            if (queryModel.ListTextSearch != null && queryModel.ListTextSearch.Any())
            {
                var predicateBuilder = LinqKit.PredicateBuilder.New<ListFeeEntity>();
                foreach (var lts in queryModel.ListTextSearch)
                {
                    // The terms are joined with OR, and each term matches when Name or Code
                    // contains it ignoring case. For example, the terms ["abc", "X1"] match a row
                    // with Code "ax1b" or with Name "ABCD". Each loop pass captures its own lts.
                    predicateBuilder = predicateBuilder.Or(t => t.Name.ToLower().Contains(lts.ToLower()) || t.Code.ToLower().Contains(lts.ToLower()));
                }
                query = query.Where(predicateBuilder);
            }

            var feeModelQuery = query.Select(fee => new FeeModel
            {
                FeeEntity = fee
            });

            return feeModelQuery;
        }

        public async Task<List<FeeModel>> ListAllAsync(Guid applicationId, ListFeeQueryModel queryModel)
        {
            var query = _dbContext.ListFees.AsNoTracking().Where(x => x.ApplicationId == applicationId && x.Type == queryModel.Type);

            var queryFeeModel = await BuildQueryAsync(applicationId, query, queryModel);
            // Runs the query here, so the details loop below works on rows already in memory.
            var result = queryFeeModel.ToList();
            foreach (var item in result)
            {
                // lấy chi tiết
                var listFeeDetail = await _feeDetailRepository.ListAllAsync(applicationId, filter: new FeeDetailQueryModel
                {
                    ListFeeId = item.FeeEntity.Id,
                    Type = item.FeeEntity.Type
                });
                item.ListFeeDetail = listFeeDetail;
            }

            return result;
        }

        public async Task<Pagination<ListFeeEntity>> GetAllAsync(Guid applicationId, ListFeeQueryModel queryModel)
        {
            // Returns plain entities with no detail rows attached, filtered by application but by
            // type only when Type is given.
            var query = _dbContext.ListFees.Where(x => x.ApplicationId == applicationId);
            if (!string.IsNullOrEmpty(queryModel.Code))
            {
                query = query.Where(x => x.Code.Contains(queryModel.Code));
            }
            if (!string.IsNullOrEmpty(queryModel.Name))
            {
                query = query.Where(x => x.Name.Contains(queryModel.Name));
            }
            if (!string.IsNullOrEmpty(queryModel.Type))
            {
                query = query.Where(x => x.Type == queryModel.Type);
            }
            if (queryModel.IsActive.HasValue)
            {
                query = query.Where(x => x.IsActive == queryModel.IsActive.Value);
            }
            if (queryModel.StartDate.HasValue)
            {
                // StartDate and EndtDate both bound the row's StartDate, inclusive at both ends.
                // For example, 1 to 31 March keeps rows that start on 1 March or on 31 March.
                query = query.Where(x => x.StartDate >= queryModel.StartDate);
            }
            if (queryModel.EndtDate.HasValue)
            {
                query = query.Where(x => x.StartDate <= queryModel.EndtDate);
            }
            if (queryModel.PackageFeeId.HasValue)
            {
                query = query.Where(x => x.PackageFeeId == queryModel.PackageFeeId);
            }
            // Tìm theo từ khóa
            if (queryModel.ListTextSearch != null && queryModel.ListTextSearch.Any())
            {
                var predicateBuilder = LinqKit.PredicateBuilder.New<ListFeeEntity>();
                foreach (var lts in queryModel.ListTextSearch)
                {
                    predicateBuilder = predicateBuilder.Or(t => t.Name.ToLower().Contains(lts.ToLower()) || t.Code.ToLower().Contains(lts.ToLower()));
                }
                query = query.Where(predicateBuilder);
            }

            // The same paging precondition applies: CurrentPage and PageSize must not be null.
            return await query.GetPagedOrderAsync(queryModel.CurrentPage!.Value, queryModel.PageSize!.Value, queryModel.Sort);
        }

        public async Task<ListFeeEntity> FindAsync(Guid applicationId, Guid id)
        {
            return await _dbContext.ListFees.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id && x.ApplicationId == applicationId);
        }

        public async Task<ListFeeEntity> SaveAsync(Guid applicationId, ListFeeEntity model, Guid actorId)
        {
            // The lookup is by id within this application, so an id that exists only under another
            // application takes the insert path below.
            var item = await FindAsync(applicationId, model.Id);
            if (item == null)
            {
                // A caller may supply its own id for a new row; an empty id gets a fresh Guid.
                if (model.Id == Guid.Empty)
                {
                    model.Id = Guid.NewGuid();
                }
                model.ApplicationId = applicationId;
                model.CreatedByUserId = actorId;
                model.LastModifiedByUserId = actorId;
                model.CreatedOnDate = DateTime.UtcNow;
                model.LastModifiedOnDate = DateTime.UtcNow;
                _dbContext.ListFees.Add(model);
            }
            else
            {
                // Only the editable fields are copied over, so Id, ApplicationId and the creation
                // stamps of the stored row stay as they were.
                item.PackageFeeId = model.PackageFeeId;
                item.StartDate = model.StartDate;
                item.NewStartDate = model.NewStartDate;
                item.IsActive = model.IsActive;
                // A null Name is stored as an empty string.
                item.Name = model.Name ?? string.Empty;
                item.Code = model.Code;
                item.Currency = model.Currency;
                item.HasVAT = model.HasVAT;
                item.MetadataContent = model.MetadataContent;
                item.Type = model.Type;
                item.LastModifiedByUserId = actorId;
                item.LastModifiedOnDate = DateTime.UtcNow;

                // The item came from a no-tracking query, so Update attaches it and marks every
                // column as modified.
                _dbContext.ListFees.Update(item);
            }

            // lưu database
            await _dbContext.SaveChangesAsync();
            // Detaches every entity, so a later call on the same context can attach another
            // instance with the same key without a tracking conflict.
            _dbContext.ChangeTracker.Clear();

            // The caller's model is returned; on the update path its audit fields are not the ones
            // that were written.
            return model;
        }

        public async Task<ListFeeEntity> DeleteAsync(Guid applicationId, Guid id)
        {
            var item = await FindAsync(applicationId, id);
            if (item == null)
            {
                // Null means no row with this id exists under this application.
                return null;
            }

            // The untracked item gets attached in the Deleted state, and the row is removed at the
            // SaveChangesAsync call below.
            _dbContext.ListFees.Remove(item);

            // Details are selected by ListFeeId alone, whatever their type.
            var listFeeDetail = await _feeDetailRepository.ListAllAsync(applicationId, filter: new FeeDetailQueryModel
            {
                ListFeeId = id
            });

            foreach (var fee in listFeeDetail)
            {
                // Each detail row is deleted one by one through the detail repository.
                await _feeDetailRepository.DeleteAsync(applicationId, fee.Id);
            }

            await _dbContext.SaveChangesAsync();

            return item;
        }
    }
}
