using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Melteria.Ris.Ocr;

/// <summary>
/// Registered when no OCR engine is configured; every extraction answers NotConfigured.
/// </summary>
public class OcrStubEngine : IOcrEngine
{
    public Task<OcrEngineResult> ExtractAsync(Stream image, OcrProfile profile, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(OcrEngineResult.NotConfigured());
    }
}
