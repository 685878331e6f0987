using Melteria.Shared.Common;
using Volo.Abp.Application.Services;

namespace Melteria.Ris.Dashboard;

public interface IDashboardAggregateAppService : IApplicationService
{
    /// <summary>All dashboard figures of the week (Saturday to Saturday) holding the date.</summary>
    Task<ResultDto<RisDashboardDataDto>> GetDashboardDataAsync(DateTime date, List<Guid> branchIds);
}
