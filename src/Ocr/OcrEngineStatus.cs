namespace Melteria.Ris.Ocr;

/// <summary>
/// Only Ok means text was extracted; NotConfigured is kept separate from Failed.
/// </summary>
public enum OcrEngineStatus
{
    /// <summary>Extraction succeeded.</summary>
    Ok,

    /// <summary>The OCR service is not configured.</summary>
    NotConfigured,

    /// <summary>Extraction failed.</summary>
    Failed,
}
