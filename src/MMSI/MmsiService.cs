/*
 * A thin service over the MMSI repository that converts between request, entity and response
 * models with AutoMapperUtils. Each call goes straight to the repository, and the result is mapped
 * to MmsiModel. The single-item find, patch and save throw ArgumentException with the message
 * NotFound when the repository returns null. The bulk overloads turn the repository result into a
 * list with ToList before mapping it.
 */
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.Entities.ContractCategory;
using GALREVAN.ZalroLio.Entities.Model.ContractCategory;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.ZalroLio.Business.MMSI
{
    public class MmsiService : IMmsiService
    {
        private readonly IMmsiRepository _repository;

        public MmsiService(IMmsiRepository repository)
        {
            _repository = repository;
        }

        public async Task<MmsiModel> DeleteAsync(Guid applicationId, Guid id)
        {
            // There is no null check here, so a missing record is passed to the mapper as it is.
            return AutoMapperUtils.AutoMap<MmsiEntity, MmsiModel>(await _repository.DeleteAsync(applicationId, id));
        }

        public async Task<IEnumerable<MmsiModel>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            return AutoMapperUtils.AutoMap<MmsiEntity, MmsiModel>((await _repository.DeleteAsync(applicationId, ids)).ToList());
        }

        /// <summary>
        /// Looks up by id alone, without the application id that the other methods pass.
        /// </summary>
        public async Task<MmsiModel> FindAsync(Guid id)
        {
            var mMSI = await _repository.FindAsync(id);
            if (mMSI == null)
            {
                throw new ArgumentException("NotFound");
            }

            return AutoMapperUtils.AutoMap<MmsiEntity, MmsiModel>(mMSI);
        }

        public async Task<Pagination<MmsiModel>> GetPageAsync(Guid applicationId, MmsiQueryModel model)
        {
            return AutoMapperUtils.AutoMap<MmsiEntity, MmsiModel>(await _repository.GetPageAsync(applicationId, model));
        }

        public async Task<MmsiModel> PatchUpdateAsync(Guid applicationId, MmsiPatchModel model, Guid actorId)
        {
            var mMSI = await _repository.PatchUpdateAsync(applicationId, model, actorId);
            if (mMSI == null)
            {
                throw new ArgumentException("NotFound");
            }

            return AutoMapperUtils.AutoMap<MmsiEntity, MmsiModel>(mMSI);
        }

        public async Task<IEnumerable<MmsiModel>> PatchUpdateAsync(Guid applicationId, IEnumerable<MmsiPatchModel> models, Guid actorId)
        {
            return AutoMapperUtils.AutoMap<MmsiEntity, MmsiModel>((await _repository.PatchUpdateAsync(applicationId, models, actorId)).ToList());
        }

        public async Task<MmsiModel> SaveAsync(Guid applicationId, MmsiRequestModel model, Guid actorId)
        {
            // The request model is mapped to an entity before saving, so only the fields the
            // mapping fills reach the repository.
            var mMSIRequest = AutoMapperUtils.AutoMap<MmsiRequestModel, MmsiEntity>(model);
            var mMSI = await _repository.SaveAsync(applicationId, mMSIRequest, actorId);
            if (mMSI == null)
            {
                throw new ArgumentException("NotFound");
            }

            return AutoMapperUtils.AutoMap<MmsiEntity, MmsiModel>(mMSI);
        }

        public async Task<IEnumerable<MmsiModel>> SaveAsync(Guid applicationId, IEnumerable<MmsiRequestModel> models, Guid actorId)
        {
            // The bulk save maps the whole list in one call and does not check the result for
            // null, unlike the single save.
            var mMSIRequest = AutoMapperUtils.AutoMap<MmsiRequestModel, MmsiEntity>(models.ToList());
            return AutoMapperUtils.AutoMap<MmsiEntity, MmsiModel>((await _repository.SaveAsync(applicationId, mMSIRequest, actorId)).ToList());
        }
    }
}
