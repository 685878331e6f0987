using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Melteria.Ris.Ocr;

/// <summary>
/// Stand-in for the ID-card OCR engine, meant for use with
/// <c>Ocr:UseFakeEngine=true</c>. Returns fixed national-ID data so the
/// patient flow can be tested without a real OCR engine.
/// </summary>
public class OcrFakeEngine : IOcrEngine
{
    private const string FakeNationalId = "30005150123456";
    private const string FakeName = "محمد أحمد علي";        // Arabic three-part name

    private readonly ILogger<OcrFakeEngine> _logger;

    public OcrFakeEngine(ILogger<OcrFakeEngine> logger)
    {
        _logger = logger;
    }

    public Task<OcrEngineResult> ExtractAsync(Stream image, OcrProfile profile, CancellationToken cancellationToken = default)
    {
        // Logged as a warning on every call so an accidentally enabled fake engine shows up in the
        // logs.
        _logger.LogWarning("OcrFakeEngine is active (Ocr:UseFakeEngine=true); returning canned data for profile {Profile}.", profile);

        var result = new OcrEngineResult { Status = OcrEngineStatus.Ok };

        // Other profiles still return Ok with no fields, which callers see as nothing recognized.
        if (profile == OcrProfile.PatientId)
        {
            result.Fields["nationalId"] = FakeNationalId;
            // Only the combined name is set, so OcrAppService exercises its SplitName fallback
            // with this value.
            result.Fields["name"] = FakeName;
        }

        return Task.FromResult(result);
    }
}
