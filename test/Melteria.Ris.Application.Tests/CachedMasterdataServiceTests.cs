/*
 * Checks that the cached masterdata service keeps returning a modality from its cache after the
 * stored record changes, and rereads it only once a ModalityChangedDistributedEto for that
 * modality is published through the fixture. The fixture is shared by the class, so the renamed AE
 * title stays in the store afterwards.
 */
using Melteria.Masterdata.Modality;
using Melteria.Ris.Caching;
using Melteria.Stubs;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static Melteria.Ris.RisScenario;

namespace Melteria.Ris;

public class CachedMasterdataServiceTests : IClassFixture<RisTestFixture>
{
    private readonly RisTestFixture _fixture;

    public CachedMasterdataServiceTests(RisTestFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task Modality_is_served_from_the_cache_until_a_change_event_drops_it()
    {
        var cached = _fixture.Services.GetRequiredService<ICachedMasterdataService>();
        // The object changed below is the one held in the store's list, so an uncached read would
        // see the new AE title at once, as the third read shows.
        var stored = _fixture.Services.GetRequiredService<SeedStore>().List<ModalityDto>("modalities").Single(m => m.Id == CtScanner);

        var first = await cached.GetModalityAsync(CtScanner);
        // Masterdata renames the AE title; the cached entry keeps the old one.
        stored.AEtitle = "CT128-B";
        var second = await cached.GetModalityAsync(CtScanner);

        // Publishing the change event drops the cached entry, so the next read goes back to the
        // store and picks up the rename.
        await _fixture.PublishAsync(new ModalityChangedDistributedEto { ModalityId = CtScanner });
        var third = await cached.GetModalityAsync(CtScanner);

        Assert.Equal("CT128", first.AEtitle);
        Assert.Equal("CT", first.GroupName);
        // The second read equals the first even though the store already held CT128-B, which
        // proves it came from the cache.
        Assert.Equal("CT128", second.AEtitle);
        Assert.Equal("CT128-B", third.AEtitle);
    }
}
