using Melteria.DistributedEventArgs;
using Melteria.Ris.OrderService;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static Melteria.Ris.RisScenario;

namespace Melteria.Ris;

public class StudyEventsTests : IClassFixture<RisTestFixture>
{
    private readonly RisTestFixture _fixture;

    public StudyEventsTests(RisTestFixture fixture)
    {
        _fixture = fixture;
    }

    private Task<WorkListDirDto> WorklistItemAsync() =>
        _fixture.WithUnitOfWorkAsync(async sp =>
            (await sp.GetRequiredService<IOrderServiceAppService>().GetWorkListListAsync(new WorkListGetListDto { MaxResultCount = 10 })).Value.Items.Single());

    [Fact]
    public async Task Status_assignment_and_suspension_from_the_imaging_side_change_the_worklist_item()
    {
        await _fixture.CreateOrderAsync(new DateTime(2026, 12, 14, 10, 15, 0), Omar, [CtLine(CtAbdomen)]);
        var item = await WorklistItemAsync();
        var radiologist = Guid.NewGuid();

        await _fixture.PublishAsync(new StudyStatusUpdatedDistributedEventEto
        {
            StudyUid = item.StudyUid, AccessionNumber = item.AccessionNumber, StudyStatus = StudyStatus.Reported, ReportFilePath = "reports/r1.pdf"
        });
        await _fixture.PublishAsync(new StudyAssignmentChangedDistributedEventEto
        {
            StudyUid = item.StudyUid, AccessionNumber = item.AccessionNumber, IsAssigned = true, FirstAssignedUserId = radiologist
        });
        await _fixture.PublishAsync(new StudySuspensionChangedDistributedEventEto
        {
            StudyUid = item.StudyUid, AccessionNumber = item.AccessionNumber, IsSuspended = true
        });

        var changed = await WorklistItemAsync();
        Assert.Equal(StudyStatus.Reported, changed.StudyStatus);
        Assert.Equal("reports/r1.pdf", changed.ReportFilePath);
        Assert.True(changed.IsAssigned);
        Assert.Equal(radiologist, changed.AssignedUserId);
        Assert.True(changed.IsSuspended);
    }
}
