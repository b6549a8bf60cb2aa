/*
 * Exposes BillingPromotion operations scoped by an application id and maps between repository
 * entities and models with AutoMapperUtils in both directions. Reads, patches, batch saves and the
 * id-list DeleteAsync go straight to the repository with no extra steps. The single-item SaveAsync
 * first loads the stored state, runs the before-save interceptors, saves and then runs the
 * after-save interceptors. DeleteManyAsync deletes the whole id list first and only then runs the
 * after-delete interceptors for each removed entity. Every interceptor set runs in ascending
 * Order.
 */
namespace GALREVAN.ZalroLio.Business.BillingPromotion
{
    using GALREVAN.Framework.Business;
    using GALREVAN.Framework.Common;
    using GALREVAN.ZalroLio.Business.Interceptors.Promotion;
    using GALREVAN.ZalroLio.Business.Promotion;
    using GALREVAN.ZalroLio.Entities;
    using GALREVAN.ZalroLio.Models;
    /// <summary>Служба **BillingPromotion.Services**
    /// 
    /// 
    ///  ***Назначение:***
    /// Служба для управления сущностью BillingPromotion.
    /// 
    /// 
    /// </summary> 
    public sealed class BillingPromotionServices : IBillingPromotionServices
    {
        /// <summary>
        /// Repository that does all persistence; this service only adds mapping, the NotFound
        /// checks and interceptor calls around it.
        /// </summary>
        private readonly IBillingPromotionRepository _repository;
        /// <summary>
        /// Run by the single-item SaveAsync before the repository save, sorted by Order when they
        /// are used rather than when they are stored.
        /// </summary>
        private readonly IEnumerable<IBillingPromotionBeforeSavedInterceptor> _promotionBeforeSavedInterceptors;
        /// <summary>
        /// Run by the single-item SaveAsync after the repository save, receiving the prior state
        /// and the saved model.
        /// </summary>
        private readonly IEnumerable<IBillingPromotionAfterSavedInterceptor> _promotionAfterSavedInterceptors;
        /// <summary>
        /// Run only by DeleteManyAsync, once per deleted entity; DeleteAsync never calls them.
        /// </summary>
        private readonly IEnumerable<IBillingPromotionAfterDeletedInterceptor> _promotionAfterDeletedInterceptors;
        public BillingPromotionServices(IBillingPromotionRepository repository,
            IEnumerable<IBillingPromotionBeforeSavedInterceptor> promotionBeforeSavedInterceptors,
            IEnumerable<IBillingPromotionAfterSavedInterceptor> promotionAfterSavedInterceptors,
            IEnumerable<IBillingPromotionAfterDeletedInterceptor> promotionAfterDeletedInterceptors)
        {
            this._repository = repository;
            this._promotionBeforeSavedInterceptors = promotionBeforeSavedInterceptors;
            this._promotionAfterSavedInterceptors = promotionAfterSavedInterceptors;
            this._promotionAfterDeletedInterceptors = promotionAfterDeletedInterceptors;
        }
        public async Task ETLBillingTransaction(Guid applicationId, DateTime invoiceDate)
        {
            // Passes both arguments straight through with no mapping and no interceptors.
            await this._repository.ETLBillingTransaction(applicationId, invoiceDate);
        }
        /// <summary>
        /// Возвращает объект с детальной информацией по ключу.
        /// Если объекта нет, пробрасывает исключение ArgumentException.
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task<BillingPromotionModel> FindDetailAsync(
            Guid applicationId,
            Guid id)
        {
            // Differs from FindAsync only in which repository method is called.
            BillingPromotionEntity? res = await this._repository.FindDetailAsync(applicationId, id);
            if (res == null)
            {
                throw new ArgumentException("NotFound");
            }
            return AutoMapperUtils.AutoMap<BillingPromotionEntity, BillingPromotionModel>(res);
        }
        /// <summary>
        /// Возвращает дробленный список объектов.
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="model"></param>
        /// <returns></returns>
        public async Task<Pagination<BillingPromotionModel>> GetPageAsync(
            Guid applicationId,
            BillingPromotionQueryModel model)
        {
            // The query model passes to the repository unchanged, and only the resulting page is
            // mapped to models.
            Pagination<BillingPromotionEntity> res = await this._repository.GetPageAsync(applicationId, model);
            return AutoMapperUtils.AutoMap<BillingPromotionEntity, BillingPromotionModel>(res);
        }
        /// <summary>
        /// Возвращает объект с детальной информацией по ключу.
        /// Если объекта нет, пробрасывает исключение ArgumentException.
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task<BillingPromotionModel> FindAsync(
            Guid applicationId,
            Guid id)
        {
            // The same lookup is used by SaveAsync to load the existing state that interceptors
            // compare against.
            BillingPromotionEntity? res = await this._repository.FindAsync(applicationId, id);
            if (res == null)
            {
                throw new ArgumentException("NotFound");
            }
            return AutoMapperUtils.AutoMap<BillingPromotionEntity, BillingPromotionModel>(res);
        }
        /// <summary>
        /// Сохраняет объект и возвращает сохранённый объект.
        /// Если модели на вход не переданы обязательные значения,
        /// приходит исключение ArgumentException.
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="model"></param>
        /// <param name="actor"></param>
        /// <returns></returns>
        public async Task<BillingPromotionModel> SaveAsync(Guid applicationId, BillingPromotionModel model, RequestUser actor)
        {
            // Mapped before any interceptor runs, so this is the entity that is later handed to
            // the repository save.
            var request = AutoMapperUtils.AutoMap<BillingPromotionModel, BillingPromotionEntity>(model);
            // When the id is Guid.Empty this empty model is what interceptors receive as the old
            // state, marking a new record.
            var oldEntity = new BillingPromotionModel();
            // The id is read through the entity view of the model, and a non-empty id causes the
            // stored record to be loaded first.
            if (((BillingPromotionEntity)model).Id != Guid.Empty)
            {
                // Uses the same repository lookup as FindAsync, but here a missing record raises
                // no NotFound and the mapped result is passed on as the old state.
                oldEntity = AutoMapperUtils.AutoMap<BillingPromotionEntity, BillingPromotionModel>(await _repository.FindAsync(applicationId, ((BillingPromotionEntity)model).Id));
            }
            if (_promotionBeforeSavedInterceptors.Any())
            {
                // OrderBy is stable, so interceptors with equal Order run in the order the
                // sequence yields them; each one is awaited before the next starts, and an
                // exception stops the save before the repository is called.
                foreach (var interceptor in _promotionBeforeSavedInterceptors.OrderBy(x => x.Order))
                {
                    await interceptor.Intercept(applicationId, oldEntity, model, actor);
                }
            }
            // The repository receives only the actor's UserId, while the interceptors receive the
            // whole RequestUser.
            var savedModel = AutoMapperUtils.AutoMap<BillingPromotionEntity, BillingPromotionModel>(await this._repository.SaveAsync(applicationId, request, actor.UserId));
            if (_promotionAfterSavedInterceptors.Any())
            {
                foreach (var interceptor in _promotionAfterSavedInterceptors.OrderBy(x => x.Order))
                {
                    // After-save interceptors get the saved model rather than the input model, so
                    // values set by the repository are visible to them.
                    await interceptor.Intercept(applicationId, oldEntity, savedModel, actor);
                }
            }
            // Reached only after all after-save interceptors have run, and a null mapping result
            // then raises NotFound.
            if (savedModel == null)
            {
                throw new ArgumentException("NotFound");
            }
            return savedModel;
        }
        /// <summary>
        /// Сохраняет объекты и возвращает сохранённые объекты.
        /// Если модели на вход не переданы обязательные значения,
        /// приходит исключение ArgumentException.
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="models"></param>
        /// <returns></returns>
        public async Task<IEnumerable<BillingPromotionModel>> SaveAsync(
            Guid applicationId,
            IEnumerable<BillingPromotionModel> models,
            RequestUser actor)
        {
            // The batch save maps the whole list in one call and runs no interceptors; the
            // sequence is materialized with ToList before mapping.
            List<BillingPromotionEntity> requests = AutoMapperUtils.AutoMap<BillingPromotionModel, BillingPromotionEntity>(models.ToList());
            return AutoMapperUtils.AutoMap<BillingPromotionEntity, BillingPromotionModel>(
                (await this._repository.SaveAsync(applicationId, requests, actor.UserId)).ToList());
        }
        /// <summary>
        /// Обновляет объект и возвращает обновлённый объект.
        /// Если объекта нет, пробрасывает исключение ArgumentException.
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="model"></param>
        /// <returns></returns>
        public async Task<BillingPromotionModel> PatchUpdateAsync(Guid applicationId, BillingPromotionPatchModel model, Guid actorId)
        {
            // The patch model goes to the repository as is, and a null result, meaning no matching
            // record, becomes NotFound.
            BillingPromotionEntity? res = await this._repository.PatchUpdateAsync(applicationId, model, actorId);
            if (res == null)
            {
                throw new ArgumentException("NotFound");
            }
            return AutoMapperUtils.AutoMap<BillingPromotionEntity, BillingPromotionModel>(res);
        }
        /// <summary>
        /// Обновляет объекты и возвращает обновлённые объекты.
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="models"></param>
        /// <returns></returns>
        public async Task<IEnumerable<BillingPromotionModel>> PatchUpdateAsync(
            Guid applicationId,
            IEnumerable<BillingPromotionPatchModel> models,
            Guid actorId)
        {
            // The batch patch has no null check or interceptors, so the result holds whatever
            // entities the repository returns.
            List<BillingPromotionModel> res = AutoMapperUtils.AutoMap<BillingPromotionEntity, BillingPromotionModel>(
                (await this._repository.PatchUpdateAsync(applicationId, models, actorId)).ToList());
            return res;
        }
        /// <summary>
        /// Удаляет объект и возвращает удалённый объект.
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task<BillingPromotionModel> DeleteAsync(Guid applicationId, Guid id)
        {
            // No NotFound check here; the repository result is mapped as returned.
            var res = await this._repository.DeleteAsync(applicationId, id);
            return AutoMapperUtils.AutoMap<BillingPromotionEntity, BillingPromotionModel>(res);
        }
        /// <summary>
        /// Удаляет объекты и возвращает удалённые объекты.
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="ids"></param>
        /// <returns></returns>
        public async Task<IEnumerable<BillingPromotionModel>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            // Deletes without running any interceptors; use DeleteManyAsync when after-delete
            // interceptors must fire.
            return AutoMapperUtils.AutoMap<BillingPromotionEntity, BillingPromotionModel>((await this._repository.DeleteAsync(applicationId, ids)).ToList());
        }
        /// <summary>
        /// Удаляет объекты и возвращает удалённые объекты.
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="ids"></param>
        /// <returns></returns>
        public async Task<IEnumerable<BillingPromotionModel>> DeleteManyAsync(
            Guid applicationId,
            IEnumerable<Guid> ids,
            RequestUser actor)
        {
            // All ids are deleted in one repository call before any interceptor runs, so an
            // interceptor failure cannot stop that deletion.
            var deletedList = await this._repository.DeleteAsync(applicationId, ids);
            foreach (var res in deletedList)
            {
                // For two deleted entities and interceptors with Order 1 and 2, the calls go
                // entity A with 1, entity A with 2, entity B with 1, entity B with 2.
                foreach (var interceptor in _promotionAfterDeletedInterceptors.OrderBy(x => x.Order))
                {
                    // Each call maps the entity again, so every interceptor receives its own model
                    // instance.
                    await interceptor.Intercept(applicationId, AutoMapperUtils.AutoMap<BillingPromotionEntity, BillingPromotionModel>(res), actor);
                }
            }
            // Maps the same repository result used for the interceptor calls to build the returned
            // list.
            return AutoMapperUtils.AutoMap<BillingPromotionEntity, BillingPromotionModel>((deletedList).ToList());
        }
    }
}
