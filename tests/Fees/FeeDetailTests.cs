/*
 * Runs the fee-detail service through a fixture scope. Three rows are saved under a fresh
 * application id, then paged with list, type and active filters. One row is updated by another
 * user, looked up under a wrong application id and deleted; a row that isn't found gives null, not
 * an exception.
 */
using GALREVAN.Framework.Business;
using GALREVAN.ZalroLio.Business.FeeDetail;
using GALREVAN.ZalroLio.Entities.Fee;
using GALREVAN.ZalroLio.Entities.FeeDeatail;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.ZalroLio.Business.Tests.Fees
{
    [Collection(nameof(Fixture))]
    public class FeeDetailTests(Fixture fixture)
    {
        private readonly Guid _app = Guid.NewGuid();
        private readonly RequestUser _actor = new() { UserId = Guid.NewGuid() };

        [Fact]
        public async Task Save_page_find_and_delete_fee_details()
        {
            using var scope = fixture.Scope();
            var service = scope.ServiceProvider.GetRequiredService<IFeeDetailServices>();
            var listFeeId = Guid.NewGuid();
            var a = await service.SaveAsync(_app, new ListFeeDetail { ListFeeId = listFeeId, Type = "DATA", ProductName = "A", Fee = 10, IsActive = true }, _actor);
            await service.SaveAsync(_app, new ListFeeDetail { ListFeeId = listFeeId, Type = "VOICE", ProductName = "B", Fee = 20, IsActive = true }, _actor);
            await service.SaveAsync(_app, new ListFeeDetail { ListFeeId = Guid.NewGuid(), Type = "DATA", ProductName = "C", IsActive = false }, _actor);

            // Both filters must hold: row C is also DATA but belongs to another list, and row B is
            // VOICE.
            var page = await service.GetAllAsync(_app, new FeeDetailQueryModel { ListFeeId = listFeeId, Type = "DATA" });
            Assert.Equal("A", Assert.Single(page.Content).ProductName);
            // An empty query model counts only this instance's three rows, since the rows are
            // scoped by application id.
            Assert.Equal(3, (await service.GetAllAsync(_app, new FeeDetailQueryModel())).TotalRecords);
            // Only row C was saved with IsActive false.
            Assert.Single((await service.GetAllAsync(_app, new FeeDetailQueryModel { IsActive = false })).Content);

            // An existing id updates the stored row, keeping its creation audit fields.
            a.Fee = 15;
            // A null ListFeeName is expected to be read back as an empty string.
            a.ListFeeName = null;
            await service.SaveAsync(_app, a, new RequestUser { UserId = Guid.NewGuid() });
            var found = await service.FindAsync(_app, a.Id);
            Assert.Equal(15, found.Fee);
            Assert.Equal(string.Empty, found.ListFeeName);
            Assert.Equal(_actor.UserId, found.CreatedByUserId);
            // A known id asked for under another application id gives null.
            Assert.Null(await service.FindAsync(Guid.NewGuid(), a.Id));

            await service.DeleteAsync(_app, a.Id);
            Assert.Null(await service.FindAsync(_app, a.Id));
        }
    }
}
