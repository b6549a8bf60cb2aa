/*
 * Exposes product configuration reads, saves, patches and deletes, each scoped to an application
 * id, by passing calls to the injected repository and mapping its entities to models with
 * AutoMapperUtils. Single-item find, save and patch turn a null repository result into an
 * ArgumentException with the message "NotFound". The batch variants call ToList on the
 * repository's sequence before mapping it.
 */
using System;
using System.Threading.Tasks;
using GALREVAN.ZalroLio.Models;
using GALREVAN.ZalroLio.DB.ProductConfig;
using System.Collections.Generic;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;
using System.Linq;

namespace GALREVAN.ZalroLio.Business.ProductConfig
{
	#region Services
	public sealed class ProductConfigServices : IProductConfigServices
	{
		/// <summary>
		/// The only dependency, set once in the constructor; every method passes its applicationId
		/// on to it.
		/// </summary>
		private readonly IProductConfigRepository _repository;
		public ProductConfigServices(IProductConfigRepository repository)
		{
			_repository = repository;
		}

		public async Task<Pagination<ProductConfigModel>> GetPageAsync(Guid applicationId, ProductConfigQueryModel model)
		{
			var entities = await _repository.GetPageAsync(applicationId, model);
			// The whole page returned by the repository is handed to the mapper, not each item
			// separately.
			return AutoMapperUtils.AutoMap<Entities.ProductConfigEntity, ProductConfigModel>(entities);
		}

		public async Task<ProductConfigModel> FindAsync(Guid applicationId, Guid id)
		{
			Entities.ProductConfigEntity entity = await _repository.FindAsync(applicationId, id);
			// A missing record surfaces to callers as an exception rather than a null model.
			if (entity == null)
				throw new ArgumentException("NotFound");

			return AutoMapperUtils.AutoMap<Entities.ProductConfigEntity, ProductConfigModel>(entity);
		}

        public async Task<ProductConfigModel> SaveAsync(Guid applicationId, ProductConfigModel model, Guid actorId)
        {
            // The model becomes an entity before saving, and the returned model is built from
            // dbEntity, so callers see what the repository gave back rather than their input.
            var entity = AutoMapperUtils.AutoMap<ProductConfigModel, Entities.ProductConfigEntity>(model);
            var dbEntity = await _repository.SaveAsync(applicationId, entity, actorId);
            if (dbEntity == null)
                throw new ArgumentException("NotFound");

            return AutoMapperUtils.AutoMap<Entities.ProductConfigEntity, ProductConfigModel>(dbEntity);
        }

        public async Task<IEnumerable<ProductConfigModel>> SaveAsync(Guid applicationId, IEnumerable<ProductConfigModel> models, Guid actorId)
        {
            // The input sequence is materialized once with ToList before it is mapped.
            var entities = AutoMapperUtils.AutoMap<ProductConfigModel, Entities.ProductConfigEntity>(models.ToList());
            return AutoMapperUtils.AutoMap<Entities.ProductConfigEntity, ProductConfigModel>((await _repository.SaveAsync(applicationId, entities, actorId)).ToList());
        }

        public async Task<ProductConfigModel> PatchUpdateAsync(Guid applicationId, ProductConfigPatchModel model, Guid actorId)
		{
			// The patch model goes to the repository unmapped; only the resulting entity is
			// converted.
			Entities.ProductConfigEntity entity = await _repository.PatchUpdateAsync(applicationId, model, actorId);
			if (entity == null)
				throw new ArgumentException("NotFound");

			return AutoMapperUtils.AutoMap<Entities.ProductConfigEntity, ProductConfigModel>(entity);
		}
		public async Task<IEnumerable<ProductConfigModel>> PatchUpdateAsync(Guid applicationId, IEnumerable<ProductConfigPatchModel> models, Guid actorId)
		{
			var entities = await _repository.PatchUpdateAsync(applicationId, models, actorId);
			return AutoMapperUtils.AutoMap<Entities.ProductConfigEntity, ProductConfigModel>(entities.ToList());
		}
		public async Task<ProductConfigModel> DeleteAsync(Guid applicationId, Guid id)
		{
			// There is no null check here, so whatever the repository returns is passed to the
			// mapper as is.
			Entities.ProductConfigEntity entity = await _repository.DeleteAsync(applicationId, id);
			return AutoMapperUtils.AutoMap<Entities.ProductConfigEntity, ProductConfigModel>(entity);
		}
		public async Task<IEnumerable<ProductConfigModel>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids)
		{
			var entities = await _repository.DeleteAsync(applicationId, ids);
			return AutoMapperUtils.AutoMap<Entities.ProductConfigEntity, ProductConfigModel>(entities.ToList());
		}
	}
	#endregion
}
