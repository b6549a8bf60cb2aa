/*
 * Writes three apply items straight into ZalroLioDbContext, one of them under a different
 * application id, and reads them back through the apply-item service. Every paging, search and
 * lookup assert depends on the service keeping to the given application id.
 */
using GALREVAN.ZalroLio.Business.BillingPromotionApplyItem;
using GALREVAN.ZalroLio.DB;
using GALREVAN.ZalroLio.Entities;
using GALREVAN.ZalroLio.Models;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.ZalroLio.Business.Tests.Promotions
{
    [Collection(nameof(Fixture))]
    public class BillingPromotionApplyItemTests(Fixture fixture)
    {
        private readonly Guid _app = Guid.NewGuid();

        [Fact]
        public async Task Page_and_find_apply_items()
        {
            using var scope = fixture.Scope();
            // The promotion procedures write apply items; the test writes them through the context.
            var db = scope.ServiceProvider.GetRequiredService<ZalroLioDbContext>();
            // a is the only DATA-4G row of this application; the third row shares its product and
            // customer code under a random application.
            var a = new BillingPromotionApplyItemEntity { Id = Guid.NewGuid(), ApplicationId = _app, ProductCode = "DATA-4G", CustomerCode = "KH01", SubscriptionCode = "TB-A" };
            db.AddRange(a,
                new BillingPromotionApplyItemEntity { Id = Guid.NewGuid(), ApplicationId = _app, ProductCode = "VOICE", CustomerCode = "KH02", SubscriptionCode = "TB-B" },
                new BillingPromotionApplyItemEntity { Id = Guid.NewGuid(), ApplicationId = Guid.NewGuid(), ProductCode = "DATA-4G", CustomerCode = "KH01", SubscriptionCode = "TB-C" });
            await db.SaveChangesAsync();

            var service = scope.ServiceProvider.GetRequiredService<IBillingPromotionApplyItemServices>();
            var page = await service.GetPageAsync(_app, new BillingPromotionApplyItemQueryModel());
            // The default query gives exactly this application's two rows, TB-B before TB-A, and
            // leaves out TB-C.
            Assert.Equal(new[] { "TB-B", "TB-A" }, page.Content.Select(x => x.SubscriptionCode));
            // "4g" matches DATA-4G, so the text search ignores case.
            Assert.Equal(a.Id, Assert.Single((await service.GetPageAsync(_app, new BillingPromotionApplyItemQueryModel { FullTextSearch = "4g" })).Content).Id);
            // "kh01" matches a by customer code and "voice" the second row by product code; the
            // other application's KH01 row is not counted.
            Assert.Equal(2, (await service.GetPageAsync(_app, new BillingPromotionApplyItemQueryModel { ListTextSearch = new() { "kh01", "voice" } })).TotalRecords);

            Assert.Equal("KH01", (await service.FindAsync(_app, a.Id)).CustomerCode);
            // A lookup under another application id throws even though the item id exists.
            await Assert.ThrowsAsync<ArgumentException>(() => service.FindAsync(Guid.NewGuid(), a.Id));
        }
    }
}
