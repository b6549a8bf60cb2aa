/*
 * Stores, queries and deletes TransactionVT02 rows for one application through EF Core, using bulk
 * insert, update and delete for batches and raw SQL for work across a whole billing period. Every
 * read goes through BuildQuery, which limits rows to the application id and adds optional filters
 * from the query model. GetPageDetailsAsync joins that query with the one the transaction
 * repository builds from the same model. SaveAsync and PatchUpdateAsync split their input into new
 * and existing rows, stamp audit fields from one UTC timestamp, write in lots of 500 and then
 * invalidate the cache for each id. The cache and uniqueness switches return false, so those
 * branches do not run.
 */
using Microsoft.EntityFrameworkCore;
using LinqKit;
using Microsoft.Extensions.Configuration;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.ZalroLio.DB;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EFCore.BulkExtensions;
using Microsoft.Data.SqlClient;
using GALREVAN.ZalroLio.Business.Transaction;

namespace GALREVAN.ZalroLio.Business.TransactionVT02
{
    public sealed class TransactionVT02Repository : ITransactionVT02Repository
    {
        private readonly ZalroLioDbContext _dbContext;
        private readonly DateTimeConverter _dateTimeConverter;
        private readonly ICacheService _cacheService;
        private readonly ITransactionRepository _transactionRepository;
        /// <summary>
        /// Prepended to a record id to form its cache key, for example "TransactionVT02-" followed
        /// by the Guid text.
        /// </summary>
        private const string CachePrefix = "TransactionVT02-";

        public TransactionVT02Repository(ZalroLioDbContext dbContext, ICacheService cacheService, IConfiguration configuration, ITransactionRepository transactionRepository)
        {
            _dbContext = dbContext;
            _cacheService = cacheService;
            _transactionRepository = transactionRepository;
            // FindSystemTimeZoneById throws if TimeZoneId is missing or unknown, so the repository
            // cannot be built without a valid zone. The converter created from it supplies the
            // timestamp that writes stamp on rows.
            var localTimeZone = TimeZoneInfo.FindSystemTimeZoneById(configuration["TimeZoneId"]);
            _dateTimeConverter = new DateTimeConverter(localTimeZone);
        }

        /// <summary>
        /// Gate for GetOrCreateCache and InvalidCache. While it returns false, every lookup goes
        /// straight to the database and every invalidation returns at once.
        /// </summary>
        private bool EnableCache()
        {
            return false; // Disable caching for this repository
        }

        /// <summary>
        /// Read throughout SaveAsync. While it returns false, both the duplicate-code check within
        /// the input and the duplicate-code check against the database are skipped.
        /// </summary>
        private bool CheckUniqueCode()
        {
            return false;   // Disable unique code check for this repository
        }

        private bool CheckUniqueName()
        {
            return false;   // Disable unique name check for this repository
        }

        #region Utils

        /// <summary>
        /// Each set field adds a Where that is ANDed with the ones before it, and unset fields add
        /// nothing. The query is untracked, so the entities it returns are not attached to the
        /// context.
        /// </summary>
        private IQueryable<TransactionVT02Entity> BuildQuery(Guid applicationId, TransactionVT02QueryModel queryModel)
        {
            var query = _dbContext.TransactionVT02Entity.AsNoTracking()
                .Where(x => x.ApplicationId == applicationId);

            if (!string.IsNullOrWhiteSpace(queryModel.Code))
            {
                // Lowercasing both sides gives a case-insensitive substring match, so "ab" matches
                // the code "XAB1".
                var codeToLower = queryModel.Code.ToLower();
                query = query.Where(w => w.Code.ToLower().Contains(codeToLower));
            }

            if (!string.IsNullOrWhiteSpace(queryModel.FullTextSearch))
            {
                var searchTerm = queryModel.FullTextSearch.ToLower();
                // Description is null-checked before it is lowercased, while Name and Code are
                // used directly.
                query = query.Where(x =>
                    x.Name.ToLower().Contains(searchTerm) ||
                    (x.Description != null && x.Description.ToLower().Contains(searchTerm)) ||
                    x.Code.ToLower().Contains(searchTerm));
            }

            if (queryModel.ListTextSearch != null && queryModel.ListTextSearch.Any())
            {
                // The terms are ORed together, each matching Name or Code, and the combined
                // predicate is then ANDed with the earlier filters. For example, ["a","b"] keeps
                // rows whose name or code contains either term.
                var predicate = PredicateBuilder.New<TransactionVT02Entity>();
                foreach (var lts in queryModel.ListTextSearch)
                {
                    predicate.Or(t => t.Name.ToLower().Contains(lts.ToLower()) || t.Code.ToLower().Contains(lts.ToLower()));
                }
                query = query.Where(predicate);
            }

            if (queryModel.ListId != null && queryModel.ListId.Any())
            {
                // Becomes an IN list in SQL. SaveAsync uses this filter to load existing rows by
                // id.
                query = query.Where(x => queryModel.ListId.Contains(x.Id));
            }

            if (queryModel.BillingPeriodId.HasValue)
            {
                query = query.Where(x => x.BillingPeriodId == queryModel.BillingPeriodId.Value);
            }

            if (queryModel.ApplicationId.HasValue)
            {
                // Stacked on the required applicationId filter, so a different value here gives an
                // empty result.
                query = query.Where(x => x.ApplicationId == queryModel.ApplicationId.Value);
            }
            return query;
        }

