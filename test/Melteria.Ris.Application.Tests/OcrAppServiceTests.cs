using System.Text;
using Melteria.Ris.Ocr;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Content;
using Xunit;

namespace Melteria.Ris;

public class OcrAppServiceTests : IClassFixture<RisTestFixture>
{
    private readonly RisTestFixture _fixture;

    public OcrAppServiceTests(RisTestFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task Fake_engine_reads_the_national_id_and_splits_the_name()
    {
        var result = await _fixture.WithUnitOfWorkAsync(sp => sp.GetRequiredService<IOcrAppService>()
            .ExtractPatientIdAsync(new RemoteStreamContent(new MemoryStream(Encoding.ASCII.GetBytes("card")), "card.png")));

        Assert.True(result.IsSuccess);
        Assert.True(result.Value.EngineConfigured);
        Assert.Equal("30005150123456", result.Value.NationalId);
        Assert.Equal("محمد", result.Value.FirstName);
        Assert.Equal("أحمد علي", result.Value.LastName);
    }

    [Fact]
    public async Task Missing_file_fails()
    {
        var result = await _fixture.WithUnitOfWorkAsync(sp => sp.GetRequiredService<IOcrAppService>().ExtractPatientIdAsync(null));

        Assert.True(result.IsFailed);
    }
}

public class NoOcrEngineFixture : RisTestFixture
{
    protected override Dictionary<string, string> Overrides => new()
    {
        ["Ocr:UseFakeEngine"] = "false",
        ["Ocr:BaseUrl"] = ""
    };
}

public class OcrNotConfiguredTests : IClassFixture<NoOcrEngineFixture>
{
    private readonly NoOcrEngineFixture _fixture;

    public OcrNotConfiguredTests(NoOcrEngineFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task Without_an_engine_the_call_succeeds_with_engine_not_configured()
    {
        var result = await _fixture.WithUnitOfWorkAsync(sp => sp.GetRequiredService<IOcrAppService>()
            .ExtractPatientIdAsync(new RemoteStreamContent(new MemoryStream(Encoding.ASCII.GetBytes("card")), "card.png")));

        Assert.True(result.IsSuccess);
        Assert.False(result.Value.EngineConfigured);
        Assert.Null(result.Value.NationalId);
    }
}
