/*
 * Reads and writes fee detail rows through the EF Core context, and every query and write is
 * scoped by applicationId. BuildQuery turns the optional filters into one query that both the
 * paged and unpaged reads share. Saving reads each row untracked, then either inserts it or copies
 * its fields onto the stored row. It then commits and clears the change tracker before moving to
 * the next row.
 */
using Microsoft.EntityFrameworkCore;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.ZalroLio.DB;
using GALREVAN.ZalroLio.Entities.Fee;
using GALREVAN.ZalroLio.Entities.FeeDeatail;

namespace GALREVAN.ZalroLio.Business.FeeDetail
{
    public class FeeDetailRepository : IFeeDetailRepository
    {
        private readonly ZalroLioDbContext _dbContext;

        public FeeDetailRepository(ZalroLioDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        /// <summary>
        /// Adds one AND condition for each filter that is set, and a null value or an empty Type
        /// adds none. Example: Type "X" with IsActive false keeps only this application's rows with
        /// Type "X" and IsActive false, since false still counts as set.
        /// </summary>
        private IQueryable<ListFeeDetail> BuildQuery(Guid applicationId, FeeDetailQueryModel queryModel)
        {
            var query = _dbContext.ListFeeDetails.AsNoTracking().Where(x => x.ApplicationId == applicationId);

            if (!string.IsNullOrEmpty(queryModel.Type))
                query = query.Where(x => x.Type == queryModel.Type);

            if (queryModel.ListFeeId.HasValue)
                query = query.Where(x => x.ListFeeId == queryModel.ListFeeId);

            if (queryModel.PackageFeeId.HasValue)
                query = query.Where(x => x.PackageFeeId == queryModel.PackageFeeId);

            if (queryModel.ProductId.HasValue)
                query = query.Where(x => x.ProductId == queryModel.ProductId);
            
            if (queryModel.IsActive.HasValue)
                query = query.Where(x => x.IsActive == queryModel.IsActive);

            return query;
        }

        public async Task<Pagination<ListFeeDetail>> GetAllAsync(Guid applicationId, FeeDetailQueryModel queryModel)
        {
            var query = BuildQuery(applicationId, queryModel);
            // CurrentPage and PageSize are read with Value, so both must be set or this throws
            // InvalidOperationException.
            return await query.GetPagedOrderAsync(queryModel.CurrentPage.Value, queryModel.PageSize.Value, queryModel.Sort);
        }

        public async Task<List<ListFeeDetail>> ListAllAsync(Guid applicationId, FeeDetailQueryModel model)
        {
            var query = BuildQuery(applicationId, model);
            return await query.ToListAsync();
        }

        public async Task<ListFeeDetail> FindAsync(Guid applicationId, Guid id)
        {
            // Matching on both keys makes an id that belongs to another application return null,
            // and the row comes back untracked.
            return await _dbContext.ListFeeDetails.AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == id && x.ApplicationId == applicationId);
        }

        /// <summary>
        /// Inserts each input row whose Id isn't found for this application and overwrites the
        /// stored row otherwise. The input objects are returned in their original order.
        /// </summary>
        public async Task<IEnumerable<ListFeeDetail>> SaveAsync(Guid applicationId, List<ListFeeDetail> listFeeDetails, Guid actorId)
        {
            List<ListFeeDetail> res = new List<ListFeeDetail>();
            foreach (var model in listFeeDetails)
            {
                var listFee = await FindAsync(applicationId, model.Id);
                if (listFee == null)
                {
                    // A nonempty Id that is not found under this application is inserted and keeps
                    // that Id.
                    if (model.Id == Guid.Empty)
                        model.Id = Guid.NewGuid();

                    model.ApplicationId = applicationId;
                    model.CreatedByUserId = actorId;
                    model.LastModifiedByUserId = actorId;
                    model.CreatedOnDate = DateTime.UtcNow;
                    model.LastModifiedOnDate = DateTime.UtcNow;
                    _dbContext.ListFeeDetails.Add(model);
                }
                else
                {
                    // CreatedByUserId and CreatedOnDate are not copied, so they keep their stored
                    // values. A null ListFeeName is stored as an empty string.
                    listFee.ApplicationId = applicationId;
                    listFee.ListFeeId = model.ListFeeId;
                    listFee.ListFeeName = model.ListFeeName ?? string.Empty;
                    listFee.PackageFeeId = model.PackageFeeId;
                    listFee.ProductId = model.ProductId;
                    listFee.ProductName = model.ProductName;
                    listFee.ProductCode = model.ProductCode;
                    listFee.Fee = model.Fee;
                    listFee.StartDate = model.StartDate;
                    listFee.EndDate = model.EndDate;
                    listFee.UomName = model.UomName;
                    listFee.UomPoName = model.UomPoName;
                    listFee.ConvertValue = model.ConvertValue;
                    listFee.NewFee = model.NewFee;
                    listFee.HasVAT = model.HasVAT;
                    listFee.VAT = model.VAT;
                    listFee.Currency = model.Currency;
                    listFee.Type = model.Type;
                    listFee.IsActive = model.IsActive;
                    listFee.MetadataContent = model.MetadataContent;
                    listFee.LastModifiedByUserId = actorId;
                    listFee.LastModifiedOnDate = DateTime.UtcNow;
                    _dbContext.ListFeeDetails.Update(listFee);
                }
                // Each row is committed before the next one is read, so an exception on a later
                // row leaves the earlier rows already stored.
                await _dbContext.SaveChangesAsync();
                // Clearing drops the entity that was just saved, so a later row with the same key
                // can be attached without a tracking conflict.
                _dbContext.ChangeTracker.Clear();
                // The input object is returned even on update, not the stored row.
                res.Add(model);
            }
            return res;
        }

        public async Task<ListFeeDetail> SaveAsync(Guid applicationId, ListFeeDetail model, Guid actorId)
        {
            // Sends the row through the list path as a one-item list and returns its only result.
            return (await SaveAsync(applicationId, new List<ListFeeDetail> { model }, actorId)).FirstOrDefault();
        }

        public async Task<ListFeeDetail> DeleteAsync(Guid applicationId, Guid id)
        {
            // If the id is not found in this application, item is null and null is returned.
            var item = await FindAsync(applicationId, id);
            if (item == null)
                return null;
            // Remove attaches the untracked row and marks it deleted, and the following save
            // deletes it.
            _dbContext.ListFeeDetails.Remove(item);
            await _dbContext.SaveChangesAsync();
            return item;
        }
        
    }
}
