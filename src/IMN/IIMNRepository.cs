/*
 * Declares the storage contract for IMNEntity records: save, patch and delete each have a single
 * and a batch overload, and there is also a full listing, a paged query and a lookup by id. Every
 * member except FindAsync takes an applicationId. The save and patch members also take the actorId
 * of whoever makes the change.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Logging;
using GALREVAN.ZalroLio.DB;
using GALREVAN.ZalroLio.Entities.ContractCategory;
using GALREVAN.ZalroLio.Entities.Model.ContractCategory;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace GALREVAN.ZalroLio.Business.IMN
{
    public interface IIMNRepository
    {
        Task<IMNEntity> SaveAsync(Guid applicationId, IMNEntity record, Guid actorId);

        Task<IEnumerable<IMNEntity>> SaveAsync(Guid applicationId, IEnumerable<IMNEntity> records, Guid actorId);

        Task<IMNEntity> PatchUpdateAsync(Guid applicationId, IMNPatchModel record, Guid actorId);

        Task<IEnumerable<IMNEntity>> PatchUpdateAsync(Guid applicationId, IEnumerable<IMNPatchModel> records, Guid actorId);

        Task<IEnumerable<IMNEntity>> ListAllAsync(Guid applicationId, IMNQueryModel queryModel);

        Task<Pagination<IMNEntity>> GetPageAsync(Guid applicationId, IMNQueryModel queryModel);

        /// <summary>
        /// FindAsync is the only member with no applicationId parameter, so the lookup is keyed by
        /// the record id alone.
        /// </summary>
        Task<IMNEntity> FindAsync(Guid id);

        Task<IMNEntity> DeleteAsync(Guid applicationId, Guid id);

        Task<IEnumerable<IMNEntity>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids);
    }
}