        /// <summary>
        /// Only a non-blank Name or Description overwrites the entity. Null or whitespace values
        /// leave the stored value unchanged, so a patch cannot clear a field. The same entity
        /// instance is changed and returned.
        /// </summary>
        private TransactionVT02Entity PatchMapping(TransactionVT02PatchModel item, TransactionVT02Entity entity)
        {
            if (!string.IsNullOrWhiteSpace(item.Name))
            {
                entity.Name = item.Name;
            }

            if (!string.IsNullOrWhiteSpace(item.Description))
            {
                entity.Description = item.Description;
            }

            return entity;
        }

        #endregion Utils

        #region Cache

        private async Task<TransactionVT02Entity> GetOrCreateCache(Guid id, Func<Task<TransactionVT02Entity>> func)
        {
            if (!EnableCache())
            {
                // With caching off, the factory simply runs. Otherwise the cache service returns
                // the stored entity for the id's key, or runs the factory to fill it.
                return await func.Invoke();
            }
            var cacheKey = BuildCacheKey(id);
            return await _cacheService.GetOrCreate<TransactionVT02Entity>(cacheKey, func);
        }

        /// <summary>
        /// Called after every save, patch and delete for each affected id.
        /// </summary>
        private void InvalidCache(Guid id)
        {
            if (!EnableCache())
            {
                return;
            }
            var cacheKey = BuildCacheKey(id);
            _cacheService.Remove(cacheKey);
        }

        private string BuildCacheKey(Guid id)
        {
            return CachePrefix + id.ToString();
        }

        #endregion Cache

        public async Task<TransactionVT02Entity> SaveAsync(Guid applicationId, TransactionVT02Entity record, Guid actorId)
        {
            // Each input record lands in exactly one branch of the batch save, so one record in
            // gives one result out, and the NotFound throw only guards an empty result.
            var res = (await SaveAsync(applicationId, new List<TransactionVT02Entity>() {record}, actorId)).FirstOrDefault();
            if (res == null) throw new ArgumentException("NotFound");
            return res;
        }

