/*
 * Creates, filters, updates, deletes and validates dose units through IDoseUnitAppService. Every
 * call runs in its own unit of work, so each later call sees what earlier ones saved, and failures
 * come back as failed results rather than exceptions.
 */
using Melteria.Ris.DoseUnit;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Melteria.Ris;

public class DoseUnitAppServiceTests : IClassFixture<RisTestFixture>
{
    private readonly RisTestFixture _fixture;

    public DoseUnitAppServiceTests(RisTestFixture fixture)
    {
        _fixture = fixture;
    }

    /// <summary>
    /// A fresh unit of work and service instance per call, so each step commits before the next one
    /// reads.
    /// </summary>
    private Task<T> CallAsync<T>(Func<IDoseUnitAppService, Task<T>> call) =>
        _fixture.WithUnitOfWorkAsync(sp => call(sp.GetRequiredService<IDoseUnitAppService>()));

    [Fact]
    public async Task Dose_units_are_created_filtered_updated_and_deleted()
    {
        var created = await CallAsync(s => s.CreateAsync(new CreateUpdateDoseUnitDto { Name = "Millisievert", Symbol = "mSv", SortOrder = 1 }));
        // Gray is created inactive so the active list below can be checked to leave it out.
        await CallAsync(s => s.CreateAsync(new CreateUpdateDoseUnitDto { Name = "Gray", Symbol = "Gy", IsActive = false, SortOrder = 2 }));
        Assert.True(created.IsSuccess);

        var filtered = await CallAsync(s => s.GetListAsync(new DoseUnitGetListDto { FilterText = "Sv", MaxResultCount = 10 }));
        // "Sv" matches the symbol mSv but nothing in Gray, Gy or Millisievert, so exactly one item
        // comes back.
        Assert.Equal(new[] { "mSv" }, filtered.Value.Items.Select(x => x.Symbol));
        var active = await CallAsync(s => s.GetActiveListAsync());
        Assert.DoesNotContain(active.Value, x => x.Symbol == "Gy");

        // The update sets IsActive to false explicitly, and the returned value reflects it.
        var updated = await CallAsync(s => s.UpdateAsync(created.Value.Id, new CreateUpdateDoseUnitDto { Name = "Millisievert", Symbol = "mSv", IsActive = false }));
        Assert.False(updated.Value.IsActive);

        await CallAsync(s => s.DeleteAsync(created.Value.Id));
        // Reading a deleted id gives a failed result, not an exception.
        Assert.True((await CallAsync(s => s.GetAsync(created.Value.Id))).IsFailed);
    }

    [Fact]
    public async Task An_empty_name_is_refused()
    {
        // A name made only of whitespace counts as empty and is refused with a single error that
        // mentions the name.
        var result = await CallAsync(s => s.CreateAsync(new CreateUpdateDoseUnitDto { Name = " ", Symbol = "mSv" }));

        Assert.True(result.IsFailed);
        Assert.Contains("name", result.Errors.Single().Message);
    }
}
