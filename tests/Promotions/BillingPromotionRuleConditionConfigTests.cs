/*
 * Runs a rule condition config through save, text and list search, update, patch and delete, with
 * a second row that each search must either exclude or find.
 */
using GALREVAN.ZalroLio.Business.BillingPromotionRuleConditionConfig;
using GALREVAN.ZalroLio.Models;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.ZalroLio.Business.Tests.Promotions
{
    [Collection(nameof(Fixture))]
    public class BillingPromotionRuleConditionConfigTests(Fixture fixture)
    {
        private readonly Guid _app = Guid.NewGuid();
        private readonly Guid _actor = Guid.NewGuid();

        [Fact]
        public async Task Save_page_find_patch_and_delete_rule_condition_configs()
        {
            using var scope = fixture.Scope();
            var service = scope.ServiceProvider.GetRequiredService<IBillingPromotionRuleConditionConfigServices>();
            var saved = await service.SaveAsync(_app, new BillingPromotionRuleConditionConfigModel { Name = "Min revenue", Description = "Monthly revenue over a threshold" }, _actor);
            await service.SaveAsync(_app, new BillingPromotionRuleConditionConfigModel { Name = "New subscriber", Description = "First month" }, _actor);

            // "threshold" appears only in the first row's Description, so the full text search
            // reaches descriptions.
            var page = await service.GetPageAsync(_app, new BillingPromotionRuleConditionConfigQueryModel { FullTextSearch = "threshold" });
            Assert.Equal(saved.Id, Assert.Single(page.Content).Id);
            // "first" finds the second row through its description, First month.
            Assert.Equal("New subscriber", Assert.Single((await service.GetPageAsync(_app, new BillingPromotionRuleConditionConfigQueryModel { ListTextSearch = new() { "first" } })).Content).Name);

            saved.Name = "Minimum revenue";
            await service.SaveAsync(_app, saved, _actor);
            Assert.Equal("Minimum revenue", (await service.FindAsync(_app, saved.Id)).Name);

            // Name is absent from the patch and keeps its updated value; only Description changes.
            var patched = await service.PatchUpdateAsync(_app, new BillingPromotionRuleConditionConfigPatchModel { Id = saved.Id, Description = "Revenue over 10M" }, _actor);
            Assert.Equal(("Minimum revenue", "Revenue over 10M"), (patched.Name, patched.Description));
            Assert.Equal("Revenue over 10M", (await service.FindAsync(_app, saved.Id)).Description);

            await service.DeleteAsync(_app, saved.Id);
            await Assert.ThrowsAsync<ArgumentException>(() => service.FindAsync(_app, saved.Id));
            // Deleting an id that is already gone throws as well, rather than doing nothing.
            await Assert.ThrowsAsync<ArgumentException>(() => service.DeleteAsync(_app, saved.Id));
        }
    }
}
