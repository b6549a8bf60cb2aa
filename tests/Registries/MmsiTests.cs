/*
 * Exercises the ship registration service in three scopes: save and search, update and patch, then
 * delete. The final count shows what each step left behind: after the first registration is
 * deleted, the batch row and the one created by patch remain.
 */
using GALREVAN.ZalroLio.Business.MMSI;
using GALREVAN.ZalroLio.Entities.Model.ContractCategory;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.ZalroLio.Business.Tests.Registries
{
    [Collection(nameof(Fixture))]
    public class MmsiTests(Fixture fixture)
    {
        private readonly Guid _app = Guid.NewGuid();
        private readonly Guid _actor = Guid.NewGuid();

        [Fact]
        public async Task Save_page_find_patch_and_delete_ship_registrations()
        {
            var customer = Guid.NewGuid();
            MmsiModel saved;
            using (var scope = fixture.Scope())
            {
                var service = scope.ServiceProvider.GetRequiredService<IMmsiService>();
                // Both ShipMMSI values start with 574, which the full text search relies on;
                // "5741" matches only this one.
                saved = await service.SaveAsync(_app, new MmsiRequestModel { Code = "TAU-01", Name = "Hai Phong 01", ShipMMSI = "574123456", CustomerId = customer, ShipLength = 42.5m }, _actor);
                await service.SaveAsync(_app, new[] { new MmsiRequestModel { Code = "TAU-02", Name = "Da Nang 02", ShipMMSI = "574999000", CustomerCode = "KH9" } }, _actor);

                Assert.Equal(saved.Id, Assert.Single((await service.GetPageAsync(_app, new MmsiQueryModel { ShipMMSI = "5741" })).Content).Id);
                // "tau" alone would match both codes; CustomerId narrows the result to the first
                // registration.
                Assert.Single((await service.GetPageAsync(_app, new MmsiQueryModel { CustomerId = customer, Code = "tau" })).Content);
                // "nang" matches "Da Nang 02" regardless of case.
                Assert.Equal("TAU-02", Assert.Single((await service.GetPageAsync(_app, new MmsiQueryModel { Name = "nang" })).Content).Code);
                Assert.Equal(2, (await service.GetPageAsync(_app, new MmsiQueryModel { FullTextSearch = "574" })).TotalRecords);
                // List search reaches CustomerCode, ignoring case: "kh9" finds KH9.
                Assert.Equal("TAU-02", Assert.Single((await service.GetPageAsync(_app, new MmsiQueryModel { ListTextSearch = new() { "kh9" } })).Content).Code);
            }

            using (var scope = fixture.Scope())
            {
                var service = scope.ServiceProvider.GetRequiredService<IMmsiService>();
                saved.ShipSign = "XVAB";
                // The update request repeats Code, Name, ShipMMSI and the stored CreatedOnDate;
                // the assert then checks that ShipSign changed and ShipMMSI kept its value.
                await service.SaveAsync(_app, new MmsiRequestModel { Id = saved.Id, Code = saved.Code, Name = saved.Name, ShipMMSI = saved.ShipMMSI, ShipSign = "XVAB", CreatedOnDate = saved.CreatedOnDate }, _actor);
                var found = await service.FindAsync(saved.Id);
                Assert.Equal(("XVAB", "574123456"), (found.ShipSign, found.ShipMMSI));

                // A patch of an unknown id creates the registration from the patch's fields.
                var created = await service.PatchUpdateAsync(_app, new MmsiPatchModel { Code = "TAU-03", Name = "Vung Tau 03", ShipMMSI = "574000111" }, _actor);
                // A row created by patch takes its DisplayName from Name and has IsInternal set to
                // true.
                Assert.Equal(("Vung Tau 03", true), (created.DisplayName, created.IsInternal));
                // A patch that carries only the id still records the new user as the last
                // modifier.
                var touched = await service.PatchUpdateAsync(_app, new MmsiPatchModel { Id = saved.Id }, Guid.NewGuid());
                Assert.NotEqual(_actor, touched.LastModifiedByUserId);
            }

            using (var scope = fixture.Scope())
            {
                var service = scope.ServiceProvider.GetRequiredService<IMmsiService>();
                Assert.Equal(saved.Id, (await service.DeleteAsync(_app, saved.Id)).Id);
                await Assert.ThrowsAsync<ArgumentException>(() => service.FindAsync(saved.Id));
                await Assert.ThrowsAsync<ArgumentException>(() => service.DeleteAsync(_app, saved.Id));
                // Two rows remain: TAU-02 from the batch and TAU-03 created by the patch.
                Assert.Equal(2, (await service.GetPageAsync(_app, new MmsiQueryModel())).TotalRecords);
            }
        }
    }
}
