/*
 * Follows a shift from a paid order to its close. The shift that exists after the order is paid is
 * ended with a counted cash amount. A different user then settles the variance, which is posted to
 * the journal. The shift list is exported to an Excel workbook, including a list of more than a
 * thousand rows inserted straight through the repository.
 */
using AbpEx.GeneralLedger;
using Melteria.Ris.Enums;
using Melteria.Ris.UserShift;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Xunit;
using static Melteria.Ris.RisScenario;

namespace Melteria.Ris;

public class UserShiftTests : IClassFixture<RisTestFixture>
{
    private readonly RisTestFixture _fixture;

    public UserShiftTests(RisTestFixture fixture)
    {
        _fixture = fixture;
    }

    /// <summary>
    /// Without a userId the call runs as the fixture's default user.
    /// </summary>
    private Task<T> CallAsync<T>(Func<UserShiftAppService, Task<T>> call, Guid? userId = null) => _fixture.CallAsync(call, userId);

    [Fact]
    public async Task A_shift_ends_with_a_counted_amount_its_variance_is_settled_and_the_list_exports()
    {
        await _fixture.CreateOrderAsync(new DateTime(2026, 12, 15, 10, 0, 0), Omar, [CtLine(CtChest, 10, true)], paid: 500);
        var shiftId = Assert.Single((await CallAsync(s => s.GetListAsync(new UserShiftGetListDto()))).Value.Items).Id;

        var ended = await CallAsync(s => s.EndShiftAsync(shiftId, 450m));
        Assert.True(ended.IsSuccess, string.Join("; ", ended.Errors));
        // Counting 450 against 500 taken gives a variance of 450 - 500 = -50, and the shift
        // closes.
        Assert.Equal((ShiftStatusEnum.Closed, (decimal?)500m, (decimal?)-50m), (ended.Value.Status, ended.Value.TotalAmount, ended.Value.VarianceAmount));
        Assert.Equal(0m, (await CallAsync(s => s.GetUserBalanceAsync(Receptionist))).Value);
        // The user who ended the shift is expected to be refused when settling its variance.
        Assert.True((await CallAsync(s => s.SettleShiftVarianceAsync(shiftId))).IsFailed);

        // Another user settles the variance.
        var supervisor = Guid.Parse("9b000000-0000-4000-8000-000000000099");
        Assert.True((await CallAsync(s => s.SettleShiftVarianceAsync(shiftId), supervisor)).IsSuccess);
        Assert.Empty((await CallAsync(s => s.GetUnsettledVariancesAsync(new UserShiftGetListDto()), supervisor)).Value.Items);
        var variance = (await _fixture.JournalsAsync()).Where(j => j.EntryType == EntryTypeEnum.IntercompanyTransfer).ToList();
        // The 50 shortfall is expected to post as balanced intercompany entries: 50 debit and 50
        // credit.
        Assert.Equal((50m, 50m), (variance.Sum(j => j.Debit), variance.Sum(j => j.Credit)));

        var export = await CallAsync(s => s.ExportAsync(new UserShiftGetListDto { SkipCount = 2 }), supervisor);
        using var workbook = new NPOI.XSSF.UserModel.XSSFWorkbook(export.GetStream());
        // Despite SkipCount 2, the first data row after the header is expected to show Closed.
        Assert.Equal("Closed", workbook.GetSheetAt(0).GetRow(1).GetCell(2).StringCellValue);

        // A list longer than one page exports every row.
        var userId = Guid.NewGuid();
        await _fixture.WithUnitOfWorkAsync(async services =>
        {
            await services.GetRequiredService<IRepository<UserShiftEntity, Guid>>()
                .InsertManyAsync(Enumerable.Range(0, 1001).Select(i => new UserShiftEntity(Guid.NewGuid(), userId, new DateTime(2026, 1, 1).AddHours(i))));
            return userId;
        });

        var longExport = await CallAsync(s => s.ExportAsync(new UserShiftGetListDto { UserId = userId }));
        using var longWorkbook = new NPOI.XSSF.UserModel.XSSFWorkbook(longExport.GetStream());
        // LastRowNum is zero-based, so 1001 means a header row plus all 1001 inserted shifts.
        Assert.Equal(1001, longWorkbook.GetSheetAt(0).LastRowNum);
    }
}