        public async Task<IEnumerable<TransactionVT02Entity>> SaveAsync(Guid applicationId, IEnumerable<TransactionVT02Entity> records, Guid actorId)
        {

            var inputCodes = new HashSet<string>();
            var inputNames = new HashSet<string>();

            //Verify duplicate in input
            if (CheckUniqueCode() || CheckUniqueName())
            {
                var inputList = records.ToList();
                if (CheckUniqueCode())
                {
                    // Grouping by Code finds values that appear more than once. Null or empty
                    // codes are ignored, so codes A, A, "", "" report only A.
                    var duplicateInputCodes = inputList
                        .GroupBy(x => x.Code)
                        .Where(g => g.Count() > 1 && !string.IsNullOrEmpty(g.Key))
                        .Select(g => g.Key)
                        .ToList();
                    if (duplicateInputCodes.Any())
                    {
                        throw new ArgumentException($"Duplicate Code(s) found in input data: {string.Join(", ", duplicateInputCodes)}");
                    }
                }
                if (CheckUniqueName())
                {
                    var duplicateInputNames = inputList
                        .GroupBy(x => x.Name)
                        .Where(g => g.Count() > 1 && !string.IsNullOrEmpty(g.Key))
                        .Select(g => g.Key)
                        .ToList();
                    if (duplicateInputNames.Any())
                    {
                        throw new ArgumentException($"Duplicate Name(s) found in input data: {string.Join(", ", duplicateInputNames)}");
                    }
                }
            }

            // Code and Name are unique in the same Application
            inputCodes = records.Where(x => !string.IsNullOrEmpty(x.Code)).Select(x => x.Code).ToHashSet();
            inputNames = records.Where(x => !string.IsNullOrEmpty(x.Name)).Select(x => x.Name).ToHashSet();

            // Load existing data
            var duplicatedCodes = new List<string>();
            var duplicatedNames = new List<string>();
            // The database is only queried when a check is enabled and there are values for it to
            // test.
            if ((CheckUniqueCode() && inputCodes.Any()) || (CheckUniqueName() && inputNames.Any()))
            {
                var query = _dbContext.Set<TransactionVT02Entity>().Where(x => x.ApplicationId == applicationId);
                if (CheckUniqueCode() && inputCodes.Any())
                {
                    query = query.Where(x => inputCodes.Contains(x.Code));
                }
                if (CheckUniqueName() && inputNames.Any())
                {
                    if (CheckUniqueCode() && inputCodes.Any())
                    {
                        query = query.Where(x => inputCodes.Contains(x.Code) || inputNames.Contains(x.Name));
                    }
                    else
                    {
                        query = query.Where(x => inputNames.Contains(x.Name));
                    }
                }
                // Only Id, Code and Name are read. ToDictionary throws on a repeated key, so the
                // maps expect codes and names to be unique within the application already.
                var exists = await query.Select(x => new { x.Id, x.Code, x.Name }).ToListAsync();
                var codeToIdMap = exists
                .Where(x => !string.IsNullOrEmpty(x.Code))
                .ToDictionary(x => x.Code, x => x.Id);
                var nameToIdMap = exists
                .Where(x => !string.IsNullOrEmpty(x.Name))
                .ToDictionary(x => x.Name, x => x.Id);

                foreach (var item in records)
                {
                    if (CheckUniqueCode() && !string.IsNullOrEmpty(item.Code))
                    {
                        if (codeToIdMap.TryGetValue(item.Code, out var id))
                        {
                            // A match is a conflict unless it is the same row being updated. A new
                            // record (empty Id) or a different Id holding the value is reported.
                            if (item.Id == Guid.Empty || item.Id != id)
                            {
                                duplicatedCodes.Add(item.Code);
                            }
                        }
                    }
                    if (CheckUniqueName() && !string.IsNullOrEmpty(item.Name))
                    {
                        if (nameToIdMap.TryGetValue(item.Name, out var id))
                        {
                            if (item.Id == Guid.Empty || item.Id != id)
                            {
                                duplicatedNames.Add(item.Name);
                            }
                        }
                    }
                }
            }

            // Throw if duplicates found
            if (CheckUniqueCode() && duplicatedCodes.Any())
            {
                throw new ArgumentException($"Code(s) already exist in database: {string.Join(", ", duplicatedCodes)}");
            }
            if (CheckUniqueName() && duplicatedNames.Any())
            {
                throw new ArgumentException($"Name(s) already exist in database: {string.Join(", ", duplicatedNames)}");
            }

            var existingRecords = new Dictionary<Guid, TransactionVT02Entity>();
            // Load existing data by Id
            var existingIds = records.Where(x => x.Id != Guid.Empty).Select(x => x.Id).ToHashSet();
            if (existingIds.Any())
            {
                var existingList = await ListAllAsync(applicationId, new TransactionVT02QueryModel() { ListId = existingIds });
                existingRecords = existingList.ToDictionary(x => x.Id, x => x);
            }

            // Prepare records for insert & update

            var itemsToAdd = new List<TransactionVT02Entity>();
            var itemsToUpdate = new List<TransactionVT02Entity>();
            var changedRecords = new List<TransactionVT02Entity>();
            // One timestamp is taken for the whole batch, so all rows written together share the
            // same audit time.
            var now = _dateTimeConverter.ConvertNowToUtc();

            foreach (var item in records)
            {
                // A new record gets a fresh Guid and audit fields written onto the caller's own
                // object, and that object is what gets inserted and returned.
                if (item.Id == Guid.Empty)
                {
                    // new record
                    item.Id = Guid.NewGuid();
                    item.CreatedOnDate = now;
                    item.ApplicationId = applicationId;
                    item.LastModifiedOnDate = now;
                    item.LastModifiedByUserId = actorId;
                    itemsToAdd.Add(item);
                    changedRecords.Add(item);
                    continue;
                }
                else if (existingRecords.TryGetValue(item.Id, out var existing))
                {
                    // update existing
                    var updateEntity = AutoMapperUtils.AutoMap<TransactionVT02Entity, TransactionVT02Entity>(item);
                    updateEntity.CreatedOnDate = existing.CreatedOnDate;
                    updateEntity.CreatedByUserId = existing.CreatedByUserId;
                    updateEntity.LastModifiedOnDate = now;
                    updateEntity.LastModifiedByUserId = actorId;
                    updateEntity.ApplicationId = applicationId;
                    itemsToUpdate.Add(updateEntity);
                    changedRecords.Add(updateEntity);
                    continue;
                }
                //  null record
                item.CreatedOnDate = now;
                item.ApplicationId = applicationId;
                item.LastModifiedOnDate = now;
                item.LastModifiedByUserId = actorId;
                itemsToAdd.Add(item);
                changedRecords.Add(item);
            }

            // Insert by lots of 500
            for (var i = 0; i < itemsToAdd.Count; i += 500)
            {
                var lot = itemsToAdd.Skip(i).Take(500).ToList();

                Serilog.Log.Information($"Inserting batch {lot.Count}");
                await _dbContext.BulkInsertAsync(lot);
            }

            // Update by lots of 500
            for (var i = 0; i < itemsToUpdate.Count; i += 500)
            {
                var lot = itemsToUpdate.Skip(i).Take(500).ToList();

                Serilog.Log.Information($"Updating batch {lot.Count}");
                await _dbContext.BulkUpdateAsync(lot);
            }

            // Update cache
            foreach (var item in changedRecords)
            {
                InvalidCache(item.Id);
            }

            // Results keep the input order. Updated rows appear as the new copies, not as the
            // caller's objects.
            return changedRecords;
        }

