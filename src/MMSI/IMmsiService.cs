/*
 * Declares the Mmsi operations at the model level. It mirrors IMmsiRepository but returns
 * MmsiModel, takes MmsiRequestModel for saves, and takes the same MmsiPatchModel the repository
 * uses for patches.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Entities.ContractCategory;
using GALREVAN.ZalroLio.Entities.Model.ContractCategory;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GALREVAN.ZalroLio.Business.MMSI
{
    public interface IMmsiService
    {
        Task<Pagination<MmsiModel>> GetPageAsync(Guid applicationId, MmsiQueryModel model);

        /// <summary>
        /// The lookup is by id alone, with no applicationId, as in the repository's FindAsync.
        /// </summary>
        Task<MmsiModel> FindAsync(Guid id);

        Task<MmsiModel> SaveAsync(Guid applicationId, MmsiRequestModel model, Guid actorId);

        Task<IEnumerable<MmsiModel>> SaveAsync(Guid applicationId, IEnumerable<MmsiRequestModel> models, Guid actorId);

        Task<MmsiModel> PatchUpdateAsync(Guid applicationId, MmsiPatchModel model, Guid actorId);

        Task<IEnumerable<MmsiModel>> PatchUpdateAsync(Guid applicationId, IEnumerable<MmsiPatchModel> models, Guid actorId);

        Task<MmsiModel> DeleteAsync(Guid applicationId, Guid id);

        Task<IEnumerable<MmsiModel>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids);
    }
}
