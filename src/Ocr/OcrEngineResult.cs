/*
 * Carries one OCR run's outcome: a status, named extracted fields, raw text and an error. The two
 * factories build the not-configured and failed cases with empty fields.
 */
using System.Collections.Generic;

namespace Melteria.Ris.Ocr;

public class OcrEngineResult
{
    public OcrEngineStatus Status { get; set; }

    /// <summary>Normalized field name → extracted value.</summary>
    public Dictionary<string, string> Fields { get; } = new();

    public string RawText { get; set; }

    public string Error { get; set; }

    public static OcrEngineResult NotConfigured() => new()
    {
        Status = OcrEngineStatus.NotConfigured
    };

    public static OcrEngineResult Fail(string error) => new()
    {
        Status = OcrEngineStatus.Failed,
        Error = error
    };
}
