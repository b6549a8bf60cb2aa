/*
 * Stores, filters, bulk-writes and deletes TransactionStagingEntity rows scoped to one application
 * id, and runs the database stored procedures that process those rows. BuildQuery composes the
 * filters that ListAllAsync, GetPageAsync, SummaryTotal and SaveAsync reuse. SaveAsync,
 * PatchUpdateAsync and DeleteAsync each open a database transaction, sort the rows into insert and
 * update groups for bulk operations, commit, and only then invalidate the per-id cache entries.
 * Each single-item overload wraps its list version and throws ArgumentException "NotFound" when
 * nothing comes back. Caching and the uniqueness checks depend on private switches that return
 * false, so reads go straight to the database and the duplicate checks are skipped.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Configuration;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.ZalroLio.DB;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;
using System.Linq.Expressions;
using EFCore.BulkExtensions;
using LinqKit;
using Serilog;
using GALREVAN.Framework.Business;

namespace GALREVAN.ZalroLio.Business.Transaction
{
    /// <summary>
    /// All reads and writes go through one ZalroLioDbContext, so the transactions opened here and
    /// the command timeouts raised here apply to that context's connection.
    /// </summary>
    public sealed class TransactionStagingRepository : ITransactionStagingRepository
    {
        /// <summary>
        /// The stored-procedure methods and large saves call SetCommandTimeout on this context, and
        /// the raised timeout stays in effect for later commands on the same context instance.
        /// </summary>
        private readonly ZalroLioDbContext _dbContext;
        /// <summary>
        /// Built from the configured time zone and used only through ConvertNowToUtc to stamp the
        /// created and modified dates in SaveAsync and PatchUpdateAsync.
        /// </summary>
        private readonly DateTimeConverter _dateTimeConverter;
        private readonly ICacheService _cacheService;

        /// <summary>
        /// BuildCacheKey appends the Guid's default string form to this prefix. The key holds no
        /// application id, which is why FindAsync checks ApplicationId again after a cache hit.
        /// </summary>
        private const string CachePrefix = "TransactionStaging-";

        public TransactionStagingRepository(ICacheService cacheService, ZalroLioDbContext dbContext, IConfiguration configuration)
        {
            _dbContext = dbContext;
            _cacheService = cacheService;
            // Construction fails if the TimeZoneId setting is missing or names a zone the system
            // does not know, because FindSystemTimeZoneById throws in both cases.
            TimeZoneInfo timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(configuration["TimeZoneId"]);
            _dateTimeConverter = new DateTimeConverter(timeZoneInfo);
        }
        /// <summary>
        /// Because this returns false, GetOrCreateCache always calls the loader directly and
        /// InvalidCache returns without touching the cache service.
        /// </summary>
        private bool EnableCache()
        {
	        return false;
        }

        /// <summary>
        /// With this false, SaveAsync skips the duplicate-code check within the input, the database
        /// lookup for codes and the "already exist" error for codes.
        /// </summary>
        private bool CheckUniqueCode()
        {
            return false;
        }

        /// <summary>
        /// With this false and CheckUniqueCode false, the whole database lookup block in SaveAsync
        /// is skipped and no name conflicts are collected.
        /// </summary>
        private bool CheckUniqueName()
        {
	        return false;
        }

        /// <summary>
        /// Returns a deferred, untracked query, so nothing runs until the caller enumerates it.
        /// Every criterion is ANDed onto the applicationId filter, and null, empty or whitespace
        /// criteria add nothing, so an empty model yields all of the application's rows.
        /// </summary>
        public IQueryable<TransactionStagingEntity> BuildQuery(Guid applicationId, TransactionQueryModel queryModel)
        {
            IQueryable<TransactionStagingEntity> query = _dbContext.TransactionStagingEntity
                .AsNoTracking().Where(x => x.ApplicationId == applicationId);
            if (!string.IsNullOrWhiteSpace(queryModel.Code))
            {
                // Both sides are lowercased, which makes the match a case-insensitive substring
                // test. For example, "ab" matches a Code of "XAB1".
                string codeToLower = queryModel.Code.ToLower();
                query = query.Where(w => w.Code.ToLower().Contains(codeToLower));
            }

            if (!string.IsNullOrWhiteSpace(queryModel.FullTextSearch))
            {
                // One term is matched against Name, Code and Description, and rows with a null
                // Description are kept or dropped on Name and Code alone.
                var searchTerm = queryModel.FullTextSearch.ToLower();
                query = query.Where(x =>
                                    x.Name.ToLower().Contains(searchTerm) ||
                                    (x.Description != null &&
                                     x.Description.ToLower().Contains(searchTerm)) || 
                                    x.Code.ToLower().Contains(searchTerm)
                                    
                );

            }

            if (queryModel.ListTextSearch != null && queryModel.ListTextSearch.Any())
            {
                // PredicateBuilder.New starts with an unset predicate. The first Or becomes the
                // starting expression, and each later term widens it, so the result is "any term
                // found in Name or Code".
                ExpressionStarter<TransactionStagingEntity>? predicate = LinqKit.PredicateBuilder.New<TransactionStagingEntity>();

                foreach (string? lts in queryModel.ListTextSearch)
                {
                    // The foreach variable is a new variable on each pass, so each OR clause keeps
                    // its own term. For ["a","b"], the filter keeps rows whose Name or Code
                    // contains "a" or "b".
                    predicate = predicate.Or(t =>
                                                 (t.Name.ToLower().Contains(lts.ToLower()) || t.Code.ToLower().Contains(lts.ToLower()))

                    );
                }

                query = query.Where(predicate);

            }

            if (queryModel.ListId != null && queryModel.ListId.Any())
            {
                // Contains over the id collection becomes a SQL IN list. SaveAsync relies on this
                // filter, through ListAllAsync, to load stored rows by id.
                query = query.Where(x => queryModel.ListId.Contains(x.Id));
            }

            if (queryModel.ListTransactionId != null && queryModel.ListTransactionId.Any())
            {
                query = query.Where(x => queryModel.ListTransactionId.Contains(x.TransactionId));
            }
            
            // Extended query support
            if (!string.IsNullOrWhiteSpace(queryModel.MATB))
            {
	            // MATB is compared for equality with the lowercased input, while MAKH, MASP, MAKM
	            // and msgRef below use case-insensitive substring matching.
	            string maTbToLower = queryModel.MATB.ToLower();
	            query = query.Where(w => w.MATB == maTbToLower);
            }

            if (!string.IsNullOrWhiteSpace(queryModel.MAKH))
            {
	            string makhToLower = queryModel.MAKH.ToLower();
	            query = query.Where(w => w.MAKH.ToLower().Contains(makhToLower));
            }

            if (!string.IsNullOrWhiteSpace(queryModel.MASP))
            {
	            string maspToLower = queryModel.MASP.ToLower();
	            query = query.Where(w => w.MASP.ToLower().Contains(maspToLower));
            }

            if (!string.IsNullOrWhiteSpace(queryModel.MAKM))
            {
	            string makmToLower = queryModel.MAKM.ToLower();
	            // The MAKM criterion filters the MACS_KM column, so the model and entity names
	            // differ here.
	            query = query.Where(w => w.MACS_KM.ToLower().Contains(makmToLower));
            }

            if (!string.IsNullOrWhiteSpace(queryModel.msgRef))
            {
	            string mgRefToLower = queryModel.msgRef.ToLower();
	            query = query.Where(w => w.MSGREF.ToLower().Contains(mgRefToLower));
            }
            if (queryModel.BillingPeriodId != null)
            {
	            query = query.Where(x => x.BillingPeriodId == queryModel.BillingPeriodId.Value);
            }
            if (queryModel.StartTime != null)
            {
	            // StartTime and EndTime are both inclusive bounds on NGAYGD, and either can be
	            // given alone for an open-ended range.
	            query = query.Where(x => x.NGAYGD >= queryModel.StartTime.Value);
            }
            if (queryModel.EndTime != null)
            {
	            query = query.Where(x => x.NGAYGD <= queryModel.EndTime.Value);
            }

            if (queryModel.ApplicationId != null)
            {
	            // This is ANDed with the applicationId parameter, so a model ApplicationId that
	            // differs from the parameter returns no rows.
	            query = query.Where(x => x.ApplicationId == queryModel.ApplicationId.Value);
            }
            if (queryModel.Month != null)
            {
	            // Only the date part of THANG is compared here, while InvoiceDate below compares
	            // THANG exactly, time of day included.
	            query = query.Where(x => x.THANG.Value.Date == queryModel.Month.Value.Date);
            }
            if (queryModel.NGAYGD != null)
            {
	            query = query.Where(x => x.NGAYGD == queryModel.NGAYGD.Value);
            }

            if (queryModel.TransactionTypes != null && queryModel.TransactionTypes.Any())
            {
	            query = query.Where(x => queryModel.TransactionTypes.Contains(x.TransactionType));
            }

            if (queryModel.InvoiceDate != null)
            {
	            query = query.Where(x => x.THANG == queryModel.InvoiceDate);
            }

            if (queryModel.HasError != null)
            {
	            // HasError true keeps rows whose Exception is non-null and non-empty, false keeps
	            // null or empty ones, and null leaves the Exception column unfiltered.
	            if (queryModel.HasError.Value)
		            query = query.Where(x => x.Exception != null && x.Exception != "");
	            else
	            {
		            query = query.Where(x => x.Exception == null || x.Exception == "");
	            }
            }

            if (queryModel.IsSkipped != null)
            {
	            query = query.Where(x => x.IsSkipped == queryModel.IsSkipped.Value);
            }
            return query;
        }

        /// <summary>
        /// Mutates and returns the same entity instance. Name and Description are overwritten only
        /// when the patch has non-blank text, so a patch cannot clear them, but IsSkipped is copied
        /// from the patch on every call.
        /// </summary>
        private TransactionStagingEntity PatchMapping(TransactionPatchModel item, TransactionStagingEntity entity)
        {
            if (!string.IsNullOrWhiteSpace(item.Name))
            {
                entity.Name = item.Name;
            }

            if (!string.IsNullOrWhiteSpace(item.Description))
            {
                entity.Description = item.Description;
            }
            entity.IsSkipped = item.IsSkipped;

            return entity;
        }

        /// <summary>
        /// With caching off, the loader runs on every call. With caching on, the cache service
        /// decides whether to reuse a stored value or call the loader under the id-based key.
        /// </summary>
        private async Task<TransactionStagingEntity> GetOrCreateCache(Guid id,Func<Task<TransactionStagingEntity>> func)
        {
            if (!EnableCache())
            {
                return await func();
            }
            string cacheKey = BuildCacheKey(id);
            return await _cacheService.GetOrCreate(cacheKey, func);
        }

        /// <summary>
        /// The write methods call this only after Commit, so that when caching is on, a reader
        /// refilling the cache would see committed data.
        /// </summary>
        private void InvalidCache(Guid id)
        {
            if (!EnableCache())
            {
                return;
            }
            string cacheKey = BuildCacheKey(id);
            _cacheService.Remove(cacheKey);
        }

        private string BuildCacheKey(Guid id)
        {
            return CachePrefix + id.ToString();
        }

        public async Task<TransactionStagingEntity> SaveAsync(Guid applicationId, TransactionStagingEntity record, Guid actorId)
        {
            // The list overload returns one entry per input record, so the single record's saved
            // form comes back as the first element.
            TransactionStagingEntity? result = (await SaveAsync(applicationId, [record], actorId)).FirstOrDefault();
            if(result is null)
            {
                throw new ArgumentException("NotFound");
            }
            return result;
        }

        /// <summary>
        /// Steps run in this order: open a transaction, run the optional uniqueness checks, load
        /// stored rows by id, sort records into inserts and updates, bulk insert then bulk update,
        /// commit, and invalidate the cache. There is no catch, so an exception leaves the
        /// transaction uncommitted, and disposing it in the finally block rolls it back.
        /// </summary>
        public async Task<IEnumerable<TransactionStagingEntity>> SaveAsync(Guid applicationId, IEnumerable<TransactionStagingEntity> records, Guid actorId)
        {
            IDbContextTransaction transaction = _dbContext.Database.BeginTransaction();
            try
            {
                // SetOutputIdentity is false, so no generated keys are read back after the insert.
                // This works because every inserted row already carries a Guid Id assigned below.
                BulkConfig bulkConfig = new()
                {
                    BatchSize = 1000,
                    UseTempDB = true,
                    SetOutputIdentity = false,
                    TrackingEntities = false
                };

                // A single timestamp is taken, so every row in the call gets the same
                // CreatedOnDate and LastModifiedOnDate.
                DateTime now = _dateTimeConverter.ConvertNowToUtc();
                // The input is materialised once, so a lazy sequence is not enumerated again by
                // each of the passes below.
                List<TransactionStagingEntity> recordsList = records.ToList();
                if (recordsList.Count >= 1000)
                {
	                // The 900-second timeout applies only to calls of 1000 or more records.
	                // Smaller calls keep whatever timeout the context already has.
	                _dbContext.Database.SetCommandTimeout(900);
                }
                if (CheckUniqueCode())
                {
	                // 1 Check duplicate code in input list
	                List<string> duplicateCodesInInput = recordsList
		                .GroupBy(x => x.Code)
		                .Where(g => g.Count() > 1 && !string.IsNullOrEmpty(g.Key))
		                .Select(g => g.Key!)
		                .ToList();

	                if (duplicateCodesInInput.Any())
	                {
		                throw new ArgumentException("Duplicate Code(s) found in input data: " + string.Join(", ", duplicateCodesInInput));
	                }
                }

                if (CheckUniqueName())
                {
	                // 2. Check duplicate name in input list  
	                List<string> duplicateNamesInInput = recordsList
		                .GroupBy(x => x.Name)
		                .Where(g => g.Count() > 1 && !string.IsNullOrEmpty(g.Key))
		                .Select(g => g.Key!)
		                .ToList();

	                if (duplicateNamesInInput.Any())
	                {
		                throw new ArgumentException("Duplicate Name(s) found in input data: " + string.Join(", ", duplicateNamesInInput));
	                }
                }

                // 3. Prepare check duplicate in DB
                HashSet<string> inputCodes = recordsList.Where(x => !string.IsNullOrEmpty(x.Code))
	                .Select(x => x.Code!).ToHashSet();
                HashSet<string> inputNames = recordsList.Where(x => !string.IsNullOrEmpty(x.Name))
	                .Select(x => x.Name!).ToHashSet();

                List<string> codeExistsInDb = new List<string>();
                List<string> nameExistsInDb = new List<string>();

                // The database is queried only when a check is enabled and there are input values
                // for it to look for.
                if ((CheckUniqueCode() && inputCodes.Any()) || (CheckUniqueName() && inputNames.Any()))
                {
	                var query = _dbContext.Set<TransactionStagingEntity>().Where(x => x.ApplicationId == applicationId);

	                if (CheckUniqueCode() && inputCodes.Any())
	                {
		                query = query.Where(x => inputCodes.Contains(x.Code!));
	                }

	                if (CheckUniqueName() && inputNames.Any())
	                {
		                if (CheckUniqueCode() && inputCodes.Any())
		                {
			                query = query.Where(x => inputCodes.Contains(x.Code!) || inputNames.Contains(x.Name!));
		                }
		                else
		                {
			                query = query.Where(x => inputNames.Contains(x.Name!));
		                }
	                }

	                // Only Id, Code and Name are fetched, which is all the conflict test below
	                // needs.
	                var existingItems = await query.Select(x => new { x.Id, x.Code, x.Name }).ToListAsync();

	                // ToDictionary throws ArgumentException if two fetched rows share the same
	                // Code, and the same holds for Name in the next dictionary.
	                var existingCodes = existingItems
		                .Where(x => !string.IsNullOrEmpty(x.Code))
		                .ToDictionary(x => x.Code!, x => x.Id);

	                var existingNames = existingItems
		                .Where(x => !string.IsNullOrEmpty(x.Name))
		                .ToDictionary(x => x.Name!, x => x.Id);

	                // 4. Allocation check to DB first
	                foreach (TransactionStagingEntity record in recordsList)
	                {
		                // Check duplicate info
		                if (CheckUniqueCode() && !string.IsNullOrEmpty(record.Code) &&
		                    existingCodes.TryGetValue(record.Code, out Guid dbValue1))
		                {
			                // A stored match is a conflict unless the record carries that row's
			                // own Id. For example, a record with Id X and code "A" passes when "A"
			                // belongs to X, but fails when "A" belongs to Y or when the record has
			                // no Id.
			                if (record.Id == Guid.Empty || record.Id != dbValue1)
			                {
				                codeExistsInDb.Add(record.Code);
			                }
		                }

		                if (CheckUniqueName() && !string.IsNullOrEmpty(record.Name) &&
		                    existingNames.TryGetValue(record.Name, out Guid dbValue2))
		                {
			                if (record.Id == Guid.Empty || record.Id != dbValue2)
			                {
				                nameExistsInDb.Add(record.Name);
			                }
		                }
	                }
                }

                // Check duplicate exception 
                if (CheckUniqueCode() && codeExistsInDb.Any())
                {
	                throw new ArgumentException("Code(s) already exist in database: " +
	                                            string.Join(", ", codeExistsInDb));
                }

                if (CheckUniqueName() && nameExistsInDb.Any())
                {
	                throw new ArgumentException("Name(s) already exist in database: " +
	                                            string.Join(", ", nameExistsInDb));
                }

                Dictionary<Guid, TransactionStagingEntity> existsDictionary = new Dictionary<Guid, TransactionStagingEntity>();
                // Only records with a non-empty Id are looked up. ListAllAsync scopes the lookup
                // to applicationId, so ids stored under another application are not found and fall
                // through to the insert branch.
                HashSet<Guid> existIds = recordsList.Where(x => x.Id != Guid.Empty).Select(x => x.Id).ToHashSet();
                if (existIds.Any())
                {
	                var exists = await ListAllAsync(applicationId, new TransactionQueryModel
	                {
		                ListId = existIds
	                });
	                existsDictionary = exists.ToDictionary(x => x.Id, x => x);
                }

                List<TransactionStagingEntity> itemsToAdd = new List<TransactionStagingEntity>();
                List<TransactionStagingEntity> itemsToUpdate = new List<TransactionStagingEntity>();
                List<TransactionStagingEntity> result = new List<TransactionStagingEntity>(recordsList.Count);

                foreach (TransactionStagingEntity record in recordsList)
                {
	                if (record.Id == Guid.Empty)
	                {
		                // A record with no Id gets a fresh Guid and is stamped as created and
		                // modified by now.
		                record.Id = Guid.NewGuid();
		                record.CreatedOnDate = now;
		                record.ApplicationId = applicationId;
		                record.LastModifiedOnDate = now;
		                record.LastModifiedByUserId = actorId;
		                itemsToAdd.Add(record);
		                result.Add(record);
	                }
	                else if (existsDictionary.TryGetValue(record.Id, out TransactionStagingEntity? currentItem))
	                {
		                // The mapped object, not the caller's instance, goes into the update batch
		                // and the result list, so the stamps set next do not touch the caller's
		                // record.
		                var newItem = AutoMapperUtils.AutoMap<TransactionStagingEntity, TransactionStagingEntity>(record);
		                newItem.CreatedOnDate = currentItem.CreatedOnDate;
		                newItem.CreatedByUserId = currentItem.CreatedByUserId;

		                // The modification stamps and the application are forced on updates, and
		                // CreatedOnDate and CreatedByUserId are kept from the stored row.
		                newItem.LastModifiedOnDate = now;
		                newItem.LastModifiedByUserId = actorId;
		                newItem.ApplicationId = applicationId;
		                itemsToUpdate.Add(newItem);
		                result.Add(newItem);
	                }
	                else
	                {
		                // 5 new item
		                record.CreatedOnDate = now;
		                // A non-empty Id that was not found for this application is inserted as
		                // given, so callers can supply their own ids for new rows.
		                record.ApplicationId = applicationId;
		                record.LastModifiedOnDate = now;
		                record.LastModifiedByUserId = actorId;
		                itemsToAdd.Add(record);
		                result.Add(record);
	                }
                }

                // 6 Batch processing
                const int batchSize = 1000;
                // Chunks of 1000 come from Skip and Take. For example, 2500 items give passes at
                // offsets 0, 1000 and 2000, with sizes 1000, 1000 and 500.
                for (int i = 0; i < itemsToAdd.Count; i += batchSize)
                {
                    List<TransactionStagingEntity> batch = itemsToAdd.Skip(i).Take(batchSize).ToList();
                    Log.Information($"Inserting batch {batch.Count}");
                    await _dbContext.BulkInsertAsync(batch, bulkConfig);
                }

                // Updates run after all inserts, inside the same transaction, so a failure in
                // either step rolls back both.
                for (int i = 0; i < itemsToUpdate.Count; i += batchSize)
                {
                    List<TransactionStagingEntity> batch = itemsToUpdate.Skip(i).Take(batchSize).ToList();
                    Log.Information($"Updating batch {batch.Count}");
                    await _dbContext.BulkUpdateAsync(batch, bulkConfig);
                }

                // The cache is cleared only after Commit succeeds. If an exception occurs before
                // this point, no cache entry is removed.
                transaction.Commit();
                foreach (TransactionStagingEntity item in result)
                {
	                InvalidCache(item.Id);
                }

                return result;
            }
           
            finally
            {
                transaction.Dispose();
            }
        }

        public async Task<TransactionStagingEntity> PatchUpdateAsync(Guid applicationId, TransactionPatchModel record, Guid actorId)
        {
            // The list overload returns one entity per patch, so the first element is the result
            // for this single patch.
            TransactionStagingEntity? result = (await PatchUpdateAsync(applicationId, [record], actorId)).FirstOrDefault();
            if (result is null)
            {
                throw new ArgumentException("NotFound");
            }

            return result;

        }


        /// <summary>
        /// Partial update: client just pass some property for partial update.
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="records"></param>
        /// <param name="actorId"></param>
        public async Task<IEnumerable<TransactionStagingEntity>> PatchUpdateAsync(Guid applicationId, IEnumerable<TransactionPatchModel> records, Guid actorId)
        {
            // Follows the same transaction, batching, commit and cache-invalidation order as
            // SaveAsync. Stored rows are loaded whole, and only the patched fields and the
            // modification stamps change before the bulk update.
            IDbContextTransaction transaction = _dbContext.Database.BeginTransaction();
            try
            {
                BulkConfig bulkConfig = new()
                {
                    BatchSize = 1000,
                    UseTempDB = true,
                    SetOutputIdentity = false,
                    TrackingEntities = false
                };

                List<TransactionPatchModel> recordsList = records.ToList();
                DateTime now = _dateTimeConverter.ConvertNowToUtc();
                // Ids are de-duplicated so each stored row is fetched once. The following query
                // loads the matches for this application into a dictionary keyed by Id, or uses an
                // empty dictionary when no ids were given.
                List<Guid> existingIds = recordsList
                    .Where(r => r.Id.HasValue && r.Id.Value != Guid.Empty)
                    .Select(r => r.Id!.Value)
                    .Distinct()
                    .ToList();

                // 1. Prepare data get full information from existing records
                var existingRecords = existingIds.Any()
                    ? (await _dbContext.Set<TransactionStagingEntity>()
                        .Where(e => e.ApplicationId == applicationId && existingIds.Contains(e.Id))
                        .ToListAsync())
                    .ToDictionary(
                        e => e.Id,
                        e => e)
                    : new Dictionary<Guid, TransactionStagingEntity>();

              
                List<TransactionStagingEntity> itemsToAdd = new List<TransactionStagingEntity>();
                List<TransactionStagingEntity> itemsToUpdate = new List<TransactionStagingEntity>();
                List<TransactionStagingEntity> result = new List<TransactionStagingEntity>(recordsList.Count);

                // 2. Nhom thao tac (Add vs Update)
                foreach (TransactionPatchModel record in recordsList)
                {
                    // This flag alone decides whether the processed entity goes into the insert
                    // batch or the update batch.
                    bool isNew = false;
                    TransactionStagingEntity entityToProcess;

                    // Check ID
                    if (record.Id.HasValue && record.Id.Value != Guid.Empty && existingRecords.TryGetValue(record.Id.Value, out TransactionStagingEntity? existingRecord))
                    {
                        // Have ID? exists => Update
                        entityToProcess = existingRecord;
                    }
                    else
                    {
                        //  No ID => Add new
                        isNew = true;
                        // A patch whose Id is missing or unknown becomes a new row. It keeps a
                        // supplied non-empty Id, or otherwise gets a new Guid, and starts with
                        // only the key and creation fields before PatchMapping fills Name,
                        // Description and IsSkipped.
                        entityToProcess = new TransactionStagingEntity
                        {
                            Id = record.Id.HasValue && record.Id.Value != Guid.Empty ? record.Id.Value : Guid.NewGuid(),
                            ApplicationId = applicationId,
                            CreatedOnDate = now,
                            CreatedByUserId = actorId
                        };
                    }

                    // Update info to Entity
                    entityToProcess = PatchMapping(record, entityToProcess);

                    // The modification stamps are set for both new and updated rows, after the
                    // patch has been applied.
                    entityToProcess.LastModifiedOnDate = now;
                    entityToProcess.LastModifiedByUserId = actorId;

                    if (isNew)
                    {
                        itemsToAdd.Add(entityToProcess);
                    }
                    else
                    {
                        itemsToUpdate.Add(entityToProcess);
                    }
                    result.Add(entityToProcess);
                }

                // 3. Execute Bulk
                
                // Insert
                const int batchSize = 1000;
                // Inserts and updates go in 1000-row chunks, and all of them share the transaction
                // committed below.
                for (int i = 0; i < itemsToAdd.Count; i += batchSize)
                {
                    var batch = itemsToAdd.Skip(i).Take(batchSize).ToList();
                    await _dbContext.BulkInsertAsync(batch, bulkConfig);
                }

                // Update
                for (int i = 0; i < itemsToUpdate.Count; i += batchSize)
                {
                    var batch = itemsToUpdate.Skip(i).Take(batchSize).ToList();
                    await _dbContext.BulkUpdateAsync(batch, bulkConfig);
                }

                // The cache entries for all returned ids are cleared only after a successful
                // commit.
                transaction.Commit();

                // Clear cache for the modified records
                foreach (TransactionStagingEntity item in result)
                {
                    InvalidCache(item.Id);
                }

                return result;
            }
            finally
            {
                transaction.Dispose();
            }
        }

        public async Task<IEnumerable<TransactionStagingEntity>> ListAllAsync(Guid applicationId, TransactionQueryModel queryModel)
        {
            // There is no paging or ordering here, so the whole filtered set is loaded into
            // memory.
            var data = await BuildQuery(applicationId, queryModel).ToListAsync();
            return data;
        }

        public async Task<Pagination<TransactionStagingEntity>> GetPageAsync(Guid applicationId, TransactionQueryModel queryModel)
        {
            // The defaults of 20 rows and page 1 are written back into the caller's model.
            queryModel.PageSize ??= 20;
            queryModel.CurrentPage ??= 1;


            IQueryable<TransactionStagingEntity> query = BuildQuery(applicationId, queryModel);

            var sort = string.Empty;
            // A blank sort, or exactly "-LastModifiedOnDate", is applied here as newest-modified
            // first, and an empty sort string is then passed on. Any other value is handed to
            // GetPagedAsync unchanged.
            if (string.IsNullOrWhiteSpace(queryModel.Sort) || queryModel.Sort.Equals("-LastModifiedOnDate"))
            {
                query = query.OrderByDescending(x => x.LastModifiedOnDate);
            }
            else
            {
	            sort = queryModel.Sort;
            }

            return await query.GetPagedAsync(queryModel.CurrentPage.Value, queryModel.PageSize.Value, sort);         
        }
        public async Task<TransactionStagingEntity?> FindAsync(Guid applicationId, Guid id)
        {
           // The loader filters by both id and application, but a cached entry is keyed by id
           // alone.
           var cached = await GetOrCreateCache(id, async () =>
           {
               return await _dbContext.TransactionStagingEntity.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id && x.ApplicationId == applicationId);
           });
           // Re-checking ApplicationId stops a cached row of another application from being
           // returned under the same id.
           return cached != null && cached.ApplicationId == applicationId ? cached : null;
        }

        public async Task<TransactionStagingEntity> DeleteAsync(Guid applicationId, Guid id)
        {
            // This throws "NotFound" when the id matches no row of this application, because the
            // list overload then returns an empty list.
            TransactionStagingEntity? result = (await DeleteAsync(applicationId, new List<Guid> { id })).FirstOrDefault();
            if (result is null)
            {
                throw new ArgumentException("NotFound");
            }

            return result;
        }

        /// <summary>
        /// Ids that are missing, or that belong to another application, are skipped without error,
        /// and the returned list holds only the rows that were actually deleted. Deletes use chunks
        /// of 5000 instead of the 1000 used for writes.
        /// </summary>
        public async Task<IEnumerable<TransactionStagingEntity>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            IDbContextTransaction transaction = _dbContext.Database.BeginTransaction();
            try
            {
                BulkConfig bulkConfig = new()
                {
                    BatchSize = 5000,
                    UseTempDB = true,
                    SetOutputIdentity = false,
                    TrackingEntities = false
                };
                List<TransactionStagingEntity>? exists = await _dbContext.TransactionStagingEntity
                    .Where(x => x.ApplicationId == applicationId && ids.Contains(x.Id)).ToListAsync();
               
                if (exists == null)
                {
                    throw new ArgumentException("NotFound");
                }

                // An empty match list still goes through the bulk delete and commit, and the
                // method then returns an empty list.
                await _dbContext.BulkDeleteAsync(exists, bulkConfig);

                transaction.Commit();
                // Clear cache
                foreach (TransactionStagingEntity item in exists)
                {
                    InvalidCache(item.Id);
                }
                return exists;
            }
            finally
            {
                transaction.Dispose();
            }
        }

        public async Task<List<TransactionGroupTotalByCustomerModel>> GetSumTotalByCustomer(Guid applicationId, DateTime date)
        {
            // For any day in month M, the window runs from the first day of M-1 up to, but not
            // including, the first day of M. In January, AddMonths(-1) moves the start to December
            // of the previous year.
            var firstDayOfLastMonth = new DateTime(date.Year, date.Month, 1).AddMonths(-1);
            var firstDayOfCurrentMonth = new DateTime(date.Year, date.Month, 1);
            
            // This query filters by ApplicationId, so the totals span only this application's
            // staged rows in that month. Rows are grouped by MATB and ordered by the largest total
            // first.
            return await _dbContext.TransactionStagingEntity
                .Where(t => t.ApplicationId == applicationId && t.THANG >= firstDayOfLastMonth && t.THANG < firstDayOfCurrentMonth)
                .GroupBy(t => t.MATB)
                .Select(g => new TransactionGroupTotalByCustomerModel
                {
                    MATB = g.Key,
                    TongThanhTien = g.Sum(t => t.THANHTIEN)
                })
                .OrderByDescending(g => g.TongThanhTien)
                .ToListAsync();
        }

        /// <summary>
        /// Map Transaction to Txn_TxnTransaction
        /// </summary>
        public async Task MapTransaction(Guid applicationId, Guid? billingPeriodId, DateTime? invoiceDate)
        {
            // ExecuteSqlRawAsync turns {0}, {1} and {2} into database parameters in the order
            // given. Failures are logged by message only and rethrown with their original stack.
            try
            {
                _dbContext.Database.SetCommandTimeout(900);
                await _dbContext.Database.ExecuteSqlRawAsync("EXEC [dbo].[sp_MapTransactionStaging] {0}, {1}, {2}", 
                    applicationId, billingPeriodId, invoiceDate);
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                throw;
            }
        }

        /// <summary>
        /// Runs the processing procedure and then counts rows whose Exception is non-null, narrowed
        /// by billing period and by exact THANG when those arguments are given.
        /// </summary>
        public async Task<int> ProcessTransaction(Guid applicationId, Guid? billingPeriodId, DateTime? invoiceDate)
        {
            try
            {
	            // The raised timeout covers the stored procedure and the count query that follows
	            // it on this context.
	            _dbContext.Database.SetCommandTimeout(900);
                await _dbContext.Database.ExecuteSqlRawAsync("EXEC [dbo].[sp_ProcessTransactionStaging] {0}, {1}, {2}",
                    applicationId, billingPeriodId, invoiceDate);
                
                IQueryable<TransactionStagingEntity> query = _dbContext.TransactionStagingEntity
                    .AsNoTracking();
                
                query = query.Where(x => x.Exception != null);
                if (billingPeriodId != null)
                {
	                query = query.Where(x => x.BillingPeriodId == billingPeriodId.Value);
                }

                if (invoiceDate != null)
                {
	                query = query.Where(x => x.THANG == invoiceDate.Value);
                }
                
                return await query.CountAsync();
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns 1 on every successful path, and the error count from ProcessTransaction is not
        /// passed on.
        /// </summary>
        public async Task<int> CalculateTransaction(Guid applicationId, Guid? billingPeriodId, DateTime invoiceDate, Guid actorId, 
	        Guid? processId = null, bool calculatePromotion = false)
        {
	        try
	        {
		        // With a billing period, only the processing procedure runs. Without one,
		        // processing runs, the four ETL procedures follow in the order written, and
		        // processing runs once more.
		        if (billingPeriodId is not null)
		        {
			        await ProcessTransaction(applicationId, billingPeriodId, invoiceDate);
			        return 1;
		        }
		        else
		        {
			        _dbContext.Database.SetCommandTimeout(900);

			        // 1. Map data -> clean data
			        await ProcessTransaction(applicationId, billingPeriodId, invoiceDate);

			        // Parameter positions differ between procedures: invoiceDate is first here but
			        // second for sp_ETLPromotionApplyItem, which also receives billingPeriodId,
			        // always null in this branch.
			        await _dbContext.Database.ExecuteSqlRawAsync("EXEC [dbo].[sp_ETLBillingTransaction] {0}, {1}, {2}",
				        invoiceDate, applicationId, processId);
			        await _dbContext.Database.ExecuteSqlRawAsync("EXEC [dbo].[sp_ETLPromotionApplyItem] {0}, {1}, {2}, {3}",
				        billingPeriodId, invoiceDate, applicationId, 0);
			        await _dbContext.Database.ExecuteSqlRawAsync("EXEC [dbo].[sp_ETLPromotionApplyItemPostProcess] {0}, {1}, {2}",
				        invoiceDate, applicationId, 0);
			        await _dbContext.Database.ExecuteSqlRawAsync("EXEC [dbo].[sp_AlocatePromotionTransaction] {0}, {1}",
				        invoiceDate, applicationId);
			        await ProcessTransaction(applicationId, billingPeriodId, invoiceDate);
			        return 1;
		        }
	        }
	        catch (Exception e)
	        {
		        // Unlike the other procedure methods, this one writes errors to the console rather
		        // than the Serilog log, then rethrows.
		        Console.WriteLine(e);
		        throw;
	        }
        }

        public async Task MoveTransaction(Guid applicationId, Guid billingPeriodId)
        {
            try
            {
                // Only billingPeriodId is sent to the procedure.
                _dbContext.Database.SetCommandTimeout(900);
                await _dbContext.Database.ExecuteSqlRawAsync("EXEC [dbo].[sp_MoveTransaction] {0}", 
                    billingPeriodId);
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                throw;
            }
        }

        public async Task<string> GetCalculateTransaction(Guid applicationId, Guid processId, DateTime invoiceDate)
        {
            try
            {
                // Rows match only when THANG is exactly midnight on the first day of the invoice
                // month and NAM equals the year as a string.
                var THANG = new DateTime(invoiceDate.Year, invoiceDate.Month, 1);
                var NAM = invoiceDate.Year.ToString();

                // Processed rows are those tagged with this processId. The total counts every row
                // for the same application and month, whatever its ProcessId.
                var processed = await _dbContext.TransactionStagingEntity
                    .Where(x => x.ProcessId == processId && x.ApplicationId == applicationId && x.THANG == THANG && x.NAM == NAM)
                    .CountAsync();

                var total = await _dbContext.TransactionStagingEntity
                    .Where(x => x.ApplicationId == applicationId && x.THANG == THANG && x.NAM == NAM)
                    .CountAsync();

                // The result is a "processed/total" string. For example, 250 tagged rows out of
                // 1000 give "250/1000".
                return $"{processed}/{total}";
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                throw;
            }
        }

        public async Task<TransactionSummaryTotal> SummaryTotal(Guid applicationId, TransactionQueryModel queryModel)
        {
            var query = BuildQuery(applicationId, queryModel);
            // Only the selected columns of each matching row are loaded, and the sums are then
            // computed in memory.
            var data = await query.Select(x => new
            {
                x.TransactionId,
                x.SOLUONG,
                x.TRUOCTHUE,
                x.GIAMTRU
            }).ToListAsync();
            // Amount is the row count, Total sums TRUOCTHUE minus GIAMTRU, and ToTalVolumn sums
            // SOLUONG. For example, rows (TRUOCTHUE 100, GIAMTRU 10) and (50, 0) give a Total of
            // 140 and an Amount of 2.
            return new TransactionSummaryTotal()
            {
                Amount = data.Count,
                Total = data.Sum(x => x.TRUOCTHUE - x.GIAMTRU),
                ToTalVolumn = data.Sum(x => x.SOLUONG),
            };

        }

    }
}
