/*
 * Drives the order worklist from the imaging side. The first test creates an order, publishes
 * study status, assignment and suspension events through the fixture, and then reloads the single
 * worklist item to check that all three changes were applied. The second test resolves each event
 * handler directly and expects it to throw when the study uid and accession number match no
 * worklist item. A delivery for an unknown study therefore fails rather than being ignored.
 */
using Melteria.DistributedEventArgs;
using Melteria.Ris.DistributedEventHandlers;
using Melteria.Ris.OrderService;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.EventBus.Distributed;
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

    /// <summary>
    /// Reads the worklist in its own unit of work. Single makes it fail unless exactly one item
    /// exists, and MaxResultCount 10 only bounds the query.
    /// </summary>
    private Task<WorkListDirDto> WorklistItemAsync() =>
        _fixture.WithUnitOfWorkAsync(async sp =>
            (await sp.GetRequiredService<IOrderServiceAppService>().GetWorkListListAsync(new WorkListGetListDto { MaxResultCount = 10 })).Value.Items.Single());

    [Fact]
    public async Task Status_assignment_and_suspension_from_the_imaging_side_change_the_worklist_item()
    {
        // The test relies on this order producing exactly one worklist item.
        await _fixture.CreateOrderAsync(new DateTime(2026, 12, 14, 10, 15, 0), Omar, [CtLine(CtAbdomen)]);
        var item = await WorklistItemAsync();
        var radiologist = Guid.NewGuid();

        // Each event names the study by both its uid and its accession number, taken from the item
        // just read.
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

    [Fact]
    public async Task Study_events_for_a_study_the_worklist_does_not_hold_fail_so_the_bus_can_retry()
    {
        // Calls the handler inside a unit of work instead of publishing, so the handler's
        // exception reaches the test. The cast selects the handler interface for event type T.
        Task HandleAsync<T>(Type handler, T eto) => _fixture.WithUnitOfWorkAsync(async sp =>
        {
            await ((IDistributedEventHandler<T>)sp.GetRequiredService(handler)).HandleEventAsync(eto);
            return true;
        });

        // StudyUid 9.9 and accession NONE are chosen to match no worklist item.
        await Assert.ThrowsAsync<UserFriendlyException>(() => HandleAsync(typeof(StudyStatusUpdatedEventHandler), new StudyStatusUpdatedDistributedEventEto { StudyUid = "9.9", AccessionNumber = "NONE", StudyStatus = StudyStatus.Reported }));
        await Assert.ThrowsAsync<UserFriendlyException>(() => HandleAsync(typeof(StudyAssignmentChangedEventHandler), new StudyAssignmentChangedDistributedEventEto { StudyUid = "9.9", AccessionNumber = "NONE", IsAssigned = true }));
        await Assert.ThrowsAsync<UserFriendlyException>(() => HandleAsync(typeof(StudySuspensionChangedEventHandler), new StudySuspensionChangedDistributedEventEto { StudyUid = "9.9", AccessionNumber = "NONE", IsSuspended = true }));
    }
}
