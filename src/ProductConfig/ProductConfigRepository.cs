/*
 * Reads and writes product settings through the EF Core context, with every query scoped to one
 * application id. BuildQuery turns the optional filters into a single query that feeds
 * ListAllAsync and GetPageAsync, and the list SaveAsync calls ListAllAsync to split its input into
 * updates and inserts. Each single-record save, patch and delete wraps its argument in a one-item
 * list and calls the list overload. Save and patch clear the change tracker after saving, so the
 * next call on the same context starts with nothing attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using GALREVAN.ZalroLio.DB;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB.Extensions;

namespace GALREVAN.ZalroLio.Business.ProductConfig
{
    public sealed class ProductConfigRepository : IProductConfigRepository
    {
        private readonly ZalroLioDbContext _dbContext;
        private readonly DateTimeConverter _dateTimeConverter;

        /// <summary>
        /// Resolves the TimeZoneId setting with TimeZoneInfo.FindSystemTimeZoneById, so
        /// construction throws when the key is missing or names a zone the host does not know; the
        /// converter then supplies the current time stamped on saves and patches.
        /// </summary>
        public ProductConfigRepository(ZalroLioDbContext dbContext, IConfiguration configuration)
        {
            _dbContext = dbContext;
            var timeZone = TimeZoneInfo.FindSystemTimeZoneById(configuration["TimeZoneId"]!);
            _dateTimeConverter = new DateTimeConverter(timeZone);
        }

        /// <summary>
        /// Starts from untracked rows of the application and adds one AND-ed condition for each
        /// filter that is set. Code is a case-insensitive substring match, so "ab" finds "XABY".
        /// FullTextSearch matches Name, a non-null Description or Code. A null or empty ListId adds
        /// no id condition.
        /// </summary>
        private IQueryable<ProductConfigEntity> BuildQuery(Guid applicationId, ProductConfigQueryModel queryModel)
        {
            var query = _dbContext.ProductConfigs.AsNoTracking().Where(x => x.ApplicationId == applicationId);

            if (!string.IsNullOrWhiteSpace(queryModel.Code))
            {
                var codeToLower = queryModel.Code.ToLower();
                query = query.Where(w => w.Code.ToLower().Contains(codeToLower));
            }

            if (!string.IsNullOrWhiteSpace(queryModel.FullTextSearch))
            {
                var searchTerm = queryModel.FullTextSearch.ToLower();
                query = query.Where(x => x.Name.ToLower().Contains(searchTerm)
                                        || (x.Description != null && x.Description.ToLower().Contains(searchTerm))
                                        || x.Code.ToLower().Contains(searchTerm));
            }

            if (queryModel.ListId != null && queryModel.ListId.Any())
            {
                query = query.Where(x => queryModel.ListId.Contains(x.Id));
            }

            return query;
        }

        /// <summary>
        /// Only non-blank values overwrite, so a patch cannot clear a field.
        /// </summary>
        private ProductConfigEntity PatchMapping(ProductConfigPatchModel item, ProductConfigEntity entity)
        {
            if (!string.IsNullOrWhiteSpace(item.Code)) entity.Code = item.Code;
            if (!string.IsNullOrWhiteSpace(item.Name)) entity.Name = item.Name;
            if (!string.IsNullOrWhiteSpace(item.Description)) entity.Description = item.Description;
            // Returns the same instance it was given, and PatchUpdateAsync relies on this in-place
            // change to a tracked entity.
            return entity;
        }

        public async Task<ProductConfigEntity> SaveAsync(Guid applicationId, ProductConfigEntity record, Guid actorId)
        {
            return (await SaveAsync(applicationId, new List<ProductConfigEntity> { record }, actorId)).FirstOrDefault();
        }

        /// <summary>
        /// Upserts with one shared timestamp and one SaveChangesAsync: a record whose Id already
        /// exists in this application is updated, and any other record is inserted. For example,
        /// stored record A and a record with Guid.Empty give an update of A that keeps its creation
        /// fields, and an insert under a new Guid with fresh creation stamps.
        /// </summary>
        public async Task<IEnumerable<ProductConfigEntity>> SaveAsync(Guid applicationId, IEnumerable<ProductConfigEntity> records, Guid actorId)
        {
            var now = _dateTimeConverter.ConvertNowToUtc();
            var recordsList = records.ToList();
            var ids = recordsList.Where(x => x.Id != Guid.Empty).Select(x => x.Id).ToHashSet();
            // ListAllAsync reads untracked, so the stored copies never clash with the incoming
            // instances that Update attaches under the same keys; the dictionary only supplies
            // their creation audit fields.
            var existing = (await ListAllAsync(applicationId, new ProductConfigQueryModel { ListId = ids })).ToDictionary(x => x.Id);

            foreach (var item in recordsList)
            {
                item.ApplicationId = applicationId;
                item.LastModifiedOnDate = now;
                item.LastModifiedByUserId = actorId;
                if (existing.TryGetValue(item.Id, out var stored))
                {
                    // An update keeps the creation audit fields of the stored row.
                    item.CreatedOnDate = stored.CreatedOnDate;
                    item.CreatedByUserId = stored.CreatedByUserId;
                    _dbContext.ProductConfigs.Update(item);
                }
                else
                {
                    // A caller-supplied Id that is not found in this application is kept and
                    // inserted as given.
                    if (item.Id == Guid.Empty) item.Id = Guid.NewGuid();
                    item.CreatedOnDate = now;
                    item.CreatedByUserId = actorId;
                    _dbContext.ProductConfigs.Add(item);
                }
            }

            await _dbContext.SaveChangesAsync();
            // Detaching the saved instances lets a later save or patch on this context attach rows
            // with the same keys without a tracking conflict.
            _dbContext.ChangeTracker.Clear();
            return recordsList;
        }

        public async Task<ProductConfigEntity> PatchUpdateAsync(Guid applicationId, ProductConfigPatchModel record, Guid actorId)
        {
            // Returns null when the Id is unset or not in this application.
            return (await PatchUpdateAsync(applicationId, new List<ProductConfigPatchModel> { record }, actorId)).FirstOrDefault();
        }

        /// <summary>
        /// Ids not found in this application are left out of the result.
        /// </summary>
        public async Task<IEnumerable<ProductConfigEntity>> PatchUpdateAsync(Guid applicationId, IEnumerable<ProductConfigPatchModel> records, Guid actorId)
        {
            var now = _dateTimeConverter.ConvertNowToUtc();
            var recordsList = records.ToList();
            var ids = recordsList.Where(r => r.Id.HasValue).Select(r => r.Id!.Value).ToList();
            // Loaded with tracking, unlike ListAllAsync, so SaveChangesAsync picks up
            // PatchMapping's in-place edits without a call to Update.
            var existing = await _dbContext.ProductConfigs
                .Where(e => e.ApplicationId == applicationId && ids.Contains(e.Id))
                .ToDictionaryAsync(e => e.Id);

            var result = new List<ProductConfigEntity>();
            foreach (var item in recordsList)
            {
                if (!item.Id.HasValue || !existing.TryGetValue(item.Id.Value, out var entity)) continue;
                PatchMapping(item, entity);
                entity.LastModifiedOnDate = now;
                entity.LastModifiedByUserId = actorId;
                result.Add(entity);
            }

            await _dbContext.SaveChangesAsync();
            _dbContext.ChangeTracker.Clear();
            return result;
        }

        public async Task<IEnumerable<ProductConfigEntity>> ListAllAsync(Guid applicationId, ProductConfigQueryModel queryModel)
        {
            return await BuildQuery(applicationId, queryModel).ToListAsync();
        }

        public async Task<Pagination<ProductConfigEntity>> GetPageAsync(Guid applicationId, ProductConfigQueryModel queryModel)
        {
            // The ??= writes the fallbacks back into the caller's query model, so where it held
            // nulls it now shows page 1 and size 20; the fallback for a blank Sort is not written
            // back.
            queryModel.PageSize ??= 20;
            queryModel.CurrentPage ??= 1;
            var sort = string.IsNullOrWhiteSpace(queryModel.Sort) ? "-LastModifiedOnDate" : queryModel.Sort;
            return await BuildQuery(applicationId, queryModel).GetPagedAsync(queryModel.CurrentPage.Value, queryModel.PageSize.Value, sort);
        }

        public async Task<ProductConfigEntity> FindAsync(Guid applicationId, Guid id)
        {
            // Returns null when no row has this id in this application, and the row comes back
            // untracked.
            return await _dbContext.ProductConfigs.AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == id && x.ApplicationId == applicationId);
        }

        public async Task<ProductConfigEntity> DeleteAsync(Guid applicationId, Guid id)
        {
            var result = (await DeleteAsync(applicationId, new List<Guid> { id })).FirstOrDefault();
            // A missing id throws ArgumentException with the message "NotFound" instead of
            // returning null.
            if (result == null) throw new ArgumentException("NotFound");
            return result;
        }

        public async Task<IEnumerable<ProductConfigEntity>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            // Only ids found in this application are removed and returned; unknown ids are
            // skipped, and an empty list removes nothing.
            var exists = await _dbContext.ProductConfigs
                .Where(x => x.ApplicationId == applicationId && ids.Contains(x.Id))
                .ToListAsync();

            _dbContext.ProductConfigs.RemoveRange(exists);
            await _dbContext.SaveChangesAsync();
            return exists;
        }
    }
}
