/*
 * Tests the billing report service end to end through one DI scope taken from the shared fixture.
 * Two records are saved, one on its own and one through the list overload. They are then found
 * again through page filters, updated by a full save and by a patch, and finally deleted. Each
 * test instance makes its own random application id, so its rows stay apart from those of other
 * tests that share the collection's store.
 */
using GALREVAN.ZalroLio.Business.BillingReport;
using GALREVAN.ZalroLio.Models;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.ZalroLio.Business.Tests.Reports
{
    [Collection(nameof(Fixture))]
    public class BillingReportTests(Fixture fixture)
    {
        private readonly Guid _app = Guid.NewGuid();
        private readonly Guid _actor = Guid.NewGuid();

        [Fact]
        public async Task Save_page_find_patch_and_delete_report_records()
        {
            using var scope = fixture.Scope();
            var service = scope.ServiceProvider.GetRequiredService<IBillingReportServices>();
            var march = await service.SaveAsync(_app, new BillingReportModel { Code = "BC-03", Name = "March bill", MaKH = "KH01", MaKT = "KT01", LoaiCuoc = 1, Thang = new DateTime(2025, 3, 1) }, _actor);
            await service.SaveAsync(_app, new[] { new BillingReportModel { Code = "BC-04", Name = "April bill", MaKH = "KH02", LoaiCuoc = 2, Thang = new DateTime(2025, 4, 1) } }, _actor);

            // The Month and Year filter works on Thang: only the record with Thang 2025-03-01
            // matches Month 3 and Year 2025.
            Assert.Equal(march.Id, Assert.Single((await service.GetPageAsync(_app, new BillingReportQueryModel { Month = 3, Year = 2025 })).Content).Id);
            Assert.Equal("BC-04", Assert.Single((await service.GetPageAsync(_app, new BillingReportQueryModel { LoaiCuoc = 2 })).Content).Code);
            // The search entry is lower case yet matches the stored MaKT "KT01", so this search
            // ignores case.
            Assert.Equal("BC-03", Assert.Single((await service.GetPageAsync(_app, new BillingReportQueryModel { ListTextSearch = new() { "kt01" } })).Content).Code);
            // Both records have "bill" in the name and "bc" in the code, so the count is 2 however
            // the two terms are combined.
            Assert.Equal(2, (await service.GetPageAsync(_app, new BillingReportQueryModel { FullTextSearch = "bill", Code = "bc" })).TotalRecords);

            march.Description = "sent";
            await service.SaveAsync(_app, march, _actor);
            Assert.Equal("sent", (await service.FindAsync(_app, march.Id)).Description);

            // The patch sends an empty Name, yet the result keeps "March bill", so an empty string
            // counts as not given. MaKH and Thang change, and LoaiCuoc keeps its 1.
            var patched = await service.PatchUpdateAsync(_app, new BillingReportPatchModel { Id = march.Id, MaKH = "KH09", Thang = new DateTime(2025, 5, 1), Name = "" }, _actor);
            Assert.Equal(("KH09", 5, "March bill", 1), (patched.MaKH, patched.Thang.Month, patched.Name, patched.LoaiCuoc));
            var found = await service.FindAsync(_app, march.Id);
            // Fields absent from the patch survive a fresh read: MaKT from the first save and
            // Description from the full update.
            Assert.Equal(("KH09", "KT01", "sent"), (found.MaKH, found.MaKT, found.Description));

            await service.DeleteAsync(_app, march.Id);
            // Once the record is deleted, both Find and a second Delete throw ArgumentException
            // rather than returning null.
            await Assert.ThrowsAsync<ArgumentException>(() => service.FindAsync(_app, march.Id));
            await Assert.ThrowsAsync<ArgumentException>(() => service.DeleteAsync(_app, march.Id));
        }
    }
}
