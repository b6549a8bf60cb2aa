// Stand-in for the contacts module (GALREVAN.BaseContact.Business.ResPartners): the partner
// repository over EF Core on BaseServiceDbContext, whose listings a derived repository may replace.
using GALREVAN.BaseService.DB;
using GALREVAN.BaseService.Entities;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.ResContacts.Models;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.BaseContact.Business.ResPartners
{
    public interface IResPartnerRepository
    {
        Task<Pagination<ResPartnerEntity>> GetAllAsync(Guid applicationId, ResPartnerQueryModel queryModel);
        Task<IEnumerable<ResPartnerEntity>> ListAllAsync(Guid applicationId, ResPartnerQueryModel queryModel);
    }

    public class ResPartnerEfRepository : IResPartnerRepository
    {
        private readonly BaseServiceDbContext _dbContext;

        public ResPartnerEfRepository(BaseServiceDbContext dbContext, ICacheService cacheService)
        {
            _dbContext = dbContext;
        }

        protected string ResPartnerEntityTableName => _dbContext.Model.FindEntityType(typeof(ResPartnerEntity)).GetTableName();

        /// <summary>
        /// The application's partners that are not deleted, one page (from 1, 20 by default) in the
        /// query's sort.
        /// </summary>
        public virtual Task<Pagination<ResPartnerEntity>> GetAllAsync(Guid applicationId, ResPartnerQueryModel queryModel)
        {
            return BuildQuery(applicationId).GetPagedAsync(queryModel.CurrentPage ?? 1, queryModel.PageSize ?? 20, queryModel.Sort);
        }

        public virtual async Task<IEnumerable<ResPartnerEntity>> ListAllAsync(Guid applicationId, ResPartnerQueryModel queryModel)
        {
            return await BuildQuery(applicationId).ListAllAsync(queryModel.CurrentPage ?? 1, queryModel.PageSize ?? 20, queryModel.Sort);
        }

        /// <summary>
        /// The application's partners with these ids, in no set order.
        /// </summary>
        public virtual async Task<IEnumerable<ResPartnerEntity>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            var idList = ids.ToList();
            return await _dbContext.ResPartners.AsNoTracking().Where(x => x.ApplicationId == applicationId && idList.Contains(x.Id)).ToListAsync();
        }

        private IQueryable<ResPartnerEntity> BuildQuery(Guid applicationId)
        {
            return _dbContext.ResPartners.AsNoTracking().Where(x => x.ApplicationId == applicationId && !x.IsDeleted);
        }
    }
}