        public async Task<TransactionVT02Entity> PatchUpdateAsync(Guid applicationId, TransactionVT02PatchModel record, Guid actorId)
        {
            var res = (await PatchUpdateAsync(applicationId, new List<TransactionVT02PatchModel>() { record }, actorId)).FirstOrDefault();
            if (res == null) throw new ArgumentException("NotFound");
            return res;
        }

        /// <summary>
        /// Unlike SaveAsync, existing rows are loaded with tracking and patched in place, and only
        /// Name and Description come from the payload. No uniqueness checks run here.
        /// </summary>
        public async Task<IEnumerable<TransactionVT02Entity>> PatchUpdateAsync(Guid applicationId, IEnumerable<TransactionVT02PatchModel> records, Guid actorId)
        {
            var recordsList = records.ToList();
            var now = _dateTimeConverter.ConvertNowToUtc();

            // Load existing data by Id
            var existingIds = recordsList
                .Where(r => r.Id.HasValue && r.Id.Value != Guid.Empty)
                .Select(r => r.Id.Value)
                .Distinct()
                .ToList();
            var existingRecords = new Dictionary<Guid, TransactionVT02Entity>();
            if (existingIds.Any())
            {
                // Loaded with tracking and limited to the application, so an id that belongs to
                // another application does not match and goes to the new-record branch.
                var exists = await _dbContext.Set<TransactionVT02Entity>()
                    .Where(e => e.ApplicationId == applicationId && existingIds.Contains(e.Id))
                    .ToListAsync();
                existingRecords = exists.ToDictionary(e => e.Id);
            }

            // Prepare records for update
            var itemsToAdd = new List<TransactionVT02Entity>();
            var itemsToUpdate = new List<TransactionVT02Entity>();
            var result = new List<TransactionVT02Entity>(recordsList.Count);

            foreach (var r in recordsList)
            {
                // Determine whether this is an existing entity or a new one
                var isNew = false;
                TransactionVT02Entity target;
                // A payload with no Id, with Guid.Empty, or with an id not found here gets a new
                // entity. That entity keeps a supplied non-empty id and otherwise gets a new Guid.
                if (r.Id.HasValue && r.Id.Value != Guid.Empty && existingRecords.TryGetValue(r.Id.Value, out var found))
                {
                    target = found;
                }
                else
                {
                    isNew = true;
                    target = new TransactionVT02Entity
                    {
                        Id = r.Id.HasValue && r.Id.Value != Guid.Empty ? r.Id.Value : Guid.NewGuid(),
                        ApplicationId = applicationId,
                        CreatedOnDate = now,
                        CreatedByUserId = actorId
                    };
                }

                // Patch the target from payload
                target = PatchMapping(r, target);

                // Always apply modification audit
                target.LastModifiedOnDate = now;
                target.LastModifiedByUserId = actorId;

                if (isNew)
                {
                    itemsToAdd.Add(target);
                }
                else
                {
                    itemsToUpdate.Add(target);
                }

                // Two payloads with the same existing id patch the same tracked entity, which then
                // appears twice in both itemsToUpdate and the result.
                result.Add(target);
            }

            // Bulk insert & update
            for (var i = 0; i < itemsToAdd.Count; i += 500)
            {
                var lot = itemsToAdd.Skip(i).Take(500).ToList();
                await _dbContext.BulkInsertAsync(lot);
            }
            for (var i = 0; i < itemsToUpdate.Count; i += 500)
            {
                var lot = itemsToUpdate.Skip(i).Take(500).ToList();
                await _dbContext.BulkUpdateAsync(lot);
            }

            // Update cache
            foreach (var item in result)
            {
                InvalidCache(item.Id);
            }

            return result;
        }

