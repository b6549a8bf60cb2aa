/*
 * Exercises the product-config service: a single and a batch save, paging by code filter and
 * full-text search, a full update, a patch, the not-found errors and a delete. Unlike the
 * fee-detail service, an unknown id makes FindAsync and PatchUpdateAsync throw ArgumentException,
 * with the message "NotFound" from FindAsync. The acting user is passed as a bare Guid.
 */
using GALREVAN.ZalroLio.Business.ProductConfig;
using GALREVAN.ZalroLio.Models;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.ZalroLio.Business.Tests.Fees
{
    [Collection(nameof(Fixture))]
    public class ProductConfigTests(Fixture fixture)
    {
        private readonly Guid _app = Guid.NewGuid();
        private readonly Guid _actor = Guid.NewGuid();

        [Fact]
        public async Task Save_page_find_patch_and_delete_product_settings()
        {
            using var scope = fixture.Scope();
            var service = scope.ServiceProvider.GetRequiredService<IProductConfigServices>();
            var saved = await service.SaveAsync(_app, new ProductConfigModel { Code = "VT02", Name = "Viettel file", Description = "monthly" }, _actor);
            await service.SaveAsync(_app, new[] { new ProductConfigModel { Code = "KDDI", Name = "KDDI file" } }, _actor);

            // Code "vt" is expected to match "VT02" but not "KDDI", so the code filter is checked
            // to match part of a code regardless of case.
            var page = await service.GetPageAsync(_app, new ProductConfigQueryModel { Code = "vt" });
            Assert.Equal(saved.Id, Assert.Single(page.Content).Id);
            // "file" occurs in both names.
            Assert.Equal(2, (await service.GetPageAsync(_app, new ProductConfigQueryModel { FullTextSearch = "file" })).TotalRecords);

            saved.Name = "Viettel";
            // Saved by a different user; the later check expects CreatedByUserId to stay the first
            // saver.
            await service.SaveAsync(_app, saved, Guid.NewGuid());
            // A Name of one space is expected to leave the stored "Viettel" in place, while
            // Description is replaced.
            var patched = await service.PatchUpdateAsync(_app, new ProductConfigPatchModel { Id = saved.Id, Description = "weekly", Name = " " }, _actor);
            Assert.Equal("weekly", patched.Description);
            var found = await service.FindAsync(_app, saved.Id);
            Assert.Equal(("Viettel", "weekly", _actor), (found.Name, found.Description, found.CreatedByUserId));

            var error = await Assert.ThrowsAsync<ArgumentException>(() => service.FindAsync(_app, Guid.NewGuid()));
            Assert.Equal("NotFound", error.Message);
            // Patching an unknown id fails the same way as finding it.
            await Assert.ThrowsAsync<ArgumentException>(() => service.PatchUpdateAsync(_app, new ProductConfigPatchModel { Id = Guid.NewGuid() }, _actor));

            await service.DeleteAsync(_app, saved.Id);
            await Assert.ThrowsAsync<ArgumentException>(() => service.FindAsync(_app, saved.Id));
        }
    }
}
