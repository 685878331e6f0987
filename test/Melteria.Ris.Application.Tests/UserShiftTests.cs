using AbpEx.GeneralLedger;
using Melteria.Ris.Enums;
using Melteria.Ris.UserShift;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Melteria.Ris;

public class UserShiftTests : IClassFixture<RisTestFixture>
{
    private readonly RisTestFixture _fixture;

    public UserShiftTests(RisTestFixture fixture)
    {
        _fixture = fixture;
    }

    private Task<T> CallAsync<T>(Func<UserShiftAppService, Task<T>> call) =>
        _fixture.WithUnitOfWorkAsync(sp => call(sp.GetRequiredService<UserShiftAppService>()));

    [Fact]
    public async Task A_shift_ends_with_a_counted_amount_its_variance_is_settled_and_the_list_exports()
    {
        Guid shiftId;
        using (PaidOrders.As(PaidOrders.Receptionist))
        {
            await PaidOrders.CreateAsync(_fixture, paid: 500);
            shiftId = Assert.Single((await CallAsync(s => s.GetListAsync(new UserShiftGetListDto()))).Value.Items).Id;

            var ended = await CallAsync(s => s.EndShiftAsync(shiftId, 450m));
            Assert.True(ended.IsSuccess, string.Join("; ", ended.Errors));
            Assert.Equal((ShiftStatusEnum.Closed, (decimal?)500m, (decimal?)-50m), (ended.Value.Status, ended.Value.TotalAmount, ended.Value.VarianceAmount));
            Assert.Equal(0m, (await CallAsync(s => s.GetUserBalanceAsync(Guid.Parse(PaidOrders.Receptionist)))).Value);
            Assert.True((await CallAsync(s => s.SettleShiftVarianceAsync(shiftId))).IsFailed);
        }

        using (PaidOrders.As("9b000000-0000-4000-8000-000000000099"))
        {
            Assert.True((await CallAsync(s => s.SettleShiftVarianceAsync(shiftId))).IsSuccess);
            Assert.Empty((await CallAsync(s => s.GetUnsettledVariancesAsync(new UserShiftGetListDto()))).Value.Items);
            var variance = (await PaidOrders.JournalsAsync(_fixture)).Where(j => j.EntryType == EntryTypeEnum.IntercompanyTransfer).ToList();
            Assert.Equal((50m, 50m), (variance.Sum(j => j.Debit), variance.Sum(j => j.Credit)));

            var export = await CallAsync(s => s.ExportAsync(new UserShiftGetListDto()));
            using var workbook = new NPOI.XSSF.UserModel.XSSFWorkbook(export.GetStream());
            Assert.Equal("Closed", workbook.GetSheetAt(0).GetRow(1).GetCell(2).StringCellValue);
        }
    }
}