        public async Task<IEnumerable<TransactionVT02Entity>> ListAllAsync(Guid applicationId, TransactionVT02QueryModel queryModel)
        {
            // Returns every match of BuildQuery, untracked and without paging.
            return await BuildQuery(applicationId, queryModel).ToListAsync();
        }

        public async Task<Pagination<TransactionVT02Entity>> GetPageAsync(Guid applicationId, TransactionVT02QueryModel queryModel)
        {
            // Defaults to page 1 with 20 rows per page, and writes these values back onto the
            // caller's model.
            queryModel.PageSize ??= 20;
            queryModel.CurrentPage ??= 1;

            IQueryable<TransactionVT02Entity> query = BuildQuery(applicationId, queryModel);

            string sortField = string.Empty;
            // An empty Sort or "Row" orders by Row and passes an empty sort field. Any other value
            // is passed to GetPagedAsync as the sort field.
            if (string.IsNullOrWhiteSpace(queryModel.Sort) || queryModel.Sort.Equals("Row"))
            {
                query = query.OrderBy(x => x.Row);
            }
            else
            {
                sortField = queryModel.Sort;
            }

            return await query.GetPagedAsync((int)queryModel.CurrentPage, (int)queryModel.PageSize, sortField);
        }

        /// <summary>
        /// Unlike GetPageAsync, CurrentPage and PageSize must be set by the caller: no
        /// defaults are applied here.
        /// </summary>
        public async Task<Pagination<TransactionVT02Model>> GetPageDetailsAsync(Guid applicationId, TransactionVT02QueryModel model)
        {
            var vt02Query = BuildQuery(applicationId, model);
            // The same model goes to both builders, so its filters shape both sides of the join.
            var transactionQuery = _transactionRepository.BuildQuery(applicationId, model);

            // An inner join on TransactionId, so a VT02 row whose transaction is missing or
            // filtered out does not appear.
            var query = vt02Query.Join(
                transactionQuery,
                transactionVT02 => transactionVT02.TransactionId,
                transaction => transaction.TransactionId,
                (transactionVT02, transaction) => new
                {
                    Transaction = transaction,
                    TransactionVT02 = transactionVT02
                }
            );
            string sortField = string.Empty;

            // Only "Row" and "-Row" add an ordering here. sortField stays empty for every Sort
            // value.
            if (model.Sort == "Row")
            {
                query = query.OrderBy(x => x.TransactionVT02.Row); 
            }
            if (model.Sort == "-Row")
            {
                query = query.OrderByDescending(x => x.TransactionVT02.Row);
            }
            // The null-forgiving operators only silence warnings. A null CurrentPage or PageSize
            // makes the cast throw InvalidOperationException.
            var pagedList = await query.GetPagedAsync((int)model.CurrentPage!, (int)model.PageSize!, sortField);
            var contentAsViewModel = new List<TransactionVT02Model>();
            if (pagedList.TotalPages > 0)
            {
                foreach (var item in pagedList.Content)
                {
                    // Each joined pair becomes one TransactionVT02Model with its transaction
                    // mapped into the nested Transaction property.
                    var dto = AutoMapperUtils.AutoMap<TransactionVT02Entity, TransactionVT02Model>(item.TransactionVT02);
                    dto.Transaction = AutoMapperUtils.AutoMap<TransactionEntity, TransactionModel>(item.Transaction);
                    contentAsViewModel.Add(dto);
                }
            }

            // The paging figures are copied unchanged from the joined page, and only the content
            // is replaced by the mapped models.
            var asPagination = new Pagination<TransactionVT02Model>()
            {
                CurrentPage = pagedList.CurrentPage,
                PageSize = pagedList.PageSize,
                TotalPages = pagedList.TotalPages,
                TotalRecords = pagedList.TotalRecords,
                NumberOfRecords = pagedList.NumberOfRecords,
                Content = contentAsViewModel,
            };

            return asPagination;
        }

