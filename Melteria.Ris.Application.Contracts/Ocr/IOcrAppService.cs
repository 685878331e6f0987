using Melteria.Shared.Common;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;

namespace Melteria.Ris.Ocr;

public interface IOcrAppService : IApplicationService
{
    Task<ResultDto<OcrPatientIdResultDto>> ExtractPatientIdAsync(IRemoteStreamContent file);
}

public class OcrPatientIdResultDto
{
    /// <summary>False when no OCR engine is configured; the caller falls back to manual entry.</summary>
    public bool EngineConfigured { get; set; }

    public string NationalId { get; set; }

    public string FirstName { get; set; }

    public string LastName { get; set; }
}
