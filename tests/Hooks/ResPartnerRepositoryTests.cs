/*
 * Seeds partner rows straight through the EF context, then reads them back through
 * IResPartnerRepository's paged and list queries. The checks cover filtering by application,
 * customer flag, province, codes and date range, sorting by name, paging, and leaving out deleted
 * rows.
 */
using GALREVAN.BaseContact.Business.ResPartners;
using GALREVAN.BaseService.DB;
using GALREVAN.BaseService.Entities;
using GALREVAN.ResContacts.Models;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.ZalroLio.Business.Tests.Hooks
{
    [Collection(nameof(Fixture))]
    public class ResPartnerRepositoryTests(Fixture fixture)
    {
        private readonly Guid _app = Guid.NewGuid();

        /// <summary>
        /// Defaults ApplicationId to this test's _app and sets Supplier to the opposite of
        /// Customer. Every partner is dated 1 March 2024, which the date filters below are measured
        /// against.
        /// </summary>
        private ResPartnerEntity Partner(string code, string name, string province, bool customer, Guid? app = null, bool deleted = false) => new()
        {
            Id = Guid.NewGuid(), ApplicationId = app ?? _app, Code = code, Name = name, Province = province,
            Customer = customer, Supplier = !customer, Active = true, IsDeleted = deleted, Date = new DateTime(2024, 3, 1)
        };

        [Fact]
        public async Task Pages_and_lists_partners_through_the_dapper_overrides()
        {
            using var scope = fixture.Scope();
            var context = scope.ServiceProvider.GetRequiredService<BaseServiceDbContext>();
            // Only C1, C2 (customers) and S1 (supplier) are live rows of _app. C3 is deleted and
            // C4 belongs to another application, so neither should ever come back.
            context.ResPartners.AddRange(
                Partner("C1", "Alpha", "HN", true), Partner("C2", "Beta", "HCM", true), Partner("S1", "Gamma", "HN", false),
                Partner("C3", "Deleted", "HN", true, deleted: true), Partner("C4", "Other app", "HN", true, app: Guid.NewGuid()));
            await context.SaveChangesAsync();
            var partners = scope.ServiceProvider.GetRequiredService<IResPartnerRepository>();

            // Alpha and Beta are the only matching customers. Sorted by name with one row per
            // page, page 2 holds Beta, so CurrentPage counts from 1. TotalRecords counts every
            // match, not just the page.
            var page = await partners.GetAllAsync(_app, new ResPartnerQueryModel { IsCustomer = true, ListProvince = new[] { "HN", "HCM" }, Sort = "name", PageSize = 1, CurrentPage = 2 });
            Assert.Equal((2, "Beta"), (page.TotalRecords, Assert.Single(page.Content).Name));

            // C3 and C4 are named among the codes yet stay out. With no customer flag set, both
            // the customer Alpha and the supplier Gamma match HN and the start date.
            var list = await partners.ListAllAsync(_app, new ResPartnerQueryModel { Codes = new[] { "C1", "S1", "C3", "C4" }, Province = "HN", FromDate = new DateTime(2024, 1, 1) });
            Assert.Equal(new[] { "Alpha", "Gamma" }, list.Select(x => x.Name).OrderBy(x => x));
            // ToDate 1 February 2024 falls before every partner's date.
            Assert.Empty(await partners.ListAllAsync(_app, new ResPartnerQueryModel { ToDate = new DateTime(2024, 2, 1) }));
        }
    }
}
