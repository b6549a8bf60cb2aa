/*
 * Tests two customer services through scopes taken from the shared fixture. The profile test saves
 * three profiles under two customers, all marked default. It then checks the generated customer
 * codes, that each customer keeps one default, paging by default flag and by text, the
 * duplicate-code error, and single and bulk deletes. The extended-customer test saves partner
 * records and reads them back by code. It checks how missing fields are filled in, that an update
 * keeps the same row, and how an unknown code, another application, a blank code and a null entity
 * are answered.
 */
using GALREVAN.Framework.Business;
using GALREVAN.ZalroLio.Business.CustomerExtended;
using GALREVAN.ZalroLio.Business.CustomerProfile;
using GALREVAN.ZalroLio.Entities.CustomerProfileExtended;
using GALREVAN.ZalroLio.Entities.Model.CustomerProfile;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.ZalroLio.Business.Tests.Subscriptions
{
    [Collection(nameof(Fixture))]
    public class CustomerTests(Fixture fixture)
    {
        private readonly Guid _app = Guid.NewGuid();
        /// <summary>
        /// The services in this file take a RequestUser for the acting user, and its UserId is a
        /// fresh random Guid.
        /// </summary>
        private readonly RequestUser _actor = new() { UserId = Guid.NewGuid() };

        [Fact]
        public async Task Save_find_page_and_delete_customer_profiles()
        {
            using var scope = fixture.Scope();
            var service = scope.ServiceProvider.GetRequiredService<ICustomerProfileService>();
            var customer = Guid.NewGuid();
            // All three profiles ask to be default: the first two belong to the same customer and
            // the third to another.
            var first = await service.SaveAsync(_app, new CustomerProfileModel { Code = "p1", Name = "Head office", CustomerId = customer, Customer = "acme", IsDefault = true }, _actor);
            var second = await service.SaveAsync(_app, new CustomerProfileModel { Code = "p2", Name = "Branch", CustomerId = customer, Customer = "acme", IsDefault = true }, _actor);
            var other = await service.SaveAsync(_app, new CustomerProfileModel { Code = "p3", Name = "Other", CustomerId = Guid.NewGuid(), Customer = "zeta", IsDefault = true }, _actor);

            // New profiles get the customer's code, numbered after the first.
            Assert.Equal(("acme", "acme.1", "zeta"), (first.CustomerCode, second.CustomerCode, other.CustomerCode));
            // The new default clears the customer's earlier one only.
            Assert.False((await service.FindAsync(_app, first.Id)).IsDefault);
            // Sorted by Code, the defaults are p2 and then p3; p1 lost its flag when p2 was saved,
            // so it is left out.
            var defaults = await service.GetPageAsync(_app, new CustomerProfileQueryModel { IsDefault = true, Sort = "Code" });
            Assert.Equal(new[] { "p2", "p3" }, defaults.Content.Select(x => x.Code));

            // Saving the default again keeps it default and its code.
            var again = await service.FindAsync(_app, second.Id);
            again.Name = "Branch office";
            await service.SaveAsync(_app, again, _actor);
            var found = await service.FindAsync(_app, second.Id);
            Assert.Equal(("Branch office", true, "acme.1"), (found.Name, found.IsDefault, found.CustomerCode));
            // The entries of ListTextSearch match fragments: "ead" occurs only in "Head office",
            // not in "Branch office" or "Other".
            Assert.Equal(first.Id, Assert.Single((await service.GetPageAsync(_app, new CustomerProfileQueryModel { ListTextSearch = new() { "ead" } })).Content).Id);

            // "P1" differs from the stored "p1" only by case and is still rejected, so the code
            // check ignores case. The exception message is the bare key "CodeExists", not a
            // sentence.
            var error = await Assert.ThrowsAsync<ArgumentException>(() => service.SaveAsync(_app, new CustomerProfileModel { Code = "P1", CustomerId = customer }, _actor));
            Assert.Equal("CodeExists", error.Message);

            await service.DeleteAsync(_app, first.Id);
            // Finding a deleted profile returns null here, while deleting it again throws.
            Assert.Null(await service.FindAsync(_app, first.Id));
            await Assert.ThrowsAsync<ArgumentException>(() => service.DeleteAsync(_app, first.Id));
            // DeleteManyAsync returns the profiles it removed, here both remaining ones, after
            // which this application has no rows.
            Assert.Equal(2, (await service.DeleteManyAsync(_app, new[] { second.Id, other.Id }, _actor)).Count());
            Assert.Equal(0, (await service.GetPageAsync(_app, new CustomerProfileQueryModel())).TotalRecords);
        }

        [Fact]
        public async Task Save_and_get_customer_extended_by_code()
        {
            using var scope = fixture.Scope();
            var service = scope.ServiceProvider.GetRequiredService<ICustomerExtendedService>();
            // A code that holds the asked one doesn't answer for it.
            await service.SaveCustomerProfileExtended(_app, new CustomerProfileExtendedEntity { RespartnerCode = "KH0012", RespartnerName = "Other" }, _actor);
            await service.SaveCustomerProfileExtended(_app, new CustomerProfileExtendedEntity { RespartnerCode = "KH001", RespartnerName = "Acme", RespartnerAddress = "1 Harbour Rd", Email = "a@acme.test" }, _actor);

            // A new record takes its missing codes, name and address from the partner.
            var found = await service.GetCustomerByCode(_app, "kh001");
            // The lookup with "kh001" returns the record saved as "KH001", so the code match
            // ignores case. MaCu and MaKt were never set and come back equal to the partner code.
            Assert.Equal(("KH001", "KH001", "Acme", "1 Harbour Rd"), (found.MaCu, found.MaKt, found.TenKh, found.DiaChi));

            found.TenKh = "Acme Ltd";
            await service.SaveCustomerProfileExtended(_app, found, _actor);
            var updated = await service.GetCustomerByCode(_app, "KH001");
            // Saving the fetched record again keeps its Id, and Email from the first save stays in
            // place.
            Assert.Equal((found.Id, "Acme Ltd", "a@acme.test"), (updated.Id, updated.TenKh, updated.Email));

            Assert.Null(await service.GetCustomerByCode(_app, "KH999"));
            // Lookups are scoped by application: the same code under a fresh application id gives
            // null.
            Assert.Null(await service.GetCustomerByCode(Guid.NewGuid(), "KH001"));
            // A whitespace-only code throws rather than returning null, unlike an unknown code.
            await Assert.ThrowsAsync<ArgumentException>(() => service.GetCustomerByCode(_app, " "));
            await Assert.ThrowsAsync<ArgumentNullException>(() => service.SaveCustomerProfileExtended(_app, null, _actor));
        }
    }
}
