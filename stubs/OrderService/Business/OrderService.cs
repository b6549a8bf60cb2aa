// Stand-in for the order module's service (GALREVAN.OrderService.Business.IOrderService): orders
// kept in the module's own store, OrderServiceDbContext.BaseOrders.
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.OrderService.DB;
using GALREVAN.OrderService.Entities;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.OrderService.Business
{
    /// <summary>
    /// The typed id by which the module names an application.
    /// </summary>
    public readonly record struct OrderId(Guid Value)
    {
        public static explicit operator OrderId(Guid value) => new(value);
    }

    public class BaseOrderQueryModel
    {
        public string CreatedChannel { get; set; }
        public DateTime? OrderDate { get; set; }
    }

    public class OrderPatchRequestModel
    {
        public Guid Id { get; set; }
        public string WorkflowState { get; set; }
        public List<MetadataValue> MetadataObjs { get; set; }
    }

    public interface IOrderService
    {
        Task<BaseOrderEntity> FindAsync(Guid id, OrderId applicationId);
        Task<Pagination<BaseOrderEntity>> GetAllAsync(Guid applicationId, BaseOrderQueryModel queryModel);
        Task<string> GetOrCreateOrderNumber(Guid applicationId, OrderGroup order);
        Task<BaseOrderEntity> PatchUpdateAsync(Guid applicationId, OrderPatchRequestModel model, RequestUser actor);
        Task SaveOrderDetailAsync(Guid applicationId, List<OrderGroup> orders, RequestUser actor);
    }

    public class OrderService : IOrderService
    {
        private readonly OrderServiceDbContext _dbContext;

        public OrderService(OrderServiceDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        public async Task<BaseOrderEntity> FindAsync(Guid id, OrderId applicationId)
        {
            return await _dbContext.BaseOrders.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id && x.ApplicationId == applicationId.Value);
        }

        public async Task<Pagination<BaseOrderEntity>> GetAllAsync(Guid applicationId, BaseOrderQueryModel queryModel)
        {
            var query = _dbContext.BaseOrders.AsNoTracking().Where(x => x.ApplicationId == applicationId);
            if (queryModel.CreatedChannel != null)
                query = query.Where(x => x.CreatedChannel == queryModel.CreatedChannel);
            if (queryModel.OrderDate.HasValue)
                query = query.Where(x => x.OrderDate == queryModel.OrderDate);
            var orders = await query.OrderBy(x => x.OrderNumber).ToListAsync();
            return new Pagination<BaseOrderEntity>(orders, orders.Count, 1, Math.Max(orders.Count, 1));
        }

        /// <summary>
        /// An order keeps its number; a new one gets the next number of the application.
        /// </summary>
        public async Task<string> GetOrCreateOrderNumber(Guid applicationId, OrderGroup order)
        {
            if (!string.IsNullOrEmpty(order.OrderNumber))
                return order.OrderNumber;
            var count = await _dbContext.BaseOrders.CountAsync(x => x.ApplicationId == applicationId);
            return $"DH{count + ++_issued:D6}";
        }

        private int _issued;

        public async Task<BaseOrderEntity> PatchUpdateAsync(Guid applicationId, OrderPatchRequestModel model, RequestUser actor)
        {
            var order = await _dbContext.BaseOrders.FirstOrDefaultAsync(x => x.Id == model.Id && x.ApplicationId == applicationId);
            if (order == null)
                return null;
            if (model.WorkflowState != null)
                order.WorkflowState = model.WorkflowState;
            if (model.MetadataObjs != null)
                order.MetadataObjs = model.MetadataObjs;
            await _dbContext.SaveChangesAsync();
            return order;
        }

        public async Task SaveOrderDetailAsync(Guid applicationId, List<OrderGroup> orders, RequestUser actor)
        {
            var ids = orders.Select(x => x.Id).ToList();
            var stored = await _dbContext.BaseOrders.Where(x => ids.Contains(x.Id)).Select(x => x.Id).ToListAsync();
            foreach (var order in orders)
            {
                order.ApplicationId = applicationId;
                if (stored.Contains(order.Id))
                    _dbContext.Update<BaseOrderEntity>(order);
                else
                    _dbContext.Add<BaseOrderEntity>(order);
            }
            await _dbContext.SaveChangesAsync();
            _dbContext.ChangeTracker.Clear();
        }
    }
}
