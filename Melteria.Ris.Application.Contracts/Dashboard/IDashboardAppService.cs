using Melteria.Shared.Common;
using Volo.Abp.Application.Services;

namespace Melteria.Ris.Dashboard;

public interface IDashboardAppService : IApplicationService
{
    /// <summary>Per branch: the summed room targets of the day and what remains unachieved by the day's orders.</summary>
    Task<ResultDto<List<TargetChartDto>>> GetTargetsListAsync(DateTime date, List<Guid> branchIds);

    /// <summary>Per modality of the group: the day's ordered services against the day's capacity.</summary>
    Task<ResultDto<List<UtilizationChartDto>>> GetUtilizationListAsync(DateTime date, Guid modalityGroupId);

    /// <summary>Per branch: ordered services per working hour against the branch's hourly capacity.</summary>
    Task<ResultDto<List<UtilizationHeatMapChartDto>>> GetUtilizationHeatMapListAsync(GetHeatMapList input);

    /// <summary>Per room: targets, achieved percentages, reservations and utilization of the day.</summary>
    Task<ResultDto<List<RoomTargetsDto>>> GetRoomTargetsListAsync(DateTime date, List<Guid> roomIds);

    /// <summary>Per room: the performer and procedure schedule windows of the date's weekday.</summary>
    Task<ResultDto<List<RoomScheduleWindowsDto>>> GetRoomScheduleWindowsAsync(DateTime date, List<Guid> roomIds);
}
