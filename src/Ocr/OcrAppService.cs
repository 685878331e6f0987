using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;

namespace Melteria.Ris.Ocr;

[Authorize]
public class OcrAppService : ApplicationService, IOcrAppService
{
    private readonly IOcrEngine _ocrEngine;

    public OcrAppService(IOcrEngine ocrEngine)
    {
        _ocrEngine = ocrEngine;
    }

    public async Task<ResultDto<OcrPatientIdResultDto>> ExtractPatientIdAsync(IRemoteStreamContent file)
    {
        if (file == null)
        {
            return FluentResults.Result.Fail<OcrPatientIdResultDto>("No file was provided.").ToResultDto();
        }

        // The stream is disposed after extraction, so the engine must finish reading it before
        // returning.
        using var stream = file.GetStream();

        var engineResult = await _ocrEngine.ExtractAsync(stream, OcrProfile.PatientId);

        switch (engineResult.Status)
        {
            // Returns success with EngineConfigured false instead of a failure, so callers must
            // check that flag before reading fields.
            case OcrEngineStatus.NotConfigured:
                // Not an error — lets the host tell the UI to fall back to manual entry.
                return FluentResults.Result.Ok(new OcrPatientIdResultDto { EngineConfigured = false }).ToResultDto();
            // Ok falls through to field mapping; a missing engine error message gets a generic
            // text.
            case OcrEngineStatus.Failed:
                return FluentResults.Result.Fail<OcrPatientIdResultDto>(engineResult.Error ?? "OCR extraction failed.").ToResultDto();
        }

        // The split full name is only a fallback; explicit firstName and lastName fields from the
        // engine take precedence.
        var (splitFirst, splitLast) = SplitName(engineResult.Fields.GetValueOrDefault("name"));

        var dto = new OcrPatientIdResultDto
        {
            EngineConfigured = true,
            NationalId = engineResult.Fields.GetValueOrDefault("nationalId"),
            FirstName = engineResult.Fields.GetValueOrDefault("firstName") ?? splitFirst,
            LastName = engineResult.Fields.GetValueOrDefault("lastName") ?? splitLast
        };

        return FluentResults.Result.Ok(dto).ToResultDto();
    }

    // Splits a full name by whitespace. First token → first name, every remaining token
    // joined back into the last name (so a multi-word/compound surname is preserved).
    // A single token yields only a first name; an empty value yields nothing.
    private static (string FirstName, string LastName) SplitName(string fullName)
    {
        if (string.IsNullOrWhiteSpace(fullName))
        {
            return (null, null);
        }

        // Trimming first and dropping empty entries means "  Ann   Lee " yields ("Ann", "Lee").
        var tokens = fullName.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);

        return tokens.Length == 1
            ? (tokens[0], null)
            : (tokens[0], string.Join(' ', tokens.Skip(1)));
    }
}
