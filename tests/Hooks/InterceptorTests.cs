/*
 * Calls the order-group and product-template interceptors directly from a fixture scope, with no
 * entity stored, and reads what they wrote to the fixture's logging service. The order-group hooks
 * are expected to log nothing for this actor. The product-template hooks are expected to write one
 * Insert or Update entry per save and one Delete entry per deleted template, each with object type
 * "Product" and the template's name in the description, with old and new values given as
 * serialized text.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Logging.Models.Enums;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Entities;
using GALREVAN.PIM.Business.ProductTemplates.Interceptors;
using GALREVAN.PIM.Entities;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.ZalroLio.Business.Tests.Hooks
{
    [Collection(nameof(Fixture))]
    public class InterceptorTests(Fixture fixture)
    {
        /// <summary>
        /// Fresh per-instance ids, used to pick this test's events out of the log shared by every
        /// test.
        /// </summary>
        private readonly Guid _app = Guid.NewGuid();
        private readonly RequestUser _actor = new() { UserId = Guid.NewGuid() };

        [Fact]
        public async Task Order_group_hooks_end_without_logging()
        {
            using var scope = fixture.Scope();
            await scope.ServiceProvider.GetRequiredService<IOrderGroupAfterSavedInterceptor>().Intercept(new BaseOrderEntity(), _actor);
            await scope.ServiceProvider.GetRequiredService<IOrderGroupAfterDeletedInterceptor>().Intercept(new BaseOrderEntity(), _actor);
            // Filtering by this instance's fresh user id leaves out the events of other tests.
            Assert.DoesNotContain(fixture.Logging.Events, e => e.UserId == _actor.UserId);
        }

        [Fact]
        public async Task Product_template_save_logs_insert_then_update()
        {
            using var scope = fixture.Scope();
            var created = new ProductTemplate { DefaultCode = "SIM-DATA", Name = "Data SIM" };
            var updated = new ProductTemplate { DefaultCode = "SIM-DATA", Name = "Data SIM 5G" };
            // The before-save hook runs with this application id too, and Assert.Collection below
            // allows exactly two entries, so it is expected to log nothing itself.
            await scope.ServiceProvider.GetRequiredService<IProductTemplateBeforeSavedInterceptor>().Intercept(_app, null, created, _actor);
            var afterSaved = scope.ServiceProvider.GetRequiredService<IProductTemplateAfterSavedInterceptor>();
            // A null previous template makes the call an insert; passing created as the previous
            // one makes the next call an update.
            await afterSaved.Intercept(_app, null, created, _actor);
            await afterSaved.Intercept(_app, created, updated, _actor);

            Assert.Collection(fixture.Logging.Events.Where(e => e.ApplicationId == _app),
                e =>
                {
                    // An insert has an empty OldValue and the template's default code as
                    // ObjectCode.
                    Assert.Equal((ActionEvent.Insert, "Product", "SIM-DATA", "Thêm mới [Data SIM]", ""), (e.ActionEvent, e.ObjectType, e.ObjectCode, e.Description, e.OldValue));
                    Assert.Contains("\"Data SIM\"", e.NewValue);
                },
                e =>
                {
                    Assert.Equal((ActionEvent.Update, "Product", "Cập nhật [Data SIM 5G]", _actor.UserId), (e.ActionEvent, e.ObjectType, e.Description, e.UserId));
                    Assert.Contains("\"Data SIM\"", e.OldValue);
                    Assert.Contains("\"Data SIM 5G\"", e.NewValue);
                });
        }

        [Fact]
        public async Task Product_template_delete_logs_one_entry_per_template()
        {
            using var scope = fixture.Scope();
            var deleted = new List<ProductTemplate> { new() { DefaultCode = "P1", Name = "Voice" }, new() { DefaultCode = "P2", Name = "Fax" } };
            await scope.ServiceProvider.GetRequiredService<IProductTemplateAfterDeletedInterceptor>().Intercept(_app, deleted, _actor);

            var events = fixture.Logging.Events.Where(e => e.ApplicationId == _app).ToList();
            // One entry per template, in list order, each described as "Xóa [name]".
            Assert.Equal(new[] { ("P1", "Xóa [Voice]"), ("P2", "Xóa [Fax]") }, events.Select(e => (e.ObjectCode, e.Description)));
            Assert.All(events, e => Assert.Equal((ActionEvent.Delete, "Product"), (e.ActionEvent, e.ObjectType)));
            // The whole deleted list goes in as the call's eighth argument, the log's new value.
            Assert.All(events, e => Assert.Contains("\"Fax\"", e.NewValue));
        }
    }
}
