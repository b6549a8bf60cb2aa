/*
 * Runs before a fee-list entry is saved and does nothing: Intercept returns an already completed
 * task and leaves both entities untouched.
 */
using GALREVAN.Framework.Business;
using System;
using System.Threading.Tasks;
using GALREVAN.ZalroLio.Entities.Fee;

namespace GALREVAN.ZalroLio.Business.Interceptors.ListFee
{
    public class ListFeeBeforeSavedInterceptor : IListFeeBeforeSavedInterceptor
    {
        public int Order { get; set; } = 1;

        public Task Intercept(Guid applicationId, ListFeeEntity oldNodeEntity, ListFeeEntity updatedNodeEntity, RequestUser actor)
        {
            return Task.CompletedTask;
        }
    }
}
