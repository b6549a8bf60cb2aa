/*
 * Declares the storage contract for MmsiEntity records. Save, patch and delete each have a single
 * and a batch overload, and there is also a full listing, a paged query and a lookup by id. The
 * member shape matches IIMNRepository: FindAsync is the only member without an applicationId, and
 * saves and patches take an actorId.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.DB;
using GALREVAN.ZalroLio.Entities.ContractCategory;
using GALREVAN.ZalroLio.Entities.Model.ContractCategory;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GALREVAN.ZalroLio.Business.MMSI
{
    public interface IMmsiRepository
    {
        Task<MmsiEntity> SaveAsync(Guid applicationId, MmsiEntity record, Guid actorId);

        Task<IEnumerable<MmsiEntity>> SaveAsync(Guid applicationId, IEnumerable<MmsiEntity> records, Guid actorId);

        /// <summary>
        /// The patch takes an MmsiPatchModel rather than an entity and returns the resulting
        /// MmsiEntity.
        /// </summary>
        Task<MmsiEntity> PatchUpdateAsync(Guid applicationId, MmsiPatchModel record, Guid actorId);

        Task<IEnumerable<MmsiEntity>> PatchUpdateAsync(Guid applicationId, IEnumerable<MmsiPatchModel> records, Guid actorId);

        Task<IEnumerable<MmsiEntity>> ListAllAsync(Guid applicationId, MmsiQueryModel queryModel);

        Task<Pagination<MmsiEntity>> GetPageAsync(Guid applicationId, MmsiQueryModel queryModel);

        Task<MmsiEntity> FindAsync(Guid id);

        Task<MmsiEntity> DeleteAsync(Guid applicationId, Guid id);

        Task<IEnumerable<MmsiEntity>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids);
    }
}
