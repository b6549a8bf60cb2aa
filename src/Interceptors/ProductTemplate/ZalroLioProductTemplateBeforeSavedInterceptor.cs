/*
 * Runs before a product template is saved. Intercept returns a completed task without touching
 * either template or calling the logging service.
 */
using GALREVAN.Framework.Business.Interceptors;
using GALREVAN.PIM.Business.ProductTemplates.Interceptors;
using GALREVAN.PIM.Entities;
using System;
using System.Threading.Tasks;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Logging;
using GALREVAN.Framework.Logging.Models.Enums;

namespace GALREVAN.ZalroLio.Business.Interceptors.ProductTemplate
{
    public class ZalroLioProductTemplateBeforeSavedInterceptor : IProductTemplateBeforeSavedInterceptor
    {
        private readonly ILoggingService _loggingService;

        /// <summary>
        /// Order is left at the int default of 0, while the fee-list interceptors set it to 1.
        /// </summary>
        public int Order { get; set; }

        public ZalroLioProductTemplateBeforeSavedInterceptor(ILoggingService loggingService)
        {
            _loggingService = loggingService;
        }

        public Task Intercept(Guid applicationId, GALREVAN.PIM.Entities.ProductTemplate oldNodeEntity, GALREVAN.PIM.Entities.ProductTemplate updatedNodeEntity, RequestUser actor)
        {
            return Task.CompletedTask;
        }
    }
}
