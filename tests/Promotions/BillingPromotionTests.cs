/*
 * Covers the promotion service's single and batch save, paging, update, patch, both lookups and
 * the three delete variants in one scope. The counts near the end follow from the four rows saved
 * at the start: one alone and three in a batch.
 */
using GALREVAN.Framework.Business;
using GALREVAN.ZalroLio.Business.Promotion;
using GALREVAN.ZalroLio.Models;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.ZalroLio.Business.Tests.Promotions
{
    [Collection(nameof(Fixture))]
    public class BillingPromotionTests(Fixture fixture)
    {
        private readonly Guid _app = Guid.NewGuid();
        /// <summary>
        /// _actor is a RequestUser because SaveAsync takes one; PatchUpdateAsync takes just its
        /// UserId.
        /// </summary>
        private readonly RequestUser _actor = new() { UserId = Guid.NewGuid() };

        [Fact]
        public async Task Save_page_find_patch_and_delete_promotions()
        {
            using var scope = fixture.Scope();
            var service = scope.ServiceProvider.GetRequiredService<IBillingPromotionServices>();
            var one = await service.SaveAsync(_app, new BillingPromotionModel { Code = "KM-TET", Name = "Tet sale" }, _actor);
            var several = (await service.SaveAsync(_app, new[]
            {
                new BillingPromotionModel { Code = "KM-HE", Name = "Summer" },
                new BillingPromotionModel { Code = "KM-THU", Name = "Autumn" },
                new BillingPromotionModel { Code = "KM-DONG", Name = "Winter" },
            }, _actor)).ToList();
            // Batch save gives every model a non-empty id.
            Assert.All(several, x => Assert.NotEqual(Guid.Empty, x.Id));

            var page = await service.GetPageAsync(_app, new BillingPromotionQueryModel { FullTextSearch = "tet" });
            Assert.Equal(one.Id, Assert.Single(page.Content).Id);
            // Four rows: the single one plus the three of the batch.
            Assert.Equal(4, (await service.GetPageAsync(_app, new BillingPromotionQueryModel())).TotalRecords);

            // An update keeps the creation audit fields of the stored row.
            one.Name = "Tet";
            // Saved by a different user; the later check that CreatedByUserId is still _actor's
            // shows that an update keeps the creator.
            await service.SaveAsync(_app, one, new RequestUser { UserId = Guid.NewGuid() });
            // A whitespace-only Name counts as not given: Code changes while the name stays "Tet".
            var patched = await service.PatchUpdateAsync(_app, new BillingPromotionPatchModel { Id = one.Id, Code = "KM-TET-2025", Name = " " }, _actor.UserId);
            Assert.Equal(("KM-TET-2025", "Tet"), (patched.Code, patched.Name));
            var found = await service.FindAsync(_app, one.Id);
            Assert.Equal(("KM-TET-2025", "Tet", _actor.UserId), (found.Code, found.Name, found.CreatedByUserId));
            Assert.Equal("KM-TET-2025", (await service.FindDetailAsync(_app, one.Id)).Code);
            // FindDetailAsync under another application id throws even though the promotion
            // exists.
            await Assert.ThrowsAsync<ArgumentException>(() => service.FindDetailAsync(Guid.NewGuid(), one.Id));
            // A patch of an unknown id throws instead of creating a row.
            await Assert.ThrowsAsync<ArgumentException>(() => service.PatchUpdateAsync(_app, new BillingPromotionPatchModel { Id = Guid.NewGuid(), Name = "x" }, _actor.UserId));

            Assert.Equal(one.Id, (await service.DeleteAsync(_app, one.Id)).Id);
            await Assert.ThrowsAsync<ArgumentException>(() => service.FindAsync(_app, one.Id));
            await Assert.ThrowsAsync<ArgumentException>(() => service.DeleteAsync(_app, one.Id));
            // A batch delete of one stored id and one unknown id returns only the stored one and
            // does not throw.
            Assert.Single(await service.DeleteAsync(_app, new[] { several[0].Id, Guid.NewGuid() }));
            // DeleteManyAsync removes the two remaining batch rows, which leaves the application
            // with none.
            Assert.Equal(2, (await service.DeleteManyAsync(_app, several.Select(x => x.Id), _actor)).Count());
            Assert.Equal(0, (await service.GetPageAsync(_app, new BillingPromotionQueryModel())).TotalRecords);
        }
    }
}
