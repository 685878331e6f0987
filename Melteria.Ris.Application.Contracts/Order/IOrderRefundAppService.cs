using Volo.Abp.Application.Services;

namespace Melteria.Ris.Order;

public interface IOrderRefundAppService : IApplicationService
{
    /// <summary>The overpaid amount of the order; zero when nothing is overpaid.</summary>
    Task<decimal> GetRefundableAmountAsync(Guid orderId);

    Task RefundAsync(RefundOrderRequest request);
}