        public async Task<TransactionVT02Entity> FindAsync(Guid applicationId, Guid id)
        {
            // With caching enabled, the cache key holds only the id. The ApplicationId is
            // therefore checked again on return, and a row from another application yields null.
            var cached = await GetOrCreateCache(id, async () =>
            await _dbContext.TransactionVT02Entity.AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == id && x.ApplicationId == applicationId));
            return cached != null && cached.ApplicationId == applicationId ? cached : null;
        }

        public async Task<TransactionVT02Entity> DeleteAsync(Guid applicationId, Guid id)
        {
            var res = (await DeleteAsync(applicationId, new List<Guid>() { id })).FirstOrDefault();
            if (res == null) throw new ArgumentException("NotFound");
            return res;
        }

        public async Task<IEnumerable<TransactionVT02Entity>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            // Ids that are not found for this application are skipped, so the single-id overload
            // throws NotFound when this list comes back empty.
            var exists = await _dbContext.TransactionVT02Entity.Where(x => x.ApplicationId == applicationId && ids.Contains(x.Id)).ToListAsync();
            if (exists == null) throw new ArgumentException("NotFound");
            // The bulk delete removes the rows directly, and the returned list still holds the
            // deleted entities for the caller.
            await _dbContext.BulkDeleteAsync(exists);
            await _dbContext.SaveChangesAsync();
            foreach (var ent in exists)
            {
                InvalidCache(ent.Id);
            }
            return exists;
        }

        public async Task MapTransactionAsync(Guid applicationId, Guid billingPeriodId, DateTime invoiceDate)
        {
            try
            {
                // Allows each of the long period-wide statements below to run for up to 900
                // seconds.
                _dbContext.Database.SetCommandTimeout(900);
                // Step one copies subscription data onto the period's VT02 rows. A row matches a
                // subscription on the same number that started on or before the row's StartDate
                // and has no EndDate or ends on or after it. {0} is sent as a SQL parameter by
                // ExecuteSqlRawAsync.
                await _dbContext.Database.ExecuteSqlRawAsync(@"
                        UPDATE tv
                        SET 
                            tv.MAHS = sub.RecordCode,
                            tv.MATB = sub.Code,
                            tv.TENTB = sub.Name,
                            tv.[Description] = sub.CustomerCode
                        FROM [TransactionVT02] tv
                        JOIN Subscriptions sub on tv.Mobile = sub.Number and sub.StartDate<=tv.StartDate and (sub.EndDate is null or sub.EndDate >= tv.StartDate)
                        WHERE tv.BillingPeriodId = {0} 
                        ", billingPeriodId);

                // Step two copies the values written by step one onto the linked Transaction rows,
                // so it must run after step one.
                await _dbContext.Database.ExecuteSqlRawAsync(@"
                    UPDATE t
                        SET 
                            t.MAHS = tv.MAHS,
                            t.MATB = tv.MATB,
                            t.MAKH = tv.[Description]
                        FROM [Transaction] t 
                        JOIN [TransactionVT02] tv 
                        ON t.TransactionId = tv.TransactionId 
                        WHERE tv.BillingPeriodId = {0}", billingPeriodId);

                // Step three marks transactions whose VT02 row got no TENTB from step one. The
                // details text is built from FROM_IMN (empty when null) and THANG formatted as
                // dd/MM/yyyy.
                await _dbContext.Database.ExecuteSqlRawAsync(@"
                    UPDATE t
                        SET   
                            t.Exception = N'Lỗi thuê bao',
                            t.ExceptionDetails = N'Không xác định được thuê bao dựa trên số thuê bao: ' 
                                                + ISNULL(t.FROM_IMN, '') 
                                                + N' và ngày giao dịch: ' 
                                                + FORMAT(t.THANG, 'dd/MM/yyyy')
                        FROM [Transaction] t 
                        JOIN [TransactionVT02] tv 
                        ON t.TransactionId = tv.TransactionId 
                        WHERE tv.TENTB is null and tv.BillingPeriodId = {0}", billingPeriodId);

                // Step four sets Status 6 on the billing period when any of its VT02 rows still
                // has no TENTB after mapping.
                await _dbContext.Database.ExecuteSqlRawAsync(@"
                     UPDATE BP
                        SET BP.Status = 6
                        FROM [BillingPeriod] BP
                            WHERE EXISTS (
                            SELECT 1
                        FROM [TransactionVT02] TV
                            WHERE TV.BillingPeriodId = BP.Id
                        AND TV.TENTB IS NULL and TV.BillingPeriodId = {0}
                            );", billingPeriodId);
            }
            catch (Exception e)
            {
                // Only the message is logged, and the original exception is rethrown to the
                // caller.
                Serilog.Log.Error(e.Message);
                throw;
            }
        }

        public async Task DeleteOldTransactionAsync(Guid applicationId, Guid billingPeriodId)
        {
            try
            {
                // The list overload logs its own errors as well, so a failure is logged by both
                // methods before it is rethrown.
                await DeleteOldTransactionAsync(applicationId, new List<Guid> {billingPeriodId});
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e.Message);
                throw;
            }
        }
        
        
        public async Task DeleteOldTransactionAsync(Guid applicationId,IEnumerable<Guid> billingPeriodIds)
        {
            // An empty list returns before any command runs.
            if (!billingPeriodIds.Any()) return;

            try
            {
                _dbContext.Database.SetCommandTimeout(900);

                // 1. Build parameters
                var parameters = billingPeriodIds
                    .Select((id, index) => new SqlParameter($"@p{index}", id))
                    .ToList();
                parameters.Insert(0, new SqlParameter("@appId", applicationId));
                
                var paramPlaceholders = string.Join(",", parameters.Select(p => p.ParameterName));

                // 2. Delete Transactions
                var deleteTransactionSql = $@"DELETE FROM [Transaction] 
                        WHERE ApplicationId = @appId AND BillingPeriodId IN ({paramPlaceholders})";

                // Transaction rows for the periods are deleted first, then the TransactionVT02
                // rows, each limited to this application.
                await _dbContext.Database.ExecuteSqlRawAsync(deleteTransactionSql, parameters.ToArray());

                // 3. Delete TransactionVT02
                var deleteVT02Sql = $@"DELETE FROM [TransactionVT02] 
                        WHERE ApplicationId = @appId AND BillingPeriodId IN ({paramPlaceholders})";

                await _dbContext.Database.ExecuteSqlRawAsync(deleteVT02Sql, parameters.ToArray());
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e.Message);
                throw;
            }
        }
    }
}
