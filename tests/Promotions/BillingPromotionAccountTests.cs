/*
 * Runs two promotion accounts through save, paged search, update, patch and delete in one scope,
 * checking what each step leaves in the store. The two rows differ in name, promotion name and
 * unit, so each filter matches a known subset.
 */
using GALREVAN.ZalroLio.Business.BillingPromotionAccount;
using GALREVAN.ZalroLio.Models;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.ZalroLio.Business.Tests.Promotions
{
    [Collection(nameof(Fixture))]
    public class BillingPromotionAccountTests(Fixture fixture)
    {
        private readonly Guid _app = Guid.NewGuid();
        private readonly Guid _actor = Guid.NewGuid();

        [Fact]
        public async Task Save_page_find_patch_and_delete_promotion_accounts()
        {
            using var scope = fixture.Scope();
            var service = scope.ServiceProvider.GetRequiredService<IBillingPromotionAccountServices>();
            var saved = await service.SaveAsync(_app, new BillingPromotionAccountModel { Name = "TK 5113", PromotionName = "Tet sale", Unit = "VND" }, _actor);
            await service.SaveAsync(_app, new BillingPromotionAccountModel { Name = "TK 5118", PromotionName = "Summer", Unit = "USD" }, _actor);

            // "tet" finds "Tet sale" although the case differs, so the text search ignores case
            // and matches PromotionName.
            var page = await service.GetPageAsync(_app, new BillingPromotionAccountQueryModel { FullTextSearch = "tet" });
            Assert.Equal(saved.Id, Assert.Single(page.Content).Id);
            Assert.Equal("TK 5118", Assert.Single((await service.GetPageAsync(_app, new BillingPromotionAccountQueryModel { Unit = "USD" })).Content).Name);
            // List search terms combine as OR: "5113" matches the first row by name, "summer" the
            // second by promotion name, giving 2.
            Assert.Equal(2, (await service.GetPageAsync(_app, new BillingPromotionAccountQueryModel { ListTextSearch = new() { "5113", "summer" } })).TotalRecords);

            // An existing id updates the stored row.
            saved.Name = "TK 5113 KM";
            await service.SaveAsync(_app, saved, _actor);
            Assert.Equal("TK 5113 KM", (await service.FindAsync(_app, saved.Id)).Name);

            // The patch sets Unit and gives an empty Name; the result keeps the stored name, so an
            // empty string counts as not given.
            var patched = await service.PatchUpdateAsync(_app, new BillingPromotionAccountPatchModel { Id = saved.Id, Unit = "USD", Name = "" }, _actor);
            Assert.Equal(("TK 5113 KM", "USD"), (patched.Name, patched.Unit));
            var found = await service.FindAsync(_app, saved.Id);
            // PromotionName, absent from the patch, is left as saved.
            Assert.Equal(("TK 5113 KM", "Tet sale", "USD"), (found.Name, found.PromotionName, found.Unit));

            await service.DeleteAsync(_app, saved.Id);
            // After delete, FindAsync of the id throws ArgumentException rather than returning
            // null.
            await Assert.ThrowsAsync<ArgumentException>(() => service.FindAsync(_app, saved.Id));
        }
    }
}
