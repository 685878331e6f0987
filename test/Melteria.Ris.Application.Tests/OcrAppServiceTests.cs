/*
 * Exercises IOcrAppService.ExtractPatientIdAsync under two configurations. With the default
 * fixture, the fake engine returns a fixed national ID for any image, and a null file yields a
 * failed result. NoOcrEngineFixture turns the fake engine off and leaves the base URL blank; the
 * call still succeeds but reports EngineConfigured false and no NationalId.
 */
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
    public async Task The_fake_engine_answers_a_card_and_a_missing_file_fails()
    {
        var read = await _fixture.WithUnitOfWorkAsync(sp => sp.GetRequiredService<IOcrAppService>()
            .ExtractPatientIdAsync(new RemoteStreamContent(new MemoryStream(Encoding.ASCII.GetBytes("card")), "card.png")));
        // A null upload comes back as a failed ResultDto rather than an exception.
        var missing = await _fixture.WithUnitOfWorkAsync(sp => sp.GetRequiredService<IOcrAppService>().ExtractPatientIdAsync(null));

        Assert.True(read.Value.EngineConfigured);
        Assert.Equal("30005150123456", read.Value.NationalId);
        Assert.True(missing.IsFailed);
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

        // An engine that is not configured is not an error: callers get success and must check
        // EngineConfigured.
        Assert.True(result.IsSuccess);
        Assert.False(result.Value.EngineConfigured);
        Assert.Null(result.Value.NationalId);
    }
}
