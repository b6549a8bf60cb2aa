/*
 * Exercises the terminal registration service in three scopes: saving and searching, then updating
 * and patching, then deleting. Each later block reads what the earlier ones stored through a new
 * scope. FindAsync takes only the registration id, while the other calls also take the application
 * id.
 */
using GALREVAN.Framework.Entities.Enums;
using GALREVAN.ZalroLio.Business.IMN;
using GALREVAN.ZalroLio.Entities.Model.ContractCategory;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.ZalroLio.Business.Tests.Registries
{
    [Collection(nameof(Fixture))]
    public class IMNTests(Fixture fixture)
    {
        private readonly Guid _app = Guid.NewGuid();
        private readonly Guid _actor = Guid.NewGuid();

        [Fact]
        public async Task Save_page_find_patch_and_delete_terminal_registrations()
        {
            // customer links the first registration to a CustomerId that the first page query
            // filters by.
            var customer = Guid.NewGuid();
            IMNModel saved;
            using (var scope = fixture.Scope())
            {
                var service = scope.ServiceProvider.GetRequiredService<IIMNService>();
                saved = await service.SaveAsync(_app, new IMNRequestModel { Code = "IMN-01", Name = "Fleet One", CustomerId = customer, CustomerCode = "KH01", CustomerName = "Vinaship", StartDate = new DateTime(2025, 1, 1) }, _actor);
                await service.SaveAsync(_app, new[] { new IMNRequestModel { Code = "IMN-02", Name = "C Mini", CustomerCode = "KH02", CustomerName = "Biendong", DisplayName = "Cmini 02" } }, _actor);

                Assert.Equal(saved.Id, Assert.Single((await service.GetPageAsync(_app, new IMNQueryModel { CustomerId = customer })).Content).Id);
                // Both filters match partial text and ignore case; "imn" alone would match both
                // rows, so CustomerCode "kh02" narrows it to IMN-02.
                Assert.Equal("IMN-02", Assert.Single((await service.GetPageAsync(_app, new IMNQueryModel { CustomerCode = "kh02", Code = "imn" })).Content).Code);
                Assert.Single((await service.GetPageAsync(_app, new IMNQueryModel { Name = "fleet" })).Content);
                // The full text search reaches CustomerName, Vinaship.
                Assert.Single((await service.GetPageAsync(_app, new IMNQueryModel { FullTextSearch = "vinaship" })).Content);
                // "cmini" is not part of "C Mini", so this match comes from DisplayName "Cmini
                // 02".
                Assert.Equal("IMN-02", Assert.Single((await service.GetPageAsync(_app, new IMNQueryModel { ListTextSearch = new() { "cmini" } })).Content).Code);
            }

            using (var scope = fixture.Scope())
            {
                var service = scope.ServiceProvider.GetRequiredService<IIMNService>();
                // An update that doesn't carry the creation date keeps the stored one.
                await service.SaveAsync(_app, new IMNRequestModel { Id = saved.Id, Code = saved.Code, Name = "Fleet One Plus", CustomerId = customer }, _actor);
                var updated = await service.FindAsync(saved.Id);
                Assert.Equal(("Fleet One Plus", saved.CreatedOnDate), (updated.Name, updated.CreatedOnDate));

                // A patch of an unknown id creates the registration, shown in lists by default.
                var created = await service.PatchUpdateAsync(_app, new IMNPatchModel { Code = "IMN-03", Name = "Fleet 77" }, _actor);
                // The row created by the patch gets StatusObj DisplayInList and is found again by
                // its new id.
                Assert.Equal((StatusEnum.DisplayInList, "IMN-03"), (created.StatusObj, (await service.FindAsync(created.Id)).Code));
                // A patch of a stored registration changes the fields it sets and keeps the others.
                var touched = await service.PatchUpdateAsync(_app, new IMNPatchModel { Id = saved.Id, Name = "Fleet Two" }, Guid.NewGuid());
                Assert.NotEqual(_actor, touched.LastModifiedByUserId);
                var patched = await service.FindAsync(saved.Id);
                // Code was not in the patch and keeps IMN-01.
                Assert.Equal(("Fleet Two", "IMN-01"), (patched.Name, patched.Code));
            }

            using (var scope = fixture.Scope())
            {
                var service = scope.ServiceProvider.GetRequiredService<IIMNService>();
                Assert.Equal(saved.Id, (await service.DeleteAsync(_app, saved.Id)).Id);
                await Assert.ThrowsAsync<ArgumentException>(() => service.FindAsync(saved.Id));
                // A batch delete that holds an already deleted id throws ArgumentException.
                await Assert.ThrowsAsync<ArgumentException>(() => service.DeleteAsync(_app, new[] { saved.Id }));
            }
        }
    }
}
